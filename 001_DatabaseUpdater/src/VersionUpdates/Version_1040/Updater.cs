/*
 * Applies the 1.0.40 database update inside one SQL Server transaction and then sets up a
 * protos_user database role and login. ExecuteUpdate reads this version's update objects through
 * UpdateEngine and passes them to RunUpdates, which validates and runs each one in the transaction
 * while raising UpgradeProgressEvent. After the commit, AddProtosUser runs two batches on the
 * plain connection. Failures in those batches are only logged, so they never undo the committed
 * update. DatabaseNeedsUpdating lets a caller skip the whole step when a DatabaseVersion row for
 * 1.0.40 already exists.
 */
using System;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_1040
{
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Must hold an open connection before any method runs; the update, the role setup and the
        /// version check all use it.
        /// </summary>
        public SqlConnection Connection
        {
            get { return connection; }
            set { connection = value;}
        }	

        public bool ExecuteUpdate()
        {
            // Opens the transaction that every update object receives. Nothing in RunUpdates
            // becomes permanent until the Commit below.
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + this.VersionTo);

            try
            {
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));


                // The update objects are loaded from this version's script resource name and run
                // in array order.
                IDatabaseObject[] databaseObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1040.Scripts.xml", connection);
                RunUpdates(databaseObjects, transaction);

                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + this.VersionTo + " is complete."));

                // After this call the update is permanent, and the transaction's Connection
                // property becomes null.
                transaction.Commit();

                // Runs outside the committed transaction. Its SQL failures are caught and logged
                // inside the method, so the update still counts as successful.
                AddProtosUser(connection);
            }
            catch (Exception ex)
            {
                UpdateEngine.Instance.LogMessage(ex.ToString());
                // The null check keeps Rollback from being called on a transaction that has
                // already committed when something after the commit throws. Before the commit,
                // Connection is set, and the update objects are rolled back as usual.
                if (transaction.Connection != null) transaction.Rollback();

                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + this.VersionTo + " HAS FAILED!"));

                return false;
            }

            return true;
        }

        private void AddAcolyteUser(SqlConnection connection)
        {
            string roleSQL = @"BEGIN
                                EXEC sp_addrole 'acolyte_user'

                                GRANT EXECUTE TO [acolyte_user]
                                GRANT SELECT ON Session TO [acolyte_user]
                                GRANT SELECT ON Users TO [acolyte_user]
                                GRANT SELECT ON DatabaseVersion TO [acolyte_user]
                            END";

            Query roleQuery = new Query(connection);

            try
            {
                roleQuery.SetQuery(roleSQL);
                if (!roleQuery.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Role: {0}", roleSQL));
                }
                
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Role: {0}", roleSQL));
            }

            roleSQL = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\Acolyte Users'
                        EXEC sp_grantdbaccess @loginName
                        EXEC sp_addrolemember N'acolyte_user', @loginName
                    END";

            roleQuery = new Query(connection);
            try
            {
                roleQuery.SetQuery(roleSQL);
                if (!roleQuery.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", roleSQL));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", roleSQL));
            }
        }

        /// <summary>
        /// Sets up database access for protos_user in two independent batches. Each batch logs a
        /// problem when Query.Execute returns false or throws, and the second batch runs whatever
        /// happened to the first.
        /// </summary>
        private void AddProtosUser(SqlConnection connection)
        {
            // Creates the protos_user role. It gets EXECUTE on the whole database and SELECT on
            // Session, Users and DatabaseVersion only.
            string roleSQL = @"BEGIN
                                EXEC sp_addrole 'protos_user'

                                GRANT EXECUTE TO [protos_user]
                                GRANT SELECT ON Session TO [protos_user]
                                GRANT SELECT ON Users TO [protos_user]
                                GRANT SELECT ON DatabaseVersion TO [protos_user]
                            END";

            // Query is built on the bare connection; the transaction has already committed at this
            // point.
            Query roleQuery = new Query(connection);

            try
            {
                roleQuery.SetQuery(roleSQL);
                if (!roleQuery.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Role: {0}", roleSQL));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Role: {0}", roleSQL));
            }

            // Builds the login name from the server's machine name followed by \Protos Users. It
            // grants that login access to the database and adds it to the protos_user role, so
            // this batch relies on the first one having created the role.
            roleSQL = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\Protos Users'
                        EXEC sp_grantdbaccess @loginName
                        EXEC sp_addrolemember N'protos_user', @loginName
                    END";

            // A fresh Query is built for the second batch instead of reusing the first one.
            roleQuery = new Query(connection);
            try
            {
                roleQuery.SetQuery(roleSQL);
                if (!roleQuery.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", roleSQL));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", roleSQL));
            }
        }

        /// <summary>
        /// Returns true when DatabaseVersion has no row for VersionTo. The command is not enlisted
        /// in any transaction, so it must be called before ExecuteUpdate begins one on this
        /// connection.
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
                // Every SqlException from the lookup is logged and answered with true, so a failed
                // check leads to running the update.
                UpdateEngine.Instance.LogMessage("The " + this.VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        public event UpdateProgressEventHandler UpgradeProgressEvent;

        #region Private methods
        /// <summary>
        /// Runs the objects in order. IsValid decides whether each one applies, and a false result
        /// from Execute throws so that ExecuteUpdate rolls everything back. Percent is curUpdate *
        /// 100 / Length using integer division; with 4 objects the reports are 25, 50, 75 and 100.
        /// An empty array never enters the loop, so there is no division by zero.
        /// </summary>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            int curUpdate = 1;
            foreach (IDatabaseObject dbObj in dbObjects)
            {
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs((curUpdate * 100) / dbObjects.Length,
                                                                           "Validating Update " + curUpdate + " of " + dbObjects.Length));

                // An object whose IsValid is false is only reported as not required, and the loop
                // moves on.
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
                        
                        // This exception is caught by ExecuteUpdate and never reaches the caller.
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
        /// <summary>
        /// Set only through Connection and shared by the update, the role setup and the version
        /// check.
        /// </summary>
        private SqlConnection connection;

        #endregion


        #region IDatabaseUpdater Members


        #region IDatabaseUpdater Members

        public string VersionFrom
        {
            get
            {
                return "1.0.39";
            }
        }

        /// <summary>
        /// Used for the transaction name, the DatabaseVersion lookup and the progress text.
        /// </summary>
        public string VersionTo
        {
            get
            {
                return "1.0.40";
            }
        }

        #endregion

        #endregion
    }
}
