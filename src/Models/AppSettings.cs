/*
 * Bundles the SharePoint host url, the current user, the module settings as raw JSON, and a
 * default principal.
 */
using Newtonsoft.Json.Linq;
using DordeVio.MeldeviaServices.Objects;

namespace DordeVio.Models
{
    public class AppSettings
    {
        public string SPHostUrl { get; set; }
        public MeldeviaUser CurrrentUser { get; set; }
        public JToken ModuleSettings { get; set; }
        public MeldeviaPrincipal DefaultMeldeviaPrincipal { get; set; }
    }
}
