/*
 * Holds the process-wide log mode, read once from appSettings.json in the application base
 * directory when the singleton is first used; the RPC factories read it to pick trace levels. A
 * missing file, a missing section, or any value other than Debug (matched case-insensitively)
 * leaves Release.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    [Serializable]
    public class AppSettings
    {
        public Configuration Configuration { get; set; }
    }

    [Serializable]
    public class Configuration
    {
        public string LogMode { get; set; }
    }

    public sealed class SettingsHelper
    {
        private const string _defaultAppSettingsFile = "appSettings.json";
        public static SettingsHelper Instance => instance;

        public LogMode LogMode = LogMode.Release;
        private SettingsHelper()
        {
            LoadCurrentAppSettings();
        }

        private static readonly SettingsHelper instance = new SettingsHelper();
        internal void LoadCurrentAppSettings()
        {
            // Reset first so that a reload finding no Debug value does not keep an earlier Debug.
            LogMode = LogMode.Release;
            string appSettingsFilePath = Path.Combine(AppContext.BaseDirectory, _defaultAppSettingsFile);
            if (File.Exists(appSettingsFilePath))
            {
                using (StreamReader reader = new StreamReader(appSettingsFilePath))
                {
                    // A file that deserializes to null is caught by the check that follows.
                    var appSettings = JsonConvert.DeserializeObject<AppSettings>(reader.ReadToEnd());
                    if (appSettings != null && appSettings.Configuration != null
                        && !string.IsNullOrWhiteSpace(appSettings.Configuration.LogMode))
                    {
                        if(string.Equals(appSettings.Configuration.LogMode, LogMode.Debug.ToString(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            LogMode = LogMode.Debug;
                        }
                    }
                }
            }
        }
    }
}
