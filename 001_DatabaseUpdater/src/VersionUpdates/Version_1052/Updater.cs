/*
 * Upgrades a SQL Server database from version 1.0.51 to 1.0.52. ExecuteUpdate opens one
 * transaction on the shared connection. Inside it, the objects listed in this version's embedded
 * Scripts.xml run through RunUpdates, then each embedded chromogenic media file is written into
 * its Agar row, and the transaction commits only if every step succeeded. The server-level login
 * step in UpdateAdmins runs afterwards, outside the transaction, and its errors are only logged.
 * DatabaseNeedsUpdating reports whether the target version is already recorded, and
 * UpgradeProgressEvent carries progress to any attached handler.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using DatabaseUpdater.DatabaseObjects;
using System.IO;
using System.Reflection;

namespace DatabaseUpdater.VersionUpdates.Version_1052
{
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Resource-name segment that marks the media files; its trailing dot is part of both the
        /// name match and the offset where the agar ID begins.
        /// </summary>
        private const string FOLDERLOCATION = @"ChromogenicMediaFiles.";

        //*************************************************
        // Class field declarations
        //*************************************************
        private SqlConnection connection;
        /// <summary>
        /// Backing delegate for UpgradeProgressEvent; it is null while no handler is attached,
        /// which is why every raise checks it first.
        /// </summary>
        private VersionUpdates.UpdateProgressEventHandler _updateprogress;

        /// <summary>
        /// Shared by every method here; it must be set and already open before ExecuteUpdate, since
        /// BeginTransaction throws on a closed connection.
        /// </summary>
        public SqlConnection Connection
        {
            get { return this.connection; }
            set { this.connection = value; }
        }

        public bool ExecuteUpdate()
        {
            SqlTransaction transaction = this.connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);
            try
            {
                if (_updateprogress != null)
                {
                    _updateprogress(this, new UpdateProgressEventArgs(0, "Adding new objects"));
                }

                //Read ADD expressions
                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1052.Scripts.xml", this.connection);
                // A failed object makes RunUpdates throw, which skips the media definitions and
                // the commit and lands in the rollback below.
                RunUpdates(dbObjects, transaction);

                AddChromogenicDefinitions(transaction);

                // After Commit the transaction's Connection becomes null, so an exception raised
                // later in this try reaches the catch without a rollback being attempted.
                transaction.Commit();

                if (_updateprogress != null)
                {
                    _updateprogress(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));
                }

                //this script cannot be run in transaction
                UpdateAdmins(this.connection);
            }
            catch (Exception exc)
            {
                UpdateEngine.Instance.LogMessage(exc.ToString());

                // Connection is null once the transaction has been committed or rolled back, and
                // the check keeps Rollback from being called on it then.
                if (transaction.Connection != null) transaction.Rollback();

                if (_updateprogress != null)
                {
                    _updateprogress(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Scans every manifest resource of the executing assembly and keeps only names containing
        /// this class's namespace followed by the folder segment, so only this version's files are
        /// applied. For a name such as
        /// DatabaseUpdater.VersionUpdates.Version_1052.ChromogenicMediaFiles.12_Media.xml, start
        /// lands just past the folder segment, and the text up to the next underscore, 12, becomes
        /// agarID.
        /// </summary>
        private void AddChromogenicDefinitions(SqlTransaction transaction)
        {
            string[] resources = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            foreach (string resource in resources)
            {
                if (resource.Contains(this.GetType().Namespace + "." + FOLDERLOCATION))
                {
                    int start = resource.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;

                    // A name with no underscore after the folder gives a negative length and
                    // throws ArgumentOutOfRangeException, and non-numeric text throws
                    // FormatException; either one aborts the whole update through ExecuteUpdate's
                    // catch.
                    int agarID = int.Parse(resource.Substring(start, resource.IndexOf("_", start) - start));

                    AddChromogenicDefinition(Assembly.GetExecutingAssembly().GetManifestResourceStream(resource), agarID, transaction);
                }
            }
        }

        /// <summary>
        /// Reads the whole stream into memory and stores the bytes in AgarColourDefinition of the
        /// Agar row with that ID; an ID that matches no row updates nothing and raises no error.
        /// </summary>
        private void AddChromogenicDefinition(Stream resourceStream, int agarID, SqlTransaction transaction)
        {
            using (BinaryReader binaryStream = new BinaryReader(resourceStream))
            {
                byte[] xmlBinary = binaryStream.ReadBytes((int)resourceStream.Length);

                // The command must be enlisted in the transaction, because SqlClient will not
                // execute a command on a connection that has a pending local transaction unless
                // the command's Transaction is set.
                using (SqlCommand command = new SqlCommand("UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = " + agarID, this.connection, transaction))
                {
                    command.Parameters.Add("@xmlBinary", SqlDbType.VarBinary).Value = xmlBinary;

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns true when DatabaseVersion has no row whose Version equals VersionTo, and false
        /// when one exists. A SqlException, such as one raised when the table is missing, is logged
        /// and treated as meaning the update is needed.
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
            bool showUpdate = false;
            SqlCommand nonqry = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version='" + this.VersionTo + "'", this.connection);
            try
            {
                SqlDataReader reader = nonqry.ExecuteReader();

                if (!reader.Read())
                {
                    showUpdate = true;
                }

                reader.Close();
                return showUpdate;
            }
            catch (SqlException)
            {
                UpdateEngine.Instance.LogMessage(string.Concat("The ", this.VersionTo, " update does not exist. Updates will be applied."));
                return true;
            }
        }

        public event UpdateProgressEventHandler UpgradeProgressEvent
        {
            add { this._updateprogress += value; }
            remove { this._updateprogress -= value; }
        }

        public string VersionFrom
        {
            get { return "1.0.51"; }
        }

        /// <summary>
        /// VersionTo also names the transaction, fills the progress messages and is the value
        /// looked up in DatabaseVersion.
        /// </summary>
        public string VersionTo
        {
            get { return "1.0.52"; }
        }

        /// <summary>
        /// RunUpdates - run object updates from file
        /// </summary>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            // Index is 1-based so that the last object reports 100 percent; with three objects,
            // integer division gives 33, 66 and 100. An empty array skips the loop, so Length is
            // never used as a divisor.
            int index = 1;

            foreach (IDatabaseObject obj in dbObjects)
            {
                if (_updateprogress != null)
                    this._updateprogress(this, new UpdateProgressEventArgs(index * 100 / dbObjects.Length, "Validating Update " + index + " of " + dbObjects.Length));
                // IsValid decides whether the object still needs to be applied; an object that
                // returns false is reported as not required and is skipped without failing the
                // update.
                if (obj.IsValid(transaction))
                {
                    if (_updateprogress != null)
                        this._updateprogress(this, new UpdateProgressEventArgs(index * 100 / dbObjects.Length, "Executing Update " + index + " of " + dbObjects.Length));

                    bool result = obj.Execute(transaction);

                    if (!result)
                    {
                        if (_updateprogress != null)
                            this._updateprogress(this, new UpdateProgressEventArgs(index * 100 / dbObjects.Length, "Update " + index + " of " + dbObjects.Length + " failed"));

                        // Throwing stops the remaining objects from running and sends
                        // ExecuteUpdate into its rollback path.
                        throw (new Exception("Database update has failed"));
                    }
                    else
                    {
                        if (_updateprogress != null)
                            this._updateprogress(this, new UpdateProgressEventArgs(index * 100 / dbObjects.Length, "Update " + index + " of " + dbObjects.Length + " completed"));
                    }
                }
                else
                {
                    if (_updateprogress != null)
                        this._updateprogress(this, new UpdateProgressEventArgs(index * 100 / dbObjects.Length, "Update " + index + " of " + dbObjects.Length + " is not required"));
                }
                index++;
            }
        }

        /// <summary>
        /// Runs three separate login batches on the connection through one reused Query, passing
        /// null as the transaction; a batch that fails or throws is only logged, so the later
        /// batches still run.
        /// </summary>
        private void UpdateUsers(SqlConnection connection)
        {
            Query query;
            string strQuery = @"BEGIN
                            DECLARE @loginName SYSNAME
                            SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Admins'
                            ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                         END";
            query = new Query(connection);
            try
            {
                query.SetQuery(strQuery);
                bool result = query.Execute(null);
                if (!result)
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem updating Login: {0}", strQuery));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", strQuery));
            }

            strQuery = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                    END";
            try
            {
                query.SetQuery(strQuery);
                bool result = query.Execute(null);
                if (!result)
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", strQuery));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", strQuery));
            }

            strQuery = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        ALTER LOGIN [@loginName] WITH DEFAULT_DATABASE = master
                    END";
            try
            {
                query.SetQuery(strQuery);
                bool result = query.Execute(null);
                if (!result)
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", strQuery));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Login: {0}", strQuery));
            }
        }

        /// <summary>
        /// Grants the login named in the batch server access and adds it to the sysadmin role, but
        /// only when sys.server_principals has no entry for it, so a repeated run does nothing. A
        /// failure is only logged and does not change the result of ExecuteUpdate.
        /// </summary>
        private void UpdateAdmins(SqlConnection connection)
        {
            Query query;
            string strQuery = @"BEGIN
                             IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE [name] = 'BUILTIN\Administrators')
                             BEGIN
                               EXEC sp_grantlogin 'BUILTIN\Administrators' 

                               EXEC sp_addsrvrolemember 'BUILTIN\Administrators', @rolename = N'sysadmin'
                             END
                           END";
            query = new Query(connection);
            try
            {
                query.SetQuery(strQuery);
                bool result = query.Execute(null);
                if (!result)
                {
                    UpdateEngine.Instance.LogMessage(String.Format("Problem updating Administrators: {0}", strQuery));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(String.Format("Problem adding Administrators: {0}", strQuery));
            }
        }
    }
}
