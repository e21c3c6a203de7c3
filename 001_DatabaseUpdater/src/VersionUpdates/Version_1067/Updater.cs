/*
 * Moves a SQL Server database from version 1.0.66 to 1.0.67 under a single named transaction.
 * ExecuteUpdate loads the update objects from this version's embedded Scripts.xml, applies them
 * with RunUpdates, and then stores each embedded colour-definition file in the Agar table before
 * committing. Login settings are changed only after the commit, and their errors are logged rather
 * than reported as a failed upgrade. Callers can ask DatabaseNeedsUpdating whether DatabaseVersion
 * already lists the target version, and both methods need Connection set to an open connection.
 */
using System;
using System.Reflection;
using System.IO;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_1067
{
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Folder segment in embedded resource names; the digits that follow it, up to an
        /// underscore, are the Agar ID to update.
        /// </summary>
        private const string FOLDERLOCATION = "ChromogenicMediaFiles.";

        private SqlConnection connection;

        public SqlConnection Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        /// <summary>
        /// Gives true once scripts and colour definitions are committed, false if any step throws,
        /// after logging the exception and rolling back. A connection that is not open fails at
        /// BeginTransaction, outside the try, so that exception reaches the caller.
        /// </summary>
        public bool ExecuteUpdate()
        {
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);

            try
            {
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));

                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1067.Scripts.xml", connection);

                RunUpdates(dbObjects, transaction);

				AddChromogenicDefinitions(transaction);

                // Login changes run after this, outside the transaction, so they can neither be
                // rolled back nor cause a rollback; their exceptions are caught inside them.
                transaction.Commit();
                if (UpgradeProgressEvent != null) UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));

                UpdateUsers(connection);
                UpdateAdmins(connection);
                
            }
            catch (Exception e)
            {
                UpdateEngine.Instance.LogMessage(e.ToString());
                // Connection becomes null once the transaction has committed or been ended by the
                // server, so this avoids a second end when, for instance, a progress handler
                // throws after Commit.
                if (transaction.Connection != null) transaction.Rollback();

                if (UpgradeProgressEvent != null) UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Only resources whose name contains this namespace followed by the folder segment are
        /// handled. For a name ending "ChromogenicMediaFiles.7_Agar.xml", index lands on "7", the
        /// underscore is one character on, and the ID is 7. Without an underscore after the folder,
        /// Substring gets a negative length and throws; a non-numeric prefix makes int.Parse throw;
        /// both end in ExecuteUpdate's rollback.
        /// </summary>
        private void AddChromogenicDefinitions(SqlTransaction transaction)
        {
            string[] resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            foreach (string resourceName in resourceNames)
            {
                if (resourceName.Contains(typeof(Updater).Namespace + "." + FOLDERLOCATION))
                {
                    int index = resourceName.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;


                    int id = int.Parse(resourceName.Substring(index, resourceName.IndexOf("_", index) - index));
                    index = resourceName.IndexOf("_", index) + 1;

                    AddChromogenicDefinition(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName), id, transaction);
                }
            }
        }

        /// <summary>
        /// Loads the complete resource and writes it as VarBinary into AgarColourDefinition of the
        /// row with that ID, within the update transaction. The reader's disposal closes the
        /// stream, and an unknown ID simply affects no rows.
        /// </summary>
        private void AddChromogenicDefinition(Stream resourceStream, int agarID, SqlTransaction transaction)
        {
            using (BinaryReader rdr = new BinaryReader(resourceStream))
            {
                byte[] bytes = rdr.ReadBytes((int)resourceStream.Length);

                using (SqlCommand mstrCmd = new SqlCommand("UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = " + agarID, connection, transaction))
                {
                    mstrCmd.Parameters.Add("@xmlBinary", System.Data.SqlDbType.VarBinary).Value = bytes;
                    mstrCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// True means DatabaseVersion has no row for VersionTo; a matching row gives false. If the
        /// query raises a SqlException, such as a missing table, it is logged and the update is
        /// applied anyway.
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
             bool needsUpdating = false;
            SqlCommand command = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version='" + VersionTo + "'", connection);
            try
            {
                SqlDataReader reader = command.ExecuteReader();
                if (!reader.Read())
                    needsUpdating = true;
                reader.Close();

                return needsUpdating;
            }
            catch (SqlException)
            {
                UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        public event UpdateProgressEventHandler UpgradeProgressEvent;

        public string VersionFrom
        {
            get { return "1.0.66"; }
        }

        public string VersionTo
        {
            get { return "1.0.67"; }
        }

        /// <summary>
        /// Objects run in array order and percent is count * 100 / Length, e.g. 1 of 4 gives 25 and
        /// 4 of 4 gives 100. IsValid false marks the step not required; Execute false raises an
        /// exception so the whole transaction is rolled back. With no objects the loop never runs.
        /// </summary>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            int count = 1;
            foreach (IDatabaseObject dbObject in dbObjects)
            {
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs((count * 100 / dbObjects.Length), "Validating Update " + count + " of " + dbObjects.Length));

                if (dbObject.IsValid(transaction))
                {
                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((count * 100 / dbObjects.Length), "Executing Update " + count + " of " + dbObjects.Length));

                    if (!dbObject.Execute(transaction))
                    {
                        if (UpgradeProgressEvent != null)
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((count * 100 / dbObjects.Length), "Update " + count + " of " + dbObjects.Length + " failed"));
                        throw new Exception("Database update has failed");
                    }
                    else
                    {
                        if (UpgradeProgressEvent != null)
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((count * 100 / dbObjects.Length), "Update " + count + " of " + dbObjects.Length + " completed"));
                    }
                }
                else
                {
                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((count * 100 / dbObjects.Length), "Update " + count + " of " + dbObjects.Length + " is not required"));
                }

                count++;
            }
        }
        /// <summary>
        /// Points three Windows group logins, named after the server's machine name, at master as
        /// their default database through dynamic ALTER LOGIN with QUOTENAME. Separate try blocks
        /// let each statement be attempted even if an earlier one fails; failures are logged, and
        /// the same Query object is reused with new text.
        /// </summary>
        private void UpdateUsers(SqlConnection connection)
        {
            Query q;
            string query = @"BEGIN
                            DECLARE @loginName SYSNAME
                            DECLARE @sql NVARCHAR(MAX)
                            SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Admins'
                            SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                            EXEC (@sql)
                         END";

            q = new Query(connection);
            try
            {
                q.SetQuery(query);
                if (!q.Execute(null))
                    UpdateEngine.Instance.LogMessage(String.Format("Problem updating Login: {0}", query));
            }
            catch (Exception)
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", query));
            }

            query = @"BEGIN
                        DECLARE @loginName SYSNAME
                        DECLARE @sql NVARCHAR(MAX)
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                        EXEC (@sql)
                    END";
            try
            {
                q.SetQuery(query);
                if (!q.Execute(null))
                    UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", query));
            }
            catch (Exception)
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", query));
            }
            
                query = @"BEGIN
                        DECLARE @loginName SYSNAME
                        DECLARE @sql NVARCHAR(MAX)
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Users'
                        SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                        EXEC (@sql)
                    END";
            try
            {
                q.SetQuery(query);
                if (!q.Execute(null))
                    UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", query));
            }
            catch (Exception)
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", query));
            }
        }
        
        /// <summary>
        /// Creates the BUILTIN\Administrators login with the sysadmin role only if
        /// sys.server_principals has no such name, so repeated upgrades skip it. Failure is logged
        /// and swallowed.
        /// </summary>
        private void UpdateAdmins(SqlConnection connection)
        {
            Query q;
            string query = @"BEGIN
                             IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE [name] = 'BUILTIN\Administrators')
                             BEGIN
                               EXEC sp_grantlogin 'BUILTIN\Administrators' 

                               EXEC sp_addsrvrolemember 'BUILTIN\Administrators', @rolename = N'sysadmin'
                             END
                           END";

            q = new Query(connection);
            try
            {
                q.SetQuery(query);
                if (!q.Execute(null))
                    UpdateEngine.Instance.LogMessage(String.Format("Problem updating Administrators: {0}", query));
            }
            catch (Exception)
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Administrators: {0}", query));
            }
        }
    }
}
