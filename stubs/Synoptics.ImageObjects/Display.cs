/*
 * STAND-IN for the Synoptics.ImageObjects library (a camera grabber and its display control), which
 * no registry serves; written from ProtocolCameraTest's calls alone. This file: the display
 * control. It paints its image, scaled to grey levels for the screen, one to one or at the zoom
 * and origin it holds, and the annotation rectangles over it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Synoptics.ImageObjects
{
    public enum DisplayModes { OneToOne, Scale }

    public enum BufferModes { Combine }

    public struct Point
    {
        public float x;
        public float y;

        public Point(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public class AnnotationRectangle
    {
        public AnnotationRectangle(Rectangle rectangle, Color color)
        {
            Rectangle = rectangle;
            Color = color;
        }

        public Rectangle Rectangle { get; private set; }
        public Color Color { get; private set; }
    }

    public class Display : Control
    {
        private Image image;
        private DisplayModes displayMode;
        private float zoom = 1;
        private Point displayOrigin;
        private Border3DStyle border3DStyle = Border3DStyle.Flat;

        public Display()
        {
            GrabberConnection = new GrabberConnection(this);
            Annotations = new List<AnnotationRectangle>();
            DoubleBuffered = true;
            BackColor = Color.Black;
        }

        public GrabberConnection GrabberConnection { get; private set; }
        public List<AnnotationRectangle> Annotations { get; private set; }
        public bool Live { get; set; }
        public BufferModes BufferMode { get; set; }
        public float ScrollMargin { get; set; }

        public Image Image
        {
            get { return image; }
            set { image = value; Invalidate(); }
        }

        public DisplayModes DisplayMode
        {
            get { return displayMode; }
            set { displayMode = value; Invalidate(); }
        }

        public float Zoom
        {
            get { return displayMode == DisplayModes.OneToOne ? 1 : zoom; }
            set { zoom = value; Invalidate(); }
        }

        public Point DisplayOrigin
        {
            get { return displayMode == DisplayModes.OneToOne ? new Point() : displayOrigin; }
            set { displayOrigin = value; Invalidate(); }
        }

        public Border3DStyle Border3DStyle
        {
            get { return border3DStyle; }
            set { border3DStyle = value; Invalidate(); }
        }

        public Rectangle ClientRectangleWithinBorders
        {
            get
            {
                Rectangle r = ClientRectangle;
                r.Inflate(-2, -2);
                return r;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle inside = ClientRectangleWithinBorders;
            e.Graphics.SetClip(inside);
            if (image != null && image.SizeX > 0)
            {
                using (Bitmap bitmap = ToBitmap())
                {
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    e.Graphics.DrawImage(bitmap, ToScreen(new RectangleF(0, 0, image.SizeX, image.SizeY)));
                }
            }
            foreach (AnnotationRectangle annotation in Annotations)
                using (Brush brush = new SolidBrush(annotation.Color))
                    e.Graphics.FillRectangle(brush, ToScreen(annotation.Rectangle));
            e.Graphics.ResetClip();
            ControlPaint.DrawBorder3D(e.Graphics, ClientRectangle, border3DStyle);
        }

        private RectangleF ToScreen(RectangleF r)
        {
            Rectangle inside = ClientRectangleWithinBorders;
            return new RectangleF(inside.X + (r.X - DisplayOrigin.x) * Zoom, inside.Y + (r.Y - DisplayOrigin.y) * Zoom, r.Width * Zoom, r.Height * Zoom);
        }

        /// <summary>Grey levels from 0 to the grabber's range maximum (or the pixel type's).</summary>
        private Bitmap ToBitmap()
        {
            double range = image.PixelType == PixelTypes.uint8 ? 255 : 65535;
            if (GrabberConnection.Input != null)
            {
                try { range = GrabberConnection.RangeMaximum; }
                catch (System.InvalidOperationException) { }
            }
            Bitmap bitmap = new Bitmap(image.SizeX, image.SizeY, PixelFormat.Format24bppRgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, image.SizeX, image.SizeY), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            byte[] row = new byte[data.Stride];
            bool colour = image.SizeB >= 3;
            for (int y = 0; y < image.SizeY; y++)
            {
                for (int x = 0; x < image.SizeX; x++)
                    for (int c = 0; c < 3; c++)
                        row[3 * x + 2 - c] = (byte)System.Math.Min(255, image[x, y, colour ? c : 0] * 255 / range);
                System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }
}
