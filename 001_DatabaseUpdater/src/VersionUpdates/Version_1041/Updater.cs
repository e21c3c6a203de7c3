/*
 * Applies the 1.0.41 database update inside a single SQL Server transaction on the connection the
 * caller assigns. DatabaseNeedsUpdating reports whether DatabaseVersion already holds a 1.0.41
 * row. ExecuteUpdate loads this version's update objects through UpdateEngine and gives them to
 * RunUpdates, which checks and runs each one in the transaction while raising
 * UpgradeProgressEvent. On any exception the work is logged and rolled back, and the method
 * returns false.
 */
using System;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_1041
{
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Expects an open connection; it is stored in the connection field that every method here
        /// uses.
        /// </summary>
        public SqlConnection Connection
        {
            get { return connection; }
            set { connection = value;}
        }	

        public bool ExecuteUpdate()
        {
            // The transaction is named "UPDATING_TO_VERSION_1.0.41", and all update objects run
            // inside it.
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + this.VersionTo);

            try
            {
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));


                // UpdateEngine turns this version's script resource name into the update objects,
                // and RunUpdates runs them in array order.
                IDatabaseObject[] databaseObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1041.Scripts.xml", connection);
                RunUpdates(databaseObjects, transaction);

                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + this.VersionTo + " is complete."));

                // Makes all object changes permanent together. If it throws, the catch still
                // reports the upgrade as failed.
                transaction.Commit();
            }
            catch (Exception ex)
            {
                UpdateEngine.Instance.LogMessage(ex.ToString());
                // Discards every change made by the update objects, including objects that had
                // already succeeded.
                transaction.Rollback();

                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + this.VersionTo + " HAS FAILED!"));

                return false;
            }

            return true;
        }


        /// <summary>
        /// Returns true when no DatabaseVersion row has Version equal to VersionTo. The command is
        /// created without a transaction, so it must run while none is open on this connection.
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
            bool updateNeeded = false;
         
            SqlCommand checkVersion = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version=@version", connection);
            checkVersion.Parameters.AddWithValue("@version", this.VersionTo);
            try
            {
                SqlDataReader checkVersionReader = checkVersion.ExecuteReader();

                if (!checkVersionReader.Read())
                    updateNeeded = true;

                checkVersionReader.Close();
                return updateNeeded;
            }
            catch(SqlException )
            {
                // Any SqlException from the lookup is logged and treated as a reason to apply the
                // update.
                UpdateEngine.Instance.LogMessage("The " + this.VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }


        public event UpdateProgressEventHandler UpgradeProgressEvent;

        #region Private methods
        /// <summary>
        /// For each object, IsValid decides whether it applies and Execute applies it. A false from
        /// Execute throws, which ends the loop and triggers the rollback in ExecuteUpdate. Percent
        /// uses integer division: with 2 objects it is 50 and then 100. With no objects the loop
        /// body never runs, so the division by Length never happens.
        /// </summary>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            int curUpdate = 1;
            foreach (IDatabaseObject dbObj in dbObjects)
            {
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs((curUpdate * 100) / dbObjects.Length,
                                                                           "Validating Update " + curUpdate + " of " + dbObjects.Length));

                // Objects that report themselves not valid are skipped without error.
                if (dbObj.IsValid(transaction))
                {
                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((curUpdate * 100) / dbObjects.Length,
                                                                           "Executing Update " + curUpdate + " of " + dbObjects.Length));

                    bool updateSuccessfull = dbObj.Execute(transaction);

                    if (!updateSuccessfull)
                    {
                        if (UpgradeProgressEvent != null)
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((curUpdate * 100) / dbObjects.Length,
                                                       "Update " + curUpdate + " of " + dbObjects.Length + " failed"));
                        
                        throw new Exception("Database update has failed");
                    }
                    else
                    {
                        if (UpgradeProgressEvent != null)
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((curUpdate * 100) / dbObjects.Length,
                                                     "Update " + curUpdate + " of " + dbObjects.Length + " completed"));
                    }
                       
                       
                }
                else
                {
                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((curUpdate * 100) / dbObjects.Length,
                                                       "Update " + curUpdate + " of " + dbObjects.Length + " is not required"));
                }

                curUpdate++;
            }
        }
        #endregion


        #region Private variables
        private SqlConnection connection;

        #endregion


        #region IDatabaseUpdater Members


        #region IDatabaseUpdater Members

        public string VersionFrom
        {
            get
            {
                return "1.0.40";
            }
        }

        /// <summary>
        /// Drives the transaction name, the DatabaseVersion lookup and the progress messages.
        /// </summary>
        public string VersionTo
        {
            get
            {
                return "1.0.41";
            }
        }

        #endregion

        #endregion
    }
}
