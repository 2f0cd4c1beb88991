using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Security.Cryptography;

namespace PdfEditor
{
    // Word list gzip-packed next to the executable, one word per line.
    // Loaded once on first access.
    internal static class RuDict
    {
        /// <summary>
        /// Lowercases first, so "Ёж" becomes "еж"; both cases of ё end as е.
        /// </summary>
        public static string Norm(string w) { return w.ToLowerInvariant().Replace('ё', 'е'); }

        private static readonly object gate = new object();
        private static HashSet<string> set;
        private static bool tried;

        /// <summary>Full word set read from the packed list, or null when
        /// it is missing or cannot be read.</summary>
        public static HashSet<string> Words
        {
            get
            {
                lock (gate)
                {
                    if (tried) return set;
                    // Set before loading, so a missing or failed file gives null on every later
                    // call without retrying.
                    tried = true;
                    try
                    {
                        string pack = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Словарь.gz");
                        if (!File.Exists(pack)) return null;
                        // Ordinal comparison matches exact characters; no case or letter folding
                        // happens here.
                        HashSet<string> v = new HashSet<string>(StringComparer.Ordinal);
                        using (FileStream fs = File.OpenRead(pack))
                        using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
                        using (StreamReader sr = new StreamReader(gz, Encoding.UTF8))
                        { string line; while ((line = sr.ReadLine()) != null) { if (line.Length > 0) v.Add(line); } }
                        // Assigned only after the whole file reads, so a partial list is never
                        // returned.
                        set = v;
                    }
                    catch { set = null; }
                    return set;
                }
            }
        }
    }
}
