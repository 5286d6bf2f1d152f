/*
 * Holds the server's file paths and settings. The constructor resolves the config path, places the
 * error log and the dynamic settings file in the same directory, loads the config, then publishes
 * the instance as DAL.Current. Current is whichever DAL was constructed last.
 */
using Fluency;
using Fluency.Enterprise;
using System;
using System.IO;
using WelneDex;

namespace FluencyFlow.DAL {
    public class DAL {
        /// <summary>
        /// Static, so appends from every thread and every DAL instance go through one lock.
        /// </summary>
        private static readonly object _logLock = new object();

        public static string CurrDirectory { get; } = Path.GetDirectoryName(typeof(DAL).Assembly.Location);
        public static DAL Current { get; private set; }

        public string ConfigFile { get; }
        private string ErrorLogFile { get; }
        public ServerConfig ServerSettings { get; private set; } = new ServerConfig();
        public ServerLicense Lic { get; } = new ServerLicense();
        public DynamicServerSettings DynamicSettings { get; private set; }
        public int CoreCount { get { return Environment.ProcessorCount; } }

        public DAL(string configFile) {
            ConfigFile = Path.GetFullPath(configFile);
            string directory = Path.GetDirectoryName(ConfigFile);
            // ErrorLogFile must be set before LoadServerConfig, because a failed load writes its
            // message through SaveErrorLog.
            ErrorLogFile = Path.Combine(directory, "ErrorLog.txt");
            DynamicServerSettings.SettingsFile = Path.Combine(directory, "DynamicSettings.xml");
            LoadServerConfig();
            // Current is set even when loading failed, in which case ServerSettings keeps its
            // default new ServerConfig.
            Current = this;
        }

        public bool LoadServerConfig() {
            try {
                ServerSettings = Utilities.Deserialize<ServerConfig>(File.ReadAllText(ConfigFile));
                return true;
            } catch (Exception ex) {
                SaveErrorLog("Unable to read the server configuration " + ConfigFile + ": " + ex.ToString());
                return false;
            }
        }

        public void SetDynamicSettings(DynamicServerSettings settings) {
            DynamicSettings = settings;
        }

        public void SaveErrorLog(string text) {
            lock (_logLock) {
                // Each entry is prefixed with the UTC time in the sortable universal format and
                // ends with a newline.
                File.AppendAllText(ErrorLogFile, DateTime.UtcNow.ToString("u") + " " + text + Environment.NewLine);
            }
        }
    }

    public class ServerLicense {
        public int Seats { get; }
        public int Floating { get; }
    }
}
