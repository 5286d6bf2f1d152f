/*
 * Runs each test against its own server process, launched through mono with a config derived from
 * the fixture's config, an HTTP prefix on a free loopback port and a database the fixture starts
 * in the start directory. Post sends XML-serialized TransferObject requests and retries until the
 * server answers. The test saves a unit as admin, finds it, changes the password and checks that
 * only the new password is accepted. Dispose stops the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using Fluency;
using Fluency.Enterprise;
using WelneDex;
using Xunit;

namespace Tests {
    /// <summary>
    /// Classes in the same xUnit collection do not run in parallel and share the ServerFixture.
    /// </summary>
    [Collection("Server")]
    public class StartTests : IDisposable {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(TransferObject));
        private readonly ServerFixture _f;
        private readonly Process _server;
        private readonly string _prefix;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts its own server process.
        /// </summary>
        public StartTests(ServerFixture fixture) {
            _f = fixture;
            string dir = Path.Combine(_f.WorkDir, "start");
            Directory.CreateDirectory(dir);
            int sqlPort = _f.StartDatabase(Path.Combine(dir, "fluency.db"));
            // Binding port 0 makes the OS pick a free port; the listener is stopped so the server
            // can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            _prefix = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            string config = Path.Combine(dir, "FluencyServer.config");
            // Only the HTTP prefix and the SQL instance are changed; the instance uses the
            // "host,port" form.
            ServerConfig settings = Utilities.Deserialize<ServerConfig>(File.ReadAllText(_f.ConfigFile));
            settings._httpPrefix = _prefix;
            settings._serverInstance = "127.0.0.1," + sqlPort;
            using (StreamWriter writer = new StreamWriter(config))
                new XmlSerializer(typeof(ServerConfig)).Serialize(writer, settings);
            // UseShellExecute must be false for EnvironmentVariables to apply.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FluencyServer.exe") + "\" \"" + config + "\"") { UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            _server = Process.Start(info);
        }

        private TransferObject Post(TransferObject request) {
            // The filter catches only while i < 100, so attempts 0 to 99 sleep and retry and the
            // failure at i = 100 propagates, about 20 seconds in all.
            for (int i = 0; ; i++) {
                try {
                    HttpWebRequest web = (HttpWebRequest)WebRequest.Create(_prefix);
                    web.Method = "POST";
                    using (Stream body = web.GetRequestStream())
                        Serializer.Serialize(body, request);
                    using (WebResponse response = web.GetResponse())
                        return (TransferObject)Serializer.Deserialize(response.GetResponseStream());
                } catch (WebException) when (i < 100) {
                    Thread.Sleep(200);
                }
            }
        }

        private static QuerySecurity Admin(string password) {
            return new QuerySecurity { Login = "admin", Password = password, MacAddress = "00-11" };
        }

        /// <summary>
        /// The query searches the AraEng dictionary for the exact source text saved in the test.
        /// </summary>
        private static TransferObject Search(string password) {
            return new TransferObject {
                RequestType = QueryType.SearchTMStandard,
                Security = Admin(password),
                TmQuery = new TMQuery { Dict = "AraEng", SourceText = "the stone palace", QueryFilters = new TMFilters(), ResultLimit = 10, AutoPopPercent = 70 }
            };
        }

        [Fact]
        public void NewDatabase_LetsTheFirstAdministratorWorkAndChangeItsPassword() {
            TM unit = new TM { TableName = "AraEng", Source = "the stone palace", Target = "qasr", SrcLang = "ar", TarLang = "en", SrcLocale = "EG", TarLocale = "US", Username = "admin" };
            Assert.Equal(ResponseCode.Success, Post(new TransferObject { RequestType = QueryType.SaveTUs, Security = Admin("admin"), TmList = new List<TM> { unit } }).Response);
            TransferObject answer = Post(Search("admin"));
            Assert.Equal(ResponseCode.Success, answer.Response);
            Assert.Equal("qasr", Assert.Single(answer.TmList).Target);

            TransferObject change = new TransferObject { RequestType = QueryType.ChangePassword, Security = Admin("admin") };
            change.Adminuser = new AdminUser { UpdateList = new List<UserList> { new UserList { Username = "admin", Password = "changed" } } };
            // The outcome of a password change comes back in Result as the string "True", not in
            // Response.
            Assert.Equal("True", Post(change).Result);
            TransferObject refused = Post(Search("admin"));
            Assert.Equal(ResponseCode.Fail, refused.Response);
            // A refused request still returns an empty, non-null TmList.
            Assert.Empty(refused.TmList);
            Assert.Equal(ResponseCode.Success, Post(Search("changed")).Response);
        }

        /// <summary>
        /// The process is killed only if it is still running, then given up to 5000 ms to exit.
        /// </summary>
        public void Dispose() {
            if (!_server.HasExited)
                _server.Kill();
            _server.WaitForExit(5000);
        }
    }
}
