/*
 * Drives the schema update. One engine holds an ordered array of per-version updaters, a single
 * SqlConnection they all share, and the index of the first step still to run. A caller sets the
 * connection string through TestConnection and may check the database with DatabaseValidForUpdate.
 * It then calls LookForDatabaseUpdatesToApply to find that index, StartUpdate to run every step
 * from there to the end, and CloseConnections to close the shared connection. Progress raised by
 * any updater is passed on through UpdateProgressEvent, while the engine reports its own stage
 * messages through UpdateStatusEvent. Separate static helpers build database objects from an
 * embedded XML script and create a new database on a server.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using DatabaseUpdater.DatabaseObjects;
using DatabaseUpdater.Settings;
using DatabaseUpdater.VersionUpdates;
using log4net;
using System.Reflection;
using System.ServiceProcess;
using System.Collections;
using System.Xml;
using System.Diagnostics;

namespace DatabaseUpdater
{
    public class UpdateEngine
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// This connection is shared by the engine and every updater; its connection string comes
        /// from the last TestConnection call.
        /// </summary>
        private SqlConnection connection;
        private string applicationPath = string.Empty;
        private string dataPath = string.Empty;
        /// <summary>
        /// Created lazily by Instance, and the private constructor keeps it the only instance.
        /// </summary>
        private static UpdateEngine instance;
        private string[] sqlServerNames;
        private string datePrefix = string.Empty;
        /// <summary>
        /// Order matters here. The lookup stops at the first step that reports it is needed, and
        /// StartUpdate runs that step and every later one in array order.
        /// </summary>
        private IDatabaseUpdater[] updates;

        // The version that the software is currently updating to
        private int version = 0;

        public string ApplicationPath
        {
            get { return applicationPath; }
            set { this.applicationPath = value; }
        }

        public string DataPath
        {
            get { return dataPath; }
            set { this.dataPath = value; }
        }

        public string DatePrefix
        {
            get { return this.datePrefix; }
        }

        public static UpdateEngine Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new UpdateEngine();
                }
                return instance;
            }
        }

        private UpdateEngine()
        {
            // Index 0 holds Version_1, indices 1 to 9 hold Version_101 to Version_109, and indices
            // 10 to 76 hold Version_1010 to Version_1076, so updates.Length is 77.
            updates = new IDatabaseUpdater[]
            {                    
                new DatabaseUpdater.VersionUpdates.Version_1.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_101.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_102.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_103.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_104.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_105.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_106.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_107.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_108.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_109.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1010.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1011.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1012.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1013.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1014.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1015.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1016.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1017.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1018.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1019.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1020.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1021.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1022.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1023.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1024.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1025.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1026.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1027.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1028.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1029.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1030.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1031.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1032.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1033.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1034.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1035.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1036.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1037.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1038.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1039.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1040.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1041.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1042.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1043.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1044.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1045.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1046.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1047.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1048.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1049.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1050.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1051.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1052.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1053.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1054.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1055.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1056.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1057.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1058.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1059.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1060.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1061.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1062.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1063.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1064.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1065.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1066.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1067.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1068.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1069.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1070.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1071.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1072.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1073.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1074.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1075.Updater(),
                new DatabaseUpdater.VersionUpdates.Version_1076.Updater()
            };
            foreach (IDatabaseUpdater update in updates)
            {
                // Each updater's progress is routed through update_UpdateProgressEvent, so
                // subscribers of UpdateProgressEvent hear every step without subscribing to each
                // updater.
                update.UpgradeProgressEvent += new UpdateProgressEventHandler(update_UpdateProgressEvent);
            }
            // The connection is created without a connection string; TestConnection must set one
            // before any method here opens it.
            connection = new SqlConnection();
            // ToFileTimeUtc counts 100-nanosecond intervals, so two runs almost never get the same
            // prefix. The value stays fixed for the life of the process.
            datePrefix = DateTime.Now.ToFileTimeUtc().ToString(); // Unique string
        }

        public string VersionFrom
        {
            get
            {
                // Before any lookup, version is 0 and this returns the first step's VersionFrom.
                // After a lookup that found nothing, version is -1 and an empty string is
                // returned.
                if (version >= 0 && version < updates.Length)
                    return updates[version].VersionFrom;
                else
                    return String.Empty;
            }
        }

        public string[] GetSQLServerNames()
        {
            // Only services on the local machine are listed, and only those whose names contain
            // MSSQL$ are kept, so the default instance's service, MSSQLSERVER, is not among them.
            ServiceController[] services = ServiceController.GetServices();
            ArrayList names = new ArrayList();
            foreach (ServiceController s in services)
            {
                if (s.ServiceName.IndexOf("MSSQL$") >= 0)
                    names.Add(s.ServiceName.Substring(s.ServiceName.IndexOf("MSSQL$") + "MSSQL$".Length));
            }
            // The result is kept in sqlServerNames as well as returned, and it is an empty array
            // when no service matches.
            sqlServerNames = (string[])names.ToArray(typeof(string));

            return sqlServerNames;
        }

        public void LogMessage(string message)
        {
            UpdateEngine.log.Debug(message);
        }

        public event UpdateProgressEventHandler UpdateProgressEvent;
        public event UpdateProgressEventHandler UpdateStatusEvent;

        /// <summary>
        /// Builds one database object per update element of an XML resource embedded in this
        /// assembly, all bound to the given connection. The objects are only built here; running
        /// their queries is left to the caller.
        /// </summary>
        public static IDatabaseObject[] ReadDatabaseUpdates(string sqlScriptFile, SqlConnection connection)
        {
            IDatabaseObject[] databaseUpdates = null;

            Assembly runningAssembly = Assembly.GetExecutingAssembly();
            XmlDocument doc = new XmlDocument();
            // sqlScriptFile must be the full manifest resource name of a resource in this
            // assembly.
            XmlReader reader = new XmlTextReader(runningAssembly.GetManifestResourceStream(sqlScriptFile));
            doc.Load(reader);
            reader.Close();

            XmlElement root = doc.DocumentElement;
            XmlNodeList updatesRoot = root.GetElementsByTagName("updates");
            // The document must contain an updates element. Update elements are taken from the
            // first one, in document order, so array positions follow the script's order.
            if (updatesRoot != null)
            {
                XmlNodeList updates = ((XmlElement)updatesRoot[0]).GetElementsByTagName("update");
                databaseUpdates = new IDatabaseObject[updates.Count];
                for (int i = 0; i < databaseUpdates.Length; i++)
                {
                    XmlElement update = (XmlElement)updates[i];
                    XmlAttribute updateType = update.Attributes["type"];
                    string type = updateType.Value;
                    // Type names are compared case-sensitively, and an update of any other type
                    // leaves its slot null in the returned array.
                    if (type == "Table")
                    {
                        XmlNodeList names = update.GetElementsByTagName("name");
                        XmlNodeList queries = update.GetElementsByTagName("query");
                        // Each branch reads the first matching child element; a missing name or
                        // query element gives a null node, and reading its InnerText throws a
                        // NullReferenceException.
                        Table table = new Table(connection, names[0].InnerText);
                        table.SetQuery(queries[0].InnerText);
                        databaseUpdates[i] = table;
                    }
                    else if (type == "View")
                    {
                        XmlNodeList names = update.GetElementsByTagName("name");
                        XmlNodeList queries = update.GetElementsByTagName("query");
                        View view = new View(connection, names[0].InnerText);
                        view.SetQuery(queries[0].InnerText);
                        databaseUpdates[i] = view;
                    }
                    else if (type == "PrimaryKey")
                    {
                        // Primary keys are looked up by tableName rather than by name. The text of
                        // every index element is collected, in order, as the key's index list.
                        XmlNodeList names = update.GetElementsByTagName("tableName");
                        XmlNodeList queries = update.GetElementsByTagName("query");
                        XmlNodeList indicesRoot = update.GetElementsByTagName("indices");
                        XmlNodeList indices = ((XmlElement)indicesRoot[0]).GetElementsByTagName("index");
                        string[] ind = new string[indices.Count];
                        for (int j = 0; j < ind.Length; j++)
                        {
                            XmlElement indexElement = (XmlElement)indices[j];
                            ind[j] = indexElement.InnerText;
                        }
                        PrimaryKey primaryKey = new PrimaryKey(connection, names[0].InnerText, ind);
                        primaryKey.SetQuery(queries[0].InnerText);
                        databaseUpdates[i] = primaryKey;
                    }
                    else if (type == "ForeignKey")
                    {
                        XmlNodeList names = update.GetElementsByTagName("name");
                        XmlNodeList queries = update.GetElementsByTagName("query");
                        ForeignKey foreignKey = new ForeignKey(connection, names[0].InnerText);
                        foreignKey.SetQuery(queries[0].InnerText);
                        databaseUpdates[i] = foreignKey;
                    }
                    else if (type == "StoredProcedure")
                    {
                        XmlNodeList names = update.GetElementsByTagName("name");
                        XmlNodeList queries = update.GetElementsByTagName("query");
                        StoredProcedure storedProcedure = new StoredProcedure(connection, names[0].InnerText);
                        storedProcedure.SetQuery(queries[0].InnerText);
                        databaseUpdates[i] = storedProcedure;
                    }
                    else if (type == "Column")
                    {
                        XmlNodeList columnName = update.GetElementsByTagName("columnName");
                        XmlNodeList tableName = update.GetElementsByTagName("tableName");
                        XmlNodeList queries = update.GetElementsByTagName("query");
                        XmlNodeList dataType = update.GetElementsByTagName("dataType");
                        XmlNodeList precision = update.GetElementsByTagName("precision");
                        XmlNodeList columnUpdateType = update.GetElementsByTagName("updateType");
                        // updateType must be an integer in text form; otherwise Convert.ToInt32
                        // throws a FormatException.
                        Column column = new Column(connection, columnName[0].InnerText, tableName[0].InnerText, precision[0].InnerText, dataType[0].InnerText, Convert.ToInt32(columnUpdateType[0].InnerText));
                        column.SetQuery(queries[0].InnerText);
                        databaseUpdates[i] = column;
                    }
                    else if (type == "Grant")
                    {
                        XmlNodeList objectName = update.GetElementsByTagName("objectName");
                        XmlNodeList userRole = update.GetElementsByTagName("userRole");
                        XmlNodeList action = update.GetElementsByTagName("action");
                        Permission permission = new Permission(connection, objectName[0].InnerText, userRole[0].InnerText, action[0].InnerText);
                        // The statement is built by joining the three texts: action SELECT,
                        // objectName dbo.T and userRole R give GRANT SELECT ON dbo.T TO R.
                        permission.SetQuery("GRANT " + action[0].InnerText + " ON " + objectName[0].InnerText + " TO " + userRole[0].InnerText);
                        databaseUpdates[i] = permission;
                    }
                    else if (type == "Query")
                    {
                        XmlNodeList queries = update.GetElementsByTagName("query");
                        Query query = new Query(connection);
                        query.SetQuery(queries[0].InnerText);
                        databaseUpdates[i] = query;
                    }
                    else if (type == "VersionQuery")
                    {
                        string version = "Protos"; //the latest version
                        int index = -1;
                        XmlNodeList queries = update.GetElementsByTagName("query");
                        for (int j = 0; j < queries.Count; j++)
                        {
                            // When several query elements match, the last one wins; Version is
                            // compared ignoring case. Every query element must carry that
                            // attribute, or the lookup returns null and .Value throws.
                            if (queries[j].Attributes["Version"].Value.ToLower() == version.ToLower())
                            {
                                index = j;
                            }
                        }

                        Query versionQuery = new Query(connection);
                        if (index != -1)
                        {
                            versionQuery.SetQuery(queries[index].InnerText);
                        }
                        else
                        {
                            // When no query exists for this version, SELECT 1 fills the slot with
                            // a statement that changes no data.
                            versionQuery.SetQuery("SELECT 1");
                        }
                        databaseUpdates[i] = versionQuery;
                    }
                    // Progress goes to the console rather than to log4net.
                    Console.Write("Update " + i + " ok");
                }
            }
            return databaseUpdates;
        }

        public bool StartUpdate()
        {
            // Update all databases that need it

            // If the version is -1, no databases have to be updated. 
            if (version >= 0)
            {
                // For example, if the lookup set version to 3, steps 3 to 76 run in order. A false
                // from any step stops the loop at once, and this loop does not undo the steps
                // already run.
                for (int i = version; i < updates.Length; i++)
                {
                    if (UpdateStatusEvent != null)
                    {
                        // Status messages use a progress value of 0 and carry only text; per-step
                        // progress comes through UpdateProgressEvent.
                        UpdateStatusEvent(this, new UpdateProgressEventArgs(0, "Updating to version " + updates[i].VersionTo + "..."));
                    }
                    bool update = updates[i].ExecuteUpdate();
                    if (!update)
                        return false;

                    if (UpdateStatusEvent != null)
                    {
                        UpdateStatusEvent(this, new UpdateProgressEventArgs(0, "Update to version " + updates[i].VersionTo + " complete."));
                    }

                }
                return true;
            }

            // This is reached when version is -1, meaning the lookup found no step needed; nothing
            // runs and success is reported.
            return true;
        }

        public bool TestConnection(string connectionString)
        {
            // Later methods rely on the string set here. The connection must be closed at this
            // point, because SqlConnection refuses a new connection string while it is open.
            connection.ConnectionString = connectionString;



            try
            {
                connection.Open();
                connection.Close();
                // Opening and then closing only proves that the server and database accept the
                // login; the connection is left closed.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from Open is logged at Debug level through LogMessage and turned
                // into false.
                UpdateEngine.Instance.LogMessage("Could not connect to the database \n" + ex.ToString());
            }
            return false;
        }

        public void CloseConnections()
        {
            connection.Close();
            foreach (IDatabaseUpdater update in updates)
            {
                // The same connection object, now closed, is handed back to every updater.
                update.Connection = connection;
            }
        }

        public bool DatabaseValidForUpdate()
        {
            bool databaseValidForUpdate = false;
            string proposedName = string.Empty;
            string requiredName = "Protos";
            // The shared connection is opened here and closed again before returning, so it must
            // be closed on entry. The first row's SoftwareVersion must equal a fixed name,
            // ignoring case.
            connection.Open();
            SqlCommand cmd = new SqlCommand("SELECT SoftwareVersion FROM RuntimePolicy", connection);
            try
            {
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    // GetString needs a non-null value; a NULL in this column throws an exception
                    // that is not a SqlException, so it escapes the catch below.
                    proposedName = reader.GetString(0);
                    if (proposedName.ToLower() == requiredName.ToLower())
                        databaseValidForUpdate = true;
                }
                reader.Close();
            }
            catch (SqlException)
            {
                // A failing query, such as one against a missing table, counts as valid, so an
                // empty or very old database can still be updated. An empty table leaves the
                // result false.
                databaseValidForUpdate = true; // just continue - it is probably version 0 anyway
            }
            connection.Close();
            return databaseValidForUpdate;
        }

        public int LookForDatabaseUpdatesToApply()
        {
            // The connection is opened once and left open for the updaters and for StartUpdate
            // afterwards. Calling this while it is already open throws, as SqlConnection.Open does
            // on an open connection.
            connection.Open();

            foreach (IDatabaseUpdater update in updates)
            {
                // Every updater gets the same connection object; if a step closes it, the reopen
                // check inside the loop opens it again.
                update.Connection = connection;
            }

            if (UpdateStatusEvent != null)
            {
                UpdateStatusEvent(this, new UpdateProgressEventArgs(0, "Trying to determine database version..."));
            }

            // The scan runs oldest first and stops at the first step whose DatabaseNeedsUpdating
            // is true. For example, if steps 0 to 2 say no and step 3 says yes, version becomes 3
            // and 3 is returned.
            for (int i = 0; i < updates.Length; i++)
            {
                // Open connection
                if (connection.State == ConnectionState.Closed)
                {
                    connection.Open();
                }

                if (UpdateStatusEvent != null)
                {
                    UpdateStatusEvent(this, new UpdateProgressEventArgs(0, "Testing for version " + updates[i].VersionTo));
                }

                // Check if update needed
                if (updates[i].DatabaseNeedsUpdating())
                {
                    if (UpdateStatusEvent != null)
                    {
                        UpdateStatusEvent(this, new UpdateProgressEventArgs(0, "Version " + updates[i].VersionFrom + " found"));
                    }
                    version = i;
                    return version;
                }
                else
                {
                    if (UpdateStatusEvent != null)
                    {
                        UpdateStatusEvent(this, new UpdateProgressEventArgs(0, "Version " + updates[i].VersionTo + " update is not required"));
                    }
                }
            }

            // No step is needed, so -1 tells StartUpdate to do nothing and makes VersionFrom
            // return an empty string.
            version = -1;

            return version;
        }

        private void update_UpdateProgressEvent(object sender, UpdateProgressEventArgs e)
        {
            // sender stays the updater that raised the event, not the engine, and the event is
            // dropped when there are no subscribers.
            if (UpdateProgressEvent != null)
            {
                UpdateProgressEvent(sender, e);
            }
        }

        public static bool CreateDatabase(string server, string database)
        {
            SqlConnection connection = new SqlConnection();
            // Connects to master with Windows authentication and a five-second timeout, because
            // the target database may not exist yet.
            connection.ConnectionString = string.Format("Persist Security Info=False;Integrated Security=True;database=master;server={0};Connect Timeout=5", server);

            // The name is escaped in two ways: closing brackets are doubled for the bracketed
            // identifier, and single quotes are doubled for the N'...' literal. So a]b'c becomes
            // [a]]b'c] and N'a]b''c'. A null name turns into an empty string.
            string identifierName = database == null ? string.Empty : database.Replace("]", "]]");
            string literalName = database == null ? string.Empty : database.Replace("'", "''");

            // Create a new database
            try
            {
                connection.Open();

                SqlCommand cmd = connection.CreateCommand();
                // This runs only when no database of that name exists, so an existing database is
                // left as it is. The ALTER then sets log growth to 1024 KB on the logical file
                // named after the database plus _log, which is the name SQL Server gives that file
                // by default.
                cmd.CommandText = string.Format("IF NOT EXISTS(SELECT * FROM SYS.DATABASES WHERE NAME = N'{1}') BEGIN CREATE DATABASE [{0}] ALTER DATABASE [{0}] MODIFY FILE ( NAME = N'{1}_log', FILEGROWTH = 1024KB ) END", identifierName, literalName);
                cmd.CommandType = CommandType.Text;
                cmd.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                // Only a SqlException is caught, logged and turned into false; other exceptions
                // propagate after the finally block closes the connection.
                UpdateEngine.log.Error(string.Format("Error creating database [{0}]", database), ex);
                return false;
            }
            finally
            {
                connection.Close();
            }
            return true;
        }
    }
}
