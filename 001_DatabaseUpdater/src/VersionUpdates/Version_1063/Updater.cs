/*
 * Moves a SQL Server database from 1.0.62 to 1.0.63 using the connection assigned through
 * Connection. ExecuteUpdate wraps two steps in a single transaction, committing only if both
 * succeed: running every scripted object from this version's embedded Scripts.xml, then copying
 * each embedded chromogenic media file into the matching Agar row. Once committed, it alters
 * server logins on the bare connection, where errors are logged but never change the result.
 * UpgradeProgressEvent reports each stage, and DatabaseNeedsUpdating checks the DatabaseVersion
 * table for 1.0.63 beforehand. The connection must already be open when either public method runs.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;
using System.Reflection;

namespace DatabaseUpdater.VersionUpdates.Version_1063
{
    /// <summary>
    /// Database Updater class for the version 1.0.63 release.
    /// </summary>
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Every method here uses this one connection, whether inside the update transaction or for
        /// the later login statements.
        /// </summary>
        private SqlConnection connection;

        /// <summary>
        /// Prefix for the location of the file that contains the XML that defines the chromogenic agar.
        /// </summary>
        private const string FOLDERLOCATION = "ChromogenicMediaFiles.";

        /// <summary>
        /// Must be assigned an open connection before the public methods are used; this class never
        /// opens or closes it.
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
        /// Carryout all updates required for the Application Database.
        /// </summary>
        /// <returns></returns>
        public bool ExecuteUpdate()
        {
            // Names the transaction "UPDATING_TO_VERSION_1.0.63". Because this line is outside the
            // try, an error starting the transaction, such as a closed connection, propagates to
            // the caller rather than producing false.
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);
            try
            {
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));

                // The script list is loaded from the Version_1063 resource using the plain
                // connection; only validation and execution of the objects happen under the
                // transaction.
                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1063.Scripts.xml", connection);

                // If any object fails, RunUpdates throws, so neither the chromogenic files nor the
                // commit are reached and the catch undoes the work.
                RunUpdates(dbObjects, transaction);

                AddChromogenicDefinitions(transaction);

                //Commit Changes to Database
                transaction.Commit();

                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));

                // These calls come after Commit and do not use the transaction, so a login problem
                // cannot roll back the schema changes. Both methods swallow and log their own
                // errors, leaving the result true.
                UpdateUsers(connection);
                UpdateAdmins(connection);
            }
            catch (Exception error)
            {               
                UpdateEngine.Instance.LogMessage(error.ToString());

                // After a commit or rollback, SqlTransaction.Connection returns null, so this test
                // keeps Rollback from being called on a transaction that is already finished.
                if (transaction.Connection != null) transaction.Rollback();

                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));

                // Any exception from the scripts, the resource files or the commit is logged and
                // turned into false, and the failure message is raised before returning.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Add the default colour definition for chromogenic agars. This colour definition comes from ~VersionUpdates/Version_1063/ChromogenicMediaFiles/number.
        /// </summary>
        /// <param name="transaction"></param>
        private void AddChromogenicDefinitions(SqlTransaction transaction)
        {
            //Go through each file in the ChromogenicMediaFiles
            string[] resources = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            // Embedded resource names turn folders into dot-separated segments, so the check below
            // picks out only files under this version's ChromogenicMediaFiles folder; resources
            // embedded for 1.0.62 do not match.
            foreach (string fileLocation in resources)
            {
                //Check the specified file is in the desired folder
                if (fileLocation.Contains(typeof(Updater).Namespace + "." + FOLDERLOCATION))
                {
                    //Get the ID of the agar the file is related to
                    int startOfFileName = fileLocation.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;
                    // The ID is read from the start of the file name up to its first underscore.
                    // For a name ending "ChromogenicMediaFiles.7_Agar.xml", the underscore is one
                    // character after the start, so the substring is "7" and the ID is 7. A
                    // missing underscore or non-numeric text throws, which rolls the whole upgrade
                    // back.
                    int fileNameID = Int32.Parse(fileLocation.Substring(startOfFileName, fileLocation.IndexOf("_", startOfFileName) - startOfFileName));

                    //Write the file to the database
                    AddChromogenicDefinition(Assembly.GetExecutingAssembly().GetManifestResourceStream(fileLocation), fileNameID, transaction);                   
                }
            }
        }

        /// <summary>
        /// Takes in a stream of a .xml file, and puts this file into the database.
        /// </summary>
        /// <param name="resourceStream"></param>
        /// <param name="agarID"></param>
        /// <param name="transaction"></param>
        private void AddChromogenicDefinition(Stream resourceStream, int agarID, SqlTransaction transaction)
        {
            // The using block disposes the reader, which closes the underlying resource stream as
            // well.
            using (BinaryReader binaryData = new BinaryReader(resourceStream))
            {
                // Reads the complete file in one call and keeps the raw bytes, without XML
                // parsing, for the VarBinary column.
                byte[] rBinary = binaryData.ReadBytes((int)resourceStream.Length);
                // Passing the transaction is required, since SqlCommand will not execute on a
                // connection that has a pending local transaction otherwise. If no Agar row has
                // this ID, the UPDATE changes zero rows without error.
                using (SqlCommand cmd = new SqlCommand("UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = @agarID", connection, transaction))
                {
                    cmd.Parameters.Add("@xmlBinary", SqlDbType.VarBinary).Value = rBinary;
                    cmd.Parameters.Add("@agarID", SqlDbType.Int).Value = agarID;
                    cmd.ExecuteNonQuery();
                }
            }
        }		

        /// <summary>
        /// Lets the User know if the database requires updating or not.
        /// </summary>
        /// <returns></returns>
        public bool DatabaseNeedsUpdating()
        {
            // Remains false only when the query finds a DatabaseVersion row for 1.0.63.
            bool needsUpdate = false;

            SqlCommand cmd = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version=@version", connection);
            cmd.Parameters.AddWithValue("@version", VersionTo);

            try
            {
                SqlDataReader reader = cmd.ExecuteReader();
                // The row's contents are ignored; an empty result alone means the update still has
                // to be applied.
                if (!reader.Read())
                    needsUpdate = true;

                reader.Close();

                return needsUpdate;
            }
            catch (SqlException)
            {
                // A SqlException, for example from a database that has no DatabaseVersion table,
                // makes the method assume the update is needed and return true.
                UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        /// <summary>
        /// Event Handler for monitoring the progress of the upgrade. It will return the amount of the database
        /// that has been iterated through for upgrade.
        /// </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent;

        public string VersionFrom
        {
            get
            {
                return "1.0.62";
            }
        }

        /// <summary>
        /// Used in the transaction name, the DatabaseVersion lookup and the progress messages.
        /// </summary>
        public string VersionTo
        {
            get
            {
                return "1.0.63";
            }
        }

        /// <summary>
        /// Go through all of the updates previously found and execute them.
        /// </summary>
        /// <param name="dbObjects"></param>
        /// <param name="transaction"></param>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            // Percentages use the 1-based counter with integer division: for four objects they are
            // 25, 50, 75 and 100. With no objects the loop body never runs, so dividing by the
            // length cannot hit zero.
            int counter = 1;
            foreach (IDatabaseObject dbObject in dbObjects)
            {
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(counter * 100 / dbObjects.Length, "Validating Update " + counter + " of " + dbObjects.Length));

                // Objects for which IsValid returns false are skipped with a "not required"
                // message; they do not count as failures.
                if (dbObject.IsValid(transaction))
                {
                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs(counter * 100 / dbObjects.Length, "Executing Update " + counter + " of " + dbObjects.Length));

                    bool result = dbObject.Execute(transaction);

                    if (!result)
                    {
                        if (UpgradeProgressEvent != null)
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs(counter * 100 / dbObjects.Length, "Update " + counter + " of " + dbObjects.Length + " failed"));

                        // The exception ends the loop at the first object that returns false and
                        // hands control to ExecuteUpdate, whose rollback also discards the objects
                        // already applied.
                        throw new Exception("Database update has failed");
                    }

                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs(counter * 100 / dbObjects.Length, "Update " + counter + " of " + dbObjects.Length + " completed"));
                }
                else
                {
                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs(counter * 100 / dbObjects.Length, "Update " + counter + " of " + dbObjects.Length + " is not required"));
                }

                counter++;
            }
        }

        /// <summary>
        /// Update User Login(s) in SQL Server Database i.e. ProtoCOL Advanced Users
        /// </summary>
        /// <param name="connection"></param>
        private void UpdateUsers(SqlConnection connection)
        {
            // The target login is the server machine name joined to a local group suffix and
            // quoted with QUOTENAME. Dynamic SQL is used because ALTER LOGIN accepts only a
            // literal name. Each of the three statements sets the default database to master.
            string query = @"BEGIN
                            DECLARE @loginName SYSNAME
                            DECLARE @sql NVARCHAR(MAX)
                            SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Admins'
                            SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                            EXEC (@sql)
                         END";

            // A single Query instance serves all three statements, and SetQuery swaps in the new
            // text before each Execute.
            Query queryDB = new Query(connection);
            try
            {
                queryDB.SetQuery(query);
                if (queryDB.Execute(null) == false)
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
            // Separate try blocks let the remaining statements run even when an earlier login is
            // missing or the statement fails.
            try
            {
                queryDB.SetQuery(query);
                if (queryDB.Execute(null) == false)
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
                queryDB.SetQuery(query);
                if (queryDB.Execute(null) == false)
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
        /// Update "Administrators" login for SQL Server Database.
        /// </summary>
        /// <param name="connection"></param>
        private void UpdateAdmins(SqlConnection connection)
        {
            // The guard skips everything when a BUILTIN\Administrators principal already exists.
            // Otherwise it grants that Windows group a login and makes it a member of sysadmin.
            string query = @"BEGIN
                             IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE [name] = 'BUILTIN\Administrators')
                             BEGIN
                               EXEC sp_grantlogin 'BUILTIN\Administrators' 

                               EXEC sp_addsrvrolemember 'BUILTIN\Administrators', @rolename = N'sysadmin'
                             END
                           END";

            Query queryDB = new Query(connection);
            try
            {
                queryDB.SetQuery(query);
                // Whether Execute returns false or throws, the outcome is only written to the log,
                // and ExecuteUpdate's result is unchanged.
                if (queryDB.Execute(null) == false)
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Administrators: {0}", query));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Administrators: {0}", query));
            }
        }
    }
}
