// Stands in for SharePoint's client library (CSOM) and keeps sites in a folder (see README.md).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Only the first five of CSOM's change types exist here, whereas CSOM's enum goes on with
    /// moves, restores, role and other changes. A stored change of such a type makes Enum.Parse in
    /// Fill throw.
    /// </summary>
    public enum ChangeType
    {
        NoChange = 0,
        Add = 1,
        Update = 2,
        DeleteObject = 3,
        Rename = 4
    }

    // Only item changes are kept, so the type and object switches do not filter.
    public class ChangeQuery
    {
        public ChangeQuery(bool allChangeTypes, bool allObjectTypes)
        {
        }

        public bool Item { get; set; }
        public int FetchLimit { get; set; }
        public ChangeToken ChangeTokenStart { get; set; }
    }

    // A position in a list's changes: "1;3;<list id>;<utc ticks>;-1".
    public class ChangeToken
    {
        public string StringValue { get; set; }

        internal long Ticks => long.Parse((StringValue ?? "").Split(';').ElementAtOrDefault(3) ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture);
    }

    public class Change
    {
        public ChangeToken ChangeToken { get; internal set; }
        public ChangeType ChangeType { get; internal set; }
        public DateTime Time { get; internal set; }
    }

    public class ChangeItem : Change
    {
        public int ItemId { get; internal set; }
    }

    // The list's changes after the start token, oldest first, at most FetchLimit.
    public class ChangeCollection : ReadOnlyCollection<Change>, IFillable
    {
        private readonly List list;
        private readonly ChangeQuery query;

        internal ChangeCollection(List list, ChangeQuery query)
            : base(new List<Change>())
        {
            this.list = list;
            this.query = query;
        }

        void IFillable.Fill()
        {
            var start = query.ChangeTokenStart?.Ticks ?? long.MinValue;
            var stored = (list.Read()["changes"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
            var found = stored
                .Select(c => new { Json = c, Time = SiteFolder.ToValue(c["time"]) as DateTime? })
                .Where(c => c.Time.HasValue && c.Time.Value.Ticks > start)
                .OrderBy(c => c.Time.Value)
                .Take(query.FetchLimit > 0 ? query.FetchLimit : int.MaxValue);
            Items.Clear();
            foreach (var change in found)
            {
                Items.Add(new ChangeItem
                {
                    ItemId = (int)change.Json["itemId"],
                    ChangeType = (ChangeType)Enum.Parse(typeof(ChangeType), (string)change.Json["changeType"], true),
                    ChangeToken = new ChangeToken { StringValue = string.Format(CultureInfo.InvariantCulture, "1;3;{0};{1};-1", list.Id, change.Time.Value.Ticks) },
                    Time = change.Time.Value
                });
            }
        }
    }
}
