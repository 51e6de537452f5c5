/*
 * Tests the image post-processor by running the built executable under mono as a separate process,
 * each test in a fresh temporary folder that the constructor creates and Dispose deletes.
 * MakeImage writes two-colour source images there. Run starts the program with a switch and paths
 * and, where an error dialog is expected, uses xdotool to find it by title and press Enter so the
 * program can exit. Tests then check exit codes and the files written.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

// Every error path shows a dialog with the same title, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RubyTMIX_ImgPostProc.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Window title that Run's xdotool search matches; it must equal the title the program
        /// gives its dialogs.
        /// </summary>
        const string MBT = "RubyTMIX Image Post-Processor";
        /// <summary>
        /// A random name under the temp path, so each test class instance, and so each test, gets
        /// its own folder.
        /// </summary>
        readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(Dir);
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        string InDir(string Name)
        {
            return Path.Combine(Dir, Name);
        }

        /// <summary>
        /// Any extension not listed, such as .tiff or .tif, falls back to TIFF.
        /// </summary>
        static ImageFormat FormatOf(string Ext)
        {
            switch (Ext)
            {
                case ".png": return ImageFormat.Png;
                case ".jpg":
                case ".jpeg": return ImageFormat.Jpeg;
                case ".bmp": return ImageFormat.Bmp;
                case ".gif": return ImageFormat.Gif;
                default: return ImageFormat.Tiff;
            }
        }

        /// <summary>
        /// Writes an image, in the format its extension names, that is red in its top half and
        /// blue in its bottom half.
        /// </summary>
        string MakeImage(string Name, int Width, int Height)
        {
            using (Bitmap Img = new Bitmap(Width, Height))
            {
                for (int Y = 0; Y < Height; Y++)
                {
                    for (int X = 0; X < Width; X++)
                    {
                        // Rows above Height / 2 are red: for Height 8, rows 0 to 3 are red and
                        // rows 4 to 7 are blue.
                        Img.SetPixel(X, Y, Y < Height / 2 ? Color.Red : Color.Blue);
                    }
                }
                Img.Save(InDir(Name), FormatOf(Path.GetExtension(Name)));
            }
            return InDir(Name);
        }

        /// <summary>
        /// Runs the built program the way the exporter does and returns its exit code. Where a
        /// dialog is expected, it is found by its title and answered with Enter.
        /// </summary>
        static int Run(bool Dialog, params string[] Args)
        {
            string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RubyTMIX_ImgPostProc.exe");
            // Each argument is wrapped in double quotes so a path with spaces reaches the program
            // as one argument.
            using (Process Prog = Process.Start(new ProcessStartInfo("mono",
                string.Join(" ", new[] { Exe }.Concat(Args).Select(A => "\"" + A + "\""))) { UseShellExecute = false }))
            {
                bool Shown = false;
                if (Dialog)
                {
                    using (Process Xdo = Process.Start(new ProcessStartInfo("timeout",
                        "30 xdotool search --sync --onlyvisible --name \"" + MBT + "\" windowfocus --sync key Return") { UseShellExecute = false }))
                    {
                        Xdo.WaitForExit();
                        Shown = Xdo.ExitCode == 0;
                    }
                }
                // A program still running after 30 seconds is killed so a stray dialog does not
                // hang the test run.
                if (!Prog.WaitForExit(30000))
                {
                    Prog.Kill();
                    Assert.Fail("the program did not end; did it show a dialog?");
                }
                // When no dialog is expected, Shown stays false, so this also passes.
                Assert.True(Shown == Dialog, "no dialog was shown");
                return Prog.ExitCode;
            }
        }

        [Theory]
        [InlineData("in.png", 32)]
        [InlineData("in.jpg", 24)]
        public void ConvertsToTgaBottomRowFirst(string Name, byte Bpp)
        {
            Assert.Equal(0, Run(false, "/c", MakeImage(Name, 8, 8), InDir("out.tga"), "4", "6"));
            byte[] Tga = File.ReadAllBytes(InDir("out.tga"));
            // Offset of the last pixel's blue byte: Length minus 4 at 32 bits per pixel.
            int Last = Tga.Length - Bpp / 8;
            // An 18-byte header plus 4 by 6 pixels: 18 + 96 = 114 bytes at 32 bits, 18 + 72 = 90
            // at 24.
            Assert.Equal(18 + 4 * 6 * Bpp / 8, Tga.Length);
            // Type 2 is uncompressed true colour; width 4 and height 6 sit little-endian at
            // offsets 12 and 14; the last byte gives 8 alpha bits for 32-bit output, none for
            // 24-bit.
            Assert.Equal(new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 4, 0, 6, 0, Bpp, (byte) (Bpp == 32 ? 8 : 0) }, Tga.Take(18).ToArray());
            // Pixels are B, G, R (, A). The first in the file is the bottom-left one, blue; the
            // last is the top-right one, red. Bicubic resizing blends the edges, so only the
            // stronger channel is checked.
            Assert.True(Tga[18] > Tga[20], "first pixel is not blue");
            // Last + 2 is that pixel's red byte, Last its blue byte.
            Assert.True(Tga[Last + 2] > Tga[Last], "last pixel is not red");
        }

        [Theory]
        [InlineData(".png")]
        [InlineData(".jpg")]
        [InlineData(".bmp")]
        [InlineData(".tif")]
        public void OutputTypeFollowsOutputExtension(string Ext)
        {
            string Src = MakeImage("in.tiff", 8, 8);
            // The TIFF source makes every case a real conversion into its output extension's
            // format.
            Assert.Equal(0, Run(false, "/c", Src, InDir("out" + Ext), "5", "3"));
            using (Image Out = Image.FromFile(InDir("out" + Ext)))
            {
                Assert.Equal(new Size(5, 3), Out.Size);
                // RawFormat reflects what the file holds, not its name, so matching GUIDs checks
                // the written type.
                Assert.Equal(FormatOf(Ext).Guid, Out.RawFormat.Guid);
            }
        }

        [Fact]
        public void UpperCaseSwitchConvertsOverTheInput()
        {
            string Src = MakeImage("in.bmp", 8, 8);
            Assert.Equal(0, Run(false, "/C", Src, Src, "3", "2"));
            using (Image Out = Image.FromFile(Src))
            {
                Assert.Equal(new Size(3, 2), Out.Size);
            }
        }

        [Theory]
        [InlineData("missing.png", "4", 4)]
        [InlineData("in.png", "four", 3)]
        [InlineData("in.gif", "4", 6)]
        [InlineData("in.png", "0", 255)]
        public void ConversionErrorsShowDialog(string Input, string Width, int Code)
        {
            // Both inputs exist, so each row fails only for its own reason: a missing file, a
            // non-numeric width, a GIF input, or a zero width.
            MakeImage("in.png", 8, 8);
            MakeImage("in.gif", 8, 8);
            Assert.Equal(Code, Run(true, "/c", InDir(Input), InDir("out.tga"), Width, "4"));
        }

        [Fact]
        public void ListsEveryImageInFolder()
        {
            MakeImage("a.png", 3, 4);
            MakeImage("b.jpeg", 5, 6);
            MakeImage("c.tiff", 7, 8);
            MakeImage("d.bmp", 9, 10);
            MakeImage("e.gif", 2, 2);
            // Because the result must be exactly four lines, this stale content shows the listing
            // is replaced, not appended to.
            File.WriteAllText(InDir("list.txt"), "old listing\n");
            Assert.Equal(0, Run(false, "/i", Dir, InDir("list.txt")));
            // Lines are name|width|height. e.gif is absent, so GIF files are not listed; lines are
            // sorted because their order is not fixed.
            Assert.Equal(new[] { "a.png|3|4", "b.jpeg|5|6", "c.tiff|7|8", "d.bmp|9|10" },
                File.ReadAllLines(InDir("list.txt")).OrderBy(L => L));
        }

        [Fact]
        public void ListingFailsOnFileThatIsNoImage()
        {
            MakeImage("a.png", 3, 4);
            // A .png that holds text makes the listing fail with a dialog.
            File.WriteAllText(InDir("b.png"), "not an image");
            Assert.Equal(255, Run(true, "/i", Dir, InDir("list.txt")));
        }

        /// <summary>
        /// Rows: no arguments, /c without a height, /i without a list path, and an unknown switch;
        /// InlineData(2) alone passes an empty Args array.
        /// </summary>
        [Theory]
        [InlineData(2)]
        [InlineData(2, "/c", "in.png", "out.tga", "4")]
        [InlineData(2, "/i", "folder")]
        [InlineData(1, "/x", "folder", "list.txt")]
        public void WrongStartShowsDialog(int Code, params string[] Args)
        {
            Assert.Equal(Code, Run(true, Args));
        }
    }
}
