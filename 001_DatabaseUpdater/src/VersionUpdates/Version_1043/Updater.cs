/*
 * Upgrades the database from 1.0.42 to 1.0.43 inside one SQL transaction. ExecuteUpdate first runs
 * the script objects embedded for this version through RunUpdates. It then writes each colour
 * definition file embedded under this namespace's ChromogenicMediaFiles folder into the Agar
 * table. The commit happens only if both steps finish; any exception rolls everything back and
 * ExecuteUpdate returns false. DatabaseNeedsUpdating checks whether 1.0.43 is already recorded,
 * and every member works through the shared connection field.
 */
using System;
using System.IO;
using System.Reflection;
using DatabaseUpdater.DatabaseObjects;
using log4net;

namespace DatabaseUpdater.VersionUpdates.Version_1043
{
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Marks a colour definition resource. The text right after it must be the numeric Agar ID
        /// followed by an underscore.
        /// </summary>
        private const string FOLDERLOCATION = "ChromogenicMediaFiles.";

        #region Variable declarations
        /// <summary>
        /// Must be set through Connection, to an open connection, before either public method runs;
        /// neither method checks it for null.
        /// </summary>
        private System.Data.SqlClient.SqlConnection connection;
        #endregion Variable declarations

        #region Properties
        /// <summary>
        /// The database connection object
        /// </summary>
        public System.Data.SqlClient.SqlConnection Connection
        {
            get { return connection; }
            set { connection = value; }
        }
        #endregion Properties

        #region Functions
        /// <summary>
        /// Start the database version update
        /// </summary>
        public bool ExecuteUpdate()
        {
            // This call sits outside the try block, so a closed or null connection throws to the
            // caller instead of giving a false return. Later commands must be enlisted in this
            // transaction, which is why it is passed down.
            System.Data.SqlClient.SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);

            try
            {
                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));
                }

                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1043.Scripts.xml", connection);
                RunUpdates(dbObjects, transaction);

                // Runs after the scripts within the same transaction, so a bad definition file
                // also undoes the script changes.
                AddChromogenicDefinitions(transaction);

                if (UpgradeProgressEvent != null)
                {
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Logs the full exception text before rolling back every change made by the
                // scripts and the definition writes.
                UpdateEngine.Instance.LogMessage(ex.ToString());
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
        /// Scans the assembly's resource names and writes each matching file to the Agar row whose
        /// ID is encoded in its name. For example, in
        /// "DatabaseUpdater.VersionUpdates.Version_1043.ChromogenicMediaFiles.12_Plate.xml" the ID
        /// runs from just after "ChromogenicMediaFiles." up to the next underscore, giving 12.
        /// </summary>
        private void AddChromogenicDefinitions(System.Data.SqlClient.SqlTransaction transaction)
        {
            var myAssembly = Assembly.GetExecutingAssembly();
            var myStream = myAssembly.GetManifestResourceNames();

            foreach (string resourceString in myStream)
            {
                if (resourceString.Contains(typeof(Updater).Namespace + "." + FOLDERLOCATION))
                {
                    int agarIDStartIndex = resourceString.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;
                    // If no underscore follows the prefix, the length is negative and Substring
                    // throws; a non-numeric segment makes int.Parse throw. Either exception rolls
                    // back the whole update.
                    int agarID = int.Parse(resourceString.Substring(agarIDStartIndex, resourceString.IndexOf("_", agarIDStartIndex) - agarIDStartIndex));

                    var definitionResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceString);
                    AddChromogenicDefinition(definitionResourceStream, agarID, transaction);
                }
            }
        }

        /// <summary>
        /// Overwrites AgarColourDefinition for one row with the raw resource bytes. If no row has
        /// that ID, zero rows change and no error is raised.
        /// </summary>
        private void AddChromogenicDefinition(Stream resourceStream, int agarID, System.Data.SqlClient.SqlTransaction transaction)
        {
            // save the definition file
            using (var bufferedStream = new BinaryReader(resourceStream))
            {
                Byte[] b = bufferedStream.ReadBytes((int)resourceStream.Length);

                // SqlClient rejects commands on a connection with a pending local transaction
                // unless they are enlisted in it.
                using (System.Data.SqlClient.SqlCommand cmdUpdateAgar = new System.Data.SqlClient.SqlCommand("UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = @agarID", connection, transaction))
                {
                    cmdUpdateAgar.Parameters.Add("@xmlBinary", System.Data.SqlDbType.VarBinary).Value = b;
                    cmdUpdateAgar.Parameters.Add("@agarID", System.Data.SqlDbType.Int).Value = agarID;

                    cmdUpdateAgar.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Determbines if the database update is needed by checking for a database version
        /// </summary>
        /// <returns>False if the database update is already done</returns>
        public bool DatabaseNeedsUpdating()
        {
            bool needUpdate = false;
            // A matching row means 1.0.43 was already applied, so the method returns false. The
            // query runs outside any transaction.
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand("SELECT * FROM DatabaseVersion WHERE Version=@version", connection);
            command.Parameters.AddWithValue("@version", VersionTo);
            try
            {
                System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();

                if (!reader.Read()) needUpdate = true;

                reader.Close();

                return needUpdate;
            }
            catch (System.Data.SqlClient.SqlException)
            {
                // Any SqlException, for instance when DatabaseVersion cannot be queried, is logged
                // and treated as "update needed".
                UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }
        #endregion Functions

        #region Events
        /// <summary>
        /// Raised when the database upgrade progress event is reported
        /// </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent;
        #endregion Events
        #region Properties
        /// <summary>
        /// Returns the version number before the update has been applied
        /// </summary>
        public string VersionFrom
        {
            get { return "1.0.42"; }
        }

        /// <summary>
        /// Returns the version number after the update has been applied
        /// </summary>
        public string VersionTo
        {
            get { return "1.0.43"; }
        }
        #endregion Properties
        #region Functions
        private void RunUpdates(IDatabaseObject[] dbObjects, System.Data.SqlClient.SqlTransaction transaction)
        {
            int i = 1;
            foreach (IDatabaseObject dbobject in dbObjects)
            {
                if (UpgradeProgressEvent != null)
                {
                    // Integer division on a 1-based counter: with 3 objects the steps report 33,
                    // 66 and 100. An empty array never enters the loop, so the zero length is
                    // never divided by.
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(i * 100 / dbObjects.Length, "Validating Update " + i + " of " + dbObjects.Length));
                }

                if (dbobject.IsValid(transaction))
                {
                    if (UpgradeProgressEvent != null)
                    {
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs(i * 100 / dbObjects.Length, "Executing Update " + i + " of " + dbObjects.Length));
                    }

                    bool success = dbobject.Execute(transaction);

                    if (!success)
                    {
                        if (UpgradeProgressEvent != null)
                        {
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs(i * 100 / dbObjects.Length, "Update " + i + " of " + dbObjects.Length + " failed"));
                        }
                        // Turns a false Execute result into ExecuteUpdate's rollback path, and the
                        // remaining objects are not run.
                        throw new Exception("Database update has failed");
                    }
                    else
                    {
                        if (UpgradeProgressEvent != null)
                        {
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs(i * 100 / dbObjects.Length, "Update " + i + " of " + dbObjects.Length + " completed"));
                        }
                    }
                }
                else
                {
                    if (UpgradeProgressEvent != null)
                    {
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs(i * 100 / dbObjects.Length, "Update " + i + " of " + dbObjects.Length + " is not required"));
                    }
                }
                i++;
            }
        }
        #endregion Functions
    }
}
