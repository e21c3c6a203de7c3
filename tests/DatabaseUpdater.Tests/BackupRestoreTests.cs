/*
 * Exercises database creation, connection testing, backup, verification and restore against a live
 * SQL Server reached through the Server helper, each test working on databases it creates itself.
 * The backup tests build a MainForm with FormDriver, fill in its database, server and backup-path
 * labels and its databaseName member, and then call BackupDatabase and VerifyBackup by name.
 * RestoreDialog.RestoreDatabase then restores from the produced file, and the Item row's value
 * shows whether the restore took effect.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DatabaseUpdater.Tests
{
    public class BackupRestoreTests
    {
        const string VerifyProcedure = "CREATE PROCEDURE [dbo].[tools_verify_backup] @Filename varchar (500) AS declare @Result int begin restore verifyonly from disk = @Filename Return @@Error end";

        [Fact]
        public void CreateDatabaseMakesItOnceAndReportsAnUnreachableServer()
        {
            // "N" formats the Guid as 32 hex digits with no hyphens, and the first 8 are kept,
            // e.g. "Create3f2a9c1b", so repeated runs name new databases.
            string name = "Create" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True(UpdateEngine.CreateDatabase(Server.Name, name));
            Assert.Equal(1, Convert.ToInt32(Server.Scalar("master", "SELECT COUNT(*) FROM sys.databases WHERE name = '" + name + "'")));
            // A second create with the same name must still return true and leave the count at
            // one, so an existing database counts as success and is not duplicated.
            Assert.True(UpdateEngine.CreateDatabase(Server.Name, name));
            Assert.Equal(1, Convert.ToInt32(Server.Scalar("master", "SELECT COUNT(*) FROM sys.databases WHERE name = '" + name + "'")));
            // Expects false, not an exception, for a server the test treats as unreachable at
            // localhost port 1499.
            Assert.False(UpdateEngine.CreateDatabase("localhost,1499", name));
        }

        [Fact]
        public void TestConnectionIsFalseForAMissingDatabase()
        {
            string name = Server.NewDatabase("Conn");
            Assert.True(UpdateEngine.Instance.TestConnection(Server.ConnectionString(name)));
            // Appending "Missing" names a database that was never created.
            Assert.False(UpdateEngine.Instance.TestConnection(Server.ConnectionString(name + "Missing")));
        }

        /// <summary>A MainForm pointed at a new database that holds tools_verify_backup and one row.</summary>
        static MainForm FormOnNewDatabase(out string name, out string folder)
        {
            name = Server.NewDatabase("Backup");
            Server.Scalar(name, VerifyProcedure);
            Server.Scalar(name, "CREATE TABLE Item (ID int IDENTITY(1,1) NOT NULL, Name nvarchar(50) NULL) INSERT INTO Item (Name) VALUES ('original')");
            // A new Guid folder ending in a directory separator; the test does not create it, so
            // GetFiles on it later finds only what the backup wrote there.
            folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            MainForm form = new MainForm();
            // Reading Handle creates the form's window handle without showing the form, before its
            // controls are filled and its methods called.
            IntPtr handle = form.Handle;
            FormDriver.Get<Label>(form, "labelDatabase").Text = name;
            FormDriver.Get<Label>(form, "labelServer").Text = Server.Name;
            FormDriver.Get<Label>(form, "labelBackupPath").Text = folder;
            FormDriver.Set(form, "databaseName", name);
            return form;
        }

        [Fact]
        public void BackupWritesAVerifiedBackupSetAndRestoreBringsTheRowBack()
        {
            using (MainForm form = FormOnNewDatabase(out string name, out string folder))
            {
                Assert.True((bool)FormDriver.Call(form, "BackupDatabase"));
                // Assert.Single fails unless exactly one file matches, and returns it.
                string file = Assert.Single(Directory.GetFiles(folder, "*_" + name + ".bak"));
                Assert.Equal(UpdateEngine.Instance.DatePrefix + "_" + name + ".bak", Path.GetFileName(file));
                // Verifies the file directly on the server as well, apart from the form's own
                // check.
                Server.Scalar("master", "RESTORE VERIFYONLY FROM DISK = '" + file + "'");

                // The row is changed so that a working restore is visible as 'original' coming
                // back.
                Server.Scalar(name, "UPDATE Item SET Name = 'changed'");
                Assert.True(RestoreDialog.RestoreDatabase(Server.Name, name, file));
                Assert.Equal("original", Server.Scalar(name, "SELECT Name FROM Item"));
            }
        }

        [Fact]
        public void ADamagedBackupFailsVerificationAndRestoreLeavesTheDatabase()
        {
            using (MainForm form = FormOnNewDatabase(out string name, out string folder))
            {
                Assert.True((bool)FormDriver.Call(form, "BackupDatabase"));
                string file = Directory.GetFiles(folder)[0];
                byte[] data = File.ReadAllBytes(file);
                // Flips all bits of the middle byte, e.g. index 1024 of a 2048-byte file, to
                // damage the backup.
                data[data.Length / 2] ^= 0xFF;
                File.WriteAllBytes(file, data);

                Assert.False((bool)FormDriver.Call(form, "VerifyBackup", file));
                Server.Scalar(name, "UPDATE Item SET Name = 'changed'");
                // A failed restore must return false and leave the row at 'changed'.
                Assert.False(RestoreDialog.RestoreDatabase(Server.Name, name, file));
                Assert.Equal("changed", Server.Scalar(name, "SELECT Name FROM Item"));

                File.Delete(file);
                // With the file gone and the procedure now returning a non-zero value,
                // BackupDatabase must report failure when verification fails.
                Server.Scalar(name, "ALTER PROCEDURE [dbo].[tools_verify_backup] @Filename varchar (500) AS RETURN 3241");
                Assert.False((bool)FormDriver.Call(form, "BackupDatabase"));
            }
        }

        [Fact]
        public void BackupOfAMissingDatabaseFails()
        {
            using (MainForm form = FormOnNewDatabase(out string name, out string folder))
            {
                // Points the form at a database that does not exist.
                FormDriver.Set(form, "databaseName", name + "Missing");
                Assert.False((bool)FormDriver.Call(form, "BackupDatabase"));
            }
        }
    }
}
