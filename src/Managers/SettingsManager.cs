/*
 * Keeps each module's settings as one top-level property of a shared JSON file under App_Data,
 * keyed by the module name given to the constructor. getSettingsPath creates the file as an empty
 * object on first use, SaveSettings replaces the module's property, and GetSettings returns that
 * property or an empty object. The navigation module is handled apart: GetSettings supplies
 * default tabs from NavigationConsts and forces each tab's fixed fields to the constant values.
 */
using System.IO;
using System.Web.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DordeVio.Managers {
    public class SettingsManager {
        private string module;

        public SettingsManager(string module) {
            this.module = module;
        }

        /// <summary>
        /// Creates any missing folders and writes an empty JSON object, so the JObject.Parse calls
        /// in the callers always get a file to read.
        /// </summary>
        private string getSettingsPath()
        {
            string file = HostingEnvironment.MapPath("~/App_Data/Settings/Settings.json");
            if (!File.Exists(file))
            {
                var fi = new FileInfo(file);
                fi.Directory.Create();
                using (StreamWriter sw = fi.CreateText())
                {
                    sw.Write("{}");
                }
            }
            return file;
        }


        public void SaveSettings(JToken settings)
        {
            // Read-modify-write under the lock of the other saves of the shared file, so concurrent
            // saves don't overwrite each other's changes.
            lock (WcmStarterSettingsManager.syncLock)
            {
                string file = getSettingsPath();
                JObject jsonObj = JObject.Parse(File.ReadAllText(file));
                // Replaces the module's whole section. The other modules' sections are written
                // back unchanged.
                jsonObj[module] = settings;
                File.WriteAllText(file, jsonObj.ToString());
            }
        }
        
        public JToken GetSettings()
        {
            JObject jsonObj = JObject.Parse(File.ReadAllText(getSettingsPath()));
            // Only this navigation check ignores case. The lookups by module name use JObject's
            // exact, case-sensitive key.
            if (module.ToLower() == "navigation")
            {
                JToken navSettings = jsonObj[module];

                //navigation store the configarion of default navigation tabs, if not configured set the default settings 

                if (navSettings == null || navSettings["tabs"] == null)
                {
                    navSettings = JObject.FromObject(new NavigationConsts());
                }

                //will enforce the tabs values and urls
                NavigationConsts constTabs = new NavigationConsts();

                int c = 0;
                // Tabs are matched to the constants by position. With five stored tabs and three
                // constants, the first three are overwritten and the last two are returned
                // unchanged. The forced values exist only in the returned token and are not
                // written to the file.
                foreach (var item in navSettings["tabs"])
                {
                    if (c >= constTabs.tabs.Length)
                        break;
                    var tabConst = constTabs.tabs[c];
                    item["appShellTitleMethod"] = tabConst.appShellTitleMethod;
                    item["appShellUrlMethod"] = tabConst.appShellUrlMethod;
                    item["defaultName"] = tabConst.defaultName;
                    item["defaultUrl"] = tabConst.defaultUrl;
                    item["icon"] = tabConst.icon;
                    c++;
                }
                return navSettings;
            }
            if (jsonObj[module] != null)
                return jsonObj[module];
            else
                return new JObject();
        }
    }
}
