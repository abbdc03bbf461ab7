/*
 * Turns the HTML files and subfolders under the admin Pages folder into a nested list of TreeNode
 * items. GetPageTree starts the recursive buildPageTree. Each node takes its title and sort order
 * from convertFilenameToTitle and its path from getTemplatePath. The constructor sets both folder
 * fields once from HostingEnvironment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Hosting;

namespace DordeVio.Managers {

    public class AdminPagesManager {
        private string pagesDirectory;
        private string serverDirectory;

        public List<TreeNode> GetPageTree() {
            List<TreeNode> nodes = new List<TreeNode>();
            // A missing folder gives an empty list, but an existing folder with no pages makes
            // buildPageTree return null, and that null is returned.
            if (Directory.Exists(pagesDirectory)) {
                nodes = buildPageTree(pagesDirectory);
            }
            return nodes;
        }

        /// <summary>
        /// Returns null instead of an empty list when a folder has no .html files and no non-empty
        /// subfolders, which is how the null check below leaves empty subfolders out. OrderBy is
        /// stable, so nodes with equal SortOrder keep files before folders.
        /// </summary>
        private List<TreeNode> buildPageTree(string dir) {
            List<TreeNode> nodes = new List<TreeNode>();

            int sortOrder;
            foreach (var file in Directory.EnumerateFiles(dir)) {
                if (Path.GetExtension(file).ToLower() == ".html") {
                    string title = convertFilenameToTitle(Path.GetFileNameWithoutExtension(file), out sortOrder);
                    nodes.Add(new TreeNode() { Title = title, Path = getTemplatePath(file), IsDir = false, SortOrder = sortOrder });
                }
            }
            foreach (var d in Directory.EnumerateDirectories(dir)) {
                var children = buildPageTree(d);
                if (children != null) {
                    string title = convertFilenameToTitle(Path.GetFileNameWithoutExtension(d), out sortOrder);
                    nodes.Add(new TreeNode() { Title = title, Path = getTemplatePath(d), IsDir = true, Children = children, SortOrder = sortOrder });
                }
            }
            if (nodes.Count > 0) {
                return nodes.OrderBy((n) => n.SortOrder).ToList();
            }
            return null;
        }

        private string getTemplatePath(string path) {
            // Example: with serverDirectory C:\sites\ and file
            // C:\sites\App\App_Admin\Pages\01__Home.html, stripping and slash conversion give
            // App/App_Admin/Pages/01__Home.html, and the first segment App is replaced to give
            // DordeVio/App_Admin/Pages/01__Home.html.
            var t = path.Replace(serverDirectory, string.Empty).Replace("\\", "/");
            int subSiteSepIdx = t.IndexOf("/");
            if (subSiteSepIdx > 0) { 
                t = String.Format("{0}{1}", "DordeVio", t.Substring(subSiteSepIdx));
            }
            return t;
        }

        /// <summary>
        /// Example: 02__CategoryDashboard splits into 02 and CategoryDashboard, so sortOrder is 2
        /// and the title is " Category Dashboard" with a leading space. A name without "__", or
        /// with a non-numeric prefix, keeps sortOrder 0, and any parts after the second are
        /// dropped.
        /// </summary>
        private string convertFilenameToTitle(string filename, out int sortOrder) {
            sortOrder = 0;
            var split = filename.Split(new string[] { "__" }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length > 1) {
                filename = split[1];
                int tmp;
                if (Int32.TryParse(split[0], out tmp)) {
                    sortOrder = tmp;
                }
            }

            //e.g. CategoryDashboard -> Category Dashboard
            var sb = new StringBuilder();
            foreach (var c in filename) {
                // Every character that ToUpper leaves unchanged, such as capitals and digits, gets
                // a space in front.
                if (c.ToString() == c.ToString().ToUpper() || c == '_') { // e.g. ABCd -> A BCd, or A_bcd -> A bcd
                    sb.Append(' ');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        public AdminPagesManager() {
            pagesDirectory = HostingEnvironment.MapPath("~/App_Admin/Administration/Pages");

            // ApplicationPhysicalPath ends with a separator, so GetDirectoryName returns the
            // application folder itself and its parent becomes serverDirectory, e.g. C:\sites\App\
            // gives C:\sites\.
            var currDir = Path.GetDirectoryName(HostingEnvironment.ApplicationPhysicalPath);
            var prevDir = Directory.GetParent(currDir).FullName;
            serverDirectory = prevDir + Path.DirectorySeparatorChar;
        }
    }

    /// <summary>
    /// Children is set only for folders and always holds at least one node.
    /// </summary>
    public class TreeNode {
        public string Title { get; set; }
        public string Path { get; set; }
        public bool IsDir { get; set; }
        public List<TreeNode> Children { get; set; }
        public int SortOrder { get; set; }
    }
}
