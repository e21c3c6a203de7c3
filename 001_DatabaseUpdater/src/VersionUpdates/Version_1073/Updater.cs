/*
 * Upgrades a database from version 1.0.72 to 1.0.73. ExecuteUpdate begins one transaction on the
 * already open Connection and loads the update objects from the Scripts.xml embedded under this
 * namespace. RunUpdates then validates and executes them in order while raising
 * UpgradeProgressEvent, and the transaction commits only if every object succeeds.
 * DatabaseNeedsUpdating lets the caller skip this step when a DatabaseVersion row for 1.0.73
 * already exists. Failures are logged, the transaction is rolled back, and the result becomes
 * false.
 */
using System;
using System.Data.SqlClient;
using System.ServiceProcess;
using DatabaseUpdater.DatabaseObjects;
using DatabaseUpdater;

namespace DatabaseUpdater.VersionUpdates.Version_1073
{
    /// <summary>
    /// This class is responsible for updating a 1.0.72 database to version 1.0.73
    /// </summary>
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Must be set and opened before ExecuteUpdate or DatabaseNeedsUpdating is called, since
        /// both use it directly.
        /// </summary>
        private SqlConnection connection;

        /// <summary>
        /// Gets or sets the Database connection
        /// </summary>
        public SqlConnection Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        /// <summary>
        /// Performs the database updates
        /// </summary>
        /// <returns>True is successful, otherwise false if a failure occurred</returns>
        public bool ExecuteUpdate()
        {
            // Begun before the try, so an error here propagates to the caller instead of producing
            // false. The name becomes "UPDATING_TO_VERSION_1.0.73".
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + this.VersionTo);

            try
            {
                if (UpgradeProgressEvent != null) UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));

                // Resolves to "DatabaseUpdater.VersionUpdates.Version_1073.Scripts.xml" because it
                // is built from this class's namespace.
                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates(string.Format("{0}.Scripts.xml", typeof(Updater).Namespace), connection);
                RunUpdates(dbObjects, transaction);
                // Reached only when RunUpdates finishes without throwing, so all scripted changes
                // commit together or none do.
                transaction.Commit();

                if (UpgradeProgressEvent != null) UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));
            }
            catch (Exception ex)
            {
                UpdateEngine.Instance.LogMessage(ex.ToString());
                // The Connection check skips Rollback once the transaction is finished, as it is
                // after a successful Commit if a later progress handler throws.
                if (transaction.Connection != null) transaction.Rollback();
                if (UpgradeProgressEvent != null) UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks if the database requires updating
        /// </summary>
        /// <returns>True if the database requries updating, otherwise false</returns>
        public bool DatabaseNeedsUpdating()
        {
            bool needsUpdate = false;
            // Looks for a row whose Version equals "1.0.73".
            SqlCommand command = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version='" + this.VersionTo + "'", connection);
            try
            {
                SqlDataReader reader = command.ExecuteReader();
                // No matching row means 1.0.73 has not been recorded, so the update is needed.
                if (!reader.Read()) needsUpdate = true;
                reader.Close();

                return needsUpdate;
            }
            catch (SqlException)
            {
                // A SqlException, for instance from a missing DatabaseVersion table, is read as
                // "needs updating"; other exceptions are not caught here.
                UpdateEngine.Instance.LogMessage("The " + this.VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        #region Private Functions


        /// <summary>
        /// Occours when the updater has an update
        /// </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent;

        /// <summary>
        /// Gets the version string this class is responsible for
        /// </summary>
        public string VersionFrom
        {
            get { return "1.0.72"; }
        }

        /// <summary>
        /// Gets the version string of the version this class is updating to
        /// </summary>
        public string VersionTo
        {
            get { return "1.0.73"; }
        }

        /// <summary>
        /// Runs the updates to 1.0.73
        /// </summary>
        /// <param name="dbObjects"></param>
        /// <param name="transaction"></param>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            // Starts at 1, so progress is count*100/Length: 2 objects report 50 then 100. With no
            // objects, the loop body and its division never run.
            int count = 1;
            foreach(IDatabaseObject dbi in dbObjects)
            {
                if( UpgradeProgressEvent != null) UpgradeProgressEvent(this, new UpdateProgressEventArgs((count*100) / dbObjects.Length, "Validating Update " + count + " of " + dbObjects.Length));
                // A false from IsValid skips the object as not required; only a false from Execute
                // stops the run.
                if (dbi.IsValid(transaction))
                {
                    if (UpgradeProgressEvent != null) UpgradeProgressEvent(this, new UpdateProgressEventArgs((count * 100) / dbObjects.Length, "Executing Update " + count + " of " + dbObjects.Length));
                    bool execStatus = dbi.Execute(transaction);
                    if (!execStatus)
                    {
                        if (UpgradeProgressEvent != null)
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((count * 100) / dbObjects.Length, "Update " + count + " of " + dbObjects.Length + " failed"));
                        // Caught by ExecuteUpdate, which rolls back every object already executed
                        // in this transaction.
                        throw new Exception("Database update has failed");
                    }
                    else
                    {
                        if (UpgradeProgressEvent != null)
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((count * 100) / dbObjects.Length, "Update " + count + " of " + dbObjects.Length + " completed"));
                    }
                }
                else
                {
                    if (UpgradeProgressEvent != null) UpgradeProgressEvent(this, new UpdateProgressEventArgs((count*100) / dbObjects.Length, "Update " + count + " of " + dbObjects.Length + " is not required"));
                }
                count++;
            }
        }
        #endregion
    }
}
