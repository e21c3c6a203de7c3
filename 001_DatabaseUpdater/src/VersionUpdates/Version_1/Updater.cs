/*
 * Brings a database to version 1.0 by running a list of database objects inside one transaction
 * and reporting progress through UpgradeProgressEvent. A caller sets Connection, may call
 * DatabaseNeedsUpdating to decide whether to run, then calls ExecuteUpdate. ExecuteUpdate loads
 * the objects through UpdateEngine.ReadDatabaseUpdates and passes them, with its transaction, to
 * RunUpdates. If any object's Execute returns false, the whole transaction is rolled back, so the
 * required objects commit together or not at all.
 */
using System;
using DatabaseUpdater.DatabaseObjects;
using System.Data.SqlClient;

namespace DatabaseUpdater.VersionUpdates.Version_1
{
    public class Updater : IDatabaseUpdater
    {
        #region Implementation of IDatabaseUpdater

        private SqlConnection connection;

        public SqlConnection Connection
        {
            get
            {
                return this.connection;
            }
            set
            {
                this.connection = value;
            }
        }

        /// <summary>
        /// Returns true only after Commit. Any exception inside the try is logged, rolled back and
        /// reported as false, including the one RunUpdates throws when an object fails.
        /// BeginTransaction sits outside the try, so a null or closed Connection throws to the
        /// caller instead of returning false.
        /// </summary>
        public bool ExecuteUpdate()
        {
            // The transaction is named after the target version, here UPDATING_TO_VERSION_1.0, and
            // every object is validated and executed inside it.
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);
            try
            {
                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));
                }
                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1.Scripts.xml", connection);
                RunUpdates(dbObjects, transaction);

                // The completion message is raised before Commit, so listeners see it while the
                // changes are still uncommitted.
                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                UpdateEngine.Instance.LogMessage(ex.ToString());
                transaction.Rollback();
                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Treats the database as already updated when sp_helptext returns at least one row of text
        /// for DatabaseVersion_Add. No rows gives true. A SqlException, which sp_helptext raises
        /// when the object does not exist, is logged and also gives true.
        /// </summary>
        public bool DatabaseNeedsUpdating() {
            bool retval = false;
            SqlCommand command = new SqlCommand("DECLARE @RC int EXEC @RC = sp_helptext DatabaseVersion_Add", connection);
            try
            {
                SqlDataReader reader = command.ExecuteReader();
                if (!reader.Read())
                {
                    retval = true;
                }
                reader.Close();

                return retval;
            }
            catch (SqlException)
            {
                UpdateEngine.Instance.LogMessage("The stored procedure DatabaseVersions does not exist. Updates will be applied.");
                return true;
            }
        }

        public event UpdateProgressEventHandler UpgradeProgressEvent;

        public String VersionFrom
        {
            get
            {
                return "0";
            }
        }

        public String VersionTo
        {
            get
            {
                return "1.0";
            }
        }

        #endregion

        #region private methods
        private void RunUpdates(IDatabaseObject[] dbObjects ,SqlTransaction transaction)
        {
            Int32 updateCounter = 1;
            foreach (IDatabaseObject dbObject in dbObjects)
            {
                if (UpgradeProgressEvent != null)
                {
                    // The percentage uses integer arithmetic on the 1-based counter: with 3
                    // objects the steps report 33, 66 and 100. Every event for one object reuses
                    // the same value. An empty array never enters the loop, so the division by
                    // Length never runs.
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(updateCounter * 100 / dbObjects.Length, "Validating Update " + updateCounter + " of " + dbObjects.Length));
                }
                // Objects whose IsValid returns false are skipped and only reported as not
                // required.
                if (dbObject.IsValid(transaction))
                {
                    if (UpgradeProgressEvent != null)
                    {
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs(updateCounter * 100 / dbObjects.Length, "Executing Update " + updateCounter + " of " + dbObjects.Length));
                    }
                    Boolean retVal = dbObject.Execute(transaction);
                    if (!retVal)
                    {
                        if (UpgradeProgressEvent != null)
                        {
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs(updateCounter * 100 / dbObjects.Length, "Update " + updateCounter + " of " + dbObjects.Length +" failed" ));
                        }
                        // Throwing here unwinds to the catch in ExecuteUpdate, which rolls back
                        // every object already run in this transaction.
                        throw new Exception("Database update has failed");
                    }
                    else {
                        if (UpgradeProgressEvent != null)
                        {
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs(updateCounter * 100 / dbObjects.Length, "Update " + updateCounter + " of " + dbObjects.Length + " completed"));
                        }
                    }
                }
                else
                {
                    if (UpgradeProgressEvent != null)
                    {
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs(updateCounter * 100 / dbObjects.Length, "Update " + updateCounter + " of " + dbObjects.Length + " is not required"));
                    }
                }
                updateCounter++;
            }
        }

        #endregion
    }
}
