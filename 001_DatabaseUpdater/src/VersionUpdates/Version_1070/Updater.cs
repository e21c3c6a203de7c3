/*
 * Upgrades the database from version 1.0.69 to 1.0.70. It runs the update objects read from the
 * embedded Scripts.xml and then writes each embedded colour-definition resource into its Agar row,
 * all inside one named transaction. After the commit, it resets login default databases and makes
 * sure the local Administrators group has a sysadmin login. A caller first sets Connection to an
 * open connection, may call DatabaseNeedsUpdating, and then calls ExecuteUpdate. Progress goes out
 * through UpgradeProgressEvent, and errors are written through UpdateEngine.Instance.LogMessage.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Reflection;
using System.IO;

namespace DatabaseUpdater.VersionUpdates.Version_1070
{
    /// <summary>
    /// Keeps only the shared connection and the event subscribers between calls, so every method
    /// works on whatever Connection was last set.
    /// </summary>
    public class Updater :IDatabaseUpdater
    {
        #region MembwerVariables

        /// <summary>   The folderlocation. </summary>
        const string FOLDERLOCATION = "ChromogenicMediaFiles.";
        
        /// <summary>   The connection. </summary>
        SqlConnection connection = null;


        #endregion



        #region Properties

        #region IDatabaseUpdater Members

        /// <summary>   Gets or sets the connection. </summary>
        ///
        /// <value> The connection. </value>
        public SqlConnection Connection
        {
            get
            {
                return connection;
            }
            set
            {
                // Every command in this class runs on this one connection, and it must already be
                // open, because BeginTransaction in ExecuteUpdate throws on a closed connection.
                connection = value;
            }
        }

        #endregion

        #endregion



        #region Methods

        /// <summary>   Executes the update operation. </summary>
        ///
        /// <returns>   true if it succeeds, false if it fails. </returns>
        public bool ExecuteUpdate()
        {
            // The transaction name includes VersionTo, giving "UPDATING_TO_VERSION_1.0.70". While
            // it is pending, SqlClient rejects commands on this connection that are not given this
            // transaction, so it is passed down to RunUpdates and AddChromogenicDefinition.
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);
            try
            {
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));

                //must ensure all necessary tables are setup first
                DatabaseUpdater.DatabaseObjects.IDatabaseObject[] dbobjects =
                            UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1070.Scripts.xml", connection);

                // Any exception from here up to Commit, including the one RunUpdates throws when
                // an object fails, lands in the catch below, where the whole transaction is rolled
                // back.
                RunUpdates(dbobjects, transaction);

                // Add the Chromogenic Colour definitions for the default / pre loaded agars
                AddChromogenicDefinitions(transaction);

                // The commit comes only after both the scripts and the colour definitions have
                // succeeded. The login and admin steps below run afterwards without the
                // transaction, so they cannot undo the schema change.
                transaction.Commit();

                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));

                // Both of these steps log their own SetQuery and Execute errors instead of
                // throwing, so ExecuteUpdate still returns true when a login change fails.
                UpdateUsers(connection);
                UpdateAdmins(connection);
            }
            catch (System.Exception ex)
            {
                UpdateEngine.Instance.LogMessage(ex.ToString());
                // Connection becomes null once the transaction has been committed or rolled back.
                // This guard therefore skips Rollback when the exception came after Commit or when
                // the server has already ended the transaction.
                if (transaction.Connection != null) transaction.Rollback();

                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION "
                                                    + VersionTo + " HAS FAILED!"));

                // The caller sees only false; the exception text exists only in the log written
                // above.
                return false;
            }

            return true;
        }


        /// <summary>   Adds the chromogenic definitions. </summary>
        ///
        /// <param name="transaction">  The transaction. </param>
        private void AddChromogenicDefinitions(SqlTransaction transaction)
        {
            // Find all  of the Chromogenic Colour definitions that are embedded
            string[] FullResourceList = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames();

            // Every manifest resource in the executing assembly is checked, and names outside this
            // version's folder are skipped.
            foreach (string sFullResourceName in FullResourceList)
            {
                // The match key is this class's namespace plus "." plus FOLDERLOCATION, which is
                // "DatabaseUpdater.VersionUpdates.Version_1070.ChromogenicMediaFiles.".
                if ( sFullResourceName.Contains(typeof(Updater).Namespace + "." +FOLDERLOCATION))
                {
                    // IndexOf finds the first occurrence of the folder text, so the index points
                    // just past it. For a name ending "ChromogenicMediaFiles.12_Name.xml", it
                    // points at "12".
                    int idxStartOfAgarNumber = sFullResourceName.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;
                    // The digits between that index and the next underscore become the Agar ID:
                    // "12_Name.xml" gives length 2, so "12" becomes 12. A name with no underscore
                    // gives a negative length and throws, and non-digits make int.Parse throw;
                    // either way ExecuteUpdate rolls back.
                    int Agarnumber = int.Parse(sFullResourceName.Substring(idxStartOfAgarNumber, sFullResourceName.IndexOf("_", idxStartOfAgarNumber) - idxStartOfAgarNumber));

                    idxStartOfAgarNumber = sFullResourceName.IndexOf("_", idxStartOfAgarNumber) + 1;

                    // The resource stream is disposed inside AddChromogenicDefinition, when its
                    // BinaryReader using block ends.
                    AddChromogenicDefinition(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(sFullResourceName),
                        Agarnumber,
                       transaction);
                }
            }

        }


        /// <summary>   Adds a chromogenic definition. </summary>
        ///
        /// <param name="resourceStream">   The resource stream. </param>
        /// <param name="AgarID">           The agar identifier. </param>
        /// <param name="transaction">      The transaction. </param>
        private void AddChromogenicDefinition(Stream resourceStream, int AgarID, SqlTransaction transaction)
        {
            // Read all the data from the inBinary Stream
            using (BinaryReader sourceReader = new BinaryReader(resourceStream))
            {
                // The whole resource is read in one call. Length is cast to int, so a resource
                // must stay below 2 GB.
                byte[] dataBinary = sourceReader.ReadBytes((int)resourceStream.Length);

                // The update runs on the class field connection, enlisted in the pending
                // transaction.
                using (SqlCommand cmd = new SqlCommand("UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = @agarID", connection, transaction))
                {
                    // The bytes are stored unchanged as VarBinary; their content is not parsed or
                    // checked here.
                    cmd.Parameters.Add("@xmlBinary", System.Data.SqlDbType.VarBinary).Value = dataBinary;
                    cmd.Parameters.Add("@agarID", System.Data.SqlDbType.Int).Value = AgarID;
                    // The affected-row count is ignored, so a resource whose ID matches no Agar
                    // row changes nothing and raises no error.
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>   Query if 'transaction' is database needs updating. </summary>
        ///
        /// <returns>   true if database needs updating, false if not. </returns>
        public bool DatabaseNeedsUpdating()
        {
            // This stays false unless the version lookup below finds no row.
            bool DatabaseNeedsUpdating = false;            

            // No transaction is attached, so this must be called before ExecuteUpdate begins its
            // transaction, not during it.
            SqlCommand cmd = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version=@version", connection);
            cmd.Parameters.AddWithValue("@version", VersionTo);

            try
            {
                SqlDataReader rdr = cmd.ExecuteReader();

                // No row for "1.0.70" means this update has not been applied, so the result is
                // true. Any matching row gives false.
                if (!rdr.Read())
                {
                    DatabaseNeedsUpdating = true;                    
                }
                // The reader is closed only on this path; if Read throws, the catch below does not
                // close it.
                rdr.Close();

                return DatabaseNeedsUpdating;
            }
            catch (SqlException)
            {
                // A SqlException, such as a missing DatabaseVersion table, is treated as "update
                // needed" rather than passed up. Other exception types still propagate.
                UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        #endregion


        #region UpdateProgress Event Members

        /// <summary>   Event queue for all listeners interested in UpgradeProgressEvent events. </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent;

        #endregion


        #region IDatabaseUpdater Members

        /// <summary>   Gets the version from. </summary>
        ///
        /// <value> The version from. </value>
        public string VersionFrom
        {
            // This class never reads VersionFrom itself; only VersionTo feeds the transaction
            // name, the messages and the version lookup.
            get { return "1.0.69"; }
        }

        /// <summary>   Gets the version to. </summary>
        ///
        /// <value> The version to. </value>
        public string VersionTo
        {
            // This string is both the DatabaseVersion row looked up by DatabaseNeedsUpdating and
            // part of the transaction name.
            get { return "1.0.70"; }
        }

        #endregion

        #region DatabaseUpdate methods

        /// <summary>   Executes the updates operation. </summary>
        ///
        /// <param name="dbObjects">    The database objects. </param>
        /// <param name="transaction">  The transaction. </param>
        private void RunUpdates(DatabaseUpdater.DatabaseObjects.IDatabaseObject[] dbObjects, 
            SqlTransaction transaction)
        {
            // The count starts at 1, so the last object reports 100 percent. With 3 objects,
            // integer division gives 33, 66 and 100.
            int count = 1;

            // Objects run in array order. An empty array raises no events and changes nothing
            // before the colour definitions are added.
            foreach (DatabaseUpdater.DatabaseObjects.IDatabaseObject dbObject in dbObjects)
            {
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs((count * 100) / dbObjects.Length,
                        "Validating Update " + count + " of " + dbObjects.Length));


                // An object that reports itself not valid is skipped and announced as "not
                // required"; that is not treated as a failure.
                if (dbObject.IsValid(transaction) == true)
                {
                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((count * 100) / dbObjects.Length,
                            "Executing Update " + count + " of " + dbObjects.Length));


                    // Each object executes inside the shared transaction, so its change stays
                    // uncommitted until ExecuteUpdate commits.
                    bool opSuccessful = dbObject.Execute(transaction);

                    if (opSuccessful == false)
                    {
                        if (UpgradeProgressEvent != null)
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((count * 100) / dbObjects.Length,
                                "Update " + count + " of " + dbObjects.Length + " failed"));


                        // Throwing rather than returning false sends control to ExecuteUpdate's
                        // catch, which rolls back the objects already executed.
                        throw new System.Exception("Database update has failed");
                    }

                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((count * 100) / dbObjects.Length,
                            "Update " + count + " of " + dbObjects.Length + " completed"));

                }
                else
                {
                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((count * 100) / dbObjects.Length,
                             "Update " + count + " of " + dbObjects.Length + " is not required"));

                }

                // The count advances for skipped and executed objects alike, so "Update n of m"
                // always matches the array position.
                count++;

            }


        }

        #endregion

        #region Update Logins

        /// <summary>
        /// Sets the default database to master for three Windows group logins on the server's
        /// machine. Each group is in its own try block, so one failure does not stop the rest.
        /// </summary>
        private void UpdateUsers(SqlConnection connection)
        {
            DatabaseUpdater.DatabaseObjects.Query q;

            // The login name is built on the server from SERVERPROPERTY('MachineName') plus a
            // backslash and the group name. QUOTENAME brackets it, and it runs through EXEC
            // because ALTER LOGIN cannot take the name from a variable. A missing login makes the
            // statement fail, and that failure is logged.
            string sql = @"BEGIN
                            DECLARE @loginName SYSNAME
                            DECLARE @sql NVARCHAR(MAX)
                            SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Admins'
                            SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                            EXEC (@sql)
                         END";

            // One Query object is reused for all three statements by calling SetQuery again before
            // each Execute.
            q = new DatabaseUpdater.DatabaseObjects.Query(connection);
            try
            {
                q.SetQuery(sql);
                // Passing null runs the statement with no transaction; the update transaction has
                // already been committed by this point.
                if (!q.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Login: {0}", sql));
                }
            }
            catch
            {
               // The exception is swallowed after logging, so the next group's statement is still
               // attempted.
               UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", sql));
            }

             // This is the same statement for the second group.
             sql = @"BEGIN
                        DECLARE @loginName SYSNAME
                        DECLARE @sql NVARCHAR(MAX)
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                        EXEC (@sql)
                    END";

            try
            {
                q.SetQuery(sql);
                // A false result is logged with the full SQL text, the same way as for the first
                // group.
                if (!q.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", sql));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", sql));
            }

            // This is the same statement for the third group.
            sql = @"BEGIN
                        DECLARE @loginName SYSNAME
                        DECLARE @sql NVARCHAR(MAX)
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Users'
                        SET @sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' WITH DEFAULT_DATABASE = master'
                        EXEC (@sql)
                    END";

            try
            {
                q.SetQuery(sql);
                if (!q.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", sql));
                }
            }
            catch
            {
                // Nothing is thrown, so ExecuteUpdate goes on to UpdateAdmins whatever happens
                // here.
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", sql));
            }
        }

        //Ensures that admins have the ability to modify the database
        private void UpdateAdmins(SqlConnection connection)
        {
            DatabaseUpdater.DatabaseObjects.Query q;

            // The Administrators group login is created and added to sysadmin only when
            // sys.server_principals has no login with that name. An existing login is left as it
            // is, so running this again does nothing.
            string sql = @"BEGIN
                             IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE [name] = 'BUILTIN\Administrators')
                             BEGIN
                               EXEC sp_grantlogin 'BUILTIN\Administrators' 

                               EXEC sp_addsrvrolemember 'BUILTIN\Administrators', @rolename = N'sysadmin'
                             END
                           END";

            // The statement runs outside any transaction, on the same connection used for the
            // update.
            q = new DatabaseUpdater.DatabaseObjects.Query(connection);
            try
            {
                q.SetQuery(sql);
                // A false result is only logged; the caller is not told.
                if (!q.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem updating Administrators: {0}", sql));
                }
            }
            catch
            {
                // Exceptions are swallowed after logging, so ExecuteUpdate still returns true.
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Administrators: {0}", sql));
            }
        }

        #endregion

    }
}
