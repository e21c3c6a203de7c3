/*
 * Moves the database from 1.0.27 to 1.0.28, picking up where the 1.0.27 updater's VersionTo leaves
 * off. It reads this version's object list and runs it in one named transaction. Progress and
 * failure messages go to UpgradeProgressEvent subscribers as each object is validated and
 * executed. ExecuteUpdate returns true after Commit, or false after logging and rolling back.
 * RunUpdates does the per-object work and signals failure only by throwing.
 */
using System;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_1028
{
    public class Updater : IDatabaseUpdater
    {
        private SqlConnection connection;
        /// <summary>
        /// Stays null while nobody subscribes, which is why every raise first checks it; calling a
        /// null delegate would throw a NullReferenceException.
        /// </summary>
        private event UpdateProgressEventHandler _UpgradeProgressEvent;

        public SqlConnection Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        public bool ExecuteUpdate()
        {
            var trans = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);
            try
            {
                if (_UpgradeProgressEvent != null)
                {
                    _UpgradeProgressEvent(this,
                                          new UpdateProgressEventArgs(0, "Adding new objects"));
                }

                // The list is read through the plain connection; only RunUpdates gets the
                // transaction. A null list would make RunUpdates' foreach throw, which lands in
                // the catch and rolls back.
                IDatabaseObject[] dbObjects =
                    UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1028.Scripts.xml",
                                                     connection);
                RunUpdates(dbObjects,
                           trans);

                if (_UpgradeProgressEvent != null)
                {
                    // Raised before Commit, so subscribers can see this completion message and
                    // then a failure message if Commit itself throws.
                    _UpgradeProgressEvent(this,
                                          new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));
                }
                trans.Commit();
            }
            catch (Exception ex)
            {
                UpdateEngine.Instance.LogMessage(ex.ToString());
                trans.Rollback();

                if (_UpgradeProgressEvent != null)
                {
                    _UpgradeProgressEvent(this,
                                          new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks for a DatabaseVersion row whose Version is 1.0.28. No row gives true, a row gives
        /// false, and a SqlException also gives true.
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
            bool result = false;
            var cmd = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version=@Version",
                                     connection);
            cmd.Parameters.AddWithValue("@Version", VersionTo);
            try
            {
                SqlDataReader reader = cmd.ExecuteReader();
                if (!reader.Read())
                {
                    result = true;
                }
                reader.Close();
                return result;
            }
            catch (SqlException)
            {
                UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        /// <summary>
        /// Forwards add and remove to the private delegate, so only this class can raise the event.
        /// </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent
        {
            add { _UpgradeProgressEvent += value; }
            remove { _UpgradeProgressEvent -= value; }
        }

        public string VersionFrom
        {
            get { return "1.0.27"; }
        }

        public string VersionTo
        {
            get { return "1.0.28"; }
        }

        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            int index = 1;
            foreach (IDatabaseObject dbObject in dbObjects)
            {
                if (_UpgradeProgressEvent != null)
                {
                    _UpgradeProgressEvent(this,
                                          new UpdateProgressEventArgs(index * 100 / dbObjects.Length,
                                                                      "Validating Update " + index + " of " + dbObjects.Length));
                }
                // When IsValid is false the object is only reported as not required; the loop goes
                // on and Execute is never called for it.
                if (dbObject.IsValid(transaction))
                {
                    if (_UpgradeProgressEvent != null)
                    {
                        _UpgradeProgressEvent(this,
                                              new UpdateProgressEventArgs(index * 100 / dbObjects.Length,
                                                                          "Executing Update " + index + " of " +
                                                                          dbObjects.Length));
                    }
                    bool success = dbObject.Execute(transaction);
                    if (!success)
                    {
                        if (_UpgradeProgressEvent != null)
                        {
                            _UpgradeProgressEvent(this,
                                                  new UpdateProgressEventArgs(index * 100 / dbObjects.Length,
                                                                              "Update " + index + " of " + dbObjects.Length +
                                                                              " failed"));
                        }
                        throw new Exception("Database update has failed");
                    }
                    if (_UpgradeProgressEvent != null)
                    {
                        _UpgradeProgressEvent(this,
                                              new UpdateProgressEventArgs(index * 100 / dbObjects.Length,
                                                                          "Update " + index + " of " + dbObjects.Length +
                                                                          " completed"));
                    }
                }
                else
                {
                    if (_UpgradeProgressEvent != null)
                    {
                        _UpgradeProgressEvent(this,
                                              new UpdateProgressEventArgs(index * 100 / dbObjects.Length,
                                                                          "Update " + index + " of " + dbObjects.Length +
                                                                          " is not required"));
                    }
                }
                // Counting from 1 makes the messages read 1 of N through N of N, and lets the
                // percentage reach 100 on the last object.
                index++;
            }
        }
    }
}
