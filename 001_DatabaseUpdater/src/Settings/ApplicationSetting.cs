/*
 * Holds one named setting and its value as a serializable pair. The value is an untyped object,
 * and both members are plain read/write properties.
 */
using System;

namespace DatabaseUpdater.Settings
{
	/// <summary>
	/// Represents an Application Setting including it's
	/// name and persistable value
	/// </summary>
    [Serializable]
    public sealed class ApplicationSetting
	{
		#region Fields
		/// <summary>
		/// ApplicationSettings matches settings by this name using ordinal string equality.
		/// </summary>
		private String settingName;
		private Object settingValue;

		#endregion

		#region Constructors

		/// <summary>
		/// Default Constructor
		/// </summary>
		public ApplicationSetting()
		{

		}

		/// <summary>
		/// Creates a new instance of the <see cref="ApplicationSetting">ApplicationSetting</see> class.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="value"></param>
		public ApplicationSetting(string name, Object value)
		{
			// The parameterless constructor leaves both members null. This one stores the
			// arguments as given, nulls included.
			SettingName = name;
			SettingValue = value;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the name of Application Setting
		/// </summary>		
		public String SettingName
		{
			get
			{
				return this.settingName;
			}
			set
			{
				this.settingName = value;
			}
		}

		/// <summary>
		/// Gets or sets the value of the Application Setting
		/// </summary>
		public Object SettingValue
		{
			get
			{
				return this.settingValue;
			}
			set
			{
				this.settingValue = value;
			}
		}

		#endregion						
	}
}
