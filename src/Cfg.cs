/*
 * Keeps settings as key=value pairs in an ini file in the data folder: Load fills an in-memory
 * map, Get and Has read it, and Set changes one key and rewrites the whole file from the map. Load
 * has to run before the first Set, or the rewrite drops keys that exist only on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PdfEditor
{
    // Настройки программы в файле в папке данных
    internal static class Cfg
    {
        private static readonly Dictionary<string, string> map = new Dictionary<string, string>();

        private static string FilePath
        {
            get { return System.IO.Path.Combine(App.DataDir, "Construct PDF.ini"); }
        }

        public static void Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return;
                }
                foreach (string raw in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    // Lines starting with ; and lines without = are skipped, which covers blank
                    // lines too.
                    if (line.StartsWith(";") || !line.Contains("="))
                    {
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    // Splits at the first =, so a=b=c gives key a and value b=c; a repeated key
                    // keeps its last value.
                    map[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch
            {
            }
        }

        public static string Get(string k, string def)
        {
            string v;
            return map.TryGetValue(k, out v) ? v : def;
        }

        public static bool Has(string k)
        {
            return map.ContainsKey(k);
        }

        public static void Set(string k, string v)
        {
            map[k] = v;
            try
            {
                // The header is rebuilt on every write and comment lines from the old file are not
                // kept; Load skips these lines because they start with ;.
                StringBuilder sb = new StringBuilder(Lng.T("; Настройки Construct PDF\r\n" + "; РазмерИнтерфейса: авто или число в процентах (100, 115, 130, 150, 175)\r\n" + "; Тема: Песочная, Фирменная, Светлая, Серая, Графитовая, Кремовая, Тёмная (по умолчанию — Песочная)\r\n"));
                foreach (KeyValuePair<string, string> kv in map)
                {
                    sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
                }
                // Writes UTF-8 with a byte order mark; a failed write is ignored, and the new
                // value then lives only in memory for this run.
                File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(true));
            }
            catch
            {
            }
        }
    }
}
