/*
 * Converts one file by running the external eCoreCmd.exe from a versioned folder under the user's
 * Documents, and returns a status code. The paths are built from the "version" app setting when
 * the type loads. Converter then creates a temp folder, runs the tool hidden, waits for it to
 * exit, and removes the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;


namespace evvaTix
{
    class eCore_Converter
    {
        public static string MyDocumentspath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        /// <summary>
        /// Only the first two dot-separated parts are used, so "3.1.7" gives the folder "dll_3.1".
        /// A setting with no dot throws during type initialization.
        /// </summary>
        private static string[] dll_version = System.Configuration.ConfigurationManager.AppSettings["version"].ToString().Split('.');
        public static string dll_addr = MyDocumentspath + "\\evvaTix\\dll_" + dll_version[0] + "." + dll_version[1] + "\\";
        public static string TempDirectory = MyDocumentspath + "\\evvaTix\\ebook_meta_temp" + "\\";

        public static int Converter(string inPath, string outPath)
        {
            // The temp folder sits beside the output folder, so C:\a\out\x.epub gives
            // C:\a\out_temp.
            string temp = Path.GetDirectoryName(outPath) + "_temp";
            functions.CreateDirectory(temp);
            functions.CreateDirectory(Path.GetDirectoryName(outPath));

            ProcessStartInfo processInfo = new ProcessStartInfo();
                             processInfo.FileName = dll_addr + @"\eCoreCmd.exe";
                             processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                             processInfo.CreateNoWindow = false;

            string converterParameter = " c ";
                   converterParameter += "\"" + inPath + "\"";
                   converterParameter += " ";
                   converterParameter += "\"" + outPath + "\"";
                   converterParameter += " ";
                   converterParameter += "\"" + temp + "\"";
                   converterParameter += " ";
                   converterParameter += "\"\"";  // 빈 인코딩 파라미터 추가.

            processInfo.Arguments = converterParameter;
            processInfo.WorkingDirectory = Path.GetFullPath(dll_addr + @"\");

            Globals.ThisAddIn.WriteLog("eCoreCmd.exe" + converterParameter);
            
            // This blocks the calling thread until the converter exits.
            Process converterProcess = Process.Start(processInfo);
                    converterProcess.WaitForExit();
            int exitCode = converterProcess.ExitCode;
            converterProcess.Dispose();

            // Temp 파일 지우는 함수.
            Thread.Sleep(200);
            // Delete errors are swallowed, so a leftover temp folder never changes the returned
            // code.
            try { Directory.Delete(temp, true); } catch {}

            // Exit code 0 counts as success only if the output file exists; otherwise the fixed
            // code 16777729 is returned. Nonzero exit codes pass through unchanged.
            if (exitCode == 0 && File.Exists(outPath))
                return 0;
            else if (exitCode == 0)
                return 16777729;
            else
                return exitCode;
        }
    }
}
