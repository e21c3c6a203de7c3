/*
 * Moves a SQL Server database from version 1.0.14 to 1.0.15. It runs, in one named transaction,
 * the database objects that UpdateEngine.ReadDatabaseUpdates builds from the name
 * ...Version_1015.Scripts.xml. ExecuteUpdate owns the transaction and turns any exception into a
 * rollback and a false result. RunUpdates processes the objects one by one and reports progress
 * through UpgradeProgressEvent. DatabaseNeedsUpdating separately tells whether the DatabaseVersion
 * table already lists 1.0.15.
 */
using System;
using System.Windows.Forms;
using DevComponents.DotNetBar;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;
using System.Transactions;

namespace DatabaseUpdater.VersionUpdates.Version_1015
{
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Supplied by the caller through Connection, and it must be open before either public
        /// method runs.
        /// </summary>
        private SqlConnection connection;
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

        public bool ExecuteUpdate()
        {
            // Begun before the try, so an exception from BeginTransaction is not caught here and
            // propagates to the caller.
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);

            try
            {
                //Calls Progress with 0 percentage done message
                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));
                }

                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1015.Scripts.xml", connection);

                // All objects are executed against this one transaction.
                RunUpdates(dbObjects, transaction);

                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));
                }
                // Only reached after the loop in RunUpdates completes without an exception.
                transaction.Commit();
            }
            catch (Exception exception)
            {
                UpdateEngine.Instance.LogMessage(exception.ToString());
                // Reverses all work done so far, then reports the failure and returns false.
                transaction.Rollback();

                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true if no DatabaseVersion row holds VersionTo and false if one does. A
        /// SqlException, as when the table is missing, is logged and also yields true.
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
            bool doWork = false;
            SqlCommand command = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version=@Version", connection);
            command.Parameters.AddWithValue("@Version", VersionTo);
            try
            {
                SqlDataReader reader = command.ExecuteReader();

                if (!reader.Read())
                {
                    doWork = true;
                }
                reader.Close();

                return doWork;
            }
            catch (SqlException)
            {
                UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        /// <summary>
        /// Each raise checks for null first, because there may be no listeners.
        /// </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent;

        public string VersionFrom
        {
            get { return "1.0.14"; }
        }
        public string VersionTo
        {
            get { return "1.0.15"; }
        }

        /// <summary>
        /// Runs the objects in array order, executing an object only when IsValid returns true.
        /// Progress is the 1-based index times 100 divided by the count, truncated, so a single
        /// object reports 100 and 3 objects report 33, 66 and 100. An empty array does nothing.
        /// </summary>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            int numberCount = 1;
            foreach (IDatabaseObject dbObject in dbObjects)
            {
                //Calls Progress with percentage done
                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs((numberCount * 100 / dbObjects.Length), "Validating Update " + numberCount + " of " + dbObjects.Length));
                }

                if (dbObject.IsValid(transaction))
                {
                    //Calls Progress with percentage done
                    if (UpgradeProgressEvent != null)
                    {
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((numberCount * 100 / dbObjects.Length), "Executing Update " + numberCount + " of " + dbObjects.Length));
                    }

                    bool objExecuted = dbObject.Execute(transaction);

                    if (!objExecuted)
                    {
                        //Calls Progress with percentage done
                        if (UpgradeProgressEvent != null)
                        {
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((numberCount * 100 / dbObjects.Length), "Update " + numberCount + " of " + dbObjects.Length + " failed"));
                        }
                        // Abandons the remaining objects; ExecuteUpdate catches this exception and
                        // rolls back.
                        throw new Exception("Database update has failed");
                    }
                    else
                    {
                        //Calls Progress with percentage done
                        if (UpgradeProgressEvent != null)
                        {
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((numberCount * 100 / dbObjects.Length), "Update " + numberCount + " of " + dbObjects.Length + " completed"));
                        }
                    }
                }
                else
                {
                    //Calls Progress with percentage done
                    if (UpgradeProgressEvent != null)
                    {
                        // Treated as success for that object, and the loop continues.
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((numberCount * 100 / dbObjects.Length), "Update " + numberCount + " of " + dbObjects.Length + " is not required"));
                    }
                }

                numberCount++;
            }
        }
    }
}
