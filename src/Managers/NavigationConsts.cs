/*
 * Builds the fixed list of app navigation tabs. The constructor creates five Tab entries in
 * display order: Home, News, Noticeboard, People and Menu. Each entry pairs a default name, a
 * hash-bang route and an icon name with the names of the app shell methods that set the tab's URL
 * and title.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace DordeVio.Managers
{
    public class NavigationConsts
    {
        /// <summary>
        /// Filled by the constructor; its setter lets callers replace the defaults.
        /// </summary>
        public Tab[] tabs { get; set; }
        public NavigationConsts()
        {
            List<Tab> t = new List<Tab>();
            // All five tabs use the same title method and differ only in their URL method, route
            // and icon.
            t.Add(new Tab { appShellUrlMethod = "sethomeurl", appShellTitleMethod = "settitle", defaultName = "Home", defaultUrl = "#!/", icon = "Home" });
            t.Add(new Tab { appShellUrlMethod = "setnewsurl", appShellTitleMethod = "settitle", defaultName = "News", defaultUrl = "#!/news/latest", icon = "Articles" });
            t.Add(new Tab { appShellUrlMethod = "setnoticeboardurl", appShellTitleMethod = "settitle", defaultName = "Noticeboard", defaultUrl = "#!/noticeboard", icon = "ActivityFeed" });
            t.Add(new Tab { appShellUrlMethod = "setpeopleurl", appShellTitleMethod = "settitle", defaultName = "People", defaultUrl = "#!/people", icon = "Contact" });
            t.Add(new Tab { appShellUrlMethod = "setmenuurl", appShellTitleMethod = "settitle", defaultName = "Menu", defaultUrl = "#!/menu/", icon = "CollapseMenu" });
            this.tabs = t.ToArray();

        }
    }
    /// <summary>
    /// Data for a single navigation tab. Property names are lower case as written, so serialized
    /// output uses the same names.
    /// </summary>
    public class Tab
    {
        public string appShellUrlMethod { get; set; }
        public string appShellTitleMethod { get; set; }

        public string defaultName { get; set; }
        public string defaultUrl { get; set; }

        public string icon { get; set; }

    }
    
}
