/*
 * STAND-IN for the Synoptics.ImageObjects library (a camera grabber and its display control), which
 * no registry serves; written from ProtocolCameraTest's calls alone. This file: the image buffer,
 * its statistics, the left shift used before saving, and saving as a TIFF at the image's bit depth
 * (through BitMiracle.LibTiff.NET).
 */
using System;
using BitMiracle.LibTiff.Classic;

namespace Synoptics.ImageObjects
{
    public enum Axes { X, Y, Z, T, B }

    public enum PixelTypes { uint8, uint16 }

    public class Image
    {
        private ushort[] pixels = new ushort[0];

        public Image()
        {
        }

        public Image(int sizeX, int sizeY, int sizeZ, int sizeT, int sizeB, PixelTypes pixelType)
        {
            Allocate(sizeX, sizeY, sizeB, pixelType);
        }

        public int SizeX { get; private set; }
        public int SizeY { get; private set; }
        public int SizeB { get; private set; }
        public PixelTypes PixelType { get; private set; }

        /// <summary>Band b of pixel (x, y).</summary>
        public ushort this[int x, int y, int b]
        {
            get { return pixels[(y * SizeX + x) * SizeB + b]; }
            set { pixels[(y * SizeX + x) * SizeB + b] = value; }
        }

        private void Allocate(int sizeX, int sizeY, int sizeB, PixelTypes pixelType)
        {
            SizeX = sizeX;
            SizeY = sizeY;
            SizeB = sizeB;
            PixelType = pixelType;
            pixels = new ushort[sizeX * sizeY * sizeB];
        }

        public void PixelStatistics(out double min, out double max, out double mean, out double sd)
        {
            min = max = mean = sd = 0;
            if (pixels.Length == 0)
                return;
            min = double.MaxValue;
            max = double.MinValue;
            double sum = 0, sumSquares = 0;
            foreach (ushort p in pixels)
            {
                min = Math.Min(min, p);
                max = Math.Max(max, p);
                sum += p;
                sumSquares += (double)p * p;
            }
            mean = sum / pixels.Length;
            sd = Math.Sqrt(Math.Max(0, sumSquares / pixels.Length - mean * mean));
        }

        /// <summary>Makes this image a copy of source with every pixel shifted left by bits and clamped to min..max.</summary>
        public void ShiftLeft(Image source, int bits, double min, double max)
        {
            Allocate(source.SizeX, source.SizeY, source.SizeB, source.PixelType);
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (ushort)Math.Max(min, Math.Min(max, (double)(source.pixels[i] << bits)));
        }

        public bool SaveToFile(string path)
        {
            int bits = PixelType == PixelTypes.uint8 ? 8 : 16;
            using (Tiff tiff = Tiff.Open(path, "w"))
            {
                if (tiff == null)
                    return false;
                tiff.SetField(TiffTag.IMAGEWIDTH, SizeX);
                tiff.SetField(TiffTag.IMAGELENGTH, SizeY);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, SizeB);
                tiff.SetField(TiffTag.BITSPERSAMPLE, bits);
                tiff.SetField(TiffTag.PHOTOMETRIC, SizeB >= 3 ? Photometric.RGB : Photometric.MINISBLACK);
                tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tiff.SetField(TiffTag.ROWSPERSTRIP, SizeY);
                byte[] row = new byte[SizeX * SizeB * bits / 8];
                for (int y = 0; y < SizeY; y++)
                {
                    for (int i = 0; i < SizeX * SizeB; i++)
                    {
                        ushort p = pixels[y * SizeX * SizeB + i];
                        if (bits == 8)
                            row[i] = (byte)p;
                        else
                        {
                            row[2 * i] = (byte)p;
                            row[2 * i + 1] = (byte)(p >> 8);
                        }
                    }
                    if (!tiff.WriteScanline(row, y))
                        return false;
                }
            }
            return true;
        }
    }
}
