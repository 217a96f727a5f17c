/*
 * Loads the record of which coat numbers have been met from a text file into the Met dictionary,
 * keyed by coat number. A missing file gives an empty record, and FilePath gives the default
 * location in the user's application data folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace NekoSaver
{
    /// <summary>
    /// 猫の図鑑：出会った毛色の記録（3D版が書きます）。一行に一つ「毛色の番号 会った回数 初めて会った日(yyyy-MM-dd)」。
    /// </summary>
    internal sealed class Zukan
    {
        public sealed class Entry
        {
            public int Count;
            public DateTime First;
        }

        /// <summary>毛色の番号ごとの記録。</summary>
        public readonly Dictionary<int, Entry> Met = new Dictionary<int, Entry>();

        /// <summary>%APPDATA%\NekoSaver\zukan.txt</summary>
        public static string FilePath
        {
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NekoSaver"), "zukan.txt"); }
        }

        /// <summary>読み込みます。ファイルが無ければ空の図鑑、読めない行は飛ばします。</summary>
        public static Zukan Load(string path)
        {
            Zukan z = new Zukan();
            if (!File.Exists(path)) return z;
            foreach (string line in File.ReadAllLines(path))
            {
                // A null separator splits on any whitespace, and RemoveEmptyEntries drops the
                // empty pieces that runs of spaces would leave.
                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                int coat, count;
                DateTime first;
                // A line is taken only with exactly three fields and a dash-separated date, so "3
                // 4 2025/01/01" and "4 12 2024-12-24 extra" are both skipped. A later line for the
                // same coat replaces the earlier one.
                if (f.Length == 3 && int.TryParse(f[0], out coat) && int.TryParse(f[1], out count)
                    && DateTime.TryParseExact(f[2], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out first))
                    z.Met[coat] = new Entry { Count = count, First = first };
            }
            return z;
        }
    }
}
