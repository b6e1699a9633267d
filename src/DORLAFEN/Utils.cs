/*
 * Collects static helpers used across the program: symmetric encryption with caller-supplied key
 * and IV strings, a compact binary format that packs typed values and name/value records into byte
 * arrays and reads them back, hashing (locally or through a database query), GZip, Base64, left
 * padding, and number and color parsing. In the binary format each value is a type byte (a DbType
 * code, 0 for null), then a byte giving the size of the length field, then the length, then the
 * payload. Lists are these entries laid end to end, and records alternate field name and value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO;
using System.Drawing;
using System.IO.Compression;
using System.Globalization;

namespace DORLAFEN
{
    public class Utils
    {
        /// <summary>
        /// Writes the plaintext through an encrypting CryptoStream into memory. The ASCII bytes of
        /// key16 and key32 are used directly as IV and key, so their character counts must be sizes
        /// the algorithm accepts, e.g. 16 characters give a 16-byte IV and 32 give a 256-bit key;
        /// otherwise CreateEncryptor throws. Decrypt must be given the same two strings.
        /// </summary>
        public static byte[] Encrypt(byte[] clearTextBytes, string key16, string key32)
        {
            SymmetricAlgorithm algorithm = SymmetricAlgorithm.Create();

            MemoryStream ms = new MemoryStream();
            byte[] rgbIV = System.Text.Encoding.ASCII.GetBytes(key16);
            byte[] key = System.Text.Encoding.ASCII.GetBytes(key32);
            CryptoStream cs = new CryptoStream(ms, algorithm.CreateEncryptor(key, rgbIV), CryptoStreamMode.Write);
            cs.Write(clearTextBytes, 0, clearTextBytes.Length);
            // Closing the CryptoStream writes the final padded block; reading ms before this would
            // lose the tail of the ciphertext.
            cs.Close();
            return ms.ToArray();
        }

        /// <summary>
        /// Mirror of Encrypt: the ciphertext is written through a decrypting stream in write mode,
        /// so the plaintext collects in ms. A wrong key or IV, or altered input, can make padding
        /// removal throw when the stream is closed.
        /// </summary>
        public static byte[] Decrypt(byte[] encryptedTextBytes, string key16, string key32)
        {
            MemoryStream ms = new MemoryStream();
            SymmetricAlgorithm algorithm = SymmetricAlgorithm.Create();

            byte[] rgbIV = System.Text.Encoding.ASCII.GetBytes(key16);
            byte[] key = System.Text.Encoding.ASCII.GetBytes(key32);
            CryptoStream cs = new CryptoStream(ms, algorithm.CreateDecryptor(key, rgbIV), CryptoStreamMode.Write);
            cs.Write(encryptedTextBytes, 0, encryptedTextBytes.Length);
            cs.Close();
            return ms.ToArray();
        }

        #region Pack/Unpack TypedObject
        /// <summary>
        /// Reads entries one after another until UnpackTypeObject sets start to -1 or start reaches
        /// the end of the array. Null input gives null and an empty array gives an empty result; a
        /// null entry becomes a null element.
        /// </summary>
        public static object[] UnpackTypeObjectList(byte[] bb)
        {
            int start = 0;
            if (bb == null) return null;

            List<object> objects = new List<object>();

            if (bb.Length != 0)
            {
                while (start >= 0 && start < bb.Length)
                {
                    objects.Add(UnpackTypeObject(bb, ref start));
                }
            }
            return objects.ToArray();
        }

        /// <summary>
        /// Starts at offset 0 and decodes only the first entry.
        /// </summary>
        public static object UnpackTypeObject(byte[] bb) // Must ba objectarray (DbType+bb+length+bb)
        {
            int start = 0;
            return UnpackTypeObject(bb, ref start);
        }

        /// <summary>
        /// Decodes one entry beginning at bb[start] and advances start past it, setting start to -1
        /// once the payload ends at the end of the array so list loops stop. Example: the string
        /// "ab" is stored as 12 bytes (type byte, 8, eight length bytes holding 2, then 'a' and
        /// 'b'), and start moves from 0 to 12, then to -1.
        /// </summary>
        public static object UnpackTypeObject(byte[] bb, ref int start)
        {
            object res = null;
            if (bb != null && bb.Length > start)
            {
                // The stream covers only the bytes from start onward, so its reads and the start
                // counter advance in step.
                MemoryStream MS = new MemoryStream(bb, start, bb.Length - start);
                byte tp = (byte)MS.ReadByte();
                start += 1;
                // Type 0 marks a null written as a single byte; start has already moved past it.
                if (tp == 0) return null;

                byte lenLen = (byte)MS.ReadByte();
                start += 1;
                byte[] lbb = null;
                byte[] dbb = null;
                if (lenLen > 0)
                {
                    lbb = new byte[lenLen];
                    int len = MS.Read(lbb, 0, lbb.Length);
                    start += lbb.Length;
                    if (len != lbb.Length) throw new Exception("Wrong bytes are readed");

                    // The length is taken from the first four bytes of the length field, while
                    // start skips all lenLen bytes of it.
                    int need = BitConverter.ToInt32(lbb, 0);
                    dbb = new byte[need];
                    len = MS.Read(dbb, 0, need);
                    start += need;
                    // A short read means the array ends inside this entry; the exception reaches
                    // UnpackRecord, which turns it into false.
                    if (len != dbb.Length) throw new Exception("Wrong bytes are readed");

                    if (start >= bb.Length) start = -1;

                    MS.Close();

                }

                // DateTime entries come back wrapped in DTime, and Object returns the payload
                // bytes themselves; an unrecognized type code leaves res null.
                switch ((DbType)tp)
                {
                    case DbType.Single:
                        res = BitConverter.ToSingle(dbb, 0);
                        break;
                    case DbType.Double:
                        res = BitConverter.ToDouble(dbb, 0);
                        break;
                    case DbType.String:
                        if (dbb == null || dbb.Length == 0)
                        {
                            res = "";
                            break;
                        }
                        res = Encoding.UTF8.GetString(dbb);
                        break;
                    case DbType.DateTime:
                        res = new DTime( new DateTime(BitConverter.ToInt64(dbb, 0)));
                        break;
                    case DbType.Int32:
                        res = BitConverter.ToInt32(dbb, 0);
                        break;
                    case DbType.UInt32:
                        res = BitConverter.ToUInt32(dbb, 0);
                        break;
                    case DbType.Int64:
                        res = BitConverter.ToInt64(dbb, 0);
                        break;
                    case DbType.UInt64:
                        res = BitConverter.ToUInt64(dbb, 0);
                        break;
                    case DbType.Boolean:
                        res = BitConverter.ToBoolean(dbb, 0);
                        break;
                    case DbType.Object:
                        res = dbb;
                        break;
                }
            }
            else start = -1;
            return res;
        }

        /// <summary>
        /// Returns the filled record, or default(T) when unpacking fails.
        /// </summary>
        public static T UnpackRecord<T>(byte[] bb) where T : Record, new()
        {
            T record;

            return !UnpackRecord<T>(out record, bb) ? default(T) : record;
        }

        /// <summary>
        /// Expects alternating name and value entries as written by PackRecord and stores each pair
        /// into rec, overwriting existing keys. Any exception returns false, possibly after some
        /// pairs were already stored: null bb (objs is then null), an odd entry count that indexes
        /// past the end, a null name, or a truncated entry.
        /// </summary>
        public static bool UnpackRecord(Dictionary<string, object> rec, byte[] bb)
        {
            try
            {
                object[] objs = UnpackTypeObjectList(bb);
                for (int i = 0; i < objs.Length; i += 2)
                {
                    rec[objs[i].ToString()] = objs[i + 1];
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Same pairing as the dictionary overload, but into a new T; t is assigned even when false
        /// is returned and holds whatever pairs were set before the failure.
        /// </summary>
        public static bool UnpackRecord<T>(out T t, byte[] bb) where T : Record, new()
        {
            t = new T();

            try
            {
                object[] objs = UnpackTypeObjectList(bb);
                for (int i = 0; i < objs.Length; i += 2)
                {
                    t[objs[i].ToString()] = objs[i + 1];
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Packs the chosen fields as name, value, name, value so UnpackRecord can rebuild them.
        /// fields is split on commas without trimming, so "a, b" looks up the key " b"; a key
        /// missing from rec throws KeyNotFoundException, and null fields packs every key of rec.
        /// </summary>
        public static byte[] PackRecord(Dictionary<string, object> rec, string fields=null)
        {
            string[] F = (fields == null) ? rec.Keys.ToArray() : fields.Split(',');
            List<object> objs = new List<object>();
            foreach (string key in F)
            {
                objs.Add(key);
                objs.Add(rec[key]);
            }

            return PackTypeObjectList(objs.ToArray());
        }

        /// <summary>
        /// Concatenates the entries with no count or separator; readers find the boundaries from
        /// each entry's own length field.
        /// </summary>
        public static byte[] PackTypeObjectList(object[] list)
        {
            List<byte> bblist = new List<byte>();
            foreach (object o in list)
            {
                bblist.AddRange(PackTypedObject(o));
            }

            return bblist.ToArray();
        }

        /// <summary>
        /// Types are matched exactly with GetType(), so any type not listed here (short, decimal,
        /// enums, subclasses) throws. For example the int 5 becomes 14 bytes: the Int32 code, 8,
        /// the length 4 as eight bytes, then the four value bytes. BitConverter uses the machine's
        /// byte order, so packer and reader must share it.
        /// </summary>
        public static byte[] PackTypedObject(object o) // Result is objectarray (DbType+bb+length+bb)
        {
            byte[] res = null;
            byte tp = 0;
            if (o != null)
            {
                if (o.GetType() == typeof(int)) 
                { res = BitConverter.GetBytes(Convert.ToInt32(o)); tp = (byte)DbType.Int32; }
                else if (o.GetType() == typeof(uint)) 
                { res = BitConverter.GetBytes(Convert.ToUInt32(o)); tp = (byte)DbType.UInt32; }
                else if (o.GetType() == typeof(long)) 
                { res = BitConverter.GetBytes(Convert.ToInt64(o)); tp = (byte)DbType.Int64; }
                else if (o.GetType() == typeof(ulong)) 
                { res = BitConverter.GetBytes(Convert.ToUInt64(o)); tp = (byte)DbType.UInt64; }
                else if (o.GetType() == typeof(byte[]))
                { res = (byte[])o; tp = (byte)DbType.Object; }

                else if (o.GetType() == typeof(string)) { res = Encoding.UTF8.GetBytes(o as string); tp = (byte)DbType.String; }
                else if (o.GetType() == typeof(DateTime))
                { res = BitConverter.GetBytes(((DateTime)o).Ticks); tp = (byte)DbType.DateTime; }
                else if (o.GetType() == typeof(DTime))
                { res = BitConverter.GetBytes((o as DTime).Value.Ticks); tp = (byte)DbType.DateTime; }
                else if (o.GetType() == typeof(float)) 
                { res = BitConverter.GetBytes((float)o); tp = (byte)DbType.Single; }
                else if (o.GetType() == typeof(double)) 
                { res = BitConverter.GetBytes((double)o); tp = (byte)DbType.Double; }
                else if (o.GetType() == typeof(bool)) 
                { res = BitConverter.GetBytes((bool)o); tp = (byte)DbType.Boolean; }
                else
                {
                    throw new Exception("Unknown type of data");
                }
            }

            // Null stays a single zero byte, which UnpackTypeObject reads as type 0. Empty strings
            // and byte arrays still get a full header with length 0.
            byte[] bb = new byte[1];
            if (res != null)
            {
                byte[] ln = BitConverter.GetBytes((long)res.Length);
                bb = new byte[2+ ln.Length + res.Length];
                bb[0] = tp;
                bb[1] = (byte)ln.Length;
                ln.CopyTo(bb, 2);
                res.CopyTo(bb, 2+ln.Length);

            }
            return bb;
        }
        #endregion


        //////////////////////////////////////////////////////
        public static string CharSpaceLeft(string text, int needLength, char c) 
        {
            if (text == null) text = "";
            // Pads on the left only; text already at or over needLength is returned unchanged,
            // never cut. Example: "7", 3 and '0' give "007"; null counts as empty.
            if (text.Length < needLength)
                text = new string(c, needLength - text.Length) + text;

            return text;
        }

        public static string NumberZeroLeft(int num, int needLength)
        {
            return CharSpaceLeft(num.ToString(), needLength, '0');
        }

        /// <summary>
        /// Surrounds the input with a fixed string on both sides before hashing, so the same input
        /// always yields the same code; the hash is computed by the database through DBSha256.
        /// </summary>
        public static string SSNCode(string ssn, IDbConnection conn)
        {
            return DBSha256(string.Format("{0}SALT_PLACEHOLDER{0}", ssn), conn);
        }

        /// <summary>
        /// Null or empty input gives null rather than the hash of an empty string.
        /// </summary>
        public static byte[] ToMD5(string s)
        {
            return (s != null && s.Length > 0) ? MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(s)) : null;
        }

        public static string ToBase64(string s)
        {
            // Null or empty input gives "" instead of throwing; FromBase64 does the same.
            return (s != null && s.Length > 0) ? Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) : "";
        }

        public static string FromBase64(string s)
        {
            return (s != null && s.Length > 0) ? Encoding.UTF8.GetString(Convert.FromBase64String(s)) : "";
        }

        /// <summary>
        /// Lets the database compute SHA-256 with its sha2(...,256) function, passing v as a
        /// parameter. A null or non-string result, such as DBNull or bytes, comes back as null.
        /// </summary>
        public static string DBSha256(string v, IDbConnection conn)
        {
            object ret = DB.Command("select sha2(@v,256)", conn, null, "v", v).ExecuteScalar();
            if (ret != null)
                return ret as string;

            return null;
        }

        /// <summary>
        /// Hashes the UTF-16 bytes of v and returns the 32 digest bytes read back as UTF-16, i.e.
        /// 16 characters rather than hex or Base64, so results differ from PasswordEncode for the
        /// same text.
        /// </summary>
        public static string Sha256Encode(string v)
        {
            //encode password by sha256
            SHA256 sha256 = new SHA256Managed();
            byte[] hash = sha256.ComputeHash(Encoding.Unicode.GetBytes(v));
            return Encoding.Unicode.GetString(hash);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and Base64-encodes the 32-byte digest, giving a 44-character
        /// string.
        /// </summary>
        public static string PasswordEncode(string psw)
        {
            SHA256 sha256 = new SHA256Managed();
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(psw));
            return Convert.ToBase64String(hash);
        }

        public static byte[] GZipDecompress(byte[] input)
        {
            using (MemoryStream source = new MemoryStream(input))
            {
                using (GZipStream sr = new GZipStream(source, CompressionMode.Decompress))
                {
                    List<byte> bb = new List<byte>();
                    // Reads one byte at a time until ReadByte returns -1; the list grows as
                    // needed, so the output size need not be known in advance.
                    int b = sr.ReadByte(); //read all the bytes one by one

                    while (b != -1) //End of stream
                    {
                        bb.Add((byte)b);
                        b = sr.ReadByte();
                    }

                    return bb.ToArray();
                }
            }
        }

        public static byte[] GZipCompress(byte[] input)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                using (GZipStream gZip = new GZipStream(memStream, CompressionMode.Compress)) 
                {
                    gZip.Write(input, 0, input.Length); 
                }

                // Disposing the GZipStream above writes the remaining compressed data and the gzip
                // trailer first; ToArray still works on a MemoryStream after it has been closed.
                return memStream.ToArray();
            }
        }

        /// <summary>
        /// Created with culture-independent defaults, whose decimal separator is '.', and shared by
        /// the conversions below so results do not depend on the user's culture.
        /// </summary>
        public static NumberFormatInfo nfi = new NumberFormatInfo();

        /// <summary>
        /// Working area (screen minus taskbars) of the monitor that contains point (100,100).
        /// </summary>
        public static Rectangle Screen
        {
            get { return System.Windows.Forms.Screen.GetWorkingArea(new Point(100, 100)); }
        }

        /// <summary>
        /// convert both format string to double 
        /// </summary>
        public static double ToDouble(string s)
        {
            // Null or empty gives 0. Both '.' and ',' become the decimal separator, so "1,5" and
            // "1.5" both give 1.5; input must therefore carry no grouping separators, since
            // "1,234.5" becomes "1.234.5" and throws FormatException.
            if (s == null || s.Length == 0) return 0;
            s = s.Replace(".", nfi.NumberDecimalSeparator);
            s = s.Replace(",", nfi.NumberDecimalSeparator);

            double d = Convert.ToDouble(s, nfi);
            return d;
        }

        public static float ToSingle(string s)
        {
            s = s.Replace(".", nfi.NumberDecimalSeparator);
            s = s.Replace(",", nfi.NumberDecimalSeparator);

            float d = Convert.ToSingle(s, nfi);
            return d;
        }

        public static string FromDouble(double v) 
        {
            string s = Convert.ToString(v, nfi);
            return s;
        }

        public static Color ColorFromString(string color)
        {
            // Strings starting with '#' are parsed as HTML colors such as "#FF0000"; anything else
            // is looked up as a color name like "Red".
            if (color.StartsWith("#"))
            {
                return ColorTranslator.FromHtml(color);
            }
            return Color.FromName(color);
        }
    }
}
