using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using KShot.Interop;

namespace KShot.Services;

/// <summary>Screen grabs in physical pixels, cropping, clipboard and saving to Pictures\Screenshots.</summary>
public static class ScreenCaptureService
{
    /// <summary>The virtual screen (all monitors) in physical pixels.</summary>
    public static System.Drawing.Size VirtualScreenSize =>
        new(NativeMethods.GetSystemMetrics(78), NativeMethods.GetSystemMetrics(79)); // SM_CX/CYVIRTUALSCREEN

    /// <summary>The whole virtual screen, from its top-left corner; the caller disposes it.</summary>
    public static Bitmap CaptureFullScreenBitmap()
    {
        var origin = new System.Drawing.Point(NativeMethods.GetSystemMetrics(76), NativeMethods.GetSystemMetrics(77)); // SM_X/YVIRTUALSCREEN
        return CaptureRegionBitmap(new Rectangle(origin, VirtualScreenSize));
    }

    /// <summary>A rectangle of the screen in screen coordinates, as GetWindowRect gives them.</summary>
    public static Bitmap CaptureRegionBitmap(Rectangle region)
    {
        var bitmap = new Bitmap(region.Width, region.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var gfx = Graphics.FromImage(bitmap);
        gfx.CopyFromScreen(region.Left, region.Top, 0, 0, region.Size, CopyPixelOperation.SourceCopy);
        return bitmap;
    }

    public static BitmapSource CaptureFullScreen()
    {
        using var bitmap = CaptureFullScreenBitmap();
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
            ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var source = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Bgra32, null,
                data.Scan0, data.Stride * bitmap.Height, data.Stride);
            source.Freeze();
            return source;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>The region clipped to the image's pixel bounds.</summary>
    public static BitmapSource CropRegion(BitmapSource source, Int32Rect region)
    {
        int left = Math.Clamp(region.X, 0, source.PixelWidth);
        int top = Math.Clamp(region.Y, 0, source.PixelHeight);
        int right = Math.Clamp(region.X + region.Width, left, source.PixelWidth);
        int bottom = Math.Clamp(region.Y + region.Height, top, source.PixelHeight);

        var cropped = new CroppedBitmap(source, new Int32Rect(left, top, right - left, bottom - top));
        cropped.Freeze();
        return cropped;
    }

    public static void CopyToClipboard(BitmapSource image) => Clipboard.SetImage(image);

    /// <summary>Saves into Pictures\Screenshots under a new timestamped name; returns the full path.</summary>
    public static string SaveToTemp(BitmapSource image)
    {
        var format = AppSettings.Instance.SaveFormat;
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");
        Directory.CreateDirectory(folder);
        var extension = format == SaveFormat.Jpeg ? "jpg" : "png";
        var path = Path.Combine(folder, $"KShot_{DateTime.Now:yyyyMMdd_HHmmss_fff}.{extension}");
        File.WriteAllBytes(path, Encode(image, format));
        return path;
    }

    /// <summary>Encodes the image as PNG, or as JPEG at quality 85.</summary>
    internal static byte[] Encode(BitmapSource image, SaveFormat format)
    {
        BitmapEncoder encoder = format == SaveFormat.Jpeg
            ? new JpegBitmapEncoder { QualityLevel = 85 }
            : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
