// Stands in for SharePoint's client library (CSOM) and keeps sites in a folder (see README.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    // The web's lists, each a JSON file in <web folder>/_lists/.
    public class ListCollection : IEnumerable<List>
    {
        private readonly Web web;

        internal ListCollection(Web web) => this.web = web;

        public List GetById(Guid id) => new List(web, id, null, null);

        /// <summary>
        /// Enumeration reads _lists from disk on each pass, with no Load or ExecuteQuery needed;
        /// CSOM throws CollectionNotInitializedException when an unloaded collection is enumerated.
        /// </summary>
        public IEnumerator<List> GetEnumerator()
        {
            var folder = Path.Combine(web.FolderPath, "_lists");
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
            foreach (var path in files)
            {
                var json = SiteFolder.ReadJson(path);
                yield return new List(web, Guid.Parse((string)json["id"]), (string)json["url"], path);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class List
    {
        private string path;

        internal List(Web web, Guid id, string rootFolderUrl, string path)
        {
            Web = web;
            Id = id;
            RootFolderUrl = rootFolderUrl;
            this.path = path;
        }

        public Guid Id { get; }
        internal string RootFolderUrl { get; }
        internal Web Web { get; }

        public ListItemCollection GetItems(CamlQuery query) => new ListItemCollection(this, query?.ViewXml);

        public ListItem GetItemById(int id) => new ListItem(this, id);

        public ChangeCollection GetChanges(ChangeQuery query) => new ChangeCollection(this, query);

        internal JObject Read()
        {
            path = path ?? Web.Lists.FirstOrDefault(l => l.Id == Id)?.path;
            if (path == null || !System.IO.File.Exists(path))
            {
                throw new ServerException($"List does not exist: no list {Id} in {Web.ServerRelativeUrl}.", 404, "System.ArgumentException");
            }

            return SiteFolder.ReadJson(path);
        }

        internal static IEnumerable<JObject> Items(JObject json) => (json["items"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();

        internal JObject ReadItem(JObject json, int id)
        {
            var item = Items(json).FirstOrDefault(i => (int?)i["ID"] == id);
            return item ?? throw new ServerException($"Item does not exist. It may have been deleted by another user (list {Id}, item {id}).", 404, "System.ArgumentException");
        }

        internal void UpdateItem(int id, IDictionary<string, object> values)
        {
            var json = Read();
            var item = ReadItem(json, id);
            foreach (var pair in values)
            {
                item[pair.Key] = SiteFolder.ToToken(pair.Value);
            }

            // Only Modified is refreshed here; SharePoint also sets Editor and raises the item's
            // version on each update.
            item["Modified"] = SiteFolder.ToToken(DateTime.UtcNow);
            Save(json, id, ChangeType.Update);
        }

        internal void DeleteItem(int id)
        {
            var json = Read();
            ReadItem(json, id).Remove();
            Save(json, id, ChangeType.DeleteObject);
        }

        private void Save(JObject json, int id, ChangeType changeType)
        {
            if (!(json["changes"] is JArray changes))
            {
                json["changes"] = changes = new JArray();
            }

            changes.Add(new JObject { ["itemId"] = id, ["changeType"] = changeType.ToString(), ["time"] = SiteFolder.ToToken(DateTime.UtcNow) });
            SiteFolder.WriteJson(path, json);
        }
    }

    public class CamlQuery
    {
        public string ViewXml { get; set; }
    }

    // The items a CAML view picks: one <Eq> in <Where> (no <Where>: all), <OrderBy> (default ID), <RowLimit>.
    public class ListItemCollection : ReadOnlyCollection<ListItem>, IFillable
    {
        private readonly List list;
        private readonly string viewXml;

        internal ListItemCollection(List list, string viewXml)
            : base(new List<ListItem>())
        {
            this.list = list;
            this.viewXml = viewXml;
        }

        void IFillable.Fill()
        {
            var view = string.IsNullOrWhiteSpace(viewXml) ? new XElement("View") : XElement.Parse(viewXml);
            var rows = List.Items(list.Read()).Select(SiteFolder.ToValues);
            var condition = view.Descendants("Where").FirstOrDefault()?.Elements().FirstOrDefault();
            if (condition != null)
            {
                if (condition.Name.LocalName != "Eq")
                {
                    throw new ServerException($"The SharePoint stand-in only understands <Eq> in a CAML <Where>, not <{condition.Name.LocalName}>.", 400, "System.NotSupportedException");
                }

                var field = (string)condition.Element("FieldRef")?.Attribute("Name") ?? "";
                var expected = condition.Element("Value")?.Value ?? "";
                rows = rows.Where(r => r.TryGetValue(field, out var value) && Matches(value, expected));
            }

            var orderBy = view.Descendants("OrderBy").Elements("FieldRef").ToList();
            var ordered = rows.OrderBy(r => 0);
            foreach (var fieldRef in orderBy.Any() ? orderBy : new List<XElement> { new XElement("FieldRef", new XAttribute("Name", "ID")) })
            {
                var field = (string)fieldRef.Attribute("Name") ?? "";
                // Users sort by name; other values by their own order (numbers, dates, text).
                Func<Dictionary<string, object>, object> key = r => r.TryGetValue(field, out var value) ? (value as FieldUserValue)?.LookupValue ?? value : null;
                ordered = string.Equals((string)fieldRef.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase)
                    ? ordered.ThenByDescending(key)
                    : ordered.ThenBy(key);
            }

            // Rows past the limit are dropped with no ListItemCollectionPosition for the next
            // page, which CSOM provides.
            var rowLimit = int.TryParse(view.Descendants("RowLimit").FirstOrDefault()?.Value.Trim(), out var limit) && limit > 0 ? limit : int.MaxValue;
            Items.Clear();
            foreach (var row in ordered.Take(rowLimit))
            {
                Items.Add(new ListItem(list, row));
            }
        }

        private static bool Matches(object value, string expected)
        {
            switch (value)
            {
                case FieldUserValue user:
                    // A user matches by display name or by id alike; CAML compares by id only when
                    // the FieldRef has LookupId="TRUE", and by name otherwise.
                    return string.Equals(user.LookupValue, expected, StringComparison.OrdinalIgnoreCase) || user.LookupId.ToString(CultureInfo.InvariantCulture) == expected;
                case DateTime date:
                    // The full date and time must be equal here; CAML Eq on a date ignores the
                    // time unless the Value has IncludeTimeValue="TRUE".
                    return SiteFolder.TryParseDate(expected, out var other) && other == date;
                case bool flag:
                    return expected == (flag ? "1" : "0");
                default:
                    return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), expected, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    // A list item, or a file's fields (ListItemAllFields) kept in <file>.fields.json.
    public class ListItem : IFillable
    {
        private readonly List list;
        private readonly File owner;
        private readonly ClientRuntimeContext context;
        private readonly Dictionary<string, object> changed = new Dictionary<string, object>();

        internal ListItem(List list, int id)
        {
            this.list = list;
            context = list.Web.Context;
            Id = id;
        }

        internal ListItem(List list, Dictionary<string, object> values)
            : this(list, values.TryGetValue("ID", out var id) ? Convert.ToInt32(id, CultureInfo.InvariantCulture) : 0)
        {
            SetValues(values);
        }

        /// <summary>
        /// Id stays 0 for a file's fields, whereas CSOM's ListItemAllFields carries the list item's
        /// real ID.
        /// </summary>
        internal ListItem(Web web, File owner)
        {
            this.owner = owner;
            context = web.Context;
            File = owner;
        }

        public int Id { get; }
        public Dictionary<string, object> FieldValues { get; } = new Dictionary<string, object>();

        // The file the item's FileRef names; null when it has none.
        public File File { get; private set; }

        public object this[string fieldName]
        {
            // An absent field reads as null here; CSOM throws for a field that was not loaded.
            get => FieldValues.TryGetValue(fieldName, out var value) ? value : null;
            set
            {
                FieldValues[fieldName] = value;
                changed[fieldName] = value;
            }
        }

        public void Update()
        {
            var values = new Dictionary<string, object>(changed);
            changed.Clear();
            if (list != null)
            {
                context.Enqueue(() => list.UpdateItem(Id, values));
                return;
            }

            context.Enqueue(() =>
            {
                owner.RequireExists();
                var json = SiteFolder.ReadJsonOrEmpty(owner.FieldsPath);
                foreach (var pair in values)
                {
                    json[pair.Key] = SiteFolder.ToToken(pair.Value);
                }

                SiteFolder.WriteJson(owner.FieldsPath, json);
            });
        }

        public void DeleteObject() => context.Enqueue(() => list.DeleteItem(Id));

        void IFillable.Fill()
        {
            if (list != null)
            {
                SetValues(SiteFolder.ToValues(list.ReadItem(list.Read(), Id)));
                return;
            }

            owner.RequireExists();
            ((IFillable)owner).Fill();
            SetValues(SiteFolder.ToValues(SiteFolder.ReadJsonOrEmpty(owner.FieldsPath)));
        }

        private void SetValues(Dictionary<string, object> values)
        {
            FieldValues.Clear();
            foreach (var pair in values)
            {
                FieldValues[pair.Key] = pair.Value;
            }

            // CSOM sets File only after it is loaded; here any string FileRef in the values sets
            // and fills it, and without one it stays null.
            if (list != null && FieldValues.TryGetValue("FileRef", out var fileRef) && fileRef is string url)
            {
                File = list.Web.GetFileByServerRelativeUrl(url);
                ((IFillable)File).Fill();
            }
        }
    }

    public class FieldUserValue
    {
        public int LookupId { get; set; }
        public string LookupValue { get; set; }
        public string Email { get; set; }
    }
}
