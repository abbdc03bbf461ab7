/*
 * Two boolean flags, News and ProjectWins, as settable properties.
 */
using System.Web;

namespace DordeVio
{
    public class PushPreferences
    {
        public bool News { get; set; }
        public bool ProjectWins { get; set; }
    }
}
