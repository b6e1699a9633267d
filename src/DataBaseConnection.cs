/*
 * Keeps one shared MySQL connection, conn_, which OpenConnection opens lazily from the static
 * DataBase, Server, UserId and Password settings and reuses while it stays open. Setting DataBase
 * closes it, so the next OpenConnection reconnects to the new database. CommonUtils adds helpers
 * for left padding, hashing, culture-independent number parsing and colour names.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using MySql.Data.MySqlClient;
using System.Data;
using System.Windows.Forms;

public class DBUtils
{
    static MySqlConnectionStringBuilder builder_ = null;
    public static IDbConnection conn_ = null;


    public static IDbTransaction BeginTransaction(IDbConnection conn)
    {
        if (conn == null || conn.State == ConnectionState.Broken || conn.State == ConnectionState.Closed ) return null;
        return conn.BeginTransaction();
    }

    public static bool Disconnected
    {
        get { return conn_ == null || conn_.State == ConnectionState.Broken || conn_.State == ConnectionState.Closed; }
    }

    public static bool Connecting
    {
        get { return conn_ != null && conn_.State == ConnectionState.Connecting; }
    }

    public static void Close()
    {
        if (conn_ != null)
        {
            conn_.Close();
            conn_ = null;
        }
    }

    /// <summary>
    /// Called from inside OpenConnection after Open succeeds; Disconnected is then false, so
    /// OpenConnection returns conn_ without reopening or recursing.
    /// </summary>
    public static void SetUtf8()
    {
        IDbCommand cmd = OpenConnection.CreateCommand();
        cmd.CommandText = "set names utf8mb4";
        cmd.ExecuteNonQuery();
    }

    public static IDbConnection OpenConnection
    {
        get
        {
            while (Connecting) System.Threading.Thread.Sleep(100);
            // A connection still in the Connecting state is waited for above in 100 ms polls; only
            // a missing, closed or broken one is replaced.
            if (Disconnected)
            {
                conn_ = Connection;
                try
                {
                    conn_.Open();
                    SetUtf8();
                }
                catch (System.Exception exc )
                {
                    // On failure conn_ is returned in its failed state rather than null;
                    // Disconnected stays true, so the next call tries again.
                    MessageBox.Show(exc.Message);
                }
            }
            return conn_;
        }
    }

    static string db_ = null;
    public static string DataBase
    {
        get { return db_; }
        set {
            db_ = value;
            // The connection is closed but kept, which Disconnected treats as closed, so the next
            // OpenConnection opens a new one with the new name.
            if (conn_ != null) conn_.Close();
        }
    }

    public static string Password = "";
    public static string Server = null;
    public static string UserId = "root";

    public static string ConnectionString
    {
        get
        {
            // The builder is rebuilt when the database name, Server, UserId or Password changes.
            if (builder_ == null || builder_.Database != DataBase || (Server != null && DataBase != null &&
                (builder_.Server != Server || builder_.UserID != UserId || builder_.Password != Password)))
            {
                builder_ = new MySqlConnectionStringBuilder();
                if (Server != null && DataBase != null)
                {
                    builder_.UserID = UserId;
                    builder_.Database = DataBase;
                    builder_.Server = Server;
                    builder_.Password = Password;
                }
            }
            return builder_.ConnectionString;
        }
    }

    public static IDbConnection Connection
    {
        get
        {
            MySqlConnection conn = new MySqlConnection(ConnectionString);
            return conn;
        }
    }

    /// <summary>
    /// Only a MySqlCommand gets a parameter; for any other command type nothing is added. A DTime
    /// is passed as its Date, matched by exact type, so a subclass of DTime goes in unchanged.
    /// </summary>
    public static void AddParameter(IDbCommand cmd, string name, object value)
    {
        MySqlCommand bCmd = cmd as MySqlCommand;
        if (bCmd != null)
        {
            Debug.Print(name + "=" + SqlMacros.SqlValue(value));
            if (value != null && value.GetType() == typeof(DTime ))
            {
                bCmd.Parameters.AddWithValue(name, (value as DTime).Date);
            }
            else
            {
                bCmd.Parameters.AddWithValue(name, value);
            }
        }
    }
}

public class CommonUtils
{
    /// <summary>
    /// Pads on the left to needLength and never truncates: "7" with 3 and '0' gives "007", while
    /// "1234" stays as it is. Null counts as empty, giving needLength copies of c.
    /// </summary>
    public static string CharSpaceLeft(string text, int needLength, char c)
    {
        if (text == null) text = "";
        if (text.Length < needLength) text = new string(c, needLength - text.Length ) + text;
        return text;
    }

    public static string NumberZeroLeft(int num, int needLength)
    {
        return CharSpaceLeft(num.ToString(), needLength, '0');
    }

    public static string Sha256Encode(string v)
    {
        System.Security.Cryptography.SHA256 sha256 =
            new System.Security.Cryptography.SHA256Managed();
        // Hashes the UTF-16 bytes of v, then reads the 32 digest bytes back as UTF-16, so the
        // result is a 16-character string.
        byte[] hashValue = sha256.ComputeHash(System.Text.Encoding.Unicode.GetBytes(v));
        v = System.Text.Encoding.Unicode.GetString(hashValue);
        return v;
    }
    public static Rectangle Screen
    {
        get { return System.Windows.Forms.Screen.GetWorkingArea(new Point(100, 100)); }
    }

    /// <summary>
    /// A new NumberFormatInfo is culture-independent, with "." as its decimal separator, so parsing
    /// and formatting here do not follow the machine's regional settings.
    /// </summary>
    public static System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();

    public static double ToDouble(string s)
    {
        if (s == null || s.Length == 0) return 0.0;
        // Both "." and "," become the decimal separator: "3,25" turns into "3.25" and parses as
        // 3.25.
        s = s.Replace(".", nfi.NumberDecimalSeparator);
        s = s.Replace(",", nfi.NumberDecimalSeparator);
        double v = Convert.ToDouble(s, nfi);
        return v;
    }

    public static float ToSingle(string s)
    {
        s = s.Replace(".", nfi.NumberDecimalSeparator);
        s = s.Replace(",", nfi.NumberDecimalSeparator);
        float v = Convert.ToSingle(s, nfi);
        return v;
    }

    public static string FromDouble(double v)
    {
        string s = Convert.ToString(v, nfi);
        return s;
    }

    public static System.Drawing.Color ColorFromString(string color)
    {
        // A leading "#" means an HTML colour code such as "#FF0000"; anything else is looked up as
        // a colour name.
        if (color.StartsWith("#"))
        {
            return System.Drawing.ColorTranslator.FromHtml(color);
        }
        // http://www.w3schools.com/html/html_colornames.asp
        return System.Drawing.Color.FromName(color);
    }
}
