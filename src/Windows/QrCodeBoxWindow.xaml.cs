/*
 * Shows a small clickable overlay over a QR code found on screen, positioned from its
 * physical-pixel bounds. Clicking it raises QrActivated, then either opens the decoded text
 * through the shell when it is a URL or copies it to the clipboard, and closes the window. Once
 * the native handle exists, the window asks to be excluded from screen capture and records whether
 * that worked. CloakWindow and UncloakWindow hide and reshow it through DWM without closing it,
 * and PlaceOver can be called again to move it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using KShot.Interop;
using KShot.Services;

namespace KShot.Windows;

public partial class QrCodeBoxWindow : Window
{
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    private const int DWMWA_CLOAK = 13;

    private readonly QrCodeResult _qrCode;

    public string QrText => _qrCode.Text;
    public System.Drawing.Rectangle QrBounds => _qrCode.Bounds;
    public event Action? QrActivated;
    public bool IsExcludedFromCapture { get; private set; }

    // bounds is in physical (GDI) pixels like everything else in the app
    public QrCodeBoxWindow(QrCodeResult qrCode, double dpiScaleX, double dpiScaleY)
    {
        InitializeComponent();
        _qrCode = qrCode;

        PlaceOver(qrCode.Bounds, dpiScaleX, dpiScaleY);

        // truncate long text for display
        string displayText = qrCode.Text;
        // Keeps the label at 55 characters or fewer: a 60-character text becomes its first 52
        // characters plus "...".
        if (displayText.Length > 55)
            displayText = displayText[..52] + "...";

        UrlText.Text = displayText;

        if (qrCode.IsUrl)
        {
            UrlText.TextDecorations = TextDecorations.Underline;
        }
        else
        {
            UrlText.Foreground = new SolidColorBrush(Color.FromRgb(176, 176, 176));
            IconText.Text = "\uE8C8"; // copy icon
            IconText.Foreground = new SolidColorBrush(Color.FromRgb(176, 176, 176));
        }

        Container.MouseLeftButtonDown += OnClick;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new WindowInteropHelper(this).Handle;
        // The handle is only available once the source is initialized, so this cannot run in the
        // constructor. If the handle is zero or the call fails, the flag stays false.
        IsExcludedFromCapture = handle != IntPtr.Zero &&
            NativeMethods.SetWindowDisplayAffinity(handle, WDA_EXCLUDEFROMCAPTURE);
    }

    public void PlaceOver(System.Drawing.Rectangle bounds, double dpiScaleX, double dpiScaleY)
    {
        // Updates the stored bounds so that QrBounds reflects the new position after a move.
        _qrCode.Bounds = bounds;

        // place over the QR in WPF DIPs
        QrBorder.Width = bounds.Width / dpiScaleX;
        QrBorder.Height = bounds.Height / dpiScaleY;

        // Converts physical pixels to DIPs and offsets by the virtual screen origin. For example,
        // X = 300 at scale 1.5 gives 200 DIPs from the left edge of the virtual screen.
        Left = SystemParameters.VirtualScreenLeft + bounds.X / dpiScaleX;
        Top = SystemParameters.VirtualScreenTop + bounds.Y / dpiScaleY;
    }

    // hide the window through DWM cloaking without closing it
    public void CloakWindow()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero)
        {
            var cloak = 1;
            // A value of 1 cloaks the window and 0 uncloaks it. Without a handle, the call is
            // skipped silently.
            NativeMethods.DwmSetWindowAttribute(hwnd, DWMWA_CLOAK, ref cloak, sizeof(int));
        }
    }

    public void UncloakWindow()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero)
        {
            var cloak = 0;
            NativeMethods.DwmSetWindowAttribute(hwnd, DWMWA_CLOAK, ref cloak, sizeof(int));
        }
    }

    private void OnClick(object? sender, MouseButtonEventArgs e)
    {
        // Raised before the URL or copy action and before Close, so subscribers are notified even
        // if launching fails.
        QrActivated?.Invoke();

        if (_qrCode.IsUrl)
        {
            // open URL in default browser
            try
            {
                // UseShellExecute lets the shell open the URL with its default handler instead of
                // treating the text as an executable. A failed launch is swallowed so the overlay
                // still closes.
                Process.Start(new ProcessStartInfo(_qrCode.Text) { UseShellExecute = true });
            }
            catch { }
        }
        else
        {
            // copy text to clipboard
            Clipboard.SetText(_qrCode.Text);
        }

        // Marks the click handled so it doesn't bubble further before the window closes.
        e.Handled = true;
        Close();
    }
}
