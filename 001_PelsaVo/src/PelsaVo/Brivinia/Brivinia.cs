/*
 * Builds a 200 by 200 picture from any image, adds 40000 random bytes (one per pixel), and turns a
 * list of points picked on that picture into a 64-byte key. GenerateBrivinia scales and crops the
 * image, stores it as JPEG bytes and fills the random grid. SaveStructure and LoadStructure move
 * both arrays to and from an XML file through BriviniaStructure. GetPassword needs the grid from
 * one of those calls first, since it hashes the 20 by 20 cells under the points together with the
 * whole grid.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;

namespace PelsaVo.Brivinia
{
    public class Brivinia
    {
        /// <summary>
        /// Holds the JPEG preview bytes and the random grid; replaced by GenerateBrivinia or by a
        /// successful deserialize in LoadStructure.
        /// </summary>
        BriviniaStructure Structure;

        /// <summary>
        /// Decoded 200 by 200 picture kept for display; set by GenerateBrivinia and LoadStructure
        /// and not part of the serialized data.
        /// </summary>
        public Image Preview;

        public Brivinia()
        {
            Structure = new BriviniaStructure();
        }

        /// <summary>
        /// The cast before resizing throws if img is not a Bitmap.
        /// </summary>
        public void GenerateBrivinia(Image img)
        {
            // The scale is picked so the shorter side lands on 200. For a 400 by 300 image, rw is
            // 0.5 and rh about 0.667; width is larger, so Ratio is rh, giving 266 by 200 after
            // truncation.
            float rw = (float)200 / img.Width;
            float rh = (float)200 / img.Height;
            float Ratio;
            if (img.Width > img.Height)
            {
                Ratio = rh;
                if (img.Height * Ratio > (float)201) Ratio = rw;
            }
            else
            {
                Ratio = rw;
                if (img.Width * Ratio > (float)201) Ratio = rh;
            }

            int nNewWidth = (int)(img.Width * Ratio);
            int nNewHeight = (int)(img.Height * Ratio);
            // Truncation can leave a side at 199, so both sides are raised to at least 200; Crop
            // reads a full 200 by 200 block and depends on this.
            if (nNewWidth < 200) nNewWidth = 200;
            if (nNewHeight < 200) nNewHeight = 200;


            Bitmap bmp;
            bmp = ResizePicture((Bitmap)img, nNewWidth, nNewHeight, true);


            // Crop builds a new bitmap, so the larger intermediate can be disposed while Preview
            // keeps the cropped copy.
            Bitmap resized = bmp;
            bmp = Crop(bmp);
            resized.Dispose();
            Preview = bmp;

            MemoryStream str = new MemoryStream();
            bmp.Save(str, ImageFormat.Jpeg);
            // Rewinds the stream so the whole JPEG is read back into Structure.Preview.
            str.Seek(0, SeekOrigin.Begin);
            Structure.Preview = new byte[str.Length];
            str.Read(Structure.Preview, 0, (int)str.Length);
            str.Close();


            // 40000 bytes matches the 200 by 200 grid, one byte per pixel in row-major order,
            // which GetPassword indexes as row times 200 plus column.
            RNGCryptoServiceProvider rnd = new RNGCryptoServiceProvider();
            Structure.Data = new byte[40000];
            rnd.GetBytes(Structure.Data);
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file. A failure closes the file and is thrown on
        /// to the caller.
        /// </summary>
        public void SaveStructure(string filename)
        {
            XmlSerializer xmlserializer = new XmlSerializer(typeof(BriviniaStructure));
            FileStream fs = null;
            try
            {
                fs = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite);
                System.IO.TextWriter writer = new System.IO.StreamWriter(fs);
                xmlserializer.Serialize(writer, Structure);
                // Closing the writer flushes the buffered XML into the file before the stream is
                // closed.
                writer.Close();
                fs.Close();
            }
            catch
            {
                if (fs != null) fs.Close();
                throw;
            }

        }

        public void LoadStructure(string filename)
        {
            XmlSerializer xmlserializer = new XmlSerializer(typeof(BriviniaStructure));
            FileStream fs = null;
            try
            {
                fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
                System.IO.TextReader reader = new System.IO.StreamReader(fs);
                // If opening or deserializing throws, the catch swallows it and Structure and
                // Preview keep their previous values; if only the image decode fails, Structure is
                // already the loaded one while Preview stays as before.
                Structure = (BriviniaStructure)xmlserializer.Deserialize(reader);
                reader.Close();
                fs.Close();

                if (Structure != null)
                {
                    MemoryStream str = new MemoryStream(Structure.Preview);
                    // Copying into a new Bitmap lets the memory stream be closed, since an image
                    // from Image.FromStream needs its stream kept open.
                    Preview = new Bitmap(Image.FromStream(str));
                    if (Preview != null) str.Close();
                }
            }
            catch
            {
                if (fs != null) fs.Close();
            }
        }

        /// <summary>
        /// Returns null for a null array and needs Structure.Data from GenerateBrivinia or
        /// LoadStructure. Coordinates from 0 to 199 map each point to one of the 10 by 10 cells;
        /// point order matters and a repeated point repeats its cell.
        /// </summary>
        public byte[] GetPassword(Point[] points)
        {
            if (points != null)
            {
                byte[] buf = new byte[points.Length * 20 * 20];
                int i;
                int x, y;
                int bufptr, k, p;

                for (i = 0; i < points.Length; i++)
                {
                    // Example: point (45, 130) gives cell column 2 and row 6, so rows 120 to 139
                    // and columns 40 to 59 are copied, starting at Data[24040], into bytes i*400
                    // to i*400+399 of buf.
                    x = points[i].X / 20;
                    y = points[i].Y / 20;
                    bufptr = i * 400;
                    for (k = y * 20; k < y * 20 + 20; k++)
                        for (p = x * 20; p < x * 20 + 20; p++)
                        {
                            buf[bufptr] = Structure.Data[k * 200 + p];
                            bufptr++;
                        }
                }
                //varying part
                SHA512Managed vhash = new SHA512Managed();
                byte[] hv = vhash.ComputeHash(buf);
                //constant part
                SHA512Managed chash = new SHA512Managed();
                byte[] hc = chash.ComputeHash(Structure.Data);
                // The key is SHA-512 over 128 bytes: the cell hash followed by the whole-grid
                // hash, so it depends on both the chosen cells and the grid. An empty point array
                // still yields a key, from the hash of empty input and the grid.
                byte[] result = new byte[128];
                hv.CopyTo(result, 0);
                hc.CopyTo(result, 64);
                SHA512Managed fhash = new SHA512Managed();
                byte[] resulthash = fhash.ComputeHash(result);
                buf = null;
                hv = null;
                hc = null;
                result = null;
                GC.Collect();
                return resulthash;
            }
            else return null;
        }

        /// <summary>
        /// Copies the top-left 200 by 200 pixels of b into a new bitmap of the default pixel
        /// format; b must be at least 200 by 200 or GetPixel throws.
        /// </summary>
        private Bitmap Crop(Bitmap b)
        {
            Bitmap bm = new Bitmap(200, 200);
            for (int x = 0; x < 200; x++)
                for (int y = 0; y < 200; y++)
                    bm.SetPixel(x, y, b.GetPixel(x, y));
            return bm;
        }

        /// <summary>
        /// Scales b to nWidth by nHeight in 24-bit RGB with alpha set to 255, working from a clone
        /// so the caller's bitmap is only read. Each target pixel maps back to source position x
        /// times nXFactor, y times nYFactor.
        /// </summary>
        private Bitmap ResizePicture(Bitmap b, Int32 nWidth, Int32 nHeight, Boolean bBilinear)
        {
            Bitmap bmSource = (Bitmap)b.Clone();

            b = new Bitmap(nWidth, nHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            double nXFactor = (double)bmSource.Width / (double)nWidth;
            double nYFactor = (double)bmSource.Height / (double)nHeight;
            if (bBilinear)
            {
                Double fraction_x, fraction_y, one_minus_x, one_minus_y;
                Int32 ceil_x, ceil_y, floor_x, floor_y;
                Color c1, c2, c3, c4;
                Byte b1, b2, B3;
                Byte g1, g2, G3;
                Byte r1, r2, R3;

                for (Int32 x = 0; x < b.Width; ++x)
                    for (Int32 y = 0; y < b.Height; ++y)
                    {
                        // The source position is split into a floor pixel and a fraction, and the
                        // right or lower neighbour is clamped at the edge. With nXFactor 1.5 and x
                        // 3 the position is 4.5, so columns 4 and 5 are mixed half and half. Each
                        // channel is blended across first, then down, and the byte casts truncate.
                        floor_x = (Int32)Math.Floor(x * nXFactor);
                        floor_y = (Int32)Math.Floor(y * nYFactor);
                        ceil_x = floor_x + 1;
                        if (ceil_x >= bmSource.Width) ceil_x = floor_x;
                        ceil_y = floor_y + 1;
                        if (ceil_y >= bmSource.Height) ceil_y = floor_y;
                        fraction_x = x * nXFactor - floor_x;
                        fraction_y = y * nYFactor - floor_y;
                        one_minus_x = 1.0 - fraction_x;
                        one_minus_y = 1.0 - fraction_y;

                        c1 = bmSource.GetPixel(floor_x, floor_y);
                        c2 = bmSource.GetPixel(ceil_x, floor_y);
                        c3 = bmSource.GetPixel(floor_x, ceil_y);
                        c4 = bmSource.GetPixel(ceil_x, ceil_y);

                        b1 = (Byte)(one_minus_x * c1.B + fraction_x * c2.B);
                        b2 = (Byte)(one_minus_x * c3.B + fraction_x * c4.B);

                        g1 = (Byte)(one_minus_x * c1.G + fraction_x * c2.G);
                        g2 = (Byte)(one_minus_x * c3.G + fraction_x * c4.G);

                        r1 = (Byte)(one_minus_x * c1.R + fraction_x * c2.R);
                        r2 = (Byte)(one_minus_x * c3.R + fraction_x * c4.R);


                        B3 = (Byte)(one_minus_y * b1 + fraction_y * b2);
                        G3 = (Byte)(one_minus_y * g1 + fraction_y * g2);
                        R3 = (Byte)(one_minus_y * r1 + fraction_y * r2);

                        b.SetPixel(x, y,
                            System.Drawing.Color.FromArgb(255, R3, G3, B3));
                    }
            }
            else
            {
                for (Int32 x = 0; x < b.Width; ++x)
                {
                    for (Int32 y = 0; y < b.Height; ++y)
                    {
                        // Nearest sampling takes the source pixel at the floored position with no
                        // blending.
                        b.SetPixel(x, y, bmSource.GetPixel((Int32)Math.Floor(x * nXFactor),
                            (Int32)Math.Floor(y * nYFactor)));
                    }
                }
            }

            bmSource.Dispose();
            return b;
        }

        /// <summary>
        /// Samples as if scaling b to nWidth by nHeight but fills only a stencilwidth by
        /// stencilheight bitmap in the source's pixel format, giving the top-left part of that
        /// scaled image. Stencil sizes must not exceed nWidth and nHeight, or GetPixel is asked for
        /// pixels past the source.
        /// </summary>
        private Bitmap ResizePicture(Bitmap b, Int32 nWidth, Int32 nHeight, Int32 stencilwidth, Int32 stencilheight, Boolean bBilinear)
        {
            Bitmap bmSource = (Bitmap)b.Clone();

            b = new Bitmap(stencilwidth, stencilheight, bmSource.PixelFormat);
            double nXFactor = (double)bmSource.Width / (double)nWidth;
            double nYFactor = (double)bmSource.Height / (double)nHeight;
            if (bBilinear)
            {
                Double fraction_x, fraction_y, one_minus_x, one_minus_y;
                Int32 ceil_x, ceil_y, floor_x, floor_y;
                Color c1, c2, c3, c4;
                Byte b1, b2, B3;
                Byte g1, g2, G3;
                Byte r1, r2, R3;

                for (Int32 x = 0; x < b.Width; ++x)
                    for (Int32 y = 0; y < b.Height; ++y)
                    {
                        floor_x = (Int32)Math.Floor(x * nXFactor);
                        floor_y = (Int32)Math.Floor(y * nYFactor);
                        ceil_x = floor_x + 1;
                        if (ceil_x >= bmSource.Width) ceil_x = floor_x;
                        ceil_y = floor_y + 1;
                        if (ceil_y >= bmSource.Height) ceil_y = floor_y;
                        fraction_x = x * nXFactor - floor_x;
                        fraction_y = y * nYFactor - floor_y;
                        one_minus_x = 1.0 - fraction_x;
                        one_minus_y = 1.0 - fraction_y;

                        c1 = bmSource.GetPixel(floor_x, floor_y);
                        c2 = bmSource.GetPixel(ceil_x, floor_y);
                        c3 = bmSource.GetPixel(floor_x, ceil_y);
                        c4 = bmSource.GetPixel(ceil_x, ceil_y);

                        b1 = (Byte)(one_minus_x * c1.B + fraction_x * c2.B);
                        b2 = (Byte)(one_minus_x * c3.B + fraction_x * c4.B);

                        g1 = (Byte)(one_minus_x * c1.G + fraction_x * c2.G);
                        g2 = (Byte)(one_minus_x * c3.G + fraction_x * c4.G);

                        r1 = (Byte)(one_minus_x * c1.R + fraction_x * c2.R);
                        r2 = (Byte)(one_minus_x * c3.R + fraction_x * c4.R);


                        B3 = (Byte)(one_minus_y * b1 + fraction_y * b2);
                        G3 = (Byte)(one_minus_y * g1 + fraction_y * g2);
                        R3 = (Byte)(one_minus_y * r1 + fraction_y * r2);

                        b.SetPixel(x, y,
                            System.Drawing.Color.FromArgb(255, R3, G3, B3));
                    }
            }
            else
            {
                for (Int32 x = 0; x < b.Width; ++x)
                {
                    for (Int32 y = 0; y < b.Height; ++y)
                    {
                        b.SetPixel(x, y, bmSource.GetPixel((Int32)Math.Floor(x * nXFactor),
                            (Int32)Math.Floor(y * nYFactor)));
                    }
                }
            }

            bmSource.Dispose();
            return b;
        }

    }

    /// <summary>
    /// The public fields are what XmlSerializer writes, each byte array as base64 text; Preview
    /// holds JPEG bytes and Data holds the 40000-byte grid.
    /// </summary>
    public class BriviniaStructure
    {
        public byte[] Preview;
        public byte[] Data;
    }
}
