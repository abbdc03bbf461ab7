/*
 * Resolves SharePoint lists by URL and reads their items through the client object model. A list
 * URL is split into web and list-relative parts, the list's Guid is read from the list folder's
 * property bag, and that Guid is cached under the full URL so later calls skip the lookup.
 * GetItems and GetList both go through this resolution and return null when the URL cannot be
 * split or no id is found. The static helpers read single field values from a list item, returning
 * an empty string or null when the field is absent or null.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client.Taxonomy;
using DordeVio.Caching;

namespace DordeVio.Managers
{
    public class SPListManager
    {
        /// <summary>
        /// Internal SharePoint field names used in CAML ViewFields and when reading item values.
        /// </summary>
        public static class SpFields
        {
            public static string Title = "Title";
            public static string FileName = "FileLeafRef";
            public static string Created = "Created";
            public static string Author = "Author";
            public static string Modified = "Modified";
            public static string Editor = "Editor";
            public static readonly string Id = "ID";
            public static string Url = "FileRef";
            public static string DocIcon = "DocIcon";
        }

        private readonly ILogger logger = LoggerManager.Instance;
        private readonly ICache caching = CacheManager.Instance;

        /// <summary>
        /// Runs the CAML query on the list at listUrl and returns the loaded items, or null when
        /// the list cannot be resolved.
        /// </summary>
        public ListItemCollection GetItems(ClientContext ctx, string listUrl, string camlQuery)
        {
            ListItemCollection items = null;

            if (initListUrl(listUrl, out string webUrl, out string listRelativeUrl))
            {
                Guid listId = getListID(this.logger, this.caching, ctx, listUrl);
                if (listId != Guid.Empty)
                {
                    items = getListItem(ctx, listId, camlQuery);
                }
                else
                {
                    logger.Error($"Could not get list by url:{listUrl}");
                }
            }

            return items;
        }

        /// <summary>
        /// Returns a list object bound to ctx without loading it; callers queue their operations on
        /// it and execute them themselves.
        /// </summary>
        public List GetList(ClientContext ctx, string listUrl)
        {
            List list = null;

            if (initListUrl(listUrl, out string webUrl, out string listRelativeUrl))
            {
                Guid listId = getListID(this.logger, this.caching, ctx, listUrl);
                if (listId != Guid.Empty)
                {
                    list = ctx.Web.Lists.GetById(listId);
                }
                else
                {
                    logger.Error($"Could not get list by url:{listUrl}");
                }
            }

            return list;
        }

        /// <summary>
        /// Gives an empty string when the field was not loaded or holds null.
        /// </summary>
        public static string GetStringFromSpItemField(ListItem item, string key)
        {
            if (item.FieldValues.ContainsKey(key) && item[key] != null)
            {
                return item[key].ToString();
            }
            return "";
        }

        public static DateTimeOffset? GetDateFromSpItemField(ListItem item, string key)
        {
            if (item.FieldValues.ContainsKey(key) && item[key] != null)
            {
                // The value must be a DateTime, because it is cast directly.
                return new DateTimeOffset((DateTime)item[key]);
            }

            return null;
        }

        public static FieldUserValue GetUserFromSpItemField(ListItem item, string key)
        {
            if (item.FieldValues.ContainsKey(key) && item[key] != null)
            {
                // Uses as, so a value that is not a FieldUserValue also gives null.
                return item[key] as FieldUserValue;
            }

            return null;
        }

        public static TaxonomyFieldValueCollection GetTaxonomyFieldValue(ListItem item, string key)
        {

            if (item.FieldValues.ContainsKey(key) && item[key] != null)
            {
                return item[key] as TaxonomyFieldValueCollection;
            }

            return null;
        }


        private static ListItemCollection getListItem(ClientContext ctx, Guid listID, string camlQuery)
        {
            List list = ctx.Web.Lists.GetById(listID);


            CamlQuery query = new CamlQuery();

            query.ViewXml = camlQuery;


            ListItemCollection listItems = list.GetItems(query);
            // Items are only loaded into the collection when ExecuteQueryRetry sends the batched
            // request.
            ctx.Load(listItems);

            ctx.ExecuteQueryRetry(10, 500, "ISV|MELDEVIA|DORDEVIO/1.0");

            return listItems;
        }


        private static Guid getListID(ILogger logger, ICache caching, ClientContext clientContext, string listUrl)
        {
            // Keyed by the full list URL, so the same list reached through two different URLs is
            // looked up and cached twice.
            string cacheKey = $"SP:ListId:{listUrl}";

            string cachedId = caching.GetFromCache<string>(cacheKey);
            Guid listId = Guid.Empty;

            if (!string.IsNullOrEmpty(cachedId))
            {
                listId = new Guid(cachedId);
            }
            else
            {
                if (initListUrl(listUrl, out string webUrl, out string listRelativeUrl))
                {
                    listId = getListIdByUrl(logger, clientContext.Web, listRelativeUrl, webUrl);
                    if (listId != Guid.Empty)
                    {
                        // Only a found id is cached, so a failed lookup is tried again on the next
                        // call.
                        caching.AddToCache(cacheKey, listId.ToString(), CacheDuration.VeryLong);
                    }
                }
            }

            return listId;
        }

        private static Guid getListIdByUrl(ILogger logger, Web web, string listUrl, string webUrl)
        {
            Guid listID = Guid.Empty;
            try
            {
                ClientRuntimeContext ctx = web.Context;
                ctx.Load(web, w => w.Url);
                // The web's URL is loaded first in its own request, before the folder lookup.
                ctx.ExecuteQueryRetry(10, 500, "ISV|MELDEVIA|DORDEVIO/1.0");

                Folder folder = web.GetFolderByServerRelativeUrl(listUrl);
                ctx.Load(folder.Properties);
                ctx.ExecuteQueryRetry(10, 500, "ISV|MELDEVIA|DORDEVIO/1.0");

                // The list folder's vti_listname property is parsed as the list Guid. If it is
                // missing or not a Guid, the exception is caught and Guid.Empty is returned.
                listID = new Guid(folder.Properties["vti_listname"].ToString());

            }
            catch (Exception ex)
            {
                logger.Error($"Could not get list id by Web:{webUrl} Url:{listUrl}", ex);
            }
            return listID;
        }

        /// <summary>
        /// Splits a full list URL into web and list-relative parts, and returns false only if the
        /// split throws.
        /// </summary>
        private static bool initListUrl(string fullUrl, out string webUrl, out string listRelativeUrl)
        {
            bool result = false;
            webUrl = string.Empty;
            listRelativeUrl = string.Empty;

            try

            {
                int offset = fullUrl.IndexOf("/lists/", System.StringComparison.InvariantCultureIgnoreCase);

                if (offset > 0)
                {
                    // With "a/web/Lists/Docs", IndexOf gives 5 and the offset becomes 6, so webUrl
                    // is "a/web/" and listRelativeUrl is "Lists/Docs". A match at index 0 is
                    // skipped and handled by the branch below.
                    offset = offset + 1;
                    webUrl = fullUrl.Substring(0, offset);
                    listRelativeUrl = fullUrl.Substring(offset);
                }
                else
                {
                    // Without "/lists/", the split is made at the last slash. "a/web/Shared
                    // Documents" gives "a/web" and "Shared Documents". With no slash at all,
                    // LastIndexOf returns -1, Substring throws, and the catch leaves result false.
                    offset = fullUrl.LastIndexOf("/");
                    webUrl = fullUrl.Substring(0, offset);
                    listRelativeUrl = fullUrl.Substring(offset + 1);
                }

                result = true;
            }
            catch
            {

            }

            return result;
        }
    }
}
