/*
 * Gives a record type T table persistence; its "id" field holds the row id. DBCreate inserts when
 * the id is 0 and DBUpdate writes otherwise, DBDelete removes the row, and LoadList, LoadDict,
 * LoadOne and LoadAll read rows. The table name, external fields and metadata are static, so each
 * closed DBItem<T> has its own. The save and delete methods and LoadAll throw if DBTable is unset.
 * Row writes use literal SQL from DB.Format, and upserts use DB's parameterized commands. Deletes
 * and full updates write a HistoryRecord entry; creates and partial updates do so only when
 * GetHistoryType is nonzero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using System.Data.SqlTypes;
using System.Windows.Forms;

using Utils;
namespace DORLAFEN
{
	/// <summary>
	/// T needs a parameterless constructor so Clone and the loaders can create items. The nested
	/// types give short names for lists of T, T keyed by uint Id, and factories of T.
	/// </summary>
	public class DBItem<T> : DBRecord, IHistoryObject, IIdItem where T : DBRecord , new()
	{
		public class List_t : List<T>  
		{
		}

		public class Dict_t : Dictionary<uint, T>
		{
		}

		public class Factory_t : DBItemFactory<T>
		{
		}

		public virtual void CloneFrom(T t)
		{
			Record.copy(t, this, null, true); // do deep copy
		}
		/// <summary>
		/// Creates a new T and copies this record's fields into it. The result is of the declared
		/// type T, not of this instance's runtime type.
		/// </summary>
		public virtual T Clone()
		{
			var t = new T();
			Record.copy(this, t, null, true); // do deep copy
			return t;
		}

		
		/// <summary>
		/// Writes every field as name&lt;=&gt;text, joined by &lt;;&gt;. With keys in that order,
		/// {id:3,name:"a"} gives "id&lt;=&gt;3&lt;;&gt;name&lt;=&gt;a". AsString leaves strings
		/// unquoted and turns null into "".
		/// </summary>
		public virtual string GetHistoryValue()
		{
			var vals = new List<string>();
			foreach (var k in this.Keys)
			{
				string v = k + "<=>" + DB.Format.AsString(this[k]);
				vals.Add(v);
			}

			string value = string.Join("<;>", vals.ToArray());
			return value;
		}
		/// <summary>
		/// The default is 0. Subclasses override it to attach a reference value to history entries.
		/// </summary>
		public virtual int GetHistoryRefValue()
		{
			return 0;
		}
		public uint GetHistoryId()
		{
			return this.Id;
		}
		/// <summary>
		/// With the default 0, DBCreate and the partial DBUpdate overloads write no history entry.
		/// </summary>
		public virtual uint GetHistoryType()
		{
			return 0;
		}

		/// <summary>
		/// Static, so it is shared by every instance of the same closed DBItem&lt;T&gt; and must be
		/// set before CheckTable passes.
		/// </summary>
		public static string DBTable 
        {
            get
            {
                return tbl_;
            }
            set
            {
                tbl_ = value;
            }
        }
            
        /// <summary>
        /// Column names that DBCreate and DBUpdate leave out of their SQL, together with id.
        /// </summary>
        public static string[] ExternalFields
        {
			get { return externalFields;  }
			set { externalFields = value;  }
        }
		public static Record MetaData
		{
			get 
			{
				// Created on first read and never reset afterwards.
				if (metadata_ == null)
				{
					metadata_ = new Record();
				}

				return metadata_;
			}
		}
		protected static Record metadata_ = null;
		protected static string tbl_ = null;
        protected static string[] externalFields = new string[] { };

		/// <summary>
		/// Deletes the row by id and then records the removal in history, both on the caller's
		/// tran. An unsaved item with Id 0 returns false without touching the database. A delete
		/// that matches no rows still counts as success.
		/// </summary>
		public bool DBDelete(IDbConnection conn, IDbTransaction tran, ref string err)
		{
			bool ret = false;
			CheckTable();
			if (this.Id != 0)
			{
				string sql = "delete from " + DBTable + "  where id = " + this.Id;
				ret = DB.DeleteRows(DB.QueryCommand(sql, conn, tran), ref err) >= 0;
				// History is written only after the delete succeeds. A history failure makes the
				// result false, so the caller can roll back both.
				ret = ret? HistoryRecord.RemoveItem(this, conn, tran, ref err): ret; // add to history
			}

			return ret;
		}
		/// <summary>
		/// Returns null on success and the error text otherwise.
		/// </summary>
		public string DBDeleteWithError(IDbConnection conn, IDbTransaction tran)
		{
			string err = "";
			var res = this.DBDelete(conn, tran, ref err);
			if (!res) return err;
			return null;
		}

		/// <summary>
		/// Owns its transaction and commits or rolls back by the result. It needs an open
		/// connection: BeginTransaction returns null otherwise, and tran is used here without a
		/// null check.
		/// </summary>
		public bool DBUpdateMessage(IDbConnection conn, Dictionary <string, object>  vals)
		{

            var tran = DB.BeginTransaction(conn);
            string err = "";
            var res = this.DBUpdate(conn, tran, vals, ref err);
            if (res)
            {
                tran.Commit();
            }
            else
            {
                tran.Rollback();
                MessageBox.Show(err);
            }
			return res;

		}
		public bool DBUpdateMessage(IDbConnection conn, string member, object value)
		{

			var tran = DB.BeginTransaction(conn);
			string err = "";
			var res = this.DBUpdate(conn, tran, member, value, ref err);
			if (res)
			{
				tran.Commit();
			}
			else
			{
				tran.Rollback();
				MessageBox.Show(err);
			}
			return res;

		}
        public static bool DBInsertUpdate(string table, Record rec, IDbConnection conn, IDbTransaction tran, ref string err, string[] updated = null)
        {
			bool ret = false;
			var cmd = DB.InsertUpdateCommand(conn, tran, table, rec,
						 rec.Keys.ToArray(),
						 updated != null? updated : rec.Keys.ToArray()
						 );
			ret = DB.ExecuteOnRow(cmd, ref err);
			return ret;
        }
		public bool DBInsertUpdate(IDbConnection conn, IDbTransaction tran, ref string err, string[] updated = null)
		{
			bool ret = false;
			CheckTable();
			var cmd = DB.InsertUpdateCommand(conn, tran, DBTable, this,
						 this.Keys.ToArray(),
						 updated != null? updated : this.Keys.ToArray()
						 );
			ret = DB.ExecuteOnRow(cmd, ref err);
			return ret;
		}

		/// <summary>
		/// Like the overload above but in its own transaction. It needs an open connection, and
		/// errors are returned only through err.
		/// </summary>
		public bool DBInsertUpdate(IDbConnection conn, ref string err, string[] updated = null)
		{
			bool ret = false;
			CheckTable();
			var tran = DB.BeginTransaction(conn);
			var cmd = DB.InsertUpdateCommand(conn, tran, DBTable, this,
						 this.Keys.ToArray(),
						 updated != null? updated : this.Keys.ToArray()
						 );
			ret = DB.ExecuteOnRow(cmd, ref err);
			if (ret)
			{
				tran.Commit();
			}
			else
			{
				tran.Rollback();
			}
			return ret;
		}
		/// <summary>
		/// Inserts only when Id is 0 and otherwise returns false. Every field except id and the
		/// external fields is written as a literal. InsertRow then reads LAST_INSERT_ID.
		/// </summary>
		public virtual bool DBCreate(IDbConnection conn, IDbTransaction tran, ref string err)
		{
			bool ret = false;
			CheckTable();
			if (this.Id == 0)
			{
				// sqlRestrict is the exclude list. Example: externalFields {"total","label"} gives
				// "id,total,label".
				var sqlRestrict = "id";
				if (externalFields.Length != 0)
					sqlRestrict += "," + string.Join(",", externalFields);

				string sql = DB.Format.InsertQuery(DBTable, this, sqlRestrict);
				long id = 0;
				ret = DB.InsertRow(DB.QueryCommand(sql, conn, tran), ref id, ref err);
				if (ret)
				{
					// The new id is stored before history is written, so the entry carries it.
					this.Id = (uint)id;
                    if (this.GetHistoryType() != 0)
                    {
                        ret = HistoryRecord.UpdateItem(this, conn, tran, ref err); // add to history
                    }
				}
			}

			return ret;
		}

		/// <summary>
		/// Writes every non-excluded field by Id; an item with Id 0 returns false. History is
		/// written only after the row update succeeds.
		/// </summary>
		public virtual bool DBUpdate(IDbConnection conn, IDbTransaction tran, ref string err)
		{
			bool ret = false;
			CheckTable();
			if (this.Id != 0)
			{
				var sqlRestrict = "id";
				if (externalFields.Length != 0)
					sqlRestrict += "," + string.Join(",", externalFields);

				string sql = DB.Format.UpdateQuery(DBTable, this, this.Id, sqlRestrict);
				ret = DB.ExecuteOnRow(DB.QueryCommand(sql, conn, tran), ref err);
				ret = ret? HistoryRecord.UpdateItem(this, conn, tran, ref err): ret; // add to history
			}

			return ret;
		}

		/// <summary>
		/// Writes only the given columns. They are copied into this object only after the statement
		/// succeeds, so a failed update leaves the object unchanged. The history text is
		/// name&lt;=&gt;SQL literal joined by "; ". Example: {qty:2,name:"a"} gives "qty&lt;=&gt;2;
		/// name&lt;=&gt;'a'".
		/// </summary>
		public virtual bool DBUpdate(IDbConnection conn, IDbTransaction tran, Dictionary <string, object>  vals, ref string err)
		{
			bool ret = false;
			CheckTable();
			if (this.Id != 0)
			{
				// vals is copied into a Record because UpdateQuery takes a Record.
				Record innervals = new Record();
				foreach(var k in vals.Keys)
					innervals[k] = vals[k];

				var sqlRestrict = "id";
				if (externalFields.Length != 0)
					sqlRestrict += "," + string.Join(",", externalFields);

				string sql = DB.Format.UpdateQuery(DBTable, innervals, this.Id, sqlRestrict);
				ret = DB.ExecuteOnRow(DB.QueryCommand(sql, conn, tran), ref err);
				if (ret)
				{
					foreach(var k in vals.Keys)
						this[k] = vals[k];

                    if (this.GetHistoryType() != 0)
                    {
                        var vals2 = new List<string>();
                        foreach (var k in vals.Keys)
                        {
                            var v = k + "<=>" + DB.Format.Value(vals[k]);
                            vals2.Add(v);
                        }

                        // The history result becomes the method's result.
                        return HistoryRecord.UpdateItem(conn, tran, ref err, this.GetHistoryId(), this.GetHistoryType(), string.Join("; ", vals2.ToArray()), this.GetHistoryRefValue()); // add to history
                    }
				}
			}

			return ret;
		}
        /// <summary>
        /// Same order as the dictionary overload: write the row, set the member, then write
        /// history.
        /// </summary>
        public virtual bool DBUpdate(IDbConnection conn, IDbTransaction tran, string member, object value, ref string err)
        {
			bool ret = false;
			CheckTable();
			if (this.Id != 0)
			{
				Record vals = new Record();
				vals[member] = value;
                
				var sqlRestrict = "id";
				if (externalFields.Length != 0)
					sqlRestrict += "," + string.Join(",", externalFields);

				string sql = DB.Format.UpdateQuery(DBTable, vals, this.Id, sqlRestrict);
				ret = DB.ExecuteOnRow(DB.QueryCommand(sql, conn, tran), ref err);
				if (ret)
				{
					this[member] = value;
                    if (this.GetHistoryType() != 0)
                    {
                        return HistoryRecord.UpdateItem(conn, tran, ref err, this.GetHistoryId(), this.GetHistoryType(), member + "<=>" + DB.Format.Value(value), this.GetHistoryRefValue()); // add to history
                    }
				}
			}

			return ret;
           
        }
		public virtual string DBUpdateWithError(IDbConnection conn, IDbTransaction tran, string member, object value)
		{
			string err = "";
			var res = this.DBUpdate(conn, tran, member, value, ref err);
			if (!res) return err;
			return null;
		}


		/// <summary>
		/// Owns its transaction, needs an open connection, and shows the error in a message box on
		/// failure.
		/// </summary>
		public virtual bool DBSaveMessage(IDbConnection conn)
		{
            var tran = DB.BeginTransaction(conn);
            string err = "";
            var res = this.DBSave(conn, tran, ref err);
            if (res)
            {
                tran.Commit();
            }
            else
            {
                tran.Rollback();
                MessageBox.Show(err);
            }
			return res;
		}

		public virtual bool DBDeleteMessage(IDbConnection conn)
		{
            var tran = DB.BeginTransaction(conn);
            string err = "";
            var res = this.DBDelete(conn, tran, ref err);
            if (res)
            {
                tran.Commit();
            }
            else
            {
                tran.Rollback();
                MessageBox.Show(err);
            }
			return res;
		}

		/// <summary>
		/// Id alone picks insert or update. An item whose id is set before its first save is
		/// updated, not inserted.
		/// </summary>
		public virtual bool DBSave(IDbConnection conn, IDbTransaction tran, ref string err)
        {
			return (this.Id == 0)? DBCreate(conn, tran, ref err) : DBUpdate(conn, tran, ref err);
        }
		public virtual string DBSaveWithError(IDbConnection conn, IDbTransaction tran)
		{
			string err = "";
			var ret = (this.Id == 0)? DBCreate(conn, tran, ref err) : DBUpdate(conn, tran, ref err);
			if (ret) return null;
			return err;
		}

		/// <summary>
		/// Backed by the "id" field, which the "where id =" clauses and GetHistoryId use.
		/// </summary>
		public uint Id 
		{
			get 
			{
				return this.getUInt("id");
			}
			set
			{
				this.set("id", value);
			}
		}
		
		private static bool ReadList(IDataReader reader, List_t results)
		{
			return ReadList(reader, results, null);
		}

        /// <summary>
        /// Without a factory, each row fills a new T through ReadFields and is kept only if that
        /// returns true. With a factory, the factory builds the item and null results are skipped.
        /// The reader is closed on both paths. An exception returns false but keeps the rows
        /// already added to results.
        /// </summary>
        private static bool ReadList(IDataReader reader, List_t results, DBItemFactory<T> factory)
        {
			T t = null;
			try
			{
            while(reader.Read())
			{
				t = null;
				if (factory == null) 
				{
					t = new T();
					if (t.ReadFields(reader))
					{
					   results.Add(t);
					}
				}
				else
				{
					t = factory.Create(reader);
					if (t != null) results.Add(t);
				}
			}
				
                reader.Close();
				return true;
			}
			catch (Exception)
			{
				reader.Close();
			}
            return false;
        }

		/// <summary>
		/// Guards everything that builds SQL from tbl_.
		/// </summary>
		protected static void CheckTable()
		{
			if (tbl_ == null)
			{
				throw new Exception("Table not initialized");
			}
		}
		
        public static bool LoadAll(sql.database db, List_t results, DBItemFactory<T> factory)
        {
			CheckTable();
            // Reads every row of the table through the given database's Open connection.
            var cmd = sql.database.Command(db.Open, null, "select * from " + tbl_, null, null, null);
            return LoadList(cmd, results, factory);
        }

        public static bool LoadList(sql.database db, string query, List_t results, DBItemFactory<T> factory)
        {
            var cmd = sql.database.Command(db.Open, null, query, null, null, null);
            return LoadList(cmd, results, factory);
        }
		public static bool LoadDict(IDbCommand  cmd, Dict_t results)
        {
			return LoadDict(cmd, results, false);
        }
		/// <summary>
		/// Keys each loaded item by its Id. With overwrite false, a duplicate Id makes
		/// Dictionary.Add throw ArgumentException, which is not caught here. With overwrite true,
		/// the last row for an Id wins.
		/// </summary>
		public static bool LoadDict(IDbCommand  cmd, Dict_t results, bool overwrite)
        {
			List_t lst = new List_t();
			bool ret = LoadList(cmd, lst);
			if (ret) 
            {
                foreach (var t in lst)
                {
                    IIdItem t_ = t as IIdItem;
                    if (overwrite)
                    {
                        results[t_.Id] = t_ as T;
                    }
                    else
                        results.Add(t_.Id, t_ as T);
                }
            }
			return ret;
        }
        /// <summary>
        /// Example: DBTable "items", id 5 gives "select * from items where id = 5". Returns the
        /// first row, or null when none matches or loading fails.
        /// </summary>
        public static T LoadOne(IDbConnection conn, uint id, string idField = "id")
        {
            var lst = new List_t();
            var cmd = DB.Select(string.Format("select * from {0} where {1} = {2}", DBItem<T>.DBTable, idField, id), conn);
            var loaded = LoadList(cmd, lst, null);
            if (loaded)
            {
                return lst.FirstOrDefault();
            }
            return default(T);
        }
		public static bool LoadList(IDbCommand  cmd, List_t results) // load rows in an arbitrary order.
        {
			return LoadList(cmd, results, null);
        }

        public static bool LoadList(IDbCommand  cmd, List_t results, DBItemFactory<T> factory) // load rows in an arbitrary order.
        {
			// Exceptions from executing the command are logged and turned into false; ReadList
			// handles errors that occur while reading.
			bool ret = true;
			try 
			{
            var reader = cmd.ExecuteReader();

			ret =  ReadList(reader, results, factory);
			}
			catch (Exception ex)
			{
				ret = false;
				Common.Logger.Log(ex.Message);
			}
			return ret;
        }
    }
	
	/// <summary>
	/// The base Create returns an empty T and reads nothing from the row. Subclasses override it to
	/// build items from the reader's current row, and ReadList skips rows for which it returns
	/// null.
	/// </summary>
	public class DBItemFactory<T> where  T: new()
	{
		public virtual T Create(IDataReader reader)
		{
			return new T();
		}
	}
}
