/*
 * Turns SQL query results into objects and writes them back. Rows are read either into a plain
 * string-keyed dictionary (the static ReadAllMembers and getters) or into BaseObject<T> subclasses
 * through the LoadList/LoadOne family. That family runs a command and builds one object per row,
 * with new T() plus Read or with a Factory<T>. It then closes the reader and only after that calls
 * InitMembers on each object with the command's connection and transaction. IdObject<T> keeps
 * every column of its row in one DbValues dictionary keyed by column name, with DateTime values
 * wrapped as DTime. It saves that dictionary back through insert, update and delete methods that
 * also maintain HistoryRecord entries, and the *Message methods wrap one such call in their own
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SqlClient;
using System.Data.Common;
using System.Data;
using System.Xml;
using System.Windows.Forms;
using DORLAFEN;
using System.Linq;

using HistoryRec = Common.HistoryRecord;

/// <summary>
/// Static helpers sit at the top level, while the record classes, the factory and the interfaces
/// are nested inside, so callers outside refer to them as Sql.IdObject&lt;T&gt;,
/// Sql.Factory&lt;T&gt; and so on.
/// </summary>
public class Sql
{
	/// <summary>
	/// Copies every column of the reader's current row into values and writes the "id" column into
	/// id. A NULL id gives 0, because Convert.ToUInt32(null) returns 0. Any exception, such as a
	/// non-numeric id, ends the loop and returns false, leaving the columns copied so far in
	/// values.
	/// </summary>
	public static bool ReadAllMembers(IDataReader r,
		Dictionary<String, object> values, ref uint id)
    {
        try
        {
            int cnt = r.FieldCount;
            for (int i = 0; i < cnt; i++)
            {
                String name = r.GetName(i);

                // DBNull becomes null so that get and the typed getters treat a NULL column and an
                // absent key the same way.
                object val = r[name] == DBNull.Value ? null : r[name];
                if (val != null && val.GetType() ==
                                                   typeof(DateTime))
                {
                    val = new DTime((DateTime)val);
                }
                set(name, val, values);

                if (name == "id")
                {
                    id = Convert.ToUInt32(val);
                }
            }

            return true;
        }
        catch (Exception) { }

        return false;
    }
    /// <summary>
    /// to is cleared first, so it ends up with exactly the keys of from minus the excluded ones,
    /// holding the same object references rather than copies. exclude is split on commas and
    /// spaces, so "id, userrec" yields "id", "" and "userrec", and the empty piece matches no key.
    /// </summary>
    static public void copy(Dictionary<String, object> from,
                       Dictionary<String, object> to, String exclude = null)
    {
        to.Clear();
        String[] ex = exclude == null ? null : exclude.Split(new char[] { ',', ' ' });

        foreach (String i in from.Keys)
        {
            if (ex != null && ex.Contains(i)) continue;
            to[i] = from[i];
        }
    }
        // value of a member
    static object get(String member, Dictionary<String, object> values)
    {
        // Returns null both for a missing key and for a key stored with a null value, so callers
        // cannot tell the two apart.
        return values.ContainsKey(member) ? values[member] : null;
    }
    
    // set a member
    static void set(String member, object value, Dictionary<String, object> values)
    {
        values[member] = value;
    }
    /// <summary>
    /// Convert.ToUInt32 accepts any convertible value, so a stored long 7 or a string "7" both give
    /// 7, while a negative or too large value throws OverflowException to the caller.
    /// </summary>
    static public uint getUInt(String member, uint def,
                                Dictionary<String, object> values)
    {
        object d = get(member, values);
        if (d == null) return def;
        return Convert.ToUInt32(d);
    }
    static public uint getUInt(String member, Dictionary<String, object> values)
    {
        return getUInt(member, 0, values);
    }
    static public int getInt(String member, Dictionary<String, object> values)
    {
        return getInt(member, 0, values);
    }
    static public int getInt(String member, int def, Dictionary<String, object> values)
    {
        object d = get(member, values);
        if (d == null) return def;
        return Convert.ToInt32(d);
    }
    
    /// <summary>
    /// Unlike IdObject.getString, which returns "" and converts any value, this returns null for a
    /// missing key and also for a non-string value, since it uses as rather than a conversion.
    /// </summary>
    static public String getString(String member,
                                        Dictionary<String, object> values)
    {
        object d = get(member, values);
        if (d == null) return null;
        return d as String;
    }

    /// <summary>
    /// result is cleared first and then filled with field from every object that DBObject.LoadList
    /// put into the list, whether or not that call returned true; the return value only reports
    /// whether the load succeeded.
    /// </summary>
    static public bool LoadIdList(String field, String query, IDbConnection conn,
                            IDbTransaction tran, List<uint> result)
    {
        result.Clear();
        IDbCommand cmd = SqlMacros.QueryCommand(query, conn, tran);

		DBObject.List_t l = new DBObject.List_t();
        bool rc = DBObject.LoadList(cmd, l);
        foreach (DBObject o in l)
        {
            result.Add(o.getUInt(field));
        }

        return rc;
    }

    /// <summary>
    /// The rows are loaded into a list first and only added once the load succeeded, so a failed
    /// load leaves results untouched. Dictionary.Add throws ArgumentException when two rows share
    /// an Id or results already holds one, and that is not caught here.
    /// </summary>
    public static bool LoadDict<T>(IDbConnection conn,
                                      IDbTransaction tran,
                                      String query,
                                      Dictionary<uint, T> results,
                                      Factory<T> factory)
                        where T : IdObject<T>, new()
    {
        List<T> r = new List<T>() ;
        bool rc = LoadList<T>(conn, tran, query, r, factory);
        if (rc)
        {
            foreach (T t in r)
            {
                results.Add(t.Id, t);
            }
        }
        return rc;
    }
    /// <summary>
    /// The query-string overloads build a command with SqlMacros.QueryCommand, and every overload
    /// ends in LoadList(cmd, results, factory), where a null factory means new T() followed by
    /// Read.
    /// </summary>
    static public bool LoadList<T>(IDbConnection conn,
                                      IDbTransaction tran,
                                      String query,
                                      List<T> results)
                        where T : BaseObject<T>, new()
    {
        return LoadList<T>(conn, tran, query, results, null);
    }
    static public bool LoadList<T>(IDbConnection conn,
                                      IDbTransaction tran,
                                      String query,
                                      List<T> results,
                                      Factory<T> factory)
                        where T : BaseObject<T>, new()
    {
        IDbCommand cmd = SqlMacros.QueryCommand(query, conn, tran);
        return LoadList<T>(cmd, results, factory);
    }

    static public bool LoadList<T>(
                                      String query,
                                      List<T> results)
                        where T : BaseObject<T>, new()
    {
        IDbCommand cmd = SqlMacros.QueryCommand(query, DBUtils.OpenConnection, null);
        return LoadList<T>(cmd, results);
    }
	static public bool LoadList<T>(IDbCommand cmd,
                                      List<T> results)
                        where T : BaseObject<T>, new()
	{
        return LoadList(cmd, results, null);
    }

	/// <summary>
	/// Works in two passes. The first reads every row into a local list, skipping rows whose Read
	/// returns false or for which the factory returns null, and then closes the reader. The second
	/// calls InitMembers with the command's connection and transaction, so the reader is closed
	/// first because InitMembers gets that same connection and may run its own commands on it.
	/// Objects whose InitMembers returns false are dropped, the method still returns true, and
	/// results is appended to, not cleared.
	/// </summary>
	static public bool LoadList<T>(IDbCommand cmd,
                                      List<T> results,
                                      Factory<T> factory)
                        where T : BaseObject<T>, new()
	{
        List<T> r = new List<T>() ;

        try
        {
            IDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {
            	T t = null;
            	if (factory == null)
            	{
	                t = new T();
	                if (t.Read(reader))
	                {
	                    r.Add(t);
	                }
            	}
            	else
            	{
            		t = factory.Create(reader);
            		if (t != null) r.Add(t);
            	}
            }
            reader.Close();

			foreach (T t in r) {
				if (t.InitMembers(cmd.Connection, cmd.Transaction))
				{
					results.Add(t);
				}
			}


			// True means the command ran, even if no row matched or every row was skipped.
			return true;

        }
            catch (Exception)
        {
        }
        // Any exception from the command, the reader or InitMembers ends here; objects already
        // added to results in the second pass stay there.
        return false;
    }

    static public bool LoadOne<T>(IDbCommand cmd,
                                      ref T result)
                        where T : BaseObject<T>, new()
    {
    	return LoadOne<T>(cmd, ref result, null);
    }

    static public bool LoadOne<T>(IDbCommand cmd,
                                      ref T result,
                                      Factory<T> factory)
                        where T : BaseObject<T>, new()
    {
        // Only the first row is read and the rest are ignored. result is assigned only when Read
        // and InitMembers both succeed, so the caller's previous value survives every failure.
        // With a factory, Create receives the row and Read is then still called on the object it
        // returns.
        try
        {
            IDataReader reader = cmd.ExecuteReader();

            if (reader.Read())
            {
            	T t = factory == null ? new T() : factory.Create(reader) ;
                // When the factory skips the row or Read fails the method falls through to the
                // reader.Close() below and returns false, leaving result unchanged.
                if (t != null && t.Read(reader))
                {
                	// Closed before InitMembers for the same reason as in LoadList: InitMembers
                	// receives this connection.
                	reader.Close();
					if (t.InitMembers(cmd.Connection, cmd.Transaction))
					{
	                    result = t;
	                    return true;
					}
					return false;
                }
            }

            reader.Close();
        }
        catch (Exception) {}

        return false;
    }

    static public bool LoadOne<T>(IDbCommand cmd,
                                      T t)
                        where T : BaseObject<T>, new()
    {
    	return LoadOne<T>(cmd, t, false);
    }

	/*
	* Return true if one row was loaded for the query
	* or no error if NoResultAccepted is true
	*/
    static public bool LoadOne<T>(IDbCommand cmd,
    								 T t,
                                      bool NoResultAccepted)
                        where T : BaseObject<T>, new()
    {
        // Fills the caller's own instance instead of creating one, so after a failed Read or
        // InitMembers t may already hold part of the row. Only the first row counts.
        try
        {
            IDataReader reader = cmd.ExecuteReader();

            if (reader.Read())
            {
                if (t.Read(reader))
                {
                	reader.Close();
					if (t.InitMembers(cmd.Connection, cmd.Transaction))
						return true ;
					else
						return false;
                }
                else
                {
                	reader.Close();
                	return false;
                }
            }

            reader.Close();
            // An empty result is not an error when NoResultAccepted is true, and t then keeps
            // whatever it held before.
            return NoResultAccepted;
        }
        catch (Exception) {}

        return false;
    }

    /// <summary>
    /// The value is unboxed straight to uint, so the column must come back as a boxed UInt32; any
    /// other type, even Int32, throws InvalidCastException. 1 gives true; NULL, 0 and every other
    /// number give false.
    /// </summary>
    static public void ReadBoolUInt(IDataReader r,
                                    String field,
                                    ref bool dest)
    {
        if (r[field] == DBNull.Value)
        {
            dest = false;
        }
        else
        {
            uint v = (uint)r[field] ;
            dest = (v==1);
        }
    }

    static public void ReadUInt(IDataReader r,
                                    String field,
                                    ref uint dest)
    {
        // Convert accepts any numeric type or numeric string, but a NULL column throws because
        // DBNull cannot be converted; ReadMembers depends on this to fail when id is NULL.
        dest = Convert.ToUInt32(r[field]) ;
    }

    static public void ReadUInt(IDataReader r,
                                    String field,
                                    ref uint dest,
                                    uint def)
    {
        // Unlike the overload above this unboxes directly, so NULL gives def and the column must
        // be exactly UInt32. The other Read* helpers follow the same pattern: the plain overloads
        // cast without a NULL check, the ones with a default return it for NULL, and both need the
        // column's runtime type to match the target type exactly.
        dest = r[field]==DBNull.Value ? def : (uint)r[field];
    }

    static public void ReadLong(IDataReader r,
                                    String field,
                                    ref long dest)
    {
        dest = (long)r[field] ;
    }
    static public void ReadLong(IDataReader r,
                                    String field,
                                    ref long dest,
                                    long def)
    {
        dest = r[field]==DBNull.Value ? def : (long)r[field];
    }

    static public void ReadULong(IDataReader r,
                                    String field,
                                    ref ulong dest)
    {
        dest = (ulong)r[field] ;
    }
    static public void ReadULong(IDataReader r,
                                    String field,
                                    ref ulong dest,
                                    ulong def)
    {
        dest = r[field]==DBNull.Value ? def : (ulong)r[field];
    }

    static public void ReadInt(IDataReader r,
                                    String field,
                                    ref int dest)
    {
        dest = (int)r[field] ;
    }

    static public void ReadInt(IDataReader r,
                                    String field,
                                    ref int dest,
                                    int def)
    {
        dest = r[field]==DBNull.Value ? def : (int)r[field];
    }

    static public void ReadFloat(IDataReader r,
                                    String field,
                                    ref float dest)
    {
        dest = (float)r[field] ;
    }

    static public void ReadFloat(IDataReader r,
                                    String field,
                                    ref float dest,
                                    float def)
    {
        dest = r[field]==DBNull.Value ? def : (float)r[field];
    }

    static public void ReadString(IDataReader r,
                                    String field,
                                    ref String dest)
    {
        // A NULL column throws here, since DBNull.Value cannot be cast to String; the overload
        // with a default handles nullable columns.
        dest = (String)r[field] ;
    }

    static public void ReadString(IDataReader r,
                                    String field,
                                    ref String dest,
                                    String def)
    {
        dest = r[field]==DBNull.Value ? def : (String)r[field];
    }

    // DateTime
    static public void ReadDateTime(IDataReader r,
                                     String field,
                                     ref DateTime dest,
                                     DateTime def)
    {
        dest = r[field] == DBNull.Value ? def : (DateTime)r[field];
    }

    static public void ReadDateTime(IDataReader r,
                                     String field,
                                     ref DateTime dest)
    {
        dest = (DateTime)r[field] ;
    }
    //
    // DTime

    static public void ReadDTime(IDataReader r,
                                     String field,
                                     ref DTime dest)
    {
        // NULL gives a null DTime, so callers check dest before use; any other value must be a
        // DateTime.
        dest = r[field]==DBNull.Value ? null : new DTime((DateTime)r[field]) ;
    }


    //
    // List of fields in a table based on TableFormat
    //
    static public List<string> FieldList(IDataReader r,
    										DataModel.TableFormat format)
    {
        // Starts from format.UsedFields, or from every reader column when that is null, then
        // removes each name in UnUsedFields. For example, columns id, name and notes with no
        // UsedFields and UnUsedFields {notes} give id and name. List.Remove drops only the first
        // match and ignores names that are absent, and only the reader's column names are used.
        uint cnt = (uint)r.FieldCount;

        // A copy, so removing the unused fields leaves the format's own list as it is.
        List<String> fields = format.UsedFields == null ? null : new List<String>(format.UsedFields);
        if (fields == null)
        {
        	fields = new List<string>();
            for (int i = 0; i < cnt; i++)
            {
                fields.Add(r.GetName(i));
            }
        }

        if (format.UnUsedFields != null)
        {
        	foreach(String s in format.UnUsedFields)
        	{
        		fields.Remove(s);
        	}
        }


        return fields;
    }

    // Execute a query command that changed at least one row
    static public bool ExecuteOnRow(String query, ref string error)
    {
        return ExecuteOnRow(
        			SqlMacros.QueryCommand(query, DBUtils.OpenConnection, null),
        			ref error);
    }
    
    /// <summary>
    /// Returns the affected row count, which may be 0 when nothing matched, and -1 only on an
    /// exception, when error holds the command text, a newline and the exception message. On
    /// success error stays empty.
    /// </summary>
    static public int DeleteRows(IDbCommand cmd, ref string error)
    {
        error = "";
        
        try
        {
            int nrows = cmd.ExecuteNonQuery();
            return nrows;
        }

        catch (Exception e)
        {
        	error = e.Message;
        }

        error = cmd.CommandText + "\nerror: " + error;
        return -1;
    }

    // Execute a query command that changed at least one row
    // Used by DBUpdate
    static public bool ExecuteOnRow(IDbCommand cmd, ref string error)
    {
        error = "" ;
        try
        {
            // Zero affected rows counts as failure, and then error is the command text followed by
            // "\nerror: " with no message, since no exception supplied one.
            int nrows = cmd.ExecuteNonQuery();
            if (nrows >= 1)
                return true;
        }

        catch (Exception e)
        {
        	error = e.Message;
        }

        error = cmd.CommandText + "\nerror: " + error;
        return false;
    }

    // execute the query and get back the updated ID as a result
    static public bool InsertRow(IDbCommand cmd, ref long id, ref string error)
    {
        error = "";

        try
        {
            // The command must return the new row id as its scalar result. A null scalar converts
            // to 0, and a DBNull one throws InvalidCastException, which is caught; either way the
            // result is false and id keeps its value. Only a positive id is accepted.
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

        error = cmd.CommandText + "\nerror: " + error;
        return false;
    }
    
    //
	// Abstact base record for all record in SQL tables
	// that Read to and write from DTypes
    //
    public abstract class IdObject<T> : BaseObject<T>, IMembers,
    					BaseIdObject, HistoryObject where T : BaseObject<T>, new()
    {
        //
        // ToXML creates a base64 encoding of the entire object
        // FromXML restores the object
        // this is generic, child objects might want to write their
        // its own more specific XML code, and just avoid calling it
        // in the child code
        // it simply encapsulates the entire record into a Base64 ASCII string
        //
        virtual public string ToXML(String tag, string fields = null)
        {
            // For example, tag "item" and Id 5 give <item id='5'>…</item> with the packed record
            // as Base64 text; Base64 uses only letters, digits, +, / and =, so the payload needs
            // no XML escaping.
            return "<" + tag + " id='" + Id + "'>" +
                    Convert.ToBase64String(DORLAFEN.Utils.PackRecord(DbValues, fields)) +
                    "</" + tag +">";
        }

        virtual public bool FromXML(XmlTextReader reader, ref string err)
        {
          try {
            // The id attribute is read before ReadString moves the reader into the element's text,
            // because attributes are available only while the reader is on the start element. id_
            // keeps this value even if decoding the payload then fails.
            id_ = Convert.ToUInt32(reader.GetAttribute("id"));
            return DORLAFEN.Utils.UnpackRecord(DbValues, Convert.FromBase64String(reader.ReadString()));
          }
          catch (Exception e)
          {
          	err = e.Message;
          }
          return false;
        }
        public uint GetId() { return id_; }
        
        // HistoryObject methods
        virtual public string GetHistoryValue()
        {
        	// Encodes every DbValues entry as name<=>value, with the value formatted by
        	// SqlMacros.AsString, and joins the pairs with <;>. Members a and b give the shape
        	// a<=>…<;>b<=>…, in the dictionary's enumeration order.
        	List<String> l = new List<string>();
        	foreach (String m in DbValues.Keys)
        	{
        		l.Add(m + "<=>" + SqlMacros.AsString(DbValues[m]));
        	}
        	return String.Join("<;>", l.ToArray());
        }
        /// <summary>
        /// These defaults matter: a history type of 0 makes DBCreate and the single-member DBUpdate
        /// skip history, while the full DBUpdate and DBDelete call HistoryRec regardless.
        /// </summary>
        virtual public int GetHistoryRefValue() { return 0 ; }
        public uint GetHistoryId() { return id_; }
        virtual public uint GetHistoryType() { return 0 ; }
        
        // DBDelete remove a record and its history
        virtual public bool DBDelete(IDbConnection conn, IDbTransaction tran,
        								 ref string err)
        {
        	// Returns false without touching the database when the record has no Id yet or no
        	// table. The row delete succeeds even when it removed 0 rows, since DeleteRows returns
        	// -1 only on an exception. The history entries are then removed in the same
        	// transaction, and that result becomes the method's result.
        	bool rc = false;
        	if (Id > 0  && DBTable()!=null)
        	{
	            string query ="delete from " + DBTable() + "  where id = " + Id ;
	            rc = DeleteRows(SqlMacros.QueryCommand(query, conn, tran), ref err) >= 0 ;
	            rc = rc ? HistoryRec.RemoveItem(this, conn, tran, ref err) : rc;
	        }
        	return rc;
        }

		// save without user interaction
		// will create is ID==0
		// any error message goes to a message box
		public bool DBUpdateMessage(IDbConnection conn, string[] member, object[] values)
		{
			IDbTransaction tran = DBUtils.BeginTransaction(conn);
			String err = "";
			// member and values are paired by index and must have equal length. Each pair is
			// written by the single-member DBUpdate inside one transaction, and the first failure
			// stops the loop, so the rollback also undoes the rows of earlier pairs.
			bool rc = member.Length == values.Length;
			if (rc)
			{
				for (int i=0; i<values.Length; i++)
				{
					rc = DBUpdate(conn, tran, member[i], values[i], ref err);
					if (!rc) break;
				}
			}
			if (rc)
			{
				tran.Commit();
			}
			else
			{
				tran.Rollback();
				MessageBox.Show(err);
			}
			return rc;
		}

		// save without user interaction
		// will create is ID==0
		// any error message goes to a message box
		public bool DBUpdateMessage(IDbConnection conn, String member, object value)
		{
			IDbTransaction tran = DBUtils.BeginTransaction(conn);
			String err = "";
			bool rc = DBUpdate(conn, tran, member, value, ref err);
			if (rc)
			{
				tran.Commit();
			}
			else
			{
				tran.Rollback();
				MessageBox.Show(err);
			}
			return rc;
		}

		// Save without user interaction
		// will create is ID==0
		// any error message goes to a message box
		public bool DBSaveMessage(IDbConnection conn)
		{
			IDbTransaction tran = DBUtils.BeginTransaction(conn);
			String err = "";
			bool rc = DBSave(conn, tran, ref err);
			if (rc)
			{
				tran.Commit();
			}
			else
			{
				tran.Rollback();
				MessageBox.Show(err);
			}
			return rc;
		}

		public bool DBDeleteMessage(IDbConnection conn)
		{
			IDbTransaction tran = DBUtils.BeginTransaction(conn);
			String err = "";
			bool rc = DBDelete(conn, tran, ref err);
			if (rc)
			{
				tran.Commit();
			}
			else
			{
				tran.Rollback();
				MessageBox.Show(err);
			}
			return rc;
		}
		/// <summary>
		/// Id 0 means the record was never inserted, so it is created; any other Id updates the
		/// existing row. DBCreate sets Id from the new row, so a second DBSave on the same object
		/// updates it.
		/// </summary>
		public bool DBSave(IDbConnection conn, IDbTransaction tran, ref string err)
		{
        	return Id == 0 ? DBCreate(conn, tran, ref err) :
        					DBUpdate(conn, tran, ref err);
        }

        /// <summary>
        /// While this is null and DBTable is not overridden, DBCreate, both DBUpdate overloads and
        /// DBDelete do nothing and return false.
        /// </summary>
        private String dbtable_=null;

        // the higher-level interface
        public String DBInsertQuery {
            get {
                // Built fresh from DbValues on every read, so it reflects the values at that
                // moment.
                String s = SqlMacros.InsertQuery(DBTable(), DbValues, "id");
                return s;
            }
        }

        /// <summary>
        /// When a subclass returns true, DBCreate and the full DBUpdate first store
        /// DORLAFEN.User.Current.Id under "userrec" in DbValues, so it is written with the other
        /// columns; the single-member DBUpdate does not do this.
        /// </summary>
        public virtual bool AddUserRec()
        {
        	return false;
        }
        
        //
        // DBCreate
        // DBTable by default returns dbtable_
        // 
        // Database insert the content of DBValues from a TypeDictionary (a base class)
        //
        virtual public bool DBCreate(IDbConnection conn, IDbTransaction tran,
        								 ref string err)
        {
        	bool rc = false;
        	// Only a record without an Id can be created; on a loaded record this returns false.
        	if (Id == 0 && DBTable()!=null)
            {
            	if (AddUserRec()) set("userrec", DORLAFEN.User.Current.Id);
                IDbCommand cmd = DB.InsertCommand(conn, tran,
                                     DBTable(), DbValues,
                                     "id",
                                     null, // extra fields, values
                                     null);  // overide name, value

                long lastid = 0;
                rc = DB.InsertRow(cmd, ref lastid, ref err);
                if (rc) {
                	// lastid is narrowed to uint. History is written only when GetHistoryType is
                	// non-zero, and its result replaces rc, so a failed history write reports the
                	// whole create as failed even though the row was inserted in tran.
                	id_ = (uint)lastid ;
                	if (GetHistoryType() != 0)
                	{
	                	rc = HistoryRec.UpdateItem(this, conn, tran, ref err);
	                }
                }
            }

            return rc;
        }
        
        //
        // DBUpdate, saves the internal Dictionary DbUpdate
        // Multiple updates to the same record, if you want.
        // Since it saves the whole data record to the database
        //
        // Connection to the database, DBTable defined in any derived class
        // is expected to provide the database table name as the only
        // thing missing to save data in this class, by comparison to what
        // is read from the database in the Read() member.
        virtual public bool DBUpdate(IDbConnection conn, IDbTransaction tran,
                                  ref string err)
        {
        	bool rc = false;
            // The whole DbValues dictionary is written, not just changed members, and the row is
            // selected by Id. ExecuteOnRow needs at least one affected row, so an Id with no
            // matching row fails. On success HistoryRec.UpdateItem runs whatever GetHistoryType
            // returns.
            if (Id > 0  && DBTable()!=null)
            {
            
            	if (AddUserRec()) set("userrec", DORLAFEN.User.Current.Id);
                IDbCommand cmd = DB.UpdateCommand(conn, tran,
                                     DBTable(),
                                     DbValues,
                                     "id",
                                     "id");

                cmd = DB.AddParam(cmd, "id", Id);

                rc = ExecuteOnRow(cmd, ref err);
                rc = rc ? HistoryRec.UpdateItem(this, conn, tran, ref err) : rc;
            }

            return rc;
        }

        //
        // Update one value in the Db Record
        //
        // Will also update the DBValues from this array
        //
        virtual public bool DBUpdate(IDbConnection conn, IDbTransaction tran,
                                  string member, object value, ref string err)
        {
        	bool rc = false;
            if (Id > 0  && DBTable()!=null)
            {
                // build a Dict with one member
                Dictionary<string, Object> single =
                							new Dictionary<string, object>();
                // Only this member goes into the UPDATE, so other pending changes in DbValues are
                // not written by this call.
                single[member]=value;

                String query = SqlMacros.UpdateQuery(DBTable(), single, Id, "id");

                rc = ExecuteOnRow(SqlMacros.QueryCommand(query,conn,tran), ref err);
                
                if (rc)
                {
                	// DbValues changes only after the database accepted the value, which keeps the
                	// in-memory record in step with the row. The history text is member<=>value,
                	// with the value formatted by SqlMacros.SqlValue.
                	DbValues[member] = value;
                	if (GetHistoryType() != 0)
                	{
	                	return HistoryRec.UpdateItem(conn, tran, ref err,
	                		GetHistoryId(), GetHistoryType(),
	                		member + "<=>" + SqlMacros.SqlValue(value), GetHistoryRefValue());
	                }
                }
            }
            return rc;
        }

        /// <summary>
        /// Subclasses override this or call SetDBTable; DBDelete concatenates the returned name
        /// into its SQL text.
        /// </summary>
        protected virtual String DBTable() { return dbtable_ ; }
        public void SetDBTable(String tbl) {dbtable_ = tbl;}

        // ID access
        public uint Id
        {
            // Changing Id changes which row later updates and deletes address, and setting it to 0
            // makes DBSave insert a new row.
            get { return id_; }
            set { id_ = value; }
        }

        protected uint id_ ;

		/// <summary>
		/// Holds the column values by name for this record and all its subclasses; DbValues returns
		/// this same instance, so changes through either are shared.
		/// </summary>
		protected Dictionary<String, object> values_ = new Dictionary<string, object>();

        /// <summary>
        /// A record built with a non-zero id is treated by DBSave as already stored.
        /// </summary>
        public IdObject(uint id)
        {
            id_ = id ;
        }

        public IdObject()
        {
        }

		static public bool LoadDict<T>(IDbCommand cmd,
                                      Dictionary<uint, T> results)
                        where T : IdObject<T>, new()
        {
            // A failed load leaves results as it was; duplicate Ids make Dictionary.Add throw
            // ArgumentException, which is not caught.
            List<T> r = new List<T>() ;
            bool rc = LoadList<T>(cmd, r);
            if (rc)
            {
                foreach (T t in r)
                {
                    results.Add(t.Id, t);
                }
            }
            return rc;
        }

        // single dictionary for all inheritance subtypes
        public Dictionary<string, object> DbValues
        {
        	get { return values_; }
        }

        public override bool Read(IDataReader r)
        {
            // Puts every column of the row into DbValues and the id column into Id, which is what
            // the loaders rely on when they call Read.
            return ReadAllMembers(r);
        }

        public virtual IMembers getIMember(String member)
        {
        	// The base record has no nested members, so a dotted name passed to get returns null
        	// unless a subclass returns an IMembers here.
        	return null;
        }
        public bool getBool(String member)
        {
        	object o = get(member);
        	// Only a value that converts to 1 is true: stored 1 or true give true, null, 0 or 2
        	// give false, and a negative number throws OverflowException.
        	if (o!=null && Convert.ToUInt32(o)==1) return true;
        	return false;
        }
        public uint getUInt(String member, uint def)
        {
        	object o = get(member);
        	if (o==null) return def;
        	return Convert.ToUInt32(o);
        }
        public uint getUInt(String member)
        {
        	return getUInt(member, 0);
        }
        public ulong getULong(String member, ulong def)
        {
        	object o = get(member);
        	if (o==null) return def;
        	return Convert.ToUInt64(o);
        }
        public ulong getULong(String member)
        {
        	return getULong(member, 0);
        }
        public int getInt(String member)
        {
        	return getInt(member, 0);
        }
        public int getInt(String member, int def)
        {
        	object o = get(member);
        	if (o==null) return def;
        	return Convert.ToInt32(o);
        }
        public float getFloat(String member)
        {
        	return getFloat(member, 0);
        }
        public float getFloat(String member, float def)
        {
        	object o = get(member);
        	if (o==null) return def;
        	// Going through double lets decimal, integer and numeric string values convert as
        	// well; for example a decimal 2.5 becomes 2.5f.
        	return (float)Convert.ToDouble(o);
        }
        public String getString(String member)
        {
        	object o = get(member);
        	// Returns "" for a missing or null member and formats any other value with
        	// Convert.ToString, so an int 12 becomes "12".
        	if (o!=null)
        	{
        		return Convert.ToString(o);
        	}
        	return "";
        }
        public DTime getDate(String member)
        {
        	// Only values stored as DTime qualify; column values read from a reader are wrapped as
        	// DTime, but a DateTime stored directly through set returns null here.
        	return get(member) as DTime;
        }
        public bool equals(String member, Object value)
        {
        	// Both null counts as equal; otherwise object.Equals on the boxed value decides, so
        	// the types must match as well: a stored int 5 against a long 5 gives false. A null
        	// stored value against a non-null argument gives false.
        	if (get(member) == null && value == null) return true;
        	else if(get(member) != null)
        	{
        		return get(member).Equals(value);
        	}
        	return false;
        }

        static String[] SplitMemberNames(String member)
        {
        	// Splits only at the first dot: "owner.address.city" gives "owner" and "address.city",
        	// so get can resolve nested members one level at a time. A name without a dot comes
        	// back as a one-element array.
        	String[] m = member.Split(new char[] { '.' },
													StringSplitOptions.RemoveEmptyEntries);

			if (m == null || m.Length<2) return m;

			return new String[] {m[0], member.Substring(m[0].Length+1)};
        }

        //
        // values "member" registered in this record read
        //
        virtual public object get(String member)
        {
			// A dotted name goes through getIMember on its first part, and the rest is passed to
			// that object's get; a plain name reads values_ directly.
			String[] m = SplitMemberNames(member);

			if (m == null || m.Length == 1) return Sql.get(member, values_);
			IMembers o = getIMember(m[0]);
			if (o != null) return o.get(m[1]);
			return null;
        }
        
        // set a member
        public void set(String member, object value)
        {
            // Adds or overwrites the entry in memory only; the database changes only when a
            // DBSave, DBCreate or DBUpdate call writes it.
            Sql.set(member, value, values_);
        }
        
        //
        // Read special values that
        // a. are valid in the SQL without conversion to this program
        // b. not standard in this DB, such as DateTime
        public bool ReadMembers(IDataReader r, Dictionary<String, String> members)
        {
            try
            {
                // members maps the name to store under to the reader column to read, so columns
                // can be renamed on the way in. The id column is read afterwards with ReadUInt, so
                // a missing or NULL id throws and returns false with the mapped values already
                // stored.
                foreach (String name in members.Keys)
                {
                    String dbname = members[name];
                    object val = r[dbname] == DBNull.Value ? null : r[dbname];
                    if (val != null && val.GetType() == typeof(DateTime))
                    {
                        val = new DTime((DateTime)val);
                    }
                    set(name, val);
                }
                ReadUInt(r, "id", ref id_);
                return true;
            }
            catch (Exception) { }

            return false;
        }

        // read all
        //
        public bool ReadAllMembers(IDataReader r)
        {
            return ReadAllMembers(r, null);
        }

        // read all or just the contenxt of the "members" array
        //
        public bool ReadAllMembers(IDataReader r, String[] members)
        {
            try
            {
                // A null or empty members array means every reader column. A name that is not a
                // reader column throws, which ends the loop and returns false with the earlier
                // names already stored, and a NULL id gives 0.
                List<String> list = new List<String>();
                if (members != null && members.Length > 0)
                {
                    list.AddRange(members);
                }
                else
                {
                    int cnt = r.FieldCount;
                    for (int i = 0; i < cnt; i++)
                    {
                        String name = r.GetName(i);
                        list.Add(name);
                    }
                }

                foreach (String name in list)
                {
                    object val = r[name] == DBNull.Value ? null : r[name];
                    if (val != null && val.GetType() == typeof(DateTime))
                    {
                        val = new DTime((DateTime)val);
                    }
                    set(name, val);

                    if (name == "id")
                    {
                        id_ = Convert.ToUInt32(val);
                    }
                }

                return true;
            }
            catch (Exception) { }

            return false;
        }

        //
        // returns the DBName -> dbname
        //
        public Dictionary<String, String> AllMembers(IDataReader r)
        {
            // Maps each column name to itself, the shape ReadMembers expects. A reader with two
            // columns of the same name makes Add throw ArgumentException.
            Dictionary<String, String> members = new Dictionary<string, string>();

            int cnt = r.FieldCount;
            for (int i = 0; i < cnt; i++)
            {
                String name = r.GetName(i);
                members.Add(name, name);
            }
            return members;
        }

    };

    //
    // Factory hook
    // export these from the assembly so that callers can
    // use this intercace to control creation of new objects
    //
    // the base class just creates an instance of the class
    // in the read member
    //
    public class Factory<T> where T : BaseObject<T>, new()
    {
    	/// <summary>
    	/// Returns null when Read fails, and LoadList treats that as a row to skip. Subclasses can
    	/// override this to construct a derived object or to reject rows.
    	/// </summary>
    	public virtual T Create(IDataReader r)
    	{
    		T t = new T();
    		if (!t.Read(r)) return null;
    		return t;
    	}
		/// <summary>
		/// Creates an empty object without reading any row.
		/// </summary>
		public virtual T Create()
		{
    		T t = new T();
    		return t;
		}
    };

    //
    // class T must always be passed to BaseObject<T>
    //
    // this abstract object is the parent of all objects in C# that deals with
    // databases. It defines how a class object can be read from and saved to
    // the database using the DBCommand architecture.
    //
    //  This class does not have a id or dbid definitin
    // it is the parent for class hierarchy below it
    //
    public abstract class BaseObject<T> where T : BaseObject<T>, new()
    {
        public abstract bool Read(IDataReader r);

        /// <summary>
        /// The loaders call this after the reader is closed, passing the command's connection and
        /// transaction. Returning false drops the object from LoadList results and makes LoadOne
        /// fail.
        /// </summary>
        public virtual bool InitMembers(IDbConnection conn, IDbTransaction tran)
        {
        	return true;
        }

		/// <summary>
		/// Shortcuts that fix the type argument to T, so a subclass can call LoadList(cmd, list)
		/// and reach Sql.LoadList&lt;T&gt;; a List_t converts to List&lt;T&gt; because it derives
		/// from it.
		/// </summary>
		static public bool LoadList(IDbCommand cmd,
                                      List_t results)
        {
            return LoadList<T>(cmd, results);
        }

		static public bool LoadOne(IDbCommand cmd, ref T result)
        {
        	return LoadOne<T>(cmd, ref result);
        }

		// some custimized native classes for passing around lists of user
		// database objects
        public class List_t : List<T>
        {
           public List_t() {}
        }

        public class Dict_t : Dictionary<uint, T>
        {
            public T Get(uint id)
            {
                // A missing id gives default(T), which is null since T is a class, instead of the
                // KeyNotFoundException the indexer would throw.
                return ContainsKey(id) ? this[id] : default(T) ;
            }
        }
    };

    public interface BaseIdObject
    {
    	/// <summary>
    	/// IdObject returns the same id_ here as its Id property.
    	/// </summary>
    	uint GetId(); 
    }

	/// <summary>
	/// IdObject's implementation returns id_ as the history id, 0 for type and reference value by
	/// default, and all DbValues entries encoded by GetHistoryValue as the value.
	/// </summary>
	public interface HistoryObject
	{
		string GetHistoryValue();
		uint GetHistoryId();
		uint GetHistoryType();
		int GetHistoryRefValue();
	}
	/// <summary>
	/// IdObject.get uses this interface to follow dotted names into nested objects returned by
	/// getIMember.
	/// </summary>
	public interface IMembers
	{
		object get(String member);
		void set(String member, object value);
	}
}
