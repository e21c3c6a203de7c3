using System;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;
using System.IO;
using System.Reflection;

namespace DatabaseUpdater.VersionUpdates.Version_1056
{
    /// <summary>
    /// Updates the database from version 1.0.55 to version 1.0.56.
    /// </summary>
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// The location of the resource files to be used for media
        /// </summary>
        private const string FOLDERLOCATION = "ChromogenicMediaFiles.";

        /// <summary>
        /// The version this updater updates from.
        /// </summary>
        private const string VERSION_FROM = "1.0.55";

        /// <summary>
        /// The version this updater updates to.
        /// </summary>
        private const string VERSION_TO = "1.0.56";

        /// <summary>
        /// The SQL Database Connection
        /// </summary>
        private SqlConnection connection;

        #region IDatabaseUpdater Members

        /// <summary>
        /// Gets or Sets the SQL Database Connection
        /// </summary>
        /// <value>The SQL Database Connection</value>
        public SqlConnection Connection
        {
            get { return this.connection ; }
            set { this.connection = value;  }
        }

        /// <summary>
        /// Executes the database update.
        /// </summary>
        /// <returns>If the update methods succeeds or not.</returns>
        public bool ExecuteUpdate()
        {
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);
            
            try
            {
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this,new UpdateProgressEventArgs(0,"Adding new objects"));

                //Read the xml file
                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates(this.GetType().Namespace + ".Scripts.xml", this.connection);
                RunUpdates(dbObjects, transaction);

                AddChromogenicDefinitions(transaction);

                transaction.Commit();

                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));

                UpdateAdmins(connection);
            }
            catch (Exception e)
            {
                UpdateEngine.Instance.LogMessage(e.ToString());
                if (transaction.Connection != null) transaction.Rollback();

                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// This method adds any new built in chromogenic defintions to the database.
        /// </summary>
        /// <param name="transaction">The transaction to use when querying the database.</param>
        private void AddChromogenicDefinitions(SqlTransaction transaction)
        {
            string[] resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();

            foreach (string resourceName in resourceNames)
            {
                if (resourceName.Contains(this.GetType().Namespace + "." + FOLDERLOCATION))
                {
                    int index = resourceName.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;
                    int agarID = int.Parse(resourceName.Substring(index, resourceName.IndexOf("_", index) - index));
                    index = resourceName.IndexOf("_", index) + 1;

                    //Add the chromogenic definition
                    AddChromogenicDefinition(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName), agarID, transaction);
                }
            }
        }

        /// <summary>
        /// Gets the stream as binary and writes it to the database.
        /// </summary>
        /// <param name="resourceStream">The resource steam of the definition.</param>
        /// <param name="agarID">The agar ID of the defintion.</param>
        /// <param name="transaction">The transaction object.</param>
        private void AddChromogenicDefinition(Stream resourceStream, int agarID, SqlTransaction transaction)
        {
            using (BinaryReader binaryReader = new BinaryReader(resourceStream))
            {
                byte[] bindata = binaryReader.ReadBytes((int)resourceStream.Length);

                using (SqlCommand commandSaveXmlBinary = new SqlCommand("UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = @agarID", connection, transaction))
                {
                    commandSaveXmlBinary.Parameters.Add("@xmlBinary", System.Data.SqlDbType.VarBinary).Value = bindata;
                    commandSaveXmlBinary.Parameters.Add("@agarID", System.Data.SqlDbType.Int).Value = agarID;

                    commandSaveXmlBinary.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Determines if this database requires updating.
        /// </summary>
        /// <returns>true if the database needs an update, otherwise false.</returns>
        public bool DatabaseNeedsUpdating()
        {
            bool updateDatabase = false;

            // check the database version
            string sqlDBVersionCheck = "SELECT * FROM DatabaseVersion WHERE Version=@version";

            SqlCommand commandDBCheck = new SqlCommand(sqlDBVersionCheck, connection);
            commandDBCheck.Parameters.AddWithValue("@version", VersionTo);
            try
            {
                SqlDataReader reader = commandDBCheck.ExecuteReader();

                if (!reader.Read())
                {
                    updateDatabase = true;
                }
                reader.Close();
                return updateDatabase;
            }
            catch (SqlException)
            {
                UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }

        }

        /// <summary>
        /// Defines the event handler
        /// </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent;

        /// <summary>
        /// Gets the Version the updater updates from.
        /// </summary>
        /// <value>The 'From' Version.</value>
        public string VersionFrom
        {
            get { return VERSION_FROM; }
        }

        /// <summary>
        /// Gets the Version the updater updates to.
        /// </summary>
        /// <value>The 'To' Version.</value>
        public string VersionTo
        {
            get { return VERSION_TO; }
        }
        #endregion

        /// <summary>
        /// Runs the updates based from a collection of IDatabaseObject
        /// </summary>
        /// <param name="dbObjects">The Database Objects to update.</param>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            int currentLine = 1;
            foreach (IDatabaseObject obj in dbObjects)
            {
                //Validation
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs((currentLine * 100) / dbObjects.Length, "Validating Update " + currentLine + " of " + dbObjects.Length));
                if (obj.IsValid(transaction)) //Check to see if the update is required.
                {
                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((currentLine * 100) / dbObjects.Length, "Executing Update " + currentLine + " of " + dbObjects.Length));

                    //Execute
                    bool result = obj.Execute(transaction);
                    if (!result)
                    {
                        if (UpgradeProgressEvent != null)
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((currentLine * 100) / dbObjects.Length, "Update " + currentLine + " of " + dbObjects.Length + " failed"));

                        throw new Exception("Database update has failed");
                    }
                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((currentLine * 100) / dbObjects.Length, "Update " + currentLine + " of " + dbObjects.Length + " completed"));
                }
                else
                {
                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((currentLine * 100) / dbObjects.Length, "Update " + currentLine + " of " + dbObjects.Length + " is not required"));
                }
                currentLine++;
            }
        }

        /// <summary>
        /// Updates the ProtoCOL user logins
        /// </summary>
        /// <param name="connection">The SQL Connection to use.</param>
        private void UpdateUsers(SqlConnection connection)
        {
            string queryText = @"BEGIN
                            DECLARE @loginName SYSNAME
                            SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Admins'
                            ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                         END";

            Query query = new Query(connection);

            try
            {
                query.SetQuery(queryText);
                if (!query.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Login: {0}", queryText));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", queryText));
            }

            queryText = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                    END";
            try
            {
                query.SetQuery(queryText);
                if (!query.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", queryText));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", queryText));
            }

            queryText = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                    END";
            try
            {
                query.SetQuery(queryText);
                if (!query.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", queryText));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", queryText));
            }

        }

        /// <summary>
        /// Allows built in administrators to query the database.
        /// </summary>
        /// <param name="connection">The connection to the database.</param>
        private void UpdateAdmins(SqlConnection connection)
        {
            string queryText = @"BEGIN
                             IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE [name] = 'BUILTIN\Administrators')
                             BEGIN
                               EXEC sp_grantlogin 'BUILTIN\Administrators' 

                               EXEC sp_addsrvrolemember 'BUILTIN\Administrators', @rolename = N'sysadmin'
                             END
                           END";
            Query query = new Query(connection);
            try
            {
                query.SetQuery(queryText);
                if (!query.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Administrators: {0}", queryText));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Administrators: {0}", queryText));
            }
        }

    }
}
