/*
 * Paints QR codes from ZXing's encoder into a white BGRA buffer and checks that
 * QrCodeService.Decode reads back their text and bounds, finds two codes, and finds none on a
 * blank buffer. It also checks QrCodeResult.IsUrl and the geometry of
 * QrCodeService.TrackingRegion.
 */
using System.Drawing;
using KShot.Services;
using ZXing;
using ZXing.QrCode;

namespace KShot.Tests;

public class QrCodeServiceTests
{
    private const int Width = 400, Height = 300, Scale = 4;

    private static byte[] Blank()
    {
        // Four bytes per pixel, all 255, gives an opaque white image.
        var bgra = new byte[Width * Height * 4];
        Array.Fill(bgra, (byte)255);
        return bgra;
    }

    /// <summary>Draws the code's modules at (x, y), Scale pixels each; returns the code's rectangle.</summary>
    private static Rectangle Draw(byte[] bgra, string text, int x, int y)
    {
        // Size 0 with margin 0 gives one matrix cell per module and no border. The returned
        // rectangle is then exactly the dark code, and the white around it serves as the quiet
        // zone.
        var matrix = new QRCodeWriter().encode(text, BarcodeFormat.QR_CODE, 0, 0,
            new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 });
        for (int my = 0; my < matrix.Height; my++)
        for (int mx = 0; mx < matrix.Width; mx++)
        {
            if (!matrix[mx, my]) continue;
            for (int py = 0; py < Scale; py++)
            for (int px = 0; px < Scale; px++)
            {
                // Row times Width plus column, times 4 bytes. The first module drawn at (120, 60)
                // starts at (60 × 400 + 120) × 4 = 96480. Alpha is left at 255.
                int i = ((y + my * Scale + py) * Width + x + mx * Scale + px) * 4;
                bgra[i] = bgra[i + 1] = bgra[i + 2] = 0;
            }
        }
        return new Rectangle(x, y, matrix.Width * Scale, matrix.Height * Scale);
    }

    [Fact]
    public void DrawnCodeDecodesToItsTextWithBoundsCoveringIt()
    {
        var bgra = Blank();
        var code = Draw(bgra, "https://example.com/shot", 120, 60);

        var result = Assert.Single(QrCodeService.Decode(bgra, Width, Height, false));

        Assert.Equal("https://example.com/shot", result.Text);
        Assert.True(result.Bounds.Contains(code), $"{result.Bounds} does not cover {code}");
        // The bounds may exceed the drawn code by at most two modules, 8 pixels, on each side.
        Assert.True(Rectangle.Inflate(code, 2 * Scale, 2 * Scale).Contains(result.Bounds), $"{result.Bounds} is far larger than {code}");
    }

    [Fact]
    public void TwoCodesGiveTwoResults()
    {
        var bgra = Blank();
        Draw(bgra, "first", 20, 20);
        Draw(bgra, "second", 250, 150);

        var texts = QrCodeService.Decode(bgra, Width, Height, true).Select(r => r.Text).Order();

        Assert.Equal(["first", "second"], texts);
    }

    [Fact]
    public void BlankBufferGivesNone()
    {
        Assert.Empty(QrCodeService.Decode(Blank(), Width, Height, true));
    }

    [Theory]
    [InlineData("https://example.com/a", true)]
    [InlineData("just some text", false)]
    [InlineData("ftp://example.com/file", false)]
    public void IsUrlHoldsOnlyForHttpAndHttps(string text, bool isUrl)
    {
        Assert.Equal(isUrl, new QrCodeResult { Text = text }.IsUrl);
    }

    [Fact]
    public void TrackingRegionGrowsByHalfEachSideAndIsClippedToTheScreen()
    {
        var screen = new Size(1920, 1080);

        // The 100 × 100 box grows by 50 on each side to (450, 350, 200, 200). The 80 × 80 box
        // grows by 40 to (-20, 960, 160, 160), and clipping to 1920 × 1080 leaves x 0 to 140 and y
        // 960 to 1080.
        Assert.Equal(new Rectangle(450, 350, 200, 200), QrCodeService.TrackingRegion(new Rectangle(500, 400, 100, 100), screen));
        Assert.Equal(new Rectangle(0, 960, 140, 120), QrCodeService.TrackingRegion(new Rectangle(20, 1000, 80, 80), screen));
    }
}
