using System.IO;
using System.Windows.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace KShot.Services;

/// <summary>Text recognition with Windows' own OCR engine.</summary>
public static class OcrService
{
    /// <summary>The recognised lines joined with newlines; null when no text is found.</summary>
    public static async Task<string?> ExtractTextAsync(BitmapSource image)
    {
        var engine = OcrEngine.TryCreateFromUserProfileLanguages()
                     ?? throw new InvalidOperationException("No OCR language is installed");

        using var stream = new MemoryStream(ScreenCaptureService.Encode(image, SaveFormat.Png));
        var decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        var result = await engine.RecognizeAsync(bitmap);

        var text = string.Join(Environment.NewLine, result.Lines.Select(line => line.Text));
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }
}
