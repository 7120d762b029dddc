/*
 * Tests drive the cache's import methods end to end. Each test gets its own temporary folder and
 * an add-in started over a new document named book.docx. Results are checked as "level text" lines
 * for every paragraph, as the Cfg file's import list, and as the cache's OPF. Parallel runs are
 * disabled because each constructor overwrites the static Globals.ThisAddIn.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using evvaTix;
using Microsoft.Office.Interop.Word;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evvaTix.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so folder and addin are never shared between
    /// tests.
    /// </summary>
    public class ImportTests
    {
        /// <summary>
        /// The GUID keeps each test's folder distinct.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "evvaTix-tests-" + Guid.NewGuid().ToString("N"));
        private readonly ThisAddIn addin;

        public ImportTests()
        {
            Directory.CreateDirectory(folder);
            // As under a debugger: WinForms refuses a control's use from a thread other than its own.
            System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = true;
            // No file is created at this path. The Document only records the name and starts with
            // one empty body paragraph, which is why every expected list ends with "10 ".
            Application word = new Application { ActiveDocument = new Document(Path.Combine(folder, "book.docx")) };
            addin = new ThisAddIn(word);
            // Must run before any use of addin.cache, which it creates.
            addin.ThisAddIn_Startup(word, EventArgs.Empty);
        }

        /// <summary>
        /// Body text has outline level 10 and headings 1-9. For example, a level-1 heading
        /// "notes.txt" becomes "1 notes.txt", with the paragraph's trailing \r removed.
        /// </summary>
        private string[] Paragraphs()
        {
            return addin.Application.ActiveDocument.Paragraphs.Cast<Paragraph>()
                .Select(p => (int)p.OutlineLevel + " " + p.Range.Text.TrimEnd('\r')).ToArray();
        }

        /// <summary>
        /// The source paths the cache recorded as imported, in file order.
        /// </summary>
        private string[] Imported()
        {
            XmlDocument cfg = new XmlDocument();
            cfg.Load(addin.cache.CfgFile);
            return cfg.SelectNodes("Cfg/import/item").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        // Written as a stream that cannot seek, so that each entry's sizes follow its data, as streaming zip writers do.
        private static void Zip(string path, params string[] namesAndContents)
        {
            // The MD5 transform passes every byte through unchanged, so the file holds the plain
            // zip.
            using (ZipArchive zip = new ZipArchive(new CryptoStream(File.Create(path), MD5.Create(), CryptoStreamMode.Write), ZipArchiveMode.Create))
            {
                // Arguments are name and content pairs, so the count must be even. For example,
                // ("a.xml", "<x/>", "b.txt", "hi") makes two entries.
                for (int i = 0; i < namesAndContents.Length; i += 2)
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(namesAndContents[i]).Open()))
                        writer.Write(namesAndContents[i + 1]);
            }
        }

        /// <summary>
        /// A text import adds the file name as a level-1 heading and then each line as body text,
        /// before the document's final empty paragraph.
        /// </summary>
        [Fact]
        public void TextFileComesInUnderItsNameAsHeading()
        {
            string file = Path.Combine(folder, "notes.txt");
            File.WriteAllText(file, "First line\nSecond line\n");

            Assert.True(addin.cache.impotrfile(file));

            Assert.Equal(new[] { "1 notes.txt", "10 First line", "10 Second line", "10 " }, Paragraphs());
            Assert.Equal(new[] { file }, Imported());

            // A second file with the same name and shorter content must fully replace the earlier
            // copy, with no bytes left over from the longer first one.
            string shorter = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "b")).FullName, "notes.txt");
            File.WriteAllText(shorter, "Third\n");
            Assert.True(addin.cache.impotrfile(shorter));
            Assert.Equal("Third\n", File.ReadAllText(Path.Combine(addin.cache.importpath, "notes.txt")));
        }

        /// <summary>
        /// The page's image is copied into the cache's Images folder and its src rewritten, the
        /// link is reduced to its text, and h2 becomes outline level 2.
        /// </summary>
        [Fact]
        public void HtmlPageComesInWithItsImageAndLinksAsText()
        {
            File.WriteAllText(Path.Combine(folder, "pic.png"), "png");
            File.WriteAllText(Path.Combine(folder, "style.css"), "p { }");
            string page = Path.Combine(folder, "page.html");
            File.WriteAllText(page, @"<html><head><link rel=""stylesheet"" href=""style.css""></head>
<body><h2>Trip</h2><p>We went <a href=""http://example.invalid/"">to the sea</a>.</p><p><img src=""pic.png""/></p></body></html>");

            Assert.True(addin.cache.impotrfile(page));

            Assert.True(File.Exists(Path.Combine(addin.cache.cachepath, "Images", "pic.png")));
            string copy = File.ReadAllText(Path.Combine(addin.cache.cachepath, "page.html"));
            Assert.Contains(@"<img src=""Images/pic.png""/>", copy);
            Assert.Contains("We went to the sea.", copy);
            Assert.Equal(new[] { "1 page.html", "2 Trip", "10 We went to the sea.", "10 " }, Paragraphs());
            Assert.Equal(new[] { page }, Imported());

            // A same-named page with upper-case tags must overwrite the cached copy byte for byte.
            string upper = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "b")).FullName, "page.html");
            File.WriteAllText(upper, "<HTML><BODY><P>Sea.</P></BODY></HTML>");
            Assert.True(addin.cache.impotrfile(upper));
            Assert.Equal("<HTML><BODY><P>Sea.</P></BODY></HTML>", File.ReadAllText(Path.Combine(addin.cache.cachepath, "page.html")));
        }

        /// <summary>
        /// A file with no html element is refused both by importhtml and by impotrfile, even after
        /// another file was imported successfully.
        /// </summary>
        [Fact]
        public void HtmlWithoutHtmlTagIsRefused()
        {
            string page = Path.Combine(folder, "plain.html");
            File.WriteAllText(page, "<p>no page</p>");

            Assert.False(addin.cache.importhtml(page));
            string notes = Path.Combine(folder, "notes.txt");
            File.WriteAllText(notes, "Note");
            Assert.True(addin.cache.impotrfile(notes));
            Assert.False(addin.cache.impotrfile(page));
        }

        /// <summary>
        /// The manifest lists c2 before c1 while the spine gives c1 then c2, so the paragraph order
        /// shows that spine order wins.
        /// </summary>
        [Fact]
        public void EpubComesInWithItsMetadataAndChaptersInSpineOrder()
        {
            string book = Path.Combine(folder, "story.epub");
            Zip(book,
                "META-INF/container.xml", @"<container version=""1.0"" xmlns=""urn:oasis:names:tc:opendocument:xmlns:container""><rootfiles>
<rootfile full-path=""OEBPS/content.opf"" media-type=""application/oebps-package+xml""/></rootfiles></container>",
                "OEBPS/content.opf", @"<package xmlns=""http://www.idpf.org/2007/opf"" version=""2.0"">
<metadata xmlns:dc=""http://purl.org/dc/elements/1.1/""><dc:title>The Sea Story</dc:title><dc:creator>Ann Writer</dc:creator>
<dc:publisher>Harbour Press</dc:publisher><meta property=""dcterms:modified"">2020-01-01T00:00:00Z</meta><meta name=""cover"" content=""cover""/></metadata>
<manifest><item id=""ncx"" href=""toc.ncx"" media-type=""application/x-dtbncx+xml""/><item id=""cover"" href=""Images/cover.png"" media-type=""image/png""/>
<item id=""c2"" href=""Text/ch2.xhtml"" media-type=""application/xhtml+xml""/><item id=""c1"" href=""Text/ch1.xhtml"" media-type=""application/xhtml+xml""/></manifest>
<spine toc=""ncx""><itemref idref=""c1""/><itemref idref=""c2""/></spine></package>",
                "OEBPS/toc.ncx", @"<ncx xmlns=""http://www.daisy.org/z3986/2005/ncx/"" version=""2005-1""><navMap>
<navPoint id=""n1""><navLabel><text>Leaving</text></navLabel><content src=""Text/ch1.xhtml""/>
<navPoint id=""n2""><navLabel><text>At the dock</text></navLabel><content src=""Text/ch1.xhtml#dock""/></navPoint></navPoint>
<navPoint id=""n3""><navLabel><text>Arriving</text></navLabel><content src=""Text/ch2.xhtml""/></navPoint></navMap></ncx>",
                "OEBPS/Images/cover.png", "png",
                "OEBPS/Text/ch1.xhtml", @"<html xmlns=""http://www.w3.org/1999/xhtml""><body><p>We left.</p><p id=""dock"">At the dock</p><p>Boat.</p></body></html>",
                "OEBPS/Text/ch2.xhtml", @"<html xmlns=""http://www.w3.org/1999/xhtml""><body><p>We arrived.</p></body></html>");

            // The zip has sizes after each entry's data, and UnZip must still read it into its own
            // folder.
            Assert.True(addin.cache.UnZip(book, Path.Combine(folder, "unzipped")));
            Assert.True(addin.cache.impotrfile(book));

            // "At the dock" appears once, at level 2. The nested navPoint's #dock fragment turns
            // the p with that id into the heading rather than adding a new paragraph.
            Assert.Equal(new[] { "1 story.epub", "1 Leaving", "10 We left.", "2 At the dock", "10 Boat.", "1 Arriving", "10 We arrived.", "10 " },
                Paragraphs());
            XmlDocument opf = new XmlDocument();
            opf.Load(addin.cache.OpfFile);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(opf.NameTable);
            nsmgr.AddNamespace("opf", "http://www.idpf.org/2007/opf");
            nsmgr.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
            XmlNode metadata = opf.SelectSingleNode("opf:package/opf:metadata", nsmgr);
            Assert.Equal("The Sea Story", metadata.SelectSingleNode("dc:title", nsmgr).InnerText);
            Assert.Equal("Ann Writer", metadata.SelectSingleNode("dc:creator", nsmgr).InnerText);
            Assert.Equal("Harbour Press", metadata.SelectSingleNode("dc:publisher", nsmgr).InnerText);
            // The cover is followed from meta name="cover" to its manifest item, whose href is
            // relative to OEBPS in the unpacked book.
            string coverId = metadata.SelectSingleNode("opf:meta[@name='cover']/@content", nsmgr).Value;
            string coverHref = opf.SelectSingleNode("opf:package/opf:manifest/opf:item[@id='" + coverId + "']/@href", nsmgr).Value;
            Assert.True(File.Exists(Path.Combine(addin.cache.epubpath, "OEBPS", coverHref)));
        }

        /// <summary>
        /// The text runs of one w:p join without separators, so "Dear " and "friend," give "Dear
        /// friend,".
        /// </summary>
        [Fact]
        public void WordDocumentComesIn()
        {
            string letter = Path.Combine(folder, "letter.docx");
            Zip(letter, "word/document.xml", @"<w:document xmlns:w=""http://schemas.openxmlformats.org/wordprocessingml/2006/main""><w:body>
<w:p><w:r><w:t>Dear </w:t></w:r><w:r><w:t>friend,</w:t></w:r></w:p><w:p><w:r><w:t>See you.</w:t></w:r></w:p></w:body></w:document>");

            Assert.True(addin.cache.impotrfile(letter));

            Assert.Equal(new[] { "1 letter.docx", "10 Dear friend,", "10 See you.", "10 " }, Paragraphs());
        }

        [Fact]
        public void KindleBookComesInThroughTheConverter()
        {
            string html = Path.Combine(folder, "tale.html");
            File.WriteAllText(html, "<html><body><h1>Chapter One</h1><p>The fox ran.</p><h1>Chapter Two</h1><p>The hen slept.</p></body></html>");
            string book = Path.Combine(folder, "tale.mobi");
            // Needs the ebook-convert program on the PATH to build a real .mobi from the HTML.
            Process calibre = Process.Start(new ProcessStartInfo("ebook-convert", "\"" + html + "\" \"" + book + "\" --title \"A Tale\" --authors \"Bo Teller\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading output to the end before WaitForExit keeps a full pipe from blocking the
            // child process.
            calibre.StandardOutput.ReadToEnd();
            calibre.WaitForExit();

            Assert.True(addin.cache.impotrfile(book));

            XmlDocument opf = new XmlDocument();
            opf.Load(addin.cache.OpfFile);
            // GetElementsByTagName matches the qualified name, so these lookups rely on the OPF
            // using the dc prefix.
            Assert.Equal("A Tale", opf.GetElementsByTagName("dc:title")[0].InnerText);
            Assert.Equal("Bo Teller", opf.GetElementsByTagName("dc:creator")[0].InnerText);
            Assert.Contains("10 The fox ran.", Paragraphs());
            Assert.Contains("10 The hen slept.", Paragraphs());
        }

        /// <summary>
        /// Junk input must make the converter return nonzero and leave no OPF, and the failed
        /// import must record nothing in the Cfg list.
        /// </summary>
        [Fact]
        public void ConverterFailsOnABookThatCannotBeConverted()
        {
            string book = Path.Combine(folder, "broken.mobi");
            File.WriteAllText(book, "not a book");
            string opf = Path.Combine(folder, "out", "content.opf");

            Assert.NotEqual(0, eCore_Converter.Converter(book, opf));
            Assert.False(File.Exists(opf));
            Assert.False(addin.cache.impotrfile(book));
            Assert.Empty(Imported());
        }

        [Fact]
        public void NcxLevelsGoToTheHeadingsThatHoldTheirLabels()
        {
            string lines = Path.Combine(folder, "lines.txt");
            // ReadAllLines gives "", "Chapter One" and "Part A", which go in before the final
            // empty paragraph and give four paragraphs in all.
            File.WriteAllText(lines, "\nChapter One\nPart A\n");
            addin.Application.ActiveDocument.Paragraphs.Last.Range.InsertFile(lines);
            XmlDocument ncx = new XmlDocument();
            ncx.LoadXml(@"<ncx xmlns=""http://www.daisy.org/z3986/2005/ncx/""><navMap>
<navPoint><navLabel><text>Chapter One</text></navLabel><content src=""a.html""/>
<navPoint><navLabel><text>Part A</text></navLabel><content src=""a.html#a""/></navPoint></navPoint></navMap></ncx>");

            // LoadXml drops the whitespace between tags, so DocumentElement.FirstChild.FirstChild
            // is the first navPoint. Starting at level 1 makes its child level 2.
            addin.cache.foreachncx(ncx.DocumentElement.FirstChild.FirstChild, 1, ncx);

            Assert.Equal(new[] { "10 ", "1 Chapter One", "2 Part A", "10 " }, Paragraphs());
        }
    }
}
