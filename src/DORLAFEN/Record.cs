/*
 * A string-keyed dictionary of field values with typed getters that return defaults for missing or
 * null entries. get resolves dotted names: a plain name is looked up in the dictionary, while
 * "a.b" asks getIRecord for the nested record "a" and reads "b" from it. The base getIRecord
 * returns null, so nested reads only work in subclasses that override it. Check-list fields are
 * strings of '0' and '1' characters addressed by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLAFEN
{
    public class Record : Dictionary<string, object>, global::Utils.IRecord
    {
        /// <summary>
        /// Takes alternating keys and values, e.g. Create("id", 5, "name", "x") gives two entries;
        /// with an odd count the missing last value throws, and a non-string key becomes null,
        /// which the dictionary rejects.
        /// </summary>
        public static Record Create(params object[] values)
        {
            Record r = new Record();
            for (int i = 0; i < values.Length; i += 2)
                r[values[i] as string] = values[i + 1];
            return r;
        }
        public  string[] keys()
        {
            return Keys.ToArray<string>();
        }

        /// <summary>
        /// Clears the target first. With skip true, the listed fields are left out; with skip
        /// false, only the listed fields are copied. The list is split on commas and spaces, so "a,
        /// b" also yields an empty entry that matches no key.
        /// </summary>
        public static void copy(Record from, Record to, string fields = null, bool skip = true)
        {
            to.Clear();
            string[] fa = fields == null ? null : fields.Split(new char[] { ',', ' ' });
            foreach (string k in from.Keys)
            {
                if (fa != null)
                {
                    if (fa.Contains(k) == skip)
                        continue;
                }
                to[k] = from[k];
            }
        }

        public virtual global::Utils.IRecord getIRecord(string member)
        {
            return null;
        }
        /// <summary>
        /// Splits at the first dot only: "a.b.c" gives ["a", "b.c"] and "x" gives ["x"], so deeper
        /// paths are resolved step by step by the nested record.
        /// </summary>
        public static string[] SplitMemberNames(string member)
        {
            string[] items= member.Split(new char[] { '.' },StringSplitOptions.RemoveEmptyEntries);
            if (items == null || items.Length <= 1 )
                return items;
            return new string[] { items[0], member.Substring(items[0].Length+1) };
        }

        public object get(string member)
        {
            string[] n = SplitMemberNames(member);
            if (n == null || n.Length == 1)
                return ContainsKey(member) ? this[member] : null; 
            // With the base getIRecord this is null, so the dotted name reads as null.
            global::Utils.IRecord r = getIRecord(n[0]);
            if (r != null)
                return r.get(n[1]);
            return null;
        }
        public void set(string member, object value)
        {
            this[member] = value;
        }
        
        /// <summary>
        /// Missing or null fields give def; any other value goes through Convert, so "12" becomes
        /// 12 and an unparsable string throws. The other numeric getters follow the same pattern.
        /// </summary>
        public uint getUInt(string member, uint def)
        {
            object o = get(member);
            if (o == null)
                return def;
            return Convert.ToUInt32(o);
        }
        public uint getUInt(string member)
        {
            return getUInt(member, 0);
        }
        public ulong getULong(string member, ulong def)
        {
            object o = get(member);
            if (o == null)
                return def;
            return Convert.ToUInt64(o);
        }
        public ulong getULong(string member)
        {
            return getULong(member, 0);
        }

        public int getInt(string member, int def)
        {
            object o = get(member);
            if (o == null)
                return def;
            return Convert.ToInt32(o);
        }
        public int getInt(string member)
        {
            return getInt(member, 0);
        }
        /// <summary>
        /// A missing field gives null; a non-null value that is not a byte array makes the cast
        /// throw.
        /// </summary>
        public byte[] getBlob( string member )
        {
            object o = get(member);
            byte[] b = (byte[])o;
            return b;
        }

        /// <summary>
        /// Out-of-range indexes read as false: for "101", indexes 0 and 2 are true, while 1 and 5
        /// are false.
        /// </summary>
        public bool getCheckListValue(string member, int index)
        {
            string s = getString(member);
            return s.Length > index && index >= 0 && s[index] == '1';
        }
        public void setCheckListValue(string member, int index, bool val)
        {
            string s = getString(member);
            set(member, addCheckListValue(s, index, val));
        }
        /// <summary>
        /// Pads with '0' up to the index, then replaces that single character: ("1", 3, true) pads
        /// to "1000" and returns "1001". A negative index returns null, which setCheckListValue
        /// then stores.
        /// </summary>
        public static string addCheckListValue(string value, int index, bool val)
        {
            if (index >= 0)
            {
                if (index >= value.Length)
                    value += new string('0', index - value.Length + 1);
                string s = "";
                if (index > 0)
                    s += value.Substring(0, index);
                s += val ? '1' : '0';
                if (index < value.Length - 1)
                    s += value.Substring(index + 1);
                return s;
            }
            return null;
        }
        public static bool asCheckListValue(object o, int index)
        {
            string s = asString(o);
            return s.Length > index && index >= 0 && s[index] == '1';
        }

        public string getString(string member)
        {
            object o = get(member);
            return asString(o);
        }
        /// <summary>
        /// Null becomes the empty string; other values are formatted with the invariant culture, so
        /// 1.5 reads "1.5" in any locale.
        /// </summary>
        public static string asString(object o)
        {
            return o == null ? "" : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns null for anything that is not a DTime, including a plain DateTime.
        /// </summary>
        public static DTime asDate(object val)
        {
            return val as DTime;
        }
        public DTime getDate(string member)
        {
            object o = get(member);
            return asDate(o);
        }
        /// <summary>
        /// The cast succeeds only when the stored value is a DateTime or null.
        /// </summary>
        public DateTime? getDateTime(string member)
        {
            return (DateTime?)get(member);
        }
        /// <summary>
        /// True only for values that convert to 1, so 1 and true count but 2 does not; a string
        /// must parse as a number.
        /// </summary>
        public static bool asBool(object o)
        {
            return o != null && Convert.ToUInt32(o) == 1;
        }
        public bool getBool(string member)
        {
            object o = get(member);
            return asBool(o);
        }

        /// <summary>
        /// Converts through double, then narrows to float.
        /// </summary>
        public float getFloat(string member, float def)
        {
            object o = get(member);
            if (o == null)
                return def;
            return (float)Convert.ToDouble(o);
        }
        public float getFloat(string member)
        {
            return getFloat(member, 0.0f);
        }

        public double getDouble(string member, double def)
        {
            object o = get(member);
            if (o == null)
                return def;
            return Convert.ToDouble(o); 
        }
        public double getDouble(string member)
        {
            return getDouble(member, 0.0);
        }
        /// <summary>
        /// Two nulls are equal; otherwise the stored value's Equals decides, so a boxed int 1 does
        /// not equal a long 1L.
        /// </summary>
        public bool equals(string member,object value )
        {
            if (get(member) == null && value == null)
                return true;
            if (get(member) != null)
            {
                return get(member).Equals(value);
            }
            return false;
        }

    }
}
