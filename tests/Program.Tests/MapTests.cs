/*
 * Tests MapAddress distance and position lookups against the maps service used in tests, with
 * MemoryStorage standing in as the distance store. They also check the rows DirectionsForm builds
 * from a list of addresses or a list of address pairs. MapAddress.Distances is static, so the test
 * sets it and resets it to null in finally, away from other tests.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Common;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// A distance store as a program writes one; it keeps what is saved in memory.
    /// </summary>
    class MemoryStorage : MapAddress.Storage
    {
        /// <summary>
        /// Each save is recorded as one pipe-joined string, so tests can assert exactly what was
        /// stored.
        /// </summary>
        public List<string> Saved = new List<string>();
        public override bool Save(string a1, string a2, double dist) { Saved.Add(a1 + "|" + a2 + "|" + dist); return true; }
        public override bool SavePosition(string a, double[] positions) { Saved.Add(a + "|" + string.Join(",", positions)); return true; }
        /// <summary>
        /// Both load methods report success without adding any entries.
        /// </summary>
        public override bool Load() { return true; }
        public override bool LoadPositions() { return true; }
    }

    /// <summary>
    /// Against the maps stand-in of tests/run (stubs/maps), reached by the host name the code fixes.
    /// </summary>
    public class MapTests
    {
        const string Main = "1 Main St Springfield", Oak20 = "20 Oak Ave Springfield", Oak22 = "22 Oak Ave Springfield";

        [Fact]
        public void DistanceAndPositionAreFetchedAndStored()
        {
            var storage = new MemoryStorage();
            MapAddress.Distances = storage;
            try
            {
                // The first call, with # before the second address, stores the distance under that
                // address without the #. The second call, without #, gets the same 1.6 and adds
                // nothing to the store.
                Assert.Equal(1.6, MapAddress.Distance(Main, "#" + Oak20, true));
                Assert.Equal(new[] { Main + "|" + Oak20 + "|1.6" }, storage.Saved);
                Assert.Equal(1.6, MapAddress.Distance(Main, Oak20, true));
                Assert.Single(storage.Saved);

                // For two close addresses the expected distance is 46 divided by 5280, compared to
                // 6 decimal places.
                Assert.Equal(46 / 5280.0, MapAddress.Distance(Oak20, Oak22, true), 6);

                // Fetching a position with # saves it as comma-joined latitude and longitude. The
                // later call with false gives the same pair.
                Assert.Equal(new[] { 39.812, -89.62 }, MapAddress.Position("#" + Oak20, true));
                Assert.Contains(Oak20 + "|39.812,-89.62", storage.Saved);
                Assert.Equal(new[] { 39.812, -89.62 }, MapAddress.Position(Oak20, false));

                // An unknown address gives a distance of -1 and an empty position array.
                Assert.Equal(-1, MapAddress.Distance(Main, "Nowhere 9", true));
                Assert.Empty(MapAddress.Position("Nowhere 9", true));
            }
            finally { MapAddress.Distances = null; }
        }

        /// <summary>
        /// The controls placed in one grid row, ordered by column.
        /// </summary>
        static List<Control> Row(TableLayoutPanel tbl, int row)
        {
            return tbl.Controls.Cast<Control>().Where(c => tbl.GetRow(c) == row).OrderBy(c => tbl.GetColumn(c)).ToList();
        }

        [Fact]
        public void DirectionsFormShowsLegs()
        {
            var a = new MapAddress("Home", Main);
            var b = new MapAddress("Shop", Oak20);
            var c = new MapAddress("Lake", "400 Lake Rd Shelbyville");
            // Three addresses make two legs, one row each for a to b and b to c, followed by a row
            // holding only the All button.
            using (var form = new DirectionsForm(new List<MapAddress> { a, b, c }))
            {
                form.Show();
                var tbl = (TableLayoutPanel)form.Controls[0];
                var first = Row(tbl, 0);
                Assert.Equal(new[] { "Home", Main, "->", "<-", "Shop", Oak20 }, first.Select(x => x.Text));
                // The arrow buttons carry their leg in Tag, forward as a, b and backward as b, a.
                Assert.Equal(new[] { a, b }, (MapAddress[])first[2].Tag);
                Assert.Equal(new[] { b, a }, (MapAddress[])first[3].Tag);
                Assert.Equal(new[] { "Shop", Oak20, "->", "<-", "Lake", "400 Lake Rd Shelbyville" }, Row(tbl, 1).Select(x => x.Text));
                Assert.Equal("All", Row(tbl, 2).Single().Text);
            }

            // A pair gives a single leg in its own order, c then a, followed by the All row.
            var pair = new MapAddress.Pair { Address1 = c, Address2 = a };
            using (var form = new DirectionsForm(new List<MapAddress.Pair> { pair }))
            {
                form.Show();
                var tbl = (TableLayoutPanel)form.Controls[0];
                Assert.Equal(new[] { "Lake", "400 Lake Rd Shelbyville", "->", "<-", "Home", Main }, Row(tbl, 0).Select(x => x.Text));
                Assert.Equal("All", Row(tbl, 1).Single().Text);
            }
        }
    }
}
