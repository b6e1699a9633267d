/*
 * Fills a Record from the current row of an IDataReader, turning database nulls into null and
 * DateTime values into DTime. ReadFields walks either every column of the reader or a given list
 * of names, stopping at the first field ReadField cannot read.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace DORLAFEN
{
    public class DBRecord : Record
    {
        /// <summary>
        /// Reads one column without storing it, with the same conversion as ReadField, but
        /// exceptions from the reader propagate to the caller.
        /// </summary>
        public static object get(IDataReader r, string field)
        {
            Object val = r[field] == System.DBNull.Value ? null : r[field];
            if (val != null && val.GetType() == typeof(DateTime))
            {
                val = new DTime((DateTime)val);
            }
            return val;
        }

        /// <summary>
        /// Any exception from the reader or from set is swallowed and reported as false, so a
        /// failing field leaves the record's entry for that field unchanged.
        /// </summary>
        public virtual bool ReadField(IDataReader r, string field)
        {
            try
            {
                Object val = r[field] == System.DBNull.Value ? null : r[field];
                if (val != null && val.GetType() == typeof(DateTime))
                {
                    val = new DTime((DateTime)val);
                }
                set(field, val);
                return true;
            }
            catch (System.Exception)
            {
            }
            return false;
        }

        public bool ReadFields(IDataReader r)
        {
            bool b = true;
            // b stays true for a reader with no columns; otherwise it holds the last result, and
            // fields read before a failure stay stored.
            for (int n = r.FieldCount, i = 0; i < n; ++i)
            {
                string name = r.GetName(i);
                b = ReadField(r, name);
                if (!b)
                { 
                    break;
                }
            }
            return b;
        }

        public bool ReadFields(IDataReader r, string[] fields)
        {
            // A null list means every column of the reader.
            if (fields == null)
                return ReadFields(r);
            bool b = true;
            foreach (string fld in fields)
            {
                b = ReadField(r, fld);
                if (!b)
                { 
                    break;
                }
            }
            return b;
        }

        public class Item : DBItem<Item>
        {
        }
    }
}
