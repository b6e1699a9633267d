/*
 * Opens Access databases through the Jet 4.0 OLE DB provider; both helpers only construct objects
 * and leave opening and disposal to the caller.
 */
using System.Data.OleDb;

public class MSAccessUtils
{
    public static OleDbConnection MSAccessConnection(string path)
    {
        string connParam = @"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=";
        OleDbConnection conn = new OleDbConnection(connParam + path);
        return conn;
    }

    public static OleDbCommand MSAccessCommand(OleDbConnection conn, string query)
    {
        OleDbCommand cmd = new OleDbCommand(query, conn);
        return cmd;
    }
}
