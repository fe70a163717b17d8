using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace KShot.Windows;

/// <summary>A notification at the bottom right of the work area.</summary>
public partial class ToastWindow : Window
{
    private static readonly TimeSpan ShowTime = TimeSpan.FromSeconds(4);

    private string? _path;
    private Action? _onCancel;
    private bool _closed;

    public ToastWindow()
    {
        InitializeComponent();
        // The height is known only after layout, so the toast is placed once it has loaded.
        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 16;
            Top = area.Bottom - ActualHeight - 16;
        };
        Closed += (_, _) => _closed = true;
    }

    /// <summary>Shows the image and message, closing itself after a few seconds; a click opens the path.</summary>
    public void Show(BitmapSource? image, string? path, string? message = null)
    {
        _path = path;
        if (image != null)
        {
            Thumbnail.Source = image;
            ThumbnailPanel.Visibility = Visibility.Visible;
        }
        MessageText.Text = message ?? "Screenshot copied to clipboard and saved";
        base.Show();

        var timer = new DispatcherTimer { Interval = ShowTime };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            ForceClose();
        };
        timer.Start();
    }

    /// <summary>Shows an upload in progress; it stays until closed.</summary>
    public void ShowUploading(Action onCancel)
    {
        _onCancel = onCancel;
        MessageText.Text = "Uploading…";
        UploadPanel.Visibility = Visibility.Visible;
        base.Show();
    }

    public void SetProgress(double progress) => UploadProgress.Value = progress;

    public void ForceClose()
    {
        if (!_closed) Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        _onCancel?.Invoke();
        ForceClose();
    }

    private void OnClick(object sender, MouseButtonEventArgs e)
    {
        // The uploading toast closes only through Cancel or its owner.
        if (_onCancel != null) return;
        if (_path != null)
        {
            try { Process.Start(new ProcessStartInfo(_path) { UseShellExecute = true }); }
            catch { }
        }
        ForceClose();
    }
}
