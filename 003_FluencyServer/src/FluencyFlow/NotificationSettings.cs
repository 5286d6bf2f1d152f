/*
 * Reads the reminder switches from an XML file whose directory comes from DAL.Current.ConfigFile,
 * so a DAL must have been constructed first. When the file is absent, the result keeps the
 * defaults: every flag false and both day counts -1.
 */
using System.IO;
using WelneDex;

namespace FluencyFlow.Core
{
    /// <summary>
    /// Which reminders the Flow server sends, read from NotificationSettings.xml beside the server's
    /// configuration file.
    /// </summary>
    public class NotificationSettings
    {
        private const string FILE_NAME = "NotificationSettings.xml";

        public bool RemindInitialBid { get; set; }
        public bool RemindClientBid { get; set; }
        public bool RemindFinalBid { get; set; }
        public bool NotifyPMSeventyTwo { get; set; }
        public bool NotifyPMFourtyEight { get; set; }
        public bool NotifyPMTwentryFour { get; set; }
        public bool NotifyPMOverDue { get; set; }
        public bool NotifyVendorOverDue { get; set; }
        public bool SendInvoicePastDueReminders { get; set; }
        /// <summary>
        /// -1 is the value these hold when no settings file exists.
        /// </summary>
        public int NotifyPMNoVendorActivityDays { get; set; } = -1;
        public int NotifyVendorDays { get; set; } = -1;

        public static NotificationSettings GetNotificationSettings()
        {
            NotificationSettings settings = new NotificationSettings();
            // DAL.Current is null until a DAL is constructed, and reading ConfigFile from it
            // before then throws.
            string file = Path.Combine(Path.GetDirectoryName(global::FluencyFlow.DAL.DAL.Current.ConfigFile), FILE_NAME);
            if (File.Exists(file))
                settings = Utilities.Deserialize<NotificationSettings>(File.ReadAllText(file));
            return settings;
        }
    }
}
