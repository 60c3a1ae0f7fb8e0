/*
 * Shows a captured desktop image in a borderless, topmost, full-bounds overlay where the user
 * drags out an area on a SelectionSurface. The chosen rectangle is cropped, scaled down if large,
 * and PNG-encoded into Selection before the window closes. Escape closes it with Selection left
 * null.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZALDEREN.Translator;

public sealed class CaptureWindow : Window
{
    /// <summary>
    /// Null until a selection is encoded successfully.
    /// </summary>
    public byte[]? Selection { get; private set; }

    public CaptureWindow(DesktopCapture capture, bool magnifier)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Background = Brushes.Black;
        Cursor = System.Windows.Input.Cursors.Cross;
        Title = "Select an area to translate";

        var surface = new SelectionSurface(capture.Image, magnifier);
        Content = surface;
        SourceInitialized += (_, _) =>
        {
            var bounds = capture.Bounds;
            // Runs in SourceInitialized because the native handle exists only from then; the
            // bounds go straight to Win32 so the window covers the capture area in pixels.
            SetWindowPos(new WindowInteropHelper(this).Handle, new nint(-1), bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x0040);
        };
        Loaded += (_, _) => { Activate(); surface.Focus(); };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };

        surface.Selected += rect =>
        {
            try
            {
                BitmapSource cropped = new CroppedBitmap(capture.Image, rect);
                // Caps the longer side at 2400 pixels: a 4800×1200 area gives scale 0.5 and
                // becomes 2400×600, while an 800×600 area keeps scale 1.
                double scale = Math.Min(1, 2400d / Math.Max(rect.Width, rect.Height));
                if (scale < 1) cropped = new TransformedBitmap(cropped, new ScaleTransform(scale, scale));
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(cropped));
                using var stream = new MemoryStream();
                encoder.Save(stream);
                Selection = stream.ToArray();
            }
            finally { Close(); }
        };
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
}
