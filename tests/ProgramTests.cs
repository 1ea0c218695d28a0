/*
 * Runs the MapTrimmer program end to end by typing answers into its console and checking what it
 * prints and the bitmaps it writes. Each test gets fresh temporary input and output folders,
 * removed in Dispose. SaveMap writes maps into the input folder, and Run swaps Console.In and
 * Console.Out around a call to the entry point. Distance and WorstInterior measure how far the
 * written maps stray from the background colour.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Xunit;

namespace MapTrimmer.Tests
{
    // All tests drive the program through its console, so they stay in this one class and never
    // run at the same time.
    public class ProgramTests : IDisposable
    {
        static readonly Color background = Color.FromArgb(100, 120, 140);
        static readonly Color margin = Color.FromArgb(10, 10, 10);
        /// <summary>
        /// xUnit builds a new instance for each test, so these initializers give every test its own
        /// empty pair of folders.
        /// </summary>
        readonly string inputDir = NewFolder();
        readonly string outputDir = NewFolder();

        static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        public void Dispose()
        {
            // The recursive delete also removes whatever the program wrote into the folders.
            Directory.Delete(inputDir, true);
            Directory.Delete(outputDir, true);
        }

        static string Run(string answers)
        {
            // The old streams are kept so the finally block can restore them even when the entry
            // point throws; otherwise later tests would read and write a dead console.
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                // Each answer is one line, so the reader feeds the prompts in order and returns
                // null once they run out.
                Console.SetIn(new StringReader(answers));
                Console.SetOut(output);
                // The entry point is called with an empty argument array, so the folders can only
                // come from the typed answers.
                Assembly.Load("MapTrimmer").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
            return output.ToString();
        }

        // A map with the plain background, the top 14 rows and the right 15 columns in the margin
        // colour, and the given pixels set.
        void SaveMap(string name, int width, int height, params Tuple<int, int, Color>[] pixels)
        {
            using (Bitmap map = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                for (int y = 0; y < height; ++y)
                {
                    for (int x = 0; x < width; ++x)
                    {
                        // For a 64-wide map, rows 0 to 13 and columns 49 to 63 get the margin
                        // colour.
                        map.SetPixel(x, y, y < 14 || x >= width - 15 ? margin : background);
                    }
                }
                foreach (Tuple<int, int, Color> p in pixels)
                {
                    map.SetPixel(p.Item1, p.Item2, p.Item3);
                }
                map.Save(Path.Combine(inputDir, name), ImageFormat.Bmp);
            }
        }

        static Tuple<int, int, Color> Pixel(int x, int y, int r, int g, int b)
        {
            return Tuple.Create(x, y, Color.FromArgb(r, g, b));
        }

        /// <summary>
        /// Squared RGB distance; for example, margin against background gives 90² + 110² + 130² =
        /// 37100.
        /// </summary>
        static int Distance(Color a, Color b)
        {
            int r = a.R - b.R;
            int g = a.G - b.G;
            int bl = a.B - b.B;
            return r * r + g * g + bl * bl;
        }

        // The largest squared distance from the background among pixels away from the edges,
        // which the stretch blends.
        static int WorstInterior(Bitmap map)
        {
            int worst = 0;
            // A two-pixel border is skipped on every side.
            for (int y = 2; y < map.Height - 2; ++y)
            {
                for (int x = 2; x < map.Width - 2; ++x)
                {
                    worst = Math.Max(worst, Distance(map.GetPixel(x, y), background));
                }
            }
            return worst;
        }

        [Fact]
        public void CleansTrimsAndSavesEveryMap()
        {
            // The 3×3 block near yellow at 30..32 has two off-colour pixels, and four lone dots
            // lie elsewhere; all of them must come out within the background tolerance.
            SaveMap("markers.bmp", 64, 64,
                Pixel(30, 30, 255, 255, 0), Pixel(31, 30, 255, 255, 0), Pixel(32, 30, 255, 255, 0),
                Pixel(30, 31, 255, 255, 0), Pixel(31, 31, 69, 255, 0), Pixel(32, 31, 255, 255, 0),
                Pixel(30, 32, 255, 255, 61), Pixel(31, 32, 255, 255, 0), Pixel(32, 32, 255, 255, 0),
                Pixel(20, 40, 204, 48, 48), Pixel(40, 20, 144, 170, 208), Pixel(25, 50, 250, 5, 5),
                Pixel(40, 45, 0, 250, 60));
            SaveMap("kept.bmp", 60, 50, Pixel(20, 30, 255, 255, 30));

            string output = Run(inputDir + "\n" + outputDir + "\n");

            Assert.Contains("markers.bmp", output);
            Assert.Contains("kept.bmp", output);
            Assert.DoesNotContain("An error occurred", output);
            using (Bitmap cleaned = new Bitmap(Path.Combine(outputDir, "markers.bmp")))
            {
                Assert.Equal(new Size(64, 64), cleaned.Size);
                // A bound of 100 leaves each channel within about 10 of the background.
                Assert.True(WorstInterior(cleaned) < 100, "a marker or a margin is left");
            }
            using (Bitmap kept = new Bitmap(Path.Combine(outputDir, "kept.bmp")))
            {
                Assert.Equal(new Size(60, 50), kept.Size);
                // (255, 255, 30) lies 155² + 135² + 110² = 54350 from the background, so it has to
                // survive.
                Assert.True(WorstInterior(kept) > 10000, "the pixel outside the tolerance was painted");
            }
        }

        [Fact]
        public void AsksAgainForAMissingInputFolder()
        {
            SaveMap("map.bmp", 32, 32);

            // The first answer names a folder that does not exist, so the input prompt should
            // appear twice.
            string output = Run(Path.Combine(inputDir, "missing") + "\n" + inputDir + "\n" + outputDir + "\n");

            string prompt = "Please enter the full pathname of the directory with the input files";
            // Splitting on the prompt yields one more piece than the number of times it occurs.
            Assert.Equal(2, output.Split(new[] { prompt }, StringSplitOptions.None).Length - 1);
            Assert.True(File.Exists(Path.Combine(outputDir, "map.bmp")));
        }

        [Fact]
        public void AFileThatIsNoBitmapEndsTheBatch()
        {
            // The file has a bitmap extension, but its content is plain text.
            File.WriteAllText(Path.Combine(inputDir, "broken.bmp"), "not a bitmap");

            string output = Run(inputDir + "\n" + outputDir + "\n");

            Assert.Contains("An error occurred:", output);
            Assert.False(File.Exists(Path.Combine(outputDir, "broken.bmp")));
        }
    }
}
