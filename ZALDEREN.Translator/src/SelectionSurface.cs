/*
 * Shows a frozen screen image under a dark shade and lets the user drag out a rectangle, which is
 * converted from element coordinates to the image's pixel grid and reported through Selected.
 * Mouse-down sets the anchor and captures the mouse, moves update the pointer and request a
 * repaint, and mouse-up converts and reports the area or resets. OnRender rebuilds the whole
 * picture from the start, pointer and dragging fields: the shaded image with an unshaded hole for
 * the selection, a hint card near the pointer and, when enabled, a lens enlarging the pixels under
 * the cursor.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZALDEREN.Translator;

sealed class SelectionSurface : FrameworkElement
{
    /// <summary>
    /// Alpha 145 of 255 leaves the image visible through the shade.
    /// </summary>
    static readonly Brush Shade = new SolidColorBrush(Color.FromArgb(145, 13, 20, 37));
    static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(143, 159, 255));
    readonly BitmapSource image;
    readonly bool magnifier;
    Point pointer, start;
    bool dragging;

    public SelectionSurface(BitmapSource image, bool magnifier)
    {
        this.image = image;
        this.magnifier = magnifier;
        // Lets the element take keyboard focus.
        Focusable = true;
    }

    /// <summary>
    /// Raised with a rectangle in image pixels that is at least 4 pixels wide and high.
    /// </summary>
    public event Action<Int32Rect>? Selected;
    /// <summary>
    /// The two-point Rect constructor spans both corners whichever way the user dragged, so
    /// dragging up or left still gives a positive size.
    /// </summary>
    Rect SelectedRect => new(start, pointer);

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Setting both points together starts a zero-size rectangle, which is not Rect.Empty, so
        // the outline is drawn at once.
        start = pointer = e.GetPosition(this);
        dragging = true;
        // Capture keeps move and release events arriving when the pointer leaves the element.
        CaptureMouse();
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Runs whether or not a drag is active, so the hint card and lens follow the pointer too;
    /// clamping keeps the selection corner inside the element.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        pointer = e.GetPosition(this);
        pointer.X = Math.Clamp(pointer.X, 0, ActualWidth);
        pointer.Y = Math.Clamp(pointer.Y, 0, ActualHeight);
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!dragging)
        {
            return;
        }

        pointer = e.GetPosition(this);
        ReleaseMouseCapture();
        var r = SelectedRect;
        // Floor on the near edges and Ceiling on the far edges round outward, so the pixel area
        // covers the whole drawn box. Example: element 960 wide over a 1920-pixel image, r.X 100.3
        // gives 200.6, floored to 200; r.Right 300.2 gives 600.4, rounded up to 601, a width of
        // 401.
        var left = (int)Math.Clamp(Math.Floor(r.X / ActualWidth * image.PixelWidth), 0, image.PixelWidth - 1);
        var top = (int)Math.Clamp(Math.Floor(r.Y / ActualHeight * image.PixelHeight), 0, image.PixelHeight - 1);
        // The lower bound of left keeps the width from going negative.
        var right = (int)Math.Clamp(Math.Ceiling(r.Right / ActualWidth * image.PixelWidth), left, image.PixelWidth);
        var bottom = (int)Math.Clamp(Math.Ceiling(r.Bottom / ActualHeight * image.PixelHeight), top, image.PixelHeight);
        // A plain click or tiny drag yields less than 4 pixels and is dropped.
        if (right - left >= 4 && bottom - top >= 4)
        {
            // Returns with dragging still true, so the chosen area stays drawn after release.
            Selected?.Invoke(new Int32Rect(left, top, right - left, bottom - top)); return;
        }

        dragging = false;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Skips drawing before layout, which also avoids dividing by a zero size below.
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        var all = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawImage(image, all);
        var r = dragging ? SelectedRect : Rect.Empty;
        if (r.IsEmpty)
        {
            dc.DrawRectangle(Shade, null, all);
        }
        else
        {
            // Four strips shade around the selection: full-width bands above and below, and side
            // pieces only at the selection's height so none overlap; Math.Max stops the lower and
            // right strips from getting a negative size, which Rect rejects.
            dc.DrawRectangle(Shade, null, new Rect(0, 0, ActualWidth, r.Top));
            dc.DrawRectangle(Shade, null, new Rect(0, r.Bottom, ActualWidth, Math.Max(0, ActualHeight - r.Bottom)));
            dc.DrawRectangle(Shade, null, new Rect(0, r.Top, r.Left, r.Height));
            dc.DrawRectangle(Shade, null, new Rect(r.Right, r.Top, Math.Max(0, ActualWidth - r.Right), r.Height));
            dc.DrawRectangle(null, new Pen(Accent, 2), r);
            foreach (var p in new[] { r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight })
            {
                dc.DrawEllipse(Brushes.White, new Pen(Accent, 1.5), p, 3, 3);
            }
        }

        // Scales the pointer by the image-to-element ratio; pointer.X 480 in a 960-wide element
        // over a 1920-pixel image gives pixel 960.
        var cursorPixel = new System.Drawing.Point((int)(pointer.X / ActualWidth * image.PixelWidth), (int)(pointer.Y / ActualHeight * image.PixelHeight));

        // The 366 by 64 card sits centred horizontally on the pointer (183 is half its width) and
        // above it, kept 16 from the edges; the Math.Max keeps the clamp range valid when the
        // element is smaller than the card.
        var cx = Math.Clamp(pointer.X - 183, 16, Math.Max(16, ActualWidth - 382));
        var cy = Math.Clamp(pointer.Y - 116, 16, Math.Max(16, ActualHeight - 80));
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(45, 0, 5, 25)), null, new Rect(cx + 2, cy + 5, 366, 64), 12, 12);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(29, 41, 72)), new Pen(new SolidColorBrush(Color.FromRgb(67, 80, 115)), 1), new Rect(cx, cy, 366, 64), 12, 12);
        // Translate then scale draws the mark at 55% size at the card's left; each Push needs its
        // own Pop.
        dc.PushTransform(new TranslateTransform(cx + 15, cy + 19));
        dc.PushTransform(new ScaleTransform(.55, .55));
        Design.ProductArtwork.DrawMark(dc);
        dc.Pop();
        dc.Pop();
        DrawText(dc, "Select the words you want to understand", cx + 53, cy + 13, 12, Brushes.White);
        DrawText(dc, "Release to translate   ·   Esc to cancel", cx + 53, cy + 36, 10, new SolidColorBrush(Color.FromRgb(162, 180, 221)));

        if (magnifier && IsMouseOver) { DrawMagnifier(dc, cursorPixel); }
    }

    void DrawMagnifier(DrawingContext dc, System.Drawing.Point pixel)
    {
        // Samples up to 31 by 31 pixels, fewer on tiny images; the clamp keeps the crop inside the
        // image, so near an edge the cursor pixel is off the crop's centre.
        var size = Math.Min(31, image.PixelWidth);
        var vertical = Math.Min(31, image.PixelHeight);
        var x = Math.Clamp(pixel.X - size / 2, 0, image.PixelWidth - size);
        var y = Math.Clamp(pixel.Y - vertical / 2, 0, image.PixelHeight - vertical);
        var source = new CroppedBitmap(image, new Int32Rect(x, y, size, vertical));
        // Nearest-neighbour scaling keeps the enlarged pixels as sharp squares instead of a blur.
        RenderOptions.SetBitmapScalingMode(source, BitmapScalingMode.NearestNeighbor);

        // The 140-pixel lens goes 28 below and right of the pointer, or flips to 168 (140 plus 28)
        // above or left when it would run past the edge.
        var dx = pointer.X + 28; var dy = pointer.Y + 28;
        if (dx + 140 > ActualWidth) { dx = pointer.X - 168; }
        if (dy + 140 > ActualHeight) { dy = pointer.Y - 168; }
        var lens = new Rect(Math.Max(0, dx), Math.Max(0, dy), 140, 140);
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(60, 0, 5, 25)), null, new Point(lens.X + 74, lens.Y + 76), 73, 73);
        dc.PushClip(new EllipseGeometry(lens));
        dc.DrawImage(source, lens);
        dc.Pop();
        // Adding 0.5 aims at the middle of the cursor pixel; with the pixel at crop column 15 of
        // 31, (15.5 / 31) × 140 is 70, the lens centre.
        var center = new Point(lens.X + (pixel.X - x + 0.5) / size * lens.Width, lens.Y + (pixel.Y - y + 0.5) / vertical * lens.Height);
        dc.DrawLine(new Pen(Accent, 1), new Point(center.X - 12, center.Y), new Point(center.X + 12, center.Y));
        dc.DrawLine(new Pen(Accent, 1), new Point(center.X, center.Y - 12), new Point(center.X, center.Y + 12));
        // A wide white ring is drawn first, with a thin accent ring just outside it.
        dc.DrawEllipse(null, new Pen(Brushes.White, 5), new Point(lens.X + 70, lens.Y + 70), 70, 70);
        dc.DrawEllipse(null, new Pen(Accent, 1.5), new Point(lens.X + 70, lens.Y + 70), 73, 73);
    }

    /// <summary>
    /// Passing the element's PixelsPerDip lays the text out for the current display scaling.
    /// </summary>
    void DrawText(DrawingContext dc, string text, double x, double y, double size, Brush brush)
        => dc.DrawText(new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(x, y));
}
