/*
 * Opens the SQLite database at the path IDatabaseAccess gives, makes sure the Accounts table
 * exists, and lets callers read every token row or delete them all.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace SyreRix.SharedKernel.DatabaseServices
{
    /// <summary>
    /// The accounts table of the app's old versions, kept only to exchange its tokens.
    /// </summary>
    public class AccountDatabaseService : IDisposable
    {
        readonly SQLiteConnection _connection;

        public AccountDatabaseService(IDatabaseAccess databaseAccess)
        {
            // The connection opens here and is closed only by Dispose.
            _connection = new SQLiteConnection(databaseAccess.DatabasePath());
            // CreateTable adds the table only when it is missing, so a new database reads as an
            // empty list rather than failing.
            _connection.CreateTable<AccountItem>();
        }

        public IEnumerable<AccountItem> ReadAllItems()
        {
            // ToList reads all rows at once, so the result stays usable after DeleteAllItems or
            // Dispose.
            return _connection.Table<AccountItem>().ToList();
        }

        public void DeleteAllItems()
        {
            _connection.DeleteAll<AccountItem>();
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }

    [Table("Accounts")]
    public class AccountItem
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public string Token { get; set; }
    }
}
