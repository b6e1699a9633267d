using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace sql
{
    /// <summary>
    /// A MySQL database reached through one connection string, with a shared connection that is
    /// opened on use. General is the program's default database.
    /// </summary>
    public class database
    {
        public static database General = null;

        private string connectionString_;
        private IDbConnection conn_ = null;

        public database(string connectionString)
        {
            connectionString_ = connectionString;
        }

        /// <summary>
        /// A new, unopened connection that the caller owns.
        /// </summary>
        public IDbConnection Connection
        {
            get { return new MySqlConnection(connectionString_); }
        }

        public bool Disconnected
        {
            get { return conn_ == null || conn_.State == ConnectionState.Broken || conn_.State == ConnectionState.Closed; }
        }

        /// <summary>
        /// Opens the shared connection when it is not open. On failure err is set and the
        /// unopened connection is returned.
        /// </summary>
        public IDbConnection Connect(ref string err)
        {
            if (Disconnected)
            {
                conn_ = Connection;
                try
                {
                    conn_.Open();
                }
                catch (Exception e)
                {
                    err = e.Message;
                }
            }
            return conn_;
        }

        public IDbConnection Open
        {
            get
            {
                string err = "";
                return Connect(ref err);
            }
        }

        public void Close()
        {
            if (conn_ != null)
            {
                conn_.Close();
                conn_ = null;
            }
        }

        /// <summary>
        /// A text command; names[i] is bound to values[i], typed by types[i] when given.
        /// </summary>
        public static IDbCommand Command(IDbConnection conn, IDbTransaction tran, string query, string[] names, object[] values, DbType[] types)
        {
            IDbCommand cmd = DORLAFEN.DB.QueryCommand(query, conn, tran);
            for (int i = 0; names != null && values != null && i < names.Length && i < values.Length; i++)
            {
                DORLAFEN.DB.AddParam(cmd, names[i], values[i]);
                if (types != null && i < types.Length)
                    ((IDbDataParameter)cmd.Parameters[cmd.Parameters.Count - 1]).DbType = types[i];
            }
            return cmd;
        }

        /// <summary>
        /// The DbType of the value's CLR type; null and unknown types give DbType.Object.
        /// </summary>
        public static DbType getDBType(object value)
        {
            if (value == null) return DbType.Object;
            Type t = value.GetType();
            if (t == typeof(DTime) || t == typeof(DateTime)) return DbType.DateTime;
            if (t == typeof(byte[])) return DbType.Binary;
            if (t == typeof(string)) return DbType.String;
            if (t == typeof(bool)) return DbType.Boolean;
            if (t == typeof(byte)) return DbType.Byte;
            if (t == typeof(sbyte)) return DbType.SByte;
            if (t == typeof(short)) return DbType.Int16;
            if (t == typeof(ushort)) return DbType.UInt16;
            if (t == typeof(int)) return DbType.Int32;
            if (t == typeof(uint)) return DbType.UInt32;
            if (t == typeof(long)) return DbType.Int64;
            if (t == typeof(ulong)) return DbType.UInt64;
            if (t == typeof(float)) return DbType.Single;
            if (t == typeof(double)) return DbType.Double;
            if (t == typeof(decimal)) return DbType.Decimal;
            if (t == typeof(Guid)) return DbType.Guid;
            if (t == typeof(TimeSpan)) return DbType.Time;
            return DbType.Object;
        }
    }
}
