/*
 * Upgrades a SQL Server database from 1.0.20 to 1.0.21. The caller sets Connection before anything
 * else. DatabaseNeedsUpdating checks for a DatabaseVersion row containing VersionTo, and
 * ExecuteUpdate applies the changes. ExecuteUpdate loads this version's object list via
 * UpdateEngine.ReadDatabaseUpdates and passes it to RunUpdates, all inside a single named
 * transaction. IsValid decides whether each object runs. A false Execute result throws and rolls
 * the batch back. Progress goes to handlers added with UpgradeProgressEvent.
 */
using System;
using log4net.Core;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_1021
{
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Both public methods use this field without checking it, so it needs to be assigned and
        /// open before they are called.
        /// </summary>
        private SqlConnection connection;

        /// <summary>
        /// This event is used to pass back update progress to the Database Updater GUI
        /// </summary>
        private event UpdateProgressEventHandler UpgradeProgress;

        public SqlConnection Connection
        {
            set { connection = value; }
            get { return connection; }
        }

        /// <summary>
        /// Run through the updates and bring the database up tp date
        /// </summary>
        public bool ExecuteUpdate()
        {
            // The transaction is named UPDATING_TO_VERSION_1.0.21. Every object executes on it, so
            // the version's changes are committed or undone together.
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);

            try
            {
                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new UpdateProgressEventArgs(0, "Adding new objects"));
                }
                
                // Add New objects to the database
                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1021.Scripts.xml", connection);
                // A failure while reading the list or running an object raises an exception. It
                // skips the completion message and Commit and goes to the catch below.
                RunUpdates(dbObjects, transaction);

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                UpdateEngine.Instance.LogMessage(ex.ToString());
                // The exception is logged and then the transaction's work is undone. It is not
                // rethrown, so failure reaches the caller only as the event message and a false
                // return.
                transaction.Rollback();

                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Run any checks to see if this update is required..
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
            bool updateRequired = false;

            // If a row comes back, 1.0.21 is already recorded, so the method returns true only
            // when no row is read.
            SqlCommand sqlCommand = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version='" + VersionTo + "'", connection);

            try
            {
                SqlDataReader reader = sqlCommand.ExecuteReader();

                if (!reader.Read())
                {
                    updateRequired = true;
                }
                reader.Close();

                return updateRequired;
            }
            catch (SqlException )
            {
                // A SqlException, such as when the query cannot run against this database, is
                // logged and read as a sign that the update should be applied.
                UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        /// <summary>
        /// Handlers are forwarded to the private UpgradeProgress event. It remains null until one
        /// is added, hence the null check before each raise.
        /// </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent
        {
            add
            {
                UpgradeProgress += value;
            }
            remove
            {
                UpgradeProgress -= value;
            }
        }

        public string VersionFrom
        {
            get
            {
                return "1.0.20";
            }
        }

        public string VersionTo
        {
            get
            {
                return "1.0.21";
            }
        }

        /// <summary>
        /// Go through each database object array and detect if it is valid.
        /// Invalid database objects will not be executed. Ie. if a proc
        /// has already been created, it will be detected as invalid and it
        /// will skipped.
        /// </summary>
        /// <param name="dbObjects"></param>
        /// <param name="transaction"></param>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            // Starting the count at 1 makes the final object report 100. With 5 objects, integer
            // division gives 20, 40, 60, 80 and 100. An empty array never enters the loop, so
            // Length is never divided by.
            int updateCount = 1;
            foreach (IDatabaseObject dbObject in dbObjects)
            {
                if (UpgradeProgress != null)
                {
                    UpgradeProgress(this, new UpdateProgressEventArgs((updateCount * 100) / dbObjects.Length, "Validating Update " + updateCount + " of " + dbObjects.Length)); ;
                }

                // Invalid objects are not run but are still counted, keeping the percentage
                // moving.
                if (dbObject.IsValid(transaction))
                {
                    if (UpgradeProgress != null)
                    {
                        UpgradeProgress(this, new UpdateProgressEventArgs((updateCount * 100) / dbObjects.Length, "Executing Update " + updateCount + " of " + dbObjects.Length));
                    }

                    // If the db object is valid for execution, run it
                    bool success = dbObject.Execute(transaction);

                    if (!success)
                    {
                        if (UpgradeProgress != null)
                        {
                            UpgradeProgress(this, new UpdateProgressEventArgs((updateCount * 100) / dbObjects.Length, "Update " + updateCount + " of " + dbObjects.Length + " failed"));
                        }

                        // Throwing ends the loop at the first failure, so remaining objects are
                        // not checked. The catch in ExecuteUpdate rolls back all prior work.
                        throw new Exception("Database update has failed");
                    }

                    if (UpgradeProgress != null)
                    {
                        UpgradeProgress(this, new UpdateProgressEventArgs((updateCount * 100) / dbObjects.Length, "Update " + updateCount + " of " + dbObjects.Length + " completed"));
                    }
                }
                else
                {
                    if (UpgradeProgress != null)
                    {
                        UpgradeProgress(this, new UpdateProgressEventArgs((updateCount * 100) / dbObjects.Length, "Update " + updateCount + " of " + dbObjects.Length + " is not required"));
                    }
                }
                updateCount++;
            }
        }
    }
}
