/*
 * Brings a SQL Server database from version 1.0.7 to 1.0.8 by running the update objects listed in
 * this version's embedded Scripts.xml resource inside one transaction. DatabaseNeedsUpdating looks
 * for a 1.0.8 row in DatabaseVersion. ExecuteUpdate reads the objects through UpdateEngine and
 * passes them to RunUpdates, which validates and executes them in array order. The first failed
 * execution throws and rolls back every object of this version. Each step is reported through
 * UpgradeProgressEvent, and errors go to UpdateEngine.Instance's log.
 */
namespace DatabaseUpdater.VersionUpdates.Version_108
{
    public class Updater : IDatabaseUpdater
    {
        private System.Data.SqlClient.SqlConnection connection = null;
        /// <summary>
        /// Backing delegate for UpgradeProgressEvent; it is null until a handler subscribes, so
        /// every raise checks it first.
        /// </summary>
        private UpdateProgressEventHandler pUpgradeProgressBarBackgroundWorker = null;

        /// <summary>
        /// Explicit accessors store subscribers in the private delegate so the class can invoke it
        /// directly; combined handlers each receive every message.
        /// </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent
        {
            add { pUpgradeProgressBarBackgroundWorker += value; }
            remove { pUpgradeProgressBarBackgroundWorker -= value; }
        }

        #region IDatabaseUpdater Members
        public System.Data.SqlClient.SqlConnection Connection
        {
            get { return this.connection; }
            set { this.connection = value; }
        }

        /// <summary>
        /// Returns true only after every object was either skipped or executed and the transaction
        /// committed. Any exception is logged, rolled back and reported as false.
        /// </summary>
        public bool ExecuteUpdate()
        {
            // Connection must already be open. All update objects share this transaction, so they
            // commit or roll back as one.
            System.Data.SqlClient.SqlTransaction transaction = connection.BeginTransaction(
                "UPDATING_TO_VERSION_" + this.VersionTo);
            
            try
            {
                if (pUpgradeProgressBarBackgroundWorker != null)
                    pUpgradeProgressBarBackgroundWorker(this, new UpdateProgressEventArgs(0, "Adding new objects"));

                // read updates
                DatabaseUpdater.DatabaseObjects.IDatabaseObject[] dbObjects =
                    UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_108.Scripts.xml", this.connection);
                this.RunUpdates(dbObjects, transaction);

                // Here the completion message is raised before Commit, so a subscriber that throws
                // sends control to the catch and the whole update is rolled back.
                if (pUpgradeProgressBarBackgroundWorker != null)
                    pUpgradeProgressBarBackgroundWorker(this, new UpdateProgressEventArgs(0, "Update to version " + this.VersionTo + " is complete."));

                transaction.Commit();
            }
            catch (System.Exception e)
            {
                UpdateEngine.Instance.LogMessage(e.ToString());
                transaction.Rollback();
                if (pUpgradeProgressBarBackgroundWorker != null)
                    pUpgradeProgressBarBackgroundWorker(this, new UpdateProgressEventArgs(0,
                        "UPGRADE TO VERSION " + this.VersionTo + " HAS FAILED!"));
                return false;
            }

            return true;
        }

        public bool DatabaseNeedsUpdating()
        {
            bool needsUpdating = false;
            // The command carries no transaction, so this check must run before ExecuteUpdate
            // begins one on the same connection.
            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(
                "SELECT * FROM DatabaseVersion WHERE Version=@version", this.connection);
            cmd.Parameters.AddWithValue("@version", this.VersionTo);
            try
            {
                System.Data.SqlClient.SqlDataReader reader = cmd.ExecuteReader();
                // Only whether a row exists matters: none means the update is needed, and one
                // means it is not. The row's columns are never read.
                if (!reader.Read()) needsUpdating = true;
                reader.Close();
                return needsUpdating;
            }
            catch (System.Data.SqlClient.SqlException)
            {
                // A SqlException, for example when the DatabaseVersion table does not exist yet,
                // is logged and treated as needing the update.
                UpdateEngine.Instance.LogMessage("The " + this.VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        public string VersionFrom
        {
            get { return "1.0.7"; }
        }

        public string VersionTo
        {
            get { return "1.0.8"; }
        }
        #endregion

        /// <summary>
        /// Each object is reported at the same percentage through validation, execution and
        /// outcome, so a subscriber sees several messages per object.
        /// </summary>
        private void RunUpdates(DatabaseUpdater.DatabaseObjects.IDatabaseObject[] dbObjects,
            System.Data.SqlClient.SqlTransaction transaction)
        {
            // One-based counter: with 4 objects the percentages are 25, 50, 75 and 100 by integer
            // division. An empty array never enters the loop, so there is no division by zero.
            int i = 1;
            foreach (DatabaseUpdater.DatabaseObjects.IDatabaseObject dbObject in dbObjects)
            {
                if (pUpgradeProgressBarBackgroundWorker != null)
                    pUpgradeProgressBarBackgroundWorker(this, new UpdateProgressEventArgs(
                        (i * 100 / dbObjects.Length), "Validating Update " + i + " of " + dbObjects.Length));

                // Objects that report themselves invalid are skipped as not required and do not
                // fail the update.
                if (dbObject.IsValid(transaction))
                {
                    if (pUpgradeProgressBarBackgroundWorker != null)
                        pUpgradeProgressBarBackgroundWorker(this, new UpdateProgressEventArgs(
                            (i * 100 / dbObjects.Length), "Executing Update " + i + " of " + dbObjects.Length));

                    bool success = dbObject.Execute(transaction);
                    if (!success)
                    {
                        if (pUpgradeProgressBarBackgroundWorker != null)
                            pUpgradeProgressBarBackgroundWorker(this, new UpdateProgressEventArgs(
                                (i * 100 / dbObjects.Length), "Update " + i + " of " + dbObjects.Length + " failed"));

                        // Thrown so that ExecuteUpdate's catch rolls back every earlier object of
                        // this version. The failing item's number appears only in the progress
                        // message above.
                        throw new System.Exception("Database update has failed");
                    }
                    else
                    {
                        if (pUpgradeProgressBarBackgroundWorker != null)
                            pUpgradeProgressBarBackgroundWorker(this, new UpdateProgressEventArgs(
                                (i * 100 / dbObjects.Length), "Update " + i + " of " + dbObjects.Length + " completed"));
                    }
                }
                else
                {
                    if (pUpgradeProgressBarBackgroundWorker != null)
                        pUpgradeProgressBarBackgroundWorker(this, new UpdateProgressEventArgs(
                            (i * 100 / dbObjects.Length), "Update " + i + " of " + dbObjects.Length + " is not required"));
                }

                i++;
            }
        }
        private void UpdateUsers(System.Data.SqlClient.SqlConnection connection)
        {
            string query = @"BEGIN
                                DECLARE @loginName SYSNAME
                                SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Admins'
                                EXEC master..sp_dropsrvrolemember @loginName, @rolename = N'serveradmin'
                                EXEC master..sp_addsrvrolemember @loginName, @rolename = N'sysadmin'
                            END";

            DatabaseUpdater.DatabaseObjects.Query loginQuery = new DatabaseUpdater.DatabaseObjects.Query(connection);
            try
            {
                loginQuery.SetQuery(query);
                if (!loginQuery.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Login: {0}", query));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem updating Login: {0}", query));
            }

            query = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        EXEC master..sp_addsrvrolemember @loginName, @rolename = N'sysadmin'
                    END";

            try
            {
                loginQuery.SetQuery(query);
                if (!loginQuery.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Login: {0}", query));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem updating Login: {0}", query));
            }

            query = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Users'
                        EXEC master..sp_addsrvrolemember @loginName, @rolename = N'sysadmin'
                    END";

            try
            {
                loginQuery.SetQuery(query);
                if (!loginQuery.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Login: {0}", query));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem updating Login: {0}", query));
            }
        }
    }
}
