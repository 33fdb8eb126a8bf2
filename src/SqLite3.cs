/*
 * Declares the native SQLite entry points and the open-flag and result constants used with them,
 * plus helpers that move text between managed strings and unmanaged memory. StringToPointer
 * encodes a string as UTF-8 into a zero-terminated block from the process heap, fit for the IntPtr
 * query parameters of sqlite3_exec and sqlite3_prepare_v2. PointerToString reads a zero-terminated
 * buffer back, sizing it in bytes through GetPointerLenght and lstrlen.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SqLite
{
    public class SqLite3
    {
        /// <summary>
        /// Bit flags for sqlite3_open_v2, combined with OR; for example SqliteOpenReadWrite |
        /// SqliteOpenCreate gives 0x6, opening read-write and creating the file when it is absent.
        /// </summary>
        public const int SqliteOpenReadonly = 0x00000001;
        public const int SqliteOpenReadWrite = 0x00000002;
        public const int SqliteOpenCreate = 0x00000004;
        public const int SqliteOpenDeleteonclose = 0x00000008;
        public const int SqliteOpenExclusive = 0x00000010;
        public const int SqliteOpenAutoproxy = 0x00000020;
        public const int SqliteOpenUri = 0x00000040;
        public const int SqliteOpenMainDb = 0x00000100;
        public const int SqliteOpenTempDb = 0x00000200;
        public const int SqliteOpenTransientDb = 0x00000400;
        public const int SqliteOpenMainJournal = 0x00000800;
        public const int SqliteOpenTempJournal = 0x00001000;
        public const int SqliteOpenSubjournal = 0x00002000;
        public const int SqliteOpenMasterJournal = 0x00004000;
        public const int SqliteOpenNomutex = 0x00008000;
        public const int SqliteOpenFullmutex = 0x00010000;
        public const int SqliteOpenSharedcache = 0x00020000;
        public const int SqliteOpenPrivatecache = 0x00040000;
        public const int SqliteOpenWal = 0x00080000;

        /// <summary>
        /// sqlite3_step returns SqlRow (100) while a row is ready and SqlDone (101) once the
        /// statement has finished; SqlOk (0) is the success code of the other calls.
        /// </summary>
        public const int SqlOk = 0;
        public const int SqlRow = 100;
        public const int SqlDone = 101;

        /// <summary>
        /// Values match the codes sqlite3_column_type returns, so its result can be cast straight
        /// to this enum.
        /// </summary>
        public enum SqLiteDataTypes
        {
            Int = 1,
            Float = 2,
            Text = 3,
            Blob = 4,
            Null = 5
        }

        /// <summary>
        /// With flags 0 the block is not zeroed, and a failure yields a zero pointer rather than an
        /// exception.
        /// </summary>
        [DllImport("kernel32")]
        public static extern IntPtr HeapAlloc(IntPtr heap, uint flags, uint bytes);
		[DllImport("kernel32")]
		public static extern IntPtr GetProcessHeap();
        /// <summary>
        /// Under the default character set this binds to the ANSI form, which counts bytes before
        /// the first zero byte; PointerToString needs exactly that byte count for UTF-8 text.
        /// </summary>
        [DllImport("kernel32")]
        public static extern int lstrlen([In] IntPtr str);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_open([In]IntPtr fileName, out IntPtr database);

        /// <summary>
        /// The file name is marshalled as UTF-8; a null vfs selects SQLite's default VFS.
        /// </summary>
        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_open_v2([In, MarshalAs(UnmanagedType.LPUTF8Str)]string filename, out IntPtr db, [In]int flags, [In]string vfs);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_close(IntPtr database);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_exec(IntPtr database, [In]IntPtr query, IntPtr callback, IntPtr arguments, out IntPtr error);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr sqlite3_errmsg(IntPtr database);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr sqlite3_errstr(int errorCode);


        /// <summary>
        /// A negative length makes SQLite read the query up to its terminating zero, which
        /// StringToPointer writes; tail receives a pointer to any text after the first statement.
        /// </summary>
        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_prepare_v2(IntPtr database, [In]IntPtr query, int length, out IntPtr statement, out IntPtr tail);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_step(IntPtr statement);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_column_count(IntPtr statement);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr sqlite3_column_name(IntPtr statement, int columnNumber);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_column_type(IntPtr statement, int columnNumber);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_column_int(IntPtr statement, int columnNumber);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern double sqlite3_column_double(IntPtr statement, int columnNumber);

        /// <summary>
        /// The UTF-8 pointer belongs to SQLite and stays valid only until the next step or finalize
        /// on the statement, so read it with PointerToString before then.
        /// </summary>
        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr sqlite3_column_text(IntPtr statement, int columnNumber);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr sqlite3_column_blob(IntPtr statement, int columnNumber);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr sqlite3_column_table_name(IntPtr statement, int columnNumber);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_finalize(IntPtr handle);

        /// <summary>
        /// EntryPoint maps the native sqlite3_last_insert_rowid to this managed name; the library
        /// name without an extension resolves to sqlite3.dll on Windows.
        /// </summary>
        [DllImport("sqlite3", EntryPoint = "sqlite3_last_insert_rowid", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int64 LastInsertRowid(IntPtr db);

        [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_db_release_memory(IntPtr db);

        /// <summary>
        /// SqlLiteBackupHelper.CloseDbInMemory calls this after closing the memory connection and
        /// throws on any result other than SqlOk.
        /// </summary>
        [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_shutdown();

        [DllImport("sqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_os_end();

        /// <summary>
        /// Null gives IntPtr.Zero. Otherwise one extra byte is allocated for the terminator: "é"
        /// encodes to 2 bytes, 3 are allocated, bytes 0 and 1 are copied, and byte 2 is set to 0.
        /// The block is not released here.
        /// </summary>
        public static IntPtr StringToPointer(string str)
        {
            if (str == null)
            {
                return IntPtr.Zero;
            }

            var enc = Encoding.UTF8;

            var bytes = enc.GetBytes(str);
            var len = bytes.Length + 1;
            IntPtr ptr = HeapAlloc(GetProcessHeap(), 0, (uint)len);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            Marshal.WriteByte(ptr, bytes.Length, 0);
            return ptr;
        }

        /// <summary>
        /// A zero pointer gives null. The length is counted in bytes, so the buffer 68 69 00 yields
        /// len 2 and the string "hi", and multi-byte UTF-8 sequences decode as whole characters.
        /// </summary>
        public static string PointerToString(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return null;
            var enc = Encoding.UTF8;

            int len = GetPointerLenght(ptr);

            var bytes = new byte[len];

            Marshal.Copy(ptr, bytes, 0, len);
            return enc.GetString(bytes, 0, len);
        }

        public static int GetPointerLenght(IntPtr ptr)
        {
            // A zero pointer returns 0 without calling lstrlen.
            if (ptr == IntPtr.Zero) return 0;
            return lstrlen(ptr);
        }
    }
}
