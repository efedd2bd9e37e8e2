using System;
using System.Drawing;
using System.IO;
using NorleNix.BitmapOps;

namespace Example
{
    /// <summary>
    /// Writes a thumbnail of an image: Example.exe image output width height
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("Usage: Example.exe image output width height");
                Environment.Exit(1);
            }

            // Loaded from the file so that its EXIF orientation is read.
            using (Bitmap image = new Bitmap(args[0]))
            using (Bitmap thumbnail = PhotoOps.CreateThumbnail(image, int.Parse(args[2]), int.Parse(args[3])))
            {
                File.WriteAllBytes(args[1], PhotoOps.BitmapToBLOB(thumbnail));
            }
        }
    }
}
