// A plain stand-in for Word's object model (Microsoft.Office.Interop.Word), with only what the add-in
// calls. Word is the add-in's host and cannot run here: this holds a document as a list of paragraphs,
// and Range.InsertFile reads an HTML, .docx or text file into paragraphs itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;

namespace Microsoft.Office.Core
{
    // Cache.cs names this namespace and uses nothing from it; a namespace without a type is not seen
    // from another assembly.
    internal class Unused { }
}

namespace Microsoft.Office.Interop.Word
{
    public enum WdOutlineLevel
    {
        wdOutlineLevel1 = 1, wdOutlineLevel2, wdOutlineLevel3, wdOutlineLevel4, wdOutlineLevel5,
        wdOutlineLevel6, wdOutlineLevel7, wdOutlineLevel8, wdOutlineLevel9, wdOutlineLevelBodyText
    }

    public class Application
    {
        public Document ActiveDocument { get; set; }
    }

    public class Document
    {
        public Document(string fullName)
        {
            FullName = fullName;
            // As in Word, a document ends with an empty paragraph.
            Paragraphs.list.Add(new Paragraph(Paragraphs, "", WdOutlineLevel.wdOutlineLevelBodyText));
        }

        public string FullName { get; }
        public Paragraphs Paragraphs { get; } = new Paragraphs();
    }

    public class Paragraphs : IEnumerable
    {
        internal readonly List<Paragraph> list = new List<Paragraph>();

        public Paragraph Last { get { return list[list.Count - 1]; } }

        public IEnumerator GetEnumerator() { return list.ToArray().GetEnumerator(); }
    }

    public class Paragraph
    {
        internal readonly Paragraphs owner;
        internal readonly string text;

        internal Paragraph(Paragraphs owner, string text, WdOutlineLevel level)
        {
            this.owner = owner;
            this.text = text;
            OutlineLevel = level;
            Range = new Range(this);
        }

        public Range Range { get; }
        public WdOutlineLevel OutlineLevel { get; set; }
    }

    public class Range
    {
        private readonly Paragraph paragraph;

        internal Range(Paragraph paragraph) { this.paragraph = paragraph; }

        public string ID { get; set; }
        public string Text { get { return paragraph.text + "\r"; } }

        // The stand-in keeps no selection.
        public void Select() { }

        /// <summary>Puts the file's content as paragraphs before this range's paragraph.</summary>
        public void InsertFile(string FileName)
        {
            List<Paragraph> list = paragraph.owner.list;
            int at = list.IndexOf(paragraph);
            foreach (Tuple<string, WdOutlineLevel> read in Read(FileName))
                list.Insert(at++, new Paragraph(paragraph.owner, read.Item1, read.Item2));
        }

        private static IEnumerable<Tuple<string, WdOutlineLevel>> Read(string path)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".html" || extension == ".htm" || extension == ".xhtml")
                return ReadHtml(File.ReadAllText(path));
            if (extension == ".docx")
                return ReadDocx(path);
            return File.ReadAllLines(path).Select(line => Tuple.Create(line, WdOutlineLevel.wdOutlineLevelBodyText));
        }

        // One paragraph a block (p, div, li, br, h1-h9) of the body; h1-h9 give outline levels 1-9.
        private static IEnumerable<Tuple<string, WdOutlineLevel>> ReadHtml(string html)
        {
            Match body = Regex.Match(html, @"<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (body.Success)
                html = body.Groups[1].Value;
            html = Regex.Replace(html, @"<(script|style)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase) + "<p>";
            WdOutlineLevel level = WdOutlineLevel.wdOutlineLevelBodyText;
            int start = 0;
            foreach (Match tag in Regex.Matches(html, @"<(/?)(?:p|div|li|br|h([1-9]))\b[^>]*>", RegexOptions.IgnoreCase))
            {
                string text = WebUtility.HtmlDecode(Regex.Replace(html.Substring(start, tag.Index - start), "<[^>]*>", ""));
                text = Regex.Replace(text, @"\s+", " ").Trim();
                if (text.Length > 0)
                    yield return Tuple.Create(text, level);
                level = tag.Groups[1].Value == "" && tag.Groups[2].Success
                    ? (WdOutlineLevel)int.Parse(tag.Groups[2].Value) : WdOutlineLevel.wdOutlineLevelBodyText;
                start = tag.Index + tag.Length;
            }
        }

        // One paragraph a w:p of word/document.xml.
        private static IEnumerable<Tuple<string, WdOutlineLevel>> ReadDocx(string path)
        {
            XmlDocument document = new XmlDocument();
            using (ZipArchive zip = new ZipArchive(File.OpenRead(path)))
            using (Stream stream = zip.GetEntry("word/document.xml").Open())
                document.Load(stream);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(document.NameTable);
            nsmgr.AddNamespace("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            return document.SelectNodes("//w:body//w:p", nsmgr).Cast<XmlNode>()
                .Select(p => Tuple.Create(string.Concat(p.SelectNodes(".//w:t", nsmgr).Cast<XmlNode>().Select(t => t.InnerText)),
                    WdOutlineLevel.wdOutlineLevelBodyText))
                .ToList();
        }
    }
}
