/*
 * Applies the 1.0.0 to 1.0.1 schema step. With Connection set to an open connection,
 * DatabaseNeedsUpdating reports whether DatabaseVersion lacks a 1.0.1 row. ExecuteUpdate loads the
 * update objects for the Version_101 Scripts.xml name and runs them inside one transaction through
 * RunUpdates, which validates each object, executes the ones that apply and raises progress
 * through progressHandler. A false Execute or any exception rolls the whole step back, and
 * ExecuteUpdate returns false.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_101
{
    public class Updater : IDatabaseUpdater
    {
        private SqlConnection connection;
        /// <summary>
        /// Combined subscriber list for UpgradeProgressEvent; it is null when empty, hence the
        /// checks before every invocation.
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
                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_101.Scripts.xml", this.connection);

                // Run the updates
                this.RunUpdates(dbObjects, transaction);
               
                if (this.progressHandler != null)
                {
                    // This message goes out before Commit, so listeners hear "complete" before the
                    // data is committed.
                    this.progressHandler(this, new UpdateProgressEventArgs(0, "Update to version " + this.VersionTo + " is complete."));
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Catches every exception from loading, running or committing. It logs the full
                // text, rolls back, raises the failure message and returns false rather than
                // rethrowing.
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
        /// True when no DatabaseVersion row matches "1.0.1", false when one does. The SqlException
        /// path also yields true.
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
            bool result = false;

            // Runs outside the transaction; VersionTo is the constant "1.0.1".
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
                // A SqlException, for example when the DatabaseVersion table is absent on an older
                // database, is logged and treated as "update needed".
                UpdateEngine.Instance.LogMessage("The " + this.VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        /// <summary>
        /// Stores handlers in progressHandler through Delegate.Combine and Delegate.Remove instead
        /// of a field-like event.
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
        /// VersionFrom is not read anywhere in this class.
        /// </summary>
        public string VersionFrom
        {
            get { return "1.0.0"; }
        }

        public string VersionTo
        {
            get { return "1.0.1"; }
        }

        // Main Update Function
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            // 1-based counter shared by the message text and the percentage.
            int i = 1;

            // loop through and action each IDatabaseObject in the dbObjects array
            foreach (IDatabaseObject dbObject in dbObjects)
            {
                if (this.progressHandler != null)
                {
                    // Percent is (i*100)/Length, truncated. With 2 objects it is 50 and then 100;
                    // with 3 objects it is 33, 66 and 100. An empty array never enters the loop,
                    // so there is no division by zero.
                    this.progressHandler(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length, "Validating Update " + i + " of " + dbObjects.Length));
                }
                // Objects whose IsValid check fails inside the transaction are skipped and
                // reported as not required.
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
                        // The exception carries no detail of which object failed. The "Update i of
                        // n failed" progress message above is the only place that says which one.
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
