/*
 * Upgrades the database from 1.0.34 to 1.0.35 in the same way as the earlier version updaters. It
 * reads this version's update objects and runs them in one named transaction, where each object is
 * validated and then executed, and a failed execution rolls everything back. Connection must be
 * set before DatabaseNeedsUpdating or ExecuteUpdate is called. DatabaseNeedsUpdating tests for a
 * 1.0.35 row in DatabaseVersion. The class also contains UpdateUsers, which sends a series of role
 * and login statements through Query objects on a connection it is given. Each of those statements
 * is attempted independently, and a failure is only logged.
 */
using System.Data.SqlClient;
using System.Windows.Forms;
using System;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_1035
{
    public class Updater : IDatabaseUpdater
    {
        private SqlConnection connection;

        public SqlConnection Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        public bool ExecuteUpdate()
        {
            // The named transaction is opened before the try block, so an unusable connection
            // throws to the caller rather than producing false.
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + this.VersionTo);

            try
            {
                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));
                }

                // Loading happens inside the try, so a failure to read the update list is logged
                // and rolled back like any execution failure.
                var dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1035.Scripts.xml", connection);

                RunUpdates(dbObjects, transaction);

                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + this.VersionTo + " is complete."));
                }

                // Reached only when RunUpdates returns normally, meaning no object's Execute
                // returned false.
                transaction.Commit();
            }
            catch (System.Exception e)
            {
                UpdateEngine.Instance.LogMessage(e.ToString());
                // Rollback undoes every update object's work done through the transaction, not
                // just the one that failed.
                transaction.Rollback();

                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + this.VersionTo + " HAS FAILED!"));
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// True when no DatabaseVersion row matches 1.0.35, or when the lookup raises a
        /// SqlException. False only when a matching row is found.
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
            bool needsUpdating = false;

            SqlCommand cmd = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version=@Version", connection);
            cmd.Parameters.AddWithValue("@Version", this.VersionTo);

            try
            {
                SqlDataReader rdr = cmd.ExecuteReader();

                if (!rdr.Read())
                {
                    needsUpdating = true;
                }

                rdr.Close();

                return needsUpdating;
            }
            catch (SqlException)
            {
                // A SqlException here, such as a missing DatabaseVersion table, is taken to mean
                // the update has not been applied.
                UpdateEngine.Instance.LogMessage("The " + this.VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        public event UpdateProgressEventHandler UpgradeProgressEvent;
        public string VersionFrom
        {
            // VersionFrom chains this step after the 1.0.34 updater.
            get { return "1.0.34"; }
        }

        public string VersionTo
        {
            get { return "1.0.35"; }
        }

        /// <summary>
        /// Runs the objects in array order against one transaction. The percentage is
        /// count*100/Length truncated; for six objects it reports 16, 33, 50, 66, 83 and 100. An
        /// empty array commits nothing and divides by nothing.
        /// </summary>
        private void RunUpdates(DatabaseObjects.IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            int count = 1;

            foreach (DatabaseObjects.IDatabaseObject dbObject in dbObjects)
            {
                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(((count * 100) / dbObjects.Length), "Validating Update " + count + " of " + dbObjects.Length));
                }

                // only execute the update object if it passes the database validation check
                if (dbObject.IsValid(transaction) == true)
                {
                    if (UpgradeProgressEvent != null)
                    {
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs(((count * 100) / dbObjects.Length), "Executing Update " + count + " of " + dbObjects.Length));
                    }

                    // Execute receives the same transaction that ExecuteUpdate commits or rolls
                    // back.
                    bool success = dbObject.Execute(transaction);

                    if (!success)
                    {
                        if (UpgradeProgressEvent != null)
                        {
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs(((count * 100) / dbObjects.Length), "Update " + count + " of " + dbObjects.Length + " failed"));
                        }

                        // Throwing hands control to ExecuteUpdate's catch, which rolls back and
                        // returns false.
                        throw new System.Exception("Database update has failed");
                    }
                    else
                    {
                        if (UpgradeProgressEvent != null)
                        {
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs(((count * 100) / dbObjects.Length), "Update " + count + " of " + dbObjects.Length + " completed"));
                        }
                    }
                }
                else
                {
                    // Objects that fail IsValid are skipped silently apart from this message, and
                    // the loop continues.
                    if (UpgradeProgressEvent != null)
                    {
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs(((count * 100) / dbObjects.Length), "Update " + count + " of " + dbObjects.Length + " is not required"));
                    }
                }

                count++;
            }
        }

        /// <summary>
        /// Sends four batches through Query on the connection passed in, not the field, and with
        /// null given to Execute. It creates a role, grants it execute rights and select on the
        /// Session, Users and DatabaseVersion tables, then handles three local Windows groups. For
        /// each group it removes the sysadmin server role, grants database access and adds the
        /// group to the new role. Each batch has its own try, so a failure, whether a false return
        /// or an exception, is logged with the SQL text and the next batch still runs.
        /// </summary>
        private void UpdateUsers(SqlConnection connection)
        {
            string sql;
            Query query = new Query(connection);

            // Add Role
            sql = @"BEGIN
                                EXEC sp_addrole 'p2_user'

                                GRANT EXECUTE TO [p2_user]
                                GRANT SELECT ON Session TO [p2_user]
                                GRANT SELECT ON Users TO [p2_user]
                                GRANT SELECT ON DatabaseVersion TO [p2_user]
                            END";
            // Failure to create the role is only logged, so the role-member steps below still run
            // and may fail in turn.
            try
            {
                query.SetQuery(sql);
                if (!query.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Role: {0}", sql));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Role: {0}", sql));
            }

            // Add login to Role and give login access to the database
            sql = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Admins'
                        EXEC master..sp_dropsrvrolemember @loginName, @rolename = N'sysadmin'
                        EXEC sp_grantdbaccess @loginName
                        EXEC sp_addrolemember N'p2_user', @loginName
                    END";
            // A fresh Query is made here and then reused for the two later batches, with SetQuery
            // replacing its text each time.
            query = new Query(connection);

            try
            {
                query.SetQuery(sql);
                // The login name is built as the server's machine name, a backslash and the group
                // name. The batch therefore targets that machine's local group.
                if (!query.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", sql));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", sql));
            }

            // Add login to Role and give login access to the database
            sql = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Advanced Users'
                        EXEC master..sp_dropsrvrolemember @loginName, @rolename = N'sysadmin'
                        EXEC sp_grantdbaccess @loginName
                        EXEC sp_addrolemember N'p2_user', @loginName
                    END";

            try
            {
                query.SetQuery(sql);
                // Same three steps as the previous batch, applied to the second local group.
                if (!query.Execute(null))
                {
                    UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", sql));
                }
            }
            catch
            {
                UpdateEngine.Instance.LogMessage(string.Format("Problem adding Login: {0}", sql));
            }

            // Add login to Role and give login access to the database
            sql = @"BEGIN
                        DECLARE @loginName SYSNAME
                        SET @loginName = CAST(SERVERPROPERTY('MachineName') AS SYSNAME) + '\ProtoCOL Users'
                        EXEC master..sp_dropsrvrolemember @loginName, @rolename = N'sysadmin'
                        EXEC sp_grantdbaccess @loginName
                        EXEC sp_addrolemember N'p2_user', @loginName
                    END";

            try
            {
                query.SetQuery(sql);
                // Same three steps for the third group. A failure here is logged like the others
                // and ends the method without raising an error.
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

    }
}
