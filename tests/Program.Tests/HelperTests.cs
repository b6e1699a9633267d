/*
 * Tests the helpers of the DORLAFEN utilities, aliased as DUtils, and of CommonUtils. They cover
 * record packing, encryption and gzip round trips, fixed hash and Base64 outputs, parsing numbers
 * written with either decimal separator, and colour names. They also cover the lookup of
 * ExpiredValueStorage by a composed name. Every check is in-memory except DatabaseHashes, which
 * opens a database connection to compute its hashes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using Common;
using Xunit;
using DUtils = DORLAFEN.Utils;

namespace Program.Tests
{
    /// <summary>
    /// Answers only the member x, so the storage test can tell a found member from a missing one.
    /// </summary>
    class ExpiringItem : IExpiredValue
    {
        public object getValue(string member) { return member == "x" ? (object)"value of x" : null; }
    }

    public class HelperTests
    {
        /// <summary>
        /// Turns each pair of hex characters into one byte in base 16; an odd trailing character is
        /// dropped by the integer division.
        /// </summary>
        static byte[] Hex(string hex) { return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray(); }

        [Fact]
        public void RecordsPackAndUnpack()
        {
            // One entry per value type handled, including an empty string and a null, so one
            // record covers every type in a single round trip.
            var rec = new Dictionary<string, object>
            {
                { "i", -5 }, { "u", 5u }, { "l", -6L }, { "ul", 6UL }, { "b", new byte[] { 1, 2, 3 } }, { "s", "t\u00e9xt" },
                { "empty", "" }, { "dt", new DateTime(2024, 3, 7, 14, 5, 9) }, { "dtime", new DTime(new DateTime(2024, 3, 8)) },
                { "f", 1.5f }, { "d", 2.25 }, { "yes", true }, { "none", null },
            };
            byte[] packed = DUtils.PackRecord(rec);

            var back = new Dictionary<string, object>();
            Assert.True(DUtils.UnpackRecord(back, packed));
            // The keys come back in the order they were packed.
            Assert.Equal(rec.Keys, back.Keys);
            foreach (var k in new[] { "i", "u", "l", "ul", "b", "s", "empty", "f", "d", "yes", "none" })
                Assert.Equal(rec[k], back[k]);
            // Both the DateTime and the DTime entries come back as DTime, so they are compared
            // through Value rather than directly.
            Assert.Equal(new DateTime(2024, 3, 7, 14, 5, 9), ((DTime)back["dt"]).Value);
            Assert.Equal(new DateTime(2024, 3, 8), ((DTime)back["dtime"]).Value);

            DORLAFEN.Record typed;
            Assert.True(DUtils.UnpackRecord(out typed, packed));
            Assert.Equal(5u, typed.getUInt("u"));
            Assert.Equal("t\u00e9xt", DUtils.UnpackRecord<DORLAFEN.Record>(packed).getString("s"));

            var some = new Dictionary<string, object>();
            // The second argument picks fields by a comma-separated list, and the result follows
            // the list's order, s then i, not the record's order.
            Assert.True(DUtils.UnpackRecord(some, DUtils.PackRecord(rec, "s,i")));
            Assert.Equal(new[] { "s", "i" }, some.Keys);

            // decimal is not a type PackRecord handles, and the failure is a plain Exception.
            Assert.Throws<Exception>(() => DUtils.PackRecord(new Dictionary<string, object> { { "m", 1.5m } }));
            Assert.Null(DUtils.UnpackTypeObjectList(null));
        }

        [Fact]
        public void EncodingsGiveKnownResults()
        {
            var data = Encoding.ASCII.GetBytes("secret message");
            // Keys of 16 and 32 characters share one 16-character IV, showing that encrypting then
            // decrypting restores the data for both key lengths.
            foreach (var key32 in new[] { "0123456789abcdef", "0123456789abcdef0123456789abcdef" })
            {
                var encrypted = DUtils.Encrypt(data, "fedcba9876543210", key32);
                Assert.NotEqual(data, encrypted);
                Assert.Equal(data, DUtils.Decrypt(encrypted, "fedcba9876543210", key32));
            }
            // 5000 bytes of a repeating 0 to 12 pattern give the compressor more than a trivial
            // buffer.
            var big = Enumerable.Range(0, 5000).Select(i => (byte)(i % 13)).ToArray();
            Assert.Equal(big, DUtils.GZipDecompress(DUtils.GZipCompress(big)));

            Assert.Equal(Hex("900150983cd24fb0d6963f7d28e17f72"), DUtils.ToMD5("abc"));
            // An empty input gives null rather than a digest.
            Assert.Null(DUtils.ToMD5(""));
            Assert.Equal("YWJj", DUtils.ToBase64("abc"));
            Assert.Equal("abc", DUtils.FromBase64("YWJj"));
            Assert.Equal("", DUtils.FromBase64(""));
            Assert.Equal("unqTe93Cu+fGVDVoSs8bG4UBXgOMY4mlpDW/QfQCFu6=", DUtils.PasswordEncode("abc"));
            // Sha256Encode returns the digest bytes read as a UTF-16 string, so the expected value
            // is built the same way from the hex digest. Both libraries must agree on it.
            string sha = Encoding.Unicode.GetString(Hex("13e228567e8249fce53337f25d7970de3bd68ab2653424c7b8f9fd05e33caedf"));
            Assert.Equal(sha, DUtils.Sha256Encode("abc"));
            Assert.Equal(sha, CommonUtils.Sha256Encode("abc"));
        }

        [Fact]
        public void DatabaseHashes()
        {
            using (var conn = TestSupport.Open())
            {
                // DBSha256 returns lowercase hex text, 64 characters for a 32-byte digest.
                Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", DUtils.DBSha256("abc", conn));
                string expected = DUtils.DBSha256("123SALT_PLACEHOLDER123", conn);
                Assert.Equal(64, expected.Length);
                // SSNCode puts fixed text around its input before hashing. The expected value is
                // the database hash of that composed string.
                Assert.Equal(expected, DUtils.SSNCode("123", conn));
            }
        }

        [Fact]
        public void NumbersAndColours()
        {
            // A comma and a dot both parse as the decimal separator, and an empty string gives 0.
            Assert.Equal(1.5, DUtils.ToDouble("1,5"));
            Assert.Equal(1.5, DUtils.ToDouble("1.5"));
            Assert.Equal(0, DUtils.ToDouble(""));
            Assert.Equal("1.5", DUtils.FromDouble(1.5));
            Assert.Equal(2.25f, DUtils.ToSingle("2,25"));
            Assert.Equal("007", DUtils.NumberZeroLeft(7, 3));
            // Padding does not cut: 1234 with a width of 3 stays 1234.
            Assert.Equal("1234", DUtils.NumberZeroLeft(1234, 3));
            // Hex colours are compared by ToArgb, because Color equality also compares whether a
            // colour is named. A parsed name like Red compares equal to Color.Red directly.
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), DUtils.ColorFromString("#FF0000").ToArgb());
            Assert.Equal(Color.Red, DUtils.ColorFromString("Red"));

            Assert.Equal(1.5, CommonUtils.ToDouble("1,5"));
            // CommonUtils also accepts null and gives 0.
            Assert.Equal(0, CommonUtils.ToDouble(null));
            Assert.Equal("1.5", CommonUtils.FromDouble(1.5));
            Assert.Equal(2.25f, CommonUtils.ToSingle("2.25"));
            Assert.Equal("007", CommonUtils.NumberZeroLeft(7, 3));
            Assert.Equal(Color.Red, CommonUtils.ColorFromString("Red"));
            Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), CommonUtils.ColorFromString("#0000FF").ToArgb());
        }

        [Fact]
        public void ExpiredValuesAreAskedByName()
        {
            var item = new ExpiringItem();
            // The collection initializer adds item under key 12.
            var store = new ExpiredValueStorage { { 12, item } };
            // Names take the form v_<key>_<member>, so v_12_x finds item 12 and asks it for x.
            Assert.Equal("value of x", store.getValue("v_12_x"));
            // A missing member, a missing key, too few parts and too many parts each give null
            // rather than an exception.
            Assert.Null(store.getValue("v_12_y"));
            Assert.Null(store.getValue("v_13_x"));
            Assert.Null(store.getValue("v_12"));
            Assert.Null(store.getValue("v_12_x_z"));
            Assert.Same(item, store.getItem(12));
            Assert.Null(store.getItem(13));
        }
    }
}
