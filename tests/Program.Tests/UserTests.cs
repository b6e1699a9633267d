/*
 * Tests user loading and login against the userlist table of the test database. Each test starts
 * from three rows: users 1 and 2 stored with SHA-256 password hashes and user 3 with a plain-text
 * password. The tests then load users by query or through Adapt and check Login, the current user
 * and the role flags.
 */
using System.Reflection;
using DORLAFEN;
using Xunit;

namespace Program.Tests
{
    public class UserTests
    {
        public UserTests()
        {
            TestSupport.Exec("truncate userlist");
            TestSupport.UseDBUtils();
            var conn = DBUtils.OpenConnection;
            // The values for @p and @q follow the transaction argument as name and value pairs,
            // and each holds a hash of its password.
            DB.Command("insert into userlist (id, name, password, roles, initials, phone, email) values (1, 'Ann', @p, 'admin,billing', 'AA', '555', 'ann@example.com'), (2, 'Bob', @q, 'developer', 'BB', '', '')",
                conn, null, "p", DORLAFEN.Utils.Sha256Encode("secret"), "q", DORLAFEN.Utils.Sha256Encode("other")).ExecuteNonQuery();
            DB.Command("insert into userlist (id, name, password, roles) values (3, 'Cy', 'plain', '')", conn, null).ExecuteNonQuery();
        }

        [Fact]
        public void LoginByIdAndPasswordHash()
        {
            // Only users 1 and 2 are loaded here.
            Assert.True(User.LoadUsers("select * from userlist where id < 3", DBUtils.OpenConnection, null));
            Assert.True(User.Login(1, "secret"));
            var ann = User.Current;
            Assert.Equal("Ann", ann.Name);
            Assert.Equal("ann@example.com", ann.Email);
            // The comma-separated roles column becomes an array.
            Assert.Equal(new[] { "admin", "billing" }, ann.Roles);
            Assert.True(ann.HasAdmin && ann.HasBilling && !ann.HasDeveloper);

            Assert.False(User.Login(2, "secret"));
            // A failed login leaves no current user.
            Assert.Null(User.Current);
            Assert.False(User.Login(9, "secret"));

            User.admin();
            Assert.Equal(1u, User.Current.Id);
        }

        [Fact]
        public void LoneUserWithAPlainPasswordLogsIn()
        {
            // Only user 3 is loaded; its password column holds the plain text.
            Assert.True(User.LoadUsers("select * from userlist where id = 3", DBUtils.OpenConnection, null));
            Assert.True(User.Login(3, "plain"));
            Assert.False(User.Login(3, "wrong"));
        }

        [Fact]
        public void InitLoadsThroughAdapt()
        {
            // Clearing the private static users_ field makes init load users again instead of
            // reusing those of an earlier test.
            typeof(User).GetField("users_", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Adapt.Connector = Adapt.Connectors.DBUtils;
            try
            {
                User.init();
                Assert.Equal("Cy", User.GetUser(3).Name);
                Assert.True(User.GetUser(2).HasDeveloper);
            }
            finally { Adapt.Connector = Adapt.Connectors.None; }
        }
    }
}
