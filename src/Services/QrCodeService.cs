using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ZXing;
using ZXing.Common;
using ZXing.Multi.QrCode;
using ZXing.QrCode.Internal;

namespace KShot.Services;

public class QrCodeResult
{
    public string Text { get; init; } = "";

    /// <summary>Physical pixels relative to the scanned image plus any offset; QrCodeBoxWindow.PlaceOver rewrites it.</summary>
    public Rectangle Bounds { get; set; }

    public bool IsUrl => Uri.TryCreate(Text, UriKind.Absolute, out var uri)
                         && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}

/// <summary>Finds QR codes on screen with ZXing.Net's multiple-QR reader.</summary>
public static class QrCodeService
{
    public static List<QrCodeResult> ScanScreen()
    {
        using var bitmap = ScreenCaptureService.CaptureFullScreenBitmap();
        return ScanBitmap(bitmap, true);
    }

    public static List<QrCodeResult> ScanBitmap(Bitmap bitmap, bool tryHarder)
    {
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var bgra = new byte[bitmap.Width * bitmap.Height * 4];
        try
        {
            for (int y = 0; y < bitmap.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, bgra, y * bitmap.Width * 4, bitmap.Width * 4);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return Decode(bgra, bitmap.Width, bitmap.Height, tryHarder);
    }

    /// <summary>Every QR code in a 32-bit BGRA pixel buffer.</summary>
    internal static List<QrCodeResult> Decode(byte[] bgra, int width, int height, bool tryHarder)
    {
        var source = new RGBLuminanceSource(bgra, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);
        var hints = new Dictionary<DecodeHintType, object>
        {
            [DecodeHintType.POSSIBLE_FORMATS] = new List<BarcodeFormat> { BarcodeFormat.QR_CODE }
        };
        if (tryHarder) hints[DecodeHintType.TRY_HARDER] = true;

        var found = new QRCodeMultiReader().decodeMultiple(new BinaryBitmap(new HybridBinarizer(source)), hints);
        var results = new List<QrCodeResult>();
        foreach (var result in found ?? Array.Empty<Result>())
        {
            var points = result.ResultPoints;
            if (points == null || points.Length == 0) continue;

            // The points are the finder-pattern centres (and maybe an alignment pattern), which
            // lie 3.5 modules inside the code's edge. Each finder pattern carries ZXing's estimate
            // of the module size in pixels, so the box grows by 3.5 of those on each side.
            float module = points.OfType<FinderPattern>().Select(p => p.EstimatedModuleSize).DefaultIfEmpty(0f).Average();
            float grow = 3.5f * module;
            int left = (int)Math.Floor(points.Min(p => p.X) - grow);
            int top = (int)Math.Floor(points.Min(p => p.Y) - grow);
            int right = (int)Math.Ceiling(points.Max(p => p.X) + grow);
            int bottom = (int)Math.Ceiling(points.Max(p => p.Y) + grow);
            results.Add(new QrCodeResult { Text = result.Text, Bounds = Rectangle.FromLTRB(left, top, right, bottom) });
        }
        return results;
    }

    /// <summary>The first code in the region, its bounds moved by the region's offset.</summary>
    public static QrCodeResult? DecodeRegion(Bitmap region, System.Drawing.Point offset)
    {
        var first = ScanBitmap(region, true).FirstOrDefault();
        if (first == null) return null;
        var bounds = first.Bounds;
        bounds.Offset(offset);
        first.Bounds = bounds;
        return first;
    }

    /// <summary>The bounds grown by half their size on each side, clipped to the screen.</summary>
    public static Rectangle TrackingRegion(Rectangle bounds, System.Drawing.Size screen)
    {
        var region = Rectangle.Inflate(bounds, bounds.Width / 2, bounds.Height / 2);
        region.Intersect(new Rectangle(System.Drawing.Point.Empty, screen));
        return region;
    }

    /// <summary>The screen's DPI over 96 on each axis.</summary>
    public static (double, double) GetDpiScale()
    {
        using var gfx = Graphics.FromHwnd(IntPtr.Zero);
        return (gfx.DpiX / 96.0, gfx.DpiY / 96.0);
    }
}
