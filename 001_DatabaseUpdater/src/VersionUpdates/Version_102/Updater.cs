/*
 * Applies the 1.0.1 to 1.0.2 schema step using a caller-set, already open SqlConnection.
 * DatabaseNeedsUpdating checks DatabaseVersion for a 1.0.2 row. ExecuteUpdate opens one
 * transaction, loads the update objects for the Version_102 Scripts.xml name and has RunUpdates
 * validate and execute each one with progress events, then commits. Unlike a report-then-commit
 * order, this step commits first and only then announces completion. Failures are logged, rolled
 * back and returned as false.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_102
{
    public class Updater : IDatabaseUpdater
    {
        private SqlConnection connection;
        /// <summary>
        /// Holds the combined UpgradeProgressEvent subscribers; it is null when there are none, so
        /// each raise is preceded by a null check.
        /// </summary>
        private UpdateProgressEventHandler progressHandler;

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
                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_102.Scripts.xml", this.connection);

                // Run the updates
                this.RunUpdates(dbObjects, transaction);

                // Commit runs before the completion message, so "complete" is only announced after
                // the changes are committed.
                transaction.Commit();

                if (this.progressHandler != null)
                {
                    this.progressHandler(this, new UpdateProgressEventArgs(0, "Update to version " + this.VersionTo + " is complete."));
                }
            }
            catch (Exception ex)
            {
                // Handles any exception from the try, including the one RunUpdates throws on a
                // failed Execute. It logs, rolls back, raises the failure text and returns false.
                UpdateEngine.Instance.LogMessage(ex.ToString());
                if (transaction.Connection != null) transaction.Rollback();
                if (this.progressHandler != null)
                {
                    this.progressHandler(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + this.VersionTo + " HAS FAILED!"));
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true if DatabaseVersion has no row with Version "1.0.2", or if querying it
        /// raises a SqlException.
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
            bool result = false;

            // Executed on the bare connection with no transaction attached.
            SqlCommand command = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version='" + this.VersionTo + "'", this.connection);

            try
            {
                SqlDataReader reader = command.ExecuteReader();

                if (!reader.Read())
                {
                    result = true;
                }

                reader.Close();

                return result;
            }
            catch (SqlException)
            {
                // The DatabaseVersion table missing, or any other SqlException, is taken to mean
                // the step has not been applied.
                UpdateEngine.Instance.LogMessage("The " + this.VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        /// <summary>
        /// Accessors route subscriptions into the private delegate field via Delegate.Combine and
        /// Delegate.Remove.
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
        /// VersionTo drives the transaction name, the query and the messages; VersionFrom is unused
        /// here.
        /// </summary>
        public string VersionFrom
        {
            get { return "1.0.1"; }
        }

        public string VersionTo
        {
            get { return "1.0.2"; }
        }

        // Main Update Function
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            // Starts at 1 so the final object reports (Length*100)/Length, which is 100.
            int i = 1;

            // loop through and action each IDatabaseObject in the dbObjects array
            foreach (IDatabaseObject dbObject in dbObjects)
            {
                if (this.progressHandler != null)
                {
                    // Integer math: with 5 objects the steps show 20, 40, 60, 80 and 100.
                    this.progressHandler(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length, "Validating Update " + i + " of " + dbObjects.Length));
                }
                // When an object reports it does not apply, it is counted but not executed.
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
                        // Raising here lets ExecuteUpdate undo the earlier successful objects of
                        // this step along with this one.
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
