/*
 * Adds a SQLiteQuery(path, query) function to SMath. Initialize logs environment details and
 * writes the embedded 32- or 64-bit SQLite provider DLL into the plugin folder. Each call to
 * SQLiteQuery resolves the database path, reuses or opens a connection kept in Connections, runs
 * the query and returns the rows as a matrix entry. Dispose closes the tracked connections and
 * deletes the log file.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace SQLitePlugin {

    public class SQLitePlugin : IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IDisposable, IPlugin {

        #region constants

        /// <summary>
        /// Suffixes of the manifest resource names; Initialize uses EndsWith to pick the one that
        /// matches the bitness of the process.
        /// </summary>
        private string SQLite32 = "System.Data.SQLite.x86.dll";
        private string SQLite64 = "System.Data.SQLite.x64.dll";

        /// <summary>
        /// Open connections, matched by their exact connection string in Attach. No code here
        /// removes entries, so each distinct path text keeps its own connection for the life of the
        /// plugin.
        /// </summary>
        private List<object> Connections = new List<object>();

        #endregion

        #region methods

        /// <summary>
        /// Adds a timestamp to the formatted message and appends the line to LogFile as UTF-8.
        /// Write failures are swallowed, so logging cannot abort evaluation.
        /// </summary>
        private static void Log(string format, params object[] list) {
            string log = string.Format(format, list);
            log = string.Format("{0:dd.MM.yyyy HH:mm:ss} {1}{2}", DateTime.Now, log, Environment.NewLine);
            try {
                File.AppendAllText(LogFile, log, Encoding.UTF8);
            } catch { }
        }

        /// <summary>
        /// Rewinds the stream to position 0, so the source must be seekable, then copies it in 16
        /// KB chunks. File.Create overwrites any existing file.
        /// </summary>
        private void SaveStreamToFile(Stream stream, string fileName) {
            FileStream outputStream = File.Create(fileName);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[16384];
            int bytesRead;
            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0) {
                outputStream.Write(buffer, 0, bytesRead);
            }
            outputStream.Close();
        }

        /// <summary>
        /// FailIfMissing makes Open throw for a file that does not exist instead of creating an
        /// empty database. Lookup compares the whole connection string, so "a.db" and "./a.db" get
        /// two separate connections.
        /// </summary>
        private SQLiteConnection Attach(string dbpath) {
            string connectionstring = "Data Source=" + dbpath + ";Version=3;FailIfMissing=True";
            SQLiteConnection conn = (SQLiteConnection)this.Connections.Find(x => ((SQLiteConnection)x).ConnectionString == connectionstring);
            if (conn == null) {
                conn = new SQLiteConnection(connectionstring);
                conn.Open();
                if (conn.State == System.Data.ConnectionState.Open) {
                    this.Connections.Add(conn);
                    return conn;
                } else {
                    throw new Exception("Failed to open database: " + dbpath);
                }
            } else {
                // A cached connection that has been closed is reopened in place rather than
                // replaced.
                if (conn.State != System.Data.ConnectionState.Open) {
                    conn.Open();
                    if (conn.State != System.Data.ConnectionState.Open) {
                        throw new Exception("Failed to open database: " + dbpath);
                    } else {
                        return conn;
                    }
                } else {
                    return conn;
                }
            }
        }

        #endregion

        #region static methods

        public static void LogInfo(string format, params object[] list) { Log("[INFO ] " + format, list); }
        public static void LogError(string format, params object[] list) { Log("[ERROR] " + format, list); }

        #endregion

        #region IPluginHandleEvaluation Members

        public TermInfo[] GetTermsHandled(SessionProfile sessionProfile) {
            // Registers the single function, with two string arguments.
            return new TermInfo[] { new TermInfo("SQLiteQuery", TermType.Function, "(path, query) - Opens the specified database file if necessary, executes the given query and returns the results.", FunctionSections.Programming, true, new ArgumentInfo[] {
                new ArgumentInfo(ArgumentSections.String, true), new ArgumentInfo(ArgumentSections.String, true)}) };
        }

        #endregion

        #region IPlugin Members

        public void Initialize() {

            // create 32-/64-bit version specific database provider
            var is64Bit = Marshal.SizeOf(typeof(IntPtr)) == 8;

            // retrieve version (build = days, revision = seconds)
            Version v = ExecAssembly.GetName().Version;
            // Build is read as days since 1 Jan 2000 and Revision as half the seconds since
            // midnight. For example, build 100 with revision 1800 gives 10 Apr 2000 01:00:00.
            DateTime released = new DateTime(2000, 1, 1).AddDays(v.Build).AddSeconds(2 * v.Revision);

            // log info
            foreach (var item in new[] {
                new { Text = "OS: " + Environment.OSVersion },
                new { Text = ".Net: " + Environment.Version },
                new { Text = (is64Bit ? "64" : "32") + "-bit" },
                new { Text = string.Format("{0}, version {1}, {2:dd-MMM-yyyy HH:mm:ss}", AssemblyTitle, v, released) }
            }) {
                LogInfo("[Plugin.Initialize()] " + item.Text);
            }

            // check/export 32-/64-bit version
            try {

                // find resource bit version
                string bitver = Array.Find(ExecAssembly.GetManifestResourceNames(), x => x.EndsWith(is64Bit ? SQLite64 : SQLite32));

                // create resource stream
                using (Stream resource = ExecAssembly.GetManifestResourceStream(bitver)) {

                    // export additional dlls to plugin folder
                    if (File.Exists(SQLite)) {
                        // Only the file length is compared, so a different DLL of the same size is
                        // left as it is. Path.Combine returns SQLite unchanged because that path
                        // is already rooted.
                        if (new FileInfo(SQLite).Length != resource.Length) {
                            File.Delete(SQLite);
                            this.SaveStreamToFile(resource, Path.Combine(CurrentDir, SQLite));
                        }
                    } else {
                        this.SaveStreamToFile(resource, Path.Combine(CurrentDir, SQLite));
                    }
                }
            } catch (Exception e) {
                // Any failure, such as a missing resource, is only logged and does not stop
                // initialization.
                LogError("[Plugin.Initialize()] " + e.Message);
            }
        }

        #endregion

        #region IPluginLowLevelEvaluationFast Members

        /// <summary>
        /// Returns false for anything except a two-argument SQLiteQuery call, so SMath evaluates
        /// other expressions itself.
        /// </summary>
        public bool TryEvaluateExpression(Entry value, Store context, out Entry result) {
            result = null;
            if (value.Type != TermType.Function)
                return false;
            if (value.Text == "SQLiteQuery" && value.ArgsCount == 2) {
                // Evaluates both arguments in the current context, so variables holding the path
                // or the SQL resolve to their string values.
                Entry pathentry = Computation.Preprocessing(value.Items[0], context);
                Entry queryentry = Computation.Preprocessing(value.Items[1], context);
                List<Term> terms = new List<Term>();

                // remove quotes and expand variables
                string dbpath = pathentry.ToString().Trim(new char[] { '"' });
                // For example, %TEMP%\a.db becomes a path inside the user's temp folder.
                dbpath = Environment.ExpandEnvironmentVariables(dbpath);

                // if a filename is set build full path
                if (!string.IsNullOrEmpty(context.FileName) && !Path.IsPathRooted(dbpath)) {
                    // A relative path is resolved against the worksheet's folder. For an unsaved
                    // worksheet it stays relative to the process's current directory.
                    dbpath = Path.Combine(Path.GetDirectoryName(context.FileName), dbpath);
                }

                // create sqlite connection
                var conn = this.Attach(dbpath);
                var cmd = new SQLiteCommand(queryentry.ToString().Trim(new char[] { '"' }), conn);
                var qres = cmd.ExecuteReader();
                int rows = 0;
                int cols = 0;
                while (qres.Read()) {
                    // The column count is read per row, so a result with no rows leaves cols at 0.
                    cols = qres.FieldCount;
                    for (int i = 0; i < cols; i++) {
                        var type = qres.GetFieldType(i);
                        try {
                            if (qres.IsDBNull(i)) {
                                terms.AddRange(TermsConverter.ToTerms("'NULL"));
                            } else if (type == typeof(System.String)) {
                                terms.AddRange(TermsConverter.ToTerms("\"" + qres[i] + "\""));
                            } else {
                                double v = Convert.ToDouble(qres[i]);
                                TNumber num = new TNumber(v);
                                terms.AddRange(num.obj.ToTerms());
                            }
                        } catch {
                            terms.AddRange(TermsConverter.ToTerms("\"undef\""));
                        }
                    }
                    rows++;
                }
                // The terms are in postfix order: the cells row by row, then the row count, then
                // the column count, then the matrix operator. For 2 rows and 3 columns that is 6
                // cell terms, 2, 3, and mat with 8 arguments.
                terms.AddRange(TermsConverter.ToTerms(rows.ToString()));
                terms.AddRange(TermsConverter.ToTerms(cols.ToString()));
                if (cols == 0 && rows == 0) {
                    // An empty result produces a matrix function with two arguments, the row and
                    // column counts, which are both 0.
                    terms.Add(new Term(Functions.Matrix, TermType.Function, 2));
                } else {
                    terms.Add(new Term(Functions.Mat, TermType.Function, 2 + cols * rows));
                }
                result = Entry.Create(terms.ToArray());
                return true;
            }
            return false;
        }

        #endregion

        #region IDisposable Members

        public void Dispose() {

            // clean up
            try {
                // Closes each tracked connection. If one throws, the catch below also skips
                // deleting the log.
                for (int i = 0; i < this.Connections.Count; i++) {
                    ((SQLiteConnection)this.Connections[i]).Close();
                }

                // remove log file
                if (File.Exists(LogFile)) {
                    // Deleting the log on dispose means the file holds entries only while the
                    // plugin is loaded.
                    File.Delete(LogFile);
                }
            } catch {
            }
        }

        #endregion

        #region properties

        /// <summary>
        /// Taken from the assembly's CodeBase URI, which converts to the local folder of the plugin
        /// DLL. The provider DLL is written there.
        /// </summary>
        static readonly string CurrentDir = Path.GetDirectoryName(new Uri(ExecAssembly.CodeBase).LocalPath);
        static readonly string SQLite = Path.Combine(CurrentDir, "System.Data.SQLite.dll");

        public static Assembly ExecAssembly { get { return Assembly.GetExecutingAssembly(); } }
        /// <summary>
        /// The log sits beside the plugin assembly, with the same name and a .log extension.
        /// </summary>
        public static string LogFile { get { return Path.ChangeExtension(new Uri(ExecAssembly.CodeBase).LocalPath, ".log"); } }

        /// <summary>
        /// gets the assembly title attribute
        /// </summary>
        public static string AssemblyTitle {
            get {
                object[] attr = ExecAssembly.GetCustomAttributes(false);
                AssemblyTitleAttribute title = (AssemblyTitleAttribute)Array.Find(attr, x => x is AssemblyTitleAttribute);
                // Falls back to the assembly's file name when the title attribute is missing or
                // empty.
                return (title == null || title.Title == "") ? Path.GetFileNameWithoutExtension(ExecAssembly.CodeBase) : title.Title;
            } // get
        } // property

        #endregion

    } // class
} // namespace
