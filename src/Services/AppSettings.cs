using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using KShot.Interop;

namespace KShot.Services;

public enum UploadMode { Local, Cloud }

public enum LinkMode { DirectPhoto, Page }

public enum SaveFormat { Png, Jpeg }

public enum StartupMode { Manual, WithSystem, WithSystemAsAdmin, AlwaysAsAdmin }

/// <summary>The settings combo offers "Off" and "On"; "On" is Background.</summary>
public enum QrCodeMode { Off, Background }

public class AppSettings
{
    /// <summary>The program's folder under the user's roaming application data; log.txt lives here too.</summary>
    internal static readonly string Folder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KShot");

    private static readonly Lazy<AppSettings> _instance = new(() => Load(Path.Combine(Folder, "settings.json")));
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static AppSettings Instance => _instance.Value;

    private string _path = "";

    public UploadMode UploadMode { get; set; } = UploadMode.Local;
    public bool UploadOptimized { get; set; }
    public LinkMode LinkMode { get; set; } = LinkMode.DirectPhoto;
    public bool OpenEditor { get; set; }
    public QrCodeMode QrCodeMode { get; set; } = QrCodeMode.Off;
    public SaveFormat SaveFormat { get; set; } = SaveFormat.Png;
    public bool WindowSnap { get; set; } = true;

    /// <summary>Null until the user first picks a startup mode.</summary>
    public StartupMode? Startup { get; set; }

    public uint HotkeyModifiers { get; set; } = NativeMethods.MOD_WIN | NativeMethods.MOD_SHIFT;
    public uint HotkeyKey { get; set; } = 0x53; // S
    public string HotkeyDisplay { get; set; } = "Win + Shift + S";

    /// <summary>Base address of the upload and update server.</summary>
    public string ServerUrl { get; set; } = "http://127.0.0.1:5080/";

    [JsonIgnore]
    public bool RunElevated => Startup is StartupMode.WithSystemAsAdmin or StartupMode.AlwaysAsAdmin;

    public static AppSettings Load(string path)
    {
        AppSettings? settings = null;
        try
        {
            settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception ex)
        {
            LogService.Warn($"Settings not read from {path}, using defaults: {ex.Message}");
        }

        settings ??= new AppSettings();
        settings._path = path;
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(this, JsonOptions));
    }
}
