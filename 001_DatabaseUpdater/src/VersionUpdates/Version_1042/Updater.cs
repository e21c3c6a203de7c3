/*
 * Applies the 1.0.42 database update inside one SQL Server transaction and, in that same
 * transaction, writes colour definition files into Agar rows. The script-based objects from
 * UpdateEngine run first through RunUpdates. AddChromogenicDefinitions then walks this assembly's
 * manifest resources under the ChromogenicMediaFiles folder, takes an Agar ID from each resource
 * name and stores the file's bytes on that row. Any exception from either stage rolls back both
 * stages together.
 */
using System;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;
using System.IO;
using System.Reflection;

namespace DatabaseUpdater.VersionUpdates.Version_1042
{
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Resource name segment that marks the colour definition files; it also marks where the
        /// Agar ID starts inside a resource name.
        /// </summary>
        private const string FOLDERLOCATION = "ChromogenicMediaFiles.";

        /// <summary>
        /// Must be an open connection; the update transaction and the Agar UPDATE commands both use
        /// it.
        /// </summary>
        public SqlConnection Connection
        {
            get { return connection; }
            set { connection = value;}
        }	

        public bool ExecuteUpdate()
        {
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + this.VersionTo);

            try
            {
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));


                IDatabaseObject[] databaseObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1042.Scripts.xml", connection);
                RunUpdates(databaseObjects, transaction);
                // Runs inside the same transaction as the update objects, after them, so a bad
                // resource name or a failing UPDATE also undoes the script changes.
                AddChromogenicDefinitions(transaction);
                
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + this.VersionTo + " is complete."));

                // The scripts and all Agar colour definitions become permanent together here.
                transaction.Commit();
            }
            catch (Exception ex)
            {
                UpdateEngine.Instance.LogMessage(ex.ToString());
                transaction.Rollback();

                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + this.VersionTo + " HAS FAILED!"));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Only resources whose names contain this class's namespace plus ".ChromogenicMediaFiles."
        /// are used. Each one is written to the Agar row whose ID is the number that comes right
        /// after that segment.
        /// </summary>
        private void AddChromogenicDefinitions(SqlTransaction transaction)
        {
            string[] resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            foreach (string s in resourceNames)
            {
                if (s.Contains(typeof(Updater).Namespace + "." + FOLDERLOCATION))
                {
                    // pStart points just past "ChromogenicMediaFiles.". For a resource named
                    // "DatabaseUpdater.VersionUpdates.Version_1042.ChromogenicMediaFiles.12_Media.xml",
                    // the ID text is the part from pStart up to the next underscore.
                    int pStart = s.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;
                    // For the example above this yields 12. A name with no later underscore makes
                    // Substring throw, and non-digit text makes int.Parse throw; either one ends
                    // in the rollback in ExecuteUpdate.
                    int agarID = int.Parse(s.Substring(pStart, s.IndexOf("_", pStart) - pStart));

                    AddChromogenicDefinition(Assembly.GetExecutingAssembly().GetManifestResourceStream(s), agarID, transaction);
                }
            }
        }

        /// <summary>
        /// Reads the whole resource into memory and stores it as VarBinary in
        /// Agar.AgarColourDefinition for the given ID. The command uses the connection field with
        /// the supplied transaction, so that transaction must belong to that connection.
        /// </summary>
        private void AddChromogenicDefinition(Stream resourceStream, int agarID, SqlTransaction transaction)
        {
            using (BinaryReader read = new BinaryReader(resourceStream))
            {
                // Reads Length bytes in one call; the cast assumes the resource fits in an int.
                byte[] xmlBinary = read.ReadBytes((int)resourceStream.Length);

                using (SqlCommand addDef = new SqlCommand("UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = @agarID", connection, transaction))
                {
                    addDef.Parameters.Add("@xmlBinary", System.Data.SqlDbType.VarBinary).Value = xmlBinary;
                    addDef.Parameters.Add("@agarID", System.Data.SqlDbType.Int).Value = agarID;
            
                    // If no Agar row has this ID, the UPDATE affects zero rows and no error is
                    // raised.
                    addDef.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns true when DatabaseVersion has no 1.0.42 row. The command has no transaction, so
        /// it must be called before ExecuteUpdate opens one.
        /// </summary>
        public bool DatabaseNeedsUpdating()
        {
            bool updateNeeded = false;
         
            SqlCommand checkVersion = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version=@version", connection);
            checkVersion.Parameters.AddWithValue("@version", this.VersionTo);
            try
            {
                SqlDataReader checkVersionReader = checkVersion.ExecuteReader();

                if (!checkVersionReader.Read())
                    updateNeeded = true;

                checkVersionReader.Close();
                return updateNeeded;
            }
            catch(SqlException )
            {
                // Any SqlException from the check is logged and treated as "apply the update".
                UpdateEngine.Instance.LogMessage("The " + this.VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        public event UpdateProgressEventHandler UpgradeProgressEvent;

        #region Private methods
        /// <summary>
        /// Runs the objects in order, skipping any whose IsValid is false. A false from Execute
        /// throws so that ExecuteUpdate rolls back. Progress is curUpdate * 100 / Length in integer
        /// math, so 3 objects report 33, 66 and then 100. An empty array skips the loop entirely.
        /// </summary>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            int curUpdate = 1;
            foreach (IDatabaseObject dbObj in dbObjects)
            {
                if (UpgradeProgressEvent != null)
                    UpgradeProgressEvent(this, new UpdateProgressEventArgs((curUpdate * 100) / dbObjects.Length,
                                                                           "Validating Update " + curUpdate + " of " + dbObjects.Length));

                if (dbObj.IsValid(transaction))
                {
                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((curUpdate * 100) / dbObjects.Length,
                                                                           "Executing Update " + curUpdate + " of " + dbObjects.Length));

                    bool updateSuccessfull = dbObj.Execute(transaction);

                    if (!updateSuccessfull)
                    {
                        if (UpgradeProgressEvent != null)
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((curUpdate * 100) / dbObjects.Length,
                                                       "Update " + curUpdate + " of " + dbObjects.Length + " failed"));
                        
                        throw new Exception("Database update has failed");
                    }
                    else
                    {
                        if (UpgradeProgressEvent != null)
                            UpgradeProgressEvent(this, new UpdateProgressEventArgs((curUpdate * 100) / dbObjects.Length,
                                                     "Update " + curUpdate + " of " + dbObjects.Length + " completed"));
                    }
                       
                       
                }
                else
                {
                    if (UpgradeProgressEvent != null)
                        UpgradeProgressEvent(this, new UpdateProgressEventArgs((curUpdate * 100) / dbObjects.Length,
                                                       "Update " + curUpdate + " of " + dbObjects.Length + " is not required"));
                }

                curUpdate++;
            }
        }
        #endregion


        #region Private variables
        private SqlConnection connection;

        #endregion


        #region IDatabaseUpdater Members


        #region IDatabaseUpdater Members

        public string VersionFrom
        {
            get
            {
                return "1.0.41";
            }
        }

        /// <summary>
        /// Used in the transaction name, the version check and the progress messages.
        /// </summary>
        public string VersionTo
        {
            get
            {
                return "1.0.42";
            }
        }

        #endregion

        #endregion
    }
}
