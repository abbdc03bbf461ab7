using System.Collections.Generic;
using System.Net.Mail;

namespace DordeVio.Models
{
    /// <summary>
    /// Holds the parts of an outgoing email. The constructor starts every collection empty rather
    /// than null, so callers can enumerate them at once.
    /// </summary>
    public class EmailSettings
    {

        public EmailSettings()
        {
            AdditionalHeaders = new Dictionary<string, string>();
            BCC = new List<string>();
            CC = new List<string>();
            To = new List<string>();
            Attachments = new List<Attachment>();
        }

        public IDictionary<string, string> AdditionalHeaders { get; set; }

        /// <summary>
        /// BCC, CC and To are exposed as IEnumerable. Adding to them means replacing the sequence
        /// or casting back to the List the constructor created.
        /// </summary>
        public IEnumerable<string> BCC { get; set; }

        public string Body { get; set; }

        public IEnumerable<string> CC { get; set; }

        public string From { get; set; }

        public string Subject { get; set; }

        public IEnumerable<string> To { get; set; }

        /// <summary>
        /// Uses System.Net.Mail Attachment objects.
        /// </summary>
        public List<Attachment> Attachments { get; set; }
    }
}
