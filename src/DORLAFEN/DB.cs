/*
 * basic functions for database work 
 **/


using System;
using System.Data;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DORLAFEN
{
    /// <summary>
    /// Static helpers that build text commands on a connection, optionally inside a transaction,
    /// with named parameters taken from a dictionary, and run them. The Execute, Insert and Delete
    /// methods report failure through a return value and a ref error string rather than by
    /// throwing.
    /// </summary>
    public static class DB
    {
        /// <summary>
        /// Shared formatter. DBItem and the bulk builders in SqlFormat use it to write values into
        /// SQL text as literals.
        /// </summary>
        public static SqlFormat Format = new SqlFormat();

        /// <summary>
        /// Create command wit parameters
        /// </summary>
        /// <param name="values"></param>
        /// <param name="paramQuery"></param>
        /// <param name="fields">if null, all values will add, else only fields. excluded fiels will be removed anyway</param>        
        /// <param name="excluded">will be removed anyway</param>        
        /// <returns></returns>
        /// 

        public static IDbCommand ParamSql(IDbConnection conn, IDbTransaction tran, string paramQuery, Dictionary<string, object> values, string[] fields = null, string[] excluded = null)
        {
            // The command is created first. Then one parameter per key is attached. Parameters are
            // named by the bare key, while the builders below write @key into the query text.
            IDbCommand cmd = QueryCommand(paramQuery, conn, tran);

            // Filter example: values {a,b,c}, fields {a,b}, excluded {b} gives a parameter only
            // for a. A key that passes fields but is also in excluded is still dropped.
            foreach (string key in values.Keys)
            {
                if (fields != null && !fields.Contains(key)) continue;
                if (excluded != null && excluded.Contains(key)) continue;

                // AddParam returns the same command it was given, so the reassignment keeps cmd.
                // It catches its own exceptions, so a value whose parameter can't be built is
                // logged and skipped.
                cmd = AddParam(cmd, key, values[key]);
            }
            // This only logs; cmd is returned either way.
            if (cmd == null) Common.Logger.Trace("CMD is null...");

            return cmd;
        }

        public static IDbCommand UpdateCommand(IDbConnection conn, IDbTransaction tran, string table, Dictionary<string, object> values, string keyField = "id", string exclude = null)
        {
            // exclude is one string split on space and comma, in the same way here and in
            // UpdateParamSql. Columns left out of the SET clause therefore also get no parameter.
            // keyField is not excluded, so @id is bound. Example: values {id:5,name:"x"} gives
            // "UPDATE t set name=@name where id=@id" with both parameters.
            string paramQuery = UpdateParamSql(table, values.Keys.ToArray(), keyField, exclude);

            return ParamSql(conn, tran, paramQuery, values, null, exclude == null ? null : exclude.Split(' ', ','));
        }

        public static IDbCommand InsertCommand(IDbConnection conn, IDbTransaction tran, string table, Dictionary<string, object> values, string keyField = "id", string[] fields = null, string[] excluded = null)
        {
            // The column list is fields when given, otherwise every key of values, minus excluded.
            List<string> insFields = new List<string>();
            if (fields != null)
                insFields.AddRange(fields);
            else
                insFields.AddRange(values.Keys.ToArray());
            if (excluded != null)
                foreach (string f in excluded) insFields.Remove(f);
            // With keyField set, the text ends with SELECT LAST_INSERT_ID(). The command is
            // therefore meant for InsertRow, which reads that scalar as the new id.
            string paramQuery = InsertParamSql(table, insFields.ToArray(), keyField);
            return ParamSql(conn, tran, paramQuery, values, fields, excluded);

        }

        /// <summary>
        /// Insert or update statment
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="tran"></param>
        /// <param name="table"></param>
        /// <param name="values"></param>
        /// <param name="inserted">Inserting fields</param>
        /// <param name="updated">Updated on duple</param>
        /// <returns></returns>
        public static IDbCommand InsertUpdateCommand(IDbConnection conn, IDbTransaction tran, string table, Dictionary<string, object> values, string[] inserted, string[] updated)
        {
            // The bound parameters are the union of inserted and updated, each taken once. Without
            // this, ParamSql's fields filter would drop update-only columns that still appear as
            // @name in the ON DUPLICATE KEY clause. Example: inserted {id,name}, updated
            // {name,qty} binds id, name and qty.
            List<string> insFields = new List<string>();
            insFields.AddRange(inserted);
            foreach (string f in updated)
                if (!insFields.Contains(f)) insFields.Add(f);

            string paramQuery = InsertUpdateParamSql(table, inserted, updated);
            return ParamSql(conn, tran, paramQuery, values, insFields.ToArray(), null);
        }

        public static string InsertParamSql(string table, string[] fields, string keyField = "id")
        {
            List<string> insfld = new List<string>();
            List<string> insfldP = new List<string>();
            string paramQuery = "INSERT INTO {0}({1}) values({2});";

            if (keyField != null)
                paramQuery += " SELECT LAST_INSERT_ID(); ";

            foreach (string key in fields)
            {
                if (keyField == key) continue;
                insfld.Add(key);
                insfldP.Add("@" + key);
            }
            // Only values become parameters. Table and column names go into the text as they are.
            paramQuery = string.Format(paramQuery, table, string.Join(",", insfld), string.Join(",", insfldP));
            return paramQuery;
        }

        public static string UpdateParamSql(string table, string[] fields, string keyField = "id", string exclude = null)
        {
            List<string> updFields = new List<string>();
            string[] excluded =  (exclude == null) ? null : exclude.Split(' ', ',');

            // {2} is used twice, so keyField names both the WHERE column and its parameter.
            string updParamSql = "UPDATE {0} set {1} where {2}=@{2}";
            foreach (string key in fields)
            {
                if (keyField == key) continue;
                if (excluded != null && excluded.Contains(key)) continue;
                updFields.Add(key + "=@" + key);
            }

            updParamSql = string.Format(updParamSql, table, string.Join(",", updFields), keyField);
            return updParamSql;
        }

        public static string InsertUpdateParamSql(string table, string[] inserted, string[] updated)
        {
            List<string> insfld = new List<string>();
            List<string> insfldP = new List<string>();
            List<string> updFields = new List<string>();

            string paramQuery = "INSERT INTO {0}({1}) values({2}) on duplicate key update {3}";

            foreach (string key in inserted)
            {
                insfld.Add(key);
                insfldP.Add("@" + key);
            }

            foreach (string key in updated)
            {
                updFields.Add(key + "=@" + key);
            }

            paramQuery = string.Format(paramQuery, table, string.Join(",", insfld), string.Join(",", insfldP), string.Join(",", updFields));

            return paramQuery;
        }

        /// <summary>
        /// Creates a command with no transaction; LoadOne uses it.
        /// </summary>
        public static IDbCommand Select(string q, IDbConnection conn)
        {
            return QueryCommand(q, conn, null);
        }
        #region Singleton 
        /// <summary>
        /// Runs the statement on the connection from sql.database.General.Open, with no
        /// transaction.
        /// </summary>
        public static bool ExecuteOnRow(string query, ref string error)
        {
			return ExecuteOnRow(QueryCommand(query, sql.database.General.Open, null), ref error);
        }

        public static bool ExecuteOnRow(IDbConnection conn, IDbTransaction tran, string query, ref string err)
        {
            return ExecuteOnRow( QueryCommand(query, conn, tran), ref err);
        }

        #endregion
        //////////////////////////////////////////////////
        public static bool ExecuteOnRowMessage(IDbConnection conn, string query)
        {
            return ExecuteOnRowMessage(conn, new string[] { query });
        }

        /// <summary>
        /// Runs the queries in order inside one transaction and stops at the first failure. On
        /// failure it rolls back and shows that statement's error in a message box. For a null,
        /// closed or broken connection, BeginTransaction returns null: the ?. calls then skip
        /// commit and rollback, and the statements run with no transaction.
        /// </summary>
        public static bool ExecuteOnRowMessage(IDbConnection conn, string[] query)
        {
            IDbTransaction tran = BeginTransaction(conn);
            string error = "";
            // An empty query array leaves ret true, so the empty transaction is committed.
            bool ret = true;
            foreach (string q in query)
            {
                ret = ExecuteOnRow(QueryCommand(q, conn, tran), ref error);
                if (!ret) break;
            }

            if (ret)
                tran?.Commit();
            else
            {
                tran?.Rollback();
                MessageBox.Show(error);
            }
            return ret;
        }

        
        /// <summary>
        /// Runs one query once per record and stops at the first failure. tran belongs to the
        /// caller and is neither committed nor rolled back here. Exceptions thrown while building
        /// commands are caught and reported through err.
        /// </summary>
        public static bool ExecuteOnList(IDbConnection conn, IDbTransaction tran, string query, List<Record> records, ref string err)
        {
            bool res = true;
            try
            {
                // One command a record, with a parameter for each of its fields.
                foreach (Record R in records)
                {
                    // A fresh command for each record keeps the previous record's parameters from
                    // carrying over.
                    IDbCommand cmd = QueryCommand(query, conn, tran);
                    foreach (string key in R.Keys)
                    {
                        AddParam(cmd, key, R[key]);
                    }
                    res = ExecuteOnRow(cmd, ref err);
                    if (!res) break;
                }
            }
            catch(Exception e) 
            {
                err = e.Message;
                res = false;
            }
            return res;
        }
        /////////
        public static bool ExecuteOnRow(IDbCommand cmd, ref string error)
        {
            // error is cleared first, so callers see "" after success.
            error = "";
            int res = 0;
            try
            {
                // The affected-row count is not checked. A statement that matches zero rows still
                // returns true.
                res = cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                error = e.Message;
                // The command text is prefixed so the message and the log show which statement
                // failed.
                error = cmd.CommandText + "\nerror: " + error;
                Common.Logger.Trace(error);
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Runs cmd as a scalar query and takes the first column of the first row as the new id.
        /// This suits the "SELECT LAST_INSERT_ID()" suffix. id is set only when the value is above
        /// zero. A zero result or a failing command returns false and leaves id as it was.
        /// </summary>
        public static bool InsertRow(IDbCommand cmd, ref long id, ref string error)
        {
            error = "";
            try
            {
                long lastid = Convert.ToInt64(cmd.ExecuteScalar());
                if (lastid > 0)
                {
                    id = lastid;
                    return true;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            // Reached on an exception or when lastid is 0 or less; in the second case only the
            // text and "ir-error: " are reported.
            error = cmd.CommandText + "\nir-error: " + error;
            Common.Logger.Trace(error);
            return false;
        }

        /// <summary>
        /// Returns the number of rows affected, or -1 on an exception. 0 means nothing matched,
        /// which DBDelete counts as success.
        /// </summary>
        public static int DeleteRows(IDbCommand cmd, ref string error)
        {
            error = "";
            try
            {
                int res = cmd.ExecuteNonQuery();
                return res;
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            error = cmd.CommandText + "\nerror: " + error;
            return -1;
        }

        public static IDbCommand AddParam(IDbCommand cmd, string name, object value)
        {
            try
            {
                IDbDataParameter par = cmd.CreateParameter();
                // The DbType is chosen from the value's runtime type before the value is assigned.
                par.DbType = sql.database.getDBType(value);
                par.Value = value;
                // A DTime is unwrapped to its Value, so the provider receives that inner value.
                // The exact type check means subclasses of DTime are not unwrapped.
                if (value != null && value.GetType() == typeof(DTime))
                    par.Value = (value as DTime).Value;
                par.ParameterName = name;
                cmd.Parameters.Add(par);
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so the command comes back without this
                // parameter.
                Common.Logger.Trace(e.Message);
            }
            return cmd;
        }

        //////////////////////////////////////////////////////////
        /// Commnad- andquery FuNCTIONS 
        ///  
        /// 
        public static bool ExecuteInTran(IDbConnection conn, List<IDbCommand> cmdlist, ref string err)
        {
            // Each command's connection and transaction are reassigned. Commands built elsewhere
            // therefore run here, and err holds the message from the first one that fails.
            IDbTransaction tran = BeginTransaction(conn);
            bool result = true;
            foreach (IDbCommand cmd in cmdlist)
            {
                cmd.Connection = conn;
                cmd.Transaction = tran;
                result = ExecuteOnRow(cmd, ref err);
                if (!result) break;
            }
            if (result) 
                tran?.Commit();
            else  tran?.Rollback();

            return result;
        }

        public static bool ExecuteInTran(IDbConnection conn, string query, Dictionary<string, object> parameters, ref string err)
        {
            IDbTransaction tran = BeginTransaction(conn);
            IDbCommand cm = QueryCommand(query, conn, tran);
            // parameters may be null, in which case the query runs with none.
            if (parameters != null)
            {
                foreach (string key in parameters.Keys)
                    AddParam(cm, key, parameters[key]);
            }
            bool result = ExecuteOnRow(cm, ref err);
            if (result)
            {
                tran?.Commit();
            }
            else
            {
                tran?.Rollback();
            }
            return result;
        }

        public static bool ExecuteInTran(IDbConnection conn, string query, ref string err)
        {
            IDbTransaction tran = BeginTransaction(conn);
            IDbCommand cm = QueryCommand(query, conn, tran);
            bool result = ExecuteOnRow(cm, ref err);
            if (result)
            {
                tran?.Commit();
            }
            else
            {
                tran?.Rollback();
            }
            return result;
        }

        // data must be {name, value, ....}
        public static IDbCommand Command(string query, IDbConnection conn, IDbTransaction tran, params object[] data)
        {
            Dictionary<string, object> ddata = new Dictionary<string, object>();
            // Pairs are read only when data has an even, non-zero length; an odd count yields no
            // parameters at all. Example: ("a",1,"b",2) gives {a:1,b:2}. A repeated name keeps its
            // last value. A non-string name becomes a null key, and the dictionary rejects it with
            // ArgumentNullException.
            if (data != null && data.Length > 0 && data.Length % 2 == 0)
            {
                for (int i = 0; i < data.Length; i += 2)
                {
                    ddata[data[i] as string] = data[i + 1];
                }
            }

            return Command(query, ddata, conn, tran);
        }

        public static IDbCommand Command(string query, Dictionary<string, object> data, IDbConnection conn, IDbTransaction tran)
        {
            // Works like QueryCommand plus one parameter per entry. data must not be null.
            IDbCommand cmd = conn.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = query;
            cmd.Transaction = tran;
            foreach (string key in data.Keys)
                AddParam(cmd, key, data[key]);
            return cmd;
        }

        public static IDbCommand QueryCommand(string query, IDbConnection conn, IDbTransaction tran)
        {
            // Only creates the command on conn and attaches tran, which may be null; nothing is
            // executed.
            IDbCommand cmd = conn.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = query;
            cmd.Transaction = tran;
            return cmd;
        }

        public static IDbTransaction BeginTransaction(IDbConnection conn)
        {
            // Returns null instead of starting a transaction, so callers must allow for a null
            // tran. Other states, such as Connecting or Executing, go on to conn.BeginTransaction.
            if (conn == null || conn.State == ConnectionState.Broken || conn.State == ConnectionState.Closed)
                return null;
            return conn.BeginTransaction();
        }
    }
}
