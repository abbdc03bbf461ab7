/*
 * Flattens a SharePoint document list item into plain strings and dates, reading each field
 * through SPListManager helpers.
 */
using Microsoft.SharePoint.Client;
using System;
using DordeVio.Managers;

namespace DordeVio.Models
{
    public class CourseDocument
    {
        public string Title { get; set; }
        public string Url { get; set; }
        public string Id { get; set; }
        public string Icon { get; set; }

        public string FileType { get; set; }
        public string Author { get; set; }
        public DateTimeOffset? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTimeOffset? ModifiedDate { get; set; }

        internal void FillFromRow(ListItem item)
        {
            this.Title = SPListManager.GetStringFromSpItemField(item, SPListManager.SpFields.Title);

            this.Url = SPListManager.GetStringFromSpItemField(item, SPListManager.SpFields.Url);

            this.Id = SPListManager.GetStringFromSpItemField(item, SPListManager.SpFields.Id);

            this.Icon = SPListManager.GetStringFromSpItemField(item, SPListManager.SpFields.DocIcon);
            // The file type is the text after the last '.'. For example, "/docs/plan.v2.docx"
            // gives "docx". With no dot, LastIndexOf returns -1, so the whole Url is kept.
            this.FileType = this.Url.Substring(this.Url.LastIndexOf(".") + 1);

            var author = SPListManager.GetUserFromSpItemField(item, SPListManager.SpFields.Author);
            var modifiedBy = SPListManager.GetUserFromSpItemField(item, SPListManager.SpFields.Editor);

            // Author and ModifiedBy stay null when the user field reader returns null. Otherwise
            // they take the lookup's display value.
            if (author != null)
            {
                this.Author = author.LookupValue;
            }

            if (modifiedBy != null)
            {
                this.ModifiedBy = modifiedBy.LookupValue;
            }

            // Created and ModifiedDate are nullable and take whatever the date reader returns.
            this.Created = SPListManager.GetDateFromSpItemField(item, SPListManager.SpFields.Created);
            this.ModifiedDate = SPListManager.GetDateFromSpItemField(item, SPListManager.SpFields.Modified);
        }
    }
}
