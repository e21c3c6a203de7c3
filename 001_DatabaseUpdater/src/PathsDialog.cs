/*
 * Modal dialog that collects a database name, server name and backup path. The caller passes the
 * current values to a ShowDialog overload, which fills the text boxes. Afterwards the caller reads
 * them back through the read-only properties, which return the live text. The create button calls
 * UpdateEngine.CreateDatabase with the typed server and database and reports the result without
 * closing the dialog.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.IO;
using System.Reflection;
using System.Data.SqlClient;

using log4net;
using DevComponents.DotNetBar.Controls;

namespace DatabaseUpdater
{
	public class PathsDialog : System.Windows.Forms.Form
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private DevComponents.DotNetBar.PanelEx panelEx1;
		private DevComponents.DotNetBar.Controls.TextBoxX textBoxBackup;
		private DevComponents.DotNetBar.Controls.TextBoxX textBoxServer;
		private DevComponents.DotNetBar.Controls.TextBoxX textBoxDatabase;
		private DevComponents.DotNetBar.LabelX labelX4;
		private DevComponents.DotNetBar.LabelX labelX2;
		private DevComponents.DotNetBar.LabelX labelX1;
		private DevComponents.DotNetBar.ButtonX buttonOK;
		private DevComponents.DotNetBar.ButtonX buttonCancel;
		private DevComponents.DotNetBar.ButtonX buttonCreateDatabase;
		private System.ComponentModel.IContainer components = null;

		public string BackupPath
		{
			get { return textBoxBackup.Text; }
		}

		public string Database
		{
			get { return textBoxDatabase.Text; }
		}

		public string Server
		{
			get { return textBoxServer.Text; }
		}

		public PathsDialog()
		{
            InitializeComponent();
		}

		/// <summary>
		/// Database creation is allowed by default.
		/// </summary>
		public DialogResult ShowDialog(string backupPath, string database, string server)
		{
			return ShowDialog(backupPath, database, server, true);
		}

        public DialogResult ShowDialog(string backupPath, string database, string server, bool allowCreate)
        {
            textBoxBackup.Text = backupPath;

            // Hiding the create button frees its space, so the database box is widened to match
            // the server box, from 191 to 226 pixels.
            if (allowCreate == false)
			{
				buttonCreateDatabase.Enabled = false;
				buttonCreateDatabase.Visible = false;
				textBoxDatabase.Width = textBoxServer.Width;
			}

            textBoxDatabase.Text = database;
            textBoxServer.Text = server;
            return base.ShowDialog();
        }

		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			// Setting DialogResult on a modal form closes it and makes ShowDialog return this
			// value.
			DialogResult = DialogResult.OK;
		}

		private void buttonCancel_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
		}

		private void buttonCreateDatabase_Click(object sender, System.EventArgs e)
		{
			if (UpdateEngine.CreateDatabase(textBoxServer.Text, textBoxDatabase.Text))
				MessageBox.Show("Database created sucessfully");
			else
				MessageBox.Show("There has been a problem creating the database");
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only the designer's component container is disposed here.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Lays out the panel and its controls. The create button sits just to the right of the
		/// 191-pixel database box.
		/// </summary>
		private void InitializeComponent()
		{
			this.panelEx1 = new DevComponents.DotNetBar.PanelEx();
			this.buttonCreateDatabase = new DevComponents.DotNetBar.ButtonX();
			this.buttonOK = new DevComponents.DotNetBar.ButtonX();
			this.buttonCancel = new DevComponents.DotNetBar.ButtonX();
			this.textBoxBackup = new DevComponents.DotNetBar.Controls.TextBoxX();
			this.textBoxServer = new DevComponents.DotNetBar.Controls.TextBoxX();
			this.textBoxDatabase = new DevComponents.DotNetBar.Controls.TextBoxX();
			this.labelX4 = new DevComponents.DotNetBar.LabelX();
			this.labelX2 = new DevComponents.DotNetBar.LabelX();
			this.labelX1 = new DevComponents.DotNetBar.LabelX();
			this.panelEx1.SuspendLayout();
			this.SuspendLayout();
			// panelEx1
			this.panelEx1.CanvasColor = System.Drawing.SystemColors.Control;
			this.panelEx1.ColorSchemeStyle = DevComponents.DotNetBar.eDotNetBarStyle.Office2003;
			this.panelEx1.Controls.Add(this.buttonCreateDatabase);
			this.panelEx1.Controls.Add(this.buttonOK);
			this.panelEx1.Controls.Add(this.buttonCancel);
			this.panelEx1.Controls.Add(this.textBoxBackup);
			this.panelEx1.Controls.Add(this.textBoxServer);
			this.panelEx1.Controls.Add(this.textBoxDatabase);
			this.panelEx1.Controls.Add(this.labelX4);
			this.panelEx1.Controls.Add(this.labelX2);
			this.panelEx1.Controls.Add(this.labelX1);
			this.panelEx1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelEx1.Location = new System.Drawing.Point(0, 0);
			this.panelEx1.Name = "panelEx1";
			this.panelEx1.Size = new System.Drawing.Size(345, 179);
			this.panelEx1.Style.Alignment = System.Drawing.StringAlignment.Center;
			this.panelEx1.Style.BackColor1.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground;
			this.panelEx1.Style.BackColor2.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground2;
			this.panelEx1.Style.Border = DevComponents.DotNetBar.eBorderType.SingleLine;
			this.panelEx1.Style.BorderColor.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBorder;
			this.panelEx1.Style.ForeColor.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelText;
			this.panelEx1.Style.GradientAngle = 90;
			this.panelEx1.TabIndex = 0;
			// buttonCreateDatabase
			this.buttonCreateDatabase.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
			this.buttonCreateDatabase.ColorTable = DevComponents.DotNetBar.eButtonColor.OrangeWithBackground;
			this.buttonCreateDatabase.Image = global::DatabaseUpdater.Properties.Resources.data_new;
			this.buttonCreateDatabase.Location = new System.Drawing.Point(305, 23);
			this.buttonCreateDatabase.Name = "buttonCreateDatabase";
			this.buttonCreateDatabase.Size = new System.Drawing.Size(28, 28);
			this.buttonCreateDatabase.TabIndex = 7;
			this.buttonCreateDatabase.Tooltip = "Create new database";
			this.buttonCreateDatabase.Click += new System.EventHandler(this.buttonCreateDatabase_Click);
			// buttonOK
			this.buttonOK.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
			this.buttonOK.ColorTable = DevComponents.DotNetBar.eButtonColor.OrangeWithBackground;
			this.buttonOK.Location = new System.Drawing.Point(168, 134);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(75, 33);
			this.buttonOK.TabIndex = 6;
			this.buttonOK.Text = "&OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// buttonCancel
			this.buttonCancel.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
			this.buttonCancel.ColorTable = DevComponents.DotNetBar.eButtonColor.OrangeWithBackground;
			this.buttonCancel.Location = new System.Drawing.Point(258, 134);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 33);
			this.buttonCancel.TabIndex = 5;
			this.buttonCancel.Text = "&Cancel";
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// textBoxBackup
			this.textBoxBackup.Border.Class = "TextBoxBorder";
			this.textBoxBackup.Border.CornerType = DevComponents.DotNetBar.eCornerType.Square;
			this.textBoxBackup.Location = new System.Drawing.Point(108, 97);
			this.textBoxBackup.Name = "textBoxBackup";
			this.textBoxBackup.Size = new System.Drawing.Size(226, 20);
			this.textBoxBackup.TabIndex = 4;
			// textBoxServer
			this.textBoxServer.Border.Class = "TextBoxBorder";
			this.textBoxServer.Border.CornerType = DevComponents.DotNetBar.eCornerType.Square;
			this.textBoxServer.Location = new System.Drawing.Point(108, 62);
			this.textBoxServer.Name = "textBoxServer";
			this.textBoxServer.Size = new System.Drawing.Size(226, 20);
			this.textBoxServer.TabIndex = 2;
			// textBoxDatabase
			this.textBoxDatabase.Border.Class = "TextBoxBorder";
			this.textBoxDatabase.Border.CornerType = DevComponents.DotNetBar.eCornerType.Square;
			this.textBoxDatabase.Location = new System.Drawing.Point(108, 26);
			this.textBoxDatabase.Name = "textBoxDatabase";
			this.textBoxDatabase.Size = new System.Drawing.Size(191, 20);
			this.textBoxDatabase.TabIndex = 1;
			// labelX4
			this.labelX4.BackgroundStyle.Class = "";
			this.labelX4.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
			this.labelX4.Location = new System.Drawing.Point(12, 94);
			this.labelX4.Name = "labelX4";
			this.labelX4.Size = new System.Drawing.Size(75, 23);
			this.labelX4.TabIndex = 3;
			this.labelX4.Text = "Backup Path:";
			// labelX2
			this.labelX2.BackgroundStyle.Class = "";
			this.labelX2.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
			this.labelX2.Location = new System.Drawing.Point(12, 59);
			this.labelX2.Name = "labelX2";
			this.labelX2.Size = new System.Drawing.Size(75, 23);
			this.labelX2.TabIndex = 1;
			this.labelX2.Text = "Server Name:";
			// labelX1
			this.labelX1.BackgroundStyle.Class = "";
			this.labelX1.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
			this.labelX1.Location = new System.Drawing.Point(12, 23);
			this.labelX1.Name = "labelX1";
			this.labelX1.Size = new System.Drawing.Size(90, 23);
			this.labelX1.TabIndex = 0;
			this.labelX1.Text = "Database Name:";
			// PathsDialog
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(345, 179);
			this.Controls.Add(this.panelEx1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PathsDialog";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Data Paths";
			this.panelEx1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
	}
}
