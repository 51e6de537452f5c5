/*
 * Resizes one image file to a given width and height, or lists the pixel sizes of the images in a
 * folder, and reports every problem both in a warning box and through the process exit code. Main
 * reads the first argument as a mode switch, checks the argument count for that mode, and exits
 * with whatever DoConversion or DoInformation returns. Conversion scales the source into a new
 * bitmap, then writes it as TGA byte by byte or through a GDI+ encoder chosen by the output
 * extension. Information mode writes one text line per image file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RubyTMIX_ImgPostProc
{
    class Program
    {
        /// <summary>
        /// Caption for every warning box.
        /// </summary>
        const string MBT = "RubyTMIX Image Post-Processor";
        
        static void Main(string[] args)
        {
            // With no arguments, exit code 2 is the same code used for a wrong argument count.
            if (args.Length == 0)
            {
                MessageBox.Show("The RubyTMIX Image Post-Processor is not" +
                    "\nintended to be run from the command line" +
                    "\nor by double-clicking it.  This program" +
                    "\nmust be invoked by the RubyTMIX Exporter" +
                    "\nfrom within Google SketchUp.", MBT, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Environment.Exit(2);
            }
            // The switch is lowercased, so "/C" and "/c" both work. The counts include the switch
            // itself: five arguments for conversion, three for information.
            switch (args[0].ToLower())
            {
                case "/c":
                    if (args.Length == 5)
                    {
                        // Environment.Exit ends the process, so the break below it is never
                        // reached.
                        Environment.Exit(DoConversion(args));
                    }
                    else
                    {
                        MessageBox.Show("Invalid number of arguments for Conversion Mode.",
                            MBT, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        Environment.Exit(2);
                    }
                    break;
                case "/i":
                    if (args.Length == 3)
                    {
                        Environment.Exit(DoInformation(args));
                    }
                    else
                    {
                        MessageBox.Show("Invalid number of arguments for Information Mode.",
                            MBT, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        Environment.Exit(2);
                    }
                    break;
                default:
                    MessageBox.Show("'" + args[0] + "' is an invalid mode switch.",
                        MBT, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // An unknown switch exits with 1, set apart from 2 for count errors.
                    Environment.Exit(1);
                    break;
            } // switch on modes
        }


        /// <summary>
        /// Conversion mode. args is /c, input path, output path, width, height. Returns 0 on
        /// success, 4 for a missing input, 3 for a non-integer dimension, 6 for an unsupported
        /// input type, 5 for an unsupported output type, and -1 for any exception.
        /// </summary>
        static int DoConversion(string[] args)
        {
            // The input is checked before the dimensions are parsed, so a missing file returns 4
            // even when the dimensions are also bad.
            if (! File.Exists(args[1]))
            {
                MessageBox.Show("Input file not found:\n" + args[1],
                    MBT, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 4;
            }
            int DimX=0, DimY=0;
            // TryParse accepts zero and negative numbers; they pass here, and the Bitmap
            // constructor then throws, which ends in the catch with -1.
            if (! int.TryParse(args[3], out DimX))
            {
                MessageBox.Show("'" + args[3] + "' is not a valid X dimension value.",
                    MBT, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 3;
            }
            if (! int.TryParse(args[4], out DimY))
            {
                MessageBox.Show("'" + args[4] + "' is not a valid Y dimension value.",
                    MBT, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 3;
            }
            try
            {
                // The bit depth only affects TGA output. It starts at 32 for input types that can
                // hold alpha.
                byte TgaBPP = 32;
                Image SrcImg;
                Bitmap OutImg;
                Graphics Grph;

                switch (Path.GetExtension(args[1]).ToLower())
                {
                    case ".jpg":
                    case ".jpeg":
                    case ".bmp":
                        // JPEG and BMP input drop to 24 bpp and then jump to the shared loading
                        // code. For example, "a.jpg" to "a.tga" gives a TGA with no alpha bytes.
                        TgaBPP = 24;
                        goto case ".png";
                    case ".png":
                    case ".tif":
                    case ".tiff":
                        SrcImg = Image.FromFile(args[1]);
                        // The whole source is stretched to exactly DimX by DimY, so its aspect
                        // ratio is not kept.
                        OutImg = new Bitmap(DimX, DimY);
                        Grph = Graphics.FromImage(OutImg);
                        Grph.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        Grph.DrawImage(SrcImg, 0, 0, DimX, DimY);
                        Grph.Dispose();
                        // Disposing the source releases the lock that Image.FromFile keeps on the
                        // file before any output is written.
                        SrcImg.Dispose();
                        switch (Path.GetExtension(args[2]).ToLower())
                        {
                            // GDI+ has no TGA encoder, so the file is built by hand. BinaryWriter
                            // writes little-endian values, which is the byte order TGA uses.
                            case ".tga":
                                using (FileStream FS = File.Create(args[2]))
                                {
                                    BinaryWriter BW = new BinaryWriter(FS);
                                    // The header is 18 bytes: no ID field, no color map, and image
                                    // type 2 (uncompressed true-color). Five zero bytes of
                                    // color-map spec follow, then an X and Y origin of 0.
                                    BW.Write((byte) 0);
                                    BW.Write((byte) 0);
                                    BW.Write((byte) 2);
                                    BW.Write((ushort) 0);
                                    BW.Write((ushort) 0);
                                    BW.Write((byte) 0);
                                    BW.Write((ushort) 0);
                                    BW.Write((ushort) 0);
                                    // Convert.ToUInt16 throws for sizes above 65535, and that
                                    // exception is reported as -1.
                                    BW.Write(Convert.ToUInt16(OutImg.Width));
                                    BW.Write(Convert.ToUInt16(OutImg.Height));
                                    BW.Write(TgaBPP);
                                    // The descriptor's low bits give the alpha bits per pixel, 8 at
                                    // 32 bpp. Its origin bits are 0, so rows run bottom to top, which
                                    // is why the loop below starts at row DimY - 1.
                                    BW.Write((byte) (TgaBPP == 32 ? 8 : 0));
                                    for (int Y = DimY - 1; Y >= 0; Y--)
                                    {
                                        for (int X = 0; X < DimX; X++)
                                        {
                                            // Each pixel is written in B, G, R order, with A added
                                            // at 32 bpp. A 4 by 2 image at 32 bpp therefore gives
                                            // 18 + 4*2*4 = 50 bytes.
                                            System.Drawing.Color PxCol = OutImg.GetPixel(X, Y);
                                            BW.Write(PxCol.B);
                                            BW.Write(PxCol.G);
                                            BW.Write(PxCol.R);
                                            if (TgaBPP == 32) { BW.Write(PxCol.A); }
                                        }
                                    }
                                    OutImg.Dispose();
                                    // Closing the writer flushes its buffered bytes before the
                                    // using block disposes the stream.
                                    BW.Close();
                                }
                                break;
                            case ".jpg":
                            case ".jpeg":
                                OutImg.Save(args[2], System.Drawing.Imaging.ImageFormat.Jpeg);
                                break;
                            case ".bmp":
                                OutImg.Save(args[2], System.Drawing.Imaging.ImageFormat.Bmp);
                                break;
                            case ".png":
                                OutImg.Save(args[2], System.Drawing.Imaging.ImageFormat.Png);
                                break;
                            case ".tif":
                            case ".tiff":
                                OutImg.Save(args[2], System.Drawing.Imaging.ImageFormat.Tiff);
                                break;
                            default:
                                // With an unrecognized output extension, nothing is written and 5
                                // is returned.
                                OutImg.Dispose();
                                MessageBox.Show("'" + args[2] + "' is not a recognized output file type.",
                                    MBT, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                return 5;
                        } // switch on file types for saving
                        OutImg.Dispose();
                        return 0;
                    default:
                        // With an unrecognized input type, 6 is returned before the file is
                        // opened.
                        MessageBox.Show("'" + args[1] + "' is not a recognized input file type.",
                            MBT, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return 6;
                } // switch on file types for loading
            }
            catch (Exception e)
            {
                // Any failure in loading, scaling or saving, such as an unreadable image or a bad
                // size, is shown here and returns -1.
                MessageBox.Show(e.Message, MBT, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return -1;
            }
        }
        

        /// <summary>
        /// Information mode. args is /i, a directory and an output path. It writes
        /// "name|width|height" for each image file and returns 0, or -1 on any exception.
        /// </summary>
        static int DoInformation(string[] args)
        {
            try
            {
                DirectoryInfo DirInf = new DirectoryInfo(args[1]);
                // GetFiles searches only the top level of the directory, and "*.*" matches every
                // file in it.
                FileInfo[] FilesInDir = DirInf.GetFiles("*.*");
                // The output file is created or truncated before the loop. If it sits in the
                // scanned folder, it is only listed when it has an image extension.
                using (FileStream FS = File.Create(args[2]))
                {
                    StreamWriter SW = new StreamWriter(FS);
                    foreach (FileInfo File in FilesInDir)
                    {
                        // Extensions are compared lowercased, and any other file type, including
                        // .tga, is skipped without notice.
                        switch (File.Extension.ToLower())
                        {
                            case ".png":
                            case ".jpg":
                            case ".jpeg":
                            case ".tif":
                            case ".tiff":
                            case ".bmp":
                                // Each image is disposed straight after reading so the file is not
                                // left locked. A 512 by 256 "wall.png" writes "wall.png|512|256".
                                using (Image TempImg = Image.FromFile(File.FullName))
                                {
                                    SW.WriteLine(File.Name + '|' + TempImg.Width.ToString() + '|' + TempImg.Height.ToString());
                                }
                                break;
                        } // switch on file types
                    }
                    // Close flushes the buffered lines. An exception from any single image stops
                    // the listing and returns -1 instead.
                    SW.Close();
                    SW.Dispose();
                }
                return 0;
            }
            catch(Exception e)
            {
                MessageBox.Show(e.Message, MBT, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return -1;
            }
        }
    }
}
