/*
 * Runs one XML layout through two form builders, the global DateFieldTable and DORLAFEN's, each
 * wired to a Host that stands for the program's data. The builder calls the Host's Get when
 * filling and its Set when the user changes a control. Host records each Set as "member=value" in
 * Sent, so scripts compare what was sent with what the controls show. Scripts are iterators
 * stepped by TestSupport.Drive while the form is open; they press keys through Press and answer
 * date dialogs with a timer. A read-only pass checks that nothing is sent, and a last test checks
 * helpers of the global builder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The program behind a layout form: the values its Get handlers give and what its Set
    /// handlers receive. Members in Refused keep Cancel set.
    /// </summary>
    class Host
    {
        public Dictionary<string, object> Values = new Dictionary<string, object>();
        public List<string> Sent = new List<string>();
        public HashSet<string> Refused = new HashSet<string>();

        /// <summary>
        /// Missing members read as null.
        /// </summary>
        public object Get(string member) { return Values.ContainsKey(member) ? Values[member] : null; }

        public bool Set(string member, object value)
        {
            var list = value as List<uint>;
            // Id lists are logged as comma-joined numbers and DTime as MM/dd/yyyy with slashes.
            // Everything else goes through Convert.ToString, so a null value logs as empty, as in
            // "start=".
            Sent.Add(member + "=" + (list != null ? string.Join(",", list) : value is DTime ? DTime.ToMMddyyyy((DTime)value, "/") : Convert.ToString(value)));
            // The value is logged even when refused, but kept only when accepted.
            if (Refused.Contains(member)) return false;
            Values[member] = value;
            return true;
        }
    }

    /// <summary>
    /// The global and the DORLAFEN layout form behind one face, each joined to a Host the way a
    /// program joins it.
    /// </summary>
    interface IFieldTable
    {
        bool Make(string path, TableLayoutPanel panel, IDbConnection conn);
        bool FillMembers();
        Control Get(string name);
        List<Control> GetControls(string prefix);
    }

    class GlobalTable : IFieldTable
    {
        public DateFieldTable T = new DateFieldTable();

        public GlobalTable(Host h, bool readOnly)
        {
            T.ReadOnly = readOnly;
            // The Get handlers read from the host, and dates are passed with DTime as their type.
            // The items handler always offers north and south.
            T.GetValueMember += (s, e) => e.Value = h.Get(e.Member);
            T.GetDateMember += (s, e) => { e.date = h.Get(e.Member) as DTime; e.type = typeof(DTime); };
            T.GetIdListMember += (s, e) => e.Value = h.Get(e.Member) as List<uint>;
            T.GetItemsMember += (s, e) => e.Items = new List<object> { "north", "south" };
            // A false Set from the host turns into Cancel. The grade script expects the control to
            // keep its old text then.
            T.SetValueMember += (s, e) => e.Cancel = !h.Set(e.Member, e.NewValue);
            T.SetDateMember += (s, e) => e.Cancel = !h.Set(e.Member, e.NewValue);
            T.SetIdListMember += (s, e) => e.Cancel = !h.Set(e.Member, e.NewValue);
            // The button handler supplies "Picked" as the new value and lets the field update. The
            // global args call that flag CancelFieldUpdate, where DORLAFEN's use Cancel.
            T.ClickButtonMember += (s, e) => { e.NewValue = "Picked"; e.CancelFieldUpdate = false; };
        }

        public bool Make(string path, TableLayoutPanel panel, IDbConnection conn)
        {
            var format = new TableLayoutFormat();
            // && skips building when the layout file fails to load.
            return format.Load(path) && T.Make(format, panel, conn);
        }
        public bool FillMembers() { return T.FillMembers(); }
        public Control Get(string name) { return T.get(name); }
        public List<Control> GetControls(string prefix) { return T.GetControls(prefix); }
    }

    class DorlafenTable : IFieldTable
    {
        public DORLAFEN.DateFieldTable T = new DORLAFEN.DateFieldTable();

        public DorlafenTable(Host h, bool readOnly)
        {
            T.ReadOnly = readOnly;
            T.GetValueMember += (s, e) => e.Value = h.Get(e.Member);
            T.GetDateMember += (s, e) => { e.date = h.Get(e.Member) as DTime; e.type = typeof(DTime); };
            T.GetIdListMember += (s, e) => e.Value = h.Get(e.Member) as List<uint>;
            T.GetItemsMember += (s, e) => e.Items = new List<object> { "north", "south" };
            T.SetValueMember += (s, e) => e.Cancel = !h.Set(e.Member, e.NewValue);
            T.SetDateMember += (s, e) => e.Cancel = !h.Set(e.Member, e.NewValue);
            T.SetIdListMember += (s, e) => e.Cancel = !h.Set(e.Member, e.NewValue);
            T.ClickButtonMember += (s, e) => { e.NewValue = "Picked"; e.Cancel = false; };
        }

        public bool Make(string path, TableLayoutPanel panel, IDbConnection conn)
        {
            var format = new DORLAFEN.TableLayoutFormat();
            return format.Load(path) && T.Make(format, panel, conn);
        }
        public bool FillMembers() { return T.FillMembers(); }
        public Control Get(string name) { return T.get(name); }
        public List<Control> GetControls(string prefix) { return T.GetControls(prefix); }
    }

    public class FormTests : IDisposable
    {
        /// <summary>
        /// The layout file is read from a layouts folder beside the test binaries.
        /// </summary>
        static readonly string Layout = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "layouts", "form.xml");
        IDbConnection conn;
        Host host = new Host();
        Form form = new Form { Text = "Layout form", Width = 900, Height = 500 };
        TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill };

        public FormTests()
        {
            // These rows match what the script expects of the color box and tag list: id 2 shows
            // blue, and ids 1 and 3 check indices 0 and 2.
            TestSupport.Exec("create table if not exists dfcolors (id int unsigned primary key, name varchar(20))", "delete from dfcolors",
                "insert into dfcolors values (1, 'red'), (2, 'blue'), (3, 'green')");
            conn = TestSupport.Open();
            form.Controls.Add(panel);
            // The values the form reads on fill; the zero count and the DTime start are the cases
            // with special display.
            host.Values = new Dictionary<string, object>
            {
                { "name", "Ann" }, { "count", 0u }, { "notes", "n" }, { "phone", "555-1234" }, { "hint", "south" },
                { "active", 1u }, { "size", 2u }, { "grade", "B" }, { "color", 2u }, { "tags", new List<uint> { 1, 3 } },
                { "list", new List<string> { "a", "b" } }, { "pick", "Pick" }, { "start", new DTime(new DateTime(2024, 3, 7)) },
                { "inner.city", "Paris" }, { "locked", "fixed" },
            };
        }

        /// <summary>
        /// Closes the connection and whichever form the test last assigned.
        /// </summary>
        public void Dispose() { conn.Close(); form.Dispose(); }

        IEnumerable<object> Press(IFieldTable t, string name, params string[] keys)
        {
            var c = t.Get(name);
            // SelectAll makes typed text replace the box's contents instead of adding to them.
            c.Focus();
            (c as TextBoxBase)?.SelectAll();
            yield return 50;
            foreach (var k in keys) yield return TestSupport.Xdo(form, k);
        }

        /// <summary>
        /// Answers the next date dialog: picks the date, or "No Date" when it is null.
        /// </summary>
        static Timer AnswerDate(DateTime? date)
        {
            // TestSupport.Answer returns a timer that fills the next AskDate dialog; the caller
            // stops it after the key press.
            return TestSupport.Answer(f => f is Utils.Dialog.AskDate, f =>
            {
                var buttons = f.Controls.OfType<Button>().ToList();
                if (date.HasValue)
                {
                    f.Controls.OfType<DateTimePicker>().Single().Value = date.Value;
                    buttons.Single(b => b.Text == "Ok").PerformClick();
                }
                else buttons.Single(b => b.Text == "No Date").PerformClick();
            });
        }

        IEnumerator<object> Script(IFieldTable t)
        {
            Assert.True(t.Make(Layout, panel, conn));
            Assert.True(t.FillMembers());
            Assert.Equal("Ann", t.Get("nameBox").Text);
            // A count of 0 shows as an empty box.
            Assert.Equal("", t.Get("countBox").Text);
            Assert.Equal("03/07/2024", t.Get("start").Text);
            Assert.Equal("blue", ((dynamic)((ComboBox)t.Get("color")).SelectedItem).Name);
            // size 2 checks the large radio button and leaves small unchecked.
            Assert.True(((RadioButton)t.Get("large")).Checked);
            Assert.False(((RadioButton)t.Get("small")).Checked);
            Assert.True(((CheckBox)t.Get("activeBox")).Checked);
            var tags = (CheckedListBox)t.Get("tags");
            // Tags 1 and 3 check indices 0 and 2.
            Assert.Equal(new[] { 0, 2 }, tags.CheckedIndices.Cast<int>());
            Assert.Equal(new object[] { "a", "b" }, ((ListBox)t.Get("list")).Items.Cast<object>());
            Assert.Equal("B", t.Get("grade").Text);
            Assert.Equal("Paris", t.Get("city").Text);
            Assert.True(((TextBox)t.Get("lockedBox")).ReadOnly);
            Assert.False(t.GetControls("secret").Single().Visible);
            // GetControls matches by name prefix, so "inner." finds only the nested table's field.
            Assert.Equal(new[] { t.Get("city") }, t.GetControls("inner."));

            // the nested table's box keeps its contents' height through layout passes
            var inner = t.Get("inner");
            int boxHeight = inner.Parent.Height;
            for (int i = 0; i < 3; i++) { form.Width += 30; form.Height += 10; yield return 200; }
            Assert.Equal(boxHeight, inner.Parent.Height);
            Assert.Equal(inner.PreferredSize.Height, inner.Height);
            var after = t.Get("afterBox");
            // After the resizes, afterBox must still lie inside the form's client area.
            Assert.True(form.ClientRectangle.Contains(form.RectangleToClient(after.RectangleToScreen(after.ClientRectangle))));

            foreach (var s in Press(t, "nameBox", "type Bob", "key Return")) yield return s;
            Assert.Contains("name=Bob", host.Sent);
            foreach (var s in Press(t, "countBox", "type 5", "key Tab")) yield return s;
            Assert.Contains("count=5", host.Sent);
            // Pressing Tab without a change, and typing into the read-only locked box, must send
            // nothing more.
            int sent = host.Sent.Count;
            foreach (var s in Press(t, "countBox", "key Tab")) yield return s;
            foreach (var s in Press(t, "lockedBox", "type zz", "key Return", "key Tab")) yield return s;
            Assert.Equal(sent, host.Sent.Count);

            foreach (var s in Press(t, "activeBox", "key space")) yield return s;
            // Unchecking sends 0; the small radio sends its own value, 1.
            Assert.Equal("active=0", host.Sent.Last());
            foreach (var s in Press(t, "small", "key space")) yield return s;
            Assert.Equal("size=1", host.Sent.Last());
            foreach (var s in Press(t, "color", "key Down")) yield return s;
            // Down moves from blue (2) to green (3).
            Assert.Equal("color=3", host.Sent.Last());
            tags.SelectedIndex = 1;
            foreach (var s in Press(t, "tags", "key space")) yield return s;
            // Checking index 1 adds id 2, and the whole list is sent in order.
            Assert.Equal("tags=1,2,3", host.Sent.Last());
            foreach (var s in Press(t, "pick", "key space")) yield return s;
            Assert.Equal("pick=Picked", host.Sent.Last());
            Assert.Equal("Picked", t.Get("pick").Text);

            // With grade refused, C is still sent but the box keeps B.
            host.Refused.Add("grade");
            foreach (var s in Press(t, "grade", "key space")) yield return s;
            Assert.Equal("grade=C", host.Sent.Last());
            Assert.Equal("B", t.Get("grade").Text);
            host.Refused.Clear();
            foreach (var s in Press(t, "grade", "key space", "key space", "key space")) yield return s;
            // Space steps grade through C, then a blank, then A.
            Assert.Equal(new[] { "grade=C", "grade= ", "grade=A" }, host.Sent.Skip(host.Sent.Count - 3));
            Assert.Equal("A", t.Get("grade").Text);

            // The timer answers the date dialog that space opens. The date is sent and shown as
            // MM/dd/yyyy.
            var timer = AnswerDate(new DateTime(2024, 4, 1));
            foreach (var s in Press(t, "start", "key space")) yield return s;
            timer.Stop();
            Assert.Equal("start=04/01/2024", host.Sent.Last());
            Assert.Equal("04/01/2024", t.Get("start").Text);
            // Choosing No Date sends an empty value, stores null and clears the text.
            timer = AnswerDate(null);
            foreach (var s in Press(t, "start", "key space")) yield return s;
            timer.Stop();
            Assert.Equal("start=", host.Sent.Last());
            Assert.Null(host.Values["start"]);
            Assert.Equal("", t.Get("start").Text);
        }

        IEnumerator<object> ReadOnlyScript(IFieldTable t)
        {
            Assert.True(t.Make(Layout, panel, conn));
            Assert.True(t.FillMembers());
            foreach (var s in Press(t, "nameBox", "type Bob", "key Return", "key Tab")) yield return s;
            foreach (var s in Press(t, "grade", "key space")) yield return s;
            foreach (var s in Press(t, "start", "key space")) yield return s;
            // In read-only mode the same keys reach no Set handler, and grade stays B.
            Assert.Empty(host.Sent);
            Assert.Equal("B", t.Get("grade").Text);
        }

        [Fact]
        public void GlobalFormShowsAndSendsValues()
        {
            var t = new GlobalTable(host, false);
            TestSupport.Drive(form, () => Script(t));
        }

        [Fact]
        public void DorlafenFormShowsAndSendsValues()
        {
            var t = new DorlafenTable(host, false);
            TestSupport.Drive(form, () => Script(t));
        }

        [Fact]
        public void ReadOnlyFormsSendNothing()
        {
            TestSupport.Drive(form, () => ReadOnlyScript(new GlobalTable(host, true)));
            // The second table gets a new form and panel of its own.
            form = new Form { Text = "Layout form", Width = 900, Height = 500 };
            panel = new TableLayoutPanel { Dock = DockStyle.Fill };
            form.Controls.Add(panel);
            TestSupport.Drive(form, () => ReadOnlyScript(new DorlafenTable(host, true)));
        }

        [Fact]
        public void GlobalHelpersMarkReadonlyAndAddTheLastRow()
        {
            var t = new GlobalTable(host, false);
            Assert.True(t.Make(Layout, panel, conn));
            // The name text box turns read-only with a light yellow back color and the small radio
            // is disabled. countBox, which is not listed, stays editable.
            t.T.MakeReadonly(new[] { "name", "size" }, true);
            Assert.True(((TextBox)t.Get("nameBox")).ReadOnly);
            Assert.Equal(System.Drawing.Color.LightYellow, t.Get("nameBox").BackColor);
            Assert.False(t.Get("small").Enabled);
            Assert.False(((TextBox)t.Get("countBox")).ReadOnly);
            int rows = panel.RowCount;
            // AddLastRow appends exactly one row, sized by percent.
            DateFieldTable.AddLastRow(panel);
            Assert.Equal(rows + 1, panel.RowCount);
            Assert.Equal(SizeType.Percent, panel.RowStyles[panel.RowStyles.Count - 1].SizeType);
        }
    }
}
