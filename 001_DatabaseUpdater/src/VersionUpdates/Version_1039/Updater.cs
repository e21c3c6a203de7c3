/*
 * Moves a database from release 1.0.38 to 1.0.39 by running this release's embedded update scripts
 * inside one named transaction and committing only if all of them succeed. Progress messages go to
 * UpgradeProgressEvent subscribers, and any exception is logged, rolls back the transaction and
 * makes ExecuteUpdate return false. Connection must be set and open before either public method is
 * called.
 */
using System;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_1039
{
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Set by the caller. It is the connection the transaction is begun on and the version
        /// check runs against.
        /// </summary>
        private SqlConnection connection;
        /// <summary>
        /// Null until a handler is attached, so each raise tests it first.
        /// </summary>
        private event UpdateProgressEventHandler FUpgradeProgressEvent;

        #region IDatabaseUpdater Members

        /// <summary>
        /// Raised as the update progresses.
        /// </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent
        {
            add { FUpgradeProgressEvent += value; }
            remove { FUpgradeProgressEvent -= value; }
        }

        /// <summary>
        /// Gets or sets the connection.
        /// </summary>
        /// <value>The connection.</value>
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
        /// Executes the update.
        /// </summary>
        /// <returns></returns>
        public bool ExecuteUpdate()
        {
            // Named for example UPDATING_TO_VERSION_1.0.39. All updates below run in it, so a
            // failure leaves the database as it was.
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);
            try
            {
                //Notify start of upgrade
                if (FUpgradeProgressEvent != null)
                    FUpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));

                // Process updates
                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1039.Scripts.xml", connection);
                // Throws on the first update that applies but fails to execute, which skips the
                // commit.
                RunUpdates(dbObjects, transaction);

                //Notify commit transaction
                if (FUpgradeProgressEvent != null)
                    FUpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));
                transaction.Commit();
            }
            catch (Exception excep)
            {
                //Log Exception
                UpdateEngine.Instance.LogMessage(excep.ToString());

                //Rollback Transaction
                transaction.Rollback();

                //Notify
                if (FUpgradeProgressEvent != null)
                    FUpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));
                // The caller learns of failure only through this false result and the progress
                // message.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Databases the is compatable.
        /// </summary>
        /// <returns></returns>
        public bool DatabaseNeedsUpdating()
        {
            // A row in DatabaseVersion whose Version equals VersionTo means the release is already
            // applied. No row means the update is needed, and a SqlException such as a missing
            // table is logged and also answers true.
            bool needsUpdating = false;
            SqlCommand cmd = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version='" + VersionTo + "'", connection);
            try
            {
                SqlDataReader dataReader = cmd.ExecuteReader();
                if (!dataReader.Read())
                    needsUpdating = true;

                dataReader.Close();
                return needsUpdating;
            }
            catch (SqlException)
            {
                UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        #endregion

        /// <summary>
        /// Gets the version from.
        /// </summary>
        /// <value>The version from.</value>
        public string VersionFrom
        {
            get
            {
                return "1.0.38";
            }
        }

        /// <summary>
        /// Gets the version to.
        /// </summary>
        /// <value>The version to.</value>
        public string VersionTo
        {
            get
            {
                return "1.0.39";
            }
        }

        /// <summary>
        /// Runs the updates.
        /// </summary>
        /// <param name="dbObjects">The db objects.</param>
        /// <param name="transaction">The transaction.</param>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            // i counts from 1, so progress (i * 100) / Length in integer arithmetic reaches 100 on
            // the last update. Two updates report 50, then 100.
            int i = 1;
            foreach (IDatabaseObject dbObject in dbObjects)
            {
                //Notify
                if (FUpgradeProgressEvent != null)
                    FUpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length,
                    "Validating Update " + i + " of " + dbObjects.Length));

                // Updates that are not valid for the current database are skipped and reported as
                // not required.
                if (dbObject.IsValid(transaction))
                {
                    //Notify
                    if (FUpgradeProgressEvent != null)
                        FUpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length,
                        "Executing Update " + i + " of " + dbObjects.Length));

                    //Execute Object
                    bool res = dbObject.Execute(transaction);
                    if (!res)
                    {
                        //Notify
                        if (FUpgradeProgressEvent != null)
                            FUpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length,
                            "Update " + i + " of " + dbObjects.Length + " failed"));
                        // Aborts the remaining updates. ExecuteUpdate catches this and rolls back
                        // the ones already run.
                        throw new Exception("Database update has failed");
                    }
                    else
                    {
                        //Notify
                        if (FUpgradeProgressEvent != null)
                            FUpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length,
                            "Update " + i + " of " + dbObjects.Length + " completed"));
                    }
                }
                else
                {
                    //Notify
                    if (FUpgradeProgressEvent != null)
                        FUpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length,
                        "Update " + i + " of " + dbObjects.Length + " is not required"));
                }
                i++;
            }
        }
    }
}
