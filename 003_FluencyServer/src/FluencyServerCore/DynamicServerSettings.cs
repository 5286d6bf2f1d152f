/*
 * Loads and saves two switches as XML at SettingsFile. The DAL constructor sets SettingsFile to a
 * path in the config directory; before then it is a relative name resolved against the working
 * directory. A missing file gives default settings, and each load stamps LoadTime.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using WelneDex;

namespace Fluency.Enterprise {
    public class DynamicServerSettings {
        public static string SettingsFile { get; set; } = "DynamicSettings.xml";

        /// <summary>
        /// LoadTime is not written to the XML; GetDynamicSettings sets it to the current UTC time
        /// on every load.
        /// </summary>
        [XmlIgnore]
        public DateTime LoadTime { get; set; }
        public bool RequireApproval { get; set; }
        public bool RequireTMClientFilter { get; set; }

        public static DynamicServerSettings GetDynamicSettings() {
            DynamicServerSettings settings = new DynamicServerSettings();
            if (File.Exists(SettingsFile))
                settings = Utilities.Deserialize<DynamicServerSettings>(File.ReadAllText(SettingsFile));
            settings.LoadTime = DateTime.UtcNow;
            return settings;
        }

        public static void SaveDynamicSettings(DynamicServerSettings settings) {
            // StreamWriter replaces any existing file content rather than appending.
            using (StreamWriter writer = new StreamWriter(SettingsFile))
                new XmlSerializer(typeof(DynamicServerSettings)).Serialize(writer, settings);
        }
    }
}
