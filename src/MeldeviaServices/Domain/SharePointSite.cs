/*
 * Installs web part definitions into a SharePoint site's web part gallery, and reads the current
 * user from an access token. InstallModule runs InstallWebparts, which reports progress to the
 * ProcessManager: first a header, then one StepCompleted per installed web part.
 * GetTotalInstallSteps counts the same JSON files under ~/App/Webparts, subfolders included, that
 * InstallWebparts walks. Each file is deserialized to WebpartFile, rendered to XML and uploaded
 * through DeployFile. DeployFile checks out an existing file, overwrites it, checks it back in,
 * and retries with growing delays.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Text;
using Briretro.SharePoint;
using Microsoft.SharePoint.Client;
using DordeVio.Managers;
using System.Web.Hosting;
using Newtonsoft.Json;
using DordeVio.Models;
using DordeVio.MeldeviaServices.Domain;
using File = Microsoft.SharePoint.Client.File;

namespace DordeVio.MeldeviaServices.Domain
{
    public class SharePointSite
    {
        private string _url;
        /// <summary>
        /// Supplies the app-only contexts used for installing. User lookup uses a token context
        /// instead.
        /// </summary>
        private MeldeviaClientContextFactory contextFactory = new MeldeviaClientContextFactory();
        public SharePointSite(string url)
        {
            this._url = url;
        }

        public void InstallModule(ProcessManager processMng, Guid processId)
        {
            InstallWebparts(processMng, processId);
        }
        public int GetTotalInstallSteps()
        {
            return getWebpartFiles().Length;
        }
        /// <summary>
        /// Builds the context from the caller's token, so the result is the user behind that token.
        /// Only LoginName, Email and Title are loaded. The login name is passed through
        /// Utils.GetLastPartOfSpLoginName before it is stored. Returns null only when CurrentUser
        /// is null.
        /// </summary>
        public MeldeviaUser GetUserFromToken(string meldeviaSPToken, string url)
        {
            MeldeviaUser meldeviaUser = null;
            using (ClientContext context = TokenHelper.GetClientContextWithAccessToken(url, meldeviaSPToken))
            {
                var currentUser = context.Web.CurrentUser;
                context.Load(currentUser, x => x.LoginName, x => x.Email, x => x.Title);
                context.ExecuteQueryRetry(10, 500, "ISV|MELDEVIA|DORDEVIO/1.0");
                if (currentUser != null)
                {
                    var loginName = Utils.GetLastPartOfSpLoginName(currentUser.LoginName);
                    meldeviaUser = new MeldeviaUser { DisplayName = currentUser.Title, LoginName = loginName, Email = currentUser.Email };
                }
            }
            return meldeviaUser;
        }

        private void InstallWebparts(ProcessManager processMng, Guid processId)
        {
            var stepHeaderInfo = "Installing webparts";
            processMng.UpdateStepInfo(processId, stepHeaderInfo);

            // One context serves every web part and is disposed after the loop.
            using (var context = contextFactory.GetAppOnlyClientContext(_url))
            {
                // ServerRelativeUrl is needed below to build the gallery path.
                context.Load(context.Site, s => s.ServerRelativeUrl);
                context.ExecuteQueryRetry(10, 500, "ISV|MELDEVIA|DORDEVIO/1.0");

                var webpartFiles = getWebpartFiles();
                processMng.UpdateStepInfo(processId, $"{stepHeaderInfo}. Number of webparts: {webpartFiles.Length}");

                foreach (var webpartFileInfo in webpartFiles)
                {
                    // A file whose JSON deserializes to null is skipped and completes no step.
                    var webpart = JsonConvert.DeserializeObject<WebpartFile>(System.IO.File.ReadAllText(webpartFileInfo.FullName));
                    if (webpart != null)
                    {
                        // create a webpart file
                        string targetFileName = Path.GetFileNameWithoutExtension(webpartFileInfo.Name) + ".webpart";
                        // For the root site "/" this gives "/_catalogs/wp". For "/sites/hr" it
                        // gives "/sites/hr/_catalogs/wp", so no double slash appears.
                        var webpartsCatalog = context.Site.ServerRelativeUrl == "/" ? "/_catalogs/wp" : $"{context.Site.ServerRelativeUrl}/_catalogs/wp";
                        // The XML declaration is prepended because converting an XDocument to a
                        // string leaves it out.
                        var webpartCatalogFile = DeployFile(context, webpartsCatalog, targetFileName, $"<?xml version=\"1.0\" encoding=\"utf-8\"?>{webpart.ToXml()}");

                        // set the group
                        webpartCatalogFile.ListItemAllFields["Group"] = webpart.Group;
                        // The Group change is queued and is sent by the next ExecuteQueryRetry.
                        webpartCatalogFile.ListItemAllFields.Update();


                        context.ExecuteQueryRetry(10, 500, "ISV|MELDEVIA|DORDEVIO/1.0");

                        // One step per installed web part, to match the count from
                        // GetTotalInstallSteps.
                        processMng.StepCompleted(processId, $"{stepHeaderInfo}. Webpart installed: {targetFileName}");
                    }
                }
            }
        }


        private FileInfo[] getWebpartFiles()
        {
            // MapPath resolves the app-relative folder against the hosting environment's physical
            // path.
            var webpartsPath = HostingEnvironment.MapPath("~/App/Webparts");


            DirectoryInfo directory = new DirectoryInfo(webpartsPath);
            // Searches subfolders too. Only .json files are taken.
            return directory.GetFiles("*.json", SearchOption.AllDirectories);

        }

        /// <summary>
        /// Encodes the content as UTF-8 and sets Overwrite, so an existing file at
        /// folderUrl/fileName is replaced.
        /// </summary>
        private File DeployFile(ClientContext clientContext, string folderUrl, string fileName, string fileContent)
        {
            return DeployFile(clientContext, folderUrl, fileName, new FileCreationInformation
            {
                Overwrite = true,
                Content = Encoding.UTF8.GetBytes(fileContent),
                Url = $"{folderUrl}/{fileName}"
            });
        }

        /// <summary>
        /// The file reference is client-side and is not loaded. It only names the url to check out
        /// and check in.
        /// </summary>
        private File DeployFile(ClientContext clientContext, string folderUrl, string fileName, FileCreationInformation fileCreationInformation)
        {
            // Get file
            File file = clientContext.Site.RootWeb.GetFileByServerRelativeUrl(folderUrl + "/" + fileName);

            // if file is there, make sure it is checked out first
            bool hadToCheckOut = false;

            // CheckOut fails when the file does not exist or cannot be checked out, and that
            // failure is ignored. hadToCheckOut stays false in that case, so a check-in is queued
            // only for a file this call checked out.
            try
            {
                file.CheckOut();
                clientContext.ExecuteQueryRetry();
                hadToCheckOut = true;
            }
            catch (Exception)
            {
            }

            // Up to four tries. Failures one to three sleep 5000, 10000 and 15000 ms. The fourth
            // failure, with attempts at 4, rethrows. A success breaks out before any sleep.
            int attempts = 0;
            while (true)
            {
                try
                {
                    // this upload is overwriting the file if it existed before
                    clientContext.Site.RootWeb.GetFolderByServerRelativeUrl(folderUrl).Files.Add(fileCreationInformation);

                    // Perform the check-in operation if file was checked out
                    if (hadToCheckOut)
                    {
                        // Queued in the same batch as the upload, so both are sent by one
                        // ExecuteQueryRetry.
                        file.CheckIn("App install", CheckinType.MajorCheckIn);
                    }

                    clientContext.ExecuteQueryRetry(10, 500, "ISV|MELDEVIA|DORDEVIO/1.0");

                    break;
                }
                catch (Exception)
                {
                    attempts++;
                    if (attempts > 3)
                    {
                        throw;
                    }
                }

                System.Threading.Thread.Sleep(5000 * attempts);
            }

            // Returns the reference taken before the upload, which points at the same url.
            return file;
        }
    }

}
