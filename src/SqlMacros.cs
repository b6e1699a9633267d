/*
 * Creates ADO.NET commands tied to a connection and transaction, and builds SQL text for SELECT,
 * UPDATE and INSERT statements from name/value dictionaries. Every value becomes a SQL literal
 * through SqlValue, so the quoting rules there apply to every builder. The UPDATE and INSERT
 * builders filter dictionary keys against a name list split on semicolons, commas and spaces.
 * InsertQuery reuses InsertWithIDQuery and adds a LAST_INSERT_ID() query. No state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Data;


public class SqlMacros
{
    /// <summary>
    /// The table name is placed into the text exactly as given, and the command is returned
    /// unexecuted with the transaction attached.
    /// </summary>
    public static IDbCommand LoadListSelect(IDbConnection conn, IDbTransaction tran, string table)
    {
        IDbCommand cmd = conn.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = String.Format("SELECT * from {0}", table);
        cmd.Transaction = tran;
        return cmd;
    }

    public static IDbCommand QueryCommand(string query, IDbConnection conn, IDbTransaction tran)
    {
        IDbCommand cmd = conn.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = query;
        cmd.Transaction = tran;
        return cmd;
    }

    /// <summary>
    /// With CommandType.StoredProcedure, CommandText is read as a procedure name rather than as SQL
    /// text.
    /// </summary>
    public static IDbCommand ProcedureCommand(IDbConnection conn, IDbTransaction tran, string procName)
    {
        IDbCommand cmd = conn.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = procName;
        cmd.Transaction = tran;
        return cmd;
    }

    /// <summary>
    /// Produces unquoted display text, and null gives an empty string. The type checks are exact,
    /// so a subclass of DTime takes the last branch.
    /// </summary>
    public static string AsString(object value)
    {
        string ret = "";
        if (value != null)
        {
            if (value.GetType() == typeof(string))
            {
                ret = String.Format("{0}", value);
            }
            else if (value.GetType() == typeof(DTime))
            {
                ret = String.Format("{0}", DTime.Toyyyy_MM_ddHHmmSS(value as DTime, "-"));
            }
            else if (value.GetType() == typeof(DateTime))
            {
                ret = String.Format("{0}", DTime.Toyyyy_MM_ddHHmmSS(new DTime((DateTime)value), "-"));
            }
            else
            {
                ret = String.Format("{0}", value);
            }
        }
        return ret;
    }

    /// <summary>
    /// Produces a SQL literal. A null value gives the keyword null without quotes. For example, the
    /// string O'Brien\x becomes 'O''Brien\\x'.
    /// </summary>
    public static string SqlValue(object value)
    {
        string ret = "";
        if (value == null)
        {
            ret = "null";
        }
        else
        {
            if (value.GetType() == typeof(string))
            {
                string val = String.Format("{0}", value);
                // Backslashes are doubled as well as quotes, for servers that read a backslash as
                // an escape inside string literals.
                val = val.Replace("\\", "\\\\");
                val = val.Replace("'", "''");
                ret = "'" + val + "'";
            }
            else if (value.GetType() == typeof(DTime))
            {
                ret = String.Format("'{0}'", DTime.Toyyyy_MM_ddHHmmSS(value as DTime, "-"));
            }
            else if (value.GetType() == typeof(DateTime))
            {
                ret = String.Format("'{0}'", DTime.Toyyyy_MM_ddHHmmSS(new DTime((DateTime)value), "-"));
            }
            else
            {
                // The invariant culture keeps 1.5 as 1.5 under cultures that use a decimal comma.
                ret = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", value);
            }
        }
        return ret;
    }

    /// <summary>
    /// Column-aware variant where the declared field type in format.FieldTypes chooses the
    /// rendering. For example, 42 in a String column becomes '42', while in an Integer column it
    /// stays 42.
    /// </summary>
    public static string SqlValue(object value, string name, DataModel.TableFormat format)
    {
        string ret = "";
        if (value == null)
        {
            ret = "null";
        }
        else
        {
            if (format.FieldTypes.ContainsKey(name))
            {
                switch (format.FieldTypes[name])
                {
                    case DataModel.TableFormat.Type.Integer:
                    case DataModel.TableFormat.Type.Double:
                        ret = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", value);
                        break;
                    case DataModel.TableFormat.Type.String:
                    case DataModel.TableFormat.Type.Text:
                        ret = SqlValue(String.Format("{0}", value));
                        break;
                    default:
                        // DateTime, Boolean and Unknown fields are written by the value's own type.
                        ret = SqlValue(value);
                        break;
                }
            }
            else
            {
                // For names missing from FieldTypes, only strings are quoted, and every other type
                // is written with the invariant culture.
                if (value.GetType() == typeof(string))
                {
                    ret = SqlValue(value);
                }
                else
                {
                    ret = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", value);
                }
            }
        }
        return ret;
    }
    
    /// <summary>
    /// Only keys listed in include are set. For example, include "a,b", values {a:1, c:2} and id 7
    /// give "update t set a=1 where id = 7". Name matching is exact and case-sensitive. When no key
    /// matches, the result is an empty string.
    /// </summary>
    public static string UpdateFieldsQuery(string table, Dictionary<string, object> values, uint id, string include)
    {
        string query = "";
        List<string> set = new List<string>(
            include.Split(new char[] { ';', ',', ' ' }));
        List<string> list = new List<string>();
        foreach (string name in values.Keys)
        {
            if (!set.Contains(name))
                continue;
            list.Add(name + "=" + SqlMacros.SqlValue(values[name]));
            
        }
        if (list.Count > 0)
        {
            query += "update " + table + " set ";
            query += string.Join(",", list.ToArray());
            query += " where id = " + id.ToString();
        }
        return query;
    }
    
    /// <summary>
    /// Works the same way as UpdateFieldsQuery, but it uses every key except those named in
    /// exclude. An empty exclude string splits into a single empty name, which removes no real key.
    /// </summary>
    public static string UpdateQuery(string table, Dictionary<string, object> values, uint id, string exclude)
    {
        string query = "";
        List<string> exc = new List<string>(
            exclude.Split(new char[] { ';', ',', ' '}));
        List<string> list = new List<string>();
        foreach (string name in values.Keys)
        {
            if (exc.Contains(name))
                continue;
            list.Add(name + "=" + SqlMacros.SqlValue(values[name]));
        }
        if (list.Count > 0)
        {
            query += "update " + table + " set ";
            query += string.Join(",", list.ToArray());
            query += " where id = " + id.ToString();
        }
        return query;
    }
    public static string InsertQuery(string table, 
        Dictionary<string, object> vals, string exclude)
    {
        // The SELECT runs as part of the same command text, so executing it can return the id
        // generated by the insert.
        return SqlMacros.InsertWithIDQuery( table, vals, exclude ) + "; SELECT LAST_INSERT_ID(); ";
    }
    public static string InsertWithIDQuery(string table, 
        Dictionary<string, object> vals, string exclude)
    {
        // The keys and values lists grow in step from a single pass over the dictionary, so column
        // i always pairs with literal i. For example, {name:"x", n:5} gives (name,n)
        // VALUES('x',5).
        List<string> keys = new List<string>();
        List<string> values = new List<string>();
        List<string> exc = new List<string>( exclude.Split(new char[] { ';', ',', ' ' }));
        foreach (string key in vals.Keys)
        {
            if (exc.Contains(key))
                continue;

            keys.Add(key);
            values.Add(SqlValue(vals[key]));
        }
        string query = String.Format("INSERT INTO {0} ({1}) VALUES({2})",
            table, String.Join(",", keys.ToArray()), String.Join(",", values.ToArray()));
        return query;
    }
    
}
