using System.Windows;

namespace KShot.Windows;

/// <summary>Shows the download of an update and the restart that follows.</summary>
public partial class UpdateWindow : Window
{
    public UpdateWindow()
    {
        InitializeComponent();
    }

    public void SetProgress(int current, int total, string fileName)
    {
        StatusText.Text = $"Downloading {fileName} ({current} of {total})";
        Progress.Value = total > 0 ? (double)current / total : 0;
    }

    public void SetRestarting()
    {
        StatusText.Text = "Restarting KShot…";
        Progress.Value = 1;
    }
}
