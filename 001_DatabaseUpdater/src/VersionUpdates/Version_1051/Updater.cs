/*
 * Moves a SQL Server database from version 1.0.50 to 1.0.51 as one IDatabaseUpdater step. The
 * caller sets an open Connection, can ask DatabaseNeedsUpdating whether a DatabaseVersion row for
 * the target version exists, and then calls ExecuteUpdate. ExecuteUpdate opens one transaction and
 * runs each database object read from the embedded Scripts.xml resource. It then writes each
 * embedded chromogenic media file into the Agar row named by its resource name, and commits only
 * if all of that worked. After the commit it grants the local Administrators group a sysadmin
 * login outside the transaction, and reports progress throughout through UpgradeProgressEvent.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Serialization;
using DatabaseUpdater.DatabaseObjects;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace DatabaseUpdater.VersionUpdates.Version_1051
{
    /// <summary>
    /// Keeps no state but the connection and the event subscribers, so the same instance can be
    /// asked DatabaseNeedsUpdating and then run with ExecuteUpdate.
    /// </summary>
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Resource-name segment that marks a chromogenic media file; the text after it, up to the
        /// next underscore, is parsed as the Agar ID.
        /// </summary>
        private const string FOLDERLOCATION = "ChromogenicMediaFiles.";

        #region IDatabaseUpdater Members

        /// <summary>
        /// Every query in this class runs on this connection, including the ones enlisted in the
        /// update transaction, so it must be set and open first.
        /// </summary>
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
        /// Returns true once the scripts and definitions are committed. If any step inside the try
        /// throws, it logs the exception, rolls back if the transaction is still live, raises a
        /// failure message and returns false.
        /// </summary>
        public bool ExecuteUpdate()
        {
            // The transaction is opened before the try, so a failure here, such as a closed
            // connection, reaches the caller as an exception instead of a false return.
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + this.VersionTo);

            try
            {
                if (UpgradeProgressEvent != null) { UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects")); }

                // get objects from file
                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1051.Scripts.xml", connection);
                // Scripts run before the definitions in the same transaction, so the Agar updates
                // see whatever the scripts changed; a failed script throws here and no definition
                // is written.
                this.RunUpdates(dbObjects, transaction);
                this.AddChromogenicDefinitions(transaction);

                // upgrade has completed successfully, update version
                transaction.Commit();
                
                // Completion is reported before UpdateAdmins runs, so listeners hear it even if
                // the admin grant then logs a problem.
                if (UpgradeProgressEvent != null) { UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete.")); }

                // Runs after Commit and is given only the connection, so nothing it does can undo
                // or be undone with the version update; it logs its own failures.
                this.UpdateAdmins(connection);
             }
            catch (Exception e)
            {
                UpdateEngine.Instance.LogMessage(e.ToString());
                // SqlTransaction.Connection is null once the transaction has been committed or
                // rolled back, so this avoids calling Rollback on a transaction that is already
                // finished.
                if (transaction.Connection != null) transaction.Rollback();

                if(UpgradeProgressEvent != null) { UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!")); }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks every manifest resource in this assembly and writes each one whose name contains
        /// this class's namespace plus FOLDERLOCATION. Resources under another namespace's folder
        /// are skipped.
        /// </summary>
        private void AddChromogenicDefinitions(SqlTransaction transaction)
        {
            string[] streamNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();

            foreach(string streamName in streamNames)
            {
                if(!streamName.Contains(typeof(Updater).Namespace + "." + FOLDERLOCATION))
                {
                    continue;
                }

                // get the id from the name
                int location = streamName.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;

                // The underscore search starts at location, so the underscore inside the
                // Version_1051 namespace segment is passed over. For
                // DatabaseUpdater.VersionUpdates.Version_1051.ChromogenicMediaFiles.7_Media.xml,
                // location points at '7', the next underscore is one character on, and agarId is
                // 7. A name with no later underscore makes Substring throw, and non-numeric text
                // makes int.Parse throw; either fails the whole update.
                int agarId = int.Parse(streamName.Substring(location, streamName.IndexOf("_", location) - location));

                location = streamName.IndexOf("_", location) + 1;

                // The stream is handed over and disposed with the BinaryReader in
                // AddChromogenicDefinition.
                AddChromogenicDefinition(Assembly.GetExecutingAssembly().GetManifestResourceStream(streamName), agarId, transaction);
            }
        }

        /// <summary>
        /// Stores the resource's raw bytes as VarBinary in AgarColourDefinition of one Agar row,
        /// inside the update transaction; an ID that matches no row updates nothing and raises no
        /// error.
        /// </summary>
        private void AddChromogenicDefinition(Stream resourceStream, int agarID, SqlTransaction transaction)
        {
            using (BinaryReader reader = new BinaryReader(resourceStream))
            {
                // Reads the whole embedded file in one call, using the stream's own length.
                byte[] file = reader.ReadBytes((int)resourceStream.Length);
                // The transaction must be passed along with the connection, because SqlClient
                // rejects a command on a connection with a pending local transaction unless the
                // command is enlisted in it.
                using (SqlCommand command = new SqlCommand("UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = " + agarID, connection, transaction))
                {
                    command.Parameters.Add("@xmlBinary", System.Data.SqlDbType.VarBinary).Value = file;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns false only when a DatabaseVersion row has Version equal to VersionTo. It returns
        /// true when no such row exists, and also when the query throws a SqlException.
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
            bool goingToUpgrade = false;

            SqlCommand command = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version='" + this.VersionTo + "'", connection);

            try
            {
                SqlDataReader dataReader = command.ExecuteReader();

                if (dataReader.Read() == false)
                {
                    goingToUpgrade = true;
                }

                // The reader has to be closed before another command runs on this connection,
                // because an open reader blocks further commands unless multiple active result
                // sets are enabled.
                dataReader.Close();

                return goingToUpgrade;
            }
            catch (SqlException)
            {
                // table does not exist, therefore version does not exist - create all objects

                UpdateEngine.Instance.LogMessage("The " + this.VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        /// <summary>
        /// Carries a percentage and a message; each raise checks for null first, so the updater
        /// runs with no listeners.
        /// </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent;

        /// <summary>
        /// Fixed version strings; VersionTo also names the transaction and is the value
        /// DatabaseNeedsUpdating looks up.
        /// </summary>
        public string VersionFrom
        {
            get
            {
                return "1.0.50";
            }
        }

        public string VersionTo
        {
            get
            {
                return "1.0.51";
            }
        }

        #endregion IDatabaseUpdater Members

        /// <summary>
        /// Backing field for Connection, used directly by every query in the class.
        /// </summary>
        private SqlConnection connection;

        #region Private Implementation

        /// <summary>
        /// Handles objects in array order and runs only those whose IsValid returns true. Percent
        /// is integer (count * 100) / length: with 3 objects the steps report 33, 66 and 100. An
        /// empty array raises no events.
        /// </summary>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            int dbObjectCount = 1;

            foreach (IDatabaseObject dbObject in dbObjects)
            {
                if (UpgradeProgressEvent != null) { UpgradeProgressEvent(this, new UpdateProgressEventArgs(((dbObjectCount * 100) / dbObjects.Length), "Validating Update " + dbObjectCount + " of " + dbObjects.Length)); }

                // check to see if dbObject is valid
                if (dbObject.IsValid(transaction) == true)
                {
                    if (UpgradeProgressEvent != null) { UpgradeProgressEvent(this, new UpdateProgressEventArgs(((dbObjectCount * 100) / dbObjects.Length), "Executing Update " + dbObjectCount + " of " + dbObjects.Length)); }

                    // if dbObject is valid, execute the query
                    bool updateSuccessful = dbObject.Execute(transaction);
 
                    // check if update is successful
                    if (updateSuccessful == false)
                    {
                        if (UpgradeProgressEvent != null) { UpgradeProgressEvent(this, new UpdateProgressEventArgs(((dbObjectCount * 100) / dbObjects.Length), "Update " + dbObjectCount + " of " + dbObjects.Length + " failed")); }
                        // Throwing instead of returning is what sends ExecuteUpdate to its catch
                        // and rolls back every object already executed.
                        throw new Exception(String.Format("Database update has failed"));
                    }

                    if (UpgradeProgressEvent != null) { UpgradeProgressEvent(this, new UpdateProgressEventArgs(((dbObjectCount * 100) / dbObjects.Length), "Update " + dbObjectCount + " of " + dbObjects.Length + " completed")); }
                }
                else
                {
                    if (UpgradeProgressEvent != null) { UpgradeProgressEvent(this, new UpdateProgressEventArgs(((dbObjectCount * 100) / dbObjects.Length), "Update " + dbObjectCount + " of " + dbObjects.Length + " is not required")); }
                }

                dbObjectCount++;
            }
        }

        /// <summary>
        /// Runs each ALTER LOGIN batch on the connection alone, each in its own try, so a batch
        /// that fails or throws is only logged and the next one still runs.
        /// </summary>
        private void UpdateUsers(SqlConnection connection)
        {
            string command = @"BEGIN
                            DECLARE @loginName SYSNAME
                            SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Admins'
                            ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                         END";
            // Update the 'Admins' user to use the master database
            Query selectstatement = new Query(connection);
            try
            {
                selectstatement.SetQuery(command);
                if (!selectstatement.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem updating Login: {0}", command));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", command));
            }
            finally
            {
            }

            command = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                    END";
            try
            {
                selectstatement.SetQuery(command);
                if (!selectstatement.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", command));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", command));
            }
            finally
            {
            }


            // Update the 'Advanced Users' user to use the master database
            command = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                    END";
            try
            {
                selectstatement.SetQuery(command);
                if (!selectstatement.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", command));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", command));
            }
            finally
            {
            }
        }

        /// <summary>
        /// The NOT EXISTS check on sys.server_principals makes a repeat run do nothing once the
        /// BUILTIN\Administrators login exists. A false result or an exception is only logged,
        /// never rethrown.
        /// </summary>
        private void UpdateAdmins(SqlConnection connection)
        {
            string command = @"BEGIN
                             IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE [name] = 'BUILTIN\Administrators')
                             BEGIN
                               EXEC sp_grantlogin 'BUILTIN\Administrators' 

                               EXEC sp_addsrvrolemember 'BUILTIN\Administrators', @rolename = N'sysadmin'
                             END
                           END";

            Query query = new Query(connection);
            try
            {
                query.SetQuery(command);
                if (!query.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem updating Administrators: {0}", command));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Administrators: {0}", command));
            }
        }

        #endregion
    }
}
