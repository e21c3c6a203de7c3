using System;
using System.Data.SqlClient;

using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_1013
{
	/// <summary>
	/// Updates the database from version 1.0.12 to version 1.0.13.
	/// </summary>
	public class Updater : IDatabaseUpdater
	{
		/// <summary>
		/// The connection used to upgrade the database
		/// </summary>
		private SqlConnection connection;

		/// <summary>
		/// The connection used to upgrade the database
		/// </summary>
		public SqlConnection Connection
		{
			get { return connection; }
			set { connection = value; }
		}

		/// <summary>
		/// Execute the update on the database
		/// </summary>
		/// <returns>True - if the update was successful</returns>
		public bool ExecuteUpdate()
		{
			SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + this.VersionTo);

			try
			{
				if(UpgradeProgressEvent != null)
					UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));

				IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1013.Scripts.xml", connection);
				RunUpdates(dbObjects, transaction);

				if(UpgradeProgressEvent != null)
					UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + this.VersionTo + " is complete."));

				transaction.Commit();
			}
			catch(Exception  e)
			{
				UpdateEngine.Instance.LogMessage(e.ToString());
				transaction.Rollback();
				if(UpgradeProgressEvent != null)
					UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + this.VersionTo + " HAS FAILED!"));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Check to see if the database needs updating.
        /// Updating is checked by the values in the DatabaseVersion table
		/// </summary>
		public bool DatabaseNeedsUpdating()
		{
			bool bNeedsUpdating = false;

			SqlCommand command = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version=@Version", connection);
			command.Parameters.AddWithValue("@Version", this.VersionTo);

			try
			{
				SqlDataReader reader = command.ExecuteReader();
				if (!reader.Read())
					bNeedsUpdating = true;
				reader.Close();

				return bNeedsUpdating;
			}
			catch(SqlException)
			{
				UpdateEngine.Instance.LogMessage("The " + this.VersionTo + " update does not exist. Updates will be applied.");
				return true;
			}
		}

		/// <summary>
		/// Keep track of the subscribers to the upgrade event
		/// </summary>
		public event UpdateProgressEventHandler UpgradeProgressEvent;

		/// <summary>
		/// The version that this update updates from
		/// </summary>
		public string VersionFrom 
		{ 
			get { return "1.0.12"; }
		}

		/// <summary>
		/// The version that this update updates to
		/// </summary>
		public string VersionTo 
		{ 
			get { return "1.0.13"; }
		}

		/// <summary>
		/// Run the database updates.
		/// </summary>
		private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
		{
			int i = 1;
			foreach(IDatabaseObject dbObject in dbObjects)
			{
				if(UpgradeProgressEvent != null)
					UpgradeProgressEvent(this, new UpdateProgressEventArgs(i * 100 / dbObjects.Length, 
						"Validating Update " + i + " of " + dbObjects.Length));

				if(dbObject.IsValid(transaction))
				{
					if(UpgradeProgressEvent != null)
						UpgradeProgressEvent(this, new UpdateProgressEventArgs(i * 100 / dbObjects.Length,
							"Executing Update " + i + " of " + dbObjects.Length));

					bool bGood = dbObject.Execute(transaction);
					if(!bGood)
					{
						if(UpgradeProgressEvent != null)
							UpgradeProgressEvent(this, new UpdateProgressEventArgs(i * 100 / dbObjects.Length,
								"Update " + i + " of " + dbObjects.Length + " failed"));

						throw new Exception("Database update has failed");
					}
					else
					{
						if(UpgradeProgressEvent != null)
							UpgradeProgressEvent(this, new UpdateProgressEventArgs(i * 100 / dbObjects.Length,
								"Update " + i + " of " + dbObjects.Length + " completed"));
					}
				}
				else
				{
					if(UpgradeProgressEvent != null)
						UpgradeProgressEvent(this, new UpdateProgressEventArgs(i * 100 / dbObjects.Length,  "Update " 
							+ i + " of " + dbObjects.Length + " is not required"));
				}

				i++;
			}
		}
	}
}
