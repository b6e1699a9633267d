// Stand-in for the outside DBMapper library, which can't be had here: only the members this
// library calls, over real MySQL connections.
using System.Data;
using MySql.Data.MySqlClient;

namespace DBMapper.Service
{
    public class Connector
    {
        public static Connector Current { get; set; }

        private readonly string connectionString_;
        private IDbConnection conn_ = null;

        public Connector(string connectionString)
        {
            connectionString_ = connectionString;
        }

        public bool IsDisconnected
        {
            get { return conn_ == null || conn_.State == ConnectionState.Closed || conn_.State == ConnectionState.Broken; }
        }

        /// <summary>
        /// The shared connection, opened on use.
        /// </summary>
        public IDbConnection Connection
        {
            get
            {
                if (IsDisconnected)
                {
                    conn_ = CreateConnection;
                    conn_.Open();
                }
                return conn_;
            }
        }

        public IDbConnection CreateConnection
        {
            get { return new MySqlConnection(connectionString_); }
        }

        public void Close()
        {
            if (conn_ != null) conn_.Close();
            conn_ = null;
        }
    }
}
