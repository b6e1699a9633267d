/*
 * Drives a DictionaryForm over a MySQL colors table by pressing real keys, then checks both the
 * grid and the table after each step. The constructor rebuilds the table with two rows. Its
 * TableFormat decides what the grid shows: the id goes to the row header, name is required, code
 * has a mask, secret is hidden and pass holds hashes. Each scenario is an iterator that
 * TestSupport.Drive steps through while the form runs, taking back the values it yields between
 * key presses.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DORLAFEN;
using UI;
using Xunit;

namespace Program.Tests
{
    public class DictionaryFormTests
    {
        DictionaryForm form;
        DataGridView grid;

        public DictionaryFormTests()
        {
            // FailedUpdateAndDelete creates shades with a foreign key to colors. Dropping it first
            // lets truncate colors succeed on the next run.
            TestSupport.Exec("drop table if exists shades", "create table if not exists colors (id int unsigned auto_increment primary key, name varchar(50) not null, code varchar(10), secret varchar(20), pass varchar(100)) default charset=utf8mb4",
                "truncate colors", "insert into colors (id, name, code, secret, pass) values (1, 'red', '001', 's1', 'p1'), (2, 'blue', '002', 's2', 'p2')");
            TestSupport.UseDBUtils();
            var format = new TableFormat("colors", "Colors");
            format.AddFieldLabel("id", "id");
            format.SetNotNullField("name");
            format.SetFieldTitle("name", "Name");
            format.FieldMasks["code"] = "000";
            format.AddFieldLabel("secret", "hidden");
            format.AddFieldLabel("pass", "SHA256");
            form = new DictionaryForm(format, DBUtils.OpenConnection);
            // The grid is taken as the first control of the form's layout.
            grid = (DataGridView)form.TableLayout.Controls[0];
        }

        /// <summary>
        /// Selects the cell, then has xdotool press the keys in the running form.
        /// </summary>
        IEnumerable<object> Keys(int row, string column, params string[] keys)
        {
            // The grid is focused before CurrentCell is set so the keys pressed next land in that
            // cell.
            grid.Focus();
            grid.CurrentCell = grid.Rows[row].Cells[column];
            yield return 100;
            foreach (var k in keys) yield return TestSupport.Xdo(form, k);
        }

        static object Scalar(string q) { return TestSupport.Scalar(q); }

        IEnumerator<object> Edits()
        {
            // id is not a column: row 2's header shows it instead. The not-null name gets "Name*"
            // and secret is invisible.
            Assert.True(form.RefreshDictionary());
            Assert.Equal(new[] { "name", "code", "secret", "pass" }, new[] { grid.Columns[0].Name, grid.Columns[1].Name, grid.Columns[2].Name, grid.Columns[3].Name });
            Assert.Equal("Name*", grid.Columns["name"].HeaderText);
            Assert.False(grid.Columns["secret"].Visible);
            Assert.Equal("2", grid.Rows[1].HeaderCell.Value);
            Assert.Equal("blue", grid.Rows[1].Cells["name"].Value);
            var hash = grid.Rows[1].Cells["pass"];
            // The hash cell's text color equals its background, so the stored hash can't be read
            // on screen.
            Assert.Equal(hash.InheritedStyle.BackColor, hash.Style.ForeColor);

            // Return commits the edit, and the row with id 1 is updated at once.
            foreach (var s in Keys(0, "name", "type green", "key Return")) yield return s;
            Assert.Equal("green", Scalar("select name from colors where id = 1"));

            // The mask "000" admits only digits, so the letter in 12a3 is dropped and 123 is
            // stored.
            foreach (var s in Keys(0, "code", "type 12a3")) yield return s;
            Assert.Equal("000", ((MaskedTextBox)grid.EditingControl).Mask);
            foreach (var s in Keys(0, "code", "key Return")) yield return s;
            Assert.Equal("123", Scalar("select code from colors where id = 1"));

            // Only the hash of the typed text "abc" reaches the table, not the text itself.
            foreach (var s in Keys(1, "pass", "key minus minus", "type abc", "key Return")) yield return s;
            Assert.Equal(CommonUtils.Sha256Encode("abc"), Scalar("select pass from colors where id = 2"));

            // The last grid row is the empty new-row line.
            int added = grid.Rows.Count - 1;
            // A new row with only code is not inserted because name is not null: its header stays
            // empty and the count stays 2. Once name is filled, the row is inserted and its header
            // takes the new id.
            foreach (var s in Keys(added, "code", "type 777", "key Return")) yield return s;
            Assert.Null(grid.Rows[added].HeaderCell.Value);
            Assert.Equal(2L, Convert.ToInt64(Scalar("select count(*) from colors")));
            foreach (var s in Keys(added, "name", "type teal", "key Return")) yield return s;
            Assert.Equal(3L, Convert.ToInt64(Scalar("select count(*) from colors")));
            Assert.Equal(Convert.ToString(Scalar("select id from colors where name = 'teal'")), grid.Rows[added].HeaderCell.Value);
            Assert.Equal("777", Scalar("select code from colors where name = 'teal'"));
        }

        IEnumerator<object> FailedUpdateAndDelete()
        {
            Assert.True(form.RefreshDictionary());
            var answers = new List<string>();
            // The answering timer reads reply each time a message box appears, so changing reply
            // later changes later answers. answers grows by one per box answered.
            var reply = DialogResult.OK;
            var timer = TestSupport.AnswerMessageBox(answers, () => reply);

            // 60 characters exceed varchar(50), so the update fails with one message box and the
            // cell returns to the stored "blue".
            foreach (var s in Keys(1, "name", "type " + new string('x', 60), "key Return")) yield return s;
            yield return 300;
            Assert.Single(answers);
            Assert.Equal("blue", grid.Rows[1].Cells["name"].Value);
            Assert.Equal("blue", Scalar("select name from colors where id = 2"));

            int added = grid.Rows.Count - 1;
            foreach (var s in Keys(added, "code", "type 777", "key Return")) yield return s;
            // Deleting the unsaved row asks nothing. The two stored rows plus the new-row line
            // remain.
            foreach (var s in Keys(added, "name", "key Delete")) yield return s;
            Assert.Single(answers);
            Assert.Equal(3, grid.Rows.Count);

            // With No the question is asked, but row 2 stays in both the grid and the table.
            reply = DialogResult.No;
            foreach (var s in Keys(1, "name", "key Delete")) yield return s;
            yield return 300;
            Assert.Equal(2, answers.Count);
            Assert.Equal("2", grid.Rows[1].HeaderCell.Value);
            Assert.Equal(2L, Convert.ToInt64(Scalar("select count(*) from colors")));

            // the grid keeps the focus after the question, so the next key acts there
            reply = DialogResult.Yes;
            yield return TestSupport.Xdo(form, "key Delete");
            yield return 300;
            Assert.Equal(3, answers.Count);
            Assert.Equal(2, grid.Rows.Count);
            Assert.Equal(0L, Convert.ToInt64(Scalar("select count(*) from colors where id = 2")));

            // The shades row refers to color 1, so deleting it fails. That takes two boxes, the
            // question and the failure, and row 1 stays.
            TestSupport.Exec("create table shades (color_id int unsigned, foreign key (color_id) references colors(id))", "insert into shades values (1)");
            foreach (var s in Keys(0, "name", "key Delete")) yield return s;
            yield return 300;
            // Stopping the timer ends automatic answers before the counts are checked.
            timer.Stop();
            Assert.Equal(5, answers.Count);
            Assert.Equal("1", grid.Rows[0].HeaderCell.Value);
            Assert.Equal(1L, Convert.ToInt64(Scalar("select count(*) from colors")));
        }

        [Fact]
        public void FailedUpdateRestoresAndDeleteAsks()
        {
            TestSupport.Drive(form, FailedUpdateAndDelete);
        }

        [Fact]
        public void EditsReachTheTable()
        {
            TestSupport.Drive(form, Edits);
        }
    }
}
