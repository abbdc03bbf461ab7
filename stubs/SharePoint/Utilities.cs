// Stands in for SharePoint's client library (CSOM) and keeps sites in a folder (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client.Utilities
{
    public class EmailProperties
    {
        public IEnumerable<string> To { get; set; }
        public IEnumerable<string> CC { get; set; }
        public IEnumerable<string> BCC { get; set; }
        public string From { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public IDictionary<string, string> AdditionalHeaders { get; set; }
    }

    public static class Utility
    {
        // ExecuteQuery writes the mail to <web folder>/_mail/<utc time>-<guid>.json.
        public static void SendEmail(ClientRuntimeContext context, EmailProperties properties)
        {
            var mail = JObject.FromObject(properties);
            context.Enqueue(() =>
            {
                var sent = DateTime.UtcNow;
                mail["Sent"] = sent.ToString("o");
                SiteFolder.WriteJson(Path.Combine(context.Folder.WebPath, "_mail", $"{sent:yyyyMMdd'T'HHmmssfff'Z'}-{Guid.NewGuid():N}.json"), mail);
            });
        }
    }
}
