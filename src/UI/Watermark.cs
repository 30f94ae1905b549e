/*
 * Draws a faint text mark into a given area and measures the alpha-weighted mean brightness of an
 * image. Both brushes have alpha 38 of 255, about 15% opacity.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenvoNo.UI;

public static class Watermark
{
    public const string Text = "FenvoNo · taldelio.example";
    private const double FontSize = 14;
    private const double Pad = 6;
    public const double BrightThreshold = 0.45;

    private static readonly Brush LightBrush = MakeBrush(Color.FromArgb(38, 220, 227, 236));
    private static readonly Brush DarkBrush = MakeBrush(Color.FromArgb(38, 26, 34, 48));

    private static Brush MakeBrush(Color c)
    {
        var b = new SolidColorBrush(c);
        // Freezing makes each shared static brush read-only and usable from any thread.
        b.Freeze();
        return b;
    }

    // 右上角横排一份，左下角竖排一份，放不下就不画
    public static void Draw(DrawingContext dc, Rect area, bool dark = false)
    {
        if (area.IsEmpty || area.Width <= 0 || area.Height <= 0) return;
        var ft = new FormattedText(Text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI, Microsoft YaHei UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            FontSize, dark ? DarkBrush : LightBrush, 1.0);
        dc.PushClip(new RectangleGeometry(area));
        // Each copy is drawn only when its length plus padding fits, so a 180-pixel-wide text
        // needs an area wider than 192.
        if (area.Width > ft.Width + Pad * 2)
            dc.DrawText(ft, new Point(area.Right - Pad - ft.Width, area.Top + Pad - 2));
        // The vertical copy is rotated, so its length ft.Width is compared against the height.
        if (area.Height > ft.Width + Pad * 2)
        {
            var origin = new Point(area.Left + Pad - 2, area.Bottom - Pad);
            // Rotating -90 degrees about the bottom-left origin makes the text run upward along
            // the left edge.
            dc.PushTransform(new RotateTransform(-90, origin.X, origin.Y));
            dc.DrawText(ft, origin);
            dc.Pop();
        }
        // This Pop removes the clip pushed above, which keeps both copies inside the area.
        dc.Pop();
    }

    // 按透明度加权的平均亮度（0~1），大图先缩到 160 宽再算
    public static double MeanLuminance(BitmapSource src)
    {
        try
        {
            if (src == null || src.PixelWidth == 0) return 0;
            // A 640-pixel-wide image gets scale 0.25 and is sampled at 160 wide; narrower images
            // keep scale 1.
            double scale = Math.Min(1.0, 160.0 / src.PixelWidth);
            BitmapSource input = scale < 1.0 ? new TransformedBitmap(src, new ScaleTransform(scale, scale)) : src;
            var bmp = new FormatConvertedBitmap(input, PixelFormats.Bgra32, null, 0);
            int w = bmp.PixelWidth, h = bmp.PixelHeight, stride = w * 4;
            var px = new byte[stride * h];
            bmp.CopyPixels(px, stride, 0);
            double sum = 0, weight = 0;
            for (int i = 0; i < px.Length; i += 4)
            {
                double a = px[i + 3] / 255.0;
                if (a <= 0) continue;
                // Bgra32 stores blue, green and red in that order, so the Rec. 709 weights 0.0722,
                // 0.7152 and 0.2126 go to px[i], px[i+1] and px[i+2], and each pixel counts in
                // proportion to its alpha.
                sum += (0.0722 * px[i] + 0.7152 * px[i + 1] + 0.2126 * px[i + 2]) / 255.0 * a;
                weight += a;
            }
            // A fully transparent image, or any failure, gives 0.
            return weight > 0 ? sum / weight : 0;
        }
        catch
        {
            return 0;
        }
    }
}
