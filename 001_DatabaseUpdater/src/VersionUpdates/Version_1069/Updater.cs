/*
 * Moves a SQL Server database from version 1.0.68 to 1.0.69. The caller supplies an open
 * connection through Connection, can listen on UpgradeProgressEvent, asks DatabaseNeedsUpdating
 * and then calls ExecuteUpdate. Inside one named transaction, ExecuteUpdate applies the script
 * objects listed in an embedded XML resource and then writes each embedded colour-definition file
 * into its Agar row. Once that transaction commits, it adjusts server logins on the plain
 * connection. An error before the commit rolls the work back, raises a failure message and returns
 * false.
 */
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.Windows.Forms;
using DatabaseUpdater.DatabaseObjects;
using DatabaseUpdater;
using System.Windows.Forms.VisualStyles;
using System.IO;
using System.ServiceProcess;
using log4net;
using DevComponents.DotNetBar;

namespace DatabaseUpdater.VersionUpdates.Version_1069
{
    public class Updater : IDatabaseUpdater
    {
        #region Constants

        /// <summary>
        /// Marks the embedded colour-definition resources; the digits after it, up to the next
        /// underscore, select the Agar row.
        /// </summary>
        private const string FOLDERLOCATION = "ChromogenicMediaFiles.";

        #endregion

        #region Field variables

        private SqlConnection connection;

        #endregion

        #region Private events

        /// <summary>
        /// Backing delegate for UpgradeProgressEvent; each raise tests it for null, so having no
        /// listeners is fine.
        /// </summary>
        private event UpdateProgressEventHandler upgradeProgress;

        #endregion

        #region Public events

        public event UpdateProgressEventHandler UpgradeProgressEvent
        {
            add { upgradeProgress += value; }
            remove { upgradeProgress -= value; }
        }
        #endregion

        #region Public methods

        #region IDatabaseUpdater Members

        public SqlConnection Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        public bool ExecuteUpdate()
        {
            // Created before the try, so a null or unopened connection throws to the caller and
            // skips the rollback logic. The name includes VersionTo, giving
            // UPDATING_TO_VERSION_1.0.69.
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);
            try
            {
                //Now alter the tables in the database to work with the new version.
                if (upgradeProgress != null) { upgradeProgress(this, new UpdateProgressEventArgs(0, "Adding new objects")); }

                // Read from the xml file containing the list of database objects to create 
                // or alter, and then do it.
                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates(
                    "DatabaseUpdater.VersionUpdates.Version_1069.Scripts.xml", connection);

                // When any script object fails, RunUpdates throws, the definitions are not written
                // and the catch rolls back the earlier scripts.
                RunUpdates(dbObjects, transaction);

                // Add all definition files
                AddChromogenicDefinitions(transaction);

                // The commit covers the scripts and the definition writes together; later steps
                // are outside the rollback.
                transaction.Commit();
                if (upgradeProgress != null) { upgradeProgress(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete.")); }

                // The login changes use the connection without the transaction and log their own
                // SQL errors instead of throwing, so those errors do not mark the update as
                // failed.
                UpdateUsers(connection);
                UpdateAdmins(connection);
            }
            catch (Exception ex)
            {
                // Rollback runs only while transaction.Connection is non-null; after Commit it is
                // null. An exception raised after the commit therefore returns false and leaves
                // the committed changes in place.
                UpdateEngine.Instance.LogMessage(ex.ToString());
                // If an exception was thrown, rollback the transaction, and let the user
                // know that the upgrade failed.
                if (transaction.Connection != null) transaction.Rollback();
                if (upgradeProgress != null) { upgradeProgress(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!")); }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Selects the manifest resources whose names contain this namespace plus FOLDERLOCATION;
        /// the Version_1069 namespace keeps resources of other version folders out.
        /// </summary>
        private void AddChromogenicDefinitions(SqlTransaction transaction)
        {
            string[] resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();

            foreach (string resourceName in resourceNames)
            {
                if (resourceName.Contains(typeof(Updater).Namespace + "." + FOLDERLOCATION))
                {
                    int agarID = resourceName.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;
                    // For ...Version_1069.ChromogenicMediaFiles.7_Plate.xml, agarID is the
                    // position after the folder segment, and the text up to the next underscore,
                    // "7", parses to 7 in agarIdLength. A name without that underscore makes
                    // Substring throw, and non-numeric text makes int.Parse throw; either rolls
                    // back the update.
                    int agarIdLength = int.Parse(resourceName.Substring(agarID, resourceName.IndexOf("_", agarID) - agarID));

                    AddChromogenicDefinition(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName), agarIdLength, transaction);
                }
            }
        }
        /// <summary>
        /// Writes the full resource bytes as VarBinary into AgarColourDefinition for the given ID
        /// within the caller's transaction. A missing ID affects no rows and raises no error. The
        /// reader's disposal also closes the stream.
        /// </summary>
        private void AddChromogenicDefinition(System.IO.Stream resourceStream, int agarID, SqlTransaction transaction)
        {
            using (BinaryReader reader = new BinaryReader(resourceStream))
            {
                byte[] xmlBinary = reader.ReadBytes((int)resourceStream.Length);

                using (SqlCommand command = new SqlCommand("UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = @agarID", connection, transaction))
                {
                    command.Parameters.Add("@xmlBinary", System.Data.SqlDbType.VarBinary).Value = xmlBinary;
                    command.Parameters.Add("@agarID", System.Data.SqlDbType.Int).Value = agarID;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// A row for VersionTo in DatabaseVersion makes this return false. No row gives true. A
        /// SqlException, for example when DatabaseVersion does not exist, is logged and also gives
        /// true.
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
            bool result = false;
            // Does the target version exist?
            SqlCommand command = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version=@version", connection);
            command.Parameters.AddWithValue("@version", VersionTo);
            try
            {
                SqlDataReader reader = command.ExecuteReader();
                if (!reader.Read())
                {
                    // The version number does not exist. "The database will need to be updated.
                    result = true;
                }
                reader.Close();
                return result;
            }
            catch (SqlException)
            {
                UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
                // The version number does not exist. "The database will need to be updated.
                return true;
            }
        }


        /// <summary>
        /// Version this step expects to start from; VersionTo is what the DatabaseVersion check and
        /// the messages use.
        /// </summary>
        public string VersionFrom
        {
            get { return "1.0.68"; }
        }

        public string VersionTo
        {
            get { return "1.0.69"; }
        }

        #endregion
        #endregion

        #region Private methods

        /// <summary>
        /// Goes through the script objects in order. Those whose IsValid is false are reported as
        /// not required and skipped. An Execute result of false reports failure and throws, ending
        /// the loop.
        /// </summary>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            int current = 1;

            foreach (IDatabaseObject dbObject in dbObjects)
            {
                if (upgradeProgress != null)
                {
                    UpdateProgressEventArgs arg;
                    // Integer percent of the 1-based position: 4 objects give 25, 50, 75 and 100.
                    // An empty array never enters the loop, so there is no division by zero.
                    arg = new UpdateProgressEventArgs(current * 100 / dbObjects.Length,
                        "Validating Update " + current + " of " + dbObjects.Length);
                    upgradeProgress(this, arg);
                }
                if (dbObject.IsValid(transaction))
                {
                    if (upgradeProgress != null) 
                    {
                        UpdateProgressEventArgs arg;
                        arg = new UpdateProgressEventArgs(current * 100 / dbObjects.Length,
                            "Executing Update " + current + " of " + dbObjects.Length);
                        upgradeProgress(this, arg);
                    }
                    bool validDbUpdate = dbObject.Execute(transaction);
                    if (!validDbUpdate)
                    {
                        if (upgradeProgress != null)
                        {
                            UpdateProgressEventArgs arg;
                            arg = new UpdateProgressEventArgs(current * 100 / dbObjects.Length,
                                "Update " + current + " of " + dbObjects.Length + " failed");
                            upgradeProgress(this, arg);
                        }
                        throw new Exception("Database update has failed");
                    }
                    if (upgradeProgress != null)
                    {
                        UpdateProgressEventArgs arg;
                        arg = new UpdateProgressEventArgs(current * 100 / dbObjects.Length,
                            "Update " + current + " of " + dbObjects.Length + " completed");
                        upgradeProgress(this, arg);
                    }
                }
                else
                {
                    if (upgradeProgress != null)
                    {
                        UpdateProgressEventArgs arg;
                        arg = new UpdateProgressEventArgs(current * 100 / dbObjects.Length,
                            "Update " + current + " of " + dbObjects.Length + " is not required");
                        upgradeProgress(this, arg);
                    }
                }
                current++;
            }
        }

        /// <summary>
        /// Gives three machine-named Windows group logins master as their default database, one
        /// statement at a time through one Query object. Failures are logged only, so each
        /// statement is tried even if an earlier one fails.
        /// </summary>
        private void UpdateUsers(SqlConnection connection)
        {
            string query = @"BEGIN
                            DECLARE @loginName SYSNAME
                            DECLARE @sql NVARCHAR(MAX)
                            SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Admins'
                            SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                            EXEC (@sql)
                         END";
            Query checkLoginExists = new Query(connection);
            try
            {
                checkLoginExists.SetQuery(query);
                if (!checkLoginExists.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Login: {0}", query));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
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
                checkLoginExists.SetQuery(query);
                if (!checkLoginExists.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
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
                checkLoginExists.SetQuery(query);
                if (!checkLoginExists.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
            }


            return;
        }

        /// <summary>
        /// Creates the BUILTIN\Administrators login and adds it to sysadmin only when it is absent,
        /// so a repeat run has no effect. Any error is logged and not rethrown.
        /// </summary>
        private void UpdateAdmins(SqlConnection connection)
        {
            string query = @"BEGIN
                             IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE [name] = 'BUILTIN\Administrators')
                             BEGIN
                               EXEC sp_grantlogin 'BUILTIN\Administrators' 

                               EXEC sp_addsrvrolemember 'BUILTIN\Administrators', @rolename = N'sysadmin'
                             END
                           END";
            Query checkLoginExists = new Query(connection);
            try
            {
                checkLoginExists.SetQuery(query);
                if (!checkLoginExists.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Administrators: {0}", query));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Administrators: {0}", query));
            }

            return;
        }


        #endregion
    }

}
