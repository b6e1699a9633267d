/*
 * Inserts and deletes rows of the history table for any Sql.HistoryObject, inside the caller's
 * connection and transaction. The object overload of UpdateItem reads id, type, value and
 * reference value from the item and hands them to the field overload, which adds one row;
 * RemoveItem deletes by item id and type. Each returns DB.ExecuteOnRow's result, with any error
 * text left in err.
 */
using System.Data;
using DORLAFEN;

namespace Common
{
    /// <summary>
    /// Writes the rows of table history for records of both layers.
    /// </summary>
    public class HistoryRecord
    {
        public static bool UpdateItem(Sql.HistoryObject item, IDbConnection conn, IDbTransaction tran, ref string err)
        {
            return UpdateItem(conn, tran, ref err, item.GetHistoryId(), item.GetHistoryType(), item.GetHistoryValue(), item.GetHistoryRefValue());
        }

        public static bool UpdateItem(IDbConnection conn, IDbTransaction tran, ref string err, uint id, uint type, string value, int refValue)
        {
            IDbCommand cmd = DB.Command("insert into history (itemid, type, value, refvalue) values (@itemid, @type, @value, @refvalue)",
                conn, tran, "itemid", id, "type", type, "value", value, "refvalue", refValue);
            return DB.ExecuteOnRow(cmd, ref err);
        }

        public static bool RemoveItem(Sql.HistoryObject item, IDbConnection conn, IDbTransaction tran, ref string err)
        {
            IDbCommand cmd = DB.Command("delete from history where itemid = @itemid and type = @type",
                conn, tran, "itemid", item.GetHistoryId(), "type", item.GetHistoryType());
            return DB.ExecuteOnRow(cmd, ref err);
        }
    }
}
