using System;
using System.Windows.Media.Imaging;

namespace GarvaNex
{
    public static class RenderHelper
    {
        /// <summary>
        /// Drops the bitmap's rendered content and collects it now, rather than at a later
        /// collection.
        /// </summary>
        public static void Dispose(RenderTargetBitmap rtb)
        {
            if (rtb == null) return;
            if (!rtb.IsFrozen) rtb.Clear();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
