/*
 * Plain data holder for list and item identifiers, a title, a summary and a list name.
 */
using System.Web;

namespace DordeVio
{
    public class PushData
    {
        public string ListID { get; set; }
        public string ItemID { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public string ListName { get; set; }
    }
}
