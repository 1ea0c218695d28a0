/*
 * Processes every .bmp file in a directory in turn. In each image, pixels close to a fixed list of
 * reference colours are overwritten with the average of neighbouring pixels that do not match. The
 * margins are then cut off, the rest is stretched back to the original size, and the result is
 * saved under the same name in the output directory. Main reads both directories from the console,
 * builds the shared ColourList once, and calls RemoveColours and then Trim for each file. Any
 * exception ends the whole run with a message.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace MapTrimmer
{
    class Program
    {
        const string defaultInput = @"C:\Program Files (x86)\Bethesda Softworks\Oblivion\Data\Textures\Maps\Cvt";
        const string defaultOutput = @"C:\Program Files (x86)\Bethesda Softworks\Oblivion\Data\Textures\Maps\Done\";

        /// <summary>
        /// Copies the area inside the given margins into a new 24-bit bitmap of the original size,
        /// so the kept area is scaled up. For example, a 1024x1024 map with Main's margins
        /// 0,14,15,1 keeps the 1009x1009 region starting at (0,14), which then fills the whole
        /// 1024x1024 output.
        /// </summary>
        static Bitmap Trim(Bitmap map, int left, int top, int right, int bottom)
        {
            Rectangle origin = new Rectangle(left, top, map.Width-right-left, map.Height-bottom-top);
            Rectangle destination = new Rectangle(0, 0, map.Width, map.Height);
            Bitmap newMap = new Bitmap(map.Width, map.Height, PixelFormat.Format24bppRgb);
            Graphics g = Graphics.FromImage(newMap);
            g.DrawImage(map, destination, origin, GraphicsUnit.Pixel);
            g.Dispose();
            return newMap;
        }

        /// <summary>
        /// Edits the pixels of map in place and returns the same bitmap.
        /// </summary>
        static unsafe Bitmap RemoveColours(Bitmap map, ColourList colours)
        {
            int width = map.Width;
            int height = map.Height;
            Rectangle rect = new Rectangle(0, 0, width, height);
            BitmapData bitmapData = map.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            byte* startPtr = (byte*)bitmapData.Scan0.ToPointer();
            // Stride may include padding at the end of each row. Skipping it keeps startPtr on the
            // first pixel of the next row. For example, width 5 gives 15 pixel bytes and a 16-byte
            // stride, so the offset is 1.
            int offset = bitmapData.Stride - (width * 3);

            for (int row = 0; row < height; ++row, startPtr += offset)
            {
                for (int col = 0; col < width; ++col, startPtr += 3)
                {
                    if (colours.Contains(startPtr))
                    {
                        // Pixels are visited in raster order, so the neighbours above and to the
                        // left have already been replaced, and their new values feed into this
                        // average.
                        Colour c = new Colour();
                        // The bounds checks keep each of the up to eight neighbour reads inside
                        // the locked buffer. A neighbour that itself matches a reference colour is
                        // skipped by TestAndAdd.
                        if (col > 0) // Column before
                        {
                            if (row > 0)
                            {
                                c.TestAndAdd(startPtr - bitmapData.Stride - 3, colours); // up
                            }
                            if (row < height - 1)
                            {
                                c.TestAndAdd(startPtr + bitmapData.Stride - 3, colours); // down
                            }
                            c.TestAndAdd(startPtr - 3, colours); // back
                        }
                        if (col < map.Width - 1) // Column after
                        {
                            if (row > 0)
                            {
                                c.TestAndAdd(startPtr - bitmapData.Stride + 3, colours); // up
                            }
                            if (row < map.Height - 1)
                            {
                                c.TestAndAdd(startPtr + bitmapData.Stride + 3, colours); // down
                            }
                            c.TestAndAdd(startPtr + 3, colours); // forward
                        }
                        if (row > 0)
                        {
                            c.TestAndAdd(startPtr - bitmapData.Stride, colours); // up
                        }
                        if (row < map.Height - 1)
                        {
                            c.TestAndAdd(startPtr + bitmapData.Stride, colours); // down
                        }
                        c.StoreAverage(startPtr);
                    }
                }
            }
            map.UnlockBits(bitmapData);
            return map;
        }

        static void Main(string[] args)
        {
            try
            {
                bool ok = false;
                string inputDir = String.Empty;
                // Get input directory
                while (!ok)
                {
                    Console.WriteLine("Please enter the full pathname of the directory with the input files");
                    Console.WriteLine("(enter a blank string to use the default {0})", defaultInput);
                    inputDir = Console.ReadLine();
                    if (inputDir.Length == 0)
                        inputDir = defaultInput;
                    ok = System.IO.Directory.Exists(inputDir);
                }
                Console.WriteLine("Please enter the full path where the new files should be stored");
                Console.WriteLine("(enter a blank string to use the default {0})", defaultOutput);
                string outputDir = Console.ReadLine();
                if (outputDir.Length == 0)
                    outputDir = defaultOutput;
                // Creates the output directory if needed, and the separator is appended so file
                // names can be joined to it directly.
                System.IO.Directory.CreateDirectory(outputDir);
                if (!outputDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    outputDir += System.IO.Path.DirectorySeparatorChar;
                // Set colour tolerances
                ColourList cl = new ColourList();
                // Each reference colour is given as R, G, B followed by the squared-distance
                // tolerance that Matches uses.
                cl.Add(new Colour(255, 255, 0, 500));
                cl.Add(new Colour(255,255,61, 500));
                cl.Add(new Colour(69, 255, 0, 500));
                cl.Add(new Colour(0, 255, 64, 5000));
                cl.Add(new Colour(255, 0, 0, 5000));
                cl.Add(new Colour(144, 170, 208, 5000));
                cl.Add(new Colour(204, 48, 48, 5000));
                // Get file names
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(inputDir);
                System.IO.FileInfo[] fileInfo = di.GetFiles("*.bmp");
                foreach (System.IO.FileInfo f in fileInfo)
                {
                    Console.WriteLine(f.Name);
                    Bitmap bmp = new Bitmap(f.FullName);
                    bmp = RemoveColours(bmp, cl);
                    Bitmap trimmed = Trim(bmp, 0, 14, 15, 1);
                    // The source bitmap is disposed once Trim has copied it, which releases the
                    // file opened by the constructor.
                    bmp.Dispose();
                    trimmed.Save(outputDir + f.Name, ImageFormat.Bmp);
                    trimmed.Dispose();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("An error occurred: {0}", e.Message);
            }
        }
    }
}
