using System;

namespace SqLite
{
    /// <summary>
    /// Thrown by SqlLiteConnection and SqlLiteCommand whenever SQLite reports an error; the message
    /// is SQLite's own.
    /// </summary>
    public class SqlLiteException : Exception
    {
        public SqlLiteException(string message) : base(message)
        {
        }
    }
}
