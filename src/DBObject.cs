/*
 * Concrete IdObject for rows that need no setup: InitMembers always succeeds, and Read fills every
 * member from the reader through ReadAllMembers.
 */
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using System.Data;
using System.Windows.Forms;

public class DBObject : Sql.IdObject<DBObject>
{
    public override bool InitMembers(IDbConnection conn, IDbTransaction tran)
    {
        return true;
    }
    public override bool Read(IDataReader r)
    {
        return ReadAllMembers(r);
    }
}
