/*
 * Base for settings classes that hands storage to an ApplicationSettingsManager built from a
 * config path and file name. Reads and updates go straight to the manager. Save is serialized by a
 * per-instance lock, so concurrent Save calls on one instance run one at a time. Get and Update
 * calls do not take the lock.
 */
using System;

namespace DatabaseUpdater.Settings
{
    /// <summary>
    /// The main class to be inherited by custom
    /// settings classes.
    /// </summary>
    public abstract class ApplicationSettingsBase
    {
        #region Fields

        private ApplicationSettingsManager applicationSettingsManager;
        /// <summary>
        /// Each instance has its own lock, so saves made from separate instances are not ordered
        /// against each other.
        /// </summary>
        private Object lockObject = new Object();

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance of the <see cref="ApplicationSettingsBase">ApplicationSettingsBase</see> class.
        /// </summary>
        /// <param name="filePath">The Base App Config Path</param>
        /// <param name="fileName">The Base App Config File Name</param>		
        public ApplicationSettingsBase(String filePath, String fileName)
        {
            // The manager is created once here and used for every later call.
            applicationSettingsManager = new ApplicationSettingsManager(filePath, fileName);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A virtual method that controls how the property name 
        /// is extracted from the current property name.
        /// </summary>
        /// <param name="currentPropertyName">The current name of the property.</param>
        /// <returns>A string value representing the name of the property. Excludes group names.</returns>
        public virtual String ExtractPropertyName(String currentPropertyName)
        {
            // IndexOf returns -1 when there is no underscore, so Substring(0) returns the whole
            // name. Only the first underscore counts: "General_Server" gives "Server" and "A_B_C"
            // gives "B_C".
            int underscoreIndex = currentPropertyName.IndexOf('_');
            return currentPropertyName.Substring(underscoreIndex + 1);
        }

        /// <summary>
        /// Retrieves the value of a given setting from the collection
        /// of ApplicationSettings.
        /// </summary>
        /// <param name="settingName">The name of the setting to retrieve</param>
        /// <returns>The value of the setting.</returns>
        public Object GetSetting(String settingName)
        {
            // Whatever the manager returns is passed back unchanged, typed as object.
            return applicationSettingsManager.GetSetting(settingName);
        }

        /// <summary>
        /// Updates the value of a given ApplicationSetting object.  Note: the setting
        /// is NOT saved until the <see cref="ApplicationSettingsBase.Save">Save</see>
        /// method has been called.
        /// </summary>
        /// <param name="settingName">The name of the setting to modify</param>
        /// <param name="settingValue">The new value for the setting</param>
        public void UpdateSetting(String settingName, Object settingValue)
        {
            applicationSettingsManager.UpdateSetting(settingName, settingValue);
        }

        /// <summary>
        /// Saves the collection of settings.
        /// </summary>
        public void Save()
        {
            lock (lockObject)
            {
                applicationSettingsManager.Save();
            }
        }

        #endregion
    }
}
