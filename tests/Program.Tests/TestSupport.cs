using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    /// <summary>
    /// The test database started by tests/run, and ways to answer modal windows.
    /// </summary>
    static class TestSupport
    {
        public const string Server = "127.0.0.1";
        public const string DataBase = "program_test";
        public const string User = "tester";
        public const string Password = "tester";
        public static string ConnectionString =
            "Server=" + Server + ";Database=" + DataBase + ";User Id=" + User + ";Password=" + Password + ";CharSet=utf8mb4";

        public static void UseDBUtils()
        {
            DBUtils.Server = Server;
            DBUtils.UserId = User;
            DBUtils.Password = Password;
            DBUtils.DataBase = DataBase;
        }

        public static MySqlConnection Open()
        {
            var conn = new MySqlConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        public static void Exec(params string[] queries)
        {
            using (var conn = Open())
                foreach (var q in queries)
                    new MySqlCommand(q, conn).ExecuteNonQuery();
        }

        public static object Scalar(string query)
        {
            using (var conn = Open())
                return new MySqlCommand(query, conn).ExecuteScalar();
        }

        /// <summary>
        /// Until it is stopped, a timer on this thread hands each newly opened form that matches
        /// to act, also while a modal loop runs.
        /// </summary>
        public static Timer Answer(Func<Form, bool> match, Action<Form> act)
        {
            var seen = Application.OpenForms.Cast<Form>().ToList();
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!seen.Contains(f) && f.Visible && match(f))
                    {
                        seen.Add(f);
                        act(f);
                    }
                }
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Answers the next message boxes with the given result and returns the timer to stop.
        /// </summary>
        public static Timer AnswerMessageBox(DialogResult result)
        {
            return Answer(f => f.GetType().Name.Contains("MessageBox"), f => f.DialogResult = result);
        }

        public static void Pump(int ms = 200)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }
    }
}
