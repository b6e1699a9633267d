/*
 * Builds connections to a separate billing database on MySQL, reusing the user and password from
 * DBUtils.ConnectionString but overriding the database name and server. The builder is made once
 * and cached. BillingConnection hands out fresh, unopened connections from it, and
 * OpenBillingConnection opens one and switches the session to utf8mb4.
 */
using System;
using System.Data;
using System.Windows.Forms;

public class BillingDBUtils
{
    static MySql.Data.MySqlClient.MySqlConnectionStringBuilder billingBuilder_ = null;

    static string BillingConnectionString
    {
        get
        {
            // The builder is copied from DBUtils only on first use, so later changes to the
            // DBUtils credentials do not reach billing connections.
            if (billingBuilder_ == null)
            {
                billingBuilder_ = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(DBUtils.ConnectionString);
                billingBuilder_.Database = "billing";
                billingBuilder_.Server = "db-server.example";
            }
            return billingBuilder_.ConnectionString;
        }
    }

    /// <summary>
    /// Each get creates a new connection that is not opened; the caller owns it and must close it.
    /// </summary>
    public static IDbConnection BillingConnection
    {
        get
        {
            MySql.Data.MySqlClient.MySqlConnection conn = new MySql.Data.MySqlClient.MySqlConnection(BillingConnectionString);
            return conn;
        }
    }

    public static void CloseBillingConnection(IDbConnection conn)
    {
        conn.Close();
    }

    public static void SetUtf8(IDbConnection conn)
    {
        IDbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "set names utf8mb4";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// On failure the error is shown and the connection is returned closed, not null, so callers
    /// can test its State.
    /// </summary>
    public static IDbConnection OpenBillingConnection
    {
        get
        {
            IDbConnection conn = BillingConnection;
            try
            {
                conn.Open();
                SetUtf8(conn);
            }
            catch(System.Exception exc)
            {
                MessageBox.Show(exc.Message);
                conn.Close();
            }
            return conn;
        }
    }
}
