/*
 * Builds CSV text in memory from rows of strings and writes it to a .csv file, which can then be
 * opened with the program the system associates with that extension. Generate quotes every cell
 * through ClearData and adds an optional header row from GenerateHeader; Save writes the resulting
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace Common
{
    public static class CsvExport
    {
        private const string Quote = "\"";
        private const string EscapedQuote = "\"\"";

        public static void Save(string name, string content, bool open = true, string folder = @"c:\melrino\tmp")
        {
            Directory.CreateDirectory(folder);
            string fname = folder + @"\" + name + ".csv";
            System.IO.File.WriteAllText(fname, content);
            if (open) Process.Start(fname);
        }

        public static string Generate(List<List<string>> records, string separator = ",", string[] headers = null)
        {
            // An empty record list yields an empty string, even when headers are given.
            if (!records.Any()) return String.Empty;
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            if (headers != null) writer.WriteLine(GenerateHeader(headers, separator));
            foreach (var record in records)
                writer.WriteLine(String.Join(separator, record.Select(v => ClearData(v))));
            writer.Flush();
            stream.Position = 0;
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        private static string GenerateHeader(string[] headers, string separator = ",")
        {
            var sb = new StringBuilder();
            foreach (var s in headers)
                sb.AppendFormat("{0}{1}", s, separator);

            // TrimEnd strips every trailing character that appears in separator, not just one copy
            // of the separator.
            return sb.ToString().TrimEnd(separator.ToCharArray());
        }

        private static string ClearData(string o)
        {
            // Each cell becomes a quote, a tab, the value with every quote doubled, and a closing
            // quote; null gives an empty value.
            return string.Format("{0}\t{1}{0}", Quote, o == null ? "" : o.Replace(Quote, EscapedQuote));
        }
    }
}
