namespace DatabaseUpdater {
    partial class MainForm {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose( bool disposing ) {
            if ( disposing && ( components != null ) ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( MainForm ) );
            this.panelMain = new DevComponents.DotNetBar.PanelEx();
            this.progress = new DevComponents.DotNetBar.Controls.ProgressBarX();
            this.groupPanel1 = new DevComponents.DotNetBar.Controls.GroupPanel();
            this.buttonOpenDialog = new DevComponents.DotNetBar.ButtonX();
            this.labelBackupPath = new DevComponents.DotNetBar.LabelX();
            this.labelX4 = new DevComponents.DotNetBar.LabelX();
            this.labelServer = new DevComponents.DotNetBar.LabelX();
            this.labelDatabase = new DevComponents.DotNetBar.LabelX();
            this.labelX2 = new DevComponents.DotNetBar.LabelX();
            this.labelX1 = new DevComponents.DotNetBar.LabelX();
            this.panelStatus = new DevComponents.DotNetBar.PanelEx();
            this.buttonUpdate = new DevComponents.DotNetBar.ButtonX();
            this.buttonRestore = new DevComponents.DotNetBar.ButtonX();
            this.buttonBackup = new DevComponents.DotNetBar.ButtonX();
            this.toolTip1 = new System.Windows.Forms.ToolTip( this.components );
            this.panelMain.SuspendLayout();
            this.groupPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelMain
            // 
            this.panelMain.CanvasColor = System.Drawing.SystemColors.Control;
            this.panelMain.Controls.Add( this.buttonRestore );
            this.panelMain.Controls.Add( this.buttonUpdate );
            this.panelMain.Controls.Add( this.progress );
            this.panelMain.Controls.Add( this.groupPanel1 );
            this.panelMain.Controls.Add( this.buttonBackup );
            this.panelMain.Controls.Add( this.panelStatus );
            this.panelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelMain.Location = new System.Drawing.Point( 0, 0 );
            this.panelMain.Name = "panelMain";
            this.panelMain.Size = new System.Drawing.Size( 402, 252 );
            this.panelMain.Style.Alignment = System.Drawing.StringAlignment.Center;
            this.panelMain.Style.BackColor1.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground;
            this.panelMain.Style.BackColor2.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground2;
            this.panelMain.Style.Border = DevComponents.DotNetBar.eBorderType.SingleLine;
            this.panelMain.Style.BorderColor.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBorder;
            this.panelMain.Style.ForeColor.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelText;
            this.panelMain.Style.GradientAngle = 90;
            this.panelMain.TabIndex = 1;
            // 
            // progress
            // 
            this.progress.BackgroundStyle.Class = "";
            this.progress.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
            this.progress.Location = new System.Drawing.Point( 289, 220 );
            this.progress.Name = "progress";
            this.progress.Size = new System.Drawing.Size( 101, 20 );
            this.progress.TabIndex = 4;
            this.progress.Text = "progress";
            // 
            // groupPanel1
            // 
            this.groupPanel1.CanvasColor = System.Drawing.SystemColors.Control;
            this.groupPanel1.ColorSchemeStyle = DevComponents.DotNetBar.eDotNetBarStyle.Office2007;
            this.groupPanel1.Controls.Add( this.buttonOpenDialog );
            this.groupPanel1.Controls.Add( this.labelBackupPath );
            this.groupPanel1.Controls.Add( this.labelX4 );
            this.groupPanel1.Controls.Add( this.labelServer );
            this.groupPanel1.Controls.Add( this.labelDatabase );
            this.groupPanel1.Controls.Add( this.labelX2 );
            this.groupPanel1.Controls.Add( this.labelX1 );
            this.groupPanel1.Location = new System.Drawing.Point( 12, 12 );
            this.groupPanel1.Name = "groupPanel1";
            this.groupPanel1.Size = new System.Drawing.Size( 378, 136 );
            this.groupPanel1.Style.BackColor2SchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground2;
            this.groupPanel1.Style.BackColorGradientAngle = 90;
            this.groupPanel1.Style.BackColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground;
            this.groupPanel1.Style.BorderBottom = DevComponents.DotNetBar.eStyleBorderType.Solid;
            this.groupPanel1.Style.BorderBottomWidth = 1;
            this.groupPanel1.Style.BorderColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBorder;
            this.groupPanel1.Style.BorderLeft = DevComponents.DotNetBar.eStyleBorderType.Solid;
            this.groupPanel1.Style.BorderLeftWidth = 1;
            this.groupPanel1.Style.BorderRight = DevComponents.DotNetBar.eStyleBorderType.Solid;
            this.groupPanel1.Style.BorderRightWidth = 1;
            this.groupPanel1.Style.BorderTop = DevComponents.DotNetBar.eStyleBorderType.Solid;
            this.groupPanel1.Style.BorderTopWidth = 1;
            this.groupPanel1.Style.Class = "";
            this.groupPanel1.Style.CornerDiameter = 4;
            this.groupPanel1.Style.CornerType = DevComponents.DotNetBar.eCornerType.Rounded;
            this.groupPanel1.Style.TextAlignment = DevComponents.DotNetBar.eStyleTextAlignment.Center;
            this.groupPanel1.Style.TextColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelText;
            this.groupPanel1.Style.TextLineAlignment = DevComponents.DotNetBar.eStyleTextAlignment.Near;
            this.groupPanel1.StyleMouseDown.Class = "";
            this.groupPanel1.StyleMouseDown.CornerType = DevComponents.DotNetBar.eCornerType.Square;
            this.groupPanel1.StyleMouseOver.Class = "";
            this.groupPanel1.StyleMouseOver.CornerType = DevComponents.DotNetBar.eCornerType.Square;
            this.groupPanel1.TabIndex = 3;
            this.groupPanel1.Text = "Data Paths";
            // 
            // buttonOpenDialog
            // 
            this.buttonOpenDialog.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.buttonOpenDialog.ColorTable = DevComponents.DotNetBar.eButtonColor.OrangeWithBackground;
            this.buttonOpenDialog.Location = new System.Drawing.Point( 347, 79 );
            this.buttonOpenDialog.Name = "buttonOpenDialog";
            this.buttonOpenDialog.Size = new System.Drawing.Size( 22, 23 );
            this.buttonOpenDialog.TabIndex = 3;
            this.buttonOpenDialog.Text = "...";
            this.buttonOpenDialog.Click += new System.EventHandler( this.buttonOpenDialog_Click );
            // 
            // labelBackupPath
            // 
            this.labelBackupPath.BackgroundStyle.Class = "";
            this.labelBackupPath.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
            this.labelBackupPath.Location = new System.Drawing.Point( 112, 79 );
            this.labelBackupPath.Name = "labelBackupPath";
            this.labelBackupPath.Size = new System.Drawing.Size( 229, 23 );
            this.labelBackupPath.TabIndex = 7;
            this.labelBackupPath.Text = "?";
            // 
            // labelX4
            // 
            this.labelX4.BackgroundStyle.Class = "";
            this.labelX4.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
            this.labelX4.Location = new System.Drawing.Point( 3, 79 );
            this.labelX4.Name = "labelX4";
            this.labelX4.Size = new System.Drawing.Size( 75, 23 );
            this.labelX4.TabIndex = 6;
            this.labelX4.Text = "Backup Path:";
            // 
            // labelServer
            // 
            this.labelServer.BackColor = System.Drawing.Color.Transparent;
            this.labelServer.BackgroundStyle.Class = "";
            this.labelServer.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
            this.labelServer.Location = new System.Drawing.Point( 112, 50 );
            this.labelServer.Name = "labelServer";
            this.labelServer.Size = new System.Drawing.Size( 229, 23 );
            this.labelServer.TabIndex = 4;
            this.labelServer.Text = "?";
            // 
            // labelDatabase
            // 
            this.labelDatabase.BackColor = System.Drawing.Color.Transparent;
            this.labelDatabase.BackgroundStyle.Class = "";
            this.labelDatabase.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
            this.labelDatabase.Location = new System.Drawing.Point( 112, 21 );
            this.labelDatabase.Name = "labelDatabase";
            this.labelDatabase.Size = new System.Drawing.Size( 229, 23 );
            this.labelDatabase.TabIndex = 3;
            this.labelDatabase.Text = "?";
            // 
            // labelX2
            // 
            this.labelX2.BackColor = System.Drawing.Color.Transparent;
            this.labelX2.BackgroundStyle.Class = "";
            this.labelX2.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
            this.labelX2.Location = new System.Drawing.Point( 3, 50 );
            this.labelX2.Name = "labelX2";
            this.labelX2.Size = new System.Drawing.Size( 75, 23 );
            this.labelX2.TabIndex = 1;
            this.labelX2.Text = "Server Name:";
            // 
            // labelX1
            // 
            this.labelX1.BackColor = System.Drawing.Color.Transparent;
            this.labelX1.BackgroundStyle.Class = "";
            this.labelX1.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
            this.labelX1.Location = new System.Drawing.Point( 3, 21 );
            this.labelX1.Name = "labelX1";
            this.labelX1.Size = new System.Drawing.Size( 132, 23 );
            this.labelX1.TabIndex = 0;
            this.labelX1.Text = "Database Name:";
            // 
            // panelStatus
            // 
            this.panelStatus.CanvasColor = System.Drawing.SystemColors.Control;
            this.panelStatus.ColorSchemeStyle = DevComponents.DotNetBar.eDotNetBarStyle.Office2007;
            this.panelStatus.Location = new System.Drawing.Point( 12, 163 );
            this.panelStatus.Name = "panelStatus";
            this.panelStatus.Size = new System.Drawing.Size( 378, 40 );
            this.panelStatus.Style.Alignment = System.Drawing.StringAlignment.Center;
            this.panelStatus.Style.BackColor1.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground;
            this.panelStatus.Style.BackColor2.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBackground2;
            this.panelStatus.Style.Border = DevComponents.DotNetBar.eBorderType.SingleLine;
            this.panelStatus.Style.BorderColor.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelBorder;
            this.panelStatus.Style.ForeColor.ColorSchemePart = DevComponents.DotNetBar.eColorSchemePart.PanelText;
            this.panelStatus.Style.GradientAngle = 90;
            this.panelStatus.TabIndex = 5;
            this.panelStatus.Visible = false;
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.buttonUpdate.ColorTable = DevComponents.DotNetBar.eButtonColor.OrangeWithBackground;
            this.buttonUpdate.Image = global::DatabaseUpdater.Properties.Resources.data_into;
            this.buttonUpdate.Location = new System.Drawing.Point( 289, 163 );
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size( 101, 40 );
            this.buttonUpdate.TabIndex = 1;
            this.buttonUpdate.Text = "Update";
            this.buttonUpdate.Click += new System.EventHandler( this.buttonUpdate_Click );
            // 
            // buttonRestore
            // 
            this.buttonRestore.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.buttonRestore.ColorTable = DevComponents.DotNetBar.eButtonColor.OrangeWithBackground;
            this.buttonRestore.Image = global::DatabaseUpdater.Properties.Resources.data_copy1;
            this.buttonRestore.Location = new System.Drawing.Point( 119, 163 );
            this.buttonRestore.Name = "buttonRestore";
            this.buttonRestore.Size = new System.Drawing.Size( 101, 40 );
            this.buttonRestore.TabIndex = 2;
            this.buttonRestore.Text = "Restore";
            this.buttonRestore.Click += new System.EventHandler( this.buttonRestore_Click );
            // 
            // buttonBackup
            // 
            this.buttonBackup.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.buttonBackup.ColorTable = DevComponents.DotNetBar.eButtonColor.OrangeWithBackground;
            this.buttonBackup.Image = global::DatabaseUpdater.Properties.Resources.data_copy1;
            this.buttonBackup.Location = new System.Drawing.Point( 12, 163 );
            this.buttonBackup.Name = "buttonBackup";
            this.buttonBackup.Size = new System.Drawing.Size( 101, 40 );
            this.buttonBackup.TabIndex = 2;
            this.buttonBackup.Text = "Backup";
            this.buttonBackup.Click += new System.EventHandler( this.buttonBackup_Click );
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 402, 252 );
            this.Controls.Add( this.panelMain );
            this.Icon = ( (System.Drawing.Icon)( resources.GetObject( "$this.Icon" ) ) );
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Database Updater";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler( this.MainForm_FormClosing );
            this.panelMain.ResumeLayout( false );
            this.groupPanel1.ResumeLayout( false );
            this.ResumeLayout( false );

        }

        #endregion

        private DevComponents.DotNetBar.PanelEx panelMain;
        private DevComponents.DotNetBar.Controls.GroupPanel groupPanel1;
        private DevComponents.DotNetBar.LabelX labelServer;
        private DevComponents.DotNetBar.LabelX labelDatabase;
        private DevComponents.DotNetBar.LabelX labelX2;
        private DevComponents.DotNetBar.LabelX labelX1;
        private DevComponents.DotNetBar.ButtonX buttonUpdate;
        private DevComponents.DotNetBar.ButtonX buttonBackup;
        private DevComponents.DotNetBar.LabelX labelX4;
        private DevComponents.DotNetBar.LabelX labelBackupPath;
        private DevComponents.DotNetBar.ButtonX buttonOpenDialog;
        private DevComponents.DotNetBar.Controls.ProgressBarX progress;
        private DevComponents.DotNetBar.PanelEx panelStatus;
        private DevComponents.DotNetBar.ButtonX buttonRestore;
        private System.Windows.Forms.ToolTip toolTip1;
    }
}
