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
        const string MBT = "RubyTMIX Image Post-Processor";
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
        /// Writes an image that is red in its top half and blue in its bottom half.
        /// </summary>
        string MakeImage(string Name, int Width, int Height, ImageFormat Format)
        {
            using (Bitmap Img = new Bitmap(Width, Height))
            {
                for (int Y = 0; Y < Height; Y++)
                {
                    for (int X = 0; X < Width; X++)
                    {
                        Img.SetPixel(X, Y, Y < Height / 2 ? Color.Red : Color.Blue);
                    }
                }
                Img.Save(InDir(Name), Format);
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
            using (Process Prog = Process.Start(new ProcessStartInfo("mono",
                string.Join(" ", new[] { Exe }.Concat(Args).Select(A => "\"" + A + "\""))) { UseShellExecute = false }))
            {
                if (Dialog)
                {
                    using (Process Xdo = Process.Start(new ProcessStartInfo("timeout",
                        "30 xdotool search --sync --onlyvisible --name \"" + MBT + "\" windowfocus --sync key Return") { UseShellExecute = false }))
                    {
                        Xdo.WaitForExit();
                        Assert.True(Xdo.ExitCode == 0, "no dialog was shown");
                    }
                }
                if (!Prog.WaitForExit(30000))
                {
                    Prog.Kill();
                    Assert.Fail("the program did not end; did it show a dialog?");
                }
                return Prog.ExitCode;
            }
        }

        [Fact]
        public void ConvertsPngToTgaBottomRowFirst()
        {
            string Src = MakeImage("in.png", 8, 8, ImageFormat.Png);
            Assert.Equal(0, Run(false, "/c", Src, InDir("out.tga"), "4", "6"));
            byte[] Tga = File.ReadAllBytes(InDir("out.tga"));
            Assert.Equal(18 + 4 * 6 * 4, Tga.Length);
            Assert.Equal(new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 4, 0, 6, 0, 32, 0 }, Tga.Take(18).ToArray());
            // Pixels are B, G, R, A. The first in the file is the bottom-left one, blue; the last
            // is the top-right one, red. Bicubic resizing blends the edges, so only the
            // stronger channel is checked.
            Assert.True(Tga[18] > Tga[20], "first pixel is not blue");
            Assert.True(Tga[Tga.Length - 2] > Tga[Tga.Length - 4], "last pixel is not red");
        }

        [Fact]
        public void JpegSourceGivesTgaWithoutAlpha()
        {
            string Src = MakeImage("in.jpg", 8, 8, ImageFormat.Jpeg);
            Assert.Equal(0, Run(false, "/c", Src, InDir("out.tga"), "5", "3"));
            byte[] Tga = File.ReadAllBytes(InDir("out.tga"));
            Assert.Equal(18 + 5 * 3 * 3, Tga.Length);
            Assert.Equal(24, Tga[16]);
        }

        [Theory]
        [InlineData(".png")]
        [InlineData(".jpg")]
        [InlineData(".bmp")]
        [InlineData(".tif")]
        public void OutputTypeFollowsOutputExtension(string Ext)
        {
            string Src = MakeImage("in.tiff", 8, 8, ImageFormat.Tiff);
            Assert.Equal(0, Run(false, "/c", Src, InDir("out" + Ext), "5", "3"));
            using (Image Out = Image.FromFile(InDir("out" + Ext)))
            {
                Assert.Equal(new Size(5, 3), Out.Size);
                ImageFormat Want = Ext == ".png" ? ImageFormat.Png : Ext == ".jpg" ? ImageFormat.Jpeg
                    : Ext == ".bmp" ? ImageFormat.Bmp : ImageFormat.Tiff;
                Assert.Equal(Want.Guid, Out.RawFormat.Guid);
            }
        }

        [Fact]
        public void UpperCaseSwitchConvertsOverTheInput()
        {
            string Src = MakeImage("in.bmp", 8, 8, ImageFormat.Bmp);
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
            MakeImage("in.png", 8, 8, ImageFormat.Png);
            MakeImage("in.gif", 8, 8, ImageFormat.Gif);
            Assert.Equal(Code, Run(true, "/c", InDir(Input), InDir("out.tga"), Width, "4"));
        }

        [Fact]
        public void ListsEveryImageInFolder()
        {
            MakeImage("a.png", 3, 4, ImageFormat.Png);
            MakeImage("b.jpeg", 5, 6, ImageFormat.Jpeg);
            MakeImage("c.tiff", 7, 8, ImageFormat.Tiff);
            MakeImage("d.bmp", 9, 10, ImageFormat.Bmp);
            MakeImage("e.gif", 2, 2, ImageFormat.Gif);
            File.WriteAllText(InDir("list.txt"), "old listing\n");
            Assert.Equal(0, Run(false, "/i", Dir, InDir("list.txt")));
            Assert.Equal(new[] { "a.png|3|4", "b.jpeg|5|6", "c.tiff|7|8", "d.bmp|9|10" },
                File.ReadAllLines(InDir("list.txt")).OrderBy(L => L));
        }

        [Fact]
        public void ListingFailsOnFileThatIsNoImage()
        {
            MakeImage("a.png", 3, 4, ImageFormat.Png);
            File.WriteAllText(InDir("b.png"), "not an image");
            Assert.Equal(255, Run(true, "/i", Dir, InDir("list.txt")));
        }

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
