/*
 * Loads the app icon and the mascot from resources embedded in the assembly. Each is loaded at
 * most once, on first access, and the result is cached in a static field even when it is null.
 * DrawFit scales any image uniformly into a rectangle and returns where it was drawn, so callers
 * can lay out around it.
 */
using System.Reflection;

namespace WindowsRepairAssistant.Ui;

/// <summary>Embedded images that aren't the normal icon font. Decoded lazily and
/// cached.</summary>
static class AppImages
{
    private static Image? mascot;
    private static bool mascotLoaded;

    private static Icon? appIcon;
    private static bool iconLoaded;

    /// <summary>The app's own icon, from the embedded resources.</summary>
    public static Icon? AppIcon
    {
        get
        {
            if (iconLoaded) return appIcon;
            // The flag is set before loading, so a missing or unreadable resource is tried only
            // once and every later call returns null straight away.
            iconLoaded = true;
            try
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico");
                // GetManifestResourceStream returns null when no resource has that name. The icon
                // then stays null without going through the catch.
                if (stream is not null) appIcon = new Icon(stream);
            }
            catch
            {
                appIcon = null;
            }
            return appIcon;
        }
    }

    /// <summary>The mascot image, from the embedded resources.</summary>
    public static Image? Mascot
    {
        get
        {
            if (mascotLoaded) return mascot;
            mascotLoaded = true;
            try
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("mascot.png");
                if (stream is not null)
                {
                    using var decoded = Image.FromStream(stream);
                    // A copy, so the stream can close without taking the image with it.
                    mascot = new Bitmap(decoded);
                }
            }
            catch
            {
                mascot = null;
            }
            return mascot;
        }
    }

    /// <summary>Draws an image scaled to fit <paramref name="bounds"/> without distortion.</summary>
    public static Rectangle DrawFit(Graphics g, Image image, Rectangle bounds, ContentAlignment align = ContentAlignment.BottomCenter)
    {
        // The smaller ratio keeps the aspect ratio. For example, a 200×100 image in a 100×100 box
        // gets scale 0.5 and is drawn at 100×50.
        float scale = Math.Min((float)bounds.Width / image.Width, (float)bounds.Height / image.Height);
        int width = (int)(image.Width * scale), height = (int)(image.Height * scale);
        // The three Left alignments pin the image to the left edge and the three Right ones to the
        // right; the Center ones centre it horizontally.
        int x = align is ContentAlignment.MiddleLeft or ContentAlignment.BottomLeft or ContentAlignment.TopLeft
            ? bounds.X
            : align is ContentAlignment.MiddleRight or ContentAlignment.BottomRight or ContentAlignment.TopRight
                ? bounds.Right - width
                : bounds.X + (bounds.Width - width) / 2;
        // Top alignments pin it to the top and Middle alignments centre it vertically. The Bottom
        // ones, including the BottomCenter default, put it at the bottom: in the 100×50 example,
        // 50 pixels above bounds.Bottom.
        int y = align is ContentAlignment.TopLeft or ContentAlignment.TopCenter or ContentAlignment.TopRight
            ? bounds.Y
            : align is ContentAlignment.MiddleLeft or ContentAlignment.MiddleCenter or ContentAlignment.MiddleRight
                ? bounds.Y + (bounds.Height - height) / 2
                : bounds.Bottom - height;
        var target = new Rectangle(x, y, width, height);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(image, target);
        return target;
    }
}
