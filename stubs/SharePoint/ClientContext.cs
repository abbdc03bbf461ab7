// Stands in for SharePoint's client library (CSOM) and keeps sites in a folder (see README.md).
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net;
using System.Threading;

namespace Microsoft.SharePoint.Client
{
    // An object whose data is read from the site folder when the context's query runs.
    internal interface IFillable
    {
        void Fill();
    }

    // Queues reads and changes; ExecuteQuery carries them out in order.
    public class ClientRuntimeContext : IDisposable
    {
        private static readonly object Gate = new object();
        private readonly List<Action> pending = new List<Action>();

        public ClientRuntimeContext(string webFullUrl)
        {
            Url = webFullUrl;
            Folder = new SiteFolder(webFullUrl);
        }

        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        public string Url { get; }
        internal SiteFolder Folder { get; }

        // The bearer token of the request being carried out; null outside ExecuteQuery.
        internal string AccessToken { get; private set; }

        /// <summary>
        /// Here the retrieval expressions are ignored and only fillable objects read anything. CSOM
        /// instead fetches the named properties of any client object.
        /// </summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals)
        {
            if (clientObject is IFillable fillable)
            {
                Enqueue(fillable.Fill);
            }
        }

        public IEnumerable<T> LoadQuery<T>(IEnumerable<T> query)
        {
            var result = new List<T>();
            Enqueue(() => result.AddRange(query));
            return result;
        }

        public virtual void ExecuteQuery()
        {
            var actions = pending.ToArray();
            pending.Clear();
            try
            {
                var args = new WebRequestEventArgs(new WebRequestExecutor());
                ExecutingWebRequest?.Invoke(this, args);
                var authorization = args.WebRequestExecutor.RequestHeaders["Authorization"] ?? "";
                AccessToken = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7).Trim() : "";
                if (AccessToken.Length == 0)
                {
                    throw ServerException.Unauthorized("the request carried no bearer token");
                }

                lock (Gate)
                {
                    foreach (var action in actions)
                    {
                        action();
                    }
                }
            }
            catch (Exception ex) when (!(ex is ServerException))
            {
                throw new ServerException(ex.Message, 500, ex.GetType().FullName, ex);
            }
            finally
            {
                AccessToken = null;
            }
        }

        public void Dispose() => pending.Clear();

        internal void Enqueue(Action action) => pending.Add(action);
    }

    public class ClientContext : ClientRuntimeContext
    {
        private Web web;
        private Site site;

        public ClientContext(string webFullUrl)
            : base(webFullUrl)
        {
        }

        public Web Web => web ?? (web = new Web(this, Folder.WebServerRelativeUrl));
        public Site Site => site ?? (site = new Site(this));
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestEventArgs(WebRequestExecutor executor) => WebRequestExecutor = executor;

        public WebRequestExecutor WebRequestExecutor { get; }
    }

    public class WebRequestExecutor
    {
        public WebHeaderCollection RequestHeaders { get; } = new WebHeaderCollection();
    }

    // A failure as SharePoint reports it; StatusCode is the HTTP status it would answer with.
    public class ServerException : Exception
    {
        public ServerException(string message, int statusCode = 500, string serverErrorTypeName = null, Exception innerException = null)
            : base(message, innerException)
        {
            StatusCode = statusCode;
            ServerErrorTypeName = serverErrorTypeName;
        }

        /// <summary>
        /// CSOM's ServerException has no StatusCode, and there an HTTP failure such as 401 or 429
        /// arrives as a WebException. This stub raises every failure as a ServerException,
        /// including a missing token and any local error.
        /// </summary>
        public int StatusCode { get; }
        public string ServerErrorTypeName { get; }

        internal static ServerException Unauthorized(string reason) =>
            new ServerException($"The remote server returned an error: 401 Unauthorized ({reason}).", 401, "System.UnauthorizedAccessException");

        internal static ServerException NotFound(string what) =>
            new ServerException($"File Not Found: {what}", 404, "System.IO.FileNotFoundException");
    }

    public static class ClientContextExtensions
    {
        // PnP's retry: only throttled requests (429, 503) are retried, waiting delay ms and doubling
        // the wait; any other failure is rethrown at once. The user agent is not recorded.
        public static void ExecuteQueryRetry(this ClientRuntimeContext context, int retryCount = 10, int delay = 500, string userAgent = null)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    context.ExecuteQuery();
                    return;
                }
                catch (Exception ex) when (attempt < retryCount && IsThrottled(ex))
                {
                    Thread.Sleep(delay << Math.Min(attempt, 20));
                }
            }
        }

        private static bool IsThrottled(Exception ex)
        {
            var status = ex is ServerException server ? server.StatusCode
                : ex is WebException web && web.Response is HttpWebResponse response ? (int)response.StatusCode : 0;
            return status == 429 || status == 503 || (ex.InnerException != null && IsThrottled(ex.InnerException));
        }
    }
}
