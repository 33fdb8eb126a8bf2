/*
 * Tests SqlLiteBackupHelper's loading of a contacts file into its memory database, its copy to
 * another file, its write-back on close and its schema creation. The helper holds its memory
 * connection in a private static field, so each test clears that field through reflection and
 * disposes whatever connection a test leaves there. Each test also uses a fresh random folder
 * under the temp path. The small helpers open a short-lived connection per statement and use the
 * same memory connection string that was handed to the helper, so they read the helper's database.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using SqLite;
using Xunit;

namespace SqLite.Tests
{
    public class SqlLiteBackupHelperTests : IDisposable
    {
        /// <summary>
        /// If the field is renamed, GetField returns null and the constructor fails with
        /// NullReferenceException before any test runs.
        /// </summary>
        private static readonly FieldInfo MemoryConnection = typeof(SqlLiteBackupHelper).GetField("_toMemorydbConnection", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Each test gets its own instance, so each test works in its own folder and name clashes
        /// between files are avoided.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _memory = SqlLiteBackupHelper.GetTemporaryCloneDbConnectionString();

        public SqlLiteBackupHelperTests()
        {
            // The helper keeps one memory database per process; each test starts without one.
            MemoryConnection.SetValue(null, null);
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            var connection = (SqlLiteConnection)MemoryConnection.GetValue(null);
            if (connection != null)
            {
                connection.Dispose();
            }
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// CreateTablesInMemoryDbTest also works on a file path. NewContactsFile(2) gives a new
        /// file holding two rows that contain only defaults.
        /// </summary>
        private string NewContactsFile(int contacts)
        {
            var path = Path.Combine(_folder, Path.GetRandomFileName());
            SqlLiteBackupHelper.CreateTablesInMemoryDbTest(path);
            for (var i = 0; i < contacts; i++)
            {
                Execute(path, "INSERT INTO contacts DEFAULT VALUES");
            }
            return path;
        }

        private void Load(string path)
        {
            // Calls the four-argument overload the same way Program.Main does.
            SqlLiteBackupHelper.LoadSqlLiteDbInMemory(path, "Data Source=" + path, path, _memory);
        }

        private static void Execute(string connectionString, string sql)
        {
            using (var connection = new SqlLiteConnection(connectionString))
            {
                connection.Open();
                new SqlLiteCommand(sql) { Connection = connection }.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// COUNT(*) comes back from ExecuteScalar as a boxed int, so Assert.Equal(2, ...) compares
        /// equal values.
        /// </summary>
        private static object Scalar(string connectionString, string sql)
        {
            using (var connection = new SqlLiteConnection(connectionString))
            {
                connection.Open();
                return new SqlLiteCommand(sql) { Connection = connection }.ExecuteScalar();
            }
        }

        private static object CountContacts(string connectionString)
        {
            return Scalar(connectionString, "SELECT COUNT(*) FROM contacts");
        }

        [Fact]
        public void LoadCopiesTheFileIntoMemory()
        {
            Load(NewContactsFile(2));

            Assert.Equal(2, CountContacts(_memory));
        }

        [Fact]
        public void LoadCreatesAMissingFileWithTheContactsTable()
        {
            var path = Path.Combine(_folder, "contacts.db");

            Load(path);

            Assert.Equal(0, CountContacts(path));
            Assert.Equal(0, CountContacts(_memory));
        }

        [Fact]
        public void LoadWithAMissingFolderStartsWithAnEmptyContactsTable()
        {
            var path = Path.Combine(_folder, "missing", "contacts.db");

            Load(path);

            // Only the memory database is checked here; nothing is asserted about the file.
            Assert.Equal(0, CountContacts(_memory));
        }

        [Fact]
        public void LoadOfAFileThatIsNotADatabaseThrowsAndLeavesTheHelperUnloaded()
        {
            var path = Path.Combine(_folder, "contacts.db");
            // 1024 'x' characters are not a SQLite header, so the load fails. The second load then
            // shows the failure left no half-set memory connection.
            File.WriteAllText(path, new string('x', 1024));

            Assert.Throws<SqlLiteException>(() => Load(path));

            Load(NewContactsFile(1));
            Assert.Equal(1, CountContacts(_memory));
        }

        [Fact]
        public void PlainLoadCopiesTheFileIntoMemory()
        {
            SqlLiteBackupHelper.LoadSqlLiteDbInMemory(NewContactsFile(2), _memory);

            Assert.Equal(2, CountContacts(_memory));
        }

        [Fact]
        public void BackupFromMemCloneDbSavesRowsAddedAfterTheLoad()
        {
            var target = Path.Combine(_folder, "copy.db");
            Load(NewContactsFile(1));
            // The memory database now holds one loaded row and one added row, so the copy must
            // count 2.
            Execute(_memory, "INSERT INTO contacts DEFAULT VALUES");

            SqlLiteBackupHelper.BackupFromMemCloneDb(target);

            Assert.Equal(2, CountContacts(target));
        }

        [Fact]
        public void CloseDbInMemoryWritesRowsBackAndClosesTheMemoryDatabase()
        {
            var path = NewContactsFile(1);
            Load(path);
            Execute(_memory, "INSERT INTO contacts DEFAULT VALUES");

            SqlLiteBackupHelper.CloseDbInMemory(path, path);

            Assert.Equal(2, CountContacts(path));
            // The static field still holds the connection, but CloseDbInMemory has closed it.
            Assert.Equal(ConnectionState.Closed, ((SqlLiteConnection)MemoryConnection.GetValue(null)).State);
        }

        [Fact]
        public void CreateTablesInMemoryDbTestCreatesTheTableAndBothIndexes()
        {
            var path = Path.Combine(_folder, "contacts.db");

            SqlLiteBackupHelper.CreateTablesInMemoryDbTest(path);

            // INDEXED BY makes SQLite raise an error when the named index is absent, so a result
            // of 0 proves that both indexes exist.
            Assert.Equal(0, Scalar(path, "SELECT COUNT(*) FROM contacts INDEXED BY imId_index"));
            Assert.Equal(0, Scalar(path, "SELECT COUNT(*) FROM contacts INDEXED BY profile_index"));
        }

        [Fact]
        public void ConnectionsShareAMemoryDatabaseByItsNameOnly()
        {
            using (var connection = new SqlLiteConnection(_memory))
            {
                connection.Open();
                SqlLiteBackupHelper.CreateTablesInMemoryDbTest(_memory);

                Assert.Equal(0, new SqlLiteCommand("SELECT COUNT(*) FROM contacts") { Connection = connection }.ExecuteScalar());
                // A fresh string from GetTemporaryCloneDbConnectionString names a different memory
                // database, so the table created through _memory is not visible there.
                var error = Assert.Throws<SqlLiteException>(() => CountContacts(SqlLiteBackupHelper.GetTemporaryCloneDbConnectionString()));
                Assert.Equal("no such table: contacts", error.Message);
            }
        }
    }
}
