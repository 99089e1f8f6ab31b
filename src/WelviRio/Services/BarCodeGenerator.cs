/*
 * Turns a JSON string into a barcode image with the Booking2dbcLibrary encoder, writes it as a PNG
 * into the temp folder and returns that file's path. GetBarCodeBitmapFilePath drives the steps in
 * order: free the previous bitmap, encode, then save. A failure at any step is logged and comes
 * back as null, not as an exception. The instance keeps the latest bitmap until the next call or
 * Dispose.
 */
using System;
using System.Drawing.Imaging;
using Booking2dbcLibrary;
using WelviRio.Common;
using System.IO;
using System.Drawing;


namespace WelviRio.Services {
    class BarCodeGenerator : IDisposable {

        private Bitmap _barcodeBitmap;

        public string GetBarCodeBitmapFilePath(string jsonString)
        {
            try
            {
                // Frees the bitmap from an earlier call first, so an instance holds at most one
                // bitmap at a time.
                _barcodeBitmap?.Dispose();
                _barcodeBitmap = Encode(jsonString);
                if (_barcodeBitmap == null)
                {
                    PluginLogger.Instance.Error("Failed to encode barcode bitmap: Bitmap is null");
                    return null;
                }

                return SaveBitmap(_barcodeBitmap);
            }
            catch (Exception ex)
            {
                PluginLogger.Instance.Error(ex, "Failed to get barcode bitmap file path");
                return null;
            }
        }

        private Bitmap Encode(string jsonString)
        {
            try
            {
                var encoder = new Booking2dbcLibrary.Encoder();
                var res = encoder.GetData(jsonString);

                // Of the tuple from GetData only Item1, the bitmap, is used.
                return res.Item1;
            }
            catch (Exception ex)
            {
                PluginLogger.Instance.Error(ex, "Failed to encode barcode bitmap");
                return null;
            }

        }

        private string SaveBitmap(System.Drawing.Bitmap bitmap)
        {
            // Callers here check for null first, so this throw only guards direct use.
            if (bitmap == null) throw new ArgumentNullException(nameof(bitmap));

            string tempDir = Path.GetTempPath();

            // A random name means repeated calls write new files and never overwrite an earlier
            // barcode.
            string fileName = Path.GetRandomFileName() + ".png";

            string filePath = Path.Combine(tempDir, fileName);

            try
            {
                bitmap.Save(filePath, ImageFormat.Png);
                PluginLogger.Instance.Information("Barcode saved to {FilePath}", filePath);
                return filePath;
            }
            catch (Exception ex)
            {
                PluginLogger.Instance.Error(ex, "Failed to save barcode bitmap");
                return null;
            }
        }

        // implement IDisposable for dispose resources
        public void Dispose()
        {
            // Releases the last bitmap; the saved PNG file stays on disk.
            _barcodeBitmap?.Dispose();
        }
    }
}
