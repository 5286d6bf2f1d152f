/*
 * Builds one shared test environment in a new temporary folder. It starts a database server
 * process, starts an SMTP server process that writes each message into a Maildir, serializes a
 * ServerConfig that points at both, and builds a DAL from that file. Each port is chosen free, and
 * WaitForPort blocks until something accepts connections on it before setup continues. Tests use
 * Sql and Scalar for direct parameterised access and Processor for a new OperationProcessor over
 * the one shared DAL. Every started process is kept in a list so Dispose can stop it and then
 * delete the folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using Fluency;
using Fluency.Enterprise;
using FluencyFlow.DAL;
using FluencyServer;
using Xunit;

namespace Tests {
    /// <summary>
    /// xUnit builds ServerFixture once for all classes marked [Collection("Server")] and disposes
    /// it after the last of them. Tests in one collection do not run in parallel.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> {
    }

    // Starts the SQL Server stand-in (stubs/SqlServer, a net10 program run with dotnet) on a fresh database made from
    // 003_FluencyServer/Database/schema.sql, and an SMTP server (aiosmtpd) writing to a Maildir; writes a server config
    // pointing at both and creates the DAL from it.
    public class ServerFixture : IDisposable {
        public readonly string Root;
        public readonly string WorkDir;
        public readonly string ConfigFile;
        public readonly string MailDir;
        public readonly ServerConfig Config;
        public readonly DAL Dal;
        private readonly List<Process> _processes = new List<Process>();

        public ServerFixture() {
            Root = FindRoot();
            WorkDir = Path.Combine(Path.GetTempPath(), "fluency-server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(WorkDir);
            MailDir = Path.Combine(WorkDir, "mail");
            // The database starts first because the config needs its port.
            int sqlPort = StartDatabase(Path.Combine(WorkDir, "fluency.db"));
            int smtpPort = FreePort();
            // Uses /usr/bin/python3 when that file exists and otherwise relies on python3 being on
            // the PATH. The Mailbox handler writes each message into MailDir in Maildir layout.
            Start(File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3", "-m aiosmtpd -n -l 127.0.0.1:" + smtpPort + " -c aiosmtpd.handlers.Mailbox " + Quote(MailDir));
            WaitForPort(smtpPort);
            Config = new ServerConfig {
                _serverInstance = "127.0.0.1," + sqlPort,
                _fluencyDBName = "Fluency",
                _username = "fluency",
                _password = "fluency",
                _smtpServer = "127.0.0.1",
                _smtpPort = smtpPort,
                _stmpFrom = "server@fluency.test",
                _auditLevel = ServerConfig.AuditLevel.Full
            };
            ConfigFile = Path.Combine(WorkDir, "FluencyServer.config");
            // DAL is built from a file path, so the config is written to disk before the DAL is
            // created.
            using (StreamWriter writer = new StreamWriter(ConfigFile))
                new XmlSerializer(typeof(ServerConfig)).Serialize(writer, Config);
            Dal = new DAL(ConfigFile);
        }

        public string ConnectionString {
            // Built from the same Config the DAL reads, so direct queries reach the DAL's
            // database.
            get { return "server=" + Config._serverInstance + ";database=" + Config._fluencyDBName + ";User Id=" + Config._username + ";Password=" + Config._password + ";connection timeout=20"; }
        }

        /// <summary>
        /// Each call opens its own connection and closes it on return. It returns the affected row
        /// count.
        /// </summary>
        public int Sql(string sql, params object[] values) {
            using (SqlConnection con = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = Command(con, sql, values))
                return cmd.ExecuteNonQuery();
        }

        public object Scalar(string sql, params object[] values) {
            using (SqlConnection con = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = Command(con, sql, values))
                return cmd.ExecuteScalar();
        }

        public string ErrorLog {
            // Tests expect server errors in ErrorLog.txt inside WorkDir. A missing file reads as
            // no errors.
            get { string log = Path.Combine(WorkDir, "ErrorLog.txt"); return File.Exists(log) ? File.ReadAllText(log) : ""; }
        }

        // Starts a SQL Server stand-in on a new database file made from the schema; returns its port.
        public int StartDatabase(string file) {
            int port = FreePort();
            Start("dotnet", Quote(SqlServerDll()) + " " + port + " " + Quote(file) + " " + Quote(Path.Combine(Root, "003_FluencyServer", "Database", "schema.sql")));
            WaitForPort(port);
            return port;
        }

        public OperationProcessor Processor() {
            return new OperationProcessor(Dal);
        }

        private static SqlCommand Command(SqlConnection con, string sql, object[] values) {
            SqlCommand cmd = new SqlCommand(sql, con);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            con.Open();
            return cmd;
        }

        private string SqlServerDll() {
            string project = Path.Combine(Root, "stubs", "SqlServer");
            string bin = Path.Combine(project, "bin");
            // Picks the most recently written SqlServer.dll anywhere under bin, so a newer build
            // is chosen over an older one.
            string dll = Directory.Exists(bin) ? Directory.GetFiles(bin, "SqlServer.dll", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() : null;
            if (dll == null) {
                // The project is built only when no dll is found. First then throws if the build
                // still produced none.
                Run("dotnet", "build " + Quote(Path.Combine(project, "SqlServer.csproj")));
                dll = Directory.GetFiles(bin, "SqlServer.dll", SearchOption.AllDirectories).First();
            }
            return dll;
        }

        /// <summary>
        /// Walks up from the test binaries to the folder that holds Fluency.slnx. TrimEnd matters
        /// because GetDirectoryName of a path ending in a separator returns that same folder. If no
        /// ancestor holds the file, dir becomes null at the root and Path.Combine throws.
        /// </summary>
        private static string FindRoot() {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Fluency.slnx")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        private static int FreePort() {
            // Binding to port 0 makes the system pick a free port, which is read back and released
            // for the server process to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForPort(int port) {
            // Tries up to 600 times, 100 ms apart (about a minute), then throws TimeoutException.
            for (int i = 0; i < 600; i++) {
                try {
                    using (TcpClient client = new TcpClient()) {
                        client.Connect(IPAddress.Loopback, port);
                        return;
                    }
                } catch (SocketException) {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("Nothing listens on port " + port);
        }

        private static string Quote(string text) {
            return "\"" + text + "\"";
        }

        private void Start(string file, string arguments) {
            // Both output streams are redirected and drained by empty handlers, so a process that
            // writes a lot cannot block on a full pipe.
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            Process process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _processes.Add(process);
        }

        private static void Run(string file, string arguments) {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
                process.WaitForExit();
        }

        /// <summary>
        /// Kills processes that are still running and waits up to five seconds for each. An
        /// InvalidOperationException, raised for a process that is no longer available, is ignored.
        /// A failed folder delete is also ignored, so teardown does not fail the run.
        /// </summary>
        public void Dispose() {
            foreach (Process process in _processes) {
                try {
                    if (!process.HasExited)
                        process.Kill();
                    process.WaitForExit(5000);
                } catch (InvalidOperationException) {
                }
            }
            try {
                Directory.Delete(WorkDir, true);
            } catch (IOException) {
            }
        }
    }
}
