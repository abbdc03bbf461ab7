/*
 * Wraps a collection of results together with an id list and a count, and each of these falls back
 * to a value derived from Results when it is not set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DordeVio.Integration.Objects
{
    public class PageableResultV1<T, TId>
    {
        public ICollection<T> Results { get; set; }
        private int _count;

        /// <summary>
        /// Returns the first of these: a positive stored count, a non-empty PageableIds count, or
        /// Results.Count. For example, with nothing set and 10 channels in Results, the ids come
        /// from those 10, so Count is 10.
        /// </summary>
        public int Count
        {
            get
            {
                if (_count > 0)
                {
                    return _count;
                }else if (PageableIds.Count > 0)
                {
                    return PageableIds.Count;
                }
                return Results.Count;
            }
            set { _count = value; }
        }

        private ICollection<TId> _pageableIds = null;
        public ICollection<TId> PageableIds
        {
            get
            {
                // An unset or empty id list is replaced by the Ids of ChannelDtoV1 results. For
                // any other result type the getter throws, and Count reaches that path when no
                // count is stored.
                if (_pageableIds == null || _pageableIds.Count == 0)
                {
                    if (Results is ICollection<ChannelDtoV1>)
                    {
                        return Results.Cast<ChannelDtoV1>().Select(l => l.Id).Cast<TId>().ToList();
                    }
                    else
                    {
                        throw new Exception("Collection not supported!");
                    }
                }
                return _pageableIds;
            } 
            set { _pageableIds = value; }
        }

        public PageableResultV1()
        {
            Results = new List<T>();
            PageableIds = new List<TId>();
        }
    }

    public class ResultsDtoV1
    {
        public PageableResultV1<ChannelDtoV1, int> Channels { get; set; }
        public object PrimaryResult { get; set; }
    }
}
