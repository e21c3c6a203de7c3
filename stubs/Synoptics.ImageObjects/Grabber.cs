/*
 * STAND-IN for the Synoptics.ImageObjects library (a camera grabber and its display control), which
 * no registry serves; written from ProtocolCameraTest's calls alone. This file: the grabber
 * connection and the stand-in camera it chooses. The camera makes each frame from its own state: a
 * pattern that moves with every read, whose brightness follows the exposure time, in 12 bits.
 */
using System;

namespace Synoptics.ImageObjects
{
    public interface IGrabberExpose
    {
        /// <summary>Seconds.</summary>
        double ExposureTime { get; set; }
        double ExposureTimeMinimum { get; }
        double ExposureTimeMaximum { get; }
    }

    public class GrabberInfo
    {
        public string Name { get; set; }
    }

    /// <summary>The stand-in camera: 640 x 480 pixels, one band, 12 bits in 16-bit pixels.</summary>
    public class StandInCamera : IGrabberExpose
    {
        private double exposureTime = 0.1;
        private int frame;

        public int Width { get { return 640; } }
        public int Height { get { return 480; } }
        public int Bands { get { return 1; } }
        public double RangeMaximum { get { return 4095; } }

        public double ExposureTime
        {
            get { return exposureTime; }
            set { exposureTime = Math.Max(ExposureTimeMinimum, Math.Min(ExposureTimeMaximum, value)); }
        }

        public double ExposureTimeMinimum { get { return 0.0001; } }
        public double ExposureTimeMaximum { get { return 1.0; } }

        /// <summary>Diagonal bands that move by 8 pixels a frame; full brightness at 0.2 seconds.</summary>
        public void Grab(Image image)
        {
            frame++;
            double gain = RangeMaximum * exposureTime / 0.2;
            for (int y = 0; y < image.SizeY; y++)
                for (int x = 0; x < image.SizeX; x++)
                {
                    double pattern = 0.5 + 0.5 * Math.Sin((x + y + 8 * frame) * Math.PI / 64);
                    for (int b = 0; b < image.SizeB; b++)
                        image[x, y, b] = (ushort)Math.Min(RangeMaximum, pattern * gain);
                }
        }
    }

    public class GrabberConnection
    {
        private readonly Display display;
        private bool open;

        public GrabberConnection(Display display)
        {
            this.display = display;
        }

        public GrabberInfo Info { get; private set; }

        /// <summary>The camera chosen by ConfigureGrabber; null when none is connected.</summary>
        public object Input { get; set; }

        private StandInCamera Camera
        {
            get
            {
                StandInCamera camera = Input as StandInCamera;
                if (camera == null || !open)
                    throw new InvalidOperationException("The grabber is not open.");
                return camera;
            }
        }

        /// <summary>Chooses the grabber; the stand-in has one camera and no dialog.</summary>
        public void ConfigureGrabber()
        {
            Input = new StandInCamera();
            Info = new GrabberInfo { Name = "Stand-in camera (12 bit, 640x480)" };
        }

        public void Open()
        {
            if (!(Input is StandInCamera))
                throw new InvalidOperationException("No grabber has been configured.");
            open = true;
        }

        public void Close()
        {
            open = false;
        }

        public int get_Size(Axes axis)
        {
            switch (axis)
            {
                case Axes.X: return Camera.Width;
                case Axes.Y: return Camera.Height;
                case Axes.B: return Camera.Bands;
                default: return 1;
            }
        }

        public PixelTypes PixelType
        {
            get { return Camera.RangeMaximum > 255 ? PixelTypes.uint16 : PixelTypes.uint8; }
        }

        public double RangeMaximum
        {
            get { return Camera.RangeMaximum; }
        }

        public void Read(Image image)
        {
            if (image.SizeX != Camera.Width || image.SizeY != Camera.Height || image.SizeB != Camera.Bands)
                throw new ArgumentException("The image does not match the grabber's size.");
            Camera.Grab(image);
            if (image == display.Image)
                display.Invalidate();
        }

        /// <summary>The camera when it implements the interface asked for, else null.</summary>
        public object FindType(Type type)
        {
            return type.IsInstanceOfType(Camera) ? Camera : null;
        }
    }
}
