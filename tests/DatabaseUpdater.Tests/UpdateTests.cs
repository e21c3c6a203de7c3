/*
 * Runs the whole update engine against new databases. The Update helper follows a fixed order:
 * connect, check that the database may be updated, find the first step to apply, run the steps,
 * then close. Versions counts DatabaseVersion rows, one per recorded step, so deleting rows makes
 * a later run resume at that point. The tests cover a full run from empty, resuming partway, the
 * login step, rollback after a failed step, the private image relink of the 1026 updater, the
 * validity check, and an unattended install launched as a separate process.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DatabaseUpdater.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// UpdateEngine.Instance is one shared object. Each sequence must therefore close its
        /// connections before the next test opens another database, and the assembly-wide ban on
        /// parallel tests keeps two tests from driving it at once.
        /// </summary>
        static UpdateEngine Engine { get { return UpdateEngine.Instance; } }

        /// <summary>As MainForm.StartUpdateProcess drives the engine; the index found, or -2 when the database is refused.</summary>
        static int Update(string database, out bool success)
        {
            // Stays false when the database is refused, since StartUpdate is never reached then.
            success = false;
            Assert.True(Engine.TestConnection(Server.ConnectionString(database)));
            if (!Engine.DatabaseValidForUpdate()) return -2;
            // Per the asserts, this is 0 for an empty database, -1 when nothing is left, and
            // otherwise the count of steps already recorded.
            int index = Engine.LookForDatabaseUpdatesToApply();
            success = Engine.StartUpdate();
            // Runs whether StartUpdate returned true or false, so the next TestConnection starts
            // from closed connections.
            Engine.CloseConnections();
            return index;
        }

        static int Versions(string database)
        {
            // Each applied step adds one row, so this count is the number of steps recorded.
            return Convert.ToInt32(Server.Scalar(database, "SELECT COUNT(*) FROM DatabaseVersion"));
        }

        [Fact]
        public void ANewDatabaseGetsAllStepsThenNeedsNothing()
        {
            string name = Server.NewDatabase("Update");
            // An empty database starts at step 0. After the run there are 77 rows, and IDs run one
            // ahead of the version's last part, so ID 77 holds 1.0.76.
            Assert.Equal(0, Update(name, out bool success));
            Assert.True(success);
            Assert.Equal(77, Versions(name));
            Assert.Equal("1.0.76", Server.Scalar(name, "SELECT Version FROM DatabaseVersion WHERE ID = 77"));
            Assert.Equal(1, Convert.ToInt32(Server.Scalar(name, "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Batch' AND COLUMN_NAME = 'CountLimitation'")));
            // A second run finds no step left (-1) and still reports success.
            Assert.Equal(-1, Update(name, out success));
            Assert.True(success);
        }

        [Fact]
        public void LookupStopsAtTheFirstMissingVersion()
        {
            string name = Server.NewDatabase("At30");
            Update(name, out bool success);
            // Keeping IDs 1 to 31 makes the lookup stop at index 31, the first missing version.
            // Running from there over objects that already exist restores all 77 rows.
            Server.Scalar(name, "DELETE FROM DatabaseVersion WHERE ID > 31");
            Assert.Equal(31, Update(name, out success));
            Assert.True(success);
            Assert.Equal(77, Versions(name));
        }

        [Fact]
        public void StepsFrom1064SetTheDefaultDatabaseOfEachGroupLoginToMaster()
        {
            string name = Server.NewDatabase("Logins");
            Update(name, out bool success);
            foreach (string group in new[] { "Admins", "Advanced Users", "Users" })
            {
                // Creates the three machine-local group logins and points each login's default
                // database at the test database, so the resumed steps have something to change
                // back.
                string login = Environment.MachineName + "\\ProtoCOL " + group;
                Server.Scalar("master", "IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE name = '" + login + "') EXEC sp_grantlogin '" + login + "'");
                Server.Scalar("master", "ALTER LOGIN [" + login + "] WITH DEFAULT_DATABASE = " + name);
            }
            // Keeping rows up to 64 resumes at index 64, which is ID 65, version 1.0.64.
            Server.Scalar(name, "DELETE FROM DatabaseVersion WHERE ID > 64");
            Assert.Equal(64, Update(name, out success));
            Assert.True(success);
            // Afterwards all three logins default to master again.
            Assert.Equal(3, Convert.ToInt32(Server.Scalar("master", "SELECT COUNT(*) FROM sys.server_principals WHERE name LIKE '%\\ProtoCOL %' AND default_database_name = 'master'")));
        }

        [Fact]
        public void AFailingObjectRollsItsStepBackAndStopsTheRun()
        {
            string name = Server.NewDatabase("Fails");
            // An existing table with this name makes the run fail. The failed step is rolled back,
            // so not even the DatabaseVersion table remains.
            Server.Scalar(name, "CREATE TABLE tools_verify_backup (ID int NULL)");
            // The index comes from the lookup done before the run, so it is 0 even though success
            // is false.
            Assert.Equal(0, Update(name, out bool success));
            Assert.False(success);
            Assert.Equal(0, Convert.ToInt32(Server.Scalar(name, "SELECT COUNT(*) FROM sysobjects WHERE name = 'DatabaseVersion'")));
        }

        [Fact]
        public void TheImagePathFixOf1026RelinksTheRowWhoseChecksumMatchesAndReportsItsFailure()
        {
            string name = Server.NewDatabase("Images");
            Server.Scalar(name, "CREATE TABLE BatchImage (ID bigint NOT NULL, CheckSum bigint NOT NULL, Filename nvarchar(260) NULL)");
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Old"));
            Directory.CreateDirectory(Path.Combine(folder, "New"));
            string old = Path.Combine(folder, "Old", "a.tif"), taken = Path.Combine(folder, "New", "a.tif");
            File.WriteAllText(old, "old image");
            File.WriteAllText(taken, "other image");
            // Row 1 carries the real checksum of the old file, and row 2 a different one; both
            // rows point at the same relative Filename.
            Server.Scalar(name, "INSERT INTO BatchImage VALUES (1, " + Altevan.Bio.ProtoCOL.Security.Crc32.GetCheckSum(old) + ", '\\Batch\\a.tif')");
            Server.Scalar(name, "INSERT INTO BatchImage VALUES (2, 12345, '\\Batch\\a.tif')");
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(Server.ConnectionString(name)))
            {
                connection.Open();
                // MoveFileAndUpdateDB is private and is reached by reflection, with the connection
                // set directly on the updater.
                VersionUpdates.Version_1026.Updater updater = new VersionUpdates.Version_1026.Updater { Connection = connection };
                // New\a.tif already holds other content, so the old file lands as a.x.tif in New,
                // and row 1, whose checksum matches, is relinked to that name.
                Assert.True((bool)FormDriver.Call(updater, "MoveFileAndUpdateDB", "BatchImage", "Batch", taken, old));
            }
            Assert.Equal("old image", File.ReadAllText(Path.Combine(folder, "New", "a.x.tif")));
            Assert.Equal("\\Batch\\a.x.tif", Server.Scalar(name, "SELECT Filename FROM BatchImage WHERE ID = 1"));

            // After a full run, keeping rows up to 26 resumes at index 26, which is ID 27, version
            // 1.0.26.
            Update(name, out bool success);
            Server.Scalar(name, "DELETE FROM DatabaseVersion WHERE ID > 26");
            Server.Scalar(name, "DROP TABLE RuntimePolicy");
            // The rebuilt RuntimePolicy still passes DatabaseValidForUpdate, but the resumed step
            // fails on it. Success is false and the count stays at 27, so that step is not
            // recorded.
            Server.Scalar(name, "CREATE TABLE RuntimePolicy (SoftwareVersion nvarchar(50) NOT NULL) INSERT INTO RuntimePolicy VALUES ('Protos')");
            Assert.Equal(26, Update(name, out success));
            Assert.False(success);
            Assert.Equal(27, Versions(name));
        }

        [Fact]
        public void DatabaseValidForUpdateAcceptsNewAndOwnDatabasesOnly()
        {
            string name = Server.NewDatabase("Valid");
            Assert.True(Engine.TestConnection(Server.ConnectionString(name)));
            // A database with no RuntimePolicy table counts as new and is accepted.
            Assert.True(Engine.DatabaseValidForUpdate());
            Server.Scalar(name, "CREATE TABLE RuntimePolicy (SoftwareVersion nvarchar(50) NULL)");
            // An empty RuntimePolicy table is refused. The row inserted next is accepted, and the
            // other name set after it is refused again.
            Assert.False(Engine.DatabaseValidForUpdate());
            Server.Scalar(name, "INSERT INTO RuntimePolicy VALUES ('PROTOS')");
            Assert.True(Engine.DatabaseValidForUpdate());
            Server.Scalar(name, "UPDATE RuntimePolicy SET SoftwareVersion = 'Acolyte'");
            Assert.False(Engine.DatabaseValidForUpdate());
            // A refused database makes Update return -2 before any lookup or run.
            Assert.Equal(-2, Update(name, out bool success));
        }

        [Fact]
        public void InstallCreatesAndUpdatesTheDatabaseUnattended()
        {
            // No database is made beforehand; the program is expected to create one under this
            // name.
            string name = "Install" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Starts the built executable under mono with /install and the server and database
            // switches, with no user present.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DatabaseUpdater.exe") + "\" /install /S:" + Server.Name + " /D:" + name) { UseShellExecute = false };
            string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Altevan\DatabaseUpdater\Settings\ProtosSettings.xml");
            // The run writes these arguments into the machine-wide settings file, so its earlier
            // bytes are kept and restored; if no file existed before, the one the run leaves
            // stays.
            byte[] saved = File.Exists(settings) ? File.ReadAllBytes(settings) : null;
            try
            {
                using (Process process = Process.Start(start))
                {
                    // The test fails if the process has not exited within 120000 ms, two minutes.
                    Assert.True(process.WaitForExit(120000), "the unattended install did not close");
                }
            }
            finally
            {
                if (saved != null) File.WriteAllBytes(settings, saved);
            }
            // 77 recorded steps show that the database was created and fully updated without any
            // input.
            Assert.Equal(77, Versions(name));
        }
    }
}
