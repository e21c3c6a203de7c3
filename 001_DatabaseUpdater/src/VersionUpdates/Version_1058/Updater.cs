/*
 * Upgrades a SQL Server database from version 1.0.57 to 1.0.58 inside one local transaction.
 * ExecuteUpdate reads this version's script objects from an embedded XML resource and has
 * RunUpdates validate and run them in order. It then stores every embedded chromogenic media file
 * as binary on its Agar row. Connection must be set before any call, since every method uses that
 * shared field. After Commit, UpdateAdmins runs directly on the connection, so its work is not
 * rolled back with the rest. DatabaseNeedsUpdating decides from the DatabaseVersion table whether
 * the step is needed.
 */
using System;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;
using System.IO;
using System.Reflection;

namespace DatabaseUpdater.VersionUpdates.Version_1058
{
    public class Updater : IDatabaseUpdater
    {
        #region Member variables
        /// <summary>
        /// Resource-name segment that marks embedded media files. The trailing dot is counted in
        /// FOLDERLOCATION.Length, so the parse in AddChromogenicDefinitions starts right at the
        /// Agar ID.
        /// </summary>
        const String FOLDERLOCATION = "ChromogenicMediaFiles.";
        /// <summary>
        /// Shared by every method here and must be open. BeginTransaction in ExecuteUpdate fails if
        /// it is null or closed.
        /// </summary>
        private SqlConnection connection;
        /// <summary>
        /// Backing delegate for UpgradeProgressEvent. It is null while nobody subscribes, which is
        /// why each raise checks it first.
        /// </summary>
        private UpdateProgressEventHandler updateProgress;
        #endregion

        #region IDatabaseUpdater Members

        /// <summary>
        /// Set this before calling DatabaseNeedsUpdating or ExecuteUpdate. The value is stored as
        /// given and is never opened or closed here.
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
        /// This updates the database to a certain version number
        /// by reading its definitions from an xml file read from an embedded
        /// resource
        /// </summary>
        /// <returns>true if the update is successful, otherwise false</returns>
        public Boolean ExecuteUpdate()
        {
            // Start transaction so that we can roll back
            SqlTransaction updateTransaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);

            // Order matters: the scripts run first, then the media definitions, both in the
            // transaction. The administrator grants are applied outside it, only after Commit.
            try
            {
                if (updateProgress != null)
                {
                    updateProgress(this, new UpdateProgressEventArgs(0, "Adding new objects"));
                }

                // Get the list of database objects to update and run them
                IDatabaseObject[] updates = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1058.Scripts.xml", connection);
                // Throws on the first object whose Execute returns false. That skips the media
                // step and Commit and lands in the catch below.
                RunUpdates(updates, updateTransaction);

                // Runs in the same transaction, so a bad resource name or a failed Agar update
                // also rolls back the script changes.
                AddChromogenicDefinitions(updateTransaction);

                // Commit update
                updateTransaction.Commit();
                // Reached only after Commit, so this message means the versioned changes are
                // permanent even if UpdateAdmins then logs a problem.
                if (updateProgress != null)
                {
                    updateProgress(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));
                }

                // Update the administrators
                UpdateAdmins(connection);
            }
            catch (Exception e)
            {
                // Any exception, including the one thrown by RunUpdates, is logged in full. The
                // Connection check that follows skips Rollback once the transaction has completed,
                // because SqlTransaction.Connection is null after Commit or Rollback.
                UpdateEngine.Instance.LogMessage(e.ToString());

                // Rollback in the event of a problem
                if (updateTransaction.Connection != null) updateTransaction.Rollback();

                if (updateProgress != null)
                {
                    updateProgress(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));
                }

                // Failures reach the caller through this return value, the log and the progress
                // message rather than being rethrown.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a database role with execute rights and read access to three tables. It then
        /// grants database access to three machine-local Windows groups and adds each one to that
        /// role. Each batch runs on its own with no transaction, and a false result or exception is
        /// only logged, so later batches still run.
        /// </summary>
        private void AddChromaZonaUser(SqlConnection connection)
        {
            string newRole = @"BEGIN
                                EXEC sp_addrole 'chromazona_user'

                                GRANT EXECUTE TO [chromazona_user]
                                GRANT SELECT ON Session TO [chromazona_user]
                                GRANT SELECT ON Users TO [chromazona_user]
                                GRANT SELECT ON DatabaseVersion TO [chromazona_user]
                            END";
            Query addRoleQuery = new Query(connection);

            try
            {
                addRoleQuery.SetQuery(newRole);
                if (!addRoleQuery.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem adding Role: {0}", newRole));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Role: {0}", newRole));
            }

            // The login name is built on the server as the machine name, a backslash and the group
            // name, so one script fits any host. For example, a server named LAB01 yields LAB01\
            // followed by the group.
            string newLogin = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ChromaZona Admins'
                        EXEC sp_grantdbaccess @loginName
                        EXEC sp_addrolemember N'chromazona_user', @loginName
                    END";
            addRoleQuery = new Query(connection);
            try
            {
                addRoleQuery.SetQuery(newLogin);
                if (!addRoleQuery.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", newLogin));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", newLogin));
            }

            newLogin = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ChromaZona Advanced Users'
                        EXEC sp_grantdbaccess @loginName
                        EXEC sp_addrolemember N'chromazona_user', @loginName
                    END";
            try
            {
                addRoleQuery.SetQuery(newLogin);
                if (!addRoleQuery.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", newLogin));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", newLogin));
            }

            newLogin = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ChromaZona Users'
                        EXEC sp_grantdbaccess @loginName
                        EXEC sp_addrolemember N'chromazona_user', @loginName
                    END";
            try
            {
                addRoleQuery.SetQuery(newLogin);
                if (!addRoleQuery.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", newLogin));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", newLogin));
            }
        }

        /// <summary>
        /// Scans every manifest resource name in the running assembly. For each one under this
        /// version's media folder, it parses the Agar ID from the name and writes the resource
        /// bytes to that row. Resources for other versions share the folder name but not the
        /// namespace prefix, so the Contains check leaves them out.
        /// </summary>
        private void AddChromogenicDefinitions(SqlTransaction transaction)
        {
            // Get the list of resources and take a copy of the ones we need
            String[] resourceList = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames();
            foreach (String resource in resourceList)
            {
                if (resource.Contains(typeof(Updater).Namespace + "." + FOLDERLOCATION))
                {
                    int startIndex = resource.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;
                    // Worked example: for a name ending in ChromogenicMediaFiles.12_Media.xml,
                    // startIndex points at the 1 and the next underscore is two characters on, so
                    // the substring "12" parses to agarID 12. A name with no underscore after the
                    // folder makes IndexOf return -1 and Substring throw. A non-numeric ID makes
                    // int.Parse throw. Either one aborts the whole update.
                    int agarID = int.Parse(resource.Substring(startIndex, resource.IndexOf("_", startIndex) - startIndex));

                    startIndex = resource.IndexOf("_", startIndex) + 1;
                    // The stream from GetManifestResourceStream is passed straight on.
                    // AddChromogenicDefinition disposes it through its BinaryReader.
                    AddChromogenicDefinition(Assembly.GetExecutingAssembly().GetManifestResourceStream(resource), agarID, transaction);
                }
            }
        }

        /// <summary>
        /// Stores one embedded file, as raw bytes, in the AgarColourDefinition column of the Agar
        /// row with the given ID. If no row matches, the UPDATE affects nothing and raises no
        /// error.
        /// </summary>
        private void AddChromogenicDefinition(Stream resourceStream, int agarID, SqlTransaction transaction)
        {
            using (BinaryReader reader = new BinaryReader(resourceStream))
            {
                // Reads the whole resource in one call, so its length must fit in an int. The
                // bytes go to the database unchanged and are not parsed as XML.
                Byte[] xmlBinary = reader.ReadBytes((int)resourceStream.Length);

                // The transaction must be passed because the connection holds a pending local
                // transaction, and SqlCommand refuses to execute without it.
                using (SqlCommand command = new SqlCommand("UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = @agarID", connection, transaction))
                {
                    // Typed parameters send the bytes as varbinary and the ID as int, with no
                    // string building.
                    command.Parameters.Add("@xmlBinary", System.Data.SqlDbType.VarBinary).Value = xmlBinary;
                    command.Parameters.Add("@agarID", System.Data.SqlDbType.Int).Value = agarID;

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Check to see if the database needs to be updated with this release,
        /// looks in the database version table to see if it already exists
        /// </summary>
        /// <returns>true if the database needs to be updated</returns>
        public Boolean DatabaseNeedsUpdating()
        {
            // Defaults to false, because a row already recorded for VersionTo means this step has
            // run.
            Boolean needsUpdate = false;

            // Matches on VersionTo only, so the version the database is currently at is not
            // consulted here.
            SqlCommand getVersion = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version=@version", connection);
            getVersion.Parameters.AddWithValue("@version", VersionTo);
            try
            {
                SqlDataReader reader = getVersion.ExecuteReader();
                // Any returned row counts as present. Only an empty result asks for the update.
                if (!reader.Read())
                {
                    // No valid version found
                    needsUpdate = true;
                }
                reader.Close();

                return needsUpdate;
            }
            catch (SqlException e)
            {
                // Problem with table - most likely doesn't exist, so we'll want to update
                UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
                // Every SqlException, not just a missing table, is treated as needing the update.
                return true;
            }
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// Event handler for the update progress event, subscribers receive progress updates
        /// on the update as a percentage when it is called.
        /// </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent
        {
            // The accessors write straight to the private delegate, so the raises in this class
            // can invoke it directly.
            add
            {
                updateProgress += value;
            }
            remove
            {
                updateProgress -= value;
            }
        }
        #endregion 
        
        #region Public properties
        /// <summary>
        /// A string representation of the version that this update will upgrade the
        /// database from.
        /// </summary>
        public string VersionFrom
        {
            get
            {
                return "1.0.57";
            }
        }

        /// <summary>
        /// A string representation of the version that this update will upgrade the
        /// database to.
        /// </summary>
        public string VersionTo
        {
            get
            {
                // VersionTo also names the transaction, appears in the progress text and is the
                // value DatabaseNeedsUpdating looks for.
                return "1.0.58";
            }
        }
        #endregion

        #region Implementation
        /// <summary>
        /// Walks the objects in array order, asking each one IsValid before Execute, both inside
        /// the given transaction. Objects that report not valid are skipped with a "not required"
        /// message. The first Execute returning false stops the walk with an exception and leaves
        /// the earlier work to the caller's rollback. An empty array does nothing, so the division
        /// below never sees a zero length.
        /// </summary>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            int count = 1;
            foreach (IDatabaseObject dbObject in dbObjects)
            {
                if (updateProgress != null)
                {
                    // The percentage is count*100/Length in integer arithmetic. For example, the
                    // third of eight objects gives 300/8 = 37, and the last object always gives
                    // 100. Every message for one object reuses the same percentage.
                    updateProgress(this, new UpdateProgressEventArgs((count*100)/dbObjects.Length, "Validating Update " + count + " of " + dbObjects.Length));
                }

                if (dbObject.IsValid(transaction))
                {
                    if (updateProgress != null)
                    {
                        updateProgress(this, new UpdateProgressEventArgs((count * 100) / dbObjects.Length, "Executing Update " + count + " of " + dbObjects.Length));
                    }


                    Boolean success = dbObject.Execute(transaction);
                    if (!success)
                    {
                        if (updateProgress != null)
                        {
                            updateProgress(this, new UpdateProgressEventArgs((count * 100) / dbObjects.Length, "Update " + count + " of " + dbObjects.Length + " failed"));
                        }
                        // The exception text does not say which object failed. The position is
                        // reported only by the progress message just above.
                        throw new Exception("Database update has failed");
                    }
                    else
                    {
                        if (updateProgress != null)
                        {
                            updateProgress(this, new UpdateProgressEventArgs((count * 100) / dbObjects.Length, "Update " + count + " of " + dbObjects.Length + " completed"));
                        }
                    }
                }
                else
                {
                    if (updateProgress != null)
                    {
                        updateProgress(this, new UpdateProgressEventArgs((count * 100) / dbObjects.Length, "Update " + count + " of " + dbObjects.Length + " is not required"));
                    }
                }
                count++;
            }
        }

        /// <summary>
        /// Sets the default database of three machine-local Windows group logins to master. Each
        /// statement runs alone with no transaction, and failures are only logged, so the rest
        /// still run.
        /// </summary>
        private void UpdateUsers(SqlConnection connection)
        {
            // This specifically targets existing users and replaces their default database
            // with the installation
            string updateAdmins = @"BEGIN
                            DECLARE @loginName SYSNAME
                            DECLARE @sql NVARCHAR(MAX)
                            SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Admins'
                            SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                            EXEC (@sql)
                         END";
            // The login name is known only at run time, so ALTER LOGIN runs through dynamic SQL.
            // QUOTENAME wraps the name in brackets so its backslash and spaces are accepted.
            Query updateQuery = new Query(connection);
            try
            {
                updateQuery.SetQuery(updateAdmins);
                if (!updateQuery.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem updating Login: {0}", updateAdmins));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", updateAdmins));
            }

            updateAdmins = @"BEGIN
                        DECLARE @loginName SYSNAME
                        DECLARE @sql NVARCHAR(MAX)
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                        EXEC (@sql)
                    END";
            try
            {
                updateQuery.SetQuery(updateAdmins);
                if (!updateQuery.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", updateAdmins));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", updateAdmins));
            }

            updateAdmins = @"BEGIN
                        DECLARE @loginName SYSNAME
                        DECLARE @sql NVARCHAR(MAX)
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Users'
                        SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                        EXEC (@sql)
                    END";
            try
            {
                updateQuery.SetQuery(updateAdmins);
                if (!updateQuery.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", updateAdmins));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", updateAdmins));
            }
        }

        /// <summary>
        /// Gives the local Administrators group a server login and the sysadmin role if no
        /// principal of that name exists yet. ExecuteUpdate calls it after Commit, on the bare
        /// connection. A false result or exception is logged and never changes the update's
        /// outcome.
        /// </summary>
        private void UpdateAdmins(SqlConnection connection)
        {
            // The IF NOT EXISTS guard turns repeat runs into no-ops: on a server where the login
            // already exists, nothing is executed.
            string addAdministrators = @"BEGIN
                             IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE [name] = 'BUILTIN\Administrators')
                             BEGIN
                               EXEC sp_grantlogin 'BUILTIN\Administrators' 

                               EXEC sp_addsrvrolemember 'BUILTIN\Administrators', @rolename = N'sysadmin'
                             END
                           END";
            Query addRoleQuery = new Query(connection);

            try
            {
                addRoleQuery.SetQuery(addAdministrators);
                if (!addRoleQuery.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem updating Administrators: {0}", addAdministrators));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Administrators: {0}", addAdministrators));
            }
        }
        #endregion
    }
}
