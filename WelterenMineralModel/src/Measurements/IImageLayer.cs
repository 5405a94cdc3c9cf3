/*
 * Disposable image layer that can report whether it is loaded and can be read as a plain or locked
 * bitmap.
 */
using System;
using System.Drawing;
using ImageProcessing;
using Rendario.Applications.WelterenMineral.Utils;

namespace WelterenMineralModel.Measurements
{
    public interface IImageLayer : IDisposable
    {
        Bitmap GetBitmap();
        LockedBitmap GetLockedBitmap();
        void Unlock();

        bool IsLoaded();
    }
}
