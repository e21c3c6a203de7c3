/*
 * Upgrades a connected SQL Server database from 1.0.23 to 1.0.24 and reports each stage to
 * UpgradeProgressEvent subscribers. A caller sets Connection, can call DatabaseNeedsUpdating to
 * see whether a DatabaseVersion row for 1.0.24 already exists, and then calls ExecuteUpdate.
 * ExecuteUpdate opens one transaction, loads this version's update objects and passes them to
 * RunUpdates, which validates and executes them one at a time. Any exception rolls the whole
 * transaction back, and the method returns false.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DatabaseUpdater;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_1024
{
    /// <summary>
    /// The Updater class provides methods for upgrading the
    /// protocol database to the current version
    /// </summary>
    public class Updater : IDatabaseUpdater
	{
		private SqlConnection connection;
		private UpdateProgressEventHandler onUpgradeProgress;

		public SqlConnection Connection
		{
			get
			{
				return connection;
			}
			set
			{
				connection = value;
			}
		}

		/// <summary>
		/// Call this method to update the protocol SQL server database.
		/// Returns true on success. If any errors are encountered the
		/// update is rolled back and false is returned.
		/// </summary>
		public bool ExecuteUpdate()
		{
			// BeginTransaction sits outside the try, so if the transaction cannot start (for
			// example because the connection is not open) the caller gets an exception, not a
			// false result.
			SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);
			try
			{
				if
					(onUpgradeProgress != null)
				{
					onUpgradeProgress(this, new UpdateProgressEventArgs(0, "Adding new objects"));
				}

				IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1024.Scripts.xml", connection);
				RunUpdates(dbObjects, transaction);

				if (onUpgradeProgress != null)
				{
					onUpgradeProgress(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));
				}

				transaction.Commit();
			}
			catch (Exception ex)
			{
				// Any exception from loading, running or committing lands here. It is logged in
				// full, and then the rollback undoes every update applied so far.
				UpdateEngine.Instance.LogMessage(ex.ToString());
				transaction.Rollback();

				if
					(onUpgradeProgress != null)
				{
					onUpgradeProgress(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));
				}

				return false;
			}

			return true;
		}

		/// <summary>
		/// Use this method to determine if the currently connected SQL server
		/// database requires being updated
		/// </summary>
		public bool DatabaseNeedsUpdating()
		{
			bool databaseNeedsUpdating = false;
			SqlCommand checkForVersion = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version='" + VersionTo + "'", connection);
			try
			{
				// Any row at all means 1.0.24 is already recorded and no update is needed; an
				// empty result means the update is needed.
				SqlDataReader reader = checkForVersion.ExecuteReader();
				if
					(!reader.Read())
				{
					databaseNeedsUpdating = true;
				}
				reader.Close();

				return databaseNeedsUpdating;
			}
			catch (SqlException)
			{
				// A SqlException from the version query is treated the same as a database that has
				// not yet received this update.
				UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
				return true;
			}
		}

		public event UpdateProgressEventHandler UpgradeProgressEvent
		{
			add
			{
				// Lock-free subscribe. The handler is combined onto a snapshot, and the result is
				// published only if the field still holds that snapshot. If another thread changed
				// the field in the meantime, CompareExchange returns the newer value and the loop
				// retries with it.
				UpdateProgressEventHandler handler = onUpgradeProgress;
				UpdateProgressEventHandler assumed;

				do
				{
					assumed = handler;
					UpdateProgressEventHandler combined = (UpdateProgressEventHandler)Delegate.Combine(assumed, value);
					handler = System.Threading.Interlocked.CompareExchange<UpdateProgressEventHandler>(ref onUpgradeProgress, combined, assumed);
				}
				while (handler != assumed);
			}
			remove
			{
				UpdateProgressEventHandler handler = onUpgradeProgress;
				UpdateProgressEventHandler assumed;

				do
				{
					assumed = handler;
					UpdateProgressEventHandler removed = (UpdateProgressEventHandler)Delegate.Remove(assumed, value);
					handler = System.Threading.Interlocked.CompareExchange<UpdateProgressEventHandler>(ref onUpgradeProgress, removed, assumed);
				}
				while (handler != assumed);
			}

		}

		public string VersionFrom
		{
			get
			{
				return "1.0.23";
			}
		}

		public string VersionTo
		{
			get
			{
				return "1.0.24";
			}
		}

		private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
		{
			// Steps count from 1, so the last object reports 100 percent. With 3 objects, integer
			// division gives 1*100/3 = 33, then 66, then 100. An empty array runs no step, so no
			// division by zero happens.
			int step = 1;
			foreach (IDatabaseObject updateStatement in dbObjects)
			{
				if
					(onUpgradeProgress != null)
				{
					onUpgradeProgress(this, new UpdateProgressEventArgs(step * 100 / dbObjects.Length, "Validating Update " + step + " of " + dbObjects.Length));
				}

				if
					(updateStatement.IsValid(transaction))
				{
					if
					(onUpgradeProgress != null)
					{
						onUpgradeProgress(this, new UpdateProgressEventArgs(step * 100 / dbObjects.Length, "Executing Update " + step + " of " + dbObjects.Length));
					}

					if
						(!updateStatement.Execute(transaction))
					{
						if
							(onUpgradeProgress != null)
						{
							onUpgradeProgress(this, new UpdateProgressEventArgs(step * 100 / dbObjects.Length, "Update " + step + " of " + dbObjects.Length + " failed"));
						}
						// This stops the remaining objects. ExecuteUpdate catches the exception
						// and rolls back the objects already executed.
						throw new Exception("Database update has failed");
					}
					else
					{
						if
							(onUpgradeProgress != null)
						{
							onUpgradeProgress(this, new UpdateProgressEventArgs(step * 100 / dbObjects.Length, "Update " + step + " of " + dbObjects.Length + " completed"));
						}
					}
				}
				else
				{
					if
						(onUpgradeProgress != null)
					{
						onUpgradeProgress(this, new UpdateProgressEventArgs(step * 100 / dbObjects.Length, "Update " + step + " of " + dbObjects.Length + " is not required"));
					}
				}

				++step;
			}
		}
	}
}
