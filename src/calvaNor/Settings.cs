/*
 * Loads the web-service settings from config.xml beside the executing assembly on first access,
 * falls back to a default instance when the file is missing or unreadable, and writes the current
 * object back in SaveConfig. XmlSerializer handles both directions, so the file layout follows the
 * public members of zenvaRio.Settings. AppSettings just exposes the generated designer settings.
 */
using System;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;

namespace calvaNor
{
    public static class Settings
    {
        const string ConfigFilename = "config.xml";
        /// <summary>
        /// Taken from the assembly's location rather than the current directory, so the file is
        /// found beside the executable however the process is started.
        /// </summary>
        static readonly string WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        #region AppSettings Application Settings
        public static Properties.Settings AppSettings
        {
            get { return Properties.Settings.Default; }
        }
        #endregion

        private static zenvaRio.Settings appSettings;
        public static zenvaRio.Settings WebServiceSettings
        {
            get
            {
                // Loads once; after a failed load the default instance is cached, so the file is
                // not read again until the process restarts.
                if (appSettings == null) LoadAppSettings();
                return appSettings;
            }
        }

        private static bool LoadAppSettings()
        {
            appSettings = LoadConfig();

            if(appSettings == null)
            {
                Logging.LogDebug("AppSettings: No config file found or error on load, creating new one!");
                appSettings = new zenvaRio.Settings();
                return false;
            }

            return true;
        }

        public static void SaveConfig()
        {
            try
            {
                // Create an XML serializer
                XmlSerializer x = new XmlSerializer(typeof(zenvaRio.Settings));

                // FileMode.Create truncates any existing file, so the whole file is replaced by
                // the serialized object.
                FileStream fs = new FileStream(Path.Combine(WorkingDirectory, ConfigFilename),
                                               FileMode.Create,
                                               FileAccess.Write,
                                               FileShare.None);
                StreamWriter sw = new StreamWriter(fs, Encoding.UTF8);
                x.Serialize(sw, appSettings);
                sw.Close();
                fs.Close();

                Logging.LogDebug("AppSettings: Config-XML file successfully saved!");
            }
            catch (Exception ex)
            {
                Logging.LogError("AppSettings: Saving Config-XML file failed! Message: " + ex);
                return;
            }
        }

        private static zenvaRio.Settings LoadConfig()
        {
            Stream fs = null;

            try
            {
                XmlSerializer x = new XmlSerializer(typeof(zenvaRio.Settings));
                fs = System.IO.File.OpenRead(Path.Combine(WorkingDirectory, ConfigFilename));

                // Any failure, from a missing file to malformed XML, is caught below and becomes a
                // null result.
                zenvaRio.Settings config = x.Deserialize(fs) as zenvaRio.Settings;
                fs.Close();

                Logging.LogDebug("AppSettings: Config-XML file successfully loaded!");

                // Logs each public property and its value at Debug level, one line apiece.
                var propInfos = config.GetType().GetProperties();
                foreach (PropertyInfo p in propInfos)
                {
                    Logging.LogDebug(String.Format(" \"{0}\" => \"{1}\"", p.Name, p.GetValue(config, null)));
                }

                return config;
            }
            catch (Exception ex)
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }

                Logging.LogDebug("AppSettings: Config-XML file couldn't be loaded! Error: " + ex.Message);
                return null;
            }
        }
    }
}
