using System;
using System.Data;

namespace SqLite
{
    /// <summary>
    /// One native sqlite3 connection. The connection string is a file path, which is created when
    /// absent, or a SQLite URI; "path:?options", as GetTemporaryCloneDbConnectionString returns it,
    /// is opened as the URI "file:path:?options".
    /// </summary>
    public class SqlLiteConnection : IDisposable
    {
        public SqlLiteConnection(string connectionString)
        {
            ConnectionString = connectionString;
            State = ConnectionState.Closed;
        }

        public string ConnectionString { get; private set; }

        public IntPtr Handle { get; private set; }

        public ConnectionState State { get; private set; }

        /// <summary>
        /// Opening again closes the previous handle first, so a retried open leaks none.
        /// </summary>
        public void Open()
        {
            Close();
            var fileName = ConnectionString.IndexOf(":?", StringComparison.Ordinal) > 0 ? "file:" + ConnectionString : ConnectionString;
            IntPtr db;
            var result = SqLite3.sqlite3_open_v2(fileName, out db, SqLite3.SqliteOpenReadWrite | SqLite3.SqliteOpenCreate | SqLite3.SqliteOpenUri, null);
            if (result != SqLite3.SqlOk)
            {
                var message = SqLite3.PointerToString(SqLite3.sqlite3_errmsg(db));
                SqLite3.sqlite3_close(db);
                throw new SqlLiteException(message);
            }
            Handle = db;
            State = ConnectionState.Open;
        }

        public void Close()
        {
            if (State == ConnectionState.Open)
            {
                SqLite3.sqlite3_close(Handle);
                Handle = IntPtr.Zero;
                State = ConnectionState.Closed;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
