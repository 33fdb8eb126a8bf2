/*
 * Keeps one process-wide connection, held in a static field, to an in-memory SQLite database that
 * mirrors a file database with a contacts table, and copies between them with the native
 * online-backup calls. LoadSqlLiteDbInMemory first prepares the file's folder, permissions and
 * schema through CheckDb. It then opens the file and memory connections and copies file to memory,
 * or creates the schema in memory when no file exists. BackupFromMemCloneDb and CloseDbInMemory
 * write the memory database back to a file; CloseDbInMemory also closes it and shuts SQLite down.
 * Many steps are best-effort: the Execute overloads either swallow errors or retry within a time
 * limit.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

// ReSharper disable ObjectCreationAsStatement

namespace SqLite
{
    public class SqlLiteBackupHelper
    {
        /// <summary>
        /// Set only by the LoadSqlLiteDbInMemory overloads, and only while it is null, so once it
        /// is set later load calls do nothing; the write-back methods read it.
        /// </summary>
        private static SqlLiteConnection _toMemorydbConnection;
        /// <summary>
        /// Taken only around schema creation in CreateTablesInMemoryDb, so concurrent calls create
        /// tables one at a time.
        /// </summary>
        private static readonly object Locker = new object();

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_backup_init(IntPtr destDb, byte[] destname, IntPtr srcDb, byte[] srcname);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_backup_step(IntPtr backup, int pages);

        [DllImport("sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_backup_finish(IntPtr backup);

        /// <summary>
        /// Copies the whole "main" database of source over the "main" database of destination: a
        /// page count of -1 copies every page in one step, and finish releases the backup object.
        /// </summary>
        private static void Backup(SqlLiteConnection source, SqlLiteConnection destination)
        {
            var backup = sqlite3_backup_init(destination.Handle, Encoding.UTF8.GetBytes("main"), source.Handle, Encoding.UTF8.GetBytes("main"));
            sqlite3_backup_step(backup, -1);
            sqlite3_backup_finish(backup);
        }

        /// <summary>
        /// Acts only when no file exists at path. It creates an empty file, runs the contacts
        /// schema through System.Data.SQLite on sourceconnectionString, and resets the attributes
        /// to Normal. Every exception is swallowed, so callers cannot assume the schema exists
        /// afterwards.
        /// </summary>
        private static void CreateDb(string path, string sourceconnectionString)
        {
            if (!File.Exists(path))
            {
                try
                {
                    using (var identity = WindowsIdentity.GetCurrent())
                    using (identity.Impersonate())
                    {
                        SQLiteConnection.CreateFile(path);

                        // Formatting with "contacts" gives the same script as GetCreateTableSql,
                        // one table and two indexes run as a single batch.
                        var sql = string.Format("CREATE TABLE {0} (id INTEGER PRIMARY KEY AUTOINCREMENT,imId CHAR(128),profileName CHAR(128),resource CHAR(128),name CHAR(128),groupName CHAR(128),hasPGP TINYINT,awaitingPgpExchange TINYINT,pKeyFingerprint CHAR(128),pKeyData TEXT,subscr CHAR(32),hasMessages TINYINT,comments TEXT,ignore TINYINT);  CREATE INDEX imId_index ON contacts(imId);  CREATE INDEX profile_index ON contacts(ProfileName);", "contacts");
                        ExecuteNonQuery(sourceconnectionString, sql);
                        File.SetAttributes(path, FileAttributes.Normal);
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        private static void ExecuteMemDbNonQuery(string connectionString, string sql)
        {
            ExecuteMemDbNonQuery(connectionString, new SqlLiteCommand(sql));
        }

        /// <summary>
        /// Opens a fresh connection for each call and then disposes both it and the command, so a
        /// command passed in cannot be reused.
        /// </summary>
        private static void ExecuteMemDbNonQuery(string connectionString, SqlLiteCommand command)
        {
            using (var conn = new SqlLiteConnection(connectionString))
            {
                conn.Open();
                command.Connection = conn;
                using (command)
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Public entry point to CreateTablesInMemoryDb, which takes the lock.
        /// </summary>
        public static void CreateTablesInMemoryDbTest(string connectionString)
        {
            CreateTablesInMemoryDb(connectionString);
        }

        /// <summary>
        /// Shared by the in-memory creation path and by the checkTable fallback in
        /// LoadSqlLiteDbInMemory.
        /// </summary>
        private static string GetCreateTableSql()
        {
            return
                "CREATE TABLE contacts (id INTEGER PRIMARY KEY AUTOINCREMENT,imId CHAR(128),profileName CHAR(128),resource CHAR(128),name CHAR(128),groupName CHAR(128),hasPGP TINYINT,awaitingPgpExchange TINYINT,pKeyFingerprint CHAR(128),pKeyData TEXT,subscr CHAR(32),hasMessages TINYINT,comments TEXT,ignore TINYINT);  CREATE INDEX imId_index ON contacts(imId);  CREATE INDEX profile_index ON contacts(ProfileName);";
        }

        private static void CreateTablesInMemoryDb(string connectionString)
        {
            var sql = GetCreateTableSql();
            lock (Locker)
            {
                ExecuteMemDbNonQuery(connectionString, sql);
            }
        }

        /// <summary>
        /// Same open, run and dispose pattern as ExecuteMemDbNonQuery, but with System.Data.SQLite
        /// types; returns the affected-row count reported by ExecuteNonQuery.
        /// </summary>
        private static int ExecuteNonQuery(string connectionString, SQLiteCommand command)
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                command.Connection = conn;
                using (command)
                {
                    return command.ExecuteNonQuery();
                }
            }
        }

        private static int ExecuteNonQuery(string connectionString, string sql)
        {
            return ExecuteNonQuery(connectionString, new SQLiteCommand(sql));
        }

        /// <summary>
        /// Runs a best-effort step: every exception is discarded, including ones thrown by nested
        /// calls.
        /// </summary>
        private static void Execute(Action action)
        {
            try
            {
                action.Invoke();
            }
// ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
        }

        /// <summary>
        /// Probes with the supplied query; any exception, not only a missing table, reads as false.
        /// </summary>
        private static bool IsTableExists(SqlLiteCommand cmd)
        {
            try
            {
                cmd.ExecuteScalar();
                return true;
            }
// ReSharper disable once EmptyGeneralCatchClause
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing once the static memory connection exists. If opening or checking the file
        /// connection throws SqlLiteException and no file exists at pathToDbFile, the schema is
        /// created in memory. If the file does exist, the open and check are retried up to 3 times
        /// within 500 ms, and the file is then copied into memory. Both branches end with
        /// checkTable on the memory connection, so the contacts table exists there.
        /// </summary>
        public static void LoadSqlLiteDbInMemory(string pathToDbFile, string sourceDataSourceConnectionString, string sourceConnectionString, string destinationConnectionString)
        {
            // Probes the contacts table with COUNT(*) and runs the schema script when the probe
            // fails.
            Action<SqlLiteConnection> checkTable = delegate(SqlLiteConnection connection)
            {
                var cmd = new SqlLiteCommand("SELECT COUNT(*) FROM contacts")
                {
                    Connection = connection
                };
                if (!IsTableExists(cmd))
                {
                    cmd = new SqlLiteCommand(GetCreateTableSql())
                    {
                        Connection = connection
                    };
                    cmd.ExecuteNonQuery();
                }
            };
            // Adjusts folder and file permissions and creates the file if it is absent; failures
            // are ignored so loading goes on.
            Execute(() => CheckDb(pathToDbFile, sourceDataSourceConnectionString));

            if (_toMemorydbConnection == null)
            {
                using (var conn = new SqlLiteConnection(sourceConnectionString))
                {
                    // Stays true unless the failure happens while no file is on disk.
                    var fileExist = true;
                    try
                    {
                        conn.Open();
                        checkTable(conn);
                    }
                    catch (SqlLiteException)
                    {
                        if (!File.Exists(pathToDbFile))
                        {
                            fileExist = false;
                        }
                        else
                        {
                            // If every attempt fails or 500 ms pass, the last exception or a
                            // TimeoutException propagates out of this method.
                            Execute(() =>
                            {
                                conn.Open();
                                checkTable(conn);
                                return true;
                            }, 500, 3);
                        }
                    }
                    var memoryConnection = new SqlLiteConnection(destinationConnectionString);

                    // Up to 5 open attempts within a 200 ms wait; the field is set only once it is open.
                    Execute(() =>
                    {
                        memoryConnection.Open();
                        return true;
                    }, 200, 5);
                    _toMemorydbConnection = memoryConnection;

                    if (!fileExist)
                    {
                        // Creates the schema through a separate short-lived connection on
                        // destinationConnectionString rather than through _toMemorydbConnection.
                        CreateTablesInMemoryDb(destinationConnectionString);
                    }
                    else
                    {
                        // Overwrites the memory database with the file's contents.
                        Backup(conn, _toMemorydbConnection);
                    }

                    checkTable(_toMemorydbConnection);
                }
            }
        }

        /// <summary>
        /// Returns the function's result, or throws the exception TryExecute reported: the final
        /// attempt's failure or a TimeoutException.
        /// </summary>
        private static T Execute<T>(Func<T> func, int timeoutMilliseconds, int maxAttempts)
        {
            T t;
            Exception e;
            TryExecute(func,timeoutMilliseconds,maxAttempts,out t, out e);
            if(e!=null)throw e;
            return t;
        }

        /// <summary>
        /// Runs func on a pool task and retries after each exception until it succeeds or
        /// maxAttempts failures occur. With maxAttempts 3 and three failures the counter goes 3, 2,
        /// 1, 0, and the third exception is rethrown, faulting the task. A success sets the counter
        /// to 0 to end the loop. The wait covers the whole series, not each attempt.
        /// </summary>
        private static bool TryExecute<T>(Func<T> func, int timeoutMilliseconds, int maxAttempts, out T result, out Exception e)
        {
            var isSucess = false;
            var value = default(T);
            e = null;
            var task = Task.Factory.StartNew(() =>
            {
                do
                {
                    try
                    {
                        value = func();
                        maxAttempts = 0;
                    }
                    catch
                    {
                        maxAttempts--;
                        if (maxAttempts == 0)
                        {
                            throw;
                        }
                    }
                } while (maxAttempts != 0);
            });
            try
            {
                // If the wait expires, e becomes a TimeoutException and false is returned. A
                // faulted task makes Wait throw AggregateException, whose inner exception is the
                // one rethrown by the final attempt.
                task.Wait(timeoutMilliseconds);
                if (!task.IsCompleted) e = new TimeoutException();
                else isSucess = true;
            }
            catch (AggregateException aggregateException)
            { e = aggregateException.InnerException; }
            result = value;
            return isSucess;
        }

        /// <summary>
        /// Does nothing if the file is absent. Otherwise it builds a new security descriptor
        /// granting the current user full control, falling back to the domain name when no identity
        /// name is available, applies it to the file and resets the attributes to Normal.
        /// </summary>
        private static void SetFileAccessControl(string pathToDbFile)
        {
            if (File.Exists(pathToDbFile))
            {
                var file = new FileInfo(pathToDbFile);
                var fileSecurity = new FileSecurity();
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var userName = identity != null ? (identity.Name ?? Environment.UserDomainName) : Environment.UserDomainName;
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(userName,
                        FileSystemRights.FullControl,
                        InheritanceFlags.None,
                        PropagationFlags.None,
                        AccessControlType.Allow));

                    // The two inherit-only rules are added through Execute, so an error from
                    // either is ignored and the descriptor is still applied.
                    Execute(() => fileSecurity.AddAccessRule(new FileSystemAccessRule(userName,
                        FileSystemRights.FullControl,
                        InheritanceFlags.ObjectInherit,
                        PropagationFlags.InheritOnly,
                        AccessControlType.Allow)));

                    Execute(() => fileSecurity.AddAccessRule(new FileSystemAccessRule(userName,
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit,
                        PropagationFlags.InheritOnly,
                        AccessControlType.Allow)));

                    file.SetAccessControl(fileSecurity);
                }
                File.SetAttributes(pathToDbFile, FileAttributes.Normal);
            }
        }

        /// <summary>
        /// Reads the folder's existing rules and adds an inherit-only full-control rule, so it
        /// applies to files and subfolders inside the folder but not to the folder itself.
        /// </summary>
        private static void SetDirectoryAccessControl(string folderPath)
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                var userName = identity != null ? (identity.Name ?? Environment.UserDomainName) : Environment.UserDomainName;
                var sd = Directory.GetAccessControl(folderPath);
                sd.AddAccessRule(new FileSystemAccessRule(userName,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.InheritOnly,
                    AccessControlType.Allow));
                Directory.SetAccessControl(folderPath, sd);
            }
        }

        /// <summary>
        /// Every permission step runs inside Execute, so any failure there is ignored; the file is
        /// then created with the schema only when it does not exist.
        /// </summary>
        private static void CheckDb(string pathToDbFile, string sourceDataSourceConnectionString)
        {
            Execute(() =>
            {
                var dirPath = Path.GetDirectoryName(pathToDbFile);
                if (!string.IsNullOrEmpty(dirPath) && Directory.Exists(dirPath))
                {
                    var dInfo = new DirectoryInfo(dirPath);
                    // Clears only the ReadOnly bit and leaves the other attributes as they were.
                    dInfo.Attributes &= ~FileAttributes.ReadOnly;
                    Execute(() => SetDirectoryAccessControl(dirPath));
                }
                Execute(() => SetFileAccessControl(pathToDbFile));
            });
            if (!File.Exists(pathToDbFile))
            {
                CreateDb(pathToDbFile, sourceDataSourceConnectionString);
            }
        }

        /// <summary>
        /// Shorter load path with no permission work, retries or table checks, so errors from
        /// opening either connection propagate. Like the other overload, it does nothing once the
        /// static connection is set.
        /// </summary>
        public static void LoadSqlLiteDbInMemory(string sourceConnectionString, string destinationConnectionString)
        {
            if (_toMemorydbConnection == null)
            {
                using (var conn = new SqlLiteConnection(sourceConnectionString))
                {
                    conn.Open();

                    var memoryConnection = new SqlLiteConnection(destinationConnectionString);
                    memoryConnection.Open();
                    _toMemorydbConnection = memoryConnection;

                    Backup(conn, _toMemorydbConnection);
                }
            }
        }

        /// <summary>
        /// Walks three private fields of a System.Data.SQLite connection to reach its native
        /// handle; a missing field name makes GetField return null, and the following GetValue call
        /// then throws.
        /// </summary>
        private static IntPtr GetConnectionHandle(SQLiteConnection source)
        {
            var sqliteBase = GetPrivateFieldValue(source, "_sql");
            var connectionHandle = GetPrivateFieldValue(sqliteBase, "_sql");
            return (IntPtr)GetPrivateFieldValue(connectionHandle, "handle");
        }

        private static object GetPrivateFieldValue(object instance, string fieldName)
        {
            var info = instance.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            return info.GetValue(instance);
        }

        /// <summary>
        /// Writes the memory database into the file on targetConnectionString, closes the memory
        /// connection and shuts SQLite down, then deletes the temporary file named in the memory
        /// connection string, if there is one. Throws SqlLiteException when shutdown reports a
        /// non-zero code.
        /// </summary>
        public static void CloseDbInMemory(string pathToDbFile, string targetConnectionString)
        {
            Execute(() => CheckDb(pathToDbFile, targetConnectionString));

            if (_toMemorydbConnection != null && _toMemorydbConnection.State == ConnectionState.Open)
            {
                FlushMemoryDbInFile(targetConnectionString);
                var connectionString = _toMemorydbConnection.ConnectionString ?? "";
                // For a string from GetTemporaryCloneDbConnectionString such as
                // %temp%\ab12cd34.<guid>:?mode=memory&cache=shared, the text before ":?" is the
                // file path; a result of 0 or -1 means there is no path and nothing is deleted.
                var indx = _toMemorydbConnection.ConnectionString.IndexOf(":?", StringComparison.Ordinal);

                // sqlite3_shutdown expects connections to be closed first, so this close must come
                // before it.
                _toMemorydbConnection.Close();

                var iRes = SqLite3.sqlite3_shutdown();
                if (iRes != SqLite3.SqlOk)
                {
                    throw new SqlLiteException("Shutdown ErrCode=" + iRes + " !");
                }
                Execute(() =>
                {
                    if (indx > 0)
                    {
                        var tempPath = connectionString.Substring(0, indx);
                        if (File.Exists(tempPath))
                        {
                            DeleteFile(tempPath);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Joins the expanded %temp% folder with a random file name whose extension is replaced by
        /// a new GUID, then appends ":?mode=memory&amp;cache=shared"; each call returns a different
        /// string.
        /// </summary>
        public static string GetTemporaryCloneDbConnectionString()
        {
            return System.IO.Path.Combine(Environment.ExpandEnvironmentVariables("%temp%"), Path.ChangeExtension(Path.GetRandomFileName(), Guid.NewGuid().ToString())) + ":?mode=memory&cache=shared";
        }

        /// <summary>
        /// Copies memory into a fresh clone connection and then the clone into the destination
        /// file, so the file is written from the clone rather than from the live memory connection.
        /// The clone's temporary file is deleted afterwards if present. Does nothing while no
        /// memory connection exists.
        /// </summary>
        public static void BackupFromMemCloneDb(string destinationFileConnectionString)
        {
            if (_toMemorydbConnection != null)
            {
                using (var destConn = new SqlLiteConnection(GetTemporaryCloneDbConnectionString()))
                {
                    destConn.Open();

                    Backup(_toMemorydbConnection, destConn);

                    using (var conn = new SqlLiteConnection(destinationFileConnectionString))
                    {
                        try
                        {
                            conn.Open();
                        }
                        catch (Exception)
                        {
                            // A failed first open is retried up to 5 times within 500 ms; when
                            // those attempts run out, the exception leaves this method.
                            Execute(() =>
                            {
                                conn.Open();
                                return true;
                            },500, 5);
                        }

                        Backup(destConn, conn);
                        var connString = destConn.ConnectionString;
                        var indx = connString.IndexOf(":?", StringComparison.Ordinal);
                        Execute(() =>
                        {
                            if (indx > 0)
                            {
                                var tempPath = connString.Substring(0, indx);
                                if (File.Exists(tempPath))
                                {
                                    DeleteFile(tempPath);
                                }
                            }
                        });
                    }
                }
            }
        }

        private static void DeleteFile(string path)
        {
            // Attributes are reset first because File.Delete throws on a read-only file.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }

        /// <summary>
        /// Copies the memory database over the target file's contents and retries the open the same
        /// way as BackupFromMemCloneDb. It needs _toMemorydbConnection to be non-null, which
        /// CloseDbInMemory checks before calling it.
        /// </summary>
        private static void FlushMemoryDbInFile(string targetConnectionString)
        {
            using (var targetConnection = new SqlLiteConnection(targetConnectionString))
            {
                try
                {
                    targetConnection.Open();
                }
                catch (Exception)
                {
                    Execute(() =>
                    {
                        targetConnection.Open();
                        return true;
                    },500, 5);
                }
                Backup(_toMemorydbConnection, targetConnection);
            }
        }
    }
}
