// Stands in for SharePoint's client library (CSOM) and keeps sites in a folder (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum FileLevel
    {
        Published = 1,
        Draft = 2,
        Checkout = 255
    }

    public enum CheckinType
    {
        MinorCheckIn = 0,
        MajorCheckIn = 1,
        OverwriteCheckIn = 2
    }

    // The site collection; its root web is the context's web.
    public class Site : IFillable
    {
        private readonly ClientContext context;

        internal Site(ClientContext context) => this.context = context;

        public string ServerRelativeUrl => context.Folder.WebServerRelativeUrl;
        public Web RootWeb => context.Web;

        void IFillable.Fill() => ((IFillable)context.Web).Fill();
    }

    // A web is the folder <root>/<host><server-relative url>; loading it fails when that is missing.
    public class Web : IFillable
    {
        private User currentUser;

        internal Web(ClientRuntimeContext context, string serverRelativeUrl)
        {
            Context = context;
            ServerRelativeUrl = serverRelativeUrl;
            Lists = new ListCollection(this);
        }

        public ClientRuntimeContext Context { get; }
        public string ServerRelativeUrl { get; }
        /// <summary>
        /// Null until the web is filled; CSOM throws when Url is read before it was loaded.
        /// </summary>
        public string Url { get; private set; }
        public ListCollection Lists { get; }
        public User CurrentUser => currentUser ?? (currentUser = new User(this));
        internal string FolderPath => Context.Folder.WebPath;

        public File GetFileByServerRelativeUrl(string serverRelativeUrl) => new File(this, Context.Folder.Resolve(serverRelativeUrl));

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl) => new Folder(this, Context.Folder.Resolve(serverRelativeUrl));

        internal string Map(string serverRelativeUrl) => Context.Folder.Map(serverRelativeUrl);

        void IFillable.Fill()
        {
            if (!Directory.Exists(FolderPath))
            {
                // CSOM gives a WebException with a 404 status for a missing site rather than a
                // ServerException.
                throw new ServerException($"404 Not Found: no site at {Context.Url} ({FolderPath} is missing).", 404, "System.IO.DirectoryNotFoundException");
            }

            Url = Context.Url.TrimEnd('/');
        }
    }

    // The user the request's bearer token belongs to in the web's _users.json.
    public class User : IFillable
    {
        private readonly Web web;

        internal User(Web web) => this.web = web;

        public string LoginName { get; private set; }
        public string Email { get; private set; }
        public string Title { get; private set; }

        void IFillable.Fill()
        {
            var user = SiteFolder.ReadJsonOrEmpty(Path.Combine(web.FolderPath, "_users.json"))[web.Context.AccessToken] as JObject;
            if (user == null)
            {
                throw ServerException.Unauthorized("the bearer token belongs to no user in _users.json");
            }

            LoginName = (string)user["LoginName"];
            Email = (string)user["Email"];
            Title = (string)user["Title"];
        }
    }

    public class Folder
    {
        internal Folder(Web web, string serverRelativeUrl)
        {
            Web = web;
            ServerRelativeUrl = serverRelativeUrl;
            Files = new FileCollection(this);
            Properties = new PropertyValues(this);
        }

        public string ServerRelativeUrl { get; }
        public FileCollection Files { get; }
        public PropertyValues Properties { get; }
        internal Web Web { get; }
    }

    // A folder's property bag; a list's root folder has vti_listname, the list id as "{GUID}".
    public class PropertyValues : IFillable
    {
        private readonly Folder folder;

        internal PropertyValues(Folder folder) => this.folder = folder;

        public Dictionary<string, object> FieldValues { get; } = new Dictionary<string, object>();

        public object this[string propertyName] => FieldValues.TryGetValue(propertyName, out var value) ? value : null;

        void IFillable.Fill()
        {
            FieldValues.Clear();
            var list = folder.Web.Lists.FirstOrDefault(l => SiteFolder.SameUrl(l.RootFolderUrl, folder.ServerRelativeUrl));
            if (list != null)
            {
                // Only vti_listname is set, and only for a list's root folder; a real folder's
                // property bag holds many more entries.
                FieldValues["vti_listname"] = list.Id.ToString("B").ToUpperInvariant();
            }
            else if (!Directory.Exists(folder.Web.Map(folder.ServerRelativeUrl)))
            {
                throw ServerException.NotFound(folder.ServerRelativeUrl);
            }
        }
    }

    public class FileCollection
    {
        private readonly Folder folder;

        internal FileCollection(Folder folder) => this.folder = folder;

        public File Add(FileCreationInformation parameters)
        {
            var url = parameters.Url.StartsWith("/", StringComparison.Ordinal) ? parameters.Url : folder.ServerRelativeUrl.TrimEnd('/') + "/" + parameters.Url;
            var file = folder.Web.GetFileByServerRelativeUrl(url);
            var content = parameters.Content ?? new byte[0];
            var overwrite = parameters.Overwrite;
            folder.Web.Context.Enqueue(() => file.Write(content, overwrite));
            return file;
        }
    }

    public class FileCreationInformation
    {
        public bool Overwrite { get; set; }
        public byte[] Content { get; set; }
        public string Url { get; set; }
    }

    // A file; while checked out the marker <file>.checkout exists; its fields are <file>.fields.json.
    public class File : IFillable
    {
        private readonly Web web;
        private ListItem listItemAllFields;

        internal File(Web web, string serverRelativeUrl)
        {
            this.web = web;
            ServerRelativeUrl = serverRelativeUrl;
        }

        public string ServerRelativeUrl { get; }

        // Published unless checked out; filled when the file or its list item is loaded.
        public FileLevel Level { get; private set; }
        public ListItem ListItemAllFields => listItemAllFields ?? (listItemAllFields = new ListItem(web, this));
        internal string Path => web.Map(ServerRelativeUrl);
        internal string FieldsPath => Path + ".fields.json";
        private string CheckoutPath => Path + ".checkout";

        public void CheckOut()
        {
            web.Context.Enqueue(() =>
            {
                RequireExists();
                System.IO.File.WriteAllText(CheckoutPath, DateTime.UtcNow.ToString("o"));
            });
        }

        /// <summary>
        /// The comment and check-in type are ignored and no version is recorded, unlike SharePoint,
        /// which keeps both with the new version.
        /// </summary>
        public void CheckIn(string comment, CheckinType checkInType)
        {
            web.Context.Enqueue(() =>
            {
                RequireExists();
                if (!System.IO.File.Exists(CheckoutPath))
                {
                    throw new ServerException($"The file {ServerRelativeUrl} is not checked out.", 500, "Microsoft.SharePoint.SPFileCheckOutException");
                }

                System.IO.File.Delete(CheckoutPath);
            });
        }

        /// <summary>
        /// Level is only Checkout or Published here, never Draft, whereas in SharePoint a minor
        /// check-in leaves the file at Draft.
        /// </summary>
        void IFillable.Fill() => Level = System.IO.File.Exists(CheckoutPath) ? FileLevel.Checkout : FileLevel.Published;

        internal void RequireExists()
        {
            if (!System.IO.File.Exists(Path))
            {
                throw ServerException.NotFound(ServerRelativeUrl);
            }
        }

        internal void Write(byte[] content, bool overwrite)
        {
            if (!overwrite && System.IO.File.Exists(Path))
            {
                throw new ServerException($"A file with the name {ServerRelativeUrl} already exists.", 500, "Microsoft.SharePoint.SPFileExistsException");
            }

            // Missing parent folders are created on the way; SharePoint fails when the target
            // folder does not exist.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            System.IO.File.WriteAllBytes(Path, content);
        }
    }
}
