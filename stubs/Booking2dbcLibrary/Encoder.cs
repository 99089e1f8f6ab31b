// Stand-in for Booking2dbcLibrary's Encoder (not served by any registry): encodes the text as a PDF417
// 2D barcode, as boarding passes use, with ZXing.Net.
using System;
using System.Drawing;
using ZXing;
using ZXing.Common;

namespace Booking2dbcLibrary
{
    /// <summary>
    /// Encodes booking data as a 2D barcode.
    /// </summary>
    public class Encoder
    {
        /// <summary>
        /// Returns the text encoded as a PDF417 barcode bitmap in Item1.
        /// </summary>
        public Tuple<Bitmap> GetData(string text)
        {
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.PDF_417,
                Options = new EncodingOptions { Margin = 10 }
            };
            return Tuple.Create(writer.Write(text));
        }
    }
}
