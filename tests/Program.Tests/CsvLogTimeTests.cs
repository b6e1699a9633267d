/*
 * Tests three helpers from Common. CsvExport turns rows into delimited text and writes it to a
 * folder. Logger filters messages by level and flags, then writes them to a file and a callback.
 * TimeProfile sums named timings into a report. Logger and TimeProfile keep static state, so the
 * logger test restores what it changes in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Xunit;

namespace Program.Tests
{
    public class CsvLogTimeTests
    {
        /// <summary>
        /// Returns a path in a shared temp folder. It creates the folder and deletes any earlier
        /// file of that name, so each run starts without old output.
        /// </summary>
        static string Temp(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "csvlogtime");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            if (File.Exists(path)) File.Delete(path);
            return path;
        }

        [Fact]
        public void CsvIsGeneratedAndSaved()
        {
            var records = new List<List<string>> { new List<string> { "a\"b", null }, new List<string> { "1", "2" } };
            string csv = CsvExport.Generate(records, ";", new[] { "x", "y" });
            string nl = Environment.NewLine;
            // The header row is unquoted. Every data field is quoted with a tab after the opening
            // quote, the embedded quote in a"b is doubled, the null field is written as empty, and
            // each row ends with a newline.
            Assert.Equal("x;y" + nl + "\"\ta\"\"b\";\"\t\"" + nl + "\"\t1\";\"\t2\"" + nl, csv);
            // With no records the header is left out as well, and the result is empty.
            Assert.Equal("", CsvExport.Generate(new List<List<string>>(), ",", new[] { "x" }));

            string folder = Path.Combine(Path.GetTempPath(), "csvlogtime", "export");
            CsvExport.Save("report", csv, false, folder);
            Assert.True(Directory.Exists(folder));
            // The file is read from folder\report.csv, so Save names the file after its first
            // argument plus ".csv".
            Assert.Equal(csv, File.ReadAllText(folder + @"\" + "report.csv"));
        }

        [Fact]
        public void LoggerWritesAllowedLines()
        {
            string folder = Path.Combine(Path.GetTempPath(), "csvlogtime", "log" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(folder, "app.log");
            var seen = new List<string>();
            // Setting Path creates the log's folder; the next assertion checks this on a fresh
            // folder name.
            Logger.Path = path;
            Assert.True(Directory.Exists(folder));
            // func receives each message that passes the filters, so the test can compare them
            // without parsing the file.
            Logger.func = s => seen.Add(s);
            try
            {
                // At level 0 a plain Log passes, while a Log at level 5 and a Trace are dropped.
                // At level 100 Trace passes, but a Trace with flag 3 is dropped until Flags[3] is
                // set.
                Logger.Level = 0;
                Logger.Log("first");
                Logger.Log("too detailed", 5);
                Logger.Trace("trace off");
                Logger.Level = 100;
                Logger.Trace("trace on");
                Logger.Trace("filtered", 3);
                Logger.Flags[3] = true;
                Logger.Trace("flag three", 3);

                Assert.Equal(new[] { "first", "trace on", "flag three" }, seen);
                var lines = File.ReadAllLines(path);
                Assert.Equal(3, lines.Length);
                // Each file line is the time as MM/dd/yyyy hh:mm with AM or PM, then a tab, then
                // the message.
                Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d [AP]M\tfirst$", lines[0]);
                Assert.StartsWith(DateTime.Now.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) + " ", lines[0]);

                Logger.MultiThread = true;
                var threads = Enumerable.Range(0, 4).Select(i => new Thread(() => { for (int j = 0; j < 25; j++) Logger.Log("t" + i); })).ToList();
                threads.ForEach(t => t.Start());
                threads.ForEach(t => t.Join());
                // The three lines from above plus 4 threads times 25 lines each give 103.
                Assert.Equal(103, File.ReadAllLines(path).Length);

                // a failed write lets go of the lock, so another thread still logs
                Assert.ThrowsAny<Exception>(() => Logger.FileLog("lost", Path.GetTempPath()));
                // If the lock stayed held after the failed write, this Log would block and Wait
                // would return false after five seconds.
                Assert.True(Task.Run(() => Logger.Log("after")).Wait(5000));
                Assert.Equal(104, File.ReadAllLines(path).Length);
            }
            finally
            {
                // Logger is static, so these settings are put back to keep other tests unaffected.
                Logger.MultiThread = false;
                Logger.func = null;
                Logger.Level = 0;
                Logger.Flags.Remove(3);
            }
        }

        [Fact]
        public void TimeProfileAccumulatesAndReports()
        {
            TimeProfile.Start("slow");
            Thread.Sleep(60);
            TimeProfile.Stop("slow");
            var fast = new TimeProfile("fast");
            fast.Stop();
            // Stop on a key that was never started throws rather than being ignored.
            Assert.Throws<KeyNotFoundException>(() => TimeProfile.Stop("never-started-key"));

            string path = Temp("profile.txt");
            TimeProfile.Report(path);
            // The report is split on CRLF. The test expects the fast entry before the slow one,
            // and each line as a time, a run of dashes and the key.
            var lines = File.ReadAllText(path).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            int slow = lines.FindIndex(l => l.EndsWith("----------slow"));
            int quick = lines.FindIndex(l => l.Contains("fast"));
            Assert.True(quick >= 0 && slow > quick);
            // The number before the first dash is parsed with the invariant culture and must be at
            // least the 60 ms slept above.
            Assert.True(double.Parse(lines[slow].Split('-')[0], System.Globalization.CultureInfo.InvariantCulture) >= 60);
        }
    }
}
