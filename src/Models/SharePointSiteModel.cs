/*
 * Holds a site's lists, the Guid of the selected list, and its webhook subscriptions.
 */
using System;
using System.Collections.Generic;

namespace DordeVio.Models
{
    public class SharePointSiteModel
    {
        public Guid SelectedSharePointList { get; set; }

        public IEnumerable<SharePointList> Lists { get; set; }

        public IEnumerable<SubscriptionModel> WebHooks { get; set; }
    }
}
