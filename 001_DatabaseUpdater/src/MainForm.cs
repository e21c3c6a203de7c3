/*
 * Backs up a SQL Server database and applies pending schema updates from a small window. The
 * user's database, server and backup folder are loaded from settings, shown in labels and saved
 * back on close. The Backup and Update buttons reset the row of stage icons and queue
 * StartBackupProcess or StartUpdateProcess on the thread pool. That worker tests the connection,
 * backs the database up, verifies the backup through a stored procedure and then asks the update
 * engine to apply updates. Every UI change is sent back to the form with BeginInvoke, and the
 * shared updateProgress field tells DoUpdateProgress which stage icon to draw. The /install and
 * /LocalDBinstall switches create the database and start an update with no user interaction.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Drawing;
using DatabaseUpdater.VersionUpdates;
using DatabaseUpdater.Settings;

namespace DatabaseUpdater {
    public partial class MainForm : Form {

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Folder written to settings on close; the backup itself reads the folder from
        /// labelBackupPath, which is kept in step with this field.
        /// </summary>
        private string backupPath;

        /// <summary>
        /// Set by the button that started the run; it decides which kind of run InvalidDataPaths
        /// restarts and which success title DoUpdateProgress shows.
        /// </summary>
        private bool backupOnly = false;

        private string connectionString;

        private string databaseName;

        /// <summary>
        /// Stage reached by the background run. The worker writes it and the UI thread reads it in
        /// DoUpdateProgress.
        /// </summary>
        private enum UpdateProgress { Inactive, PathsChecked, DatabaseBackupComplete, SuccessfulCompletion, NoUpdateRequired };

        /// <summary>
        /// Position of the most recent stage icon. AddProgressImage adds 50 before placing each
        /// icon, so the first lands at x = 8, the second at 58 and the third at 108, all at y =
        /// 215.
        /// </summary>
        private int posX = -42;

        private int posY = 215;

        private string serverName;

        /// <summary>
        /// Set while a background run is active. It stops a second run from starting and cancels
        /// form closing; it is written from both the worker and the UI thread.
        /// </summary>
        private bool runningUpdates = false;

        private UpdateEngine updateEngine;

        private UpdateProgress updateProgress = UpdateProgress.Inactive;

        #region Properties

        public string ConnectionString {
            // Rebuilt on every read from the current label texts rather than the fields, so what
            // the labels show is what the connection uses. For example, database "Shop" on server
            // "HOST1" gives "...;database=Shop;server=HOST1;Connect Timeout=5", which uses Windows
            // authentication and waits at most 5 seconds to connect.
            get {
                connectionString = "Persist Security Info=False;Integrated Security=True;database=$dbName;server=$serverName;Connect Timeout=5";
                connectionString = connectionString.Replace("$dbName", labelDatabase.Text);
                connectionString = connectionString.Replace("$serverName", labelServer.Text);
                return connectionString;
            }
        }
        #endregion

        #region Form Startup Events

        public MainForm() {

            try {
                InitializeComponent();
                log.Debug("Application starting. Version is " + Application.ProductVersion);

                backupPath = CustomSettings.Instance.BackupPath;
                databaseName = CustomSettings.Instance.DatabaseName;
                serverName = CustomSettings.Instance.ServerName;

                this.labelBackupPath.Text = this.backupPath;
                toolTip1.SetToolTip( this.labelBackupPath, this.backupPath );
                this.labelDatabase.Text = this.databaseName;
                this.labelServer.Text = this.serverName;

                ResetProgress();
                string[] args = Environment.GetCommandLineArgs();
                // Element 0 is the program path, so a length above 1 means at least one switch was
                // given. Only /install or /LocalDBinstall start work here.
                if ( args.Length > 1 ) {
                    //  Start the process here
                    bool result = false;
                    if ( Array.IndexOf( args, "/install" ) != -1 || Array.IndexOf( args, "/LocalDBinstall" ) != -1 ) {
                        // /LocalDBinstall swaps in the LocalDB server name from settings and shows
                        // it in the label, because ConnectionString reads the server from that
                        // label.
                        if ( Array.IndexOf( args, "/LocalDBinstall" ) != -1 ) {
                            serverName = CustomSettings.Instance.LocalDBServerName;
                            this.labelServer.Text = serverName;
                        }
                        // The update is started only when the database was created. Otherwise the
                        // form opens for normal use.
                        result = UpdateEngine.CreateDatabase( serverName, databaseName );
                        if ( result ) {
                            //  Call the Update button click; the run reports back through
                            //  BeginInvoke, which needs the window handle.
                            this.CreateHandle();
                            this.buttonUpdate_Click( null, null );
                        }
                    }
                }
            } catch ( Exception e ) {
                // Any startup failure is logged at debug level only, and the form still opens with
                // whatever values were set before the failure.
                log.Debug( "Error on startup", e );
            }
        }
        #endregion

        #region Button Click Events
        /// <summary>
        /// Marks the run as backup-only, clears old icons, draws the start icon and hands the work
        /// to a pool thread so the UI stays responsive.
        /// </summary>
        private void buttonBackup_Click( object sender, EventArgs e ) {
            backupOnly = true;
            ResetProgress();
            AddStart();
            ThreadPool.QueueUserWorkItem( StartBackupProcess );
        }

        /// <summary>
        /// Lets the user edit the folder, database and server. On OK both the fields and the labels
        /// are updated, so the next ConnectionString and backup file name use the new values.
        /// </summary>
        private void buttonOpenDialog_Click( object sender, EventArgs e ) {
            PathsDialog dlg = new PathsDialog();
            dlg.StartPosition = FormStartPosition.CenterParent;
            if ( dlg.ShowDialog( backupPath, databaseName, serverName ) == DialogResult.OK ) {
                backupPath = dlg.BackupPath;
                databaseName = dlg.Database;
                serverName = dlg.Server;
                labelBackupPath.Text = backupPath;
                toolTip1.SetToolTip( this.labelBackupPath, this.backupPath );
                labelDatabase.Text = databaseName;
                labelServer.Text = serverName;
            }
        }

        private void buttonUpdate_Click( object sender, EventArgs e ) {
            backupOnly = false;
            ResetProgress();
            AddStart();
            ThreadPool.QueueUserWorkItem( StartUpdateProcess );
        }
        #endregion

        #region Events
        /// <summary>
        /// Runs on the UI thread. The title set here is later shown by UpdateComplete as the
        /// closing message.
        /// </summary>
        private void DoUpdateFailure( object sender, EventArgs e ) {
            AddError();
            this.Text = "Error - database could not be updated";
        }

        private void DoUpdateProgress( object sender, EventArgs e ) {
            // Reads the shared field when the queued call runs on the UI thread, not when it was
            // queued. Inactive has no case and draws nothing.
            switch ( updateProgress ) {
                case UpdateProgress.DatabaseBackupComplete:
                    AddBackup();
                    this.Text = "Database backup is complete";
                    break;

                case UpdateProgress.NoUpdateRequired:
                    AddNoUpdateRequired();
                    this.Text = "Database does not require updates.";
                    break;

                case UpdateProgress.PathsChecked:
                    AddProcessingRequest();
                    break;

                case UpdateProgress.SuccessfulCompletion:
                    AddSuccess();
                    if ( backupOnly ) {
                        this.Text = "Database backup is complete!";
                    } else {
                        this.Text = "Database has been successfully updated!";
                    }
                    break;
            }
        }

        private void MainForm_FormClosing( object sender, FormClosingEventArgs e ) {
            // Cancelling while a run is active keeps a background backup or update from losing its
            // window part way through.
            if ( runningUpdates ) {
                e.Cancel = true;
                base.OnClosing( e );
            }
            
            // Settings are saved on every close attempt, including a cancelled one. The LocalDB
            // server name is overwritten with the current server name.
            CustomSettings.Instance.BackupPath = backupPath;
            CustomSettings.Instance.DatabaseName = databaseName;
            CustomSettings.Instance.ServerName = serverName;
            CustomSettings.Instance.LocalDBServerName = serverName;
            CustomSettings.Instance.Save();
        }

        /// <summary>
        /// Re-enables the buttons after a run. Because visibility follows the enabled state, the
        /// buttons reappear and the status panel, which sits in the same place, is hidden.
        /// </summary>
        private void ResetCursor( object sender, EventArgs e ) {
            this.Cursor = Cursors.Default;
            buttonBackup.Enabled = true;
            buttonRestore.Enabled = true;
            buttonOpenDialog.Enabled = true;
            buttonUpdate.Enabled = true;
            buttonBackup.Visible = buttonBackup.Enabled;
            buttonRestore.Visible = buttonRestore.Enabled;
            buttonUpdate.Visible = buttonUpdate.Enabled;
            panelStatus.Visible = !buttonUpdate.Visible;
        }

        /// <summary>
        /// Shows the last title text as a message box and then closes the application, so each
        /// finished run ends the program; a run started with arguments that succeeded or needed
        /// nothing closes without the message.
        /// </summary>
        private void UpdateComplete( object sender, EventArgs e ) {
            // An unattended run may have closed the form already; a message box then would
            // swallow the message loop's quit and keep the process alive.
            if ( this.IsDisposed ) return;
            // The close of AddSuccess or AddNoUpdateRequired is cancelled when it runs before the
            // worker has cleared runningUpdates; it is made here instead, still without a message.
            if ( Environment.GetCommandLineArgs().Length > 1 && ( updateProgress == UpdateProgress.SuccessfulCompletion || updateProgress == UpdateProgress.NoUpdateRequired ) ) {
                Close();
                return;
            }
            MessageBox.Show( this.Text );
            Close();
        }

        /// <summary>
        /// Engine events arrive on the worker thread, so the message is logged there and the
        /// control update is queued to the UI thread through BeginInvoke.
        /// </summary>
        private void updateEngine_UpdateProgressEvent( object sender, UpdateProgressEventArgs e ) {
            UpdateEngine.Instance.LogMessage( e.Message );
            this.BeginInvoke( new UpdateProgressEventHandler( UpdateProgressBar ), new object[] { null, e } );
        }

        /// <summary>
        /// BackupDatabase and VerifyBackup call this directly from the worker thread so their
        /// status text is marshalled the same way as the engine's.
        /// </summary>
        private void updateEngine_UpdateStatusEvent( object sender, UpdateProgressEventArgs e ) {
            UpdateEngine.Instance.LogMessage( e.Message );
            this.BeginInvoke( new UpdateProgressEventHandler( UpdateStatus ), new object[] { null, e } );
        }

        private void UpdateProgressBar( object sender, UpdateProgressEventArgs e ) {
            // The bar is shown only while progress is strictly between 0 and 100. For example, 40
            // shows the bar at 40, while 0 or 100 set the value but keep it hidden.
            this.progress.Visible = e.Progress != 100 && e.Progress != 0;
            this.progress.Value = e.Progress;
        }

        private void UpdateStatus( object sender, UpdateProgressEventArgs e ) {
            this.panelStatus.Text = e.Message;
        }

        /// <summary>
        /// Disables every button for the length of a run and swaps them out for the status panel,
        /// so no second run or path change can be started from the UI.
        /// </summary>
        private void WaitCursor( object sender, EventArgs e ) {
            this.Cursor = Cursors.WaitCursor;
            buttonBackup.Enabled = false;
            buttonRestore.Enabled = false;
            buttonOpenDialog.Enabled = false;
            buttonUpdate.Enabled = false;

            buttonBackup.Visible = buttonBackup.Enabled;
            buttonRestore.Visible = buttonRestore.Enabled;
            buttonUpdate.Visible = buttonUpdate.Enabled;
            panelStatus.Visible = !buttonUpdate.Visible;
        }
        #endregion

        #region Backup
        private void StartBackupProcess( Object state ) {
            // The runningUpdates check makes a second queued run do nothing while one is active.
            if ( !runningUpdates ) {
                runningUpdates = true;
                this.BeginInvoke( new EventHandler( WaitCursor ) );
                updateEngine = UpdateEngine.Instance;
                // Subscribes to the shared engine instance on each run so its progress and status
                // events reach this form; an earlier run's subscription is removed first.
                updateEngine.UpdateProgressEvent -= new UpdateProgressEventHandler( updateEngine_UpdateProgressEvent );
                updateEngine.UpdateStatusEvent -= new UpdateProgressEventHandler( updateEngine_UpdateStatusEvent );
                updateEngine.UpdateProgressEvent += new UpdateProgressEventHandler( updateEngine_UpdateProgressEvent );
                updateEngine.UpdateStatusEvent += new UpdateProgressEventHandler( updateEngine_UpdateStatusEvent );

                // A failed connection test ends the run and opens the paths dialog. These three
                // queued calls run on the UI thread in the order they were queued.
                bool result = updateEngine.TestConnection( ConnectionString );
                if ( !result ) {
                    this.BeginInvoke( new EventHandler( ResetCursor ) );
                    this.BeginInvoke( new EventHandler( DoUpdateFailure ) );
                    this.BeginInvoke( new EventHandler( InvalidDataPaths ) );
                    runningUpdates = false;
                    return;
                }

                updateProgress = UpdateProgress.PathsChecked;
                this.BeginInvoke( new EventHandler( DoUpdateProgress ) );

                // Runs synchronously on this worker thread, so the success stage is queued only
                // after the backup and its verification have returned.
                bool backupResult = BackupDatabase();

                if ( !backupResult ) {
                    this.BeginInvoke( new EventHandler( ResetCursor ) );
                    this.BeginInvoke( new EventHandler( DoUpdateFailure ) );
                    UpdateEngine.Instance.LogMessage( "Database backup has failed." );
                    runningUpdates = false;
                } else {
                    this.BeginInvoke( new EventHandler( ResetCursor ) );
                    updateProgress = UpdateProgress.SuccessfulCompletion;
                    this.BeginInvoke( new EventHandler( DoUpdateProgress ) );
                    runningUpdates = false;
                    this.BeginInvoke( new EventHandler( UpdateComplete ) );
                }
            }
        }
        #endregion

        #region Update Database

        /// <summary>
        /// This method should be executed on a background thread to prevent
        /// hanging the UI thread.
        /// </summary>
        /// <param name="state"></param>
        private void StartUpdateProcess( Object state ) {
            if ( !runningUpdates ) {
                runningUpdates = true;
                this.BeginInvoke( new EventHandler( WaitCursor ) );
                updateEngine = UpdateEngine.Instance;
                updateEngine.UpdateProgressEvent -= new UpdateProgressEventHandler( updateEngine_UpdateProgressEvent );
                updateEngine.UpdateStatusEvent -= new UpdateProgressEventHandler( updateEngine_UpdateStatusEvent );
                updateEngine.UpdateProgressEvent += new UpdateProgressEventHandler( updateEngine_UpdateProgressEvent );
                updateEngine.UpdateStatusEvent += new UpdateProgressEventHandler( updateEngine_UpdateStatusEvent );

                bool result = updateEngine.TestConnection( ConnectionString );
                if ( !result ) {
                    this.BeginInvoke( new EventHandler( ResetCursor ) );
                    this.BeginInvoke( new EventHandler( DoUpdateFailure ) );
                    this.BeginInvoke( new EventHandler( InvalidDataPaths ) );
                    runningUpdates = false;
                    return;
                }

                updateProgress = UpdateProgress.PathsChecked;
                this.BeginInvoke( new EventHandler( DoUpdateProgress ) );

                // A database the engine rejects is treated like one that needs no update:
                // connections are closed and the run ends with the no-update stage, not with a
                // failure.
                if ( !updateEngine.DatabaseValidForUpdate() ) {
                    UpdateEngine.Instance.LogMessage( "This database cannot be updated with this version of the DatabaseUpdater." );
                    updateEngine.CloseConnections();
                    this.BeginInvoke( new EventHandler( ResetCursor ) );
                    updateProgress = UpdateProgress.NoUpdateRequired;
                    this.BeginInvoke( new EventHandler( DoUpdateProgress ) );
                    runningUpdates = false;
                    this.BeginInvoke( new EventHandler( UpdateComplete ) );
                    return;
                }

                // -1 means there is nothing to apply. Any other value is the position in the
                // engine's update list where applying starts.
                int updatesIndex = updateEngine.LookForDatabaseUpdatesToApply();

                if ( updatesIndex == -1 ) {
                    UpdateEngine.Instance.LogMessage( "No action required. The database has not been backed-up or updated." );
                    updateEngine.CloseConnections();
                    this.BeginInvoke( new EventHandler( ResetCursor ) );
                    updateProgress = UpdateProgress.NoUpdateRequired;
                    this.BeginInvoke( new EventHandler( DoUpdateProgress ) );
                    runningUpdates = false;
                    this.BeginInvoke( new EventHandler( UpdateComplete ) );
                    return;
                }

                UpdateEngine.Instance.LogMessage( "Need to apply update number " + updatesIndex + " (updates[] index)" );

                // For indexes up to 17 the verify procedure is altered before the backup, because
                // BackupDatabase verifies through tools_verify_backup and must call the altered
                // body.
                if (updatesIndex <= 17) {
                    UpdateVerifyProcedure();
                }
                // No backup needed for a new database
                if ( updatesIndex > 0 ) {
                    bool backupResult = BackupDatabase();

                    if ( !backupResult ) {
                        updateEngine.CloseConnections();
                        this.BeginInvoke( new EventHandler( ResetCursor ) );
                        this.BeginInvoke( new EventHandler( DoUpdateFailure ) );
                        UpdateEngine.Instance.LogMessage( "Database backup has failed." );
                        runningUpdates = false;
                        return;
                    }
                }

                // Also reached for a new database (index 0), where no backup was made, so the
                // backup stage icon is still drawn.
                updateProgress = UpdateProgress.DatabaseBackupComplete;
                this.BeginInvoke( new EventHandler( DoUpdateProgress ) );

                // On failure the title shows the error, but ResetCursor and UpdateComplete still
                // follow, so the error text becomes the closing message.
                bool success = updateEngine.StartUpdate();
                if ( !success ) {
                    this.BeginInvoke( new EventHandler( DoUpdateFailure ) );
                    UpdateEngine.Instance.LogMessage( "The database has not been updated." );
                } else {
                    updateProgress = UpdateProgress.SuccessfulCompletion;
                    this.BeginInvoke( new EventHandler( DoUpdateProgress ) );
                    UpdateEngine.Instance.LogMessage( "The database has been successfully updated." );
                }

                updateEngine.CloseConnections();
                this.BeginInvoke( new EventHandler( ResetCursor ) );
                runningUpdates = false;
            }
            
            // Reached both after a run and when a run was already active, so the form shows its
            // title and closes in either case.
            this.BeginInvoke( new EventHandler( UpdateComplete ) );
        }
        #endregion

        #region Action images

        private void CloseApp(object sender, EventArgs e ) {
            Close();
        }

        private void AddBackup() {
            AddImage( "arrow_right_green" );
            AddImage("data_copy");
        }

        private void AddError() {
            AddImage( "arrow_right_green" );
            AddImage( "data_error" );
        }

        private void AddImage(string imageName) {
            // Looks up the named image in the UpdaterImages resources of this assembly. A missing
            // name gives null, so no icon is added and the position does not advance.
            ResourceManager resources = new ResourceManager("DatabaseUpdater.Resources.UpdaterImages",Assembly.GetAssembly(typeof(MainForm)));

            
            Image retObject = (Image)resources.GetObject(imageName);

            if (retObject != null) {
                AddProgressImage( retObject);
            }
        }

        private void AddNoUpdateRequired() {
            // With any command-line argument present the form closes at this stage instead of
            // drawing the icon, which is how unattended runs end.
            string[] args = Environment.GetCommandLineArgs();
            if ( args.Length > 1 ) {
                Close();
            } else {
                ResetProgress();
                AddImage( "data_ok" );
            }
        }

        private void AddProcessingRequest() {
            AddImage( "arrow_right_green" );
            AddImage( "data_gear" );
        }

        /// <summary>
        /// Each icon is a 40-pixel-wide PictureBox added to panelMain 50 pixels right of the
        /// previous one, which leaves a 10-pixel gap.
        /// </summary>
        private void AddProgressImage( Image image ) {
            posX += 50;
            PictureBox pb = new PictureBox();
            pb.Width = 40;
            pb.Image = image;
            pb.Location = new Point( posX, posY );
            this.panelMain.Controls.Add( pb );
        }

        private void AddStart() {
            AddImage( "data" );
        }

        private void AddSuccess() {
            string[] args = Environment.GetCommandLineArgs();
            if ( args.Length > 1 ) {
                Close();
            } else {
                AddImage( "arrow_right_green" );
                AddImage( "data_ok" );
            }
        }
        #endregion

        #region Private Members
        /// <summary>
        /// Backs up the database named in settings or the dialog and then verifies the backup. It
        /// returns false when opening the connection, the backup or the verification throws, or when
        /// the verification reports a failure.
        /// </summary>
        private bool BackupDatabase() {
            SqlConnection conn = new SqlConnection( ConnectionString );
            try {
                conn.Open();

                // The file name is the backup folder, the engine's date prefix, an underscore, the
                // database name and ".bak". For example, folder C:\Backups, prefix P and database
                // Shop give C:\Backups\P_Shop.bak.
                string backupName = Path.Combine(labelBackupPath.Text, UpdateEngine.Instance.DatePrefix + "_$dbName.bak");

                if ( !Directory.Exists( labelBackupPath.Text ) ) {
                    Directory.CreateDirectory(labelBackupPath.Text);
                }

                backupName = backupName.Replace( "$dbName", databaseName );
                UpdateEngine.Instance.LogMessage( "Backup filename is " + backupName );
                // The database name, file and backup set name go in as parameters, not as spliced
                // text. NOINIT appends to a file that already exists instead of overwriting it.
                string backupCommand = "BACKUP DATABASE @dbName TO DISK = @backupName WITH NOFORMAT, NOINIT,  NAME = @backupSetName";
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = backupCommand;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue( "@dbName", databaseName );
                cmd.Parameters.AddWithValue( "@backupName", backupName );
                cmd.Parameters.AddWithValue( "@backupSetName", databaseName + "-Full Database Backup" );
                // Ten minutes for the backup statement, compared with the 5-second connect timeout
                // in ConnectionString.
                cmd.CommandTimeout = 10*60; //60 seconds * 10
                
                updateEngine_UpdateStatusEvent( this, new UpdateProgressEventArgs( 0, "Backing up current Database" ) );
                cmd.ExecuteNonQuery();
                updateEngine_UpdateStatusEvent( this, new UpdateProgressEventArgs( 0, "Verifying backup of current Database" ) );
                
                // The server writes the file, but this existence check runs on this machine.
                // Verification happens only when the file can be seen from here.
                if ( File.Exists( backupName ) ) {
                    conn.Close();
                    return VerifyBackup( backupName );
                }
                } catch ( Exception e ) {
                    UpdateEngine.Instance.LogMessage( "Could not backup database [" + labelDatabase.Text + "] \n" + e );
                    conn.Close();
                    return false;
                }
            conn.Close();
            return true;
        }

        /// <summary>
        /// Runs on the UI thread after a failed connection test. On OK it applies the new paths and
        /// queues the same kind of run again, using backupOnly. On cancel it only logs.
        /// </summary>
        private void InvalidDataPaths( object sender, EventArgs e ) {
            PathsDialog dlg = new PathsDialog();
            dlg.StartPosition = FormStartPosition.CenterParent;
            if ( dlg.ShowDialog( backupPath, databaseName, serverName ) == DialogResult.OK ) {
                backupPath = dlg.BackupPath;
                databaseName = dlg.Database;
                serverName = dlg.Server;
                this.labelBackupPath.Text = backupPath;
                toolTip1.SetToolTip( this.labelBackupPath, this.backupPath );
                this.labelDatabase.Text = databaseName;
                this.labelServer.Text = serverName;
                ResetProgress();
                AddStart();
                if ( backupOnly ) {
                    ThreadPool.QueueUserWorkItem( StartBackupProcess );
                } else {
                    ThreadPool.QueueUserWorkItem( StartUpdateProcess );
                }
            } else {
                UpdateEngine.Instance.LogMessage( "User cancelled without valid data paths being entered" );
            }
        }

        /// <summary>
        /// Walks the control tree depth first with an explicit stack and collects controls whose
        /// exact type matches; subclasses do not match. It descends only into non-matching controls
        /// that have children.
        /// </summary>
        private void RemoveProgressImages( Control control, string excludeName, System.Type type ) {
            List<Control> listForDelete = new List<Control>();
            Stack<Control> stack = new Stack<Control>();
            stack.Push( this );
            while ( stack.Count > 0 ) {
                Control current = stack.Pop();
                foreach ( Control child in current.Controls ) {
                    if ( child.GetType() == type ) {
                        if ( child.Name != excludeName ) {
                            listForDelete.Add( child );
                        }
                    }
                    else if ( child.HasChildren ) {
                        stack.Push( child );
                    }
                }
            }

            // Removal happens after the walk because changing a Controls collection while
            // enumerating it throws. Each removed control is disposed to release its window
            // handle.
            foreach ( Control itemToRemove in listForDelete ) {
                control.Controls.Remove( itemToRemove );
                itemToRemove.Dispose();
            }
        }

        /// <summary>
        /// Clears the stage, moves the icon position back to just before the first slot and removes
        /// the drawn icons. AddProgressImage sets no name, so every icon it added is removed.
        /// </summary>
        private void ResetProgress() {
            updateProgress = UpdateProgress.Inactive;
            posX = -42;
            posY = 215;

            RemoveProgressImages( panelMain, "notSet", typeof( PictureBox ) );
        }

        private void UpdateVerifyProcedure()
        {
            SqlConnection conn = new SqlConnection( ConnectionString );
            try {
                // ALTER only succeeds if the procedure already exists. It makes the procedure run
                // RESTORE VERIFYONLY on the file and return @@Error, which is 0 when verification
                // succeeded.
                string updateSp =
                    @"ALTER PROCEDURE [dbo].[tools_verify_backup]
                    @Filename varchar (500)
                    AS
                    declare @Result int
                    begin
                    restore verifyonly from disk = @Filename
                    Return @@Error
                    end";

                conn.Open();
                SqlCommand cmd = new SqlCommand( updateSp, conn );
                cmd.ExecuteNonQuery();

            } catch ( Exception e ) {
                // A failure here is logged and not passed on, so the update run goes on to the
                // backup with whatever procedure the database already has.
                log.Error( "Error updating Verify procedure " + e.Message );
                }
            finally {
                conn.Close();
            }
        }

        private bool VerifyBackup( string filename ) {
            SqlConnection conn = new SqlConnection( ConnectionString );
            try {
                updateEngine_UpdateStatusEvent(this,new UpdateProgressEventArgs(0, "Verifying backup of current Database" ));
                SqlCommand cmd = new SqlCommand( "tools_verify_backup", conn );
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue( "@Filename", filename );

                // The return value of the procedure is read through a ReturnValue-direction
                // parameter. Its name is only a label and is not sent to the procedure.
                SqlParameter outputParameter = cmd.CreateParameter();
                outputParameter.ParameterName = "@Success";
                outputParameter.DbType = System.Data.DbType.Int32;
                outputParameter.Direction = System.Data.ParameterDirection.ReturnValue;
                cmd.Parameters.Add( outputParameter );
                cmd.CommandTimeout = 10 * 60; //60 seconds * 10

                conn.Open();
                cmd.ExecuteNonQuery();
                // A value of 0 from the procedure means RESTORE VERIFYONLY raised no error; only
                // then is the success message logged and the backup taken as good.
                int success = Convert.ToInt32( outputParameter.Value );
                if ( success == 0 ) {
                    UpdateEngine.Instance.LogMessage( "A full backup copy of database [" +
                        labelDatabase.Text + "] has been successfully created and verified." );
                } else {
                    return false;
                }

                
            } catch(Exception e) {
                UpdateEngine.Instance.LogMessage("Could not verify backup of database [" + labelDatabase.Text + "] \n" + e );
                return false;
            } finally {
                conn.Close();
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Opens the restore dialog with the current folder, database and server. Its result is not
        /// read, and no state on this form changes.
        /// </summary>
        private void buttonRestore_Click( object sender, EventArgs e ) {
            RestoreDialog dlg = new RestoreDialog();
            dlg.ShowDialog( backupPath, databaseName, serverName );

        }


    }
}
