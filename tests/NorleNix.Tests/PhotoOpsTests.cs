/*
 * Checks PhotoOps thumbnailing, BLOB encoding and decoding, EXIF orientation handling and the
 * failure message. Helpers draw a half-red, half-blue bitmap, encode it, and hand-build a JPEG
 * with an Orientation tag in either byte order. The tests then sample pixels that should fall in
 * the picture or in the transparent border to tell fitting, centring and turning apart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using NorleNix.BitmapOps;
using Xunit;

namespace NorleNix.Tests
{
    public class PhotoOpsTests
    {
        /// <summary>
        /// Left half red, right half blue, so that a turn or a flip shows.
        /// </summary>
        private static Bitmap TwoColours(int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.FillRectangle(Brushes.Red, 0, 0, width / 2, height);
                // The right fill starts at width / 2 and takes width - width / 2 columns, so an
                // odd width gives its extra column to the blue half and leaves no gap.
                g.FillRectangle(Brushes.Blue, width / 2, 0, width - width / 2, height);
            }
            return bitmap;
        }

        private static byte[] Encode(Bitmap bitmap, ImageFormat format)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, format);
                return ms.ToArray();
            }
        }

        private static bool IsRed(Color c)
        {
            // Loose thresholds let JPEG loss and resampling blur pass while still telling red from
            // blue.
            return c.R > 200 && c.B < 60;
        }

        private static bool IsBlue(Color c)
        {
            return c.B > 200 && c.R < 60;
        }

        /// <summary>
        /// A JPEG with one EXIF entry, Orientation, in the given byte order, inserted after the
        /// JFIF APP0 segment.
        /// </summary>
        private static byte[] JpegWithOrientation(Bitmap bitmap, bool bigEndian, ushort orientation)
        {
            byte[] jpeg = Encode(bitmap, ImageFormat.Jpeg);
            List<byte> tiff = new List<byte>();
            // Writes the low size bytes of value, most significant first when bigEndian; e.g. 274
            // with size 2 gives shifts 8 then 0 big-endian, and 0 then 8 otherwise.
            Action<uint, int> put = (value, size) =>
            {
                for (int i = 0; i < size; i++)
                {
                    int shift = 8 * (bigEndian ? size - 1 - i : i);
                    tiff.Add((byte)(value >> shift));
                }
            };
            // The byte-order mark must agree with the order put uses, or a reader would misread
            // every later field.
            tiff.AddRange(bigEndian ? new byte[] { 0x4D, 0x4D } : new byte[] { 0x49, 0x49 });
            put(42, 2);
            // The first directory starts at offset 8, right after the eight header bytes.
            put(8, 4);
            put(1, 2);
            // One 12-byte entry: tag 274, type 3, count 1, then the two-byte value padded by two
            // zero bytes to fill the four-byte value field.
            put(274, 2);
            put(3, 2);
            put(1, 4);
            put(orientation, 2);
            put(0, 2);
            // A zero next-directory offset ends the chain.
            put(0, 4);

            List<byte> app1 = new List<byte> { 0xFF, 0xE1 };
            // The length field counts itself, the six identifier bytes and the TIFF block, but not
            // the marker; the TIFF block here is 26 bytes, so length is 34.
            int length = 2 + 6 + tiff.Count;
            app1.Add((byte)(length >> 8));
            app1.Add((byte)length);
            app1.AddRange(new byte[] { 0x45, 0x78, 0x69, 0x66, 0, 0 });
            app1.AddRange(tiff);

            // The splice below assumes the encoder writes a start marker followed directly by
            // APP0.
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }, new[] { jpeg[0], jpeg[1], jpeg[2], jpeg[3] });
            // APP0's big-endian length includes its own two bytes, so with length 16 the segment
            // ends at 4 + 16 = 20, where APP1 goes.
            int afterApp0 = 4 + (jpeg[4] << 8 | jpeg[5]);
            List<byte> result = new List<byte>(jpeg);
            result.InsertRange(afterApp0, app1);
            return result.ToArray();
        }

        [Fact]
        public void CreateThumbnailFitsAndCentresOnTransparentBorder()
        {
            // 400x300 fitted into 200x200 scales to 200x150, leaving 25-pixel transparent bands
            // above and below; (2,27) and (197,172) sit just inside the picture's corners.
            using (Bitmap photo = TwoColours(400, 300))
            using (Bitmap thumbnail = PhotoOps.CreateThumbnail(photo, 200, 200))
            {
                Assert.Equal(new Size(200, 200), thumbnail.Size);
                Assert.Equal(0, thumbnail.GetPixel(100, 10).A);
                Assert.Equal(0, thumbnail.GetPixel(100, 190).A);
                Assert.True(IsRed(thumbnail.GetPixel(2, 27)));
                Assert.True(IsBlue(thumbnail.GetPixel(197, 172)));
                // The source keeps its size and pixels.
                Assert.Equal(new Size(400, 300), photo.Size);
                Assert.True(IsRed(photo.GetPixel(0, 0)));
            }
        }

        [Fact]
        public void CreateThumbnailFromBytesAndBLOB()
        {
            byte[] jpeg;
            using (Bitmap photo = TwoColours(400, 300))
            {
                jpeg = Encode(photo, ImageFormat.Jpeg);
            }

            using (Bitmap thumbnail = PhotoOps.CreateThumbnail(jpeg, 120, 80))
            {
                Assert.Equal(new Size(120, 80), thumbnail.Size);
            }

            byte[] blob = PhotoOps.CreateThumbnailBLOB(jpeg, 120, 80);
            // CreateThumbnailBLOB writes JPEG, while BitmapToBLOB of a thumbnail writes PNG (see
            // the test below).
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { blob[0], blob[1] });
            using (Bitmap decoded = PhotoOps.BitmapFromBLOB(blob))
            {
                Assert.Equal(new Size(120, 80), decoded.Size);
            }
        }

        [Fact]
        public void BLOBRoundTripKeepsSizeAndPixels()
        {
            // PNG is lossless, so pixels can be compared exactly.
            using (Bitmap photo = TwoColours(30, 10))
            using (Bitmap decoded = PhotoOps.BitmapFromBLOB(Encode(photo, ImageFormat.Png)))
            {
                byte[] blob = PhotoOps.BitmapToBLOB(decoded);
                using (Bitmap again = PhotoOps.BitmapFromBLOB(blob))
                {
                    Assert.Equal(new Size(30, 10), again.Size);
                    for (int x = 0; x < 30; x++)
                    {
                        Assert.Equal(photo.GetPixel(x, 5), again.GetPixel(x, 5));
                    }
                }
            }

            // Null in gives null out in both directions.
            Assert.Null(PhotoOps.BitmapFromBLOB(null));
            Assert.Null(PhotoOps.BitmapToBLOB(null));
        }

        [Fact]
        public void BitmapToBLOBWritesThumbnailAsPng()
        {
            using (Bitmap photo = TwoColours(40, 20))
            using (Bitmap thumbnail = PhotoOps.CreateThumbnail(photo, 16, 12))
            {
                byte[] blob = PhotoOps.BitmapToBLOB(thumbnail);
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, new[] { blob[0], blob[1], blob[2], blob[3] });
                using (Bitmap decoded = PhotoOps.BitmapFromBLOB(blob))
                {
                    Assert.Equal(new Size(16, 12), decoded.Size);
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EXIFOrientationSixTurnsUpright(bool bigEndian)
        {
            string path = Path.GetTempFileName();
            try
            {
                using (Bitmap photo = TwoColours(40, 20))
                {
                    File.WriteAllBytes(path, JpegWithOrientation(photo, bigEndian, 6));
                }

                using (Bitmap loaded = new Bitmap(path))
                {
                    using (Bitmap thumbnail = PhotoOps.CreateThumbnail(loaded, 40, 40))
                    {
                        // Orientation 6 turns 40x20 into 20x40, centred in 40x40 with 10-pixel
                        // transparent columns either side, red on top and blue below.
                        Assert.Equal(0, thumbnail.GetPixel(3, 20).A);
                        Assert.True(IsRed(thumbnail.GetPixel(20, 5)));
                        Assert.True(IsBlue(thumbnail.GetPixel(20, 35)));
                    }

                    // Turns the bitmap in place, swapping its size, and drops tag 274 so the turn
                    // is not applied again.
                    PhotoOps.EXIFRotateCorrect(loaded);
                    Assert.Equal(new Size(20, 40), loaded.Size);
                    Assert.DoesNotContain(274, loaded.PropertyIdList);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void CreateThumbnailOfNoImageThrows()
        {
            // Five arbitrary bytes are not an image, so decoding fails and the error carries this
            // prefix.
            Exception e = Assert.ThrowsAny<Exception>(
                () => PhotoOps.CreateThumbnail(new byte[] { 1, 2, 3, 4, 5 }, 10, 10));
            Assert.StartsWith("Unable to create thumbnail.", e.Message);
        }
    }
}
