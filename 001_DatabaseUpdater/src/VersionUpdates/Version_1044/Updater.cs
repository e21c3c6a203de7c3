/*
 * Moves a database from release 1.0.43 to 1.0.44 inside one named transaction. It loads this
 * release's embedded update scripts, validates and runs each in order, writes the colour
 * definition files embedded under this namespace into their Agar rows, then commits. Listeners of
 * UpgradeProgressEvent get progress for each step. Any exception is logged, rolls back every
 * change and becomes a false result. The caller must set an open Connection first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Data;
using System.Data.SqlClient;
using DatabaseUpdater.DatabaseObjects;

namespace DatabaseUpdater.VersionUpdates.Version_1044
{
    public class Updater : IDatabaseUpdater
    {
        /// <summary>
        /// Supplied through Connection. The transaction and every command in this class use it, so
        /// it must already be open.
        /// </summary>
        private SqlConnection connection;
        /// <summary>
        /// Stays null until someone subscribes, hence the null check before each raise.
        /// </summary>
        private event UpdateProgressEventHandler FUpgradeProgressEvent;
        /// <summary>
        /// Resource names hold this segment followed by an Agar ID, an underscore and the rest of
        /// the file name.
        /// </summary>
        private const string FOLDERLOCATION = "ChromogenicMediaFiles.";

        #region IDatabaseUpdater Members

        /// <summary>
        /// Raised as the update progresses.
        /// </summary>
        public event UpdateProgressEventHandler UpgradeProgressEvent
        {
            add { FUpgradeProgressEvent += value; }
            remove { FUpgradeProgressEvent -= value; }
        }

        /// <summary>
        /// Gets or sets the connection.
        /// </summary>
        /// <value>The connection.</value>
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
        /// Executes the update.
        /// </summary>
        /// <returns></returns>
        public bool ExecuteUpdate()
        {
            // A single transaction, named for example UPDATING_TO_VERSION_1.0.44, holds both the
            // scripted updates and the colour definitions, so they commit or roll back together.
            SqlTransaction transaction = connection.BeginTransaction("UPDATING_TO_VERSION_" + VersionTo);
            try
            {
                //Notify start of upgrade
                if (FUpgradeProgressEvent != null)
                    FUpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Adding new objects"));

                // Process updates
                IDatabaseObject[] dbObjects = UpdateEngine.ReadDatabaseUpdates("DatabaseUpdater.VersionUpdates.Version_1044.Scripts.xml", connection);
                RunUpdates(dbObjects, transaction);
                // Runs only if every scripted update succeeded, because RunUpdates throws on the
                // first failure.
                AddChromogenicDefinitions(transaction);

                //Notify commit transaction
                if (FUpgradeProgressEvent != null)
                    FUpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "Update to version " + VersionTo + " is complete."));
                transaction.Commit();
              
            }
            catch (Exception excep)
            {
                //Log Exception
                UpdateEngine.Instance.LogMessage(excep.ToString());

                //Rollback Transaction
                if (transaction.Connection != null) transaction.Rollback();

                //Notify
                if (FUpgradeProgressEvent != null)
                    FUpgradeProgressEvent(this, new UpdateProgressEventArgs(0, "UPGRADE TO VERSION " + VersionTo + " HAS FAILED!"));
                // Failure is reported as false after the rollback, and the exception text goes
                // only to the log.
                return false;
            }
            return true;
        }

        /// <summary>
        /// The Agar ID is taken from the text between the folder segment and the first underscore
        /// after it. For ChromogenicMediaFiles.7_Media.xml that gives 7. A missing underscore or a
        /// non-numeric ID throws, which aborts and rolls back the update.
        /// </summary>
        private void AddChromogenicDefinitions(SqlTransaction transaction)
        {
            string[] manifestResourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();

            foreach (string resourceName in manifestResourceNames)
            {
                // Requiring this namespace means only resources embedded for this release are
                // applied.
                if (resourceName.Contains(typeof(Updater).Namespace + "." + FOLDERLOCATION))
                {
                    var start = resourceName.IndexOf(FOLDERLOCATION) + FOLDERLOCATION.Length;
                    int agarID = int.Parse(resourceName.Substring(start, resourceName.IndexOf("_", start) - start));
                    start = resourceName.IndexOf("_", start) + 1;

                    AddChromogenicDefinition(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName), agarID, transaction);
                }
            }
        }

        /// <summary>
        /// Loads the entire resource as bytes and overwrites AgarColourDefinition for the matching
        /// Agar row. An ID with no row updates nothing, silently.
        /// </summary>
        private void AddChromogenicDefinition(Stream resourceStream, int agarID, SqlTransaction transaction)
        {
            using (BinaryReader br = new BinaryReader(resourceStream))
            {
                var buffer = br.ReadBytes((int)resourceStream.Length);

                // Passing the transaction is required, because SqlClient refuses commands on a
                // connection that has a pending local transaction unless they are enlisted in it.
                using (SqlCommand command = new SqlCommand("UPDATE Agar SET AgarColourDefinition = @xmlBinary WHERE ID = " + agarID, connection, transaction))
                {
                    command.Parameters.Add("@xmlBinary", SqlDbType.VarBinary).Value = buffer;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Databases the is compatable.
        /// </summary>
        /// <returns></returns>
        public bool DatabaseNeedsUpdating()
        {
            // Returns false only when DatabaseVersion already holds a row for VersionTo. A
            // SqlException, for example when the table does not exist, is logged and treated as
            // needing the update.
            bool needsUpdating = false;
            SqlCommand cmd = new SqlCommand("SELECT * FROM DatabaseVersion WHERE Version='" + VersionTo + "'", connection);
            try
            {
                SqlDataReader dataReader = cmd.ExecuteReader();
                if (!dataReader.Read())
                    needsUpdating = true;

                dataReader.Close();
                return needsUpdating;
            }
            catch (SqlException)
            {
                UpdateEngine.Instance.LogMessage("The " + VersionTo + " update does not exist. Updates will be applied.");
                return true;
            }
        }

        #endregion

        /// <summary>
        /// Gets the version from.
        /// </summary>
        /// <value>The version from.</value>
        public string VersionFrom
        {
            get
            {
                return "1.0.43";
            }
        }

        /// <summary>
        /// Gets the version to.
        /// </summary>
        /// <value>The version to.</value>
        public string VersionTo
        {
            get
            {
                return "1.0.44";
            }
        }

        /// <summary>
        /// Runs the updates.
        /// </summary>
        /// <param name="dbObjects">The db objects.</param>
        /// <param name="transaction">The transaction.</param>
        private void RunUpdates(IDatabaseObject[] dbObjects, SqlTransaction transaction)
        {
            // Percent is (i * 100) / Length with integer division, starting at i = 1. Four updates
            // report 25, 50, 75 and 100, and an empty array never enters the loop.
            int i = 1;
            foreach (IDatabaseObject dbObject in dbObjects)
            {
                //Notify
                if (FUpgradeProgressEvent != null)
                    FUpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length,
                    "Validating Update " + i + " of " + dbObjects.Length));

                // Updates whose IsValid check fails are reported as not required and skipped.
                if (dbObject.IsValid(transaction))
                {
                    //Notify
                    if (FUpgradeProgressEvent != null)
                        FUpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length,
                        "Executing Update " + i + " of " + dbObjects.Length));

                    //Execute Object
                    bool res = dbObject.Execute(transaction);
                    if (!res)
                    {
                        //Notify
                        if (FUpgradeProgressEvent != null)
                            FUpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length,
                            "Update " + i + " of " + dbObjects.Length + " failed"));
                        // Ends the loop at the first failure and hands control to the catch in
                        // ExecuteUpdate, which rolls back.
                        throw new Exception("Database update has failed");
                    }
                    else
                    {
                        //Notify
                        if (FUpgradeProgressEvent != null)
                            FUpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length,
                            "Update " + i + " of " + dbObjects.Length + " completed"));
                    }
                }
                else
                {
                    //Notify
                    if (FUpgradeProgressEvent != null)
                        FUpgradeProgressEvent(this, new UpdateProgressEventArgs((i * 100) / dbObjects.Length,
                        "Update " + i + " of " + dbObjects.Length + " is not required"));
                }
                i++;
            }
        }
    }
}
