/*
 * Upgrades a SQL Server database from 1.0.54 to 1.0.55 in one named transaction. It first runs the
 * scripted objects embedded for this version, then stores each embedded chromogenic definition
 * file as binary data on its Agar row. ExecuteUpdate sequences RunUpdates,
 * AddChromogenicDefinitions and the commit, then calls UpdateAdmins outside the transaction. All
 * methods share the connection field, which must be set and open before DatabaseNeedsUpdating or
 * ExecuteUpdate is called. Progress goes out through UpgradeProgressEvent, and errors go to the
 * engine log.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;

namespace DatabaseUpdater.VersionUpdates.Version_1055
{
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// The trailing dot is part of the match, and Agar ID parsing begins at the character after
        /// it.
        /// </summary>
        const string FOLDERLOCATION = "ChromogenicMediaFiles.";

        /// <summary>
        /// Backing field used by every command in this class, including those sent inside the
        /// update transaction.
        /// </summary>
        private SqlConnection   connection;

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
        /// Returns false instead of throwing when any step up to the commit fails, after logging
        /// the exception and rolling back.
        /// </summary>
        public bool ExecuteUpdate()
        {
            // Not inside the try, so failing to begin a transaction on an unopened connection
            // reaches the caller as an exception.
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);

            try
            {
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0,"Adding new objects"));

                // The resource name selects this version's script file; changing it would run
                // another version's objects.
                DatabaseObjects.IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1055.Scripts.xml", connection);

                // Throws on the first object whose Execute fails, leaving the chromogenic step and
                // the commit unrun.
                RunUpdates(dbObjects, transaction);


                // Add Chromogenic definitions
                AddChromogenicDefinitions(transaction);

                // Schema and Agar changes become permanent here, before UpdateAdmins runs.
                transaction.Commit();

                // Later steps cannot roll anything back; UpdateAdmins logs its own failures, so
                // they do not change the returned true.
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0,"Update to version " + VersionTo + " is complete."));

                // Make sure the local administrators have a sysadmin login
                UpdateAdmins(connection);
            }
            catch(Exception ex)
            {
                UpdateEngine.Instance.LogMessage(ex.ToString());

                // After a commit or earlier rollback SqlTransaction.Connection is null, so this
                // rolls back only a transaction still in progress.
                if (transaction.Connection != null) transaction.Rollback();

                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this,new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes each embedded file found under this version's chromogenic folder to the Agar row
        /// whose ID is encoded in its name, using the caller's transaction.
        /// </summary>
        private void AddChromogenicDefinitions(SqlTransaction transaction)
        {
            string[] resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();

            foreach (string resourceName in resourceNames)
            {
                // The namespace prefix keeps chromogenic files embedded for other versions from
                // matching.
                if (resourceName.Contains(typeof(Updater).Namespace + "." + FOLDERLOCATION))
                {
                    int start = resourceName.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;
                    // Takes the characters after the folder prefix up to the next underscore: a
                    // name ending "ChromogenicMediaFiles.7_Red.xml" gives "7", so agarID is 7. A
                    // missing underscore or non-digit text throws, and the whole update is rolled
                    // back.
                    int agarID = Int32.Parse(resourceName.Substring(start, resourceName.IndexOf("_", start) - start));
                    start = resourceName.IndexOf("_", start) + 1;

                    AddChromogenicDefinition(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName), agarID, transaction);
                }
            }
        }

        /// <summary>
        /// Replaces one Agar row's AgarColourDefinition with the bytes of the given stream; if no
        /// row has that ID the update silently affects nothing.
        /// </summary>
        private void AddChromogenicDefinition(Stream resourceStream, int agarID, SqlTransaction transaction)
        {
            using (BinaryReader reader = new BinaryReader(resourceStream))
            {
                // Reads all bytes in one call, sized from the stream length cast to int.
                byte[] binaryData = reader.ReadBytes((int)resourceStream.Length);

                // Passing the transaction ties this write to the same commit or rollback as the
                // scripted objects.
                using (SqlCommand insertImageData = new SqlCommand("UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = " + agarID, connection, transaction))
                {
                    insertImageData.Parameters.Add("@xmlBinary", SqlDbType.VarBinary).Value = binaryData;

                    insertImageData.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// True means update needed. It returns false only if a DatabaseVersion row for VersionTo
        /// is found. A SqlException, for example from a missing table, also gives true, while other
        /// exception types propagate.
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
            bool      result = false;

            SqlCommand command = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version='" + VersionTo + "'", connection);

            try
            {
                SqlDataReader reader  = command.ExecuteReader();

                if (!reader.Read())
                    result = true;

                reader.Close();

                return result;
            }
            catch (SqlException)
            {
                // Treats an unreadable version table as a database that has not yet received this
                // update.
                UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
            }

            return true;
        }

        /// <summary>
        /// Carries a percentage and a message; callers need not subscribe, since each raise checks
        /// for null first.
        /// </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent;

        public string VersionFrom
        {
            get { return "1.0.54"; }
        }

        public string VersionTo
        {
            // Used in the transaction name, the version lookup and the progress messages.
            get { return "1.0.55"; }
        }

        /// <summary>
        /// Handles objects in order, skipping those whose IsValid returns false and executing the
        /// rest; the first Execute returning false raises an exception.
        /// </summary>
        private void RunUpdates(DatabaseObjects.IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            int i = 1;

            foreach (DatabaseObjects.IDatabaseObject dbObject in dbObjects)
            {
                // Integer percent of objects reached: with 4 objects, i = 1 to 4 gives 25, 50, 75
                // and 100. No objects means no iterations and no division.
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length, "Validating Update " + i + " of " + dbObjects.Length));

                if (dbObject.IsValid(transaction))
                {
                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((i*100)/dbObjects.Length,"Executing Update " + i + " of " + dbObjects.Length));

                    bool result = dbObject.Execute(transaction);

                    if (!result)
                    {
                        if (UpgradeProgressEvent != null)
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length, "Update " + i + " of " + dbObjects.Length + " failed"));

                        // Caught by ExecuteUpdate, which rolls back every object already executed
                        // in this run.
                        throw new Exception("Database update has failed");
                    }
                    else
                    {
                        if (UpgradeProgressEvent != null)
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((i*100)/dbObjects.Length,"Update " + i + " of " + dbObjects.Length + " completed"));
                    }
                }
                else
                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((i*100)/dbObjects.Length,"Update " + i + " of " + dbObjects.Length + " is not required"));

                i++;
            }
        }

        /// <summary>
        /// Sends three ALTER LOGIN batches setting a login's default database to master, outside
        /// the update transaction. Each sits in its own try, so one failing batch is logged and
        /// does not stop the rest.
        /// </summary>
        private void UpdateUsers(SqlConnection connection)
        {
            DatabaseObjects.Query query;

            string sql = "BEGIN\r\n" +
                            "DECLARE @loginName SYSNAME\r\n" +
                            "SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\\ProtoCOL Admins'\r\n" +
                            "ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master\r\n" +
                         "END";

            query = new DatabaseUpdater.DatabaseObjects.Query(connection);

            try
            {
                query.SetQuery(sql);

                if (!query.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem updating Login: {0}", sql));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", sql));
            }

            sql = "BEGIN\r\n" +
                        "DECLARE @loginName SYSNAME\r\n" +
                        "SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\\ProtoCOL Advanced Users'\r\n" +
                        "ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master\r\n" +
                    "END";

            try
            {
                query.SetQuery(sql);

                if (!query.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", sql));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", sql));
            }

            sql = "BEGIN\r\n" +
            "DECLARE @loginName SYSNAME\r\n" +
            "SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\\ProtoCOL Advanced Users'\r\n" +
            "ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master\r\n" +
            "END";

            try
            {
                query.SetQuery(sql);

                if (!query.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", sql));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", sql));
            }
        }

        /// <summary>
        /// Grants BUILTIN\Administrators a server login with the sysadmin role only when no
        /// principal of that name exists yet.
        /// </summary>
        private void UpdateAdmins(SqlConnection connection)
        {
            DatabaseObjects.Query query;

            string sql = "BEGIN\r\n" +
                         "IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE [name] = 'BUILTIN\\Administrators')\r\n" +
                         "BEGIN\r\n" +
                           "EXEC sp_grantlogin 'BUILTIN\\Administrators' \r\n" +

                           "EXEC sp_addsrvrolemember 'BUILTIN\\Administrators', @rolename = N'sysadmin'\r\n" +
                         "END\r\n" +
                       "END";

            query = new DatabaseUpdater.DatabaseObjects.Query(connection);

            try
            {
                query.SetQuery(sql);

                // Failure is logged with the SQL text, never rethrown, so the update still counts
                // as successful.
                if (!query.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem updating Administrators: {0}", sql));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Administrators: {0}", sql));
            }
        }
    }
}
