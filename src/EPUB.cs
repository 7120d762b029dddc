/*
 * Holds one OPF package document in memory for the book at FilePath. The constructor loads that
 * file if it exists, or else builds a new package from a template with a fresh random UUID as its
 * identifier. Callers then read or edit the XML through getopfxml and metadata, and setcover adds
 * or updates the cover entries. Nothing reaches disk until WriteOpfContent saves the whole
 * document back to FilePath.
 */
using System;
using System.IO;
using System.Web;
using System.Xml;

namespace eCore
{
    /// <summary>The book's OPF package, kept at FilePath.</summary>
    public class EPUB
    {
        /// <summary>
        /// The template passes through string.Format, with {0} filled by a Guid, so any literal
        /// brace added to it must be doubled.
        /// </summary>
        private const string NewPackage = @"<?xml version=""1.0"" encoding=""utf-8""?>
<package xmlns=""http://www.idpf.org/2007/opf"" version=""2.0"" unique-identifier=""BookId"">
  <metadata xmlns:dc=""http://purl.org/dc/elements/1.1/"" xmlns:opf=""http://www.idpf.org/2007/opf"">
    <dc:title>Book Title</dc:title>
    <dc:creator>evvaTix</dc:creator>
    <dc:identifier id=""BookId"">urn:uuid:{0}</dc:identifier>
    <dc:language>en</dc:language>
  </metadata>
  <manifest />
  <spine />
</package>";

        private readonly XmlDocument opf = new XmlDocument();
        /// <summary>
        /// Maps the prefix opf to the package namespace, since every XPath query here must name the
        /// default-namespace elements through a prefix.
        /// </summary>
        private readonly XmlNamespaceManager nsmgr;

        /// <summary>
        /// Also the base against which setcover makes image hrefs relative, so it should point at
        /// the .opf file itself.
        /// </summary>
        public string FilePath;
        public string Title;
        public string Creator;

        /// <summary>
        /// An existing file that is not well-formed XML makes XmlDocument.Load throw here.
        /// </summary>
        public EPUB(string filePath)
        {
            FilePath = filePath;
            if (File.Exists(filePath))
                opf.Load(filePath);
            else
                opf.LoadXml(string.Format(NewPackage, Guid.NewGuid()));
            nsmgr = new XmlNamespaceManager(opf.NameTable);
            nsmgr.AddNamespace("opf", "http://www.idpf.org/2007/opf");
        }

        public XmlDocument getopfxml()
        {
            return opf;
        }

        public XmlNode metadata()
        {
            return opf.SelectSingleNode("opf:package/opf:metadata", nsmgr);
        }

        /// <summary>Registers the image as the book's cover, in the manifest and as meta name="cover".</summary>
        public void setcover(string path)
        {
            // Gives a path relative to the OPF's folder, unescaped. For example, FilePath
            // C:\b\OEBPS\content.opf and path C:\b\OEBPS\Images\my cover.png give "Images/my
            // cover.png" rather than "Images/my%20cover.png".
            string href = Uri.UnescapeDataString(new Uri(FilePath).MakeRelativeUri(new Uri(path)).ToString());
            // Reusing an existing cover-image item, like the existing meta below, keeps repeated
            // calls from adding duplicates.
            XmlElement item = (XmlElement)opf.SelectSingleNode("opf:package/opf:manifest/opf:item[@id='cover-image']", nsmgr);
            if (item == null)
            {
                item = opf.CreateElement("item", "http://www.idpf.org/2007/opf");
                opf.SelectSingleNode("opf:package/opf:manifest", nsmgr).AppendChild(item);
            }
            item.SetAttribute("id", "cover-image");
            item.SetAttribute("href", href);
            // The type comes from the file extension, e.g. .png gives image/png.
            item.SetAttribute("media-type", MimeMapping.GetMimeMapping(path));

            XmlElement meta = (XmlElement)metadata().SelectSingleNode("opf:meta[@name='cover']", nsmgr);
            if (meta == null)
            {
                meta = opf.CreateElement("meta", "http://www.idpf.org/2007/opf");
                metadata().AppendChild(meta);
            }
            meta.SetAttribute("name", "cover");
            meta.SetAttribute("content", "cover-image");
        }

        public void WriteOpfContent()
        {
            // Overwrites FilePath; the target folder must already exist.
            opf.Save(FilePath);
        }
    }
}
