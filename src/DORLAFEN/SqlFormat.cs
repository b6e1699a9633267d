/*
 * Turns values and records into SQL text with the values written as literals. Value renders
 * strings quoted and escaped, byte arrays as quoted base64, timestamps quoted, other values as
 * invariant-culture text, and null as null. Most query builders join column names with such
 * literals into UPDATE, INSERT, multi-row INSERT and ON DUPLICATE KEY UPDATE statements. AsString
 * gives unquoted text for history entries. Field lists arrive as one string split on ';', ',' and
 * space.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLAFEN
{
    public class SqlFormat
    {
        /// <summary>
        /// Unquoted text; null becomes "". Exact type checks mean subclasses of DTime or DateTime
        /// fall to the default branch.
        /// </summary>
        public string AsString(object value)
        {
            var ret = "";
            if (value != null)
            {
                if (value.GetType() == typeof (string))
                {
                    ret = string.Format("{0}", value);
                }
                else if (value.GetType() == typeof (DTime))
                {
                    // Both DTime and DateTime go through DTime.Toyyyy_MM_ddHHmmSS with "-", so the
                    // two types produce matching text.
                    ret = string.Format("{0}", DTime.Toyyyy_MM_ddHHmmSS((DTime) value, "-"));
                }
                else if (value.GetType() == typeof (DateTime))
                {
                    ret = string.Format("{0}", DTime.Toyyyy_MM_ddHHmmSS(new DTime((DateTime) value), "-"));
                }
                else
                {
                    ret = string.Format("{0}", value);
                }
            }
            return ret;
        }

        public string Value(object value)
        {
            return Value(value, null);
        }

        public string Value(object value, Dictionary<string, string> changes)
        {
            var ret = "";
            if (value == null)
            {
                ret = "null";
            }
            else
            {
                if (value.GetType() == typeof (byte[]))
                {
                    // The column receives the base64 text inside quotes, not raw bytes.
                    var v = Convert.ToBase64String((byte[]) value);
                    ret = "'" + v + "'";
                }
                else if (value.GetType() == typeof (string))
                {
                    var v = string.Format("{0}", value);

                    // Backslashes are doubled before quotes are escaped. Escaping quotes first
                    // would double the backslash added for a quote. Example: a'b\c gives
                    // 'a\'b\\c'.
                    v = v.Replace("\\", "\\\\");
                    v = v.Replace("'", "\\'");
                    // changes are applied after escaping, so the replacements see and can alter
                    // the escaped text.
                    if (changes != null)
                    {
                        foreach (var c in changes.Keys)
                        {
                            v = v.Replace(c, changes[c]);
                        }
                    }
                    ret = "'" + v + "'";
                }
                else if (value.GetType() == typeof (DTime))
                {
                    ret = string.Format("'{0}'", DTime.Toyyyy_MM_ddHHmmSS((DTime) value, "-"));
                }
                else if (value.GetType() == typeof (DateTime))
                {
                    ret = string.Format("'{0}'", DTime.Toyyyy_MM_ddHHmmSS(new DTime((DateTime) value), "-"));
                }
                else
                {
                    // Invariant culture keeps 1.5 as "1.5" whatever the machine's locale; numbers
                    // and bools are left unquoted.
                    ret = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", value);
                }
            }
            return ret;
        }


        /// <summary>
        /// Chooses the form from the column's declared type in format when name is listed there.
        /// </summary>
        public string Value(object value, string name, TableFormat format)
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
                        case TableFormat.Type.Integer:
                        case TableFormat.Type.Double:
                            // Integer and Double columns are written unquoted even when the value
                            // is a string: "12" becomes 12.
                            ret = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", value);
                            break;
                        case TableFormat.Type.String:
                        case TableFormat.Type.Text:
                            // The value is turned into text first, so the number 5 in a String
                            // column becomes '5'.
                            ret = Value(string.Format("{0}", value));
                            break;
                        default:
                            // DateTime, Boolean and Unknown fields are written by the value's own type.
                            ret = Value(value);
                            break;
                    }
                }
                else
                {
                    // For unlisted names only strings are quoted. DTime, DateTime and byte arrays
                    // become plain invariant text here, unlike in Value(object).
                    if (value.GetType() == typeof (string))
                    {
                        ret = Value(value);
                    }
                    else
                    {
                        ret = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", value);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Keeps only keys named in include. Example: values {id:1,a:2,b:"x"}, include "a,b", id 5
        /// gives "update t set a=2,b='x' where id = 5". Returns "" when no key matches.
        /// </summary>
        public string UpdateFieldsQuery(string table, Record values, uint id, string include)
        {
            var ret = "";
            var incld = new List<string>(include.Split(new char[] {';', ',', ' '}));
            var updlist = new List<string>();
            foreach (var k in values.Keys)
            {
                if (!incld.Contains(k))
                {
                    continue;
                }
                updlist.Add(k + "=" + Value(values[k]));
            }
            if (updlist.Count > 0)
            {
                ret += @"update " + table + @" set ";
                ret += string.Join(",", updlist.ToArray());
                ret += @" where id = " + id;
            }
			return ret;
        }
        /// <summary>
        /// The inverse of UpdateFieldsQuery: keys in exclude are skipped, and "" is returned when
        /// nothing remains.
        /// </summary>
        public string UpdateQuery(string table, Record values, uint id, string exclude)
        {
            var ret = "";
            var excld = new List<string>(exclude.Split(new char[] { ';', ',', ' ' }));
			var updlist = new List<string>();
            foreach (var k in values.Keys)
            {
                if (excld.Contains(k))
                {
                    continue;
                }
				updlist.Add(k + "=" + Value(values[k]));
            }
			if (updlist.Count > 0)
			{
				ret += @"update " + table + @" set ";
				ret += string.Join(",", updlist.ToArray());
				ret += @" where id = " + id;
			}
            return ret;
        }

		/// <summary>
		/// Builds one INSERT with a tuple per record. Column names come only from the first record,
		/// while vals is still empty, so all records must share keys in the same order. Example:
		/// {a:1,b:"x"},{a:2,b:"y"} gives "INSERT INTO t (`a`,`b`) VALUES(1,'x'),(2,'y')".
		/// </summary>
		public static string InsertBulkQuery(string table, List<Record> list, string exclude)
		{
			var cols = new List<string>();
			var excld = new List<string>(exclude.Split(new char[] { ';', ',', ' ' }));

			var vals = new List<string>();
			foreach (var values in list)
			{
				var curvals = new List<string>();
				foreach (var k in values.Keys)
				{
					if (excld.Contains(k))
					{
						continue;
					}
					if (!vals.Any())
						cols.Add("`" + k + "`");
					curvals.Add(DB.Format.Value(values[k]));
				}
				vals.Add("(" + string.Join(",", curvals.ToArray()) + ")");
			}
			var ret = (string.Format(@"INSERT INTO {0} ({1}) VALUES", table, string.Join(",", cols.ToArray()))
				+ string.Join(",", vals));
			return ret;
		}
		/// <summary>
		/// Appends `col`=VALUES(`col`) for each name in updated, with empty entries removed.
		/// Example: "qty;name" gives " ON DUPLICATE KEY UPDATE
		/// `qty`=VALUES(`qty`),`name`=VALUES(`name`)".
		/// </summary>
		public static string InsertUpdateBulkQuery(string table, List<Record> list, string inserted, string updated, string exclude)
		{
			var ret = InsertBulkQuery(table, list, exclude);
			
			ret += " ON DUPLICATE KEY UPDATE ";

			var upds = updated.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => string.Format("`{0}`=VALUES(`{0}`)", s)).ToList();
			ret += string.Join(",", upds);
			return ret;
		}
		public static string[] InsertBulkQueries<T>(string table, List<T> list, string exclude, int step = 100)
		where T : Record
		{
			var ret = new List<string>();
			// Works on a copy, so the caller's list is not modified. step must be positive for the
			// loop to advance.
			var values = list.ToList();
			while (values.Any())
			{
				var batch = values.Take(step).ToList<Record>();
				ret.Add(InsertBulkQuery(table, batch, exclude));
				// Removing the batch from the copy advances the loop. Example: 250 records with
				// step 100 give batches of 100, 100 and 50.
				values.RemoveAll(batch.Contains);
			}
			return ret.ToArray();
		}

		public string InsertQuery(string table, Record vals, string exclude)
		{
			// The trailing SELECT LAST_INSERT_ID() lets InsertRow read the new id as a scalar.
			var ret = InsertWithIDQuery(table, vals, exclude) + "; SELECT LAST_INSERT_ID(); ";
			return ret;
		}
		/// <summary>
		/// Example: vals {id:0,name:"a"}, exclude "id" gives "INSERT INTO t (`name`) VALUES('a')".
		/// </summary>
		public string InsertWithIDQuery (string table, Record vals, string exclude) 
		{
		    var cols = new List<string>();
		    var values = new List<string>();
			
			var excld = new List<string>(exclude.Split(new char[] { ';', ',', ' ' }));
		    foreach (var k in vals.Keys) 
		    {
				if (excld.Contains(k))
				{
				    continue;
				}

		    	cols.Add("`" + k + "`");
				values.Add(DB.Format.Value(vals[k]));
			}

		    var ret = string.Format(@"INSERT INTO {0} ({1}) VALUES({2})", table, string.Join(",", cols.ToArray()), string.Join(",", values.ToArray()));
			return ret;
		}

        /// <summary>
        /// Values are used verbatim as strings, so callers must pass ready-made literals. A
        /// non-string value becomes null and joins as empty text, and column names are not
        /// backtick-quoted.
        /// </summary>
        public string InsertPlain(string table, Record vals)
        {
			var cols = new List<string>();
	    	var values = new List<string>();

	    	foreach (var k in vals.Keys) 
	    	{
	        	cols.Add(k);
	        	values.Add(vals[k] as string);
	    	}

	    	var ret = string.Format(@"INSERT INTO {0} ({1}) VALUES({2})", table, string.Join(",", cols.ToArray()), string.Join(",", values.ToArray()));
            return ret;
        }
    }
}
