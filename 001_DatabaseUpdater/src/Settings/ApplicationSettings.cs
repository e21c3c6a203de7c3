/*
 * A list of named settings with lookup by name. AddSetting does not keep names unique, but every
 * lookup uses List.Find, which returns the first match. The earliest entry with a given name
 * therefore wins for both reads and writes, and CurrentSettings likewise keeps the first value per
 * name. The indexer can change existing settings but cannot add new ones.
 */
using System;
using System.Collections;

namespace DatabaseUpdater.Settings
{
	/// <summary>
	/// Generic collection class for containing  
	/// <see cref="ApplicationSetting">ApplicationSetting</see> objects
	/// </summary>
    [Serializable]
    public sealed class ApplicationSettings : System.Collections.Generic.List<ApplicationSetting>
	{
		#region Constructors

		/// <summary>
		/// Default contructor
		/// </summary>
		public ApplicationSettings()
		{

		}

		/// <summary>
		/// Contructor which takes a hashtable.  Usefull when getting settings
		/// from a custom config section.
		/// </summary>
		/// <param name="settings"></param>
		public ApplicationSettings(Hashtable settings)
		{
			// Each key is turned into a string and added only if that name is not yet present. Two
			// keys with the same string form keep whichever one the Hashtable enumerates first.
			foreach (DictionaryEntry de in settings)
			{
				if (!SettingExists(Convert.ToString(de.Key)))
				{
					AddSetting(de.Key.ToString(), de.Value);
				}
			}
		}

		#endregion

		#region Indexers

		/// <summary>
		/// Allows searching and updating of Application Settings via the 
		/// <see cref="ApplicationSetting.SettingName"/> value.
		/// </summary>		
		public Object this[string settingName]
		{
			get
			{
				// Null is returned both for a missing name and for a setting whose value is null.
				Object result = null;
				ApplicationSetting appSetting = Find(delegate(ApplicationSetting s)
					{
						return s.SettingName == settingName;
					});
				if (appSetting != null) result = appSetting.SettingValue;
				
				return result;
			}
			set
			{
				ApplicationSetting appSetting = Find(delegate(ApplicationSetting s)
					{
						return s.SettingName == settingName;
					});
				// Setting a name that does not exist does nothing; AddSetting is needed to create
				// it.
				if (appSetting != null) appSetting.SettingValue = value;
			}
		}
		#endregion

		#region Properties

		/// <summary>
		/// Converts the ApplicationSettings to a Hashtable collection where the
		/// <see cref="ApplicationSetting.SettingName"/> is the key and
		/// <see cref="ApplicationSetting.SettingValue"/> is the value.
		/// </summary>
		public Hashtable CurrentSettings
		{
			get
			{
				Hashtable result = new Hashtable();
				foreach (ApplicationSetting setting in this)
				{
					// The ContainsKey check stops Hashtable.Add from throwing on a repeated name.
					if (!result.ContainsKey(setting.SettingName))
					{
						result.Add(setting.SettingName, setting.SettingValue);
					}
				}
				return result;
			}
		}
		#endregion

		#region Public Methods		

		/// <summary>
		/// Adds a new <see cref="ApplicationSetting">ApplicationSetting</see> object to
		/// the collection.
		/// </summary>
		/// <param name="settingName"></param>
		/// <param name="settingValue"></param>
		public void AddSetting(String settingName, Object settingValue)
		{
			Add(new ApplicationSetting(settingName, settingValue));
		}

		/// <summary>
		/// Determines whether the setting value exists or not.
		/// </summary>
		/// <param name="settingName">The name of the setting to validate</param>		
		public Boolean SettingExists(string settingName)
		{
			ApplicationSetting foundSetting = Find(delegate(ApplicationSetting a)
				{
					return a.SettingName == settingName;
				});
			if (foundSetting == null)
				return false;
			else
				return true;
		}

		/// <summary>
		/// Removes the application setting from the collection.
		/// </summary>
		/// <param name="settingName">The name of the setting to remove.</param>
		public void RemoveSetting(string settingName)
		{
			foreach (ApplicationSetting appSetting in this)
			{
				if (appSetting.SettingName == settingName)
				{
					// Only the first match is removed. The break is needed because changing the
					// list while the foreach continues would make the enumerator throw.
					Remove(appSetting);
					break;
				}
			}
		}
		#endregion		
	}
}
