using System.Data;
using System.Windows.Forms;
using Xunit;

namespace Program.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void DBUtilsOpensWithUtf8mb4()
        {
            TestSupport.UseDBUtils();
            var conn = DBUtils.OpenConnection;
            Assert.False(DBUtils.Disconnected);
            var cmd = DORLAFEN.DB.QueryCommand("select @t", conn, null);
            DBUtils.AddParameter(cmd, "@t", "Grüße ✓");
            Assert.Equal("Grüße ✓", cmd.ExecuteScalar());
            DBUtils.Close();
            Assert.True(DBUtils.Disconnected);
        }

        [Fact]
        public void WrongPasswordLeavesDisconnected()
        {
            DBUtils.Close();
            TestSupport.UseDBUtils();
            DBUtils.Password = "wrong";
            DBUtils.DataBase = "billing";
            var timer = TestSupport.AnswerMessageBox(DialogResult.OK);
            try
            {
                var conn = DBUtils.OpenConnection;
                Assert.True(DBUtils.Disconnected);
            }
            finally { timer.Stop(); DBUtils.Password = TestSupport.Password; DBUtils.DataBase = TestSupport.DataBase; }
        }
    }
}
