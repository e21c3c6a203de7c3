/*
 * Keeps named settings in an in-memory Hashtable that is filled from one XML file when the manager
 * is built and written back only when Save is called. The constructor makes sure the directory
 * exists, joins it with the file name and loads. UpdateSetting and GetSetting then work only on
 * the table, so changes live only in memory until Save runs. Save and Load both go through
 * XmlSerializer over the ApplicationSettings type, which wraps the table, so whatever one writes
 * the other must be able to read back.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml.Serialization;
using System.Xml;
using log4net;
using System.Runtime.Serialization;

namespace DatabaseUpdater.Settings
{
    /// <summary>
    /// This class handles application settings for a certain application. The settings are stored in a xml file in a directory.
    /// The directory to store the file can be given in the constructor. When the settings are changed during a session the
    /// settings will only be saved to file when the Save-method is invoked.
    /// </summary>
    public sealed class ApplicationSettingsManager
    {
        /// <summary>
        /// Holds every setting by name; it is never null after construction, because Load returns
        /// at least an empty table.
        /// </summary>
        private Hashtable settings = null;
        private string fullFilePath = string.Empty;
        private ILog LOG = LogManager.GetLogger(typeof(ApplicationSettingsManager));

        /// <summary>
        /// Creates an instance of ApplicationSettingsManager and reads the settings from the xml file if it exists.
        /// If the directory does not exist it will be created.
        /// </summary>
        /// <param name="filePath">The full path to the directory of the xmlFile</param>
        /// <param name="fileName">The name of the xmlFile (eg. Settings.xml)</param>
        public ApplicationSettingsManager(string filePath, string fileName)
        {
            // Creating the directory here lets a later Save open the file with FileMode.Create
            // without failing on a missing folder.
            if (!Directory.Exists(filePath))
            {
                LOG.Info("The specified directory " + filePath + " to store the settings does not exist. Creating directory");
                Directory.CreateDirectory(filePath);
            }
            fullFilePath = Path.Combine(filePath, fileName);
            // A missing or unreadable file leaves the table empty instead of stopping
            // construction, so callers fall back to their own defaults.
            settings = Load();
        }

        /// <summary>
        /// Saves the settings to file.
        /// </summary>
        public void Save()
        {
            FileStream fs = null;
            try
            {
                if (File.Exists(fullFilePath))
                {
                    // The old file is removed before writing, so afterwards the file holds only
                    // what this call serializes.
                    File.Delete(fullFilePath);
                }
                
                fs = new FileStream(fullFilePath, FileMode.Create, FileAccess.Write);
                // The wrapper is built around the current table. This local name hides the field,
                // which is why this.settings is needed to reach the table.
                ApplicationSettings settings = new ApplicationSettings(this.settings);

                // Output is indented with four spaces per level so the file stays readable by
                // hand. Disposing the writer also closes fs, and the second Close in the finally
                // block does no harm.
                using (XmlTextWriter xWriter = new XmlTextWriter(fs, System.Text.Encoding.UTF8))
                {
                    xWriter.Formatting = Formatting.Indented;
                    xWriter.Indentation = 4;
                    xWriter.IndentChar = ' ';
                    XmlSerializer xSer = new XmlSerializer(typeof(ApplicationSettings));
                    xSer.Serialize(xWriter, settings);
                }
            }
            catch (SerializationException ex)
            {
                // The error is logged and then rethrown, so the caller still sees the failure;
                // other exception types pass through without being logged.
                LOG.Error(ex);
                throw;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Updates the value of a setting. If the setting does not exist, it will be added to the collection of settings.
        /// </summary>
        /// <param name="settingName">The name of the setting</param>
        /// <param name="value">The new value of the setting</param>
        public void UpdateSetting(string settingName, object value)
        {
            // Hashtable compares keys by Equals and GetHashCode, and a null name throws from
            // ContainsKey.
            if (settings.ContainsKey(settingName))
            {
                settings[settingName] = value;
            }
            else
            {
                AddSetting(settingName, value);
            }
        }

        /// <summary>
        /// Returns the value of a setting. If the setting does not exist it returns null.
        /// </summary>
        /// <param name="settingName">The name of the setting</param>
        /// <returns>The value of the setting</returns>
        public object GetSetting(string settingName)
        {
            // Null comes back both when the name is absent and when the stored value is null, so
            // callers cannot tell these two cases apart.
            if (settings.ContainsKey(settingName))
            {
                foreach (DictionaryEntry entry in settings)
                {
                    if (entry.Key.Equals(settingName))
                    {
                        return entry.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the settings from the xml file.
        /// </summary>
        /// <returns>A Hashtable with all the read settings</returns>
        private Hashtable Load()
        {
            Hashtable ret = new Hashtable();
            try
            {
                // With no file, the empty table is returned and nothing is created on disk; the
                // file first appears when Save runs.
                if (File.Exists(fullFilePath))
                {
                    FileStream fs = new FileStream(fullFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    try
                    {
                        XmlSerializer xSer = new XmlSerializer(typeof(ApplicationSettings));
                        ApplicationSettings settings = (ApplicationSettings)xSer.Deserialize(fs);
                        ret = settings.CurrentSettings;
                    }
                    catch (SerializationException ex)
                    {
                        LOG.Error(ex);
                        // This rethrow lands in the outer catch, so a corrupt file yields an empty
                        // table. Other errors, such as a locked file, also yield an empty table.
                        throw;
                    }
                    finally
                    {
                        fs.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Could not read the settings file " + fullFilePath, ex);
            }
            return ret;
        }

        /// <summary>
        /// Adds a new setting to the collection of settings.
        /// </summary>
        /// <param name="settingName">The name of the setting</param>
        /// <param name="value">The value of the setting</param>
        private void AddSetting(string settingName, object value)
        {
            // This is only reached from UpdateSetting when the key is absent, so Hashtable.Add
            // cannot hit its duplicate-key exception.
            settings.Add(settingName, value);
        }
    }
}
