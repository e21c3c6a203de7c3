/*
 * Upgrades a database from one version to the next inside a single transaction. ExecuteUpdate
 * reads scripted database objects from an embedded XML resource and has RunUpdates validate and
 * run each one. It then loads embedded colour definition files into Agar rows and commits, and
 * only after the commit, outside the transaction, makes sure the local Administrators group has a
 * sysadmin login. Every step reports to subscribers of UpgradeProgressEvent, and any exception
 * before the commit rolls back everything and makes ExecuteUpdate return false.
 * DatabaseNeedsUpdating looks up the target version in DatabaseVersion on the same connection
 * without a transaction.
 */
using System;
using System.Data.SqlClient;
using DatabaseUpdater;
using DatabaseUpdater.DatabaseObjects;
using System.Reflection;
using System.IO;


namespace DatabaseUpdater.VersionUpdates.Version_1060
{
    /// <summary>
    /// Handles the 1.0.59 to 1.0.60 step; one instance holds one connection and one progress
    /// delegate, and every method works on that same connection.
    /// </summary>
    public class Updater : IDatabaseUpdater
    {
        #region Fields
        /// <summary>
        /// Marks an embedded colour definition file: it is matched only right after this class's
        /// namespace, so files embedded for other versions are ignored, and the text after it up to
        /// the next underscore is read as an Agar ID.
        /// </summary>
        const string FOLDERLOCATION = "ChromogenicMediaFiles.";

        /// <summary>
        /// Must be assigned and open before DatabaseNeedsUpdating or ExecuteUpdate is called,
        /// because BeginTransaction on a closed connection throws and every command in this class
        /// runs on it.
        /// </summary>
        private SqlConnection connection;

        /// <summary>
        /// Backing delegate for UpgradeProgressEvent; it is null while nobody subscribes, which is
        /// why each raise is guarded by a null check.
        /// </summary>
        UpdateProgressEventHandler UpgradeProgressEventHandler;

        #endregion

        #region Events
        public event UpdateProgressEventHandler UpgradeProgressEvent
        {
            add
            {
                this.UpgradeProgressEventHandler += value;
            }
            remove
            {
                this.UpgradeProgressEventHandler -= value;
            }
        }
        #endregion

        #region Properties
        public SqlConnection Connection
        {
            get
            {
                return this.connection;
            }
            set
            {
                this.connection = value;
            }
        }

        public string VersionFrom
        {
            get
            {
                return "1.0.59";
            }
        }

        /// <summary>
        /// Used as part of the transaction name, as the value looked up in DatabaseVersion and in
        /// progress and log messages, so changing it changes which version row decides whether the
        /// update runs.
        /// </summary>
        public string VersionTo
        {
            get
            {
                return "1.0.60";
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true once the scripts and colour definitions are committed; the login step after
        /// the commit catches and logs its own query failures, so they do not turn the result into
        /// false.
        /// </summary>
        public bool ExecuteUpdate()
        {
            SqlTransaction transaction = this.connection.BeginTransaction("UPDATING_TO_VERSION_" + this.VersionTo);

            try
            {
                if (this.UpgradeProgressEventHandler != null)
                {
                    this.UpgradeProgressEventHandler(this, new UpdateProgressEventArgs(0, "Adding new objects"));
                }

                // The resource name is written out in full here, unlike the colour files, which
                // are found from this class's namespace.
                IDatabaseObject[] updates = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1060.Scripts.xml", this.connection);
                RunUpdates(updates, transaction);
             
                // Runs in the same transaction as the scripts, so colour definition writes and
                // script changes commit or roll back together; a bad resource name or failed
                // UPDATE here also undoes the scripts.
                AddChromogenicDefinitions(transaction);

                transaction.Commit();


                if (this.UpgradeProgressEventHandler != null)
                {
                    this.UpgradeProgressEventHandler(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));
                }
                // Runs after the commit on the bare connection, since the transaction has ended; a
                // problem here cannot undo the committed update.
                UpdateAdmins(this.connection);
            }
            catch (Exception ex)
            {
                UpdateEngine.Instance.LogMessage(ex.ToString());
                // SqlTransaction.Connection becomes null once the transaction is committed or
                // rolled back, so this guard skips Rollback when the exception came after Commit.
                if (transaction.Connection != null) transaction.Rollback();
                if (this.UpgradeProgressEventHandler != null)
                {
                    this.UpgradeProgressEventHandler(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));
                }

                // The exception is not rethrown; the caller learns of the failure only from this
                // return value, the log and the progress event.
                return false;

            }
            return true;
        }

        /// <summary>
        /// Adds the OmniReaderUser role.
        /// </summary>
        private void AddOmniReaderUser(SqlConnection connection)
        {
            //Add the role
            String query = "BEGIN\r\n" +
                                @"                                EXEC sp_addrole 'omnireader_user'

                                GRANT EXECUTE TO [omnireader_user]
                                GRANT SELECT ON Session TO [omnireader_user]
                                GRANT SELECT ON Users TO [omnireader_user]
                                GRANT SELECT ON DatabaseVersion TO [omnireader_user]
                            END";

            // Creates a database role with EXECUTE and SELECT on three tables, then gives three
            // machine-local Windows groups access to the database and adds each to that role.
            // Every batch is tried on its own and a false result or exception is only logged, so
            // the later batches still run.
            Query q = new Query(connection);

            try
            {
                q.SetQuery(query);
                if (!q.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Role: {0}", query));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Role: {0}", query));
            }

            //Add the users
            query = "BEGIN\r\n" +
                        @"                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\Omni Reader Admins'
                        EXEC sp_grantdbaccess @loginName
                        EXEC sp_addrolemember N'omnireader_user', @loginName
                    END";

            //Create the builtin admin
            q = new Query(connection);

            try
            {
                q.SetQuery(query);
                if (!q.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
            }

            // The login name is built on the server from SERVERPROPERTY('MachineName'), so it
            // names a group on whichever machine hosts the SQL Server instance, not the machine
            // running this code.
            query = "BEGIN\r\n" +
                        @"                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\Omni Reader Advanced Users'
                        EXEC sp_grantdbaccess @loginName
                        EXEC sp_addrolemember N'omnireader_user', @loginName
                    END";

            try
            {
                q.SetQuery(query);
                if (!q.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
            }

            query = "BEGIN\r\n" +
                        @"                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\Omni Reader Users'
                        EXEC sp_grantdbaccess @loginName
                        EXEC sp_addrolemember N'omnireader_user', @loginName
                    END";

            try
            {
                q.SetQuery(query);
                if (!q.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
            }
        }

        /// <summary>
        /// Adds the chromogenic colour definitions from the embedded media files.
        /// </summary>
        private void AddChromogenicDefinitions(SqlTransaction transaction)
        {
            // Lists every resource embedded in the assembly, including files for other versions;
            // the Contains check below keeps only those under this namespace's folder.
            string[] resources = Assembly.GetExecutingAssembly().GetManifestResourceNames();

            string resource;
            int index, agarID;

            foreach (string resourceName in resources)
            {
                resource = resourceName;

                // Matching namespace plus folder, not the folder alone, keeps another version's
                // files with the same folder name from being written by this update.
                if (resource.Contains(this.GetType().Namespace + "." + FOLDERLOCATION))
                {
                    index = resource.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;
                    // The underscore search starts after the folder segment, so the underscore in
                    // the version folder name is never hit. Example:
                    // "...Version_1060.ChromogenicMediaFiles.12_x.xml" gives index at "1", the
                    // next underscore two characters on, substring "12", agarID 12. No underscore
                    // makes the length negative and throws ArgumentOutOfRangeException; non-digits
                    // throw FormatException; either reaches ExecuteUpdate's catch and rolls back.
                    agarID = Int32.Parse(resource.Substring(index, resource.IndexOf("_", index) - index));
                    index = resource.IndexOf("_", index) + 1;

                    AddChromogenicDefinition(
                        Assembly.GetExecutingAssembly().GetManifestResourceStream(resource),
                        agarID, transaction);
                }
            }
        }

        /// <summary>
        /// Writes one embedded file's bytes into the colour definition of the Agar row with the
        /// given ID.
        /// </summary>
        private void AddChromogenicDefinition(Stream resourceStream, int agarID, SqlTransaction transaction)
        {
            // Disposing the reader also closes the resource stream.
            using (BinaryReader r = new BinaryReader(resourceStream))
            {
                // Reads the whole resource in one call; Length is cast to int, so the file must
                // stay under 2 GB.
                byte[] fileBytes = r.ReadBytes((int)resourceStream.Length);
                // The command has to be given the transaction, because SqlClient will not run a
                // command on a connection with a pending local transaction unless the command is
                // enlisted in it. If no Agar row has this ID, the UPDATE changes nothing and
                // raises no error.
                using (SqlCommand cmd = new SqlCommand("UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = @agarID", this.connection, transaction))
                {
                    cmd.Parameters.Add("@xmlBinary", System.Data.SqlDbType.VarBinary).Value = fileBytes;
                    cmd.Parameters.Add("@agarID", System.Data.SqlDbType.Int).Value = agarID;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns false only when a DatabaseVersion row equals VersionTo; no row, or any
        /// SqlException such as a missing table, returns true. It runs without a transaction, so no
        /// transaction may be open on the connection when it is called.
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
            bool sqlPass = false;
            SqlCommand cmd = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version=@version", connection);
            cmd.Parameters.AddWithValue("@version", this.VersionTo);

            try
            {
                SqlDataReader reader = cmd.ExecuteReader();
                if (!reader.Read())
                {
                    sqlPass = true;
                }
                // The reader must be closed before the connection runs another command, unless the
                // connection allows multiple active result sets.
                reader.Close();
                return sqlPass;

            }
            catch (SqlException)
            {
                UpdateEngine.Instance.LogMessage("The " + this.VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Runs the objects in array order inside the caller's transaction. IsValid false skips an
        /// object as not required; Execute false raises events and throws, which ExecuteUpdate
        /// turns into a rollback of every earlier object. An empty array raises no events and does
        /// nothing.
        /// </summary>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            int cnt = 1;
            foreach (IDatabaseObject update in dbObjects)
            {
                if (this.UpgradeProgressEventHandler != null)
                {
                    // The percentage is integer division on the 1-based position: with 3 objects
                    // the events report 33, 66 and 100, and each object's validate, execute and
                    // result events share one value.
                    this.UpgradeProgressEventHandler(this, new UpdateProgressEventArgs((cnt * 100 / dbObjects.Length), "Validating Update " + cnt + " of " + dbObjects.Length));
                }

                if (update.IsValid(transaction))
                {
                    if (this.UpgradeProgressEventHandler != null)
                    {
                        this.UpgradeProgressEventHandler(this, new UpdateProgressEventArgs((cnt * 100 / dbObjects.Length), "Executing Update " + cnt + " of " + dbObjects.Length));
                    }

                    bool pass = update.Execute(transaction);
                    if (!pass)
                    {
                        if (this.UpgradeProgressEventHandler != null)
                        {
                            this.UpgradeProgressEventHandler(this, new UpdateProgressEventArgs((cnt * 100 / dbObjects.Length), "Update " + cnt + " of " + dbObjects.Length + " failed"));
                        }

                        throw new Exception("Database update has failed");
                    }
                    else
                    {
                        if (this.UpgradeProgressEventHandler != null)
                        {
                            this.UpgradeProgressEventHandler(this, new UpdateProgressEventArgs((cnt * 100 / dbObjects.Length), "Update " + cnt + " of " + dbObjects.Length + " completed"));
                        }
                    }
                }
                else
                {
                    if (this.UpgradeProgressEventHandler != null)
                    {
                        this.UpgradeProgressEventHandler(this, new UpdateProgressEventArgs((cnt * 100 / dbObjects.Length), "Update " + cnt + " of " + dbObjects.Length + " is not required"));
                    }
                }
                cnt++;
            }
        }

        /// <summary>
        /// Update the sql users to the new machine
        /// </summary>
        private void UpdateUsers(SqlConnection connection)
        {
            //First update the builtin admins. In case they have removed sql users.
            String query = "BEGIN\r\n" +
                            @"                            DECLARE @loginName SYSNAME
                            DECLARE @sql NVARCHAR(MAX)
                            SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Admins'
                            SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                            EXEC (@sql)
                         END";

            // Sets the default database to master for three machine-local group logins. ALTER
            // LOGIN takes no variable for the login name, so each batch puts the
            // QUOTENAME-bracketed name into dynamic SQL. The batches are independent: errors are
            // logged and the next still runs, and this one Query object is reused with SetQuery
            // replacing its text.
            Query q = new Query(connection);

            try
            {
                q.SetQuery(query);
                if (!q.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Login: {0}", query));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
            }

            query = "BEGIN\r\n" +
                        @"                        DECLARE @loginName SYSNAME
                        DECLARE @sql NVARCHAR(MAX)
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                        EXEC (@sql)
                    END";

            try
            {
                q.SetQuery(query);
                if (!q.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
            }

            query = "BEGIN\r\n" +
                        @"                        DECLARE @loginName SYSNAME
                        DECLARE @sql NVARCHAR(MAX)
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Users'
                        SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                        EXEC (@sql)
                    END";

            try
            {
                q.SetQuery(query);
                if (!q.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
            }
        }

        private void UpdateAdmins(SqlConnection connection)
        {
            // The IF NOT EXISTS check makes this a no-op when the BUILTIN\Administrators login
            // already exists, so running it again changes nothing; otherwise it creates that
            // Windows login and adds it to sysadmin, which needs server-level rights on the
            // connection's login.
            String query = "BEGIN\r\n" +
                        @"                             IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE [name] = 'BUILTIN\Administrators')
                             BEGIN
                               EXEC sp_grantlogin 'BUILTIN\Administrators' 

                               EXEC sp_addsrvrolemember 'BUILTIN\Administrators', @rolename = N'sysadmin'
                             END
                           END";

            Query q = new Query(connection);

            //Create the builtin admin
            try
            {
                q.SetQuery(query);
                // A false result and an exception are both only logged.
                if (!q.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Administrators: {0}", query));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Administrators: {0}", query));
            }
        }

        #endregion
    }
}
