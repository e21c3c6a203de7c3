/*
 * Moves a SQL Server database from version 1.0.64 to 1.0.65 using the open connection assigned to
 * Connection. ExecuteUpdate wraps two steps in one transaction: the update objects from
 * Version_1065's embedded Scripts.xml, then the chromogenic definition resources written into Agar
 * rows. It commits only when both steps finish. Login and administrator changes follow outside the
 * transaction and only log their failures. DatabaseNeedsUpdating reports whether 1.0.65 is missing
 * from DatabaseVersion.
 */
using System;
using System.IO;
using System.Reflection;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_1065
{
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Read by every method, so it must already be set and open; BeginTransaction and
        /// ExecuteReader fail on a closed connection.
        /// </summary>
        private SqlConnection connection;

        /// <summary>
        /// Marks definition resources. The dot is part of the length skipped before the ID is
        /// parsed.
        /// </summary>
        private const String FOLDERLOCATION = "ChromogenicMediaFiles.";
    
        //Event for UpdateEngine to listen for progress updates
        public event UpdateProgressEventHandler UpgradeProgressEvent;

        public SqlConnection Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        public string VersionFrom
        {
            get { return "1.0.64"; }
        }

        public string VersionTo
        {
            // Used for the transaction name, the DatabaseVersion lookup and the progress text.
            get { return "1.0.65"; }
        }

        public bool ExecuteUpdate()
        {
            // One named transaction covers the scripts and the definitions, so either step failing
            // restores the 1.0.64 state.
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);

            try
            {
                if (UpgradeProgressEvent != null)
                {
                    //Start the listviewer off to display bold first changeset
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));
                }

                //Reads in all scripts from the xml and returns a list of objects to update database with
                IDatabaseObject[] databaseObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1065.Scripts.xml", connection);

                //Execute all queries
                RunUpdates(databaseObjects, transaction);

                // Placed after RunUpdates inside the transaction, so a malformed resource name
                // here still rolls back the scripts.
                AddChromogenicDefinitions(transaction);

                transaction.Commit();

                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));
                }

                // Runs after Commit on the plain connection. Errors are caught inside each helper,
                // so they cannot change the returned true.
                UpdateUsers(connection);
                UpdateAdmins(connection);
               

            }
            catch(Exception e)
            {
                // The rollback guard depends on SqlTransaction.Connection becoming null once
                // committed, so an exception after Commit skips Rollback yet still returns false.
                UpdateEngine.Instance.LogMessage(e.ToString());
                //If an error has occured, rollback transaction
                if (transaction.Connection != null) transaction.Rollback();
                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds all the Chromogenic media files in the resources and updates the Agar table with the xml
        /// </summary>
        /// <param name="transaction">Transaction to use when updating</param>
        private void AddChromogenicDefinitions(SqlTransaction transaction)
        {
            // Scans all embedded resources. The namespace prefix test limits the work to
            // Version_1065 definitions, excluding the Version_1064 ones.
            string[] resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            int idStart,idStop;

            //Loop through all embedded resources
            foreach (var resourceName in resourceNames)
            {
                //Check if the resource is a Chromogenic definition
                if (resourceName.Contains(typeof(Updater).Namespace + "." + FOLDERLOCATION))
                {
                    //Parse the ID from the resource name
                    idStart = resourceName.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;
                    // Example: "...Version_1065.ChromogenicMediaFiles.7_Example.xml" gives idStart
                    // just after the segment and the underscore one character later, so 7 is the
                    // Agar ID. A missing underscore makes the Substring length negative and
                    // throws; non-digits make int.Parse throw. Both abort the update.
                    idStop = int.Parse(resourceName.Substring(idStart, resourceName.IndexOf("_", idStart) - idStart));
                    idStart = resourceName.IndexOf("_", idStart) + 1;
                    //Add the xml to the database
                    AddChromogenicDefinition(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName), idStop, transaction);
                }
            } 
        }

        /// <summary>
        /// Adds an XML to the table for the given agarID
        /// </summary>
        /// <param name="resourceStream">The XML to add</param>
        /// <param name="agarID">The ID of the agar</param>
        /// <param name="transaction">The transaction to use</param>
        private void AddChromogenicDefinition(Stream resourceStream, int agarID, SqlTransaction transaction)
        {
            //Make a binary reader with our resource
            using (BinaryReader br = new BinaryReader(resourceStream))
            {
                //Get all the XML as a byte array;
                Byte[] definition = br.ReadBytes((int)resourceStream.Length);
                //Update the table
                using (SqlCommand command = new SqlCommand("UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = @agarID", connection, transaction))
                {
                    // The stream's whole length, cast to int, was read as bytes and goes in as
                    // VarBinary without XML parsing. The using block closes the stream.
                    command.Parameters.Add("@xmlBinary", System.Data.SqlDbType.VarBinary).Value = definition;
                    command.Parameters.Add("@agarID", System.Data.SqlDbType.Int).Value = agarID;
                    // Enlisting in the transaction is required while one is pending on the
                    // connection. The affected-row count is discarded, so a missing Agar ID is
                    // silently a no-op.
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Check the log table for an entry of the version to determine if the update has been executed before.
        /// </summary>
        /// <returns></returns>
        public bool DatabaseNeedsUpdating()
        {
            // False unless no DatabaseVersion row matches VersionTo.
            bool retValue = false;

            // Carries no transaction, so it cannot run while ExecuteUpdate's transaction is open.
            SqlCommand command = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version=@version", connection);
            command.Parameters.AddWithValue("@version", VersionTo);

            try
            {
                SqlDataReader reader = command.ExecuteReader();

                // One Read call is enough; the row's contents are never used.
                if (!reader.Read())
                {
                    retValue = true;
                }

                reader.Close();

                return retValue;
            }
            catch (SqlException)
            {
                //Table does not exist so no updates have been applied. Assume readonly database
                UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
                // Every SqlException is treated the same as a missing table: the update is
                // reported as needed.
                return true;
            }
        }


        #region privatemethods

        /// <summary>
        /// Runs the specified database updates
        /// </summary>
        /// <param name="dbObjects">The array of database updates</param>
        /// <param name="transaction">The transaction to use.</param>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
         
            // Starting at 1 makes the final object report 100. For 3 objects: 33, 66, 100 by
            // integer division. An empty array skips the loop, so it never divides by zero.
            int counter = 1;

            //Execute all
            foreach (IDatabaseObject dbObject in dbObjects)
            {
                 if (UpgradeProgressEvent != null)
                    {
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((counter * 100 / dbObjects.Length), "Validating Update " + counter + " of " + dbObjects.Length));
                    }


                // Invalid objects are reported as not required and never executed.
                if (dbObject.IsValid(transaction))
                {
                    if (UpgradeProgressEvent != null)
                    {
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((counter * 100 / dbObjects.Length), "Executing Update " + counter + " of " + dbObjects.Length));
                    }

                    bool result = dbObject.Execute(transaction);

                    if (!result)
                    {
                        if (UpgradeProgressEvent != null)
                        {
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((counter * 100 / dbObjects.Length), "Update " + counter + " of " + dbObjects.Length + " failed"));
                        }
                        // The exception carries the failure back to ExecuteUpdate, which rolls
                        // back the earlier objects and skips the definitions and Commit.
                        throw new Exception("Database update has failed");
                    }
                    else
                    {
                        if (UpgradeProgressEvent != null)
                        {
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((counter * 100 / dbObjects.Length), "Update " + counter + " of " + dbObjects.Length + " completed"));
                        }
                    }
                }

                else
                {
                    if (UpgradeProgressEvent != null)
                    {
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((counter * 100 / dbObjects.Length), "Update " + counter + " of " + dbObjects.Length + " is not required"));
                    }
                }

                // Advanced on every path, so each message numbers its object correctly.
                counter++;
            }
        }

        /// <summary>
        /// Points three machine-prefixed Windows group logins at master as their default database.
        /// Separate try blocks let each batch run even if an earlier one fails, and all failures
        /// are logged only.
        /// </summary>
        private void UpdateUsers(SqlConnection connection)
        {
           
            // The login name must be concatenated and run through EXEC because ALTER LOGIN takes
            // no variable name. QUOTENAME handles the backslash and spaces.
            string temp = @"BEGIN
                            DECLARE @loginName SYSNAME
                            DECLARE @sql NVARCHAR(MAX)
                            SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Admins'
                            SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                            EXEC (@sql)
                         END";

            // Reused for each batch, with SetQuery swapping in the next text.
            Query query = new Query(connection);

            try
            {
                query.SetQuery(temp);
                // Runs without a transaction (null). A false result is only logged.
                var retValue = query.Execute(null);

                if (!retValue)
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Login: {0}", temp));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", temp)); 
            }

            temp = @"BEGIN
                        DECLARE @loginName SYSNAME
                        DECLARE @sql NVARCHAR(MAX)
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                        EXEC (@sql)
                    END";

            try
            {
                query.SetQuery(temp);
                var retValue = query.Execute(null);

                if (!retValue)
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", temp));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", temp)); 
            }

            temp = @"BEGIN
                        DECLARE @loginName SYSNAME
                        DECLARE @sql NVARCHAR(MAX)
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Users'
                        SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                        EXEC (@sql)
                    END";

            try
            {
                query.SetQuery(temp);
                var retValue = query.Execute(null);

                if (!retValue)
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", temp));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", temp));
            }
        }

        /// <summary>
        /// The NOT EXISTS check means the built-in Administrators login and its sysadmin membership
        /// are added only when the login is absent. An existing login is left as it is.
        /// </summary>
        private void UpdateAdmins(SqlConnection connection)
        {
            string temp = @"BEGIN
                             IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE [name] = 'BUILTIN\Administrators')
                             BEGIN
                               EXEC sp_grantlogin 'BUILTIN\Administrators' 

                               EXEC sp_addsrvrolemember 'BUILTIN\Administrators', @rolename = N'sysadmin'
                             END
                           END";

            Query query = new Query(connection);
            try
            {
                query.SetQuery(temp);
                // Outside any transaction; a false result or an exception is logged and swallowed.
                var retValue = query.Execute(null);

                if (!retValue)
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Administrators: {0}", temp));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Administrators: {0}", temp));
            }
        }
        #endregion
    }
}
