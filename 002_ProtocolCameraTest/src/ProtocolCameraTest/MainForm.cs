/*
 * Connects to a camera through the ImageObjects display's grabber connection and reads frames into
 * one image buffer owned by that display. The connect handler closes any earlier input, asks the
 * library to configure a grabber, sizes the buffer from it and unlocks the controls, and every
 * later handler assumes that buffer exists. Live mode is a loop on the UI thread that reads until
 * the Live radio is cleared, pumping messages between frames so the other handlers still run. The
 * log text box is the shared record, and m_HoldLogText keeps the part of it that the live loop
 * must not overwrite.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace ProtocolCameraTest
{
    public class MainForm : System.Windows.Forms.Form
    {
        #region .NET Designer Members

        /// <summary>
        /// Snapshot of the log text, which the live loop rebuilds on every frame; anything appended
        /// while live must be copied back here, as the exposure handler does, or the next frame's
        /// rewrite drops it.
        /// </summary>
        private string                                m_HoldLogText;

        /// <summary>
        /// Holds the grabber connection, the image buffer that reads fill, the zoom state and the
        /// annotation overlay; almost every handler reaches the camera through it.
        /// </summary>
        private Synoptics.ImageObjects.Display        m_Display;
        private System.Windows.Forms.Button           m_ConnectGrabberButton;
        private System.Windows.Forms.TextBox          m_LogTextBox;
        private System.Windows.Forms.NumericUpDown    m_ExposureControl;
        private System.Windows.Forms.Label            m_ExposureLabel;
        private System.Windows.Forms.RadioButton      m_FreezeRadio;
        private System.Windows.Forms.RadioButton      m_LiveRadio;
        private System.Windows.Forms.Label            m_ZoomLabel;
        private System.Windows.Forms.TrackBar         m_ZoomControl;
        private System.Windows.Forms.Label            m_ZoomReadout;
        private System.Windows.Forms.CheckBox         m_TargetCheckbox;
        private System.Windows.Forms.Button           m_SaveImageButton;
        private System.Windows.Forms.Button           m_SaveLogButton;
        private System.Windows.Forms.SplitContainer   m_SplitContainer;

        #endregion
        #region Private Members

        /// <summary>
        /// Frames read in live mode; reset only on a new connection, so the count carries on across
        /// switches between Live and Frozen.
        /// </summary>
        private int  m_ReadCount = 0;

        private System.ComponentModel.IContainer m_Components = null;

        #endregion
        #region Constructors

        public MainForm()
        {
            this.InitializeComponent();

            // Starts with the display's Live property off, so frames arrive only through the
            // explicit Read calls in the handlers below.
            this.m_Display.Live = false;

            this.m_LogTextBox.AppendText( System.DateTime.Now.ToString() );
            // Starts the log with the calling assembly, its references and their references (depth
            // 2), so the log records which library files were loaded.
            this.m_LogTextBox.AppendText( "\r\n" + this.RecursiveAssemblyDetails( "",
                                                                                  System.Reflection.Assembly.GetCallingAssembly(),
                                                                                  2 ) );
        }

        /// <summary>
        /// Builds one line per assembly giving its name, location and file version, then recurses
        /// into each referenced assembly with sublevels reduced by one and "+\t" added to the
        /// indent. With sublevels 2 the output is three levels deep, and a reference shared by two
        /// parents is listed under each of them. A reference that fails to load adds a "**" line
        /// with the exception, and the loop goes on to the next one.
        /// </summary>
        private string RecursiveAssemblyDetails( string indent, System.Reflection.Assembly assembly, int sublevels )
        {
            string  description = indent + assembly.FullName + " in " + assembly.Location + " (v" + System.Diagnostics.FileVersionInfo.GetVersionInfo( assembly.Location ).FileVersion + ")";
            System.Reflection.AssemblyName[]  names = assembly.GetReferencedAssemblies();

            if ( sublevels > 0 && names.GetLength(0) > 0 )
            {
                foreach ( System.Reflection.AssemblyName name in names )
                {
                    try
                    {
                        description += "\r\n" + this.RecursiveAssemblyDetails( indent + "+\t",
                                                                              System.Reflection.Assembly.Load( name.FullName ),
                                                                              sublevels - 1 );
                    }
                    catch ( System.Exception x )
                    {
                        description += "\r\n" + indent + "**\tAssembly.Load " + name.FullName + " threw " + x.GetType().ToString() + "=" + x.Message;
                    }
                }
            }

            return description;
        }
        #endregion

        #region Message Handlers

        private void m_ConnectGrabberButton_Click( object sender, System.EventArgs e )
        {
            this.m_LogTextBox.AppendText( "\r\n\r\nNew grabber connection" );

            // Locks the mode, zoom, target and save controls before touching the connection, so
            // nothing reads or saves while the input is being replaced; they are unlocked only
            // after the new input opens.
            this.m_FreezeRadio.Enabled = false;
            // Checking Frozen clears Live, which ends a running live loop the next time its while
            // test runs.
            this.m_FreezeRadio.Checked = true;
            this.m_LiveRadio.Enabled   = false;
            this.m_ZoomLabel.Enabled   = false;
            this.m_ZoomControl.Enabled = false;
            // Slider step 0 means one-to-one in SetScroll, which is applied again once the new
            // image exists.
            this.m_ZoomControl.Value   = 0;
            this.m_TargetCheckbox.Enabled = false;
            this.m_SaveImageButton.Enabled = false;

            this.m_ReadCount = 0;

            if ( null != this.m_Display.GrabberConnection )
            {
                //. Close grabber if we were already connected to one.
                if ( null != this.m_Display.GrabberConnection.Input )
                {
                    this.m_Display.GrabberConnection.Close();
                    // Input is cleared after closing, so the check further down passes only if
                    // ConfigureGrabber sets a new input; otherwise the form stays disconnected.
                    this.m_Display.GrabberConnection.Input = null;
                }

                //. Have the ImageObjects library present us with a dialog
                //. fot selecting a grabber interface.
                try
                {
                    // A failure here is only logged, and Info and Input are still checked below.
                    this.m_LogTextBox.AppendText( "\r\nConfigureGrabber" );
                    this.m_Display.GrabberConnection.ConfigureGrabber();
                }
                catch ( System.Exception exception )
                {
                    this.m_LogTextBox.AppendText( " FAILED: " + exception.Message );
                    this.m_LogTextBox.AppendText( "\r\n" + exception.StackTrace );
                }

                if ( null != this.m_Display.GrabberConnection.Info &&
                     null != this.m_Display.GrabberConnection.Info.Name )
                {
                    this.m_LogTextBox.AppendText( "\r\nGrabberConnection.Info.Name: " + this.m_Display.GrabberConnection.Info.Name );
                }

                if ( null != this.m_Display.GrabberConnection.Input )
                {
                    //. Try to get image from grabber and display it.
                    try
                    {
                        this.m_LogTextBox.AppendText( "\r\nOpen" );
                        this.m_Display.GrabberConnection.Open();

                        int                          width              = this.m_Display.GrabberConnection.get_Size( Synoptics.ImageObjects.Axes.X );
                        int                          height             = this.m_Display.GrabberConnection.get_Size( Synoptics.ImageObjects.Axes.Y );
                        int                          numBands           = this.m_Display.GrabberConnection.get_Size( Synoptics.ImageObjects.Axes.B );
                        Synoptics.ImageObjects.PixelTypes pixelType     = this.m_Display.GrabberConnection.PixelType;
                        // Bits per sample are ceil(log2(RangeMaximum)): 4095 gives about 11.9996,
                        // so 12, and 255 gives 8.
                        int                          bitsPerPixel       = (int) System.Math.Ceiling( System.Math.Log( this.m_Display.GrabberConnection.RangeMaximum ) / System.Math.Log( 2 ) );

                        this.m_LogTextBox.AppendText( ": " + width.ToString() + "x" + height.ToString() + "pixels "
                                                           + numBands.ToString() + "band(s) " + bitsPerPixel + "bits" );

                        // Replaces the display's buffer with an image of the grabber's X, Y and
                        // band sizes and pixel type; every Read fills this object, so it must
                        // match the grabber.
                        this.m_Display.Image = new Synoptics.ImageObjects.Image( width, height, 1, 1, numBands, pixelType );

                        this.m_FreezeRadio.Enabled   = true;
                        this.m_LiveRadio.Enabled     = true;

                        Synoptics.ImageObjects.IGrabberExpose  grabberExpose = null;

                        //. See if the grabber has an exposure control interface we
                        //. can tweek.
                        grabberExpose = (Synoptics.ImageObjects.IGrabberExpose)this.m_Display.GrabberConnection.FindType( typeof(Synoptics.ImageObjects.IGrabberExpose) );
                        // FindType returns null when the grabber has no exposure interface, and
                        // the exposure control then stays disabled.
                        if ( null != grabberExpose )
                        {
                            // Exposure times from the grabber are scaled by 1000 into the
                            // control's milliseconds and truncated, so 0.0335 becomes 33. Setting
                            // Value fires ValueChanged when the value differs, which logs it and
                            // writes the truncated value back to the grabber.
                            this.m_ExposureControl.Minimum = (int)( grabberExpose.ExposureTimeMinimum * 1000 );
                            this.m_ExposureControl.Maximum = (int)( grabberExpose.ExposureTimeMaximum * 1000 );
                            this.m_ExposureControl.Value   = (int)( grabberExpose.ExposureTime * 1000 );

                            this.m_ExposureControl.Enabled = true;
                            this.m_ExposureLabel.Enabled = true;
                        }

                        // Starts at one-to-one, matching the slider reset to 0 above.
                        this.SetScroll( 0 );

                        this.m_ZoomLabel.Enabled   = true;
                        this.m_ZoomControl.Enabled = true;

                        this.m_TargetCheckbox.Enabled = true;
                        // Draws or clears the target for the new image, since its bars are placed
                        // from the image centre.
                        this.PlotAnnotationTarget( this.m_TargetCheckbox.Checked );
                    }
                    catch ( System.Exception x )
                    {
                        this.m_LogTextBox.AppendText( " FAILED: " + x.Message );
                    }
                }
            }
        }

        /// <summary>
        /// Fires both when Live is checked and when it is cleared. When cleared, the loop does not
        /// run, so the handler only logs and re-enables saving. When checked, it reads frames into
        /// the display's image until Live is cleared.
        /// </summary>
        private void m_LiveRadio_CheckedChanged( object sender, System.EventArgs e )
        {
            if ( null != this.m_Display.GrabberConnection &&
                 null != this.m_Display.GrabberConnection.Input )
            {
                //. Control both saving of result and display
                //. framing.

                this.m_SaveImageButton.Enabled = this.m_FreezeRadio.Checked;

                //. Live video.

                this.m_LogTextBox.AppendText( "\r\nLive=" + this.m_LiveRadio.Checked );

                // Snapshot taken after the Live=True entry, so each frame rewrites only the read
                // counter after it instead of adding a new line per frame.
                this.m_HoldLogText = this.m_LogTextBox.Text;

                try
                {
                    //. Read each frame of a possibly continuous stream of frames.
                    //. There are many ways to accomplish the following.

                    while ( this.m_LiveRadio.Checked )
                    {
                        // A log ending in "Live=True" becomes "Live=True read=0", then "Live=True
                        // read=1", each replacing the last.
                        this.m_LogTextBox.Text = this.m_HoldLogText + " read=" + this.m_ReadCount++;
                        // Replacing Text moves the view, so the caret is put at the end and
                        // scrolled to keep the newest text visible.
                        this.m_LogTextBox.SelectionStart = this.m_LogTextBox.Text.Length;
                        this.m_LogTextBox.ScrollToCaret();

                        this.m_Display.GrabberConnection.Read( this.m_Display.Image );

                        // Lets pending UI messages run: a click on Frozen or the form closing
                        // clears Live here, and the while test then ends the loop. Handlers that
                        // run here and log, such as exposure, must update m_HoldLogText to keep
                        // their entries.
                        System.Windows.Forms.Application.DoEvents();
                    }
                }
                catch ( System.Exception x )
                {
                    // A failing read ends the loop and is logged once.
                    this.m_LogTextBox.AppendText( " FAILED: " + x.Message );
                }
            }
        }

        /// <summary>
        /// Converts the control's milliseconds to seconds for the grabber, so 250 becomes 0.25. The
        /// exposure interface is looked up again on every change. With no connection yet, the
        /// lookup throws, and the exception is logged as FAILED.
        /// </summary>
        private void m_ExposureControl_ValueChanged( object sender, System.EventArgs e )
        {
            this.m_LogTextBox.AppendText( "\r\nExposure=" + this.m_ExposureControl.Value + "msec" );

            try
            {
                Synoptics.ImageObjects.IGrabberExpose grabberExpose = null;

                grabberExpose = (Synoptics.ImageObjects.IGrabberExpose)this.m_Display.GrabberConnection.FindType( typeof(Synoptics.ImageObjects.IGrabberExpose) );
                if ( null != grabberExpose )
                {
                    grabberExpose.ExposureTime = (double)this.m_ExposureControl.Value / 1000;
                }
                else
                {
                    this.m_LogTextBox.AppendText( " failed to find exposure control" );
                }
            }
            catch ( System.Exception x )
            {
                this.m_LogTextBox.AppendText( " FAILED: " + x.Message );
            }

            // Keeps this exposure entry in the snapshot, so the next rewrite by a running live
            // loop does not erase it.
            this.m_HoldLogText = this.m_LogTextBox.Text;
        }

        private void m_ZoomControl_Scroll( object sender, System.EventArgs e )
        {
            this.SetScroll( this.m_ZoomControl.Value );
        }

        /// <summary>
        /// The fit zoom depends on the display's client size, so a resize recomputes zoom and
        /// centre for the current slider step.
        /// </summary>
        private void m_Display_SizeChanged( object sender, System.EventArgs e )
        {
            this.SetScroll( this.m_ZoomControl.Value );
        }

        /// <summary>
        /// Step 0 returns to one-to-one display. Any other step switches to scaled display with a
        /// zoom of the fit zoom times step times sqrt(2), keeping the same image point at the
        /// centre of the view.
        /// </summary>
        private void SetScroll( int factor )
        {
            if ( 0 == factor )
            {
                this.m_Display.DisplayMode = Synoptics.ImageObjects.DisplayModes.OneToOne;
                this.m_ZoomReadout.Text = "";
            }
            else if ( null != this.m_Display && null != this.m_Display.Image )
            {
                //. Save view center for restoration later.
                int    width  = this.m_Display.ClientRectangleWithinBorders.Width;
                int    height = this.m_Display.ClientRectangleWithinBorders.Height;
                float  zoomh  = (float) width  / (float) this.m_Display.Image.SizeX;
                float  zoomv  = (float) height / (float) this.m_Display.Image.SizeY;
                // The smaller ratio makes the whole image fit: a 400x400 client and a 1600x1200
                // image give 0.25 and 0.333, so 0.25.
                float  zsave   = ( zoomh < zoomv ) ? zoomh : zoomv;

                // On first entry to Scale mode the zoom is set to fit, so the centre below is
                // computed with that zoom and not a stale value.
                if ( this.m_Display.DisplayMode != Synoptics.ImageObjects.DisplayModes.Scale )
                {
                    this.m_Display.DisplayMode = Synoptics.ImageObjects.DisplayModes.Scale;
                    this.m_Display.Zoom = zsave;
                }

                // Image point at the middle of the view: the origin plus half the view size
                // divided by the zoom.
                float  cx = this.m_Display.DisplayOrigin.x + this.m_Display.Width  / this.m_Display.Zoom / 2;
                float  cy = this.m_Display.DisplayOrigin.y + this.m_Display.Height / this.m_Display.Zoom / 2;

                // Zoom grows linearly with the step: with a fit of 0.25, step 1 gives about 0.354,
                // step 2 about 0.707 and step 10 about 3.54.
                this.m_Display.Zoom = (float) ( zsave * factor * System.Math.Sqrt(2) );

                // Moves the origin so the centre found above stays in the middle at the new zoom.
                this.m_Display.DisplayOrigin
                    = new Synoptics.ImageObjects.Point( cx - this.m_Display.Width  / this.m_Display.Zoom / 2,
                                                        cy - this.m_Display.Height / this.m_Display.Zoom / 2 );

                this.m_ZoomReadout.Text = m_Display.Zoom.ToString( "#0.00" );
            }
        }

        private void m_TargetCheckbox_CheckedChanged( object sender, System.EventArgs e )
        {
            this.PlotAnnotationTarget( this.m_TargetCheckbox.Checked );
        }

        /// <summary>
        /// Clears every annotation, then, if plot is true, adds four bars 10 wide and 200 long
        /// around the image centre with a 40-pixel gap in the middle. For a 640x480 image the
        /// centre is (320,240) and the top bar spans y 20 to 220. Plotting needs m_Display.Image,
        /// and the checkbox is enabled only after connecting creates it.
        /// </summary>
        private void PlotAnnotationTarget( bool plot )
        {
            this.m_Display.Annotations.Clear();

            if ( plot )
            {
                int   x = this.m_Display.Image.SizeX / 2;
                int   y = this.m_Display.Image.SizeY / 2;
                
                Color color = Color.Blue;

                this.m_Display.Annotations.Add( new Synoptics.ImageObjects.AnnotationRectangle( new Rectangle( x - 5, y - 220, 10, 200 ), color ) );
                this.m_Display.Annotations.Add( new Synoptics.ImageObjects.AnnotationRectangle( new Rectangle( x - 220, y - 5, 200, 10 ), color ) );
                this.m_Display.Annotations.Add( new Synoptics.ImageObjects.AnnotationRectangle( new Rectangle( x - 5, y + 20, 10, 200 ), color ) );
                this.m_Display.Annotations.Add( new Synoptics.ImageObjects.AnnotationRectangle( new Rectangle( x + 20, y - 5, 200, 10 ), color ) );
            }

            this.m_Display.Refresh();
        }

        /// <summary>
        /// Saves the display's image as a TIFF. For uint8 and uint16 images whose grabber range
        /// needs fewer than 16 bits, the pixels are first shifted left into a new image by 16 minus
        /// that bit count; for 12 bits the shift is 4 and 4095 becomes 65520. The displayed image
        /// is left unchanged, and other pixel types are saved as they are.
        /// </summary>
        private void m_SaveImageButton_Click( object sender, System.EventArgs e )
        {
            Synoptics.ImageObjects.Image image = this.m_Display.Image;

            if ( null != image )
            {
                System.Windows.Forms.SaveFileDialog  fileDialog = new SaveFileDialog();

                fileDialog.Title = "Save Image to File";
                fileDialog.Filter = "Image File (*.tif)|*.tif";

                if ( DialogResult.OK == fileDialog.ShowDialog() )
                {
                    if ( image.PixelType == Synoptics.ImageObjects.PixelTypes.uint8 ||
                         image.PixelType == Synoptics.ImageObjects.PixelTypes.uint16 )
                    {
                        int  bitsPerPixel = (int) System.Math.Ceiling( System.Math.Log( this.m_Display.GrabberConnection.RangeMaximum ) / System.Math.Log( 2 ) );

                        if ( bitsPerPixel < 16 )
                        {
                            image = new Synoptics.ImageObjects.Image();
                            image.ShiftLeft( this.m_Display.Image, 16 - bitsPerPixel, 0, 65535 );
                        }
                    }

                    this.m_LogTextBox.AppendText( "\r\nSaveToFile " + fileDialog.FileName );

                    // A false return from SaveToFile is logged as FAILED.
                    if ( !image.SaveToFile( fileDialog.FileName ) )
                    {
                        this.m_LogTextBox.AppendText( " FAILED" );
                    }
                }
            }
        }

        /// <summary>
        /// Writes the whole log text to the chosen file and replaces any file already there.
        /// </summary>
        private void m_SaveLogButton_Click( object sender, System.EventArgs e )
        {
            System.Windows.Forms.SaveFileDialog  fileDialog = new SaveFileDialog();

            fileDialog.Title = "Save Log to File";
            fileDialog.Filter = "Text File (*.txt)|*.txt";

            if ( DialogResult.OK == fileDialog.ShowDialog() )
            {
                using ( StreamWriter writer = new StreamWriter( fileDialog.FileName ) )
                {
                    writer.Write( this.m_LogTextBox.Text );
                    writer.Flush();
                }
            }
        }

        /// <summary>
        /// Clearing Live ends a running live loop at its next check, so reading stops when the
        /// window closes.
        /// </summary>
        private void MainForm_FormClosing( object sender, System.Windows.Forms.FormClosingEventArgs e )
        {
            this.m_LiveRadio.Checked = false;
        }

        /// <summary>
        /// Reads one frame into the display's image, then logs its size, its band count and the
        /// min, max, mean and standard deviation from PixelStatistics. Clicking Frozen while
        /// already frozen reads a fresh frame. Saving is enabled only after a read succeeds, so a
        /// captured frame exists when Save is pressed.
        /// </summary>
        private void m_FreezeRadio_Click( object sender, System.EventArgs e )
        {
            if ( null != this.m_Display.GrabberConnection &&
                 null != this.m_Display.GrabberConnection.Input )
            {
                //. Read single image and display.
                this.m_LogTextBox.AppendText( "\r\nRead single image" );
                try
                {
                    this.m_Display.GrabberConnection.Read( this.m_Display.Image );

                    this.m_LogTextBox.AppendText( " (" );
                    this.m_LogTextBox.AppendText( "size=" + this.m_Display.Image.SizeX.ToString() + "x" + this.m_Display.Image.SizeY.ToString() );
                    this.m_LogTextBox.AppendText( " bands=" + this.m_Display.Image.SizeB.ToString() );
                    {
                        double  min  = 0;
                        double  max  = 0;
                        double  mean = 0;
                        double  sd   = 0;

                        this.m_Display.Image.PixelStatistics( out min, out max, out mean, out sd );

                        this.m_LogTextBox.AppendText( " min=" + min.ToString() );
                        this.m_LogTextBox.AppendText( " max=" + max.ToString() );
                        this.m_LogTextBox.AppendText( " mean=" + mean.ToString( "#0.00" ) );
                        this.m_LogTextBox.AppendText( " sd=" + sd.ToString( "#0.00" ) );
                    }
                    this.m_LogTextBox.AppendText( ")" );

                    this.m_SaveImageButton.Enabled = true;
                }
                catch ( System.Exception x )
                {
                    this.m_LogTextBox.AppendText( " FAILED: " + x.Message );
                }
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if ( disposing && ( null != this.m_Components) )
            {
                this.m_Components.Dispose();
            }

            base.Dispose( disposing );
        }

        #endregion

        #region Windows Form Designer Generated Code

        /// <summary>
        /// The display fills the left panel of the split container, and all other controls sit in
        /// the right one. Exposure, the radios, zoom, target and image saving start disabled until
        /// a connection opens. Exposure steps by 100, the zoom slider keeps the TrackBar default
        /// range of 0 to 10, and Target starts checked so the overlay appears after connecting.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof(MainForm) );
            this.m_Display = new Synoptics.ImageObjects.Display();
            this.m_ConnectGrabberButton = new System.Windows.Forms.Button();
            this.m_LogTextBox = new System.Windows.Forms.TextBox();
            this.m_ExposureControl = new System.Windows.Forms.NumericUpDown();
            this.m_ExposureLabel = new System.Windows.Forms.Label();
            this.m_FreezeRadio = new System.Windows.Forms.RadioButton();
            this.m_LiveRadio = new System.Windows.Forms.RadioButton();
            this.m_ZoomLabel = new System.Windows.Forms.Label();
            this.m_ZoomControl = new System.Windows.Forms.TrackBar();
            this.m_ZoomReadout = new System.Windows.Forms.Label();
            this.m_TargetCheckbox = new System.Windows.Forms.CheckBox();
            this.m_SaveImageButton = new System.Windows.Forms.Button();
            this.m_SaveLogButton = new System.Windows.Forms.Button();
            this.m_SplitContainer = new System.Windows.Forms.SplitContainer();
            ((System.ComponentModel.ISupportInitialize)(this.m_ExposureControl)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_ZoomControl)).BeginInit();
            this.m_SplitContainer.Panel1.SuspendLayout();
            this.m_SplitContainer.Panel2.SuspendLayout();
            this.m_SplitContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_Display
            // 
            this.m_Display.Border3DStyle = System.Windows.Forms.Border3DStyle.Bump;
            this.m_Display.BufferMode = Synoptics.ImageObjects.BufferModes.Combine;
            this.m_Display.DisplayMode = Synoptics.ImageObjects.DisplayModes.OneToOne;
            this.m_Display.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_Display.Location = new System.Drawing.Point(0, 0);
            this.m_Display.Name = "m_Display";
            this.m_Display.ScrollMargin = 0F;
            this.m_Display.Size = new System.Drawing.Size(418, 404);
            this.m_Display.TabIndex = 0;
            this.m_Display.Text = "ImageObjects Display";
            this.m_Display.SizeChanged += new System.EventHandler(this.m_Display_SizeChanged);
            // 
            // m_ConnectGrabberButton
            // 
            this.m_ConnectGrabberButton.Location = new System.Drawing.Point(3, 3);
            this.m_ConnectGrabberButton.Name = "m_ConnectGrabberButton";
            this.m_ConnectGrabberButton.Size = new System.Drawing.Size(176, 49);
            this.m_ConnectGrabberButton.TabIndex = 1;
            this.m_ConnectGrabberButton.Text = "Connect to Camera...";
            this.m_ConnectGrabberButton.UseVisualStyleBackColor = true;
            this.m_ConnectGrabberButton.Click += new System.EventHandler(this.m_ConnectGrabberButton_Click);
            // 
            // m_LogTextBox
            // 
            this.m_LogTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_LogTextBox.Location = new System.Drawing.Point(3, 130);
            this.m_LogTextBox.Multiline = true;
            this.m_LogTextBox.Name = "m_LogTextBox";
            this.m_LogTextBox.ReadOnly = true;
            this.m_LogTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.m_LogTextBox.Size = new System.Drawing.Size(392, 232);
            this.m_LogTextBox.TabIndex = 2;
            this.m_LogTextBox.WordWrap = false;
            // 
            // m_ExposureControl
            // 
            this.m_ExposureControl.Enabled = false;
            this.m_ExposureControl.Increment = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this.m_ExposureControl.Location = new System.Drawing.Point(291, 3);
            this.m_ExposureControl.Name = "m_ExposureControl";
            this.m_ExposureControl.Size = new System.Drawing.Size(84, 20);
            this.m_ExposureControl.TabIndex = 4;
            this.m_ExposureControl.ValueChanged += new System.EventHandler(this.m_ExposureControl_ValueChanged);
            // 
            // m_ExposureLabel
            // 
            this.m_ExposureLabel.Enabled = false;
            this.m_ExposureLabel.Location = new System.Drawing.Point(291, 28);
            this.m_ExposureLabel.Name = "m_ExposureLabel";
            this.m_ExposureLabel.Size = new System.Drawing.Size(84, 17);
            this.m_ExposureLabel.TabIndex = 5;
            this.m_ExposureLabel.Text = "milliseconds";
            // 
            // m_FreezeRadio
            // 
            this.m_FreezeRadio.Checked = true;
            this.m_FreezeRadio.Enabled = false;
            this.m_FreezeRadio.Location = new System.Drawing.Point(189, 3);
            this.m_FreezeRadio.Name = "m_FreezeRadio";
            this.m_FreezeRadio.Size = new System.Drawing.Size(73, 21);
            this.m_FreezeRadio.TabIndex = 6;
            this.m_FreezeRadio.TabStop = true;
            this.m_FreezeRadio.Text = "Frozen";
            this.m_FreezeRadio.UseVisualStyleBackColor = true;
            this.m_FreezeRadio.Click += new System.EventHandler(this.m_FreezeRadio_Click);
            // 
            // m_LiveRadio
            // 
            this.m_LiveRadio.Enabled = false;
            this.m_LiveRadio.Location = new System.Drawing.Point(189, 30);
            this.m_LiveRadio.Name = "m_LiveRadio";
            this.m_LiveRadio.Size = new System.Drawing.Size(55, 21);
            this.m_LiveRadio.TabIndex = 6;
            this.m_LiveRadio.Text = "Live";
            this.m_LiveRadio.UseVisualStyleBackColor = true;
            this.m_LiveRadio.CheckedChanged += new System.EventHandler(this.m_LiveRadio_CheckedChanged);
            // 
            // m_ZoomLabel
            // 
            this.m_ZoomLabel.AutoSize = true;
            this.m_ZoomLabel.Enabled = false;
            this.m_ZoomLabel.Location = new System.Drawing.Point(0, 82);
            this.m_ZoomLabel.Name = "m_ZoomLabel";
            this.m_ZoomLabel.Size = new System.Drawing.Size(37, 13);
            this.m_ZoomLabel.TabIndex = 7;
            this.m_ZoomLabel.Text = "Zoom:";
            // 
            // m_ZoomControl
            // 
            this.m_ZoomControl.Enabled = false;
            this.m_ZoomControl.LargeChange = 1;
            this.m_ZoomControl.Location = new System.Drawing.Point(54, 68);
            this.m_ZoomControl.Name = "m_ZoomControl";
            this.m_ZoomControl.Size = new System.Drawing.Size(165, 45);
            this.m_ZoomControl.TabIndex = 8;
            this.m_ZoomControl.Scroll += new System.EventHandler(this.m_ZoomControl_Scroll);
            // 
            // m_ZoomReadout
            // 
            this.m_ZoomReadout.AutoSize = true;
            this.m_ZoomReadout.Location = new System.Drawing.Point(225, 82);
            this.m_ZoomReadout.Name = "m_ZoomReadout";
            this.m_ZoomReadout.Size = new System.Drawing.Size(0, 13);
            this.m_ZoomReadout.TabIndex = 7;
            // 
            // m_TargetCheckbox
            // 
            this.m_TargetCheckbox.AutoSize = true;
            this.m_TargetCheckbox.Checked = true;
            this.m_TargetCheckbox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.m_TargetCheckbox.Enabled = false;
            this.m_TargetCheckbox.Location = new System.Drawing.Point(293, 74);
            this.m_TargetCheckbox.Name = "m_TargetCheckbox";
            this.m_TargetCheckbox.Size = new System.Drawing.Size(57, 17);
            this.m_TargetCheckbox.TabIndex = 9;
            this.m_TargetCheckbox.Text = "Target";
            this.m_TargetCheckbox.UseVisualStyleBackColor = true;
            this.m_TargetCheckbox.CheckedChanged += new System.EventHandler(this.m_TargetCheckbox_CheckedChanged);
            // 
            // m_SaveImageButton
            // 
            this.m_SaveImageButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.m_SaveImageButton.Enabled = false;
            this.m_SaveImageButton.Location = new System.Drawing.Point(2, 367);
            this.m_SaveImageButton.Name = "m_SaveImageButton";
            this.m_SaveImageButton.Size = new System.Drawing.Size(177, 35);
            this.m_SaveImageButton.TabIndex = 10;
            this.m_SaveImageButton.Text = "Save Image to File...";
            this.m_SaveImageButton.UseVisualStyleBackColor = true;
            this.m_SaveImageButton.Click += new System.EventHandler(this.m_SaveImageButton_Click);
            // 
            // m_SaveLogButton
            // 
            this.m_SaveLogButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.m_SaveLogButton.Location = new System.Drawing.Point(198, 367);
            this.m_SaveLogButton.Name = "m_SaveLogButton";
            this.m_SaveLogButton.Size = new System.Drawing.Size(177, 35);
            this.m_SaveLogButton.TabIndex = 10;
            this.m_SaveLogButton.Text = "Save Log to File...";
            this.m_SaveLogButton.UseVisualStyleBackColor = true;
            this.m_SaveLogButton.Click += new System.EventHandler(this.m_SaveLogButton_Click);
            // 
            // m_SplitContainer
            // 
            this.m_SplitContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_SplitContainer.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.m_SplitContainer.Location = new System.Drawing.Point(12, 12);
            this.m_SplitContainer.Name = "m_SplitContainer";
            // 
            // m_SplitContainer.Panel1
            // 
            this.m_SplitContainer.Panel1.Controls.Add(this.m_Display);
            // 
            // m_SplitContainer.Panel2
            // 
            this.m_SplitContainer.Panel2.Controls.Add(this.m_ConnectGrabberButton);
            this.m_SplitContainer.Panel2.Controls.Add(this.m_SaveLogButton);
            this.m_SplitContainer.Panel2.Controls.Add(this.m_LogTextBox);
            this.m_SplitContainer.Panel2.Controls.Add(this.m_SaveImageButton);
            this.m_SplitContainer.Panel2.Controls.Add(this.m_ExposureControl);
            this.m_SplitContainer.Panel2.Controls.Add(this.m_TargetCheckbox);
            this.m_SplitContainer.Panel2.Controls.Add(this.m_ExposureLabel);
            this.m_SplitContainer.Panel2.Controls.Add(this.m_ZoomControl);
            this.m_SplitContainer.Panel2.Controls.Add(this.m_FreezeRadio);
            this.m_SplitContainer.Panel2.Controls.Add(this.m_ZoomReadout);
            this.m_SplitContainer.Panel2.Controls.Add(this.m_LiveRadio);
            this.m_SplitContainer.Panel2.Controls.Add(this.m_ZoomLabel);
            this.m_SplitContainer.Size = new System.Drawing.Size(828, 408);
            this.m_SplitContainer.SplitterDistance = 422;
            this.m_SplitContainer.TabIndex = 11;
            // 
            // MainForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(852, 432);
            this.Controls.Add(this.m_SplitContainer);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.Text = "Test Camera";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.m_ExposureControl)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_ZoomControl)).EndInit();
            this.m_SplitContainer.Panel1.ResumeLayout(false);
            this.m_SplitContainer.Panel2.ResumeLayout(false);
            this.m_SplitContainer.Panel2.PerformLayout();
            this.m_SplitContainer.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion   // Windows Form Designer Generated Code

    }
}
