/*
 * Produces JPEG thumbnails no larger than a given size, from raw image bytes or from a string
 * handed to a download helper. Resize decodes the input, brings it to 96 dpi through RenderToSize,
 * scales it down to fit and re-encodes it. RenderToSize rebuilds a bitmap from its raw pixels with
 * new dpi metadata. Both methods log exceptions against ImageWorkerLog and return null instead of
 * throwing.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;
using ToolBox;
using Logging;
using System.Diagnostics;


namespace ImageWorker
{
    /// <summary>
    /// Logging-Class for ImageWorker
    /// </summary>
    public class ImageWorkerLog
    {
        public ImageWorkerLog()
        {
        }
    }

    /// <summary>
    /// Global threadsave Image-Worker
    /// Provides functions to get and resize images
    /// </summary>
    public static class ImageWorker
    {
        /// <summary>
        /// Call counter shared by every thread calling Resize; it is read and reset only inside the
        /// lock below.
        /// </summary>
        private static int Count;

        //#################################################################################################
        // public Functions
        //#################################################################################################
        /// <summary>
        /// Resizes a image
        /// </summary>
        /// <param name="picData">picData - Data (byte[] or string)</param>
        /// <param name="maxsize">Maximal size for both sides</param>
        /// <param name="cancellationToken">Token to cancel a download</param>
        /// <returns>byte[] (null on error)</returns>
        public static byte[] Resize(this object picData, int maxsize,
            CancellationToken cancellationToken = new CancellationToken())
        {
            lock (typeof(ImageWorker))
            {
                // Every 100th call forces a full collection and waits for finalizers, then the
                // counter starts again at zero.
                Count++;
                if (Count >= 100)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    Count = 0;
                }
            }

            if (picData == null) return null;

            // if byte[] already in thumbnail format
            Int32 Width, Height, DpiX, DpiY;
            // Shortcut: byte input whose JPEG header reads successfully and reports at most
            // maxsize on both sides at 96 by 96 dpi is returned as the same array, without
            // decoding or re-encoding.
            if (picData is byte[] && ImageTools.GetJpegHeaderInfo(picData as byte[], out Width, out Height, out DpiX, out DpiY)
                && Width <= maxsize && Height <= maxsize && DpiX == 96 && DpiY == 96)
                return picData as byte[];

            BitmapImage bitmapImage = null;
            try
            {
                if (picData is byte[])
                {
                    bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = new MemoryStream(picData as byte[]);
                    bitmapImage.EndInit();
                }
                else if (picData is string)
                {
                    bitmapImage = Toolbox.DownloadBitmapImage(picData as string, cancellationToken);
                }
                else
                    throw new Exception("ImageWorker.Resize: Provide byte[] or string in picData");

                //Change Resolution to 96 x 96
                BitmapSource bitmapImage2 = bitmapImage;
                // At 96 dpi, Width and Height in device-independent units equal the pixel counts,
                // so the comparison with maxsize below is in pixels.
                if (bitmapImage2.DpiX != 96 || bitmapImage2.DpiY != 96)
                    bitmapImage2 = RenderToSize(bitmapImage2, 96, 96);
                if (bitmapImage2.Width > maxsize || bitmapImage2.Height > maxsize)
                {
                    // Both divisions are double because Width and Height are double; the smaller
                    // ratio keeps the aspect ratio. Example: 800x600 with maxsize 200 gives
                    // min(0.25, 0.333) = 0.25, so the result is 200x150.
                    double scale = Math.Min(maxsize / bitmapImage2.Width, maxsize / bitmapImage2.Height);
                    bitmapImage2 = new TransformedBitmap(bitmapImage2, new System.Windows.Media.ScaleTransform(scale, scale));
                }

                JpegBitmapEncoder jpgEncoder = new JpegBitmapEncoder();
                jpgEncoder.QualityLevel = 80;
                jpgEncoder.Frames.Add(BitmapFrame.Create(bitmapImage2));
                using (var memoryStream = new MemoryStream())
                {
                    jpgEncoder.Save(memoryStream);
                    memoryStream.Flush();

                    // ToArray returns the JPEG bytes written so far, whatever the stream position.
                    return memoryStream.ToArray();
                }
            }
            catch (Exception exp)
            {
                // Any failure, including an unsupported picData type, ends here, and the caller
                // receives null.
                Log<ImageWorkerLog>.LogException(exp, "Ex while getting Image", TraceEventType.Warning);
                return null;
            }
        }

        public static BitmapSource RenderToSize(this BitmapSource bitmap, int dpiX, int dpiY)
        {
            BitmapSource result = null;

            try
            {
                // Converting to Bgra32 guarantees 4 bytes per pixel, which the stride below
                // depends on.
                if (bitmap.Format != System.Windows.Media.PixelFormats.Bgra32)
                    bitmap = new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);

                int stride = bitmap.PixelWidth * 4;
                byte[] pixels = new byte[stride * bitmap.PixelHeight];
                bitmap.CopyPixels(pixels, stride, 0);

                // Width in device-independent units is PixelWidth*96/DpiX, so this yields
                // PixelWidth*96/dpiX. Example: 300 px at 72 dpi is 400 units wide, and 400*72/96 =
                // 300 pixels at the new 96 dpi.
                int width = Convert.ToInt32(bitmap.Width * (bitmap.DpiX == 0 ? 96 : bitmap.DpiX) / dpiX);
                int height = Convert.ToInt32(bitmap.Height * (bitmap.DpiY == 0 ? 96 : bitmap.DpiY) / dpiY);
                result = BitmapSource.Create(width, height, dpiX, dpiY,
                    System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);

            }
            catch (Exception exp)
            {
                // On failure the result stays null and is returned as it is.
                Log<ImageWorkerLog>.LogException(exp, "Ex while resizing Image", TraceEventType.Warning);
            }

            return result;
        }
    }
}
