/*
 * Tests DORLAFEN's record layer against a MySQL dparts table. It covers a DBItem subclass that
 * creates, updates, saves and deletes itself while writing history rows, and the subclass's static
 * loaders. It also covers the DB, SqlFormat and SqlMacros helpers that run parameterized commands,
 * transactions and generated SQL text. Each test starts from an empty dparts with no history, with
 * sql.database.General opened on the test connection string. Values with quotes and backslashes
 * check that both parameterized and generated statements store them unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DORLAFEN;
using Xunit;
using Record = DORLAFEN.Record;

namespace Program.Tests
{
    /// <summary>
    /// A DBItem of table dparts with history type 5, as a program declares one.
    /// </summary>
    public class DPart : DBItem<DPart>
    {
        /// <summary>
        /// The table name is set in the static constructor, which runs only on first use of DPart
        /// itself.
        /// </summary>
        static DPart() { DBTable = "dparts"; }
        /// <summary>
        /// History rows written for this item carry type 5, which the History helper counts.
        /// </summary>
        public override uint GetHistoryType() { return 5; }
    }

    class ThrowingFactory : DBItemFactory<DPart>
    {
        /// <summary>
        /// Throws on every row, so loaders can be tested on a read that fails.
        /// </summary>
        public override DPart Create(IDataReader reader) { throw new InvalidCastException(); }
    }

    public class DorlafenRecordTests
    {
        IDbConnection conn;

        public DorlafenRecordTests()
        {
            // Each test begins with an empty dparts and no history rows at all.
            TestSupport.Exec("create table if not exists dparts (id int unsigned auto_increment primary key, name varchar(50), qty int unsigned, made datetime) default charset=utf8mb4",
                "truncate dparts", "delete from history");
            sql.database.General = new sql.database(TestSupport.ConnectionString);
            conn = sql.database.General.Open;
            // Static methods inherited from DBItem<DPart> and called as DPart.X don't run DPart's
            // static constructor. Creating an instance here does, so DBTable is set before LoadOne
            // or LoadAll is used.
            new DPart();
        }

        static object Scalar(string q) { return TestSupport.Scalar(q); }
        /// <summary>
        /// Counts history rows of type 5 for the given item id.
        /// </summary>
        static long History(uint id) { return Convert.ToInt64(Scalar("select count(*) from history where type = 5 and itemid = " + id)); }

        [Fact]
        public void ItemLifecycleWithHistory()
        {
            string err = "";
            var p = new DPart();
            p["name"] = "disk";
            p["qty"] = 2u;
            p["made"] = new DTime(new DateTime(2024, 3, 7, 14, 5, 9));
            // DBCreate inserts the row, sets Id from the new key and writes one history row.
            Assert.True(p.DBCreate(conn, null, ref err), err);
            Assert.True(p.Id > 0);
            Assert.Equal(1, History(p.Id));

            p["qty"] = 3u;
            // Three update forms (all fields, one field, and a dictionary) each add a history row,
            // so with the create the count reaches 4.
            Assert.True(p.DBUpdate(conn, null, ref err), err);
            Assert.True(p.DBUpdate(conn, null, "name", "o'ring\\x", ref err), err);
            Assert.True(p.DBUpdate(conn, null, new Dictionary<string, object> { { "qty", 9u } }, ref err), err);
            Assert.Equal("o'ring\\x", Scalar("select name from dparts where id = " + p.Id));
            Assert.Equal(9u, Scalar("select qty from dparts where id = " + p.Id));
            // The dictionary update also changes the in-memory value, not only the table.
            Assert.Equal(9u, p["qty"]);
            Assert.Equal(4, History(p.Id));

            var one = DPart.LoadOne(conn, p.Id);
            Assert.Equal("o'ring\\x", one.getString("name"));
            // The DTime written at create comes back through getDate as the same DateTime.
            Assert.Equal(new DateTime(2024, 3, 7, 14, 5, 9), one.getDate("made").Value);

            p["name"] = "plate";
            // DBSave on an item that already has an Id updates its row.
            Assert.True(p.DBSave(conn, null, ref err), err);
            Assert.Equal("plate", Scalar("select name from dparts where id = " + p.Id));

            Assert.True(p.DBDelete(conn, null, ref err), err);
            Assert.Null(DPart.LoadOne(conn, p.Id));
            // Deleting the item removes its history rows too.
            Assert.Equal(0, History(p.Id));
        }

        [Fact]
        public void UpdateOfAnUnsavedItemFails()
        {
            string err = "";
            var p = new DPart();
            p["name"] = "x";
            // With no Id set, both update forms return false.
            Assert.False(p.DBUpdate(conn, null, ref err));
            Assert.False(p.DBUpdate(conn, null, "name", "y", ref err));
        }

        [Fact]
        public void InsertUpdateAndLoaders()
        {
            string err = "";
            var p = new DPart();
            p["id"] = 40u;
            p["name"] = "first";
            // The first call inserts id 40; the second finds that id and updates name.
            Assert.True(p.DBInsertUpdate(conn, ref err), err);
            p["name"] = "second";
            Assert.True(p.DBInsertUpdate(conn, null, ref err), err);
            Assert.True(DPart.DBInsertUpdate("dparts", Record.Create("id", 41u, "name", "third", "qty", 1u), conn, null, ref err), err);
            // The trailing array lists the columns updated on a duplicate key, so qty becomes 2
            // while name keeps "third".
            Assert.True(DPart.DBInsertUpdate("dparts", Record.Create("id", 41u, "name", "fourth", "qty", 2u), conn, null, ref err, new[] { "qty" }), err);
            Assert.Equal("second", Scalar("select name from dparts where id = 40"));
            Assert.Equal("third", Scalar("select name from dparts where id = 41"));
            Assert.Equal(2u, Scalar("select qty from dparts where id = 41"));

            var all = new DPart.List_t();
            Assert.True(DPart.LoadAll(sql.database.General, all, null));
            Assert.Equal(2, all.Count);
            var some = new DPart.List_t();
            Assert.True(DPart.LoadList(sql.database.General, "select * from dparts where id = 41", some, null));
            Assert.Equal("third", some.Single().getString("name"));
            var dict = new DPart.Dict_t();
            // LoadDict keys the items by id.
            Assert.True(DPart.LoadDict(DB.Select("select * from dparts", conn), dict));
            Assert.Equal("second", dict[40].getString("name"));
            var none = new DPart.List_t();
            // A failing select returns false and adds nothing to the list.
            Assert.False(DPart.LoadList(DB.Select("select * from no_such_table", conn), none));
            Assert.Empty(none);
            // a row that throws while read leaves the connection free for the next command
            Assert.False(DPart.LoadList(DB.Select("select * from dparts", conn), none, new ThrowingFactory()));
            Assert.True(DPart.LoadList(DB.Select("select * from dparts", conn), none));
        }

        [Fact]
        public void DBCommandHelpers()
        {
            string err = "";
            // DB.Command takes parameter names and values in alternating pairs after the
            // transaction argument.
            var cmds = new List<IDbCommand>
            {
                DB.Command("insert into dparts (name, made) values (@n, @m)", conn, null, "n", "a", "m", new DateTime(2024, 3, 7)),
                DB.Command("insert into dparts (name, qty) values (@n, @q)", conn, null, "n", "b", "q", 7u),
            };
            // Both commands run in one transaction.
            Assert.True(DB.ExecuteInTran(conn, cmds, ref err), err);
            // A dictionary supplies the parameters of a single statement.
            Assert.True(DB.ExecuteInTran(conn, "update dparts set qty = @q where name = @n", new Dictionary<string, object> { { "q", 8u }, { "n", "a" } }, ref err), err);
            Assert.True(DB.ExecuteInTran(conn, "update dparts set name = 'c' where name = 'b'", ref err), err);
            // ExecuteOnList runs the statement once per Record, binding @name from each record's
            // field of that name.
            Assert.True(DB.ExecuteOnList(conn, null, "insert into dparts (name) values (@name)", new List<Record> { Record.Create("name", "d"), Record.Create("name", "e") }, ref err), err);
            // This overload takes no connection or transaction.
            Assert.True(DB.ExecuteOnRow("update dparts set qty = 1 where name = 'e'", ref err), err);
            // a stays, b was renamed to c, and d and e came from the list, giving "a,c,d,e".
            Assert.Equal("a,c,d,e", Scalar("select group_concat(name order by name) from dparts"));
            Assert.Equal(8u, Scalar("select qty from dparts where name = 'a'"));
            Assert.Equal(new DateTime(2024, 3, 7), Scalar("select made from dparts where name = 'a'"));
            Assert.Equal(1u, Scalar("select qty from dparts where name = 'e'"));

            // The last argument "id" is the key column; InsertRow puts the generated value into
            // id.
            var insert = DB.InsertCommand(conn, null, "dparts", Record.Create("id", 0u, "name", "g", "qty", 4u, "made", new DateTime(2024, 3, 7, 14, 5, 9)), "id");
            long id = 0;
            Assert.True(DB.InsertRow(insert, ref id, ref err), err);
            var back = new DPart.List_t();
            Assert.True(DPart.LoadList(DB.Select("select * from dparts where id = " + id, conn), back));
            Assert.Equal(4u, back.Single()["qty"]);
            Assert.Equal(new DateTime(2024, 3, 7, 14, 5, 9), back.Single().getDate("made").Value);

            // The second command fails, so the transaction undoes the first. No row 'f' remains,
            // and err names the missing table.
            var failing = new List<IDbCommand> { DB.Command("insert into dparts (name) values ('f')", conn, null), DB.Command("insert into nowhere values (1)", conn, null) };
            Assert.False(DB.ExecuteInTran(conn, failing, ref err));
            Assert.Contains("nowhere", err);
            Assert.Equal(0L, Convert.ToInt64(Scalar("select count(*) from dparts where name = 'f'")));
        }

        [Fact]
        public void GeneratedStatementsLeaveTheirRows()
        {
            string err = "";
            var rows = new List<Record> { Record.Create("id", 1u, "name", "it's", "qty", 1u), Record.Create("id", 2u, "name", "back\\slash", "qty", 2u) };
            // InsertBulkQuery writes literal values into one statement; the quote and backslash
            // must come through the escaping unchanged.
            Assert.True(DB.ExecuteOnRow(conn, null, SqlFormat.InsertBulkQuery("dparts", rows, ""), ref err), err);
            Assert.Equal("it's", Scalar("select name from dparts where id = 1"));
            Assert.Equal("back\\slash", Scalar("select name from dparts where id = 2"));

            rows[0]["qty"] = 10u;
            // The third argument lists the columns inserted and the fourth those updated on a
            // duplicate key. The second call shows that the list may contain spaces.
            Assert.True(DB.ExecuteOnRow(conn, null, SqlFormat.InsertUpdateBulkQuery("dparts", rows, "id,name,qty", "qty", ""), ref err), err);
            Assert.Equal(10u, Scalar("select qty from dparts where id = 1"));
            rows[0]["qty"] = 11u;
            Assert.True(DB.ExecuteOnRow(conn, null, SqlFormat.InsertUpdateBulkQuery("dparts", rows, "id,name,qty", "qty, name", ""), ref err), err);
            Assert.Equal(11u, Scalar("select qty from dparts where id = 1"));

            var many = Enumerable.Range(3, 5).Select(i => Record.Create("id", (uint)i, "name", "n" + i)).ToList();
            // Five records in batches of 2 give 3 statements of 2, 2 and 1 rows. With the 2 rows
            // above, the table holds 7.
            var queries = SqlFormat.InsertBulkQueries("dparts", many, "", 2);
            Assert.Equal(3, queries.Length);
            Assert.True(DB.ExecuteOnRowMessage(conn, queries));
            Assert.Equal(7L, Convert.ToInt64(Scalar("select count(*) from dparts")));

            // Only the listed field, name, is written. Row 3 had no qty and it stays NULL,
            // although the record carries 5.
            Assert.True(DB.ExecuteOnRow(conn, null, DB.Format.UpdateFieldsQuery("dparts", Record.Create("name", "q'\\", "qty", 5u), 3, "name"), ref err), err);
            Assert.Equal("q'\\", Scalar("select name from dparts where id = 3"));
            Assert.Equal(DBNull.Value, Scalar("select qty from dparts where id = 3"));

            // Here only qty is listed, so name keeps "n4".
            Assert.True(DB.ExecuteOnRow(conn, null, SqlMacros.UpdateFieldsQuery("dparts", Record.Create("name", "m'\\", "qty", 6u), 4, "qty"), ref err), err);
            Assert.Equal("n4", Scalar("select name from dparts where id = 4"));
            Assert.Equal(6u, Scalar("select qty from dparts where id = 4"));

            var listed = new List<Record> { Record.Create("n", "p1", "q", 1u), Record.Create("n", "p2", "q", 2u) };
            Assert.True(DB.ExecuteOnList(conn, null, "insert into dparts (name, qty) values (@n, @q)", listed, ref err), err);
            Assert.Equal(2u, Scalar("select qty from dparts where name = 'p2'"));

            var format = new TableFormat("dparts", "Parts");
            format.FieldTypes["made"] = TableFormat.Type.DateTime;
            // FieldTypes marks made as DateTime, so Value formats the date as a literal the column
            // accepts.
            Assert.True(DB.ExecuteOnRow(conn, null, "update dparts set made = " + DB.Format.Value(new DateTime(2024, 3, 9), "made", format) + " where id = 4", ref err), err);
            Assert.Equal(new DateTime(2024, 3, 9), Scalar("select made from dparts where id = 4"));

            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under de-DE the decimal separator is a comma. The generated text must still carry
            // 7.6, so the unsigned int column stores it rounded to 8.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.True(DB.ExecuteOnRow(conn, null, SqlMacros.UpdateFieldsQuery("dparts", Record.Create("qty", 7.6), 4, "qty"), ref err), err);
                Assert.Equal(8u, Scalar("select qty from dparts where id = 4"));
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }

            long id = 0;
            // QueryCommand wraps the generated insert text in a command so InsertRow can return
            // the new id.
            var insert = SqlMacros.InsertQuery("dparts", Record.Create("id", 0u, "name", "x'\\y", "made", new DTime(new DateTime(2024, 3, 7, 14, 5, 9))), "id");
            Assert.True(DB.InsertRow(DB.QueryCommand(insert, conn, null), ref id, ref err), err);
            Assert.Equal("x'\\y", Scalar("select name from dparts where id = " + id));
            Assert.Equal(new DateTime(2024, 3, 7, 14, 5, 9), Scalar("select made from dparts where id = " + id));
        }
    }
}
