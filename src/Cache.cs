/*
 * Keeps a per-document working folder in the temp directory and imports text, HTML, EPUB, Kindle
 * and Word files into the active Word document. The folder is named after the MD5 of the
 * document's full path and holds Images, IMPORT and EPUB/OEBPS trees plus a config.cfg that lists
 * imported files. impotrfile runs import on a separate STA thread and waits for it; import checks
 * the config for repeats, adds a file-name heading, then dispatches by extension. EPUB and Kindle
 * imports go through an OPF: metadata is merged into curr_EPUB, non-HTML resources are copied, NCX
 * entries become heading tags in the HTML files, and each HTML file passes through sethtml and
 * importhtml before insertion. The mutex mtx is held while building the cache and during an
 * import, and the progress form runs on its own thread, signalling progshown once it is visible.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Web.Security;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;
using System.Web;
using System.Runtime.InteropServices;
using eCore;
using System.Text.RegularExpressions;
using ICSharpCode;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip; 

namespace evvaTix
{
    /// <summary>
    /// Holds the Word document and EPUB model that imports work on. Every path property derives
    /// from cachepath, so they all follow whichever document is currently assigned.
    /// </summary>
    public class Cache
    {
        /// <summary>
        /// Taken by buildall and held by import for its whole run. import releases it both on the
        /// cancel return and at its normal end.
        /// </summary>
        public Mutex mtx = new System.Threading.Mutex();
        private Document _ActiveDocument;
        private string guid = "";
        /// <summary>
        /// Recomputed on every read as the temp folder plus the MD5 of the document's full path, so
        /// one document always maps to one folder. If reading FullName throws, for example because
        /// no document is set, a fixed shared folder name is used instead.
        /// </summary>
        public string cachepath
        {
            get 
            {
                try
                {
                    string documentPath = _ActiveDocument.FullName;
                    string md5 = FormsAuthentication.HashPasswordForStoringInConfigFile(documentPath, "MD5");
                    return Path.GetTempPath() + md5;
                }
                catch
                {
                    return Path.GetTempPath() + "eBookMaker_Closed";
                }
 
            }
        }
        /// <summary>
        /// Created by showprog on its own thread. Importers close it through prog.Invoke, and they
        /// are only reached after progshown has been signalled.
        /// </summary>
        public progress prog;
        /// <summary>
        /// Auto-reset event set by the form's Shown handler and consumed by a single WaitOne in
        /// import. This ensures prog exists and has a window handle before any Invoke on it.
        /// </summary>
        private AutoResetEvent progshown = new AutoResetEvent(false);

        /// <summary>
        /// EPUB model that OPF imports merge metadata into and that WriteOpfContent persists. It
        /// must be set before an EPUB or Kindle import runs.
        /// </summary>
        public EPUB curr_EPUB
        {
            get { return _curr_epub; }
            set { _curr_epub = value; }
        }

        /// <summary>
        /// Assigning a different document changes cachepath and every folder derived from it. Set
        /// it before init or any import.
        /// </summary>
        public Document ActiveDocument
        {
            get 
            {
                return _ActiveDocument;
            }
            set 
            {
                _ActiveDocument = value;
            }

        }
        /// <summary>
        /// Folder for image and resource copies; buildpath creates it.
        /// </summary>
        public string imagepath
        {
            get
            {
                return string.Format("{0}\\Images", cachepath);
            }

        }        public string importpath
        {
            get
            {
                return string.Format("{0}\\IMPORT", cachepath);
            }

        }
        public string epubpath
        {
            get
            {
                return string.Format("{0}\\EPUB", cachepath);
            }

        }
        /// <summary>
        /// Fixed locations inside the EPUB\OEBPS folder that buildpath creates.
        /// </summary>
        public string NcxFile
        {
            get
            {
                return string.Format("{0}\\EPUB\\OEBPS\\Toc.ncx", cachepath);
            }

        }
        public string OpfFile
        {
            get
            {
                return string.Format("{0}\\EPUB\\OEBPS\\content.opf", cachepath);
            }

        }
        /// <summary>
        /// XML record of imports. buildcfg creates it with an empty Cfg/import element, and each
        /// importer appends an item holding the source path.
        /// </summary>
        public string CfgFile
        {
            get
            {
                return string.Format("{0}\\config.cfg", cachepath);
            }
        }

        /// <summary>
        /// Reset to false by impotrfile before the worker starts and read after Join. It becomes
        /// true only when the importer chosen by extension returns true, so an unhandled extension
        /// leaves it false.
        /// </summary>
        private bool laststat;

        /// <summary>
        /// 解压缩文件
        /// </summary>
        /// <param name="zipFilePath">带文件名全路径</param>
        /// <param name="unZipDir">解压路径</param>
        public bool UnZip(string zipFilePath, string unZipDir)
        {
            // A missing archive returns false before any folder is created.
            if (!File.Exists(zipFilePath))
            {
                return false;
            }

            //解压目录
            if (unZipDir == string.Empty)
                unZipDir = zipFilePath.Replace(Path.GetFileName(zipFilePath), Path.GetFileNameWithoutExtension(zipFilePath));

            // An empty target falls back to the archive path without its extension, e.g.
            // C:\b\book.epub gives C:\b\book. The trailing backslash lets entry folder names be
            // appended directly.
            if (!unZipDir.EndsWith(@"\"))
                unZipDir += @"\";

            //目录不存在则创建
            functions.CreateDirectory(unZipDir);
     
                // ZipInputStream walks entries in order; after GetNextEntry, Read returns only the
                // current entry's bytes and returns 0 when that entry ends.
                using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFilePath)))
                {
                    // Any failure while reading entries or writing files returns false, and files
                    // already written stay on disk.
                    try
                    {

                        ZipEntry theEntry;
                        // The full path keeps the trailing backslash, so the prefix test below
                        // does not accept a sibling folder such as C:\b\book2.
                        string baseDir = Path.GetFullPath(unZipDir);

                        while ((theEntry = s.GetNextEntry()) != null)
                        {
                            //只解压位于解压目录内的条目
                            string targetPath = Path.GetFullPath(Path.Combine(unZipDir, theEntry.Name));
                            // Entries such as ..\x.txt resolve outside baseDir and are skipped
                            // entirely.
                            if (!targetPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                                continue;

                            //创建当前文件夹
                            string directoryName = Path.GetDirectoryName(theEntry.Name);
                            // Directory entries end in a separator, so their file name is empty.
                            string fileName = Path.GetFileName(theEntry.Name);

                            //在目录不为空时创建目录（zip包内的空目录）
                            if (directoryName.Length > 0)
                                Directory.CreateDirectory(unZipDir + directoryName);

                            if (!directoryName.EndsWith(@"\"))
                                directoryName += @"\";

                            // Directory-only entries produce just the folder created above.
                            if (fileName != String.Empty)
                            {
                                // File.Create overwrites a file of the same name left by an
                                // earlier extraction.
                                using (FileStream streamWriter = File.Create(targetPath))
                                {
                                    // Copies the entry in 2048-byte chunks until Read returns 0.
                                    int size = 2048;
                                    byte[] data = new byte[size];
                                    while (true)
                                    {
                                        size = s.Read(data, 0, data.Length);
                                        if (size > 0)
                                        {
                                            streamWriter.Write(data, 0, size);
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                   }
                        catch 
                        {
                            return false;
                        }
                   }

            // Also returns true for an archive with no entries.
            return true;
        }

        /// <summary>
        /// Parent folders are listed before their children. OEBPS\Text\Images is not created here;
        /// import creates it before any importer copies into it.
        /// </summary>
        private void buildpath()
        {
            functions.CreateDirectory(cachepath);
            functions.CreateDirectory(cachepath + "\\Images");
            functions.CreateDirectory(cachepath + "\\IMPORT");
            functions.CreateDirectory(cachepath + "\\EPUB");
            functions.CreateDirectory(cachepath + "\\EPUB\\OEBPS");
            functions.CreateDirectory(cachepath + "\\EPUB\\OEBPS\\Images");
        }

        private bool buildcfg()
        {
            // An existing config is left untouched so earlier import records survive.
            if(File.Exists(CfgFile))
                return true;
            
            string strcfg = @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""no""?>
<Cfg>
  <import />
</Cfg>";

            // StreamWriter with Encoding.UTF8 writes a byte-order mark, which XmlDocument.Load
            // accepts.
            StreamWriter strwirtercfg = new StreamWriter(File.Open(CfgFile, FileMode.OpenOrCreate, FileAccess.Write), Encoding.UTF8);
            strwirtercfg.Write(strcfg);
            strwirtercfg.Close();
            strwirtercfg.Dispose();

            return true;
        }

        /// <summary>
        /// Called on its own STA thread by init, or directly by import when the config is missing;
        /// the argument is not read. It records a fresh guid and creates the folders and config
        /// while holding mtx.
        /// </summary>
        private void buildall(object obj)
        {
            mtx.WaitOne();
            guid = Guid.NewGuid().ToString();
            buildpath();
            buildcfg();
            mtx.ReleaseMutex();
        }

        /// <summary>
        /// Rewrites an HTML string read from filename so local images and linked resources point to
        /// Images/&lt;name&gt; copies in the cache. References that are broken, or image sources
        /// that are empty, lose their whole tag. Anchors are then unwrapped to their text, and
        /// CleanHtml strips listed tags and attributes.
        /// </summary>
        private string sethtml(string htmlstr, string filename)
        {
            // Captures the src of each img tag, quoted or unquoted, as group imgUrl, ignoring
            // case.
            Regex regImg = new Regex(@"<IMG\b[^<>]*?\bsrc[\s\t\r\n]*=[\s\t\r\n]*[""']?[\s\t\r\n]*(?<imgUrl>[^\s\t\r\n""'<>]*)[^<>]*?/?[\s\t\r\n]*>", RegexOptions.IgnoreCase);
            Regex regLink = new Regex(@"<link\b[^<>]*?\bhref[\s\t\r\n]*=[\s\t\r\n]*[""']?[\s\t\r\n]*(?<imgUrl>[^\s\t\r\n""'<>]*)[^<>]*?/?[\s\t\r\n]*>", RegexOptions.IgnoreCase);
            // Matches a whole anchor with an href and captures its inner text, excluding nested a
            // tags. (?is) lets the match span lines.
            string pattern = @"(?is)<a[^>]*?href=(['""]?)(?<url>[^'""\s>]+)\1[^>]*>(?<text>(?:(?!</?a\b).)*)</a>";

            MatchCollection matches = regImg.Matches(htmlstr);
            string mc = null;
            // The matches are collected before the loop, so editing htmlstr does not disturb
            // iteration. Replace changes every occurrence of the same src text, not only this tag.
            foreach (Match match in matches)
            {
                mc = match.Groups["imgUrl"].Value;
                if(mc.Length>=1)
                {
                    // A relative src resolves against the HTML file's own location, e.g.
                    // images/a.png in C:\x\ch1.html gives C:\x\images\a.png.
                    var uri = new Uri(new Uri(filename), mc);
                    var localPath = uri.LocalPath;

                    if (File.Exists(uri.LocalPath))
                    {
                        string strfilename = Path.GetFileName(localPath);
                        // The image is copied to both the cache Images folder and the EPUB text
                        // images folder, overwriting same-named files. Two sources with the same
                        // file name in different folders end up as one copy.
                        File.Copy(localPath, string.Format(@"{0}\{1}", imagepath, strfilename), true);
                        File.Copy(localPath, string.Format(@"{0}\EPUB\OEBPS\Text\Images\{1}", cachepath, strfilename), true);
                        Globals.ThisAddIn.WriteLog("sethtml: " + mc + " to " + string.Format(@"Images/{0}", strfilename)); 
                        // For example, src ../img/a.png becomes Images/a.png.
                        htmlstr = htmlstr.Replace(mc, string.Format(@"Images/{0}", strfilename));
                    }
                    else
                    { 
                        //can not find image file.
                        htmlstr = htmlstr.Replace(match.Value, "");
                    }
                }
                else
                {
                    // An img whose src captured nothing is removed whole.
                    htmlstr = htmlstr.Replace(match.Value, "");
                }
            }

            // Runs on the already rewritten string. Link hrefs are copied only to the cache Images
            // folder, and empty hrefs are left as they are.
            MatchCollection linkmatches = regLink.Matches(htmlstr);
            foreach (Match match in linkmatches)
            {
                mc = match.Groups["imgUrl"].Value;
                if (mc.Length >= 1)
                {
                    var uri = new Uri(new Uri(filename), mc);
                    var localPath = uri.LocalPath;

                    if (File.Exists(uri.LocalPath))
                    {
                        File.Copy(uri.LocalPath, string.Format(@"{0}\Images\{1}", cachepath, Path.GetFileName(localPath)), true);
                        htmlstr = htmlstr.Replace(mc, string.Format(@"Images/{0}", Path.GetFileName(localPath)));
                    }
                    else
                    {
                        htmlstr = htmlstr.Replace(match.Value, "");
                    }
                }
            }

            // Each anchor is replaced by its text, which keeps the content but drops the
            // hyperlink.
            foreach (Match nextMatch in Regex.Matches(htmlstr, pattern))
            {
                htmlstr = htmlstr.Replace(nextMatch.Value, nextMatch.Groups["text"].Value);
                
            }
            // Because Replace acts on every occurrence, a short src such as a.png can also hit an
            // already rewritten Images/a.png and produce Images/Images/a.png. This collapses that
            // doubling where it follows a double quote.
            htmlstr = htmlstr.Replace("\"Images/Images/", "\"Images/");

            return CleanHtml(htmlstr);
        }

        /// <summary>
        /// The first pass removes opening and closing tags of the listed names and of prefixed tags
        /// such as o:p, keeping their inner text. The later passes delete clear, lang, size, name,
        /// face and prefixed attributes from the remaining tags.
        /// </summary>
        private string CleanHtml(string html)
        {
            //去除font,input,select,textarea,xml标签内额外的属性 [owxp]:\w+
            html = System.Text.RegularExpressions.Regex.Replace(html, @"<[/]?(font|input|textarea|select|xml|del|script|some|name|ins|[ovwxp]:\w+)[^>]*?>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            //去除标签内额外的属性
            html = System.Text.RegularExpressions.Regex.Replace(html, @"<([^>]*)(?:clear|lang|size|name|face|[ovwxp]:\w+)=(?:'[^']*'|""[^""]*""|[^\s>]+)([^>]*)>", @"<$1$2>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Each match consumes a whole tag, so one pass removes at most one such attribute per
            // tag. This second identical pass catches a second one, e.g. <p lang=x size=2> becomes
            // <p >.
            html = System.Text.RegularExpressions.Regex.Replace(html, @"<([^>]*)(?:clear|lang|size|name|face|[ovwxp]:\w+)=(?:'[^']*'|""[^""]*""|[^\s>]+)([^>]*)>", @"<$1$2>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return html;
        }

        /// <summary>
        /// Builds the cache on a separate STA thread and returns without waiting. buildall does not
        /// read the document passed to it; it uses whatever _ActiveDocument holds when it runs.
        /// </summary>
        public void init()
        {
            Thread thd = new Thread(new ParameterizedThreadStart(buildall));
            thd.SetApartmentState(ApartmentState.STA); 
            thd.Start(_ActiveDocument);
        }

        /// <summary>
        /// Flattens the NCX navMap into a depth-first list of navItems, with top-level entries at
        /// level 1. A missing file gives an empty list; an error is only logged and returns the
        /// items built so far.
        /// </summary>
        private List<navItem> getNavListFromNcxfile(string ncxfile)
        {
            var list = new List<navItem>();
            // currFile holds the last file subNode saw; clearing it makes the first item always
            // count as a new file.
            currFile = "";
            Globals.ThisAddIn.WriteLog("getNavListFromNcxfile() " + ncxfile);
            try
            {
                if (File.Exists(ncxfile))
                {
                    XmlDocument ncxdoc = new XmlDocument();
                    // A null resolver stops Load from fetching a DTD or external entities that the
                    // NCX declares.
                    ncxdoc.XmlResolver = null;
                    ncxdoc.Load(ncxfile);
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(ncxdoc.NameTable);
                    nsmgr.AddNamespace("ns", "http://www.daisy.org/z3986/2005/ncx/");
                    // If navMap is absent, nd is null and subNode throws; the catch below logs it.
                    XmlNode nd = ncxdoc.SelectSingleNode("ns:ncx/ns:navMap", nsmgr);

                    subNode(nd, 1, list, nsmgr);
                }
            }
            catch(Exception e)
            {
                Globals.ThisAddIn.WriteLog("error:" + e.Message);    
            }
            Globals.ThisAddIn.WriteLog("getNavListFromNcxfile() list.count:" + list.Count.ToString());
            Globals.ThisAddIn.WriteLog("getNavListFromNcxfile() end.");
            return list;
        }

        /// <summary>
        /// Walks children depth-first. Each navPoint with a navLabel becomes an item at
        /// outlineLevel, and its children follow it at outlineLevel+1, which keeps reading order.
        /// The returned string is always empty.
        /// </summary>
        private String subNode(XmlNode nd, int outlineLevel, List<navItem> list, XmlNamespaceManager nsmgr)
        {
            Globals.ThisAddIn.WriteLog("subNode()");
            foreach (XmlNode child in nd)
            {
                if (child.Name == "navPoint")
                {
                    XmlNode titleNd = child.SelectSingleNode("ns:navLabel", nsmgr);
                    if (titleNd != null)
                    {
                        XmlNode contentNd = child.SelectSingleNode("ns:content", nsmgr);
                        // A labelled navPoint without a content element throws here, which ends
                        // the walk in the caller's catch.
                        String source = contentNd.Attributes["src"].Value;
                        Globals.ThisAddIn.WriteLog("subNode() content src:" + source + ", Text:" + titleNd.InnerText + ", outlineLevel:" + outlineLevel.ToString());
                        navItem itemTmp = new navItem();
                        itemTmp.strFile_href = source;
                        itemTmp.strTitle = titleNd.InnerText;
                        itemTmp.outlineLevel = outlineLevel;
                        itemTmp.sameFileAsBeforeItem = true;

                        String filePath = source;
                        // A fragment is split off, e.g. ch1.html#sec2 gives strFile_href ch1.html
                        // and idStr sec2. A '#' at index 0 is not split.
                        if (filePath.IndexOf("#") > 0)
                        {
                            itemTmp.idStr = filePath.Substring(filePath.IndexOf("#") + 1);
                            filePath = filePath.Substring(0, filePath.IndexOf("#")).Trim();
                            itemTmp.strFile_href = filePath;
                        }
                        // The comparison ignores case and checks against the previous labelled
                        // item, across nesting levels. importByOpf uses the flag to decide between
                        // loading a new HTML file and editing the one already in memory.
                        if (filePath.Trim().ToLower() != currFile.Trim().ToLower())
                        {
                            Globals.ThisAddIn.WriteLog("false, currFile:" + currFile + ", strfile:" + filePath);
                            currFile = filePath;
                            itemTmp.sameFileAsBeforeItem = false;
                        }
                        list.Add(itemTmp);
                        Globals.ThisAddIn.WriteLog("subNode() list.item(" + (list.Count - 1).ToString() + ") strTitle:" + itemTmp.strTitle + ", strFile_href:" + itemTmp.strFile_href + ", outlineLevel:" + itemTmp.outlineLevel.ToString() + ", idStr:" + itemTmp.idStr + ", sameFileAsBeforeItem:" + itemTmp.sameFileAsBeforeItem);
                    }

                    // Recursion also runs for points without a label, so their children still
                    // appear one level deeper.
                    if (child.ChildNodes.Count > 0)
                    {
                        subNode(child, outlineLevel + 1, list, nsmgr);
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Imports one HTML file. It reads the file, or uses fileContent when given, rewrites
        /// resources with sethtml, and saves the result in the cache under the same file name. It
        /// then inserts that copy after the document's last paragraph and records the source path
        /// in the config.
        /// </summary>
        public bool importhtml(string filename, string fileContent = "")
        {
            Globals.ThisAddIn.WriteLog(filename + " exist:" + File.Exists(filename).ToString());
            if (!File.Exists(filename))
                return false;
            // When content is passed, the file is not reread; importByOpf does this with the HTML
            // it has already edited.
            if(fileContent.Length == 0)
            {
                StreamReader s = new StreamReader(filename, functions.GetFileEncodeType(filename));
                fileContent = s.ReadToEnd();
                     s.Close();
                s.Dispose();
            }

            string strlog;
            // Content with no <html tag anywhere, case ignored, is logged and not imported.
            if (fileContent.IndexOf("<html", StringComparison.OrdinalIgnoreCase) < 0)
            {
                strlog = string.Format("cls:cache; fun:importhtml(); mes:{0} ; file:{1}", "file encrypted", filename);
                Globals.ThisAddIn.WriteLog(strlog);
                return false;
            }
            
            string html = fileContent;
            if(html == null)
                return false;
            
            html = sethtml(html, filename);
            
            // Drops anything before <html, such as an XML declaration or DOCTYPE.
            html = html.Substring(html.IndexOf("<html", StringComparison.OrdinalIgnoreCase));
            
            // Same-named files from different folders overwrite each other here.
            string tofile = cachepath + @"\" + Path.GetFileName(filename);
            StreamWriter strwirter = new StreamWriter(File.Open(tofile, FileMode.Create, FileAccess.Write), Encoding.UTF8);
            strwirter.Write(html);
            strwirter.Close();
            strwirter.Dispose();
            //insert file
            string id = Path.GetFileName(filename);

            try
            {
                Globals.ThisAddIn.WriteLog("InsertFile(tofile):" + tofile);
                // Inserting at the last paragraph appends after the existing content; the range ID
                // is the bare file name.
                Word.Range rng = _ActiveDocument.Paragraphs.Last.Range;
                rng.ID = id;
                rng.InsertFile(tofile);
                rng.Select();
            }
            catch (Exception e)
            {
                // A failed insertion is only reported; the import is still recorded and true is
                // returned.
                MessageBox.Show("Import failed: " + tofile + Environment.NewLine + "You can open and copy the file content to WORD by hand. " + Environment.NewLine +
                    "Error details:" + e.Message);
            }

            //insert xml
            XmlDocument xmlcfg = new XmlDocument();
            xmlcfg.Load(CfgFile);
            XmlElement xmle = xmlcfg.CreateElement("item");
            xmle.InnerText = filename;
            // type is the text after the last dot, e.g. html. With no dot in the path, LastIndexOf
            // gives -1 and the whole path is stored.
            xmle.SetAttribute("type", filename.Substring(filename.LastIndexOf(".") + 1));
            xmlcfg.SelectSingleNode("Cfg/import").AppendChild(xmle);
            xmlcfg.Save(CfgFile);

            return true;
        }

        /// <summary>
        /// Merges the metadata of an imported OPF into curr_EPUB's metadata element, creating new
        /// elements in Opf. Existing named meta entries and existing prefixed elements are kept,
        /// except that a title or creator still at its default is overwritten. New prefixed and
        /// meta elements are appended, and a cover meta copies the referenced image and sets it as
        /// the EPUB cover.
        /// </summary>
        public bool set_import_opf_to_epub(XmlDocument OpfXml, string OpfXml_file, XmlDocument Opf)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(OpfXml.NameTable);
            nsmgr.AddNamespace("ns", "http://www.idpf.org/2007/opf");
            nsmgr.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
            nsmgr.AddNamespace("opf", "http://www.idpf.org/2007/opf");

            foreach (XmlNode nd in OpfXml.SelectSingleNode("ns:package/ns:metadata", nsmgr))
            {
                // The imported name is lowercased, while existing node names are compared exactly
                // as stored.
                string nName = nd.Name.Trim().ToLower();
                bool existName = false;
                foreach (XmlNode ndCurr in this.curr_EPUB.metadata())
                {
                    if (ndCurr.Name == nName)
                    {
                        if (nName == "meta")
                        {
                            // A meta counts as already present only when both nodes carry the same
                            // name attribute; metas without a name never match.
                            if (nd.Attributes["name"] == null || ndCurr.Attributes["name"] == null)
                            {
                                continue;
                            }
                            if (nd.Attributes["name"].Value != ndCurr.Attributes["name"].Value)
                            {
                                continue;
                            }
                            existName = true;
                            break;
                        }
                        else
                        {
                            // For a prefixed name such as dc:language, the first existing node
                            // with that name marks the import as a duplicate. Only a title still
                            // equal to "Book Title", or a creator still equal to the fixed default
                            // string, takes the imported value, and the model's Title or Creator
                            // is updated too.
                            if (nName.IndexOf(":") > 0 && nName == ndCurr.Name)
                            {
                                if (ndCurr.Name == "dc:title" && ndCurr.InnerXml == "Book Title")
                                {
                                    ndCurr.InnerXml = nd.InnerXml;
                                    this.curr_EPUB.Title = ndCurr.InnerXml;
                                }
                                else if (ndCurr.Name == "dc:creator" && ndCurr.InnerXml == "evvaTix")
                                {
                                    ndCurr.InnerXml = nd.InnerXml;
                                    this.curr_EPUB.Creator = ndCurr.InnerXml;
                                }

                                Globals.ThisAddIn.WriteLog("nName, InnerXml: " + nName + ", " + ndCurr.InnerXml + ", " + nd.InnerXml);
                                existName = true;
                                break;
                            }
                        }
                    }
                    
                }

                // Unprefixed elements other than meta are skipped even when they are absent.
                if (!existName)
                {
                    if (nName.IndexOf(":") > 0)
                    {
                        // The element is created in the target OPF with the source prefix, local
                        // name and namespace, e.g. dc:date gives prefix dc and local name date.
                        XmlElement documentElement = Opf.CreateElement(nName.Substring(0, nName.IndexOf(":")), nName.Substring(nName.IndexOf(":") + 1), nd.NamespaceURI);

                        for (int iAtt = 0; iAtt < nd.Attributes.Count; iAtt++)
                        {
                            // Prefixed attributes are copied by local name without a namespace,
                            // e.g. opf:role=aut becomes role=aut.
                            if (nd.Attributes[iAtt].Name.IndexOf(":") > 0)
                            {
                                documentElement.SetAttribute(nd.Attributes[iAtt].Name.Split(':')[1], nd.Attributes[iAtt].Value);
                            }
                            else
                            {
                                documentElement.SetAttribute(nd.Attributes[iAtt].Name, nd.Attributes[iAtt].Value);
                            }
                        }
                        documentElement.InnerXml = nd.InnerXml;

                        curr_EPUB.metadata().AppendChild(documentElement);

                        continue;
                    }
                    else if (nName.ToLower() == "meta")
                    {
                        string nameStr = nd.Attributes["name"] == null ? "" : nd.Attributes["name"].Value;
                        // A cover meta is not copied. Its content is a manifest id, matched
                        // ignoring case, and that item's href names the image relative to the OPF.
                        if(nameStr == "cover" && nd.Attributes["content"] != null)
                        {
                            string coverId = nd.Attributes["content"].Value;
                            Globals.ThisAddIn.WriteLog("cover: " + coverId);
                            foreach (XmlNode iNode in OpfXml.SelectSingleNode("ns:package/ns:manifest", nsmgr))
                            {
                                if (iNode.Attributes["id"] != null && iNode.Attributes["id"].Value.ToUpper() == coverId.ToUpper())
                                {
                                    string strhref = iNode.Attributes["href"].Value;//Images/979-8-885-67278-8.jpg
                                    
                                    var uri = new Uri(new Uri(OpfXml_file), strhref);
                                    Globals.ThisAddIn.WriteLog("OpfXml_file: " + OpfXml_file);
                                    Globals.ThisAddIn.WriteLog("addr: " + uri.LocalPath);
                                    if (File.Exists(uri.LocalPath) == false)
                                    {
                                        // If the image file is missing, the search stops and no
                                        // cover is set.
                                        break;
                                    }

                                    Globals.ThisAddIn.WriteLog("cover path exist: " + uri.LocalPath);
                                    // The image is copied with a cover_import_ prefix into the
                                    // text images folder that import creates beforehand, replacing
                                    // an earlier copy with the same name.
                                    File.Copy(uri.LocalPath, epubpath + @"\OEBPS\Text\Images\cover_import_" + Path.GetFileName(uri.LocalPath), true);
                                    curr_EPUB.setcover(epubpath + @"\OEBPS\Text\Images\cover_import_" + Path.GetFileName(uri.LocalPath));

                                    break;
                                }
                            }
                            continue;
                        }

                        XmlElement documentElement = Opf.CreateElement("meta");
                        for (int iAtt = 0; iAtt < nd.Attributes.Count; iAtt++)
                        {
                            // For other meta elements, only unprefixed attributes are copied.
                            if (nd.Attributes[iAtt].Name.IndexOf(":") <= 0)
                                documentElement.SetAttribute(nd.Attributes[iAtt].Name, nd.Attributes[iAtt].Value);
                        }
                        curr_EPUB.metadata().AppendChild(documentElement);
                        continue;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// 导入epub文件
        /// </summary>
        /// <param name="filename">文件路径，全名</param>
        public bool importepub(string filename)
        { 
            // Extracts the archive, finds the OPF through META-INF/container.xml or otherwise by
            // searching the files, and runs importByOpf. It then writes the EPUB's OPF and records
            // the file in the config. Each return path after the existence check closes the
            // progress form.
            if (!File.Exists(filename))
                return false;
            
            // For example, C:\books\My.Book.epub gives My.Book and the folder IMPORT\My.Book.
            // Re-importing the same name extracts over the earlier folder.
            string tmp = filename.Substring(filename.LastIndexOf(@"\") + 1);
            tmp = tmp.Substring(0, tmp.LastIndexOf("."));
            string dirpath = importpath + @"\" + tmp;
            string opfpath = string.Empty;

            XmlDocument doccontainer = new XmlDocument();

            if (UnZip(filename, dirpath))
            {
                //container.xml
                string strfname = dirpath + @"\META-INF\container.xml";
                if (File.Exists(strfname))
                {
                    doccontainer.Load(strfname);
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(doccontainer.NameTable);
                    nsmgr.AddNamespace("ns", "urn:oasis:names:tc:opendocument:xmlns:container");
                    // The first rootfile is used. Its full-path is relative to the archive root,
                    // e.g. OEBPS/content.opf, and GetFullPath below normalises the mixed
                    // separators.
                    XmlNode opfnode = doccontainer.SelectSingleNode("ns:container/ns:rootfiles/ns:rootfile", nsmgr);
                    opfpath = dirpath + @"\" + opfnode.Attributes["full-path"].Value;
                }
                else
                {
                    // Without container.xml, the last file in enumeration order whose path
                    // contains .opf after index 0 is chosen.
                    string[] files = Directory.GetFiles(dirpath, "*", SearchOption.AllDirectories);
                    foreach (string s in files)
                    {
                        if (s.IndexOf(".opf") >= 1)
                            opfpath = s;
                    }
                }
                // GetFullPath is skipped for an empty path, which it would reject.
                opfpath = opfpath == string.Empty ? opfpath : Path.GetFullPath(opfpath);

                if (opfpath == string.Empty || !File.Exists(opfpath))
                {
                    // The form lives on its own thread, so closing it goes through Invoke.
                    prog.Invoke((MethodInvoker)delegate
                    {
                        prog.progressBar1.Value = 100;
                        prog.Close();
                    });
                    return false;
                }
                importByOpf(opfpath);

                // Saves curr_EPUB's OPF after importByOpf has merged metadata into it.
                curr_EPUB.WriteOpfContent();
                
                //cfg
                XmlDocument xmlcfg = new XmlDocument();
                xmlcfg.Load(CfgFile);
                XmlElement xmle = xmlcfg.CreateElement("item");
                xmle.InnerText = filename;
                xmle.SetAttribute("type", filename.Substring(filename.LastIndexOf(".") + 1));
                xmlcfg.SelectSingleNode("Cfg/import").AppendChild(xmle);
                xmlcfg.Save(CfgFile);
            }
            else
            {
                prog.Invoke((MethodInvoker)delegate
                {
                    prog.progressBar1.Value = 100;
                    prog.Close();
                });
                Globals.ThisAddIn.WriteLog("Unzip failed:" + filename);
                MessageBox.Show("Unzip failed!");
                return false;
            }

            prog.Invoke((MethodInvoker)delegate
            {
                prog.progressBar1.Value = 100;
                prog.Close();
            });
            Globals.ThisAddIn.WriteLog("importepub finished:" + filename);
            return true;
        }

        /// <summary>
        /// Processes one OPF: merges metadata, finds the NCX, copies non-HTML resources, collects
        /// spine files in order, adds NCX-derived headings to those files on disk, then imports
        /// each file through importhtml. It returns false only when the OPF is missing.
        /// </summary>
        public bool importByOpf(String opfFilepath)
        {
            Globals.ThisAddIn.WriteLog("importByOpf()");
            if (!File.Exists(opfFilepath))
                return false;

            String strncxfile       = string.Empty;

            XmlDocument xmldoc      = new XmlDocument();
            // A null resolver keeps Load from fetching external DTDs.
            xmldoc.XmlResolver      = null;
            xmldoc.Load(opfFilepath);
            Globals.ThisAddIn.WriteLog("load opf:" + opfFilepath);
            
            set_import_opf_to_epub(xmldoc, opfFilepath, curr_EPUB.getopfxml());
            Globals.ThisAddIn.WriteLog("set_inport_opf_to_epub():" + curr_EPUB.FilePath);

            //nsmgr
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmldoc.NameTable);
            nsmgr.AddNamespace("ns", "http://www.idpf.org/2007/opf");
            nsmgr.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
            nsmgr.AddNamespace("opf", "http://www.idpf.org/2007/opf");

            //manifest
            XmlNode manifestNode    = xmldoc.SelectSingleNode("ns:package/ns:manifest", nsmgr);
            // Every manifest item needs media-type, id and href, or this throws. hrefs resolve
            // against the OPF file, and the first existing item with the NCX media type wins.
            foreach (XmlNode idnode in manifestNode.ChildNodes)
            {
                string strmedia = idnode.Attributes["media-type"].Value;//image/jpeg
                string strid = idnode.Attributes["id"].Value;//cover.jpg
                string strhref = idnode.Attributes["href"].Value;//Images/979-8-885-67278-8.jpg

                var opffileUri = new Uri(new Uri(opfFilepath), strhref);
                string localPath = opffileUri.LocalPath; 

                if (File.Exists(localPath) && strmedia == "application/x-dtbncx+xml")
                {
                    strncxfile = localPath;
                    Globals.ThisAddIn.WriteLog("ncx checked, ncxfile:" + localPath);

                    break;
                }
            }





            // IndexOf <= 0 keeps types where html or xml is absent or at index 0. For example,
            // image/jpeg and text/css are copied, while application/xhtml+xml and image/svg+xml
            // are not.
            foreach (XmlNode idnode in manifestNode.ChildNodes)
            {
                string strmedia = idnode.Attributes["media-type"].Value.ToLower();//image/jpeg
                string strid = idnode.Attributes["id"].Value;//cover.jpg
                string strhref = idnode.Attributes["href"].Value;//Images/979-8-885-67278-8.jpg

                var opffileUri = new Uri(new Uri(opfFilepath), strhref);
                string localPath = opffileUri.LocalPath; 
                
                if (File.Exists(localPath) && strmedia.IndexOf("html") <= 0 && strmedia.IndexOf("xml") <= 0)
                {
                    string strfilename = Path.GetFileName(localPath);
                    string imgCurrFile = imagepath + @"\" + strfilename;

                    File.Copy(localPath, imgCurrFile, true);
                    // Same two destinations as sethtml, overwriting same-named files.
                    File.Copy(localPath, cachepath + @"\EPUB\OEBPS\Text\Images\" + strfilename, true);
                    Globals.ThisAddIn.WriteLog("importepub() copy file" + localPath + ",to " + cachepath + @"\EPUB\OEBPS\Text\Images\" + strfilename);
                }

            }

            //spine
            ArrayList lstHtmlFile = new ArrayList();
            // Each itemref is matched to its manifest item by id. Existing files are added once,
            // so lstHtmlFile keeps spine order without duplicates.
            XmlNode spineNode = xmldoc.SelectSingleNode("ns:package/ns:spine", nsmgr);
            foreach (XmlNode idnode in spineNode.ChildNodes)
            {
                string strid = idnode.Attributes["idref"].Value;
                foreach (XmlNode mansubnode in manifestNode.ChildNodes)//find href in manifest
                {
                    string strmedia = mansubnode.Attributes["media-type"].Value.ToLower();//application/xhtml+xml
                    string strhref = mansubnode.Attributes["href"].Value;//cover.html
                    if (strid == mansubnode.Attributes["id"].Value)
                    {
                        var opffileUri = new Uri(new Uri(opfFilepath), strhref);
                        string localPath = opffileUri.LocalPath;

                        if (File.Exists(localPath))
                        {
                            if (!lstHtmlFile.Contains(localPath))
                            {
                                lstHtmlFile.Add(localPath);
                            }
                        }
                    }
                }
            }
            string htmlContent = "";
            string strCurrHtmlFile = "";
            // When no NCX was found, strncxfile is empty and the list comes back empty, so no
            // headings are added.
            List<navItem> lstNavList = getNavListFromNcxfile(strncxfile);
            for (int i = 0; i < lstNavList.Count; i++)
            {
                navItem objTmp = lstNavList[i];

                // Item hrefs resolve against the NCX file, not the OPF.
                var navFileUri = new Uri(new Uri(strncxfile), objTmp.strFile_href);
                Globals.ThisAddIn.WriteLog("ncx nav:" + navFileUri.LocalPath); 
                // The first item for a file loads it, adds its heading and writes it back. Later
                // items for the same file edit htmlContent in memory, which is written after each
                // of them.
                if (!objTmp.sameFileAsBeforeItem)
                {
                    if (File.Exists(navFileUri.LocalPath))
                    {
                        strCurrHtmlFile = navFileUri.LocalPath;
                        StreamReader objReader = new StreamReader(strCurrHtmlFile, Encoding.UTF8);
                        htmlContent = objReader.ReadToEnd();
                        objReader.Close();
                        objReader.Dispose();

                        if (string.IsNullOrEmpty(objTmp.idStr))
                        {
                            // Without a fragment, a heading is inserted right after the body tag
                            // unless the content already has an <hN tag of that level. For
                            // example, level 2 "Chapter One" adds <h2>Chapter One</h2>.
                            if (htmlContent.ToLower().IndexOf("<h" + objTmp.outlineLevel.ToString()) < 0)
                            {
                                htmlContent = System.Text.RegularExpressions.Regex.Replace(htmlContent, "(\\<body[^>]*\\>)", "$1<h" + objTmp.outlineLevel.ToString() + ">" + objTmp.strTitle + "</h" + objTmp.outlineLevel.ToString() + ">");
                                Globals.ThisAddIn.WriteLog("Add <h" + objTmp.outlineLevel.ToString() + ">" + objTmp.strTitle + "</h" + objTmp.outlineLevel.ToString() + "> to: " + htmlContent);
                            }
                        }
                        else
                        {
                            // With a fragment, the content, id and level go to
                            // functions.AnchorToHtag, and its result replaces the whole content.
                            htmlContent = functions.AnchorToHtag(htmlContent, objTmp.idStr, objTmp.outlineLevel);//add h to body
                        }
                        File.WriteAllText(strCurrHtmlFile, htmlContent, Encoding.UTF8);
                        // Files reached only through the NCX and not listed in the spine are
                        // appended after the spine files.
                        if (!lstHtmlFile.Contains(strCurrHtmlFile))
                        {
                            lstHtmlFile.Add(strCurrHtmlFile);
                        }
                    }
                }
                else
                {
                    // Same file as the previous item: this item's anchor is applied to the content
                    // already in memory.
                    if (File.Exists(strCurrHtmlFile))
                    {
                        htmlContent = functions.AnchorToHtag(htmlContent, objTmp.idStr, objTmp.outlineLevel);//add h to body
                    }
                }
                // Save the HTML data that the item changed
                if (objTmp.sameFileAsBeforeItem && File.Exists(strCurrHtmlFile))
                {
                    File.WriteAllText(strCurrHtmlFile, htmlContent, Encoding.UTF8);
                }

            }
            // Imports in list order, so each insertion lands after the previous one in Word. The
            // edited content is passed in, so importhtml does not reread the file.
            for (int i = 0; i < lstHtmlFile.Count; i++)
            {
                importhtml(lstHtmlFile[i].ToString(), File.ReadAllText(lstHtmlFile[i].ToString(), Encoding.UTF8));
            }
            Globals.ThisAddIn.WriteLog("importByOpf() end.");
            return true;
        }


        /// <summary>
        /// Copies the file into IMPORT, named by functions.md5 of its source path plus the original
        /// extension. It converts that copy with eCore_Converter into dirpath\content.opf, then
        /// runs the same OPF, write and config steps as importepub. A nonzero converter result
        /// closes the progress form and returns false.
        /// </summary>
        public bool importkindle(string filename)
        {
            if (!File.Exists(filename))
                return false;

            string currfile = importpath + @"\" + functions.md5(filename) + Path.GetExtension(filename);
            File.Copy(filename, currfile, true);

            string dirpath = importpath + @"\c_" + functions.md5(currfile);
            string opfpath = dirpath + @"\content.opf";
            
            if (eCore_Converter.Converter(currfile, opfpath) != 0)//convert
            {
                prog.Invoke((MethodInvoker)delegate
                {
                    prog.progressBar1.Value = 100;
                    prog.Close();
                });
                return false;
            }
            importByOpf(opfpath);

            
            curr_EPUB.WriteOpfContent();

            //cfg
            XmlDocument xmlcfg = new XmlDocument();
            xmlcfg.Load(CfgFile);
            XmlElement xmle = xmlcfg.CreateElement("item");
            xmle.InnerText = filename;
            xmle.SetAttribute("type", filename.Substring(filename.LastIndexOf(".") + 1));
            xmlcfg.SelectSingleNode("Cfg/import").AppendChild(xmle);
            xmlcfg.Save(CfgFile);

            prog.Invoke((MethodInvoker)delegate
            {
                prog.progressBar1.Value = 100;
                prog.Close();
            });
            return true;
        }
        /// <summary>
        /// Same steps as importkindle, with a log line first; the extension is not checked before
        /// conversion.
        /// </summary>
        public bool importEpubOrKindle(string filename)
        {
            Globals.ThisAddIn.WriteLog("importEpubOrKindle()");
            if (!File.Exists(filename))
                return false;

            string currfile = importpath + @"\" + functions.md5(filename) + Path.GetExtension(filename);
            File.Copy(filename, currfile, true);

            string dirpath = importpath + @"\c_" + functions.md5(currfile);
            string opfpath = dirpath + @"\content.opf";
            
            if (eCore_Converter.Converter(currfile, opfpath) != 0)//convert
            {
                prog.Invoke((MethodInvoker)delegate
                {
                    prog.progressBar1.Value = 100;
                    prog.Close();
                });
                return false;
            }
            importByOpf(opfpath);

            
            curr_EPUB.WriteOpfContent();

            //cfg
            XmlDocument xmlcfg = new XmlDocument();
            xmlcfg.Load(CfgFile);
            XmlElement xmle = xmlcfg.CreateElement("item");
            xmle.InnerText = filename;
            xmle.SetAttribute("type", filename.Substring(filename.LastIndexOf(".") + 1));
            xmlcfg.SelectSingleNode("Cfg/import").AppendChild(xmle);
            xmlcfg.Save(CfgFile);

            prog.Invoke((MethodInvoker)delegate
            {
                prog.progressBar1.Value = 100;
                prog.Close();
            });
            return true;
        }

        /// <summary>
        /// 导入文件名为一级标题
        /// </summary>
        /// <param name="inBookPath"></param>
        /// <returns></returns>
        private bool importFileNameAsH1ToWord(string inBookPath)
        {
            // Builds a minimal XHTML page whose only content is an h1 with the file name, e.g.
            // <h1>book.epub</h1>. It inserts the page after the last paragraph so the imported
            // content that follows sits under this heading.
            StringBuilder sbHtmlContent = new StringBuilder();
            sbHtmlContent.AppendLine(@"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Strict//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd"">");
            sbHtmlContent.AppendLine(@"<html xmlns=""http://www.w3.org/1999/xhtml"">");
            sbHtmlContent.AppendLine(@"<head>");
            sbHtmlContent.AppendLine(@"<meta http-equiv=""Content-Type"" content=""application/xhtml+xml; charset=utf-8"" />");
            sbHtmlContent.AppendLine("<title>import</title>");
            sbHtmlContent.AppendLine("</head><body>");
            sbHtmlContent.AppendLine("<h1>" + Path.GetFileName(inBookPath) + "</h1>");
            sbHtmlContent.AppendLine("</body></html>");

            // The prefix comes from the source folder, so same-named files from different folders
            // get separate pages.
            string tofile = cachepath + @"\" + functions.md5(Path.GetDirectoryName(inBookPath)) + "_" + Path.GetFileNameWithoutExtension(inBookPath) + ".html";
            StreamWriter strwirter = new StreamWriter(File.Open(tofile, FileMode.Create, FileAccess.Write), Encoding.UTF8);
            strwirter.Write(sbHtmlContent.ToString());
            strwirter.Close();
            strwirter.Dispose();
            //insert file
            string id = Path.GetFileName(inBookPath);
            // Dots are removed from the range ID, e.g. book.epub becomes bookepub.
            id = id.Replace(".", "");
            Word.Range rng = _ActiveDocument.Paragraphs.Last.Range;
            rng.ID = id;
            rng.InsertFile(tofile);
            return true;
        }

        /// <summary>
        /// Turns characters 0x00-0x08, 0x0B-0x0C and 0x0E-0x20 into spaces, keeping tab, line feed
        /// and carriage return. The length never changes, e.g. "A\vB" becomes "A B".
        /// </summary>
        public static String ReplaceLowOrderASCIICharacters(String tmp)
        {
            StringBuilder cleansedString = new StringBuilder();
            foreach (char ch in tmp)
            {
                int ich = ch;
                if ((ich >= 0x0000 && ich <= 0x0008) ||
                    (ich >= 0x000b && ich <= 0x000c) ||
                    (ich >= 0x000e && ich <= 0x0020))
                    cleansedString.Append(" ");
                else
                    cleansedString.Append(ch);
            }
            return cleansedString.ToString();
        }

        /// <summary>
        /// For each navLabel child of headNode, finds the first non-empty paragraph whose trimmed,
        /// space-mapped text occurs inside the label and sets its outline level to d. Only depths 1
        /// to 9 are applied. It then recurses into headNode's navPoint children at depth d+1.
        /// </summary>
        public bool foreachncx(XmlNode headNode, int d, XmlDocument ncxdoc)
        {
            Document currDoc = this._ActiveDocument;
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(ncxdoc.NameTable);
            nsmgr.AddNamespace("ns", "http://www.daisy.org/z3986/2005/ncx/");

            for (int i = 0; i < headNode.ChildNodes.Count; i++)
            {
                // The cast requires every child to be an element; a text or comment node would
                // throw.
                XmlElement child = (XmlElement)headNode.ChildNodes[i];

                if (child.Name == "navLabel")
                {
                    foreach (Word.Paragraph h in currDoc.Paragraphs)
                    {
                        // Containment runs one way: the paragraph text must appear inside the
                        // label, so a paragraph "1" matches a label "Chapter 1".
                        if (h.Range.Text.Trim().Length > 0 && child.InnerText.IndexOf(ReplaceLowOrderASCIICharacters(h.Range.Text.Trim())) >= 0)
                        {
                            if (d == 1)
                                h.OutlineLevel = WdOutlineLevel.wdOutlineLevel1;
                            if (d == 2)
                                h.OutlineLevel = WdOutlineLevel.wdOutlineLevel2;
                            if (d == 3)
                                h.OutlineLevel = WdOutlineLevel.wdOutlineLevel3;
                            if (d == 4)
                                h.OutlineLevel = WdOutlineLevel.wdOutlineLevel4;
                            if (d == 5)
                                h.OutlineLevel = WdOutlineLevel.wdOutlineLevel5;
                            if (d == 6)
                                h.OutlineLevel = WdOutlineLevel.wdOutlineLevel6;
                            if (d == 7)
                                h.OutlineLevel = WdOutlineLevel.wdOutlineLevel7;
                            if (d == 8)
                                h.OutlineLevel = WdOutlineLevel.wdOutlineLevel8;
                            if (d == 9)
                                h.OutlineLevel = WdOutlineLevel.wdOutlineLevel9;
                            break;
                        }
                    }
                    // The recursion sits inside the navLabel branch, so child navPoints are
                    // visited once per navLabel of this node.
                    foreach (XmlNode navPoint in headNode.SelectNodes("ns:navPoint", nsmgr))
                    {
                        foreachncx(navPoint, d + 1, ncxdoc);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 导入Word
        /// </summary>
        /// <param name="filename"></param>
        public bool importword(string filename)
        {
            // Inserts the Word file after the last paragraph, selects it, and closes the progress
            // form that import opened. Nothing is written to the config.
            Word.Range rng = _ActiveDocument.Paragraphs.Last.Range;
            rng.InsertFile(filename);
            rng.Select();
            prog.Invoke((MethodInvoker)delegate
            {
                prog.progressBar1.Value = 100;
                prog.Close();
            });
            return true;
        }

        /// <summary>
        /// 导入文本文件，TEXT文件直接插入
        /// </summary>
        /// <param name="filename"></param>
        public bool importtext(string filename)
        {
            // Reads with the system default ANSI code page and rewrites the text as UTF-8 in
            // IMPORT, so the inserted copy is UTF-8.
            StreamReader s = new StreamReader(filename, Encoding.Default);
            string strtxt = s.ReadToEnd();
            s.Close();
            s.Dispose();

            string tofile = cachepath + @"\IMPORT\" + Path.GetFileName(filename);
            StreamWriter strwirter = new StreamWriter(File.Open(tofile, FileMode.Create, FileAccess.Write), Encoding.UTF8);
            strwirter.Write(strtxt);
            strwirter.Close();
            strwirter.Dispose();
 
            Word.Range rng = _ActiveDocument.Paragraphs.Last.Range;
            rng.InsertFile(tofile);
            rng.Select();
            XmlDocument xmlcfg = new XmlDocument();
            xmlcfg.Load(CfgFile);
            XmlElement xmle = xmlcfg.CreateElement("item");
            xmle.InnerText = filename;
            xmle.SetAttribute("type", filename.Substring(filename.LastIndexOf(".") + 1));
            xmlcfg.SelectSingleNode("Cfg/import").AppendChild(xmle);
            xmlcfg.Save(CfgFile);
            return true;
        }

        /// <summary>
        /// Runs on its own thread: it creates the form there, signals progshown once the form is
        /// shown, then blocks in ShowDialog. That thread keeps a message loop until an importer
        /// closes the form through Invoke.
        /// </summary>
        public void showprog()
        {
            prog = new progress();
            prog.Shown += delegate { progshown.Set(); };
            prog.ShowDialog();
        }

        /// <summary>
        /// Worker body for impotrfile. It ensures the config exists, creates the text images folder
        /// used by the copies, and takes mtx. It then asks whether to import again if the config
        /// lists this path, inserts the file-name heading, and dispatches by extension.
        /// </summary>
        private void import(object obj)
        {
            string filename = (string)obj;
            if (!File.Exists(filename))
                return;

            string extname = Path.GetExtension(filename).ToLower();
            // A missing config triggers a synchronous build on this thread, unlike the
            // asynchronous build in init.
            if (!File.Exists(CfgFile))
            {
                buildall(_ActiveDocument);
            }

            functions.CreateDirectory(cachepath + @"\EPUB\OEBPS\Text\Images\");
            mtx.WaitOne();
            XmlDocument documentConfig = new XmlDocument();
            documentConfig.Load(CfgFile);
            foreach (XmlNode xnode in documentConfig.SelectSingleNode("Cfg/import"))
            {
                // The check is a case-sensitive substring test, so a recorded path C:\x\a.txt.bak
                // also matches C:\x\a.txt.
                if(xnode.InnerText.IndexOf(filename)>=0)
                {
                    DialogResult exit = MessageBox.Show(Resources.Resource.thefilehasimportedimportagain, Resources.Resource.confirm, MessageBoxButtons.OKCancel);
                    if (exit == DialogResult.Cancel)
                    {
                        mtx.ReleaseMutex();
                        return;
                    }

                    // OK ends the scan and continues, so the question is asked at most once.
                    if (exit == DialogResult.OK)
                    {
                        break;
                    }
                    
                }
            }

            // The heading is inserted before dispatch, so it is added even for extensions that no
            // branch handles.
            importFileNameAsH1ToWord(filename);

            Globals.ThisAddIn.WriteLog("import start:" + filename);

            if (extname == ".txt")
            {
                // Text and HTML imports show no progress form.
                if (importtext(filename))
                    laststat = true;
            }
            else if (extname == ".epub")
            {
                // EPUB, Kindle and Word importers call Invoke on prog, so the form must be shown
                // before they run.
                Thread thdshow = new Thread(new ThreadStart(showprog));
                thdshow.IsBackground = true;
                thdshow.Start();
                progshown.WaitOne();

                if (importepub(filename))
                    laststat = true;
            }
            else if (new[] { ".mobi", ".azw", ".azw3", ".prc" }.Contains(extname))
            {
                Thread thdshow = new Thread(new ThreadStart(showprog));
                thdshow.IsBackground = true;
                thdshow.Start();
                progshown.WaitOne();

                if (importkindle(filename))
                    laststat = true;
            }            else if (extname == ".html" || extname == ".htm" || extname == ".xhtml" )
            {
                if (importhtml(filename))
                    laststat = true;
            }
            else if(extname == ".doc" || extname == ".docx")
            {
                Thread thdshow = new Thread(new ThreadStart(showprog));
                thdshow.IsBackground = true;
                thdshow.Start();
                progshown.WaitOne();

                if (importword(filename))
                    laststat = true;
            }

            // Released on the same thread that acquired it, as a Mutex requires.
            mtx.ReleaseMutex(); 
        }
        /// <summary>
        /// Runs import on a new STA thread and blocks the caller with Join until it ends. The
        /// return value tells whether the dispatched importer succeeded.
        /// </summary>
        public bool impotrfile(string filename)
        {
            laststat = false;
            Thread thd = new Thread(new ParameterizedThreadStart(import));
            thd.SetApartmentState(ApartmentState.STA);
            thd.Start(filename);
            thd.Join();

            return laststat;
        }
        private EPUB _curr_epub;
        public string curr_doc_hashmd5 = "";
        /// <summary>
        /// Shared by getNavListFromNcxfile and subNode; it holds the previous labelled item's file
        /// across recursion levels.
        /// </summary>
        private String currFile = "";
        /// <summary>
        /// One flattened NCX entry: the file href without its fragment, the fragment id (null when
        /// there is none), the label text, a depth starting at 1, and whether its file equals the
        /// previous entry's file.
        /// </summary>
        private class navItem
        {
            public string strFile_href;
            public string idStr;
            public string strTitle;
            public int outlineLevel;
            public bool sameFileAsBeforeItem;
        }
    }
}
