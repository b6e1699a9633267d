/*
 * Exercises the generic database record layer against a live database. The constructor recreates
 * and empties the gparts and gdict tables, clears every history row, seeds two gdict rows and
 * opens the shared connection each test uses. Loader tests read those seeded rows through the
 * list, dictionary, single-row, id-list and DictItem loaders. The Part record drives insert,
 * update, single-column update, delete and history rows, plus a round trip through XML. Because
 * xUnit builds a new instance for each test, every test starts from the same two gdict rows and an
 * empty gparts table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// A record of table gparts as a program declares one, with history type 7.
    /// </summary>
    public class Part : Sql.IdObject<Part>
    {
        /// <summary>
        /// SetDBTable binds the record to gparts, so its saves, updates and deletes address that
        /// table.
        /// </summary>
        public Part() { SetDBTable("gparts"); }
        public override bool Read(IDataReader r) { return ReadAllMembers(r); }
        /// <summary>
        /// The value 7 is what SaveUpdateDeleteKeepHistory looks for in history.type to find this
        /// record's history rows.
        /// </summary>
        public override uint GetHistoryType() { return 7; }
    }

    public class GlobalRecordTests
    {
        /// <summary>
        /// Set once in the constructor and passed to every loader and save call in the tests.
        /// </summary>
        IDbConnection conn;

        public GlobalRecordTests()
        {
            // The statements run in order. Truncating resets auto_increment, so the explicit ids 1
            // and 2 are the ones the tests look up. Row 2 has a null dateto, which the interval
            // checks rely on.
            TestSupport.Exec("create table if not exists gparts (id int unsigned auto_increment primary key, name varchar(50) not null, amount int, price double, made datetime) default charset=utf8mb4",
                "truncate gparts", "delete from history",
                "create table if not exists gdict (id int unsigned auto_increment primary key, name varchar(50), date datetime, dateto datetime, owner int unsigned)",
                "truncate gdict",
                "insert into gdict (id, name, date, dateto, owner) values (1, 'one', '2024-03-01', '2024-03-10', 4), (2, 'two', '2024-04-01', null, 4)");
            TestSupport.UseDBUtils();
            conn = DBUtils.OpenConnection;
        }

        /// <summary>
        /// Takes a table name plus an optional where clause as one string, such as "history where
        /// itemid = 5". Convert.ToInt64 evens out the driver's count type so the result compares
        /// with long values.
        /// </summary>
        static long Count(string where)
        {
            return Convert.ToInt64(TestSupport.Scalar("select count(*) from " + where));
        }

        [Fact]
        public void LoadersReadRows()
        {
            var list = new List<DBObject>();
            // The order by id makes index 0 the row with id 1, named one, and index 1 the row with
            // id 2.
            Assert.True(Sql.LoadList(conn, null, "select * from gdict order by id", list));
            Assert.Equal(2, list.Count);
            Assert.Equal("one", list[0].getString("name"));
            Assert.Equal(2u, list[1].Id);

            var dict = new Dictionary<uint, DBObject>();
            // LoadDict keys the rows by id, so dict[2] is the second seeded row whatever order the
            // query returns.
            Assert.True(Sql.LoadDict(conn, null, "select * from gdict", dict, new Sql.Factory<DBObject>()));
            Assert.Equal("two", dict[2].getString("name"));

            DBObject one = null;
            // LoadOne fills the ref variable, which starts out null; row 1 has owner 4.
            Assert.True(Sql.LoadOne(SqlMacros.QueryCommand("select * from gdict where id = 1", conn, null), ref one));
            Assert.Equal(4u, one.getUInt("owner"));

            var ids = new List<uint>();
            // Both rows have owner 4 and the list keeps the duplicate, giving {4, 4}.
            Assert.True(Sql.LoadIdList("owner", "select owner from gdict", conn, null, ids));
            Assert.Equal(new List<uint> { 4, 4 }, ids);

            var names = new DataModel.DictItem.List_t();
            Assert.True(DataModel.DictItem.LoadList("select id, name from gdict", names));
            Assert.Equal("two", DataModel.DictItem.FindName(2, names));
            // For an id that is not loaded, such as 9, FindName gives the empty string rather than
            // null.
            Assert.Equal("", DataModel.DictItem.FindName(9, names));

            var dated = new List<Common.DataItem>();
            // The same rows read as Common.DataItem give typed date fields: Date comes back as
            // DTime and DateTo as a nullable DateTime.
            Assert.True(Sql.LoadList(conn, null, "select * from gdict order by id", dated));
            Assert.IsType<DTime>(dated[0].Date);
            Assert.Equal(new DateTime(2024, 3, 10), dated[0].DateTo.Value);
            // Interval joins the two dates in month/day/year form with " - " between them. Row 2
            // has no dateto, so the text after the separator is empty.
            Assert.Equal("03/01/2024 - 03/10/2024", dated[0].Interval);
            Assert.Equal("04/01/2024 - ", dated[1].Interval);
            // With no end date, row 2 counts as active on a date years after its start.
            Assert.True(dated[1].ActiveOnDate(new DateTime(2030, 1, 1)));
        }

        [Fact]
        public void FailingQueryReturnsFalseAndLeavesTheListEmpty()
        {
            var list = new List<DBObject>();
            // A query on a missing table makes the loader return false instead of throwing.
            Assert.False(Sql.LoadList(conn, null, "select * from no_such_table", list));
            Assert.Empty(list);
            // ids starts out holding 3, so the empty check shows that a failed load clears the
            // list it was given.
            var ids = new List<uint> { 3 };
            Assert.False(Sql.LoadIdList("id", "select id from no_such_table", conn, null, ids));
            Assert.Empty(ids);
            DBObject one = null;
            // No row matches id 99, so LoadOne returns false and leaves the variable null.
            Assert.False(Sql.LoadOne(SqlMacros.QueryCommand("select * from gdict where id = 99", conn, null), ref one));
            Assert.Null(one);

            // a row that fails to read leaves the connection free for the next command
            DataModel.DictItem item = null;
            // Both LoadOne forms are checked, the factory form filling a ref variable and the
            // instance form. Each is followed by a successful load on the same connection.
            Assert.False(Sql.LoadOne(SqlMacros.QueryCommand("select id from gdict", conn, null), ref item, new Sql.Factory<DataModel.DictItem>()));
            Assert.True(Sql.LoadIdList("id", "select id from gdict", conn, null, ids));
            Assert.False(Sql.LoadOne(SqlMacros.QueryCommand("select id from gdict", conn, null), new DataModel.DictItem()));
            Assert.True(Sql.LoadIdList("id", "select id from gdict", conn, null, ids));
        }

        [Fact]
        public void SaveUpdateDeleteKeepHistory()
        {
            string err = "";
            var p = new Part();
            p.set("name", "bolt");
            p.set("amount", 3);
            p.set("made", new DTime(new DateTime(2024, 3, 7, 14, 5, 9)));
            // Saving a record that has no id inserts it, assigns the new id and writes one history
            // row of type 7. That row's value text contains name<=>bolt.
            Assert.True(p.DBSave(conn, null, ref err), err);
            Assert.True(p.Id > 0);
            Assert.Equal("bolt", TestSupport.Scalar("select name from gparts where id = " + p.Id));
            // The DTime value is stored as a datetime and reads back as a plain DateTime, with its
            // seconds kept.
            Assert.Equal(new DateTime(2024, 3, 7, 14, 5, 9), TestSupport.Scalar("select made from gparts where id = " + p.Id));
            Assert.Equal(1, Count("history where type = 7 and itemid = " + p.Id));
            Assert.Contains("name<=>bolt", (string)TestSupport.Scalar("select value from history where itemid = " + p.Id));

            p.set("amount", 5);
            // A second DBSave on the now saved record updates the same row and adds a second
            // history row rather than a second gparts row.
            Assert.True(p.DBSave(conn, null, ref err), err);
            Assert.Equal(5, TestSupport.Scalar("select amount from gparts where id = " + p.Id));
            Assert.Equal(2, Count("history where itemid = " + p.Id));

            // The column keeps the apostrophe as given. The history value holds the SQL literal
            // form, wrapped in quotes with the inner quote doubled.
            Assert.True(p.DBUpdate(conn, null, "name", "nut's", ref err), err);
            Assert.Equal("nut's", TestSupport.Scalar("select name from gparts where id = " + p.Id));
            Assert.Equal("name<=>'nut''s'", TestSupport.Scalar("select value from history where itemid = " + p.Id + " order by id desc limit 1"));

            // Deleting the record also removes its history rows, so both counts drop to zero.
            Assert.True(p.DBDelete(conn, null, ref err), err);
            Assert.Equal(0, Count("gparts"));
            Assert.Equal(0, Count("history where itemid = " + p.Id));
        }

        [Fact]
        public void UpdateOfAnUnsavedRecordFails()
        {
            string err = "";
            var p = new Part();
            p.set("name", "x");
            // The record was never saved and has no id, so both the full update and the
            // single-column update return false and insert nothing.
            Assert.False(p.DBUpdate(conn, null, ref err));
            Assert.False(p.DBUpdate(conn, null, "name", "y", ref err));
            Assert.Equal(0, Count("gparts"));
        }

        [Fact]
        public void UpdateMessageCommitsAllOrNothing()
        {
            string err = "";
            var p = new Part();
            p.set("name", "gear");
            p.set("amount", 1);
            Assert.True(p.DBSave(conn, null, ref err), err);

            // The value array lines up with the column array by position, and both columns change
            // in one call.
            Assert.True(p.DBUpdateMessage(conn, new[] { "name", "amount" }, new object[] { "cog", 2 }));
            Assert.Equal("cog", TestSupport.Scalar("select name from gparts"));

            var shown = new List<string>();
            // The failing call below shows a message box. The timer answers it with OK and records
            // it in shown, so the test does not block.
            var timer = TestSupport.AnswerMessageBox(shown, () => DialogResult.OK);
            try
            {
                // no_such_column makes the update fail, and the name change to wheel must not be
                // kept either.
                Assert.False(p.DBUpdateMessage(conn, new[] { "name", "no_such_column" }, new object[] { "wheel", 3 }));
            }
            finally { timer.Stop(); }
            // Exactly one message is shown, and both columns keep the values from the successful
            // call, cog and 2.
            Assert.Single(shown);
            Assert.Equal("cog", TestSupport.Scalar("select name from gparts"));
            Assert.Equal(2, TestSupport.Scalar("select amount from gparts"));
        }

        [Fact]
        public void XmlCarriesValuesAndId()
        {
            var p = new Part();
            // The Id is set directly without saving, so ToXML needs no database to carry the id
            // and the values.
            p.Id = 12;
            p.set("name", "spring");
            p.set("amount", 4);
            p.set("price", 1.25);
            p.set("made", new DTime(new DateTime(2024, 3, 7)));
            // A null value is still written out: after reading back, note is present as a key.
            p.set("note", null);
            string xml = p.ToXML("part");

            var reader = new XmlTextReader(new StringReader(xml));
            // MoveToContent puts the reader on the part element before FromXML reads it.
            reader.MoveToContent();
            var q = new Part();
            string err = "";
            Assert.True(q.FromXML(reader, ref err), err);
            Assert.Equal(12u, q.Id);
            Assert.Equal("spring", q.getString("name"));
            // Types survive the round trip. The boxed int 4 and double 1.25 must equal the read
            // values, so a value coming back as text or another numeric type would fail.
            Assert.Equal(4, q.get("amount"));
            Assert.Equal(1.25, q.get("price"));
            Assert.Equal(new DateTime(2024, 3, 7), q.getDate("made").Value);
            Assert.True(q.DbValues.ContainsKey("note"));
        }
    }
}
