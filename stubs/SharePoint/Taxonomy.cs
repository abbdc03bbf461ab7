// Stands in for SharePoint's client library (CSOM) and keeps sites in a folder (see README.md).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TaxonomyFieldValue
    {
        public string Label { get; set; }
        public string TermGuid { get; set; }
    }

    // The terms of a managed metadata field, stored as an array of { "Label", "TermGuid" }.
    public class TaxonomyFieldValueCollection : ReadOnlyCollection<TaxonomyFieldValue>
    {
        public TaxonomyFieldValueCollection(IEnumerable<TaxonomyFieldValue> values)
            : base(values.ToList())
        {
        }
    }
}
