/*
 * Tests the UI controls: Shift arithmetic and texts, ShiftForm driven by key presses,
 * multi-selection in TreeViewMS, and TextDrawUnit painting a grid cell, checked by pixels. Form
 * tests give TestSupport.Drive an iterator; each yield passes an Xdo input string such as "key
 * Up", and the lines after it check the state that input leaves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Common;
using UI;
using Xunit;

namespace Program.Tests
{
    public class ControlsTests
    {
        static TimeSpan T(int h, int m = 0) { return new TimeSpan(h, m, 0); }

        [Fact]
        public void ShiftRules()
        {
            // Worked case: 4 units of 30 minutes from 08:00 end at 10:00. AvailableStep is
            // expected as Hour here but stays Minute15 for the 12:15 shift below; DBStart puts the
            // start on day 1/1/1.
            var s = new Shift(StepType.Type.Minute30, T(8), 4);
            Assert.Equal(T(10), s.EndTime);
            Assert.Equal("08:00 AM - 10:00 AM, 4U by 30 Minute", s.Info);
            Assert.Equal("08:00 AM - 10:00 AM", s.IntervalInfo);
            Assert.Equal("4U by 30 Minute", s.LengthInfo);
            Assert.Equal("4U", s.UnitsInfo);
            Assert.Equal(StepType.Type.Hour, s.AvailableStep.TypeId);
            Assert.Equal(new DateTime(1, 1, 1, 8, 0, 0), s.DBStart.Value);
            Assert.Equal(3u, s.DBStep);
            Assert.Equal(4u, s.DBLength);
            // Moving the end to 13:00 recounts units in the current 30 minute step, so 5 hours
            // give 10; with StepType None the length of 2 is kept.
            s.EndTime = T(13);
            Assert.Equal(10u, s.Length);
            var unknown = new Shift(StepType.Type.None, T(8), 2);
            unknown.EndTime = T(9);
            Assert.Equal(2u, unknown.Length);

            var late = new Shift(StepType.Type.Minute15, T(12, 15), 3);
            Assert.Equal("12:15 PM - 01:00 PM", late.IntervalInfo);
            Assert.Equal(StepType.Type.Minute15, late.AvailableStep.TypeId);
            // s now runs 08:00 to 13:00 and late 12:15 to 13:00, so they conflict; hour shifts
            // 08:00-10:00 and 10:00-11:00 touch but do not conflict, and a null shift counts as a
            // conflict.
            Assert.True(Shift.Conflicted(s, late));
            Assert.False(Shift.Conflicted(new Shift(StepType.Type.Hour, T(8), 2), new Shift(StepType.Type.Hour, T(10), 1)));
            Assert.True(Shift.Conflicted(s, null));
            // 47 hours wraps past a day to 23:00, written as 11:00 PM.
            Assert.Equal("11:00 PM", DTime.ToPM_AM_Time(T(47)));
        }

        static Control Field(Form f, string name) { return f.Controls[name]; }

        /// <summary>
        /// From 4 half-hour units ending 10:00: Up on the length gives 5 units ending 10:30, then
        /// Down in the type combo picks Hour, keeping 5 units and moving the end to 13:00.
        /// </summary>
        IEnumerator<object> EditShift(ShiftForm form)
        {
            var length = (NumericUpDown)Field(form, "udLength");
            var end = (DateTimePicker)Field(form, "dtpEnd");
            var start = (DateTimePicker)Field(form, "dtpStart");
            Assert.Equal(4, length.Value);
            Assert.Equal(T(10), end.Value.TimeOfDay);

            length.Focus();
            yield return TestSupport.Xdo(form, "key Up");
            Assert.Equal(5u, form.Shift.Length);
            Assert.Equal(T(10, 30), end.Value.TimeOfDay);

            Field(form, "cobType").Focus();
            yield return TestSupport.Xdo(form, "key Down");
            Assert.Equal(StepType.Type.Hour, form.Shift.Step);
            Assert.Equal(T(13), end.Value.TimeOfDay);

            // A 09:00 start shifts the end to 14:00 with the length kept; an end of 16:00 sets 7
            // hour units, and an end of 07:00, before the start, leaves length 7 and end 16:00.
            start.Value = new DateTime(1900, 1, 1, 9, 0, 0);
            Assert.Equal(T(9), form.Shift.Start);
            Assert.Equal(T(14), end.Value.TimeOfDay);
            end.Value = new DateTime(1900, 1, 1, 16, 0, 0);
            Assert.Equal(7u, form.Shift.Length);
            Assert.Equal(7, length.Value);
            end.Value = new DateTime(1900, 1, 1, 7, 0, 0);
            Assert.Equal(7u, form.Shift.Length);
            Assert.Equal(T(16), form.Shift.EndTime);

            // button2 closes the dialog with OK and button1 with Cancel; both results are checked
            // after Drive returns.
            Field(form, "button2").Focus();
            yield return TestSupport.Xdo(form, "key space");
        }

        [Fact]
        public void ShiftFormEditsTheShift()
        {
            // Without a shift the form starts at a 15 minute step, a zero start and length 0.
            var empty = new ShiftForm(null);
            Assert.Equal(StepType.Type.Minute15, empty.Shift.Step);
            Assert.Equal(TimeSpan.Zero, empty.Shift.Start);
            Assert.Equal(0u, empty.Shift.Length);

            var form = new ShiftForm(new Shift(StepType.Type.Minute30, T(8), 4)) { Text = "Shift edit" };
            TestSupport.Drive(form, () => EditShift(form));
            Assert.Equal(DialogResult.OK, form.DialogResult);

            var cancelled = new ShiftForm(null) { Text = "Shift cancel" };
            TestSupport.Drive(cancelled, () => Cancel(cancelled));
            Assert.Equal(DialogResult.Cancel, cancelled.DialogResult);
        }

        IEnumerator<object> Cancel(ShiftForm form)
        {
            Field(form, "button1").Focus();
            yield return TestSupport.Xdo(form, "key space");
        }

        /// <summary>
        /// A plain click selects only that node and colours it as highlighted while the tree's own
        /// SelectedNode stays null; Ctrl-click adds or removes a node, and a removed node gets the
        /// tree's colours back.
        /// </summary>
        IEnumerator<object> ClickNodes(Form form, TreeViewMS tree, List<string> events)
        {
            var a = tree.Nodes[0];
            var b = tree.Nodes[1];
            // Input text that moves the mouse, in screen coordinates, to 5 pixels into the node's
            // row at its vertical middle and clicks button 1.
            Func<TreeNode, string> at = n => { var p = tree.PointToScreen(new Point(n.Bounds.X + 5, n.Bounds.Y + n.Bounds.Height / 2)); return "mousemove " + p.X + " " + p.Y + " click 1"; };
            yield return TestSupport.Xdo(form, at(a));
            Assert.Equal(new[] { a }, tree.SelectedNodes);
            Assert.Equal(SystemColors.Highlight, a.BackColor);
            Assert.Null(tree.SelectedNode);
            yield return TestSupport.Xdo(form, "keydown ctrl " + at(b) + " keyup ctrl");
            Assert.Equal(new[] { a, b }, tree.SelectedNodes);
            yield return TestSupport.Xdo(form, "keydown ctrl " + at(a) + " keyup ctrl");
            Assert.Equal(new[] { b }, tree.SelectedNodes);
            Assert.Equal(tree.BackColor, a.BackColor);
            yield return TestSupport.Xdo(form, at(a));
            Assert.Equal(new[] { a }, tree.SelectedNodes);
            Assert.Equal(tree.ForeColor, b.ForeColor);
            Assert.Null(tree.SelectedNode);
            Assert.Equal("alpha", events.Last());
        }

        [Fact]
        public void TreeSelectsSeveralNodes()
        {
            var form = new Form { Text = "Tree test" };
            var tree = new TreeViewMS { Dock = DockStyle.Fill };
            tree.Nodes.Add("alpha");
            tree.Nodes.Add("beta");
            form.Controls.Add(tree);
            var events = new List<string>();
            tree.AfterMultiSelect += () => events.Add(string.Join(",", tree.SelectedNodes.Select(n => n.Text)));
            TestSupport.Drive(form, () => ClickNodes(form, tree, events));
        }

        [Fact]
        public void TextUnitsPaintACell()
        {
            var form = new Form { Width = 400, Height = 200 };
            var grid = new DataGridView { Dock = DockStyle.Fill, RowHeadersVisible = false, ColumnHeadersVisible = false, AllowUserToAddRows = false };
            grid.Columns.Add("c", "c");
            grid.Columns[0].Width = 300;
            grid.Rows.Add("x");
            grid.Rows[0].Height = 40;
            grid.ClearSelection();
            form.Controls.Add(grid);
            // The test expects the 300 pixel cell split into thirds of red, lime and yellow, blue
            // at x 101 from B's 4 pixel left border, and the centre at x 150 not plain lime.
            var units = new[]
            {
                new TextDrawUnit { BackColor = Color.Red, Text = "A" },
                new TextDrawUnit { BackColor = Color.Lime, Text = "B", LeftBorder = new DrawBorder(Color.Blue, 4) },
                new TextDrawUnit { BackColor = Color.Yellow, Text = "C" },
            };
            grid.CellPainting += (s, e) => { if (e.RowIndex == 0 && e.ColumnIndex == 0) TextDrawUnit.Draw(e, units, grid.Font); };
            form.Show();
            TestSupport.Pump();
            var cell = grid.GetCellDisplayRectangle(0, 0, false);
            using (var bmp = new Bitmap(grid.Width, grid.Height))
            {
                grid.DrawToBitmap(bmp, new Rectangle(0, 0, grid.Width, grid.Height));
                Func<int, int, int> px = (x, y) => bmp.GetPixel(cell.X + x, cell.Y + y).ToArgb();
                Assert.Equal(Color.Red.ToArgb(), px(20, 5));
                Assert.Equal(Color.Lime.ToArgb(), px(150 - 20, 5));
                Assert.Equal(Color.Yellow.ToArgb(), px(280, 5));
                Assert.Equal(Color.Blue.ToArgb(), px(101, 20));
                Assert.NotEqual(Color.Lime.ToArgb(), px(150, 20));
            }
            form.Close();
        }
    }
}
