/*
 * Checks three things. Settings set on the shared CustomSettings instance and saved are read back
 * from the XML file by a new ApplicationSettingsManager and shown on MainForm. A missing or
 * malformed settings file yields null values, and a later Save writes a readable file again.
 * PathsDialog hands back the typed text, or Cancel. The dialog tests use FormDriver.WhenShown: the
 * modal ShowDialog blocks, and the checks run on the UI thread once it is shown, reading private
 * controls by field name.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DatabaseUpdater.Settings;
using Xunit;

namespace DatabaseUpdater.Tests
{
    public class SettingsAndPathsTests
    {
        /// <summary>
        /// This is the machine-wide folder where CustomSettings saves; the first test opens its
        /// settings file directly.
        /// </summary>
        static readonly string settingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Altevan\DatabaseUpdater\Settings\");

        [Fact]
        public void ArgumentsStoredInSettingsAreReadBackAndShown()
        {
            // Save writes the real machine-wide file that the program and other tests read, so the
            // current values are kept here and written back in the finally block.
            string server = CustomSettings.Instance.ServerName, database = CustomSettings.Instance.DatabaseName;
            // As Program.Main does for /S:LAB01 /D:Shop.
            CustomSettings.Instance.ServerName = "LAB01";
            CustomSettings.Instance.DatabaseName = "Shop";
            CustomSettings.Instance.Save();
            try
            {
                // A separate manager over the same file proves that the values reached disk, not
                // just the in-memory instance.
                ApplicationSettingsManager reread = new ApplicationSettingsManager(settingsFolder, "ProtosSettings.xml");
                Assert.Equal("LAB01", reread.GetSetting("ServerName"));
                Assert.Equal("Shop", reread.GetSetting("DatabaseName"));

                // The labels are read right after construction, so MainForm must take these values
                // from settings while it is being built.
                using (MainForm form = new MainForm())
                {
                    Assert.Equal("Shop", FormDriver.Get<Label>(form, "labelDatabase").Text);
                    Assert.Equal("LAB01", FormDriver.Get<Label>(form, "labelServer").Text);
                    Assert.Equal(CustomSettings.Instance.BackupPath, FormDriver.Get<Label>(form, "labelBackupPath").Text);
                }
            }
            finally
            {
                CustomSettings.Instance.ServerName = server;
                CustomSettings.Instance.DatabaseName = database;
                CustomSettings.Instance.Save();
            }
        }

        [Fact]
        public void SettingsFallBackToDefaultsWhenTheFileIsMissingOrDamaged()
        {
            // A random folder that does not exist yet. Since WriteAllText below needs the folder
            // to exist, building the manager on it must create it.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            ApplicationSettingsManager empty = new ApplicationSettingsManager(folder, "s.xml");
            Assert.Null(empty.GetSetting("ServerName"));

            // Truncated XML must not throw on load; the lookup falls back to null.
            File.WriteAllText(Path.Combine(folder, "s.xml"), "<ApplicationSettings><broken");
            Assert.Null(new ApplicationSettingsManager(folder, "s.xml").GetSetting("ServerName"));

            // The second UpdateSetting replaces the first rather than adding a duplicate, so the
            // reread gets "b"; Save also overwrites the damaged file with a readable one.
            empty.UpdateSetting("ServerName", "a");
            empty.UpdateSetting("ServerName", "b");
            empty.Save();
            Assert.Equal("b", new ApplicationSettingsManager(folder, "s.xml").GetSetting("ServerName"));
        }

        [Fact]
        public void PathsDialogHandsBackWhatWasTyped()
        {
            using (PathsDialog dlg = new PathsDialog())
            {
                // The checks inside run once the dialog is shown. The first one proves that
                // ShowDialog fills the boxes from its arguments: backup path, then database, then
                // server.
                DialogResult result = FormDriver.WhenShown(dlg, delegate
                {
                    Assert.Equal("db", FormDriver.Get<TextBox>(dlg, "textBoxDatabase").Text);
                    FormDriver.Get<TextBox>(dlg, "textBoxDatabase").Text = "NewDb";
                    FormDriver.Get<TextBox>(dlg, "textBoxServer").Text = "NewServer";
                    FormDriver.Get<TextBox>(dlg, "textBoxBackup").Text = "/tmp/NewBackup";
                    // Clicking OK ends the modal loop, so ShowDialog returns OK and the properties
                    // carry the edited text.
                    FormDriver.Get<Button>(dlg, "buttonOK").PerformClick();
                }, () => dlg.ShowDialog("/tmp/backup", "db", "srv"));

                Assert.Equal(DialogResult.OK, result);
                Assert.Equal("NewDb", dlg.Database);
                Assert.Equal("NewServer", dlg.Server);
                Assert.Equal("/tmp/NewBackup", dlg.BackupPath);
            }
        }

        [Fact]
        public void PathsDialogCancelAndNoCreateButton()
        {
            using (PathsDialog dlg = new PathsDialog())
            {
                DialogResult result = FormDriver.WhenShown(dlg, delegate
                {
                    // Passing false as the fourth ShowDialog argument hides the create button and
                    // widens the database box to the server box's width.
                    Assert.False(FormDriver.Get<Button>(dlg, "buttonCreateDatabase").Visible);
                    Assert.Equal(FormDriver.Get<TextBox>(dlg, "textBoxServer").Width, FormDriver.Get<TextBox>(dlg, "textBoxDatabase").Width);
                    // Cancel ends the modal loop with DialogResult.Cancel.
                    FormDriver.Get<Button>(dlg, "buttonCancel").PerformClick();
                }, () => dlg.ShowDialog("/tmp/backup", "db", "srv", false));
                Assert.Equal(DialogResult.Cancel, result);
            }
        }
    }
}
