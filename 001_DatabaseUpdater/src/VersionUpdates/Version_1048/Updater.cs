/*
 * Moves a database from version 1.0.47 to 1.0.48 as an IDatabaseUpdater. ExecuteUpdate opens a
 * named transaction on the shared connection and runs the update objects read from the embedded
 * Scripts.xml through RunUpdates. It then writes each embedded definition file for this version
 * into the Agar table, and commits only if every step succeeded. After the commit it grants the
 * built-in Administrators group server access outside the transaction. Progress and failure go out
 * through UpgradeProgressEvent, and DatabaseNeedsUpdating tells the caller whether the target
 * version is already recorded.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_1048
{
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Resource-name segment that marks the embedded definition files.
        /// AddChromogenicDefinitions matches it after this class's namespace, so only resources
        /// under this version's namespace are picked up.
        /// </summary>
        private const string FOLDERLOCATION = "ChromogenicMediaFiles.";

        /// <summary>
        /// Every query here uses this connection. The caller must set it and open it before
        /// ExecuteUpdate, because BeginTransaction needs an open connection.
        /// </summary>
        private SqlConnection connection;

        /// <summary>
        /// Stays null while no handler is attached, so every raise below checks it first.
        /// </summary>
        private UpdateProgressEventHandler upgradeProgressEvent;

        public event UpdateProgressEventHandler UpgradeProgressEvent
        {
            add
            {
                this.upgradeProgressEvent += value;
            }
            remove
            {
                // With no handlers there is nothing to remove, so the delegate is left null.
                if (this.upgradeProgressEvent == null)
                {
                    return;
                }
                this.upgradeProgressEvent -= value;
            }
        }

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
                return "1.0.47";
            }
        }

        /// <summary>
        /// Names the transaction, is the value DatabaseNeedsUpdating looks for, and appears in the
        /// progress messages.
        /// </summary>
        public string VersionTo
        {
            get
            {
                return "1.0.48";
            }
        }

        /// <summary>
        /// Returns true once the transaction has committed and the admin grant has been attempted.
        /// Any exception from reading the scripts, running them or storing the definitions is
        /// logged, rolls the transaction back and yields false, so this version's changes are never
        /// left half-applied.
        /// </summary>
        public bool ExecuteUpdate()
        {
            SqlTransaction transaction = this.connection.BeginTransaction("UPDATING_TO_VERSION_" + this.VersionTo);
            try
            {
                if (this.upgradeProgressEvent != null)
                {
                    this.upgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));
                }
                // The objects are read using the connection, not the transaction, and RunUpdates
                // then checks and runs them in order.
                IDatabaseObject[] updates = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1048.Scripts.xml", this.connection);
                this.RunUpdates(updates, transaction);
                // Runs before Commit so the definition files share the scripts' all-or-nothing
                // outcome.
                this.AddChromogenicDefinitions(transaction);
                transaction.Commit();
                if (this.upgradeProgressEvent != null)
                {
                    this.upgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + this.VersionTo + " is complete."));                    
                }
                // Runs after Commit and without the transaction. It logs its own failures, so a
                // problem here does not turn the result into false.
                this.UpdateAdmins(this.connection);
            }
            catch (Exception ex)
            {
                UpdateEngine.Instance.LogMessage(ex.ToString());
                // Transaction.Connection is null once the transaction has been committed or ended
                // by the server, and calling Rollback then would throw inside this handler.
                if (transaction.Connection != null) transaction.Rollback();
                if (this.upgradeProgressEvent != null)
                {
                    this.upgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + this.VersionTo + " HAS FAILED!"));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes the Agar row ID from each matching resource name. For a name ending in
        /// ChromogenicMediaFiles.12_Plate.xml, the text between the folder prefix and the next
        /// underscore is "12". A name with no such underscore or with a non-numeric ID throws, and
        /// ExecuteUpdate turns that into a rollback.
        /// </summary>
        private void AddChromogenicDefinitions(SqlTransaction transaction)
        {
            string[] manifestResourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            foreach (string resource in manifestResourceNames)
            {
                if (resource.Contains(typeof(Updater).Namespace + "." + FOLDERLOCATION))
                {
                    int startIndex = resource.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;
                    // The underscore search starts after the folder prefix, so the underscore in
                    // Version_1048, earlier in the name, is not picked up.
                    int agarID = int.Parse(resource.Substring(startIndex, resource.IndexOf("_", startIndex) - startIndex));
                    AddChromogenicDefinition(Assembly.GetExecutingAssembly().GetManifestResourceStream(resource), agarID, transaction);
                }
            }
        }

        /// <summary>
        /// Reads the whole resource into a byte array and stores it in AgarColourDefinition of the
        /// row with that ID, inside the caller's transaction. Disposing the reader also closes the
        /// resource stream. If no row has the ID, the update affects nothing and raises no error.
        /// </summary>
        private void AddChromogenicDefinition(Stream resourceStream, int agarID, SqlTransaction transaction)
        {
            using (BinaryReader reader = new BinaryReader(resourceStream))
            {
                var xmlBinary = reader.ReadBytes((int)(resourceStream.Length));

                var command =
                    new SqlCommand(
                        "UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = " + agarID, this.connection, transaction);

                // Passing the bytes as a VarBinary parameter keeps the binary content out of the
                // SQL text.
                command.Parameters.Add("@xmlBinary", System.Data.SqlDbType.VarBinary).Value = xmlBinary;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns true when DatabaseVersion has no row for VersionTo. It also returns true when
        /// the query throws a SqlException, for example when the table does not exist yet, so a
        /// failed check leads to applying the update.
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
            bool result = false;
            SqlCommand command = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version='" + this.VersionTo + "'", this.connection);
            try
            {
                SqlDataReader reader = command.ExecuteReader();
                if (!reader.Read())
                {
                    result = true;
                }
                reader.Close();
                return result;
            }
            catch (SqlException)
            {
                UpdateEngine.Instance.LogMessage("The " + this.VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        /// <summary>
        /// An object is executed only when IsValid returns true; otherwise it is reported as not
        /// required. Progress is the 1-based position as an integer percentage: with 3 objects it
        /// reports 33, 66 and then 100. An empty array runs no iteration, so nothing is reported
        /// and no division happens.
        /// </summary>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            int i = 1;
            foreach (IDatabaseObject dbObject in dbObjects)
            {
                if (this.upgradeProgressEvent != null)
                {
                    this.upgradeProgressEvent(this, new UpdateProgressEventArgs(i * 100 / dbObjects.Length, "Validating Update " + i + " of " + dbObjects.Length));
                }
                if (dbObject.IsValid(transaction))
                {
                    if (this.upgradeProgressEvent != null)
                    {
                        this.upgradeProgressEvent(this, new UpdateProgressEventArgs(i * 100 / dbObjects.Length, "Executing Update " + i + " of " + dbObjects.Length));
                    }
                    bool result = dbObject.Execute(transaction);
                    if (!result)
                    {
                        if (this.upgradeProgressEvent != null)
                        {
                            this.upgradeProgressEvent(this, new UpdateProgressEventArgs(i * 100 / dbObjects.Length, "Update " + i + " of " + dbObjects.Length + " failed"));
                        }
                        // Throwing instead of returning lets ExecuteUpdate's catch roll back every
                        // earlier update in the transaction.
                        throw new Exception("Database update has failed");
                    }
                    if (this.upgradeProgressEvent != null)
                    {
                        this.upgradeProgressEvent(this, new UpdateProgressEventArgs(i * 100 / dbObjects.Length, "Update " + i + " of " + dbObjects.Length + " completed"));
                    }
                }
                else
                {
                    if (this.upgradeProgressEvent != null)
                    {
                        this.upgradeProgressEvent(this, new UpdateProgressEventArgs(i * 100 / dbObjects.Length, "Update " + i + " of " + dbObjects.Length + " is not required"));
                    }
                }
                i++;
            }
        }

        /// <summary>
        /// Sets the default database to master for logins named from the server's machine name plus
        /// a group suffix. Each batch has its own try, so a failure is only logged and the next
        /// batch still runs.
        /// </summary>
        private void UpdateUsers(SqlConnection connection)
        {
            string sql = 
                @"BEGIN
                            DECLARE @loginName SYSNAME
                            SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Admins'
                            ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                         END";
            Query query = new Query(connection);
            try
            {
                query.SetQuery(sql);
                if (!query.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Login: {0}", sql));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", sql));
            }

            sql =
                @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                    END";
            try
            {
                query.SetQuery(sql);
                if (!query.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", sql));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", sql));
            }

            sql =
                @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                    END";
            try
            {
                query.SetQuery(sql);
                if (!query.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", sql));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", sql));
            }
        }

        /// <summary>
        /// Gives the built-in Windows Administrators group a server login and the sysadmin role
        /// only when no server principal with that name exists, so a repeat run changes nothing.
        /// Errors are logged and not rethrown.
        /// </summary>
        private void UpdateAdmins(SqlConnection connection)
        {
            string sql =
                @"BEGIN
                             IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE [name] = 'BUILTIN\Administrators')
                             BEGIN
                               EXEC sp_grantlogin 'BUILTIN\Administrators' 

                               EXEC sp_addsrvrolemember 'BUILTIN\Administrators', @rolename = N'sysadmin'
                             END
                           END";
            Query query = new Query(connection);
            try
            {
                query.SetQuery(sql);
                if (!query.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Administrators: {0}", sql));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Administrators: {0}", sql));
            }
        }
    }
}
