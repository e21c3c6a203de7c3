/*
 * Modal dialog that restores a database from one of its backups. The caller passes the backup
 * folder, database and server to ShowDialog, which lists the backups of that database found in
 * the folder (the <prefix>_<database>.bak files that MainForm.BackupDatabase writes), newest
 * first. The restore button restores the chosen backup over that database on that server,
 * connecting to master the way UpdateEngine.CreateDatabase does, and reports the result.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using log4net;

namespace DatabaseUpdater
{
	public class RestoreDialog : System.Windows.Forms.Form
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private DevComponents.DotNetBar.PanelEx panelEx1;
		private DevComponents.DotNetBar.LabelX labelX1;
		private System.Windows.Forms.ListBox listBackups;
		private DevComponents.DotNetBar.ButtonX buttonRestore;
		private DevComponents.DotNetBar.ButtonX buttonCancel;
		/// <summary>
		/// Full paths in the same order as the items of listBackups, so the list's selected index
		/// is also an index into this array; empty until ShowDialog finds the folder.
		/// </summary>
		private string[] backupFiles = new string[0];
		private string database = string.Empty;
		private string server = string.Empty;

		public RestoreDialog()
		{
			InitializeComponent();
		}

		public DialogResult ShowDialog(string backupPath, string database, string server)
		{
			this.database = database;
			this.server = server;
			labelX1.Text = "Backups of " + database + ":";
			if (Directory.Exists(backupPath))
			{
				// Windows wildcards let a pattern ending in .bak also match a longer extension
				// such as .bak1, so the EndsWith check keeps only names that really end in
				// _<database>.bak; the newest last-write time comes first.
				backupFiles = Directory.GetFiles(backupPath, "*_" + database + ".bak")
					.Where(f => Path.GetFileName(f).EndsWith("_" + database + ".bak", StringComparison.OrdinalIgnoreCase))
					.OrderByDescending(f => File.GetLastWriteTime(f)).ToArray();
			}
			listBackups.Items.Clear();
			foreach (string file in backupFiles)
			{
				listBackups.Items.Add(Path.GetFileName(file) + "   (" + File.GetLastWriteTime(file).ToString("g") + ")");
			}
			// Preselecting the newest backup lets Restore be pressed at once; with no backups the
			// index stays -1 and the click handler asks for a choice.
			if (listBackups.Items.Count > 0)
				listBackups.SelectedIndex = 0;
			// Returns OK only after a successful restore; the Cancel button, or closing the
			// window, gives Cancel.
			return base.ShowDialog();
		}

		/// <summary>
		/// Restores the first backup set of the file over the database; false when the server
		/// refuses it, for example a damaged file, and the database is then left as it was.
		/// </summary>
		public static bool RestoreDatabase(string server, string database, string fileName)
		{
			// Pooled connections to the database would keep it in use during the restore.
			SqlConnection.ClearAllPools();
			SqlConnection connection = new SqlConnection();
			// Connects to master with Windows authentication, because a restore cannot replace the
			// database that the connection itself is using; the 5-second timeout makes an
			// unreachable server fail quickly.
			connection.ConnectionString = string.Format("Persist Security Info=False;Integrated Security=True;database=master;server={0};Connect Timeout=5", server);
			try
			{
				connection.Open();
				SqlCommand cmd = connection.CreateCommand();
				cmd.CommandText = "RESTORE DATABASE @dbName FROM DISK = @fileName WITH REPLACE";
				cmd.CommandType = CommandType.Text;
				// Ten minutes, since restoring a large backup can run far past the 30-second
				// default.
				cmd.CommandTimeout = 10 * 60;
				cmd.Parameters.AddWithValue("@dbName", database);
				cmd.Parameters.AddWithValue("@fileName", fileName);
				cmd.ExecuteNonQuery();
				UpdateEngine.Instance.LogMessage("Database [" + database + "] restored from " + fileName);
			}
			catch (SqlException ex)
			{
				// Only SqlException is turned into false; any other exception reaches the caller,
				// and the finally block closes the connection in both cases.
				log.Error(string.Format("Error restoring database [{0}] from {1}", database, fileName), ex);
				return false;
			}
			finally
			{
				connection.Close();
			}
			return true;
		}

		private void buttonRestore_Click(object sender, System.EventArgs e)
		{
			if (listBackups.SelectedIndex < 0)
			{
				MessageBox.Show("Please select a backup to restore");
				return;
			}
			if (RestoreDatabase(server, database, backupFiles[listBackups.SelectedIndex]))
			{
				MessageBox.Show("Database restored successfully");
				// Setting DialogResult closes the modal dialog; on failure the dialog stays open
				// so another backup can be tried.
				DialogResult = DialogResult.OK;
			}
			else
				MessageBox.Show("There has been a problem restoring the database");
		}

		private void buttonCancel_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
		}

		private void InitializeComponent()
		{
			this.panelEx1 = new DevComponents.DotNetBar.PanelEx();
			this.labelX1 = new DevComponents.DotNetBar.LabelX();
			this.listBackups = new System.Windows.Forms.ListBox();
			this.buttonRestore = new DevComponents.DotNetBar.ButtonX();
			this.buttonCancel = new DevComponents.DotNetBar.ButtonX();
			this.panelEx1.SuspendLayout();
			this.SuspendLayout();
			// panelEx1
			this.panelEx1.CanvasColor = System.Drawing.SystemColors.Control;
			this.panelEx1.ColorSchemeStyle = DevComponents.DotNetBar.eDotNetBarStyle.Office2003;
			this.panelEx1.Controls.Add(this.labelX1);
			this.panelEx1.Controls.Add(this.listBackups);
			this.panelEx1.Controls.Add(this.buttonRestore);
			this.panelEx1.Controls.Add(this.buttonCancel);
			this.panelEx1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelEx1.Location = new System.Drawing.Point(0, 0);
			this.panelEx1.Name = "panelEx1";
			this.panelEx1.Size = new System.Drawing.Size(345, 230);
			this.panelEx1.Style.Border = DevComponents.DotNetBar.eBorderType.SingleLine;
			this.panelEx1.TabIndex = 0;
			// labelX1
			this.labelX1.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
			this.labelX1.Location = new System.Drawing.Point(12, 12);
			this.labelX1.Name = "labelX1";
			this.labelX1.Size = new System.Drawing.Size(321, 23);
			this.labelX1.TabIndex = 0;
			// listBackups
			this.listBackups.Location = new System.Drawing.Point(12, 38);
			this.listBackups.Name = "listBackups";
			this.listBackups.Size = new System.Drawing.Size(321, 134);
			this.listBackups.TabIndex = 1;
			// buttonRestore
			this.buttonRestore.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
			this.buttonRestore.ColorTable = DevComponents.DotNetBar.eButtonColor.OrangeWithBackground;
			this.buttonRestore.Location = new System.Drawing.Point(168, 185);
			this.buttonRestore.Name = "buttonRestore";
			this.buttonRestore.Size = new System.Drawing.Size(75, 33);
			this.buttonRestore.TabIndex = 2;
			this.buttonRestore.Text = "&Restore";
			this.buttonRestore.Click += new System.EventHandler(this.buttonRestore_Click);
			// buttonCancel
			this.buttonCancel.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
			this.buttonCancel.ColorTable = DevComponents.DotNetBar.eButtonColor.OrangeWithBackground;
			this.buttonCancel.Location = new System.Drawing.Point(258, 185);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 33);
			this.buttonCancel.TabIndex = 3;
			this.buttonCancel.Text = "&Cancel";
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// RestoreDialog
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(345, 230);
			this.Controls.Add(this.panelEx1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "RestoreDialog";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Restore Database";
			this.panelEx1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
