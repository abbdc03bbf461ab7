/*
 * Sends JSON requests to the Meldevia platform and turns its JSON answers into objects. The
 * constructor reads the platform's base url and the caller's bearer token from the incoming
 * request once. Each public method then hands its HTTP method, path, body and token to send. send
 * builds and sends one request per call, waits for the answer, and either throws on a failed
 * status or deserializes the body.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace DordeVio.MeldeviaServices
{
    /// <summary>
    /// Calls the Meldevia platform's web API named by the request's MeldeviaAppUrl, with JSON bodies
    /// and a bearer token: the one given, or the caller's own when the given one is empty.
    /// </summary>
    public class MeldeviaService
    {
        private readonly ILogger logger;
        private readonly string callerToken;

        public string MeldeviaUrl { get; }

        public MeldeviaService(ILogger logger, HttpRequestMessage request)
        {
            this.logger = logger;
            // The trailing slash is trimmed so a path starting with one joins cleanly: a base
            // ending in "/" plus "/api/sites" gives base + "/api/sites" with a single slash.
            MeldeviaUrl = Utils.GetMeldeviaAppUrl(request).TrimEnd('/');
            // Kept as the fallback for every call whose token argument is null or empty.
            callerToken = Utils.GetSessionId(request);
        }

        public T GetMeldeviaResource<T>(string path)
        {
            // Passing an empty token makes this request carry the caller's own token.
            return send<T>(HttpMethod.Get, path, null, "");
        }

        public TResult MeldeviaEndpointGet<TResult, TBody>(string path, TBody body, string token)
        {
            // A GET carries no body.
            return send<TResult>(HttpMethod.Get, path, null, token);
        }

        public TResult MeldeviaEndpointPost<TResult, TBody>(string path, TBody body, string token)
        {
            return send<TResult>(HttpMethod.Post, path, body, token);
        }

        public TResult MeldeviaEndpointPut<TResult, TBody>(string path, TBody body, string token)
        {
            return send<TResult>(HttpMethod.Put, path, body, token);
        }

        public TResult MeldeviaEndpointDelete<TResult, TBody>(string path, TBody body, string token)
        {
            return send<TResult>(HttpMethod.Delete, path, body, token);
        }

        /// <summary>
        /// Throws on a failed status with the status and the answer's body; an empty answer gives
        /// default(TResult).
        /// </summary>
        private TResult send<TResult>(HttpMethod method, string path, object body, string token)
        {
            using (var client = new HttpClient())
            using (var message = new HttpRequestMessage(method, MeldeviaUrl + path))
            {
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", string.IsNullOrEmpty(token) ? callerToken : token);
                if (body != null)
                {
                    message.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }

                // Blocks until the answer arrives; the body is read before the status check so a
                // failure's text can go into the error message.
                var response = client.SendAsync(message).Result;
                var reply = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode)
                {
                    var error = $"Meldevia {method} {path} failed: {(int)response.StatusCode} {response.StatusCode} {reply}";
                    logger.Warn(error);
                    throw new HttpRequestException(error);
                }

                // A reply of only whitespace, such as a 204 with no body, also gives
                // default(TResult), for example null for a class or 0 for int.
                return string.IsNullOrWhiteSpace(reply) ? default(TResult) : JsonConvert.DeserializeObject<TResult>(reply);
            }
        }
    }
}
