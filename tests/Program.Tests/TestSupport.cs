using System;
using System.Collections.Generic;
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
        /// Answers each message box that opens with reply() and adds its title to shown; returns
        /// the timer to stop.
        /// </summary>
        public static Timer AnswerMessageBox(List<string> shown, Func<DialogResult> reply)
        {
            return Answer(f => f.GetType().Name.Contains("MessageBox"), f => { shown.Add(f.Text); f.DialogResult = reply(); });
        }

        /// <summary>
        /// Starts xdotool on the form's window, e.g. "type abc" or "key Return"; a Drive script
        /// yields the process to wait for it.
        /// </summary>
        public static System.Diagnostics.Process Xdo(Form form, string args)
        {
            return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdotool",
                "search --name \"^" + form.Text + "$\" windowfocus --sync %1 " + args) { UseShellExecute = false });
        }

        /// <summary>
        /// Shows the form modally, so keys reach it as in a running program, and steps through the
        /// script from a timer: a yielded Process is waited for, a yielded int is a pause in ms, and
        /// an open dialog is waited for.
        /// The form closes when the script ends or throws; a throw is raised again here.
        /// </summary>
        public static void Drive(Form form, Func<IEnumerator<object>> script)
        {
            Exception error = null;
            IEnumerator<object> steps = null;
            System.Diagnostics.Process waiting = null;
            DateTime until = DateTime.MinValue;
            bool busy = false;
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                if (busy || (waiting != null && !waiting.HasExited) || DateTime.Now < until) return;
                // a dialog the script opened is answered before the script goes on
                if (Application.OpenForms.Cast<Form>().Any(f => f != form && f.Visible && f.Modal)) return;
                busy = true;
                try
                {
                    if (steps == null) steps = script();
                    if (steps.MoveNext())
                    {
                        waiting = steps.Current as System.Diagnostics.Process;
                        until = DateTime.Now.AddMilliseconds(steps.Current is int ? (int)steps.Current : 250);
                    }
                    else { timer.Stop(); form.Close(); }
                }
                catch (Exception ex) { error = ex; timer.Stop(); form.Close(); }
                busy = false;
            };
            form.Shown += (s, e) => timer.Start();
            form.ShowDialog();
            timer.Stop();
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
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
