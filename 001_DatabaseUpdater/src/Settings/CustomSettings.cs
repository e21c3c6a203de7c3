/*
 * Exposes four string settings as properties over the settings base class: backup folder, database
 * name, server name and a LocalDB server name. Each property falls back to a default built in the
 * constructor when nothing usable is stored. A single instance is created lazily on the first read
 * of Instance, pointing the base at a settings XML file in a subfolder of the common application
 * data folder. The setters only hand values to UpdateSetting, so whether a value is persisted
 * depends on the base class.
 */
using System;
using System.Reflection;

namespace DatabaseUpdater.Settings
{
    // Singleton class to hold all manageable parameters for the application DatabaseUpdater
    internal class CustomSettings : ApplicationSettingsBase
    {
        
        /// <summary>
        /// Created on the first read of Instance and reused from then on.
        /// </summary>
        static CustomSettings customSettings = null;

        string // properties with default values
            defaultBackupPath,
            defaultDatabaseName,
            defaultServerName,
            defaultLocalDBServerName;

        CustomSettings(string filepath, string filename)
            : base(filepath, filename)
        {
            // The defaults live only in these fields and no shown code writes them to the store,
            // so readers see them until a setter stores a value.
            defaultBackupPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Draberen\Protos\Database\Backup\");
            defaultDatabaseName = "Protos3";
            defaultServerName = "(local)";
            defaultLocalDBServerName = @"(localdb)\v11.0";
        }

        public static CustomSettings Instance
        {
            get
            {
                if (customSettings == null)
                {
                    customSettings = new CustomSettings(
                        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Altevan\DatabaseUpdater\Settings\"),
                        "ProtosSettings.xml");
                }
                return customSettings;
            }
        }

        public string BackupPath
        {
            get
            {
                // GetCurrentMethod().Name here is the accessor name: get_BackupPath in the getter
                // and set_BackupPath in the setter. ExtractPropertyName must map both to the same
                // key, or a stored value will not be read back.
                string propertyName = this.ExtractPropertyName(MethodInfo.GetCurrentMethod().Name);
                object o = this.GetSetting(propertyName);
                // The default is returned when the entry is missing or when the stored value is
                // not a string.
                if (o != null && o is string)
                    return (string)o;
                else
                    return defaultBackupPath;
            }
            set
            {
                string propertyName = this.ExtractPropertyName(MethodInfo.GetCurrentMethod().Name);
                this.UpdateSetting(propertyName, value);
            }
        }

        public string DatabaseName
        {
            get
            {
                string propertyName = this.ExtractPropertyName(MethodInfo.GetCurrentMethod().Name);
                // The same lookup pattern is used here and in every property below; only the
                // default differs.
                object o = this.GetSetting(propertyName);
                if (o != null && o is string)
                    return (string)o;
                else
                    return defaultDatabaseName;
            }
            set
            {
                string propertyName = this.ExtractPropertyName(MethodInfo.GetCurrentMethod().Name);
                this.UpdateSetting(propertyName, value);
            }
        }

        public string ServerName
        {
            get
            {
                string propertyName = this.ExtractPropertyName(MethodInfo.GetCurrentMethod().Name);
                object o = this.GetSetting(propertyName);
                // Any stored string wins over the default, even an empty one, so an empty server
                // name is returned as it is.
                if (o != null && o is string)
                    return (string)o;
                else
                    return defaultServerName;
            }
            set
            {
                string propertyName = this.ExtractPropertyName(MethodInfo.GetCurrentMethod().Name);
                this.UpdateSetting(propertyName, value);
            }
        }

        public string LocalDBServerName
        {
            get
            {
                string propertyName = this.ExtractPropertyName(MethodInfo.GetCurrentMethod().Name);
                object o = this.GetSetting(propertyName);
                if (o != null && o is string)
                    return (string)o;
                else
                    return defaultLocalDBServerName;
            }
            set
            {
                string propertyName = this.ExtractPropertyName(MethodInfo.GetCurrentMethod().Name);
                this.UpdateSetting(propertyName, value);
            }
        }
    }
}
