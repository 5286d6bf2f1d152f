using System;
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
    [Collection("Server")]
    public class StartTests : IDisposable {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(TransferObject));
        private readonly ServerFixture _f;
        private readonly Process _server;
        private readonly string _prefix;

        public StartTests(ServerFixture fixture) {
            _f = fixture;
            _f.Sql("DELETE FROM Users");
            _f.Sql("DELETE FROM AraEngTM");
            _f.Sql("INSERT INTO Users (Username, Password, SecurityLevel, Active) VALUES ('anna', @p0, 2, 1)", Fluencyx32.Encrypt("secret"));
            _f.Sql("INSERT INTO AraEngTM (Source, Target, SourceStr, TargetStr, SrcLang, TarLang, Username, Client, Domain, Project, SrcLocale, TarLocale, Approved) VALUES (@p0, 'qasr', @p1, 'qasr', 'ARA', 'ENG', 'anna', '', '', '', 'EG', 'US', 1)",
                "the stone palace", Utilities.DBTextNormalizer("the stone palace", true));
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            _prefix = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            string dir = Path.Combine(_f.WorkDir, "start");
            Directory.CreateDirectory(dir);
            string config = Path.Combine(dir, "FluencyServer.config");
            ServerConfig settings = Utilities.Deserialize<ServerConfig>(File.ReadAllText(_f.ConfigFile));
            settings._httpPrefix = _prefix;
            using (StreamWriter writer = new StreamWriter(config))
                new XmlSerializer(typeof(ServerConfig)).Serialize(writer, settings);
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FluencyServer.exe") + "\" \"" + config + "\"") { UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            _server = Process.Start(info);
        }

        private TransferObject Post(TransferObject request) {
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

        private static TransferObject Search(string password) {
            return new TransferObject {
                RequestType = QueryType.SearchTMStandard,
                Security = new QuerySecurity { Login = "anna", Password = password, MacAddress = "00-11" },
                TmQuery = new TMQuery { Dict = "AraEng", SourceText = "the stone palace", QueryFilters = new TMFilters(), ResultLimit = 10, AutoPopPercent = 70 }
            };
        }

        [Fact]
        public void Server_AnswersAnAuthorizedTmSearchOverHttp() {
            TransferObject answer = Post(Search("secret"));
            Assert.Equal(ResponseCode.Success, answer.Response);
            Assert.Equal("qasr", Assert.Single(answer.TmList).Target);
        }

        [Fact]
        public void Server_RefusesAWrongPassword() {
            TransferObject answer = Post(Search("wrong"));
            Assert.Equal(ResponseCode.Fail, answer.Response);
            Assert.Empty(answer.TmList);
        }

        public void Dispose() {
            if (!_server.HasExited)
                _server.Kill();
            _server.WaitForExit(5000);
        }
    }
}
