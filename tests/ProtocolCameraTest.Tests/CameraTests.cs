/*
 * Drives the camera test program's MainForm through its private controls, found by reflection,
 * with a new shown form for each test. The tests connect the grabber, freeze and go live, change
 * exposure, zoom, toggle the target marks, and save an image and the log. Results are read from
 * the log text box and the Display control. The save buttons open a modal file dialog that blocks
 * PerformClick, so a timer that ticks inside that dialog's message loop fills in the path and
 * presses Save.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BitMiracle.LibTiff.Classic;
using Synoptics.ImageObjects;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProtocolCameraTest.Tests
{
    /// <summary>MainForm's jobs, its controls driven as a user does (under Xvfb).</summary>
    public class CameraTests : IDisposable
    {
        /// <summary>
        /// xUnit constructs the class once per test, so each test gets its own form.
        /// </summary>
        readonly MainForm form = new MainForm();

        public CameraTests()
        {
            form.Show();
            // Lets queued messages run so the form has finished showing before a test reads it.
            Application.DoEvents();
        }

        public void Dispose()
        {
            form.Close();
            form.Dispose();
        }

        T Get<T>(string name)
        {
            // A wrong field name yields a null FieldInfo and a NullReferenceException here.
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        string Log { get { return Get<TextBox>("m_LogTextBox").Text; } }
        Display Display { get { return Get<Display>("m_Display"); } }

        void Connect()
        {
            Get<Button>("m_ConnectGrabberButton").PerformClick();
        }

        double FrozenMean()
        {
            // Clicking Freeze reads one frame into the display; its pixel mean is what tests
            // compare.
            Get<RadioButton>("m_FreezeRadio").PerformClick();
            Display.Image.PixelStatistics(out double min, out double max, out double mean, out double sd);
            return mean;
        }

        /// <summary>Answers the next file dialog with path, as a user types it and presses Save.</summary>
        static void AnswerFileDialog(string path)
        {
            // This Windows Forms timer ticks on the UI thread, so it keeps running inside the
            // dialog's modal loop; every 200 ms it looks for an open form other than MainForm.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainForm));
                if (dialog == null) return;
                timer.Stop();
                Control[] all = Flatten(dialog).ToArray();
                // The path goes into the first editable (DropDown) combo box found in the dialog's
                // control tree, and Save is matched with any mnemonic ampersand removed.
                all.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                all.OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick();
            };
            timer.Start();
        }

        static System.Collections.Generic.IEnumerable<Control> Flatten(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                // Depth-first order: each control comes before its own children.
                foreach (Control inner in Flatten(child)) yield return inner;
            }
        }

        /// <summary>Moves the zoom slider to step, as a drag does.</summary>
        void Scroll(int step)
        {
            TrackBar zoom = Get<TrackBar>("m_ZoomControl");
            // Setting Value from code does not raise Scroll, so the private handler is invoked
            // directly with the zoom bar as sender.
            zoom.Value = step;
            typeof(MainForm).GetMethod("m_ZoomControl_Scroll", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { zoom, EventArgs.Empty });
        }

        [Fact]
        public void LogStartsWithTheDateAndAssembliesThreeLevelsDeep()
        {
            // Only the first six characters of the current time are compared, so later digits may
            // change while the test runs.
            Assert.StartsWith(DateTime.Now.ToString().Substring(0, 6), Log);
            // Nesting is shown with "+\t" prefixes: a run of two must appear, a run of three
            // never.
            Assert.Contains("+\t+\t", Log);
            Assert.DoesNotContain("+\t+\t+\t", Log);
        }

        [Fact]
        public void ConnectLogsTheCameraAndEnablesTheControls()
        {
            Connect();
            Assert.Contains("GrabberConnection.Info.Name: ", Log);
            // The grabber reports 640x480, one band and 12 bits, and the display image is 640
            // wide.
            Assert.Contains(": 640x480pixels 1band(s) 12bits", Log);
            Assert.Equal(640, Display.Image.SizeX);
            Assert.True(Get<RadioButton>("m_LiveRadio").Enabled);
            Assert.True(Get<NumericUpDown>("m_ExposureControl").Enabled);
            // Exposure starts at 100, and the four target marks are drawn on connect.
            Assert.Equal(100, Get<NumericUpDown>("m_ExposureControl").Value);
            Assert.Equal(4, Display.Annotations.Count);
        }

        [Fact]
        public void FrozenReadsAFrameAndLogsItsStatistics()
        {
            Connect();
            // Save stays disabled until a frozen frame exists.
            Assert.False(Get<Button>("m_SaveImageButton").Enabled);
            double mean = FrozenMean();
            Assert.Contains("Read single image (size=640x480 bands=1 min=", Log);
            // The mean is logged with two decimals, in the same format used here.
            Assert.Contains(" mean=" + mean.ToString("#0.00"), Log);
            Assert.True(Get<Button>("m_SaveImageButton").Enabled);
        }

        [Fact]
        public void LiveCountsReadsUntilFrozen()
        {
            Connect();
            int ticks = 0;
            Timer timer = new Timer { Interval = 50 };
            // Checking Live below does not return until Freeze is checked, so this timer, ticking
            // inside that loop, ends it after five 50 ms ticks.
            timer.Tick += delegate { if (++ticks == 5) { timer.Stop(); Get<RadioButton>("m_FreezeRadio").Checked = true; } };
            timer.Start();
            Get<RadioButton>("m_LiveRadio").Checked = true;
            Assert.False(Get<RadioButton>("m_LiveRadio").Checked);
            // At least two reads must be logged: one digit from 2 to 9, or two or more digits.
            Assert.Matches(@"Live=True read=([2-9]|\d\d+)", Log);
            Assert.Contains("Live=False", Log);
        }

        [Fact]
        public void ExposureChangesTheNextFrame()
        {
            Connect();
            double before = FrozenMean();
            Get<NumericUpDown>("m_ExposureControl").Value = 50;
            Assert.Contains("Exposure=50msec", Log);
            // Halving exposure from 100 to 50 must bring the mean to 45–55% of before; for
            // example, 800 before allows 360 to 440.
            Assert.InRange(FrozenMean(), before * 0.45, before * 0.55);
        }

        [Fact]
        public void ZoomStepsScaleTheViewAroundItsCentre()
        {
            Connect();
            // The zoom that fits 640x480 inside the borders; an 800x600 area gives min(1.25, 1.25)
            // = 1.25.
            float fit = Math.Min((float)Display.ClientRectangleWithinBorders.Width / 640, (float)Display.ClientRectangleWithinBorders.Height / 480);
            Scroll(2);
            Assert.Equal(DisplayModes.Scale, Display.DisplayMode);
            // Step 2 gives fit × 2√2, so a fit of 1.25 becomes about 3.54, and the readout shows
            // it with two decimals.
            Assert.Equal(fit * 2 * Math.Sqrt(2), Display.Zoom, 3);
            Assert.Equal(Display.Zoom.ToString("#0.00"), Get<Label>("m_ZoomReadout").Text);
            // The image x at the view's centre: the origin plus half the width in image pixels. It
            // must stay the same at step 4.
            float centreX = Display.DisplayOrigin.x + Display.Width / Display.Zoom / 2;
            Scroll(4);
            Assert.Equal(centreX, Display.DisplayOrigin.x + Display.Width / Display.Zoom / 2, 2);
            // Step 0 goes back to one-to-one mode and empties the readout.
            Scroll(0);
            Assert.Equal(DisplayModes.OneToOne, Display.DisplayMode);
            Assert.Equal("", Get<Label>("m_ZoomReadout").Text);
        }

        [Fact]
        public void TargetDrawsAndClearsFourBarsAroundTheCentre()
        {
            Connect();
            CheckBox target = Get<CheckBox>("m_TargetCheckbox");
            target.Checked = false;
            Assert.Empty(Display.Annotations);
            target.Checked = true;
            // Four bars, each 10 thick and 200 long, around the centre (320,240), in the order
            // above, left, below, right. Each leaves a 20-pixel gap; for example, the top bar ends
            // at y 220.
            Assert.Equal(new[] { "315,20,10,200", "100,235,200,10", "315,260,10,200", "340,235,200,10" },
                Display.Annotations.Select(a => a.Rectangle.X + "," + a.Rectangle.Y + "," + a.Rectangle.Width + "," + a.Rectangle.Height));
            Assert.All(Display.Annotations, a => Assert.Equal(System.Drawing.Color.Blue, a.Color));
        }

        [Fact]
        public void SaveImageWritesA16BitTiffShiftedUpFrom12Bits()
        {
            Connect();
            FrozenMean();
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tif");
            AnswerFileDialog(path);
            // Blocks in the save dialog until the timer started just before fills in the path and
            // presses Save.
            Get<Button>("m_SaveImageButton").PerformClick();
            Assert.Contains("SaveToFile " + path, Log);
            using (Tiff tiff = Tiff.Open(path, "r"))
            {
                Assert.Equal(16, tiff.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt());
                Assert.Equal(640, tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt());
                byte[] row = new byte[640 * 2];
                int max = 0;
                for (int y = 0; y < 480; y++)
                {
                    tiff.ReadScanline(row, y);
                    // Each sample joins the low byte with the high byte shifted left by 8.
                    for (int x = 0; x < 640; x++) max = Math.Max(max, row[2 * x] | row[2 * x + 1] << 8);
                }
                Display.Image.PixelStatistics(out double min, out double imageMax, out double mean, out double sd);
                // Saving shifts 12-bit values left by 4, so the file's largest sample is the
                // frame's maximum times 16; for example, 4095 becomes 65520.
                Assert.Equal((int)imageMax << 4, max);
            }
        }

        [Fact]
        public void SaveLogWritesTheLogText()
        {
            Connect();
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            AnswerFileDialog(path);
            Get<Button>("m_SaveLogButton").PerformClick();
            // The file must match the log text box exactly.
            Assert.Equal(Log, File.ReadAllText(path));
        }
    }
}
