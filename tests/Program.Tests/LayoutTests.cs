/*
 * Checks the two layout readers, TableLayoutFormat and DORLAFEN.TableLayoutFormat, on the same XML
 * layouts written to temporary files. The nested layout holds a table inside a cell, version lists
 * on rows, a shared group and a combo with a query as its item source. The ragged layout has rows
 * of differing widths. Load has to come first, and ApplyVersion, RemoveGroup and AdjustColumnCount
 * then change the loaded rows in place.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Program.Tests
{
    public class LayoutTests
    {
        /// <summary>
        /// The first row is tagged for versions 1 and 3 and an inner row for version 2. Cells a and
        /// e share group g1, and the inner cell named inner holds member b.
        /// </summary>
        const string Nested = @"<table>
  <tr version=""1, 3""><td type=""label"" name=""title"" align=""center"">Title</td><td type=""text"" member=""a"" group=""g1"" width=""80"" /></tr>
  <tr><td type=""table"" name=""box""><table><tr><td type=""text"" member=""b"" name=""inner""></td></tr><tr version=""2""><td type=""text"" member=""c""></td></tr></table></td><td type=""combo"" member=""d"" items=""query:select 1"" colspan=""2""></td></tr>
  <tr><td type=""checkbox"" member=""e"" group=""g1"">Check</td><td>x</td><td>y</td></tr>
</table>";
        /// <summary>
        /// The rows are 2 columns wide (one cell spanning 2), then 3, then 2, so the widest row
        /// sets the count to 3.
        /// </summary>
        const string Ragged = @"<table><tr><td colspan=""2"">wide</td></tr><tr><td>1</td><td>2</td><td>3</td></tr><tr><td>p</td><td>q</td></tr></table>";

        /// <summary>
        /// Writes into the temp folder under a fixed name, replacing any earlier content, and
        /// returns the full path.
        /// </summary>
        static string Write(string name, string xml)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(path, xml);
            return path;
        }

        [Fact]
        public void GlobalLayoutLoadsAndFilters()
        {
            var format = new TableLayoutFormat();
            Assert.False(format.Load(Path.Combine(Path.GetTempPath(), "no-such-layout.xml")));
            Assert.True(format.Load(Write("nested.xml", Nested)));
            // The inner table adds no top-level rows, so there are 3, yet its cells are still
            // found by GetCell and listed in Members.
            Assert.Equal(3, format.Rows.Count);
            Assert.Equal(new[] { 1, 3 }, format.Rows[0].Versions);
            var title = format.Rows[0].Cells[0];
            Assert.Equal("Title", title.Text);
            Assert.Equal("center", title.Align);
            Assert.Equal(80, format.Rows[0].Cells[1].Width);
            Assert.Equal("g1", format.Rows[0].Cells[1].Group);
            Assert.Equal("query:select 1", format.Rows[1].Cells[1].Items);
            // The combo's colspan of 2 makes the second row 3 columns wide, 1 for the box cell
            // plus 2.
            Assert.Equal(3, format.Rows[1].ColumnCount);
            Assert.Equal("Check", format.Rows[2].Cells[0].Text);
            // A td without a type attribute reads as a label.
            Assert.Equal("label", format.Rows[2].Cells[1].Type);
            Assert.Equal("b", format.GetCell("inner").Member);
            Assert.Null(format.GetCell("missing"));
            // Members lists the member of each cell in document order, inner table included.
            Assert.Equal(new[] { "a", "b", "c", "d", "e" }, format.Members);

            // Version 2 drops the row tagged 1, 3 and with it member a, while untagged rows and
            // the inner version 2 row stay.
            format.ApplyVersion(2);
            Assert.Equal(new[] { "b", "c", "d", "e" }, format.Members);
            // A fresh load is needed because ApplyVersion removed rows from the first instance.
            format = new TableLayoutFormat();
            format.Load(Write("nested.xml", Nested));
            format.ApplyVersion(1);
            // Version 1 keeps the top row but drops the inner row tagged 2, losing c.
            Assert.Equal(new[] { "a", "b", "d", "e" }, format.Members);
            // Removing group g1 takes out cells a and e.
            format.RemoveGroup("g1");
            Assert.Equal(new[] { "b", "d" }, format.Members);
        }

        [Fact]
        public void DorlafenLayoutLoads()
        {
            var format = new DORLAFEN.TableLayoutFormat();
            Assert.False(format.Load(Path.Combine(Path.GetTempPath(), "no-such-layout.xml")));
            Assert.True(format.Load(Write("nested.xml", Nested)));
            Assert.Equal(3, format.Rows.Count);
            Assert.Equal("Title", format.Rows[0].Cells[0].Text);
            // The DORLAFEN reader exposes the combo's colspan as the cell's ColSpan.
            Assert.Equal(2, format.Rows[1].Cells[1].ColSpan);
            Assert.Equal("b", format.GetCell("inner").Member);
            Assert.Equal(new[] { "a", "b", "c", "d", "e" }, format.Members);
        }

        [Fact]
        public void BothLayoutsWidenTheLastCellOfShortRows()
        {
            var global = new TableLayoutFormat();
            global.Load(Write("ragged.xml", Ragged));
            // The last cell of each short row is widened to the widest row's count: the single
            // wide cell goes from 2 to 3, and q in the p, q row from 1 to 2.
            global.AdjustColumnCount();
            Assert.Equal(new[] { 3, 3, 3 }, global.Rows.Select(r => r.ColumnCount));
            Assert.Equal(3, global.Rows[0].Cells[0].ColSpan);
            Assert.Equal(new[] { 1, 2 }, global.Rows[2].Cells.Select(c => c.ColSpan));

            var dorlafen = new DORLAFEN.TableLayoutFormat();
            dorlafen.Load(Write("ragged.xml", Ragged));
            dorlafen.AdjustColumnCount();
            // The DORLAFEN reader gives the same counts and spans for the same file.
            Assert.Equal(new[] { 3, 3, 3 }, dorlafen.Rows.Select(r => r.ColumnCount));
            Assert.Equal(3, dorlafen.Rows[0].Cells[0].ColSpan);
            Assert.Equal(new[] { 1, 2 }, dorlafen.Rows[2].Cells.Select(c => c.ColSpan));
        }
    }
}
