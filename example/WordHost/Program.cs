// Does Word's part for the add-in, and no more: loads it with a new document, hands it the user's
// import commands, then shows the document.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using evvaTix;
using Microsoft.Office.Interop.Word;

namespace WordHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: WordHost.exe DOCUMENT [FILE ...]");
                return 2;
            }
            if (AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                // As Office does, run the add-in with its own evvaTix.dll.config.
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                AppDomainSetup setup = new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = Path.Combine(folder, "evvaTix.dll.config") };
                return AppDomain.CreateDomain("evvaTix", null, setup).ExecuteAssembly(Assembly.GetExecutingAssembly().Location, args);
            }

            Application word = new Application { ActiveDocument = new Document(args[0]) };
            ThisAddIn addin = new ThisAddIn(word);
            addin.ThisAddIn_Startup(word, EventArgs.Empty);
            foreach (string path in args.Skip(1).Select(Path.GetFullPath))
                Console.WriteLine(path + ": " + addin.cache.impotrfile(path));

            foreach (Paragraph paragraph in word.ActiveDocument.Paragraphs)
                Console.WriteLine(paragraph.OutlineLevel + "\t" + paragraph.Range.Text.TrimEnd('\r'));
            Console.WriteLine("content.opf: " + Path.GetFullPath(addin.cache.OpfFile));
            return 0;
        }
    }
}
