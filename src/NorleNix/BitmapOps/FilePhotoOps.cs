/*
 * Reads an image file in fixed-size chunks while publishing progress, decodes it into a frozen WPF
 * bitmap plus a JPEG byte copy, and renders a letterboxed JPEG thumbnail with System.Drawing.
 * LoadPhoto, called directly or through LoadPhotoAsync on the thread pool, clears the previous
 * results and fills a buffer from the file. It then passes one MemoryStream first to createImage
 * and then to createThumbnail, and each of them rewinds the stream before use. CancelLoading
 * clears the shared runLoad flag that the read loop checks, then polls isRunning until the load
 * ends. savePhoto re-encodes Photo to a chosen format beside FilePath, and LoadFromBytes builds
 * Photo from bytes already in memory.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Documents;

namespace NorleNix.BitmapOps
{
    /// <summary>
    /// Notifying setters go through RaisePropertyChanged, while FilePath, ChunkSize, ThumbW and
    /// ThumbH raise nothing when they change.
    /// </summary>
    public class FilePhotoOps : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string FilePath { 
            get => filePath;
            set => filePath = value; 
        }
        public long FileLength { 
            get => length; 
            private set { 
                length = value; 
                RaisePropertyChanged("FileLength"); 
            } 
        }
        public long BytesLoaded
        {
            get => loaded;
            private set 
            {
                loaded = value;
                RaisePropertyChanged("BytesLoaded");
                // ProgressPercent has no setter of its own, so it is announced here because its
                // value is derived from loaded and length.
                RaisePropertyChanged("ProgressPercent");
            }
        }
        /// <summary>
        /// Returns a fraction of 1, not a percentage: 262144 bytes loaded of 1048576 gives 0.25.
        /// </summary>
        public decimal ProgressPercent { get => calcProgress(); }
        public BitmapSource Photo 
        {
            get => _photo;
            set
            {
                _photo = value;
                RaisePropertyChanged("Photo");
            }
        }
        /// <summary>
        /// After LoadPhoto this holds the JPEG bytes re-encoded by createImage, but after
        /// LoadFromBytes it holds the caller's bytes unchanged.
        /// </summary>
        public byte[] PhotoData { 
            get => _photoData;
            set
            {
                _photoData = value;
                RaisePropertyChanged("PhotoData");
            }
        }

        public BitmapSource Thumbnail { 
            get => _thumbnail;
            set 
            {
                _thumbnail = value;
                RaisePropertyChanged("Thumbnail");
            }
        }
        public byte[] ThumbnailData { 
            get => _thumbnailData;
            set 
            {
                _thumbnailData = value;
                RaisePropertyChanged("ThumbnailData");
            }
        }

        /// <summary>
        /// This is the most each Read in LoadPhoto asks for, and each chunk read adds to
        /// BytesLoaded, so smaller values give more frequent progress updates; with zero the first
        /// Read returns 0 and the loop ends with nothing read.
        /// </summary>
        public int ChunkSize { get => chunkSize; set => chunkSize = value; }

        public bool IsRunning { 
            get => isRunning; 
            private set
            {
                isRunning = value;
                RaisePropertyChanged("IsRunning");
            }
        
        }
        /// <summary>
        /// These set the box that LoadPhoto passes to createThumbnail, and the image is scaled to
        /// fit inside it without being stretched.
        /// </summary>
        public int ThumbW { get => _thumbW; set => _thumbW = value; }
        public int ThumbH { get => _thumbH; set => _thumbH = value; }




        private int _thumbW = 1024;
        private int _thumbH = 1024;

        private int chunkSize = 1048576; // 1MB

        private string filePath;
        private long length;
        private long loaded;
        /// <summary>
        /// The read loop in LoadPhoto and CancelLoading may touch this from different threads;
        /// LoadPhoto resets it to true on each call, so a cancel issued before a load begins has no
        /// effect on that load.
        /// </summary>
        private bool runLoad = true;
        /// <summary>
        /// LoadPhotoAsync and LoadFromBytes check this to avoid overlapping work, and CancelLoading
        /// polls it while waiting.
        /// </summary>
        private bool isRunning = false;
        private BitmapSource _photo;
        private byte[] _photoData;
        private BitmapSource _thumbnail;
        private byte[] _thumbnailData;

        public FilePhotoOps()
        {
        }
        public FilePhotoOps(string filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>
        /// Loads photo from stored file path and creates thumbnail
        /// Raises PropertyChanged for Photo and Thumbnail after loading
        /// </summary>
        public async Task LoadPhotoAsync()
        {
            if (!isRunning)
            {
                // Set before the load starts, so that a second call made meanwhile returns.
                IsRunning = true;
                // LoadPhoto runs on a pool thread, so Photo, Thumbnail and every notification are
                // produced off the caller's thread, and exceptions from LoadPhoto surface when the
                // returned task is awaited.
                await Task.Run(() => { LoadPhoto(); });
            }
        }

        public void LoadPhoto(string path)
        {
            // The stored path is replaced before loading, so FilePath names this file even if the
            // load then throws.
            filePath = path;
            LoadPhoto();
        }

        /// <summary>
        /// Loads photo from stored file path and creates thumbnail
        /// Raises PropertyChanged for Photo and Thumbnail after loading
        /// </summary>
        public void LoadPhoto()
        {
            //clear current stuffs
            Photo = null;
            PhotoData = null;
            Thumbnail = null;
            ThumbnailData = null;
            // Resetting FileLength and BytesLoaded to zero brings ProgressPercent back to 0 before
            // the new file is read.
            FileLength = 0;
            BytesLoaded = 0;
            runLoad = true;

            try
            {
                // Setting it here as well as in LoadPhotoAsync marks synchronous callers as
                // running too, and the finally block resets it whether loading succeeds or throws.
                IsRunning = true;
                if (filePath != null)
                {
                    FileInfo fi = new FileInfo(filePath);
                    if (fi.Exists)
                    {
                        FileLength = fi.Length;
                        using (FileStream fs = fi.OpenRead())
                        {
                            int cnt = 0;
                            int offset = 0;
                            int cs = ChunkSize;
                            int rem = (int)fi.Length;
                            byte[] img = new byte[fi.Length];
                            while (runLoad)
                            {
                                // Each Read asks for at most the bytes still missing: a 2.5 MB
                                // file with the 1 MB default is read as 1 MB, 1 MB and 0.5 MB,
                                // then rem is 0, the next Read returns 0 and the loop breaks. A
                                // short Read is absorbed by offset and rem.
                                cnt = fs.Read(img, offset, cs <= rem ? cs : rem);
                                if (cnt == 0)
                                {
                                    break;
                                }
                                offset += cnt;
                                rem -= cnt;
                                BytesLoaded += cnt;
                            }

                            // Decoding happens only when the loop reached the end of the file, so
                            // a cancelled load skips both createImage and createThumbnail.
                            if (runLoad)
                            {
                                // One stream serves both decoders, and each callee seeks to the
                                // start first because the previous reader leaves the position
                                // wherever it stopped.
                                using (MemoryStream strimg = new MemoryStream(img))
                                {
                                    //Load
                                    createImage(strimg);

                                    //create a thumbnail
                                    createThumbnail(strimg, _thumbW, _thumbH);
                                }
                            }
                            else
                            {
                                // After a cancel the partly filled buffer is dropped, and the
                                // photo and thumbnail properties stay null.
                                PhotoData = null;
                                Photo = null;
                            }

                        }
                    }
                    else
                    {
                        // A missing file or a null path becomes an exception that the catch below
                        // wraps like any other failure.
                        throw new InvalidOperationException(string.Format("File \"{0}\" not found.", filePath));
                    }

                }
                else
                {
                    throw new InvalidOperationException("File path not set.");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including those already wrapped by createImage or
                // createThumbnail, is rethrown with this prefix and the original as
                // InnerException.
                throw new Exception(string.Format("Photo loading failed with exception: {0}", ex.Message), ex);
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Decodes the buffer into a BitmapImage and stores a JPEG re-encoding of it in PhotoData,
        /// so PhotoData is JPEG whatever format the file had.
        /// </summary>
        private void createImage(MemoryStream strimg)
        {
            try
            {
                strimg.Seek(0, SeekOrigin.Begin);
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                // With OnLoad the whole stream is decoded during EndInit, so the bitmap no longer
                // needs strimg once LoadPhoto's using block disposes it.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                // Embedded color profiles are ignored, so the pixels are taken as stored.
                bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bi.StreamSource = strimg;
                bi.EndInit();

                //save the image as JPEG in data buffer
                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                encoder.QualityLevel = 90;
                encoder.Frames.Add(BitmapFrame.Create(bi));

                using (MemoryStream ms = new MemoryStream())
                {
                    encoder.Save(ms);
                    ms.Seek(0, SeekOrigin.Begin);
                    PhotoData = ms.ToArray();
                }
                // Frozen so that the UI thread can use an image decoded on the loading thread.
                bi.Freeze();
                Photo = bi;
            }
            catch (Exception ex)
            {
                // The new exception carries only the message text of the original, and LoadPhoto
                // then wraps it again.
                throw new Exception("Unable to process image. " + ex.Message);
            }
        }

        /// <summary>
        /// Writes Photo next to FilePath in the requested format and replaces the path's extension;
        /// only Jpeg, Png and Bmp are accepted, and any other format throws.
        /// </summary>
        public void savePhoto(ImageFormat format)
        {
            try
            {
                if (Photo != null)
                {
                    if (filePath != null)
                    {
                        // The check uses the directory of the full path, so a relative FilePath is
                        // resolved against the current directory.
                        if (System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filePath))))
                        {
                            BitmapEncoder encoder = null;
                            string extension = null;

                            //select encoder
                            if (ImageFormat.Jpeg.Equals(format))
                            {
                                encoder = new JpegBitmapEncoder();
                                (encoder as JpegBitmapEncoder).QualityLevel = 90;
                                extension = "jpg";
                            }
                            else if (ImageFormat.Png.Equals(format))
                            {
                                encoder = new PngBitmapEncoder();
                                extension = "png";
                            }
                            else if (ImageFormat.Bmp.Equals(format))
                            {
                                encoder = new BmpBitmapEncoder();
                                extension = "bmp";
                            }
                            else
                            {
                                throw new Exception("Format not supported.");
                            }

                            //update extension
                            filePath = Path.ChangeExtension(filePath, extension);

                            //save photo
                            using (FileStream img = new FileStream(filePath, FileMode.Create))
                            {
                                // FileMode.Create above overwrites any existing file of that name.
                                encoder.Frames.Add(BitmapFrame.Create(Photo));
                                encoder.Save(img);
                            }

                        }
                        else
                        {
                            throw new Exception("Directory not found.");
                        }
                    }
                    else
                    {
                        throw new Exception("Path not provided.");
                    }
                }
                else
                {
                    throw new Exception("Photo not loaded.");
                }
            }
            catch (Exception ex)
            {
                // As elsewhere in the class, only the message text of the original exception is
                // carried over.
                throw new Exception("Unable to save image. " + ex.Message);
            }
        }


        public void createThumbnail(MemoryStream strimg, int width, int height)
        {
            try
            {
                strimg.Seek(0, SeekOrigin.Begin);
                // Draw the source image scaled as required onto drawing context
                Bitmap bm = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                System.Drawing.Image source = System.Drawing.Image.FromStream(strimg);
                // The source goes through PhotoOps.EXIFRotateCorrect before its Width and Height
                // are read below, so the ratios use its dimensions after that call.
                PhotoOps.EXIFRotateCorrect(source);
                // At 96 DPI the thumbnail's size in WPF device-independent units equals its size
                // in pixels.
                bm.SetResolution(96, 96);
                int resizedW = 0;
                int resizedH = 0;
                int posX = 0;
                int posY = 0;

                double wratio = (double)width / source.Width;
                double hratio = (double)height / source.Height;
                // Taking the smaller ratio fits the whole image inside the box: a 4000x3000 source
                // in 1024x1024 gives wratio 0.256 and hratio about 0.341, so ratio is 0.256, the
                // image is 1024x768, posX is 0 and posY is 128, which centres it vertically.
                double ratio = wratio > hratio ? hratio : wratio;  // choose smaller ratio as overall ratio

                resizedW = Convert.ToInt32(source.Width * ratio);
                resizedH = Convert.ToInt32(source.Height * ratio);
                posX = Convert.ToInt32((width - source.Width * ratio) / 2);
                posY = Convert.ToInt32((height - source.Height * ratio) / 2);


                using (Graphics gra = System.Drawing.Graphics.FromImage(bm))
                {
                    gra.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    // SourceCopy writes the scaled pixels over the canvas instead of blending them
                    // with it.
                    gra.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    gra.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

                    gra.DrawImage(source, new Rectangle(posX, posY, resizedW, resizedH),
                    new Rectangle(0, 0, source.Width, source.Height), System.Drawing.GraphicsUnit.Pixel);
                }

                // Get image codec and set encoder parameters for quality
                System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Quality;
                ImageCodecInfo ici = GetEncoder(System.Drawing.Imaging.ImageFormat.Jpeg);
                EncoderParameters encParams = new EncoderParameters(1);
                // Quality 90 matches the level createImage uses for PhotoData.
                encParams.Param[0] = new EncoderParameter(encoder, 90L);

                // Save Thumbnail as Jpeg data buffer
                using (MemoryStream ms = new MemoryStream())
                {
                    bm.Save(ms, ici, encParams);
                    ms.Seek(0, SeekOrigin.Begin);
                    ThumbnailData = ms.ToArray();

                    ms.Seek(0, SeekOrigin.Begin);

                    //  Load it as a media image source, set a property on ViewModel so view can load it
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    // With OnLoad the pixels are copied during EndInit, so the thumbnail stays
                    // valid after ms is disposed, and Freeze lets other threads read it.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    bi.StreamSource = ms;
                    bi.EndInit();
                    bi.Freeze();
                    Thumbnail = bi;
                }
                bm.Dispose();
                source.Dispose();
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to create thumbnail. " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first codec whose FormatID matches the format's Guid, or null when none
        /// matches.
        /// </summary>
        private ImageCodecInfo GetEncoder(ImageFormat format)
        {
            //get list of codecs
            ImageCodecInfo[] stock = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo item in stock)
            {
                if (item.FormatID == format.Guid)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Asks the read loop to stop, then blocks the calling thread and checks isRunning once a
        /// second for up to 1000 checks, throwing if a load is still running after that. The loop
        /// sees the flag only between chunks, and a cancel made during decoding waits for
        /// createImage and createThumbnail to finish. With nothing loading it returns at once.
        /// </summary>
        public void CancelLoading()
        {
            runLoad = false;
            int max = 1000; 
            while (isRunning && max-- > 0)
            {
                System.Threading.Thread.Sleep(1000);
            }
            if (IsRunning) throw new Exception("Cannot stop loading.");
        }

        /// <summary>
        /// Load the underlying MediaSource <code>Photo</code> to MemoryStream from byte[] and off load it from Bitmap (decoding) 
        /// makes it available to View to get data
        /// </summary>
        public void LoadFromBytes(byte[] imageData)
        {
            // Decodes bytes already in memory instead of reading a file; it does nothing while a
            // load is marked running, and it makes no thumbnail.
            try
            {
                if (!isRunning)
                {
                    // The field is set directly, so no IsRunning notification is raised for this
                    // work.
                    isRunning = true;
                    BitmapImage bi;
                    using (MemoryStream ms = new MemoryStream(imageData))
                    {
                        bi = new BitmapImage();
                        bi.BeginInit();
                        // OnLoad lets ms be disposed at the end of the using block while bi is
                        // still in use.
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.StreamSource = ms;
                        bi.EndInit();
                    }
                    Photo = bi;
                    // The bytes are kept as given, not re-encoded, so PhotoData may be in any
                    // format the decoder accepted.
                    PhotoData = imageData;
                    isRunning = false;
                }
            }
            catch (Exception ex)
            {
                // On failure Photo is cleared and the running flag released before the exception
                // goes back to the caller, while PhotoData keeps its earlier value.
                Photo = null;
                isRunning = false;
                throw ex;
            }

        }

        private decimal calcProgress()
        {
            decimal progress = new decimal();
            // When no file length is known, before a load or after a reset, progress is 0 rather
            // than the result of dividing by zero.
            if (length == 0) return progress;
            progress = (decimal)loaded / length;
            return progress;
        }

        private void RaisePropertyChanged(string propname)
        {
            // Copying the delegate to a local keeps the null check and the calls on the same
            // handler list, even if handlers are added or removed meanwhile.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                // Handlers run asynchronously on the thread pool, so subscribers get notifications
                // on another thread. These can arrive after the setter returns, and in any order.
                // BeginInvoke takes a delegate with a single target, so each handler is started
                // on its own.
                foreach (PropertyChangedEventHandler target in handler.GetInvocationList())
                {
                    // Each handler gets its own PropertyChangedEventArgs and passes itself as
                    // state, which the callback needs to complete the call.
                    target.BeginInvoke(this, new PropertyChangedEventArgs(propname), new AsyncCallback(RaisePropertyChangedCallback), target);
                }
            }
        }
        private void RaisePropertyChangedCallback(IAsyncResult ar)
        {
            PropertyChangedEventHandler handler =
                (PropertyChangedEventHandler)ar.AsyncState;
            // EndInvoke completes the asynchronous call on the pool thread and rethrows there any
            // exception the handler raised.
            handler.EndInvoke(ar);
        }


    }
}
