/*
 * Moves a database from version 1.0.31 to 1.0.32. It loads the update objects that
 * UpdateEngine.ReadDatabaseUpdates returns for this version's Scripts.xml resource name and runs
 * them inside one named SQL transaction. Connection must be assigned and usable before
 * DatabaseNeedsUpdating or ExecuteUpdate is called, since both use the field directly.
 * DatabaseNeedsUpdating checks for a DatabaseVersion row equal to VersionTo. ExecuteUpdate passes
 * the loaded objects to RunUpdates, and any exception rolls back the work done through the
 * transaction. Progress messages go out through UpgradeProgressEvent at each stage.
 */
using System.Data.SqlClient;
using System.Windows.Forms;

namespace DatabaseUpdater.VersionUpdates.Version_1032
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
            // BeginTransaction sits outside the try, so an unset or closed connection raises its
            // exception to the caller instead of producing a false return.
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + this.VersionTo);

            try
            {
                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));
                }

                var dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1032.Scripts.xml", connection);
                                
                // RunUpdates reports failure only by throwing, so reaching Commit means every
                // object either executed successfully or was skipped as not required.
                RunUpdates(dbObjects, transaction); 

                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + this.VersionTo + " is complete."));
                }

                transaction.Commit();
            }
            catch (System.Exception e)
            {
                // Any exception from loading, validating or executing is logged in full. The
                // transaction is then undone, and the caller sees only false.
                UpdateEngine.Instance.LogMessage(e.ToString());
                transaction.Rollback();

                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + this.VersionTo + " HAS FAILED!"));
                }

                return false;
            }

            return true;
        }

        public bool DatabaseNeedsUpdating()
        {
            bool needsUpdating = false;

            SqlCommand cmd = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version=@Version", connection);
            cmd.Parameters.AddWithValue("@Version", this.VersionTo);

            try
            {
                SqlDataReader rdr = cmd.ExecuteReader();

                // No matching row means this version has not been recorded yet, so the update is
                // due. A found row leaves the result false.
                if (!rdr.Read())
                {
                    needsUpdating = true;
                }
                
                rdr.Close();

                return needsUpdating;
            }
            catch (SqlException)
            {
                // A SqlException, such as a missing DatabaseVersion table, counts as "not
                // applied", so the update is still attempted.
                UpdateEngine.Instance.LogMessage("The " + this.VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }
        
        /// <summary>
        /// The event is null when nothing has subscribed, which is why every raise is guarded by a
        /// null check.
        /// </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent;
        public string VersionFrom
        {
            get { return "1.0.31"; }
        }

        /// <summary>
        /// This value names the transaction and is matched against DatabaseVersion.Version.
        /// </summary>
        public string VersionTo
        {
            get { return "1.0.32"; }
        }

        /// <summary>
        /// Handles the objects in array order within the shared transaction. The percentage is
        /// count*100/Length with integer division: for three objects the reports are 33, 66 and
        /// 100. An empty array runs no iterations, so the division never occurs.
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

                    // A false result from Execute is turned into an exception below, which aborts
                    // the whole version step.
                    bool success = dbObject.Execute(transaction);

                    if(!success)
                    {
                        if (UpgradeProgressEvent != null)
                        {
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs(((count * 100) / dbObjects.Length), "Update " + count + " of " + dbObjects.Length + " failed"));
                        }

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
                    if (UpgradeProgressEvent != null)
                    {
                        // An object that fails IsValid is skipped without error. It still advances
                        // the counter, so the percentage reaches 100 regardless.
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs(((count * 100) / dbObjects.Length), "Update " + count + " of " + dbObjects.Length + " is not required"));
                    }
                }

                count++;
            }
        }
    }
}
