/*
 * Routes connection handling to one of three data-access back ends, chosen by the static Connector
 * field. Each member switches on Connector and forwards to DBUtils, sql.database.General or
 * DBMapper.Service.Connector.Current. With Connectors.None, the connection members return null,
 * Close does nothing and Disconnected reports true. Connector is process-wide state and must be
 * set before any other call, because Select, for example, hands Open straight to DB.Select.
 */
using System.Linq;
using System.Data.SqlClient;
using System.Data;

namespace DORLAFEN
{
    public static class Adapt
    {
        public enum Connectors : int
        {
            None,
            DBUtils,
            DBGeneral,
            DBMapper,
        };
        /// <summary>
        /// Process-wide choice of back end; it defaults to None, under which Open, Connect and
        /// CreateConnection all yield null.
        /// </summary>
        public static Connectors Connector = Connectors.None;

        /// <summary>
        /// Runs the query through DB.Select against the connection from Open, so the result depends
        /// on the current Connector.
        /// </summary>
        public static IDbCommand Select(string q)
        {
            return DB.Select(q, Open);
        }
        public static bool Disconnected
        {
            get {
                switch(Connector) { 
                    case Connectors.DBUtils:
                        return DBUtils.Disconnected;
                    case Connectors.DBGeneral:
                        return sql.database.General.Disconnected;
                    case Connectors.DBMapper:
                        return DBMapper.Service.Connector.Current.IsDisconnected;
                    default:
                        return true;
                }
            }
        }
        /// <summary>
        /// Only the DBGeneral back end receives err by reference; for DBUtils and DBMapper it is
        /// left untouched, and those branches return the same members as Open.
        /// </summary>
        public static IDbConnection Connect(ref string err)
        {
            switch (Connector)
            {
                case Connectors.DBUtils:
                    return DBUtils.OpenConnection;
                case Connectors.DBGeneral:
                    return sql.database.General.Connect(ref err);
                case Connectors.DBMapper:
                    return DBMapper.Service.Connector.Current.Connection;
                default:
                    return null;
            }
        }
        /// <summary>
        /// Unlike Open, this reads each back end's Connection or CreateConnection member; whether
        /// that connection is open is up to the back end.
        /// </summary>
        public static IDbConnection CreateConnection
        {
            get
            {
                switch (Connector)
                {
                    case Connectors.DBUtils:
                        return DBUtils.Connection;
                    case Connectors.DBGeneral:
                        return sql.database.General.Connection;
                    case Connectors.DBMapper:
                        return DBMapper.Service.Connector.Current.CreateConnection;
                    default:
                        return null;
                }
            }
        }
        public static IDbConnection Open
        {
            get
            {
                switch (Connector)
                {
                    case Connectors.DBUtils:
                        return DBUtils.OpenConnection;
                    case Connectors.DBGeneral:
                        return sql.database.General.Open;
                    case Connectors.DBMapper:
                        return DBMapper.Service.Connector.Current.Connection;
                    default:
                        return null;
                }
            }
        }
        /// <summary>
        /// Forwards to the matching back end's Close; under None it returns without doing anything.
        /// </summary>
        public static void Close()
        {
            switch (Connector)
            {
                case Connectors.DBUtils:
                    DBUtils.Close();
                    break;
                case Connectors.DBGeneral:
                    sql.database.General.Close();
                    break;
                case Connectors.DBMapper:
                    DBMapper.Service.Connector.Current.Close();
                    break;
                default:
                    break;
            }
        }


    }
}
