using System;
using System.IO;
using System.Linq;
using System.Xml;
using evvaTix;
using Microsoft.Office.Interop.Word;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evvaTix.Tests
{
    public class ImportTests
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "evvaTix-tests-" + Guid.NewGuid().ToString("N"));
        private readonly ThisAddIn addin;

        public ImportTests()
        {
            Directory.CreateDirectory(folder);
            Application word = new Application { ActiveDocument = new Document(Path.Combine(folder, "book.docx")) };
            addin = new ThisAddIn(word);
            addin.ThisAddIn_Startup(word, EventArgs.Empty);
        }

        private string[] Paragraphs()
        {
            return addin.Application.ActiveDocument.Paragraphs.Cast<Paragraph>()
                .Select(p => (int)p.OutlineLevel + " " + p.Range.Text.TrimEnd('\r')).ToArray();
        }

        private string[] Imported()
        {
            XmlDocument cfg = new XmlDocument();
            cfg.Load(addin.cache.CfgFile);
            return cfg.SelectNodes("Cfg/import/item").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        [Fact]
        public void TextFileComesInUnderItsNameAsHeading()
        {
            string file = Path.Combine(folder, "notes.txt");
            File.WriteAllText(file, "First line\nSecond line\n");

            Assert.True(addin.cache.impotrfile(file));

            Assert.Equal(new[] { "1 notes.txt", "10 First line", "10 Second line", "10 " }, Paragraphs());
            Assert.Equal(new[] { file }, Imported());
        }
    }
}
