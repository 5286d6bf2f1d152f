/*
 * Holds one Bitmap and resizes, rotates, recolors, deskews and encodes it in place. Loads go
 * through the Img setter, which also caches width, height and horizontal DPI. The row-scan and
 * deskew code read the cached _width and _height, which stay correct because the methods that
 * assign _image directly keep its pixel size. Deskewing runs DeskewImage, GetSkewAngle, Calc
 * (which fills the cHMatrix vote table from dark pixels with lighter pixels below them), GetTop
 * (which picks the strongest cells), and then RotateImage. A bitmap must be loaded before the
 * resize, rotate, convert and deskew methods, and Dispose releases it.
 */
using System;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;

namespace WelneDex
{
    public class WSImage : IDisposable
    {
        #region Enums
        /// <summary>
        /// GetEncoder maps each value to a codec format; PSD has no case and gets the JPEG default.
        /// </summary>
        public enum ImageExt
        {
            BMP,
            JPEG,
            GIF,
            TIFF,
            PNG,
            ICO,
            WMF,
            PSD
        }
        /// <summary>
        /// Read by RotatImage; NOCHANGE matches no case and leaves the pixels as they are.
        /// </summary>
        public enum FluencyImageRotation
        {
            NOCHANGE,
            ROTATE90,
            ROTATE180,
            ROTATE270,
            FLIPHORIZONTAL,
            FLIPVERTICAL
        }
        #endregion
        #region Variables
        private Bitmap _image;
        /// <summary>
        /// Cached by the Img setter; the line scans and Hough tables size their loops from these,
        /// not from _image.
        /// </summary>
        private int _width;
        private int _height;
        private float _currentDPI;

        #endregion
        #region Properties

        /// <summary>
        /// Setting stores the given bitmap itself, not a copy, and refreshes the cached size and
        /// DPI from it.
        /// </summary>
        public Bitmap Img
        {
            get { return _image; }
            set
            {
                _image = value;
                _width = value.Width;
                _height = value.Height;
                _currentDPI = value.HorizontalResolution;
            }
        }

        #endregion
        #region Methods
        #region Load and Save Methods

        public void LoadImage(Image img)
        {
            // new Bitmap(img) draws a separate copy, so the caller may dispose img afterwards.
            this.Img = new Bitmap(img);
        }

        public void LoadImage(Bitmap img)
        {
            this.Img = new Bitmap(img);
        }

        public void LoadImage(string filename)
        {
            try
            {
                // Any failure is swallowed and the current image stays as it was. The file is
                // copied into a stream that stays open, since GDI+ reads from it for the image's
                // lifetime.
                using (var fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    var memoryStream = new MemoryStream();
                    fileStream.CopyTo(memoryStream);
                    memoryStream.Position = 0;
                    var img = Image.FromStream(memoryStream);
                    // Image.FromStream can return a Metafile, for example from WMF data; any
                    // result that is not a Bitmap is redrawn into a new Bitmap.
                    var bitmap = img as Bitmap;
                    if (bitmap == null)
                        bitmap = new Bitmap(img);

                    this.Img = bitmap;
                }
            }
            catch (Exception)
            {

            }
        }
        public void LoadImage(byte[] data)
        {
            try
            {
                // A failed decode is swallowed and the current image is left unchanged. The stream
                // stays open, since GDI+ reads from it for the bitmap's lifetime.
                this.Img = new Bitmap(new MemoryStream(data));
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// The stream must stay open while this bitmap is held, since GDI+ reads from it for the
        /// bitmap's lifetime. A failed decode leaves the current image unchanged.
        /// </summary>
        public void LoadImage(MemoryStream stream)
        {
            try
            {
                this.Img = new Bitmap(stream);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns the held instance, not a copy; ResizeImage later disposes it, so a reference
        /// kept from here stops being usable.
        /// </summary>
        public Image GetImage()
        {
            return _image;
        }

        public Bitmap GetBitmap()
        {
            return _image;
        }

        /// <summary>
        /// perc is the encoder quality, with -1 meaning 100. For TIFF the single parameter slot is
        /// replaced by a compression setting, so no quality is sent. Any exception returns false.
        /// </summary>
        public bool SaveImage(string filename, ImageExt format, int perc)
        {
            try
            {
                var codecInfo = GetEncoder(format);
                var quality = System.Drawing.Imaging.Encoder.Quality;

                if (perc == -1)
                    perc = 100;

                long perc2 = perc;

                var myEncoderParameters = new EncoderParameters(1);
                var myEncoderParameter = new EncoderParameter(quality, perc2);
                myEncoderParameters.Param[0] = myEncoderParameter;

                if (format == ImageExt.TIFF)
                {
                    myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, 6L);
                }

                // The image is encoded before an existing file is deleted, so a failed encode
                // leaves the file as it was. If the delete fails, the write still goes ahead and
                // may overwrite the file.
                var encoded = new MemoryStream();
                _image.Save(encoded, codecInfo, myEncoderParameters);
                if (File.Exists(filename))
                {
                    try
                    {
                        File.Delete(filename);
                    }
                    catch
                    {
                        // just continue cuz we couldn't delete it but maybe we can still write over it
                    }
                }

                File.WriteAllBytes(filename, encoded.ToArray());

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The extension is matched exactly, so ".JPG", ".jpeg" and unknown extensions fall back to
        /// JPEG; ".tif" and ".tiff" both give TIFF.
        /// </summary>
        public bool SaveImage(string filename, int perc)
        {
            var fileExtension = GetImageExtension(Path.GetExtension(filename));
            return SaveImage(filename, fileExtension, perc);
        }

        /// <summary>
        /// Encodes a fresh copy of the held bitmap. Unlike SaveImage, TIFF keeps the quality
        /// parameter, and exceptions reach the caller.
        /// </summary>
        public byte[] GetImageBytes(ImageExt format, int perc)
        {
            byte[] returnArray = null;

            var codecInfo = GetEncoder(format);
            var quality = System.Drawing.Imaging.Encoder.Quality;

            if (perc == -1)
                perc = 100;

            long perc2 = perc;

            var myEncoderParameters = new EncoderParameters(1);
            var myEncoderParameter = new EncoderParameter(quality, perc2);
            myEncoderParameters.Param[0] = myEncoderParameter;


            using (var memoryImage = new Bitmap(_image))
            {
                using (var stream = new MemoryStream())
                {
                    memoryImage.Save(stream, codecInfo, myEncoderParameters);
                    returnArray = stream.ToArray();
                }
            }

            return returnArray;
        }

        /// <summary>
        /// Looks up the codec by format GUID among those returned by GetImageDecoders; null is
        /// returned when none matches.
        /// </summary>
        private ImageCodecInfo GetEncoder(ImageExt format)
        {
            ImageCodecInfo returnEncoder = null;

            var codecFormat = ImageFormat.Jpeg;
            switch (format)
            {
                case ImageExt.JPEG:
                    codecFormat = ImageFormat.Jpeg;
                    break;
                case ImageExt.BMP:
                    codecFormat = ImageFormat.Bmp;
                    break;
                case ImageExt.PNG:
                    codecFormat = ImageFormat.Png;
                    break;
                case ImageExt.TIFF:
                    codecFormat = ImageFormat.Tiff;
                    break;
                case ImageExt.WMF:
                    codecFormat = ImageFormat.Wmf;
                    break;
                case ImageExt.GIF:
                    codecFormat = ImageFormat.Gif;
                    break;
                case ImageExt.ICO:
                    codecFormat = ImageFormat.Icon;
                    break;
            }

            foreach (var i in ImageCodecInfo.GetImageDecoders())
            {
                if (i.FormatID == codecFormat.Guid)
                {
                    returnEncoder = i;
                    break;
                }
            }

            return returnEncoder;
        }
        private ImageExt GetImageExtension(string fileExtension)
        {
            var codecFormat = ImageExt.JPEG;

            switch (fileExtension)
            {
                case ".jpg":
                    codecFormat = ImageExt.JPEG;
                    break;
                case ".bmp":
                    codecFormat = ImageExt.BMP;
                    break;
                case ".png":
                    codecFormat = ImageExt.PNG;
                    break;
                case ".tiff":
                case ".tif":
                    codecFormat = ImageExt.TIFF;
                    break;
                case ".wmf":
                    codecFormat = ImageExt.WMF;
                    break;
                case ".gif":
                    codecFormat = ImageExt.GIF;
                    break;
                case ".ico":
                    codecFormat = ImageExt.ICO;
                    break;
            }

            return codecFormat;
        }

        #endregion
        #region ResizeSettings
        /// <summary>
        /// Scales to fit inside width by height, keeping the aspect ratio. For 4000x3000 into
        /// 800x800, the height step gives 1066x800, then the width step gives 800x600. ResizeImage
        /// is called even when nothing changes, which redraws at the same size.
        /// </summary>
        public void SetMaxImageSize(int width, int height)
        {
            var img_Height = _image.Height;
            var img_Width = _image.Width;

            if (_image.Height > height)
            {
                img_Width = (int)(((double)height / (double)_image.Height) * (double)_image.Width);
                img_Height = height;
            }

            if (img_Width > width)
            {
                img_Height = (int)(((double)width / (double)_image.Width) * (double)_image.Height);
                img_Width = width;
            }

            ResizeImage(img_Width, img_Height);
        }

        /// <summary>
        /// When either side is below minParameter, the image is scaled so the shorter side equals
        /// it. A 50x200 image with minimum 100 takes the else branch: height 100/50*200 = 400 and
        /// width 100, giving 100x400.
        /// </summary>
        public void SetMinImageSize(int minParameter)
        {
            if (_image == null)
                return;

            var img_Height = _image.Height;
            var img_Width = _image.Width;

            if (_image.Height < minParameter || _image.Width < minParameter)
            {
                if (_image.Height < _image.Width)
                {
                    img_Width = ((int)((minParameter / (double)_image.Height) * (double)_image.Width));
                    img_Height = minParameter;
                }
                else
                {
                    img_Height = ((int)((minParameter / (double)_image.Width) * (double)_image.Height));
                    img_Width = minParameter;
                }
                ResizeImage(img_Width, img_Height);
            }
        }

        /// <summary>
        /// Changes only the DPI metadata; the pixels stay.
        /// </summary>
        public void SetResolution(float dpi)
        {
            if (_image != null)
            {
                _image.SetResolution(dpi, dpi);
                _currentDPI = dpi;
            }
        }

        /// <summary>
        /// The DPI is set after the resize because resizing replaces the bitmap with a new one.
        /// </summary>
        public void ResizeImage(int width, int height, float dpi)
        {
            ResizeImage(width, height);
            SetResolution(dpi);
        }

        /// <summary>
        /// This resizes the image
        /// </summary>
        /// <param name="width">width in pixels of the final image</param>
        /// <param name="height">height in pixels of the final image</param>
        public void ResizeImage(int width, int height)
        {
            // Draws the old image scaled into a new bitmap with bicubic interpolation, disposes
            // the old one, and stores a copy of the result through Img, which updates the cached
            // size. Failures are swallowed, such as the error a zero width or height raises.
            try
            {
                using (System.Drawing.Image resizedImage = new Bitmap(width, height))
                {
                    using (Graphics resizedImageGraphicsImage = Graphics.FromImage(resizedImage))
                    {
                        resizedImageGraphicsImage.SmoothingMode = SmoothingMode.HighQuality;
                        resizedImageGraphicsImage.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        resizedImageGraphicsImage.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        resizedImageGraphicsImage.DrawImage(_image, 0, 0, width, height);
                    }

                    _image.Dispose();
                    Img = new Bitmap(resizedImage);
                }
            }
            catch { }
        }
        #endregion
        #region Rotation
        public void RotateImage(float angle)
        {
            // Rotates about the top-left corner on a white canvas of the same size, so parts
            // turned outside the frame are cut off and uncovered areas are white. The result is
            // cloned back into the original pixel format.
            using (var img = new Bitmap(_image.Width, _image.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            {
                if (_image.HorizontalResolution > 0 && _image.VerticalResolution > 0)
                    img.SetResolution(_image.HorizontalResolution, _image.VerticalResolution);

                using (var gg = Graphics.FromImage(img))
                {
                    try
                    {
                        gg.FillRectangle(Brushes.White, 0, 0, _image.Width, _image.Height);
                        gg.RotateTransform(angle);
                        gg.DrawImage(_image, 0, 0);
                    }
                    catch {}
                }

                _image = img.Clone(new System.Drawing.Rectangle(0, 0, _image.Width, _image.Height), _image.PixelFormat);
            }
        }

        public void RotatImage(FluencyImageRotation rotation)
        {
            switch (rotation)
            {
                case FluencyImageRotation.ROTATE90:
                    _image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    break;
                case FluencyImageRotation.ROTATE270:
                    _image.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    break;
                case FluencyImageRotation.ROTATE180:
                    _image.RotateFlip(RotateFlipType.Rotate180FlipNone);
                    break;
                case FluencyImageRotation.FLIPHORIZONTAL:
                    _image.RotateFlip(RotateFlipType.RotateNoneFlipX);
                    break;
                case FluencyImageRotation.FLIPVERTICAL:
                    // Rotate180FlipX gives the same result as a vertical flip.
                    _image.RotateFlip(RotateFlipType.Rotate180FlipX);
                    break;
            }
            // Set again through Img, so the stored size follows a 90 or 270 degree turn.
            Img = _image;

        }
        #endregion
        #region Image Manipulation
        public void ConvertBlackWhite()
        {
            try
            {
                // Draws the image onto itself through a matrix that sets red, green and blue each
                // to 0.3R + 0.59G + 0.11B and keeps alpha; pure red becomes a grey near 77.
                // Graphics.FromImage throws for indexed formats, and the catch then leaves the
                // image unchanged.
                using (Graphics gg = Graphics.FromImage(_image))
                {
                    ColorMatrix cm_greyscale = new ColorMatrix(new float[][]{
                                                                        new float[]{.3f,.3f,.3f,0,0},
                                                                        new float[]{.59f,.59f,.59f,0,0},
                                                                        new float[]{.11f,.11f,.11f,0,0},
                                                                        new float[]{0,0,0,1,0},
                                                                        new float[]{0,0,0,0,1}});
                    ImageAttributes ia_greyscale = new ImageAttributes();
                    ia_greyscale.SetColorMatrix(cm_greyscale);
                    gg.DrawImage(_image, new Rectangle(0, 0, _image.Width, _image.Height), 0, 0, _image.Width, _image.Height, GraphicsUnit.Pixel, ia_greyscale);
                }
            }
            catch { }
        }

        public void ConvertGrayscale()
        {
            // Uses the same matrix as ConvertBlackWhite, but draws into a new 32bpp canvas and
            // clones the result back into the original pixel format.
            using (var img = new Bitmap(_image.Width, _image.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            {
                if (_image.HorizontalResolution > 0 && _image.VerticalResolution > 0)
                    img.SetResolution(_image.HorizontalResolution, _image.VerticalResolution);

                using (Graphics gg = Graphics.FromImage(img))
                {
                    ColorMatrix cm_greyscale = new ColorMatrix(new float[][]{
                                                                        new float[]{.3f,.3f,.3f,0,0},
                                                                        new float[]{.59f,.59f,.59f,0,0},
                                                                        new float[]{.11f,.11f,.11f,0,0},
                                                                        new float[]{0,0,0,1,0},
                                                                        new float[]{0,0,0,0,1}});
                    ImageAttributes ia_greyscale = new ImageAttributes();
                    ia_greyscale.SetColorMatrix(cm_greyscale);
                    gg.DrawImage(_image, new Rectangle(0, 0, _image.Width, _image.Height), 0, 0, _image.Width, _image.Height, GraphicsUnit.Pixel, ia_greyscale);
                }

                _image = img.Clone(new System.Drawing.Rectangle(0, 0, _image.Width, _image.Height), _image.PixelFormat);
            }
        }

        public void ConvertTo32bppPArgb()
        {
            // Cloning with a new format converts the pixels; an image already in that format is
            // kept as it is.
            if (_image.PixelFormat != PixelFormat.Format32bppPArgb)
                _image = _image.Clone(new Rectangle(0, 0, _image.Width, _image.Height), PixelFormat.Format32bppPArgb);
        }

        public void ConvertTo24bppPrgb()
        {
            if (_image.PixelFormat != PixelFormat.Format24bppRgb)
                _image = _image.Clone(new Rectangle(0, 0, _image.Width, _image.Height), PixelFormat.Format24bppRgb);
        }

        public void ConvertTo1bpp()
        {
            // new Bitmap(Image) gives a 32bpp ARGB copy, so every source pixel below takes four
            // bytes, as the x * 4 indexing needs.
            if (_image.PixelFormat != PixelFormat.Format32bppPArgb)
                _image = new Bitmap(_image);

            //lock the original data
            var originaldata = _image.LockBits(new Rectangle(0, 0, _image.Width, _image.Height), ImageLockMode.ReadOnly, _image.PixelFormat);

            //create the new image container
            using (var copy = new Bitmap(_image.Width, _image.Height, PixelFormat.Format1bppIndexed))
            {
                //lock the new image
                var cpydata = copy.LockBits(new Rectangle(0, 0, copy.Width, copy.Height), ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);

                for (int y = 0; y < _image.Height; y++)
                {
                    for (int x = 0; x < _image.Width; x++)
                    {
                        //get your index
                        var index = y * originaldata.Stride + x * 4;//PixelFormat.Format32bppArgb; pixel [argb = index 0,1,2,3]

                        // Pixel bytes lie in blue, green, red, alpha order, so +2 is red. Pixels
                        // with HSL brightness above 0.5 get bit 1 and the rest stay 0. For (200,
                        // 100, 50) the brightness is (200 + 50) / 2 / 255, about 0.49, so the bit
                        // stays 0.
                        if ((Color.FromArgb(System.Runtime.InteropServices.Marshal.ReadByte(originaldata.Scan0, index + 2),
                                                System.Runtime.InteropServices.Marshal.ReadByte(originaldata.Scan0, index + 1),
                                                System.Runtime.InteropServices.Marshal.ReadByte(originaldata.Scan0, index + 0)).GetBrightness()) > 0.5)
                        {
                            SetIndexedPixel(x, y, cpydata, true);
                        }
                    }
                }

                //Unlock the new image
                copy.UnlockBits(cpydata);

                //unlock the original image
                _image.UnlockBits(originaldata);
                // The clone keeps the 1bpp result alive after the using block ends, and Img
                // refreshes the cache.
                Img = (Bitmap)copy.Clone();
            }
        }

        #region Lower level callers
        /// <summary>
        /// This sets the pixel as an index
        /// </summary>
        /// <param name="x">pos x</param>
        /// <param name="y">pos y</param>
        /// <param name="bmd">bitmapdata of the new and empty bitmap</param>
        /// <param name="pixel">the pixel to set, when true its the end color</param>
        private void SetIndexedPixel(int x, int y, System.Drawing.Imaging.BitmapData bmd, bool pixel)
        {
            // Eight pixels share a byte, leftmost in the high bit. For x = 10 the byte is at y *
            // Stride + 1 and the mask is 0x80 >> 2 = 0x20. Setting ORs the bit in; clearing ANDs
            // with the inverted mask.
            int index = y * bmd.Stride + (x >> 3);
            byte p = System.Runtime.InteropServices.Marshal.ReadByte(bmd.Scan0, index);
            byte mask = (byte)(0x80 >> (x & 0x7));
            if (pixel)
                p |= mask;
            else
                p &= (byte)(mask ^ 0xff);

            System.Runtime.InteropServices.Marshal.WriteByte(bmd.Scan0, index, p);
        }
        #endregion

        #endregion
        #region Dispose

        /// <summary>
        /// Exceptions are swallowed, so Dispose with no loaded image does not throw.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _image.Dispose();
            }
            catch { }
        }
        #endregion
        #region HitandMissFilter

        /// <summary>
        /// This is for missfed images where we want to fix width maybe I do not know
        /// </summary>
        public bool ShouldHitandMissFilter()
        {
            //Hit and Miss Filter blur Image in OCV but we don't have that here so we are gonna hack at this for early detection
            ConvertTo32bppPArgb();
            // The ConvertTo32bppPArgb call above replaces the held image. The copy's bytes are
            // read into an array so IsBlack can index them, and the row scores from GetLineAverage
            // are summed over rows that score above zero.
            using (var img = new Bitmap(_image))
            {
                // Lock the bitmap's bits.  
                Rectangle rect = new Rectangle(0, 0, _image.Width, _image.Height);
                BitmapData bmpData = img.LockBits(rect, ImageLockMode.ReadOnly, img.PixelFormat);

                int bytes = bmpData.Stride * bmpData.Height;
                byte[] rgbValues = new byte[bytes];

                // Copy the RGB values into the array.
                System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, rgbValues, 0, bytes);
                int stride = bmpData.Stride;

                int chars = 0;
                int total = 0;
                int numChars = 0;
                for (int y = 0; y < _height; y++)
                {
                    chars = GetLineAverage(rgbValues, y, stride);

                    if (chars > 0)
                    {
                        numChars++;
                        total += chars;
                    }
                }

                int avgChars = numChars > 0 ? total / numChars : 0;

                img.UnlockBits(bmpData);
            }

            return true;

        }

        /// <summary>
        /// Scores a row by how many tenths of the width are dark. For width 1000 and 250 dark
        /// pixels, 250 / 100 = 2.5, and Convert.ToInt32 rounds half to even, giving 2. Rows with no
        /// more than a tenth dark score 0.
        /// </summary>
        private int GetLineAverage(byte[] data, int y, int stride)
        {
            int numChars = 0;
            for (int x = 0; x < this._width; x++)
            {
                if (IsBlack(data, x, y, stride))
                    numChars++;
            }

            if (numChars > (.1 * _width))
            {
                return System.Convert.ToInt32(numChars / (.1 * _width));
            }
            else
            {
                return 0;
            }
        }
        #endregion
        #region Image Deskew

        private double cAlphaStart = -20;
        //start angle
        private double cAlphaStep = 0.2;

        //step angle
        private int cSteps = 200;
        //angle step count; (-20° - 19,8°)

        private double cDStep = 1;

        //d step


        #region Properties
        public double GetAlpha(int Index)
        {
            // Index 0 gives -20 degrees, 100 gives 0, and 199 gives 19.8.
            return (cAlphaStart + (Index * cAlphaStep));
        }
        #endregion
        #region helperMethods
        public void DeskewImage()
        {
            //Calculate skew angle
            float angle = (float)GetSkewAngle();
            // The measured skew is negated so the rotation undoes it; corrections of 0.1 degree or
            // less are skipped.
            float correctionAngle = angle * -1;

            //Deskew the image
            if (Math.Abs(correctionAngle) > 0.1)
                RotateImage(correctionAngle);
        }
        /// <summary>
        /// Returns the mean angle in degrees of the 20 strongest accumulator cells, each a
        /// candidate line direction.
        /// </summary>
        public double GetSkewAngle()
        {
            HougLine[] hl;
            int i;
            double Result;
            int Count;

            //Make the Calculation
            Calc();

            hl = GetTop(20);
            //Calculate average angle
            Result = 0.0;
            Count = 0;
            for (i = 0; i <= 19; i++)
            {
                Result += hl[i].Alpha;
                Count += 1;
            }

            //Return the average angle of all lines
            return (Result / Count);
        }
        private HougLine[] GetTop(int Count)
        {
            HougLine[] Result = null;
            int a, b;
            HougLine HL = null;
            int StepIndex;
            int dIndex;

            //Create Result Array, we need a temp. Element, so we use Count+1
            Result = new HougLine[Count + 1];
            // Slots start with Count 0. The last slot holds the weakest kept cell; a stronger cell
            // overwrites it and is swapped upward until the slot above is not smaller, which keeps
            // the slots sorted from most votes to fewest.
            for (a = 0; a <= Count - 1; a++)
            {
                Result[a] = new HougLine();
            }

            //Find the best Lines
            for (a = 0; a <= cHMatrix.Length - 1; a++)
            {
                //CHMatrix Element > The smallest Element in Result?
                if (cHMatrix[a] > Result[Count - 1].Count)
                {
                    //Place Values in the Temp Object
                    Result[Count-1].Count = cHMatrix[a];
                    Result[Count - 1].Index = a;

                    //   Find Position for new Object and reorder the Array
                    b = Count - 1;
                    while ((b > 0) && (Result[b].Count > Result[b - 1].Count))
                    {
                        //Swap the Items
                        HL = Result[b];
                        Result[b] = Result[b - 1];
                        Result[b - 1] = HL;

                        b -= 1;
                    }
                }
            }

            //Create sin/cos Values for Rotations
            for (a = 0; a <= Count - 1; a++)
            {
                //Calculate the Corresponding StepIndex and dIndex
                dIndex = ((int)(Result[a].Index / (double)cSteps));
                // Cells are laid out as dIndex * cSteps + StepIndex, so Index 5123 gives dIndex 25
                // and StepIndex 123, an angle of 4.6 degrees and d = 25 + cDMin.
                StepIndex = Result[a].Index - dIndex * cSteps;

                //Calculate sin a cos
                Result[a].Alpha = GetAlpha(StepIndex);

                //Calculate d
                Result[a].d = dIndex + cDMin;
            }

            return Result;
        }
        #endregion
        #region Calculate
        private void Calc()
        {
            int x, y;
            int Start;
            int ende;

            // Only the middle half of the rows is scanned: for height 400 that is rows 100 to 300.
            Start = _height / 4;
            ende = _height * 3 / 4;
            // Initialize Deskew Specific Variables
            DeskewInit();
            ConvertTo32bppPArgb();
            using (var img = new Bitmap(_image))
            {
                // Lock the bitmap's bits.  
                Rectangle rect = new Rectangle(0, 0, _image.Width, _image.Height);
                BitmapData bmpData = img.LockBits(rect, ImageLockMode.ReadOnly, img.PixelFormat);

                int bytes = bmpData.Stride * bmpData.Height;
                byte[] rgbValues = new byte[bytes];

                // Copy the RGB values into the array.
                System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, rgbValues, 0, bytes);
                int stride = bmpData.Stride;

                for (y = Start; y <= ende; y++)
                {
                    // The first and last columns are skipped. A dark pixel above a lighter one
                    // marks the bottom edge of a dark shape, and only such pixels cast votes.
                    for (x = 1; x <= _width - 2; x++)
                    {
                        //Check if the pixel is black and the lowe pixel is not
                        if (IsBlack(rgbValues, x, y, stride) && !IsBlack(rgbValues, x, y + 1, stride))
                        {
                            //Calculate the Hough Lines
                            Calc(x, y);
                        }
                    }
                }

                img.UnlockBits(bmpData);
            }
        }

        private bool IsBlack(byte[] data, int x, int y, int stride)
        {
            // Assumes four bytes per pixel in blue, green, red, alpha order. A pixel is dark when
            // its weighted luminance is below 140: mid grey (128, 128, 128) scores 128 and counts
            // as dark.
            int index = y * stride + x * 4;
            int blue = data[index];
            int green = data[index + 1];
            int red = data[index + 2];
            int alpha = data[index + 3];

            return ((red * 0.299) + (green * 0.587) + (blue * 0.114)) < 140;
        }
        
        /// <summary>
        /// Casts one vote for each step angle, in the cell for that angle and the pixel's signed
        /// distance y cos a - x sin a. A cell index outside the table throws, and the catch drops
        /// that vote.
        /// </summary>
        private void Calc(int x, int y)
        {
            int StepIndex; //loop-var and CHMatrix-Index
            double dx;

            //Calculate the distance between the point and the algular lines starting at (0,0)
            for (StepIndex = 0; StepIndex <= cSteps - 1; StepIndex++)
            {
                //Calculate Distance
                dx = (y * cCosA[StepIndex]) - (x * cSinA[StepIndex]);

                //Calculate the Index
                int nIndex = (((int)CalcDIndex(dx)) * cSteps) + StepIndex;

                //Increment variable at Index
                try
                {
                    cHMatrix[nIndex] += 1;
                }
                catch (Exception)
                {

                }
            }
        }

        #region Upper Level
        /// <summary>
        /// Shifts the distance by cDMin so it starts near zero, then rounds half to even: d = -3.5
        /// with cDMin -1000 gives 996.5, which rounds to 996.
        /// </summary>
        private double CalcDIndex(double d)
        {
            return Convert.ToInt32(d - cDMin);
        }

        /// <summary>
        /// Applies the same luminance test, read through GetPixel on the held image.
        /// </summary>
        private bool IsBlack(int x, int y)
        {
            System.Drawing.Color c;
            c = new System.Drawing.Color();
            c = this._image.GetPixel(x, y);
            return ((c.R * 0.299) + (c.G * 0.587) + (c.B * 0.114)) < 140;
        }

        #endregion
        #endregion
        #region Deskew Init
        /// <summary>
        /// Must run before any vote: it fills the sine and cosine tables for each step angle and
        /// allocates a zeroed cHMatrix sized for the current image.
        /// </summary>
        private void DeskewInit()
        {
            int i;
            double rad;  //angle in rads

            //Create sin/cos variables

            this.cSinA = new double[cSteps];
            this.cCosA = new double[cSteps];
            for (i = 0; i <= cSteps - 1; i++)
            {
                //Convert Angle to Rad-Angle

                rad = (GetAlpha(i) * Math.PI / 180);

                cSinA[i] = Math.Sin(rad);
                cCosA[i] = Math.Cos(rad);
            }

            //Create Empty cHMatrix

            this.cDMin = -this._image.Width;
            // For a 1000x800 image cDMin is -1000 and cDCount is 3600, so cHMatrix holds 3600 *
            // 200 + 1 = 720001 cells.
            this.cDCount = Convert.ToInt32((2 * (_width + _height)) / cDStep);   //amount of dValues in cHMatrix

            this.cHMatrix = new int[(cDCount * cSteps) + 1];
        }
        #endregion
        #region Objects
        /// <summary>
        /// Sine and cosine of each step angle, indexed the same way as GetAlpha.
        /// </summary>
        private double[] cSinA;
        private double[] cCosA;
        private double cDMin;
        private int cDCount;
        /// <summary>
        /// Vote counts per angle and distance bucket, laid out as dIndex * cSteps + StepIndex.
        /// </summary>
        private int[] cHMatrix;
        #endregion
        #endregion
        #endregion
    }

    /// <summary>
    /// One accumulator cell chosen by GetTop. It holds the vote Count and the cell Index, plus the
    /// angle Alpha in degrees and the distance d decoded from that index.
    /// </summary>
    public class HougLine
    {
        public int Count;
        public int Index;
        public double Alpha;
        public double d;
    }
}
