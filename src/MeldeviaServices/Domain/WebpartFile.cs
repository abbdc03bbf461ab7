/*
 * Holds one web part definition read from JSON and renders it as a v3 .webpart XML document. ToXml
 * puts the type name under metaData, and puts Title, Description, Content and ChromeType under
 * properties. Group is not written into the XML; InstallWebparts sets it on the gallery item
 * instead.
 */
using System;
using System.Xml.Linq;


namespace DordeVio.MeldeviaServices.Domain
{
    public class WebpartFile
    {
        public string Type { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Content { get; set; }
        public string ChromeType { get; set; }

        public string Group { get; set; }

        public XDocument ToXml()
        {
            XNamespace ns = "http://schemas.microsoft.com/WebPart/v3";

            // A null Title, Description, Content or ChromeType gives an empty element. A null Type
            // makes the XAttribute constructor throw.
            var doc = new XDocument(
                new XElement("webParts",
                   new XElement(ns + "webPart",
                       new XElement(ns + "metaData",
                           new XElement(ns + "type", new XAttribute("name", Type))),
                       new XElement(ns + "data",
                           new XElement(ns + "properties",
                               new XElement(ns + "property", new XAttribute("name", "Title"), new XAttribute("type", "string"), Title),
                               new XElement(ns + "property", new XAttribute("name", "Description"), new XAttribute("type", "string"), Description),
                               new XElement(ns + "property", new XAttribute("name", "Content"), new XAttribute("type", "string"), Content),
                               new XElement(ns + "property", new XAttribute("name", "ChromeType"), new XAttribute("type", "chrometype"), ChromeType)))
                       )));
            return doc;
        }
    }
}
