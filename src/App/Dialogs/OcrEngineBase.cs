using System;
using System.Drawing;
using Zendabex.Core.Models;

namespace App.Dialogs
{
    /// <summary>
    /// An OCR engine: recognizes one page image into text and words whose boxes are fractions 0..1
    /// of the image. The worker client and the engines inside the worker all take this form.
    /// </summary>
    internal abstract class OcrEngineBase : IDisposable
    {
        public abstract PageTextRecord RunOcrOnBitmap(Bitmap image, bool table = false);

        public abstract void Dispose();
    }
}
