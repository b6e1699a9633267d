/*
 * Runs xUnit tests of the connection helpers against a live MySQL server: DBUtils parameters,
 * transactions and database switching, a failed open that shows one message and later recovers,
 * the billing connection, Adapt over each back end, and sql.database reporting a bad password.
 * Every test but the last resets DBUtils through TestSupport first.
 */
using System.Data;
using System.Windows.Forms;
using DORLAFEN;
using Xunit;

namespace Program.Tests
{
    public class ConnectTests
    {
        /// <summary>
        /// Returns a query's single value as text, used to read select database().
        /// </summary>
        static string Scalar(IDbConnection conn, string query)
        {
            return System.Convert.ToString(DB.QueryCommand(query, conn, null).ExecuteScalar());
        }

        [Fact]
        public void DBUtilsOpensWithUtf8mb4AndFollowsTheDataBase()
        {
            TestSupport.UseDBUtils();
            var conn = DBUtils.OpenConnection;
            Assert.False(DBUtils.Disconnected);
            // concat with an empty string makes the server return the parameter as a string, so
            // the assertion checks that the accented and symbol characters survive the round trip.
            var cmd = DB.QueryCommand("select concat(@t, '')", conn, null);
            DBUtils.AddParameter(cmd, "@t", "Grüße ✓");
            Assert.Equal("Grüße ✓", cmd.ExecuteScalar());

            cmd = DB.QueryCommand("select @d", conn, null);
            // A DTime carrying 14:05:09 comes back as midnight of the same day, so the parameter
            // is expected to hold only the date.
            DBUtils.AddParameter(cmd, "@d", new DTime(new System.DateTime(2024, 3, 7, 14, 5, 9)));
            Assert.Equal(new System.DateTime(2024, 3, 7), System.Convert.ToDateTime(cmd.ExecuteScalar()));

            var tran = DBUtils.BeginTransaction(conn);
            Assert.NotNull(tran);
            tran.Rollback();

            // Setting DataBase drops the shared connection; the next OpenConnection lands on the
            // new database, and switching back behaves the same.
            DBUtils.DataBase = "billing";
            Assert.True(DBUtils.Disconnected);
            Assert.Equal("billing", Scalar(DBUtils.OpenConnection, "select database()"));
            DBUtils.DataBase = TestSupport.DataBase;
            Assert.Equal(TestSupport.DataBase, Scalar(DBUtils.OpenConnection, "select database()"));
            DBUtils.Close();
            Assert.True(DBUtils.Disconnected);
            Assert.Null(DBUtils.BeginTransaction(null));
        }

        [Theory]
        [InlineData("127.0.0.1", "wrong")]
        [InlineData("no-such-host.invalid", TestSupport.Password)]
        public void FailedOpenShowsTheErrorAndStaysDisconnected(string server, string password)
        {
            DBUtils.Close();
            TestSupport.UseDBUtils();
            DBUtils.Server = server;
            DBUtils.Password = password;
            DBUtils.DataBase = "billing";   // a new database name rebuilds the connection string
            var shown = new System.Collections.Generic.List<string>();
            // Each message box is answered with OK and recorded in shown, so a failed open cannot
            // block the run and the test can count the errors.
            var timer = TestSupport.AnswerMessageBox(shown, () => DialogResult.OK);
            try
            {
                DBUtils.OpenConnection.ToString();
                Assert.True(DBUtils.Disconnected);
                Assert.Single(shown);
                // a retry with the right server and password, on the same database, connects
                DBUtils.Server = TestSupport.Server;
                DBUtils.Password = TestSupport.Password;
                // Resetting only Server and Password is enough for the retry to reach billing, and
                // no further message appears.
                Assert.Equal("billing", Scalar(DBUtils.OpenConnection, "select database()"));
                Assert.Single(shown);
            }
            finally
            {
                timer.Stop();
                TestSupport.UseDBUtils();
            }
        }

        [Fact]
        public void BillingConnectionReachesBillingOnTheFixedServer()
        {
            TestSupport.UseDBUtils();
            // OpenBillingConnection returns an already open connection to billing on the fixed
            // server, and CloseBillingConnection closes that same object.
            var conn = BillingDBUtils.OpenBillingConnection;
            Assert.Equal(ConnectionState.Open, conn.State);
            Assert.Equal("billing", Scalar(conn, "select database()"));
            Assert.Contains("db-server.example", conn.ConnectionString);
            BillingDBUtils.CloseBillingConnection(conn);
            Assert.Equal(ConnectionState.Closed, conn.State);
        }

        [Fact]
        public void AdaptActsOnEachConnector()
        {
            TestSupport.UseDBUtils();
            sql.database.General = new sql.database(TestSupport.ConnectionString);
            DBMapper.Service.Connector.Current = new DBMapper.Service.Connector(TestSupport.ConnectionString);
            try
            {
                // Each back end must pass one cycle: disconnected after Close, CreateConnection
                // unopened, Open on the test database, Connect returning the same open object, and
                // disconnected after Close again.
                foreach (var c in new[] { Adapt.Connectors.DBUtils, Adapt.Connectors.DBGeneral, Adapt.Connectors.DBMapper })
                {
                    Adapt.Connector = c;
                    Adapt.Close();
                    Assert.True(Adapt.Disconnected);
                    var created = Adapt.CreateConnection;
                    Assert.Equal(ConnectionState.Closed, created.State);
                    var open = Adapt.Open;
                    Assert.False(Adapt.Disconnected);
                    Assert.Equal(TestSupport.DataBase, System.Convert.ToString(Adapt.Select("select database()").ExecuteScalar()));
                    string err = "";
                    Assert.Same(open, Adapt.Connect(ref err));
                    Adapt.Close();
                    Assert.True(Adapt.Disconnected);
                }
                // With Connectors.None, Open gives null; the finally restores None for later
                // tests.
                Adapt.Connector = Adapt.Connectors.None;
                Assert.Null(Adapt.Open);
                Assert.True(Adapt.Disconnected);
            }
            finally { Adapt.Connector = Adapt.Connectors.None; }
        }

        [Fact]
        public void DatabaseConnectReportsAFailure()
        {
            // With a wrong password Connect does not throw: it returns the closed connection and
            // leaves the error text in err.
            var db = new sql.database("Server=127.0.0.1;Database=program_test;User Id=tester;Password=wrong");
            string err = "";
            var conn = db.Connect(ref err);
            Assert.NotEqual("", err);
            Assert.Equal(ConnectionState.Closed, conn.State);
            Assert.True(db.Disconnected);
        }
    }
}
