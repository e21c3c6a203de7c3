/*
 * Applies the 1.0.2 to 1.0.3 schema step on a caller-supplied, already open SqlConnection.
 * DatabaseNeedsUpdating tells whether 1.0.3 is already recorded in DatabaseVersion. ExecuteUpdate
 * then opens a single transaction, loads the update objects for the Version_103 Scripts.xml name
 * and lets RunUpdates validate and execute each one while raising progress events. Any failure is
 * logged and rolled back as a whole, and ExecuteUpdate reports it by returning false.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_103
{
    public class Updater : IDatabaseUpdater
    {
        private SqlConnection connection;
        /// <summary>
        /// Holds every subscriber of UpgradeProgressEvent as one combined delegate. It stays null
        /// until something subscribes, so each raise is guarded.
        /// </summary>
        private UpdateProgressEventHandler progressHandler;

        /// <summary>
        /// Must be set, and the connection opened, before either public method runs, because both
        /// use it directly.
        /// </summary>
        public SqlConnection Connection
        {
            get { return this.connection; }
            set { this.connection = value; }
        }

        public bool ExecuteUpdate()
        {
            // Create the database transaction
            SqlTransaction transaction = this.connection.BeginTransaction("UPDATING_TO_VERSION_" + this.VersionTo);

            try
            {
                if (this.progressHandler != null)
                {
                    this.progressHandler(this, new UpdateProgressEventArgs(0, "Adding new objects"));
                }

                // Run the database updates for this version
                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_103.Scripts.xml", this.connection);

                // Run the updates
                this.RunUpdates(dbObjects, transaction);

                if (this.progressHandler != null)
                {
                    // Raised before Commit, so "complete" reaches listeners ahead of the commit
                    // itself.
                    this.progressHandler(this, new UpdateProgressEventArgs(0, "Update to version " + this.VersionTo + " is complete."));
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Reached by any failure inside the try, including the throw in RunUpdates. The
                // exception is logged, the transaction is rolled back, a failure message is raised
                // and false is returned.
                UpdateEngine.Instance.LogMessage(ex.ToString());
                transaction.Rollback();
                if (this.progressHandler != null)
                {
                    this.progressHandler(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + this.VersionTo + " HAS FAILED!"));
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks for a DatabaseVersion row with Version "1.0.3"; no row means the update is still
        /// needed and gives true.
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
            bool result = false;

            SqlCommand command = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version='" + this.VersionTo + "'", this.connection);

            try
            {
                SqlDataReader reader = command.ExecuteReader();

                // Read returning false means an empty result, so the version was never recorded.
                if (!reader.Read())
                {
                    result = true;
                }

                reader.Close();

                return result;
            }
            catch (SqlException)
            {
                // A SqlException, such as a missing DatabaseVersion table, is logged and answered
                // with true so the step gets applied.
                UpdateEngine.Instance.LogMessage("The " + this.VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        /// <summary>
        /// Subscriptions are merged with Delegate.Combine and dropped with Delegate.Remove on the
        /// private field.
        /// </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent
        {
            add
            {
                this.progressHandler = (UpdateProgressEventHandler)Delegate.Combine(this.progressHandler, value);
            }
            remove
            {
                this.progressHandler = (UpdateProgressEventHandler)Delegate.Remove(this.progressHandler, value);
            }
        }

        /// <summary>
        /// Only VersionTo is referenced inside this class.
        /// </summary>
        public string VersionFrom
        {
            get { return "1.0.2"; }
        }

        public string VersionTo
        {
            get { return "1.0.3"; }
        }

        // Main Update Function
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            // i counts from 1, so the last object reports 100 percent.
            int i = 1;

            // loop through and action each IDatabaseObject in the dbObjects array
            foreach (IDatabaseObject dbObject in dbObjects)
            {
                if (this.progressHandler != null)
                {
                    // The progress value is (i*100)/Length with integer truncation; for 4 objects
                    // that gives 25, 50, 75 and 100. All messages for one object share the same
                    // value.
                    this.progressHandler(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length, "Validating Update " + i + " of " + dbObjects.Length));
                }
                // The object decides, within the transaction, whether it still applies; if not, it
                // is reported as not required and skipped.
                if (dbObject.IsValid(transaction))
                {
                    if (this.progressHandler != null)
                    {
                        this.progressHandler(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length, "Executing Update " + i + " of " + dbObjects.Length));
                    }

                    bool result = dbObject.Execute(transaction);

                    if (!result)
                    {
                        if (this.progressHandler != null)
                        {
                            this.progressHandler(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length, "Update " + i + " of " + dbObjects.Length + " failed"));
                        }
                        // Turns a false Execute into an exception, so ExecuteUpdate rolls back
                        // everything done so far in this step.
                        throw new Exception("Database update has failed");
                    }
                    else
                    {
                        if (this.progressHandler != null)
                        {
                            this.progressHandler(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length, "Update " + i + " of " + dbObjects.Length + " completed"));
                        }
                    }
                }
                else
                {
                    if (this.progressHandler != null)
                    {
                        this.progressHandler(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length, "Update " + i + " of " + dbObjects.Length + " is not required"));
                    }
                }

                i++;
            }
        }
    }
}
