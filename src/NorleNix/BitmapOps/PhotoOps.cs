/*
 * Converts images between encoded byte arrays, GDI+ Bitmaps and WPF BitmapSources, and builds
 * fixed-size thumbnails. All methods are static and share no state. A thumbnail request goes from
 * bytes through BitmapFromBLOB into CreateThumbnail, which copies the image, applies its EXIF
 * orientation, then scales and centres it. CreateThumbnailBLOB then encodes the result as JPEG.
 * The plain conversion methods return null for null input and rethrow failures as a general
 * Exception whose message adds the cause's message.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using ZXing;
using ZXing.Datamatrix;
using ZXing.Common;
using ZXing.QrCode;
using System.Printing;

namespace NorleNix.BitmapOps
{
    public class PhotoOps
    {
        public static BitmapSource BitmapSourceFromData(byte[] data)
        {
            BitmapSource img = null;

            try
            {
                if (data != null)
                {
                    BitmapImage bitImg = new BitmapImage();
                    using (MemoryStream ms = new MemoryStream(data))
                    {
                        bitImg.BeginInit();
                        // OnLoad makes EndInit read the whole stream into memory, so the image
                        // stays usable after the using block disposes the stream.
                        bitImg.CacheOption = BitmapCacheOption.OnLoad;
                        bitImg.StreamSource = ms;
                        bitImg.EndInit();
                    }
                    img = bitImg;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Cannot load bitmap source from byte array. " + e.Message, e);
            }

            return img;
        }

        public static BitmapSource BitmapSourceFromBitmap(System.Drawing.Bitmap image)
        {
            // PNG is the default because it is lossless and keeps the alpha channel.
            return BitmapSourceFromBitmap(image,
                System.Drawing.Imaging.ImageFormat.Png);
        } // BitmapSourceFromBitmap

        /// <summary>
        /// Encodes the bitmap into memory in the given format and decodes those bytes again as a
        /// WPF BitmapImage; a null image gives null.
        /// </summary>
        public static BitmapSource
            BitmapSourceFromBitmap(System.Drawing.Bitmap image,
            System.Drawing.Imaging.ImageFormat format)
        {
            BitmapSource img = null;

            try
            {
                if (image != null)
                {
                    BitmapImage bitImg = new BitmapImage();
                    using (MemoryStream ms = new MemoryStream())
                    {
                        image.Save(ms, format);
                        // Save leaves the position at the end of the stream, so it is rewound
                        // before decoding; otherwise the decoder would start reading at the end.
                        ms.Seek(0, SeekOrigin.Begin);
                        bitImg.BeginInit();
                        bitImg.CacheOption = BitmapCacheOption.OnLoad;
                        bitImg.StreamSource = ms;
                        bitImg.EndInit();
                    }
                    img = bitImg;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Cannot load bitmap source from byte array. " + e.Message, e);
            }

            return img;
        } // BitmapSourceFromBitmap

        /// <summary>
        /// Decodes image bytes into a GDI+ Bitmap; null data gives null, and bytes that are not an
        /// image raise the wrapped Exception.
        /// </summary>
        public static System.Drawing.Bitmap BitmapFromBLOB(byte[] data)
        {
            System.Drawing.Bitmap image = null;

            try
            {
                if (data != null)
                {
                    // GDI+ needs a bitmap's source stream open for the bitmap's whole life, so the
                    // stream is not disposed.
                    MemoryStream ms = new MemoryStream(data);
                    ms.Seek(0, SeekOrigin.Begin);
                    image = new System.Drawing.Bitmap(ms);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Cannot load bitmap from byte array. " + e.Message, e);
            }

            return image;
        } // BitmapFromBLOB

        /// <summary>
        /// Keeps the decoded format where there is one, so a JPEG loaded with BitmapFromBLOB is
        /// written back as JPEG; a null bitmap gives null.
        /// </summary>
        public static byte[] BitmapToBLOB(System.Drawing.Bitmap bitmap)
        {
            byte[] data = null;

            try
            {
                if (bitmap != null)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // RawFormat keeps the format the bitmap was decoded from; a bitmap created
                        // in memory has no encoder for it, so it is written as PNG.
                        ImageFormat format = ImageFormat.MemoryBmp.Equals(bitmap.RawFormat) ? ImageFormat.Png : bitmap.RawFormat;
                        bitmap.Save(ms, format);
                        ms.Seek(0, SeekOrigin.Begin);
                        data = ms.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Cannot write bitmap to byte array. " + e.Message, e);
            }

            return data;
        } // Bitmap ToBLOB

        /// <summary>
        /// The decoded bitmap can be disposed here because the thumbnail is drawn from a clone.
        /// Null data reaches the other overload as null and fails there with the wrapped exception.
        /// </summary>
        public static Bitmap CreateThumbnail(byte[] inData, int width, int height)
        {
            using (Bitmap inImg = BitmapFromBLOB(inData))
            {
                return CreateThumbnail(inImg, width, height);
            }
        }

        /// <summary>
        /// Always returns JPEG bytes, whatever the input format; the intermediate thumbnail Bitmap
        /// is disposed once encoded.
        /// </summary>
        public static byte[] CreateThumbnailBLOB(byte[] inData, int width, int height)
        {
            byte[] thumbData;
            Bitmap thumbnail = CreateThumbnail(inData, width, height);

            using (MemoryStream ms = new MemoryStream())
            {
                System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.Quality;
                ImageCodecInfo jpgEncoder = GetEncoder(ImageFormat.Jpeg);
                EncoderParameters myEncoderParameters = new EncoderParameters(1);
                // Quality 100 is the highest setting, trading file size for the least compression
                // loss.
                myEncoderParameters.Param[0] = new EncoderParameter(myEncoder, 100L);

                thumbnail.Save(ms, jpgEncoder, myEncoderParameters);
                ms.Seek(0, SeekOrigin.Begin);
                thumbData = ms.ToArray();
            }
            thumbnail.Dispose();

            return thumbData;
        }

        /// <summary>
        /// Fits inImg inside a width by height canvas, keeping its aspect ratio, and the caller
        /// must dispose the result. Width and height must be positive, or the Bitmap constructor
        /// throws and the error is rethrown as a general Exception.
        /// </summary>
        public static Bitmap CreateThumbnail(Bitmap inImg, int width, int height)
        {
            Bitmap outImg;

            try
            {
                // Pixels outside the drawn area keep the new bitmap's initial values, which leaves
                // bands beside or above and below a letterboxed image.
                outImg = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                // RotateFlip changes an image in place, so the orientation fix runs on a clone and
                // the caller's bitmap stays unchanged.
                Bitmap orgnlImg = (Bitmap)inImg.Clone();
                EXIFRotateCorrect(orgnlImg);
                outImg.SetResolution(96.0f, 96.0f);
                int resizedW = 0;
                int resizedH = 0;
                int posX = 0;
                int posY = 0;

                double ratioX = (double)width / orgnlImg.Width;
                double ratioY = (double)height / orgnlImg.Height;
                // The ratios come from the rotated clone, and taking the smaller one makes both
                // sides fit. For example, 400x300 into 100x100 gives ratioX 0.25 and ratioY 0.333,
                // so ratio 0.25 and a 100x75 image. A source smaller than the box is enlarged,
                // because the ratio can exceed 1.
                double ratio = ratioX > ratioY ? ratioY : ratioX;

                resizedW = Convert.ToInt32(orgnlImg.Width * ratio);
                resizedH = Convert.ToInt32(orgnlImg.Height * ratio);

                // Half the leftover space on each axis centres the image: in the example posY is
                // (100 - 75) / 2 = 12.5, which Convert.ToInt32 rounds to even, giving 12.
                posX = Convert.ToInt32((width - (orgnlImg.Width * ratio)) / 2);
                posY = Convert.ToInt32((height - (orgnlImg.Height * ratio)) / 2);

                using (Graphics imgGraph = Graphics.FromImage(outImg))
                {
                    imgGraph.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    // SourceCopy writes the scaled pixels over the canvas instead of blending them
                    // with it.
                    imgGraph.CompositingMode = CompositingMode.SourceCopy;
                    imgGraph.CompositingQuality = CompositingQuality.HighQuality;
                    imgGraph.DrawImage(orgnlImg,
                        new System.Drawing.Rectangle(posX, posY, resizedW, resizedH),
                        new System.Drawing.Rectangle(0, 0, orgnlImg.Width, orgnlImg.Height), GraphicsUnit.Pixel);
                }
                orgnlImg.Dispose();
                return outImg;
            }
            catch (Exception e)
            {
                throw new Exception("Unable to create thumbnail. " + e.Message);
            }
        } // Create Thumbnail

        /// <summary>
        /// Returns the first installed codec whose FormatID equals the format's GUID, or null when
        /// none matches.
        /// </summary>
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        } // Get Encoder

        /// <summary>
        /// Changes img itself: the orientation is applied to the pixels, and the property is then
        /// dropped.
        /// </summary>
        public static void EXIFRotateCorrect(Image img)
        {
            // Property 274 holds the orientation value read below. Images without it, such as
            // bitmaps created in memory, are left untouched. Because the property is removed after
            // correcting, a second call on the same image does nothing.
            if (Array.IndexOf(img.PropertyIdList, 274) > -1)
            {
                // The value is in the EXIF data's byte order; for 1 to 8 only one of its two bytes
                // is not zero.
                byte[] value = img.GetPropertyItem(274).Value;
                var orientation = value[0] | value[1];
                // Values outside 1 to 8 match no case, so the pixels stay as they are, but the
                // property is still removed.
                switch (orientation)
                {
                    case 1:
                        // No rotation required.
                        break;
                    case 2:
                        img.RotateFlip(RotateFlipType.RotateNoneFlipX);
                        break;
                    case 3:
                        img.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        break;
                    case 4:
                        img.RotateFlip(RotateFlipType.Rotate180FlipX);
                        break;
                    case 5:
                        img.RotateFlip(RotateFlipType.Rotate90FlipX);
                        break;
                    case 6:
                        img.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        break;
                    case 7:
                        img.RotateFlip(RotateFlipType.Rotate270FlipX);
                        break;
                    case 8:
                        img.RotateFlip(RotateFlipType.Rotate270FlipNone);
                        break;
                }
                // This EXIF data is now invalid and should be removed.
                img.RemovePropertyItem(274);
            }
        }
    }
}
