/*
 * Checks that AppSettings.Save and AppSettings.Load carry every setting through the file, that a
 * missing or unparsable file gives the defaults, and that RunElevated is derived from Startup and
 * not stored. xUnit builds a new instance for each test, so each test gets its own folder named by
 * a fresh GUID, which Dispose deletes afterwards.
 */
using KShot.Services;

namespace KShot.Tests;

public class AppSettingsTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "kshot-settings-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The "sub" folder doesn't exist when a test starts, so the round trip can only pass if Load
    /// or Save creates it.
    /// </summary>
    private string SettingsPath => Path.Combine(_folder, "sub", "settings.json");

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void SaveAndLoadKeepEveryValueTheSettingsWindowWrites()
    {
        // Each value set below differs from the default that the next test expects. A property
        // that Save leaves out or Load ignores would therefore come back as its default and fail
        // its assertion.
        var settings = AppSettings.Load(SettingsPath);
        settings.UploadMode = UploadMode.Cloud;
        settings.UploadOptimized = true;
        settings.LinkMode = LinkMode.Page;
        settings.OpenEditor = true;
        settings.QrCodeMode = QrCodeMode.Background;
        settings.SaveFormat = SaveFormat.Jpeg;
        settings.WindowSnap = false;
        settings.Startup = StartupMode.Manual;
        settings.HotkeyModifiers = 6;
        settings.HotkeyKey = 0x41;
        settings.HotkeyDisplay = "Ctrl + Shift + A";
        settings.Save();

        var loaded = AppSettings.Load(SettingsPath);

        Assert.Equal(UploadMode.Cloud, loaded.UploadMode);
        Assert.True(loaded.UploadOptimized);
        Assert.Equal(LinkMode.Page, loaded.LinkMode);
        Assert.True(loaded.OpenEditor);
        Assert.Equal(QrCodeMode.Background, loaded.QrCodeMode);
        Assert.Equal(SaveFormat.Jpeg, loaded.SaveFormat);
        Assert.False(loaded.WindowSnap);
        Assert.Equal(StartupMode.Manual, loaded.Startup);
        Assert.Equal(6u, loaded.HotkeyModifiers);
        Assert.Equal(0x41u, loaded.HotkeyKey);
        Assert.Equal("Ctrl + Shift + A", loaded.HotkeyDisplay);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"UploadMode\": ")]
    public void MissingOrCorruptFileGivesTheDefaults(string? content)
    {
        // With null no file is written, so Load finds nothing. The other case writes JSON that is
        // cut off after a property name and can't be parsed.
        if (content != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, content);
        }

        var settings = AppSettings.Load(SettingsPath);

        Assert.Equal(UploadMode.Local, settings.UploadMode);
        Assert.False(settings.UploadOptimized);
        Assert.Equal(LinkMode.DirectPhoto, settings.LinkMode);
        Assert.False(settings.OpenEditor);
        Assert.Equal(QrCodeMode.Off, settings.QrCodeMode);
        Assert.Equal(SaveFormat.Png, settings.SaveFormat);
        Assert.True(settings.WindowSnap);
        Assert.Null(settings.Startup);
        Assert.Equal(0x8u | 0x4u, settings.HotkeyModifiers);
        Assert.Equal(0x53u, settings.HotkeyKey);
        Assert.Equal("Win + Shift + S", settings.HotkeyDisplay);
        // This is the same prefix the stub server's Program listens on when it gets no arguments.
        Assert.Equal("http://127.0.0.1:5080/", settings.ServerUrl);
    }

    [Theory]
    [InlineData(StartupMode.Manual, false)]
    [InlineData(StartupMode.WithSystem, false)]
    [InlineData(StartupMode.WithSystemAsAdmin, true)]
    [InlineData(StartupMode.AlwaysAsAdmin, true)]
    public void RunElevatedFollowsStartup(StartupMode mode, bool elevated)
    {
        var settings = AppSettings.Load(SettingsPath);
        settings.Startup = mode;
        settings.Save();

        // RunElevated is read from the same instance without reloading, and the saved text must
        // not contain its name. It must therefore come from Startup, true only for the two admin
        // modes.
        Assert.Equal(elevated, settings.RunElevated);
        Assert.DoesNotContain("RunElevated", File.ReadAllText(SettingsPath));
    }
}
