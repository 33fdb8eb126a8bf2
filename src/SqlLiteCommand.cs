using System;

namespace SqLite
{
    /// <summary>
    /// SQL text run on an open SqlLiteConnection; every SQLite error becomes a SqlLiteException with
    /// SQLite's message.
    /// </summary>
    public class SqlLiteCommand : IDisposable
    {
        private readonly string _sql;

        public SqlLiteCommand(string sql)
        {
            _sql = sql;
        }

        public SqlLiteConnection Connection { get; set; }

        /// <summary>
        /// Runs every statement of the text, in order, stopping at the first error.
        /// </summary>
        public void ExecuteNonQuery()
        {
            IntPtr error;
            if (SqLite3.sqlite3_exec(Connection.Handle, SqLite3.StringToPointer(_sql), IntPtr.Zero, IntPtr.Zero, out error) != SqLite3.SqlOk)
            {
                throw Error();
            }
        }

        /// <summary>
        /// The first column of the first row, or null when there is no row or the value is NULL.
        /// SqLite3 has no call for a blob's length, so a blob gives null too.
        /// </summary>
        public object ExecuteScalar()
        {
            IntPtr statement;
            IntPtr tail;
            if (SqLite3.sqlite3_prepare_v2(Connection.Handle, SqLite3.StringToPointer(_sql), -1, out statement, out tail) != SqLite3.SqlOk)
            {
                throw Error();
            }
            try
            {
                var result = SqLite3.sqlite3_step(statement);
                if (result == SqLite3.SqlDone)
                {
                    return null;
                }
                if (result != SqLite3.SqlRow)
                {
                    throw Error();
                }
                switch ((SqLite3.SqLiteDataTypes)SqLite3.sqlite3_column_type(statement, 0))
                {
                    case SqLite3.SqLiteDataTypes.Int:
                        return SqLite3.sqlite3_column_int(statement, 0);
                    case SqLite3.SqLiteDataTypes.Float:
                        return SqLite3.sqlite3_column_double(statement, 0);
                    case SqLite3.SqLiteDataTypes.Text:
                        return SqLite3.PointerToString(SqLite3.sqlite3_column_text(statement, 0));
                    default:
                        return null;
                }
            }
            finally
            {
                SqLite3.sqlite3_finalize(statement);
            }
        }

        private SqlLiteException Error()
        {
            return new SqlLiteException(SqLite3.PointerToString(SqLite3.sqlite3_errmsg(Connection.Handle)));
        }

        public void Dispose()
        {
        }
    }
}
