using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace ZALDEREN.Translator;

/// <summary>
/// A still picture of the whole virtual screen and where it lies, in physical pixels.
/// </summary>
public sealed record DesktopCapture(BitmapSource Image, System.Drawing.Rectangle Bounds);

public static class ScreenCapture
{
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint handle);

    public static DesktopCapture Take()
    {
        // The virtual screen spans every monitor; its origin is negative when a monitor sits left
        // of or above the primary one.
        var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
        using var bitmap = new System.Drawing.Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size);
        }
        var handle = bitmap.GetHbitmap();
        try
        {
            var image = Imaging.CreateBitmapSourceFromHBitmap(handle, nint.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Frozen, so the capture window and the encoder can use it from any thread.
            image.Freeze();
            return new DesktopCapture(image, bounds);
        }
        finally { DeleteObject(handle); }
    }
}
