using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace evvaTix
{
    public static class functions
    {
        public static void CreateDirectory(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        /// <summary>The hex MD5 of the string's UTF-8 bytes.</summary>
        public static string md5(string str)
        {
            using (MD5 hash = MD5.Create())
            {
                return System.BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(str))).Replace("-", "");
            }
        }

        /// <summary>The file's encoding from its byte-order mark, else UTF-8.</summary>
        public static Encoding GetFileEncodeType(string filename)
        {
            byte[] bom = new byte[3];
            using (FileStream fs = File.OpenRead(filename))
            {
                fs.Read(bom, 0, 3);
            }
            if (bom[0] == 0xFF && bom[1] == 0xFE)
                return Encoding.Unicode;
            if (bom[0] == 0xFE && bom[1] == 0xFF)
                return Encoding.BigEndianUnicode;
            return Encoding.UTF8;
        }

        /// <summary>The element of the html that carries the id becomes an h heading of that level.</summary>
        public static string AnchorToHtag(string html, string id, int level)
        {
            Regex element = new Regex(@"<(\w+)(\s(?:[^>]*?\s)?id\s*=\s*([""'])" + Regex.Escape(id) + @"\3[^>]*)>(.*?)</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return element.Replace(html, "<h" + level + "$2>$4</h" + level + ">", 1);
        }
    }
}
