using System;
using SqLite;

namespace Example
{
    /// <summary>
    /// Loads a contacts database file into the in-memory database, prints how many contacts it
    /// holds, saves a copy to a second path when one is given, and writes the memory database back.
    /// Usage: Example.exe CONTACTS.db [COPY.db]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var path = args[0];
            var memory = SqlLiteBackupHelper.GetTemporaryCloneDbConnectionString();
            SqlLiteBackupHelper.LoadSqlLiteDbInMemory(path, "Data Source=" + path, path, memory);

            using (var connection = new SqlLiteConnection(memory))
            {
                connection.Open();
                var command = new SqlLiteCommand("SELECT COUNT(*) FROM contacts") { Connection = connection };
                Console.WriteLine(command.ExecuteScalar());
            }

            if (args.Length > 1)
            {
                SqlLiteBackupHelper.BackupFromMemCloneDb(args[1]);
            }

            SqlLiteBackupHelper.CloseDbInMemory(path, path);
        }
    }
}
