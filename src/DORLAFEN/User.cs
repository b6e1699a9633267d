/*
 * Keeps a process-wide list of users and the currently logged-in user. The list is filled either
 * from the userlist query over the current Adapt connection or by AddUser, and GetUser, CheckLogin
 * and Login search it, so init, LoadUsers, GetUsers or AddUser must run before any lookup. Roles
 * come from a roles field separated by commas or semicolons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace DORLAFEN
{
    public class User : DBItem<User>
    {
        /// <summary>
        /// Shared by all lookups; null until a load succeeds or a user is added.
        /// </summary>
        private static DBItem<User>.List_t users_ = null;
        private static User current_ = null;

        public string Email { get { return getString("email"); } }
        /// <summary>
        /// Creates the list on first use and stores the password string as given.
        /// </summary>
        static public void AddUser(UInt32 id, string name, string password, string roles)
        {
            if (users_ == null)
            {
                users_ = new DBItem<User>.List_t();
            }
            User user = new User();
            user.Id = id;
            user.Name = name;
            user.set("password", password);
            user.set("roles", roles);
            users_.Add(user);
        }

        public string Initials
        {
            get { return getString("initials"); }
            set { set("initials", value); }
        }
        public string Phone
        {
            get { return getString("phone"); }
        }
        /// <summary>
        /// Makes the user with id 1 current, or sets null if the list has no such user.
        /// </summary>
        public static void admin()
        {
            current_ = GetUser(1);
        }
        /// <summary>
        /// Loads only once; a failed load resets the list to null so that a later call tries again.
        /// </summary>
        static public void init()
        {
            if (users_ == null)
            {
                if (!LoadUsers("select * from userlist", Adapt.Open, null))
                {
                    users_ = null;
                };
            }
        }
        static public bool LoadUsers()
        {
            init();
            return users_ != null;
        }
        /// <summary>
        /// Replaces any existing list before loading, so the earlier users are dropped even if
        /// loading fails; the list is then left empty, and init and GetUsers reset it to null.
        /// </summary>
        static public bool LoadUsers(string query, System.Data.IDbConnection conn, System.Data.IDbTransaction tran)
        {
            users_ = new DBItem<User>.List_t();
            if (LoadList(DB.QueryCommand(query, conn, tran), users_))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// The given connection is used only for the first load; afterwards the cached list is
        /// returned, or null after a failed load.
        /// </summary>
        static public List<User> GetUsers(System.Data.IDbConnection conn, System.Data.IDbTransaction tran)
        {
            if (users_ == null)
            {
                if (!LoadUsers("select * from userlist", conn, tran))
                {
                    users_ = null;
                };
            }
            return users_;
        }
        /// <summary>
        /// Empty entries are dropped: "admin,,billing;" gives [admin, billing]. HasRole then
        /// matches exactly and case-sensitively.
        /// </summary>
        public List<string> Roles
        {
            get { string[] r = getString("roles").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries); return new List<string>(r); }
        }
        public bool HasRole(string s)
        {
            return Roles.Contains(s);
        }
        public string Name
        {
            get { return getString("name"); }
            set { set("name", value); }
        }
        public bool HasDeveloper
        {
            get { return HasRole("developer"); }
        }
        public bool HasAdmin
        {
            get { return HasRole("admin"); }
        }
        public bool HasBilling { get { return HasRole("billing"); } }

        static public User Current
        {
            get { return current_; }
            set { current_ = value; }
        }
        /// <summary>
        /// Linear search by Id in which the first match wins.
        /// </summary>
        static public User GetUser(UInt32 id)
        {
            foreach (User user in users_)
            {
                if (user.Id == id)
                    return user;
            }
            return null;
        }

        /// <summary>
        /// Compares the stored password with the output of Utils.Sha256Encode for the given
        /// password.
        /// </summary>
        static public User CheckLogin(UInt32 userId, string password)
        {
            User user = GetUser(userId);
            if (user != null)
            {
                string p = Utils.Sha256Encode(password);
                if (user.getString("password") == p || (users_.Count == 1 && user.getString("password") == password) )
                {
                    return user;
                }
            }
            return null;
        }
        /// <summary>
        /// Sets Current on success and clears it on failure, so a failed login also logs out the
        /// previous user.
        /// </summary>
        static public bool Login(UInt32 userId, string password)
        {
            User user = CheckLogin(userId, password);
            if (user != null)
            {
                current_ = user;
                return true;
            }
            else
            {
                current_ = null;
                return false;
            }
        }
    }
}
