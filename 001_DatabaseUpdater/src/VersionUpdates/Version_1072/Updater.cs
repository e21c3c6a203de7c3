/*
 * Upgrades a database from version 1.0.71 to 1.0.72. The caller sets Connection, may ask
 * DatabaseNeedsUpdating whether a DatabaseVersion row for 1.0.72 already exists, and then calls
 * ExecuteUpdate. ExecuteUpdate opens one named transaction and runs the update objects listed in
 * this namespace's embedded Scripts.xml through RunUpdates. It then writes each embedded
 * chromogenic media file into the Agar row whose ID is encoded in the file's resource name, and
 * commits. Only after the commit does it try to register the built-in Windows administrators group
 * as a sysadmin login, outside the transaction. Progress and failure are reported through
 * UpgradeProgressEvent and the engine log rather than by exceptions.
 */
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.ServiceProcess;
using System.IO;
using DatabaseUpdater.DatabaseObjects;
using DatabaseUpdater;

namespace DatabaseUpdater.VersionUpdates.Version_1072
{
    /// <summary>
    /// This class is responsible for updating a 1.0.71 database to version 1.0.72
    /// </summary>
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Resource-name segment that comes just before the agar ID; AddChromogenicDefinitions adds
        /// its position and length to find where the number starts.
        /// </summary>
        private const String FOLDERLOCATION = @"ChromogenicMediaFiles.";
       
        /// <summary>
        /// Shared by every query in this class. It must already be open before ExecuteUpdate,
        /// because BeginTransaction is called on it directly and commands issued while that
        /// transaction is open must join it.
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
            // Created outside the try, so a failure to begin the transaction (for example on a
            // closed connection) reaches the caller instead of producing false. Because the name
            // embeds VersionTo, it becomes "UPDATING_TO_VERSION_1.0.72".
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + this.VersionTo);

            try
            {
                if (UpgradeProgressEvent != null) UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));

                // The resource name is built from this class's namespace, giving
                // "DatabaseUpdater.VersionUpdates.Version_1072.Scripts.xml". Moving the class to
                // another namespace changes which script file is loaded.
                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates(string.Format("{0}.Scripts.xml", typeof(Updater).Namespace), connection);
                // Throws if any object's Execute reports failure, which jumps to the catch below
                // and rolls back every change made so far in this transaction.
                RunUpdates(dbObjects, transaction);
                // Runs after the scripted updates and inside the same transaction, so the Agar
                // rows it writes are committed only together with them. A failure here also rolls
                // back the scripted updates.
                AddChromogenicDefinitions(transaction);
                transaction.Commit();

                if (UpgradeProgressEvent != null) UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));

                // Runs after Commit and without the transaction. Its errors are caught and logged
                // inside UpdateAdmins, so they neither undo the committed version update nor make
                // this method return false.
                UpdateAdmins(connection);
            }
            catch (Exception ex)
            {
                UpdateEngine.Instance.LogMessage(ex.ToString());
                // SqlTransaction.Connection becomes null once the transaction has been committed
                // or rolled back. This check therefore skips Rollback when the exception came
                // after Commit, for example from a progress event handler.
                if (transaction.Connection != null) transaction.Rollback();
                if (UpgradeProgressEvent != null) UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));
                // Every exception raised inside the try ends here, so callers see only false; the
                // detail is in the log message written above.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Scans all manifest resources in the executing assembly. For each one under this
        /// namespace's ChromogenicMediaFiles folder, it parses the agar ID from the name and stores
        /// the file's bytes against that Agar row. If no such resources exist, nothing is written
        /// and no error occurs.
        /// </summary>
        private void AddChromogenicDefinitions(SqlTransaction transaction)
        {
            var manifestResourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            foreach (string resourceName in manifestResourceNames)
            {
                // Matching on the full namespace prefix keeps media files that belong to other
                // version folders from being applied by this updater.
                if (resourceName.Contains(this.GetType().Namespace + ".ChromogenicMediaFiles."))
                {
                    // Points just past the first "ChromogenicMediaFiles." in the name. For
                    // "DatabaseUpdater.VersionUpdates.Version_1072.ChromogenicMediaFiles.12_Blue.xml"
                    // this is the index of the "1" in "12".
                    int numIndex = resourceName.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;
                    // Takes the characters from numIndex up to the next underscore, so the example
                    // above yields "12" and agarID 12. If no underscore follows, the length goes
                    // negative and Substring throws; a non-numeric segment makes int.Parse throw.
                    // Either way the whole update aborts through ExecuteUpdate's catch.
                    int agarID = int.Parse(resourceName.Substring(numIndex, resourceName.IndexOf("_", numIndex) - numIndex));

                    // A fresh stream is opened for each matching resource; the BinaryReader inside
                    // AddChromogenicDefinition disposes it.
                    AddChromogenicDefinition(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName), agarID, transaction);
                }
            }
        }
        /// <summary>
        /// Overwrites AgarColourDefinition of the Agar row with the given ID with the raw bytes of
        /// the resource stream, inside the caller's transaction.
        /// </summary>
        private void AddChromogenicDefinition(Stream resourceStream, int agarID, SqlTransaction transaction)
        {
            // Disposing the BinaryReader also disposes the resource stream it wraps.
            using (BinaryReader br = new BinaryReader(resourceStream))
            {
                // Reads the whole resource in one call using the stream's Length cast to int, so
                // each file is held in memory as a single array.
                byte[] xmlBinary = br.ReadBytes((int)resourceStream.Length);

                // The transaction must be passed to the command because the connection has an open
                // transaction; SqlClient rejects commands on such a connection that are not
                // enlisted in it.
                using (SqlCommand insertCommand = new SqlCommand("UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = @agarID", connection, transaction))
                {
                    insertCommand.Parameters.Add("@xmlBinary", System.Data.SqlDbType.VarBinary).Value = xmlBinary;
                    insertCommand.Parameters.Add("@agarID", System.Data.SqlDbType.Int).Value = agarID;
                    // The affected-row count is ignored, so an agarID with no matching Agar row
                    // writes nothing and raises no error.
                    insertCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Checks if the database requires updating
        /// </summary>
        /// <returns>True if the database requries updating, otherwise false</returns>
        public bool DatabaseNeedsUpdating()
        {
            // Stays false when at least one DatabaseVersion row equals VersionTo, so the method
            // returns true only when "1.0.72" has not been recorded yet.
            bool needsUpdate = false;
            SqlCommand command = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version='" + this.VersionTo + "'", connection);
            try
            {
                SqlDataReader reader = command.ExecuteReader();
                // Only whether a first row exists matters; none of its columns are read.
                if (!reader.Read()) needsUpdate = true;
                reader.Close();

                return needsUpdate;
            }
            catch (SqlException)
            {
                // Any SqlException, such as one from a missing DatabaseVersion table, is treated
                // as "update needed". Exceptions of other types propagate to the caller.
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
            get { return "1.0.71"; }
        }

        /// <summary>
        /// Gets the version string of the version this class is updating to
        /// </summary>
        public string VersionTo
        {
            // Used in the transaction name, the DatabaseVersion lookup and the progress messages.
            // Changing it changes which version row DatabaseNeedsUpdating looks for.
            get { return "1.0.72"; }
        }

        /// <summary>
        /// Runs the updates to 1.0.72
        /// </summary>
        /// <param name="dbObjects"></param>
        /// <param name="transaction"></param>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            // Starts at 1 so the first item already reports a share: with 4 objects, integer
            // division gives 25, 50, 75 and 100. An empty array never enters the loop, so the
            // division by Length never runs with zero.
            int count = 1;
            foreach(IDatabaseObject dbi in dbObjects)
            {
                if( UpgradeProgressEvent != null) UpgradeProgressEvent(this, new UpdateProgressEventArgs((count*100) / dbObjects.Length, "Validating Update " + count + " of " + dbObjects.Length));
                // IsValid checks, against the open transaction, whether this object still needs
                // applying. When it returns false, the object is skipped and reported as not
                // required rather than treated as an error.
                if (dbi.IsValid(transaction))
                {
                    if (UpgradeProgressEvent != null) UpgradeProgressEvent(this, new UpdateProgressEventArgs((count * 100) / dbObjects.Length, "Executing Update " + count + " of " + dbObjects.Length));
                    // A false return counts as failure here, not only an exception thrown from
                    // Execute.
                    bool execStatus = dbi.Execute(transaction);
                    if (!execStatus)
                    {
                        if (UpgradeProgressEvent != null)
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((count * 100) / dbObjects.Length, "Update " + count + " of " + dbObjects.Length + " failed"));
                        // The progress message above identifies which object failed. This
                        // exception makes ExecuteUpdate roll back the entire transaction,
                        // including objects that were already executed.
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
                // Incremented for skipped objects too, so the count and percentage track position
                // in the array, not the number of objects actually executed.
                count++;
            }
        }

        private void UpdateUsers(SqlConnection connection)
        {
            Query loginQuery;
            string loginSQL;

            loginSQL = @"BEGIN
                            DECLARE @loginName SYSNAME
                            SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Admins'
                            ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                         END";
            loginQuery = new Query(connection);
            try
            {
                loginQuery.SetQuery(loginSQL);
                if (!loginQuery.Execute(null))
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Login: {0}", loginSQL));

            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", loginSQL));
            }

            loginSQL = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                    END";
            try
            {
                loginQuery.SetQuery(loginSQL);
                if (!loginQuery.Execute(null))
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", loginSQL));

            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", loginSQL));
            }

            loginSQL = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Users'
                        ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                    END";
            try
            {
                loginQuery.SetQuery(loginSQL);
                if (!loginQuery.Execute(null))
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", loginSQL));
 
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", loginSQL));
            }
        }

        private void AddAutoliteUser(SqlConnection connection)
        {
            string roleSQL = @"BEGIN
                                EXEC sp_addrole 'autolite_user'

                                GRANT EXECUTE TO [autolite_user]
                                GRANT SELECT ON Session TO [autolite_user]
                                GRANT SELECT ON Users TO [autolite_user]
                                GRANT SELECT ON DatabaseVersion TO [autolite_user]
                            END";
            Query roleQuery = new Query(connection);
            try
            {
                roleQuery.SetQuery(roleSQL);
                if (!roleQuery.Execute(null))
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Role: {0}", roleSQL));

            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Role: {0}", roleSQL));
            }

            string loginSQL = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\Autolite Users'
                        EXEC sp_grantdbaccess @loginName
                        EXEC sp_addrolemember N'autolite_user', @loginName
                    END";
            Query loginQuery = new Query(connection);
            try
            {
                loginQuery.SetQuery(loginSQL);
                if (!loginQuery.Execute(null))
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", loginSQL));

            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", loginSQL));
            }
        }

        private void AddPremiumUser(SqlConnection connection)
        {
            string roleSQL = @"BEGIN
                                EXEC sp_addrole 'premium_user'

                                GRANT EXECUTE TO [premium_user]
                                GRANT SELECT ON Session TO [premium_user]
                                GRANT SELECT ON Users TO [premium_user]
                                GRANT SELECT ON DatabaseVersion TO [premium_user]
                            END";
            Query roleQuery = new Query(connection);
            try
            {
                roleQuery.SetQuery(roleSQL);
                if (!roleQuery.Execute(null))
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Role: {0}", roleSQL));

            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Role: {0}", roleSQL));
            }

            string loginSQL = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\Premium Admins'
                        EXEC sp_grantdbaccess @loginName
                        EXEC sp_addrolemember N'premium_user', @loginName
                    END";
            Query loginQuery = new Query(connection);
            try
            {
                loginQuery.SetQuery(loginSQL);
                if (!loginQuery.Execute(null))
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", loginSQL));

            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", loginSQL));
            }

            loginSQL = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\Premium Advanced Users'
                        EXEC sp_grantdbaccess @loginName
                        EXEC sp_addrolemember N'premium_user', @loginName
                    END";
            try
            {
                loginQuery.SetQuery(loginSQL);
                if (!loginQuery.Execute(null))
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", loginSQL));

            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", loginSQL));
            }

            loginSQL = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\Premium Users'
                        EXEC sp_grantdbaccess @loginName
                        EXEC sp_addrolemember N'premium_user', @loginName
                    END";
            try
            {
                loginQuery.SetQuery(loginSQL);
                if (!loginQuery.Execute(null))
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", loginSQL));

            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", loginSQL));
            }
        }

        /// <summary>
        /// Ensures the local BUILTIN\Administrators group exists as a server login holding the
        /// sysadmin role. ExecuteUpdate calls it only after the 1.0.72 changes have been committed.
        /// </summary>
        private void UpdateAdmins(SqlConnection connection)
        {
            Query loginQuery;
            string loginSQL;

            // The IF NOT EXISTS guard makes the batch do nothing when the login is already
            // present, so running the update again does not grant it twice.
            loginSQL = @"BEGIN
                             IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE [name] = 'BUILTIN\Administrators')
                             BEGIN
                               EXEC sp_grantlogin 'BUILTIN\Administrators' 

                               EXEC sp_addsrvrolemember 'BUILTIN\Administrators', @rolename = N'sysadmin'
                             END
                           END";
            loginQuery = new Query(connection);
            try
            {
                loginQuery.SetQuery(loginSQL);
                // A false result and an exception both just write to the log; neither is passed
                // back to ExecuteUpdate.
                if (!loginQuery.Execute(null))
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Administrators: {0}", loginSQL));

            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Administrators: {0}", loginSQL));
            }
        }
        #endregion
    }
}
