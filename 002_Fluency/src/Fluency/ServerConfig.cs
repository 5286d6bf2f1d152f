/*
 * Plain holder of server settings with public fields. Its database fields feed the connection
 * string that DALOps.FluencyDBCon builds. The first member of each enum is its default, so an
 * unset level is NoLogging and Off.
 */
namespace Fluency
{
    /// <summary>
    /// The server's settings, read from its XML configuration file.
    /// </summary>
    public class ServerConfig
    {
        public enum LoggingLevel
        {
            NoLogging,
            StandardLogging,
            HighLogging
        }

        public enum AuditLevel
        {
            Off = 0,
            Basic,
            Full
        }

        /// <summary>
        /// Server, database, user and password go into the SQL connection string as they are.
        /// </summary>
        public string _serverInstance;
        public string _fluencyDBName;
        public string _username;
        public string _password;

        public string _smtpServer;
        public string _smtpUser;
        public string _smtpPass;
        public string _stmpFrom;
        public int _smtpPort;
        public bool _smtpSSL;

        public AuditLevel _auditLevel;
        public LoggingLevel _loggingLevel;
        public bool ProcessFlowOCR;

        public string _httpPrefix;
    }
}
