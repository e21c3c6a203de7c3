/*
 * Moves a database from release 1.0.46 to 1.0.47 in one named transaction. It loads the scripted
 * changes embedded for this release, checks and runs each in order, then writes the colour
 * definition files embedded under this namespace into the Agar table and commits. Subscribers to
 * UpgradeProgressEvent get a message at each step, and any exception rolls the whole change set
 * back and turns into a false result. After the commit it makes sure the local Administrators
 * group has a server login in the sysadmin role. The caller must set an open Connection before
 * calling DatabaseNeedsUpdating or ExecuteUpdate.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Data;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_1047
{
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Set by the caller through Connection. Every command in this class runs on it, and
        /// ExecuteUpdate begins its transaction on it, so it has to be open first.
        /// </summary>
        private SqlConnection connection;
        /// <summary>
        /// Backing delegate for UpgradeProgressEvent. It stays null until a handler is added, which
        /// is why every raise checks it for null first.
        /// </summary>
        private event UpdateProgressEventHandler FUpgradeProgressEvent;
        /// <summary>
        /// Folder segment of the embedded resource names. It sits between this class's namespace
        /// and an Agar ID that is followed by an underscore.
        /// </summary>
        private const string FOLDERLOCATION = "ChromogenicMediaFiles.";

        #region IDatabaseUpdater Members

        /// <summary>
        /// Raised as the update progresses.
        /// </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent
        {
            add { FUpgradeProgressEvent += value; }
            remove { FUpgradeProgressEvent -= value; }
        }

        /// <summary>
        /// Gets or sets the connection.
        /// </summary>
        /// <value>The connection.</value>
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
        /// Executes the update.
        /// </summary>
        /// <returns></returns>
        public bool ExecuteUpdate()
        {
            // Every step, including the colour definitions, runs in this one transaction named
            // after the target version, for example UPDATING_TO_VERSION_1.0.47, so a failure at
            // any step undoes all of them.
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);
            try
            {
                //Notify start of upgrade
                if (FUpgradeProgressEvent != null)
                    FUpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));

                // Process updates
                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1047.Scripts.xml", connection);
                // Throws if any update that applies fails. Control then jumps to the catch below,
                // which rolls back everything done so far.
                RunUpdates(dbObjects, transaction);
                AddChromogenicDefinitions(transaction); //There is criticall data required here, and will be added after the database script covering 1.0.47 so there is a chance the forms may have updated in the meantime

                //Notify commit transaction
                transaction.Commit();

                // The completion message is raised only after Commit has returned. The login step
                // that follows runs outside the committed transaction and logs its own query
                // failures instead of failing the update.
                if (FUpgradeProgressEvent != null)
                    FUpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));

                // Update groups
                UpdateAdmins(connection);
            }
            catch (Exception excep)
            {
                //Log Exception
                UpdateEngine.Instance.LogMessage(excep.ToString());

                //Rollback Transaction
                if (transaction.Connection != null) transaction.Rollback();

                //Notify
                if (FUpgradeProgressEvent != null)
                    FUpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));
                // Callers get false, not an exception, and the details are only in the log.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds every embedded resource under this version's ChromogenicMediaFiles folder and
        /// writes each one into its Agar row. The Agar ID comes from the resource name: for a name
        /// ending in ChromogenicMediaFiles.12_Plate.xml, start points just past the folder segment,
        /// the text up to the next underscore is 12, and row 12 is updated. A name with no
        /// underscore after the folder, or with a non-numeric prefix, throws, and that rolls back
        /// the whole update.
        /// </summary>
        private void AddChromogenicDefinitions(SqlTransaction transaction)
        {
            string[] manifestResourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();

            foreach (string resourceName in manifestResourceNames)
            {
                // The namespace prefix keeps out resources that belong to other release folders.
                if (resourceName.Contains(typeof(Updater).Namespace + "." + FOLDERLOCATION))
                {
                    var start = resourceName.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;
                    int agarID = int.Parse(resourceName.Substring(start, resourceName.IndexOf("_", start) - start));
                    start = resourceName.IndexOf("_", start) + 1;

                    AddChromogenicDefinition(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName), agarID, transaction);
                }
            }
        }

        /// <summary>
        /// Reads the whole resource into memory and stores the bytes unchanged in
        /// AgarColourDefinition of the Agar row with that ID. If no row has the ID, nothing changes
        /// and no error is raised.
        /// </summary>
        private void AddChromogenicDefinition(Stream resourceStream, int agarID, SqlTransaction transaction)
        {
            using (BinaryReader br = new BinaryReader(resourceStream))
            {
                // The stream length is cast to int, so the whole resource must fit in a single byte
                // array.
                var buffer = br.ReadBytes((int)resourceStream.Length);

                // The command carries the transaction because SqlClient rejects commands on a
                // connection with a pending local transaction unless they are enlisted in it.
                using (SqlCommand command = new SqlCommand("UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = " + agarID, connection, transaction))
                {
                    command.Parameters.Add("@xmlBinary", SqlDbType.VarBinary).Value = buffer;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Databases the is compatable.
        /// </summary>
        /// <returns></returns>
        public bool DatabaseNeedsUpdating()
        {
            // The release counts as applied when DatabaseVersion has a row whose Version equals
            // VersionTo, and no row means true. Any SqlException, such as a missing
            // DatabaseVersion table, is logged and also answers true, so a database without that
            // table gets updated.
            bool needsUpdating = false;
            SqlCommand cmd = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version='" + VersionTo + "'", connection);
            try
            {
                SqlDataReader dataReader = cmd.ExecuteReader();
                if (!dataReader.Read())
                    needsUpdating = true;

                dataReader.Close();
                return needsUpdating;
            }
            catch (SqlException)
            {
                UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        #endregion

        /// <summary>
        /// Gets the version from.
        /// </summary>
        /// <value>The version from.</value>
        public string VersionFrom
        {
            get
            {
                return "1.0.46";
            }
        }

        /// <summary>
        /// Gets the version to.
        /// </summary>
        /// <value>The version to.</value>
        public string VersionTo
        {
            get
            {
                // Used in the transaction name, the log and progress text, and the DatabaseVersion
                // lookup, so it must match the Version value stored for this release.
                return "1.0.47";
            }
        }

        /// <summary>
        /// Runs the updates.
        /// </summary>
        /// <param name="dbObjects">The db objects.</param>
        /// <param name="transaction">The transaction.</param>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            // Progress is (i * 100) / Length in integer arithmetic, with i counting from 1 so the
            // last update reports 100. With three updates the steps read 33, 66 and 100. An empty
            // array skips the loop, so no division by zero occurs.
            int i = 1;
            foreach (IDatabaseObject dbObject in dbObjects)
            {
                //Notify
                if (FUpgradeProgressEvent != null)
                    FUpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length,
                    "Validating Update " + i + " of " + dbObjects.Length));

                // An update that reports itself not valid is skipped as not required and is not
                // treated as a failure.
                if (dbObject.IsValid(transaction))
                {
                    //Notify
                    if (FUpgradeProgressEvent != null)
                        FUpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length,
                        "Executing Update " + i + " of " + dbObjects.Length));

                    //Execute Object
                    bool res = dbObject.Execute(transaction);
                    if (!res)
                    {
                        //Notify
                        if (FUpgradeProgressEvent != null)
                            FUpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length,
                            "Update " + i + " of " + dbObjects.Length + " failed"));
                        // Stops at the first failing update. The exception reaches ExecuteUpdate,
                        // which rolls back the updates already run in this release.
                        throw new Exception("Database update has failed");
                    }
                    else
                    {
                        //Notify
                        if (FUpgradeProgressEvent != null)
                            FUpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length,
                            "Update " + i + " of " + dbObjects.Length + " completed"));
                    }
                }
                else
                {
                    //Notify
                    if (FUpgradeProgressEvent != null)
                        FUpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length,
                        "Update " + i + " of " + dbObjects.Length + " is not required"));
                }
                i++;
            }
        }

        private void UpdateUsers(SqlConnection connection)
        {
            string query = @"BEGIN
                            DECLARE @loginName SYSNAME
                            SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Admins'
                            ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                         END";

            Query q = new Query(connection);
            try
            {
                q.SetQuery(query);
                if (!q.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Login: {0}", query));
                }
            }
            catch (Exception)
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
            }

            query = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                    END";
            try
            {
                q.SetQuery(query);
                if (!q.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
                }
            }
            catch (Exception)
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
            }
            
            query = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                    END";
            try
            {
                q.SetQuery(query);
                if (!q.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
                }
            }
            catch (Exception)
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", query));
            }
        }

        /// <summary>
        /// Gives the Windows BUILTIN\Administrators group a server login and sysadmin membership.
        /// The IF NOT EXISTS check makes a rerun do nothing. It runs on the plain connection after
        /// the commit, and a false result or an exception from the query is only logged.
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

            Query q = new Query(connection);
            try
            {
                q.SetQuery(query);
                if (!q.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Administrators: {0}", query));
                }
            }
            catch (Exception)
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Administrators: {0}", query));
            }
        }
    }
}
