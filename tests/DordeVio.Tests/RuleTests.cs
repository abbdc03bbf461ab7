/*
 * Runs the project's own classes in process, without the server: the client-cache attribute, the
 * name-and-value enum converter, pageable-result counting, process-step tracking and the per-user
 * cache. The cacheControl helper builds the smallest executed-action context that lets
 * ClientCacheAttribute.OnActionExecuted run. It returns whatever Cache-Control header the
 * attribute leaves, which is null when none is set.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using DordeVio.Attributes;
using DordeVio.Caching;
using DordeVio.Integration.Objects;
using DordeVio.Managers;
using Newtonsoft.Json;
using Xunit;

namespace DordeVio.Tests
{
    /// <summary>
    /// The rules the jobs rest on, run in process on the project's own classes.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The request URL is kept on the context, so query parameters reach the attribute.
        /// </summary>
        private static CacheControlHeaderValue cacheControl(ClientCacheAttribute attribute, string url, HttpStatusCode status = HttpStatusCode.OK)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The null argument is the exception, so the action counts as one that completed
            // without throwing.
            var context = new HttpActionExecutedContext(new HttpActionContext { ControllerContext = new HttpControllerContext { Request = request } }, null)
            {
                Response = new HttpResponseMessage(status)
            };
            attribute.OnActionExecuted(context);
            return context.Response.Headers.CacheControl;
        }

        [Fact]
        public void ClientCacheSetsPrivateMaxAgeOnlyOnCacheableSuccess()
        {
            var attribute = new ClientCacheAttribute { Days = 1, Hours = 2, Minutes = 3, Seconds = 4 };
            var header = cacheControl(attribute, "http://app/api/x");
            Assert.True(header.Private);
            // One day, two hours, three minutes and four seconds is 86400 + 7200 + 180 + 4 = 93784
            // seconds.
            Assert.Equal(TimeSpan.FromSeconds(86400 + 7200 + 180 + 4), header.MaxAge);

            // A noBrowserCache parameter or a failed status leaves no header at all.
            Assert.Null(cacheControl(attribute, "http://app/api/x?noBrowserCache=1"));
            Assert.Null(cacheControl(attribute, "http://app/api/x", HttpStatusCode.InternalServerError));
        }

        [Fact]
        public void ClientCacheQueryOverridesOnlyWhenClientsMayDecide()
        {
            var url = "http://app/api/x?browserCacheDays=0&browserCacheHours=0&browserCacheMinutes=2";
            // Without AllowClientsToDecide the query is ignored and the attribute's own 15 minutes
            // hold.
            Assert.Equal(TimeSpan.FromMinutes(15), cacheControl(new ClientCacheAttribute { Minutes = 15 }, url).MaxAge);
            // With AllowClientsToDecide, the query's 0 days, 0 hours and 2 minutes replace the
            // attribute's values. The query gives no seconds, so the attribute's 5 seconds still
            // apply: 120 + 5 = 125.
            Assert.Equal(TimeSpan.FromSeconds(125), cacheControl(new ClientCacheAttribute { Minutes = 15, Seconds = 5, AllowClientsToDecide = true }, url).MaxAge);
        }

        [Fact]
        public void KVPEnumConverterWritesNameAndValueAndReadsValue()
        {
            var converter = new KVPEnumConverter<PermissionTargetType>();
            // The enum is written as an object holding both its name and its numeric value.
            Assert.Equal("{\"name\":\"BussinessApp\",\"value\":1}", JsonConvert.SerializeObject(PermissionTargetType.BussinessApp, converter));
            // Reading goes by the value alone; the name is ignored, so "x" still parses.
            Assert.Equal(PermissionTargetType.BussinessApp, JsonConvert.DeserializeObject<PermissionTargetType>("{\"name\":\"x\",\"value\":1}", converter));
            // An object with no value gives the enum's default.
            Assert.Equal(default(PermissionTargetType), JsonConvert.DeserializeObject<PermissionTargetType>("{\"name\":\"x\"}", converter));

            // A null entry in a dictionary also gives the default, while an object with only a
            // value parses.
            var byKey = JsonConvert.DeserializeObject<Dictionary<string, PermissionTargetType>>("{\"none\":null,\"set\":{\"value\":1}}", converter);
            Assert.Equal(default(PermissionTargetType), byKey["none"]);
            Assert.Equal(PermissionTargetType.BussinessApp, byKey["set"]);
        }

        [Fact]
        public void PageableResultCountPrefersExplicitCountThenIdsThenResults()
        {
            var result = new PageableResultV1<ChannelDtoV1, int>();
            result.Results.Add(new ChannelDtoV1 { Id = 5 });
            result.Results.Add(new ChannelDtoV1 { Id = 9 });
            // With no ids set, the ids are taken from the results' Id values in order.
            Assert.Equal(new[] { 5, 9 }, result.PageableIds);
            Assert.Equal(2, result.Count);

            // Ids set explicitly count ahead of the results: 3 ids beat 2 results.
            result.PageableIds = new List<int> { 1, 2, 3 };
            Assert.Equal(3, result.Count);

            // An explicit Count wins over both the ids and the results.
            result.Count = 40;
            Assert.Equal(40, result.Count);

            // xunit's Throws matches the exact type, so the getter must throw Exception itself,
            // not a subclass, when the results carry no ids.
            Assert.Throws<Exception>(() => new PageableResultV1<string, int>().PageableIds);
        }

        [Fact]
        public void ProcessStepsNeverPassTheTotal()
        {
            var processMng = new ProcessManager("RuleTests");
            var processId = Guid.NewGuid();
            processMng.StartProcess(processId, 3);
            processMng.StepCompleted(processId, "one");
            // One step of three completed gives 33 percent.
            Assert.Equal(33, processMng.GetInfo(processId).Percent);

            // Four more completions would reach step five. The checks below show the step is held
            // at 3 and the percent at 100, while the message still follows the last call.
            for (var i = 0; i < 4; i++)
            {
                processMng.StepCompleted(processId, "more");
            }
            var info = processMng.GetInfo(processId);
            Assert.Equal(3, info.CurrentStep);
            Assert.Equal(100, info.Percent);
            Assert.Equal("more", info.Message);
        }

        [Fact]
        public void UserCacheKeepsUsersApart()
        {
            var caching = new MemoryCache("RuleTests_");
            var ann = new HttpRequestMessage(HttpMethod.Get, "http://app/");
            ann.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "ann-token");
            var bob = new HttpRequestMessage(HttpMethod.Get, "http://app/");
            bob.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "bob-token");

            // Both entries use the same key, so the user cache must keep them apart by the
            // request's bearer token.
            caching.AddToUserCache(ann, "user", "Ann");
            caching.AddToUserCache(bob, "user", "Bob");

            Assert.Equal("Ann", caching.GetFromUserCache<string>(ann, "user"));
            Assert.Equal("Bob", caching.GetFromUserCache<string>(bob, "user"));
            // A request with no Authorization header finds neither entry and gets null.
            Assert.Null(caching.GetFromUserCache<string>(new HttpRequestMessage(), "user"));
        }
    }
}
