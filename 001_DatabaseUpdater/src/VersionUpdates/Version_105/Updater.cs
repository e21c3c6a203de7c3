/*
 * Applies the 1.0.4 to 1.0.5 schema step. A caller sets Connection, which must already be open
 * because BeginTransaction needs that, and may call DatabaseNeedsUpdating to see whether a
 * DatabaseVersion row for 1.0.5 exists, then calls ExecuteUpdate. ExecuteUpdate loads the update
 * objects for the Version_105 Scripts.xml name, opens one named transaction and passes both to
 * RunUpdates. RunUpdates checks IsValid, runs Execute and raises progress through the shared
 * progressHandler delegate. A failed Execute becomes an exception, so the whole step rolls back as
 * one unit and ExecuteUpdate returns false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_105
{
    public class Updater : IDatabaseUpdater
    {
        private SqlConnection connection;
        /// <summary>
        /// Multicast delegate built by the UpgradeProgressEvent accessors. It is null while nobody
        /// is subscribed, which is why every raise checks it first.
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
                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_105.Scripts.xml", this.connection);

                // Run the updates
                this.RunUpdates(dbObjects, transaction);

                // This completion message is sent before Commit, so listeners see it before the
                // changes are committed.
                if (this.progressHandler != null)
                {
                    this.progressHandler(this, new UpdateProgressEventArgs(0, "Update to version " + this.VersionTo + " is complete."));
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Any exception, including the one RunUpdates throws when an Execute returns
                // false, is logged in full and the transaction is rolled back. The method then
                // returns false, so callers never see the exception.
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
        /// Returns true when DatabaseVersion has no row whose Version equals VersionTo, meaning
        /// 1.0.5 is not recorded yet. A matching row gives false.
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
            bool result = false;

            // The query runs on the connection without any transaction, and VersionTo is the fixed
            // literal "1.0.5".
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
                // A SqlException, for example when the DatabaseVersion table does not exist yet,
                // is logged and counted as needing the update.
                UpdateEngine.Instance.LogMessage("The " + this.VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        /// <summary>
        /// Custom accessors keep subscribers in progressHandler. Removing a handler that was never
        /// added leaves the list unchanged.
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
        /// Nothing inside this class reads VersionFrom; only VersionTo is used here.
        /// </summary>
        public string VersionFrom
        {
            get { return "1.0.4"; }
        }

        public string VersionTo
        {
            get { return "1.0.5"; }
        }

        // Main Update Function
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            // i is the 1-based position of the current object. It feeds both the "n of m" text and
            // the percentage.
            int i = 1;

            // loop through and action each IDatabaseObject in the dbObjects array
            foreach (IDatabaseObject dbObject in dbObjects)
            {
                if (this.progressHandler != null)
                {
                    // The percentage is (i*100)/Length with integer division, so with 3 objects
                    // the steps report 33, 66 and 100. An empty array skips the loop, so the
                    // division never sees zero.
                    this.progressHandler(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length, "Validating Update " + i + " of " + dbObjects.Length));
                }
                // When IsValid returns false, the object is skipped and reported as not required;
                // it neither runs nor fails the step.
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
                        // This throw unwinds to the catch in ExecuteUpdate, which also rolls back
                        // objects that already executed earlier in this loop.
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
