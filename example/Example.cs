/*
 * Starts the user-list editor: command-line arguments set DBUtils' server, database, user and
 * password, the program quits when the connection does not open, and a DictionaryForm over the
 * userlist table calls RefreshDictionary as it loads.
 */
using System;
using System.Windows.Forms;
using DORLAFEN;
using UI;

/// <summary>
/// Edits the user list: Example.exe server database user password
/// </summary>
static class Example
{
    [STAThread]
    static void Main(string[] args)
    {
        // Argument order is server, database, user, password.
        DBUtils.Server = args.Length > 0 ? args[0] : "127.0.0.1";
        DBUtils.UserId = args.Length > 2 ? args[2] : DBUtils.UserId;
        DBUtils.Password = args.Length > 3 ? args[3] : DBUtils.Password;
        DBUtils.DataBase = args.Length > 1 ? args[1] : "program_test";
        var conn = DBUtils.OpenConnection;
        if (DBUtils.Disconnected) return;

        var format = new TableFormat("userlist", "Users");
        format.AddFieldLabel("id", "id");
        format.AddFieldLabel("password", "SHA256");
        format.SetNotNullField("name");
        var form = new DictionaryForm(format, conn);
        form.Load += (s, e) => form.RefreshDictionary();
        Application.Run(form);
    }
}
