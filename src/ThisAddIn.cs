/*
 * Connects the add-in to Word. Startup registers the instance in Globals and makes sure the log
 * folder exists. It then builds a Cache for the active document, gives it an EPUB opened at the
 * cache's OpfFile, and only then calls init. WriteLog appends timestamped lines to one log file.
 */
using System;
using System.IO;
using eCore;
using Word = Microsoft.Office.Interop.Word;

namespace evvaTix
{
    public class ThisAddIn
    {
        /// <summary>
        /// Static, so every instance writes to the same file under the user's Personal folder.
        /// </summary>
        private static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "evvaTix", "evvaTix.log");
        /// <summary>
        /// Serialises WriteLog calls made on this instance.
        /// </summary>
        private readonly object logLock = new object();

        public Word.Application Application;

        /// <summary>The active document's cache, which the add-in's import command works on.</summary>
        public Cache cache;

        public ThisAddIn(Word.Application application)
        {
            Application = application;
        }

        /// <summary>Word calls this once it has loaded the add-in.</summary>
        public void ThisAddIn_Startup(object sender, EventArgs e)
        {
            // Set first, so code running in the later steps can already reach the add-in through
            // Globals.
            Globals.ThisAddIn = this;
            // Needed because File.AppendAllText does not create missing folders.
            functions.CreateDirectory(Path.GetDirectoryName(LogFile));
            cache = new Cache();
            cache.ActiveDocument = Application.ActiveDocument;
            cache.curr_EPUB = new EPUB(cache.OpfFile);
            cache.init();
        }

        public void WriteLog(string message)
        {
            lock (logLock)
            {
                // Each line is a millisecond local timestamp, then the message.
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
            }
        }
    }

    public static class Globals
    {
        /// <summary>
        /// Only this assembly can assign it.
        /// </summary>
        public static ThisAddIn ThisAddIn { get; internal set; }
    }
}
