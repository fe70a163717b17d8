/*
 * Settings dialog that copies AppSettings.Instance into its controls when built and writes them
 * back only on Save; Cancel closes without writing anything. Hotkey recording attaches a
 * PreviewKeyDown handler while active. It captures the next non-modifier key pressed together with
 * at least one modifier and holds it as Win32 modifier flags and a virtual-key code in fields
 * until Save. Save also applies the startup mode and, if elevation was just turned on, can
 * relaunch elevated and shut down this instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using KShot.Interop;
using KShot.Services;

namespace KShot.Windows;

public partial class SettingsWindow : Window
{
    private bool _isRecordingHotkey;
    private uint _recordedModifiers;
    private uint _recordedKey;

    public SettingsWindow()
    {
        InitializeComponent();
        LoadSettings();
    }

    /// <summary>
    /// DragMove is called only for the left button, because it requires the left button to be
    /// pressed.
    /// </summary>
    private void OnDragWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void LoadSettings()
    {
        var settings = AppSettings.Instance;

        RadioLocal.IsChecked = settings.UploadMode == UploadMode.Local;
        RadioCloud.IsChecked = settings.UploadMode == UploadMode.Cloud;
        CheckOptimized.IsChecked = settings.UploadOptimized;
        RadioDirectPhoto.IsChecked = settings.LinkMode == LinkMode.DirectPhoto;
        RadioPage.IsChecked = settings.LinkMode == LinkMode.Page;
        CheckOpenEditor.IsChecked = settings.OpenEditor;
        // Combo indexes are cast directly to and from enum values, so the item order must match
        // the enum's numeric order.
        ComboQrMode.SelectedIndex = (int)settings.QrCodeMode;
        ComboSaveFormat.SelectedIndex = (int)settings.SaveFormat;
        CheckWindowSnap.IsChecked = settings.WindowSnap;
        // A null startup mode is displayed as WithSystem.
        ComboStartup.SelectedIndex = (int)(settings.Startup ?? StartupMode.WithSystem);

        // save folder
        SaveFolderPath.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");

        // hotkey
        _recordedModifiers = settings.HotkeyModifiers;
        _recordedKey = settings.HotkeyKey;
        // The last saved hotkey is held in the fields, so cancelling a recording or saving without
        // recording keeps it.
        HotkeyDisplay.Text = settings.HotkeyDisplay;

        UpdateCloudOptionsVisibility();
    }

    private void OnUploadModeChanged(object sender, RoutedEventArgs e)
    {
        UpdateCloudOptionsVisibility();
    }

    private void UpdateCloudOptionsVisibility()
    {
        // Returns early when the element doesn't exist yet, as can happen when a radio button's
        // event fires while InitializeComponent is still building the controls.
        if (CloudOptions == null) return;
        CloudOptions.Visibility = RadioCloud.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var settings = AppSettings.Instance;

        settings.UploadMode = RadioCloud.IsChecked == true ? UploadMode.Cloud : UploadMode.Local;
        settings.UploadOptimized = CheckOptimized.IsChecked == true;
        settings.LinkMode = RadioPage.IsChecked == true ? LinkMode.Page : LinkMode.DirectPhoto;
        settings.OpenEditor = CheckOpenEditor.IsChecked == true;
        // An index of -1 (nothing selected) falls back to enum value 0.
        settings.QrCodeMode = (QrCodeMode)(ComboQrMode.SelectedIndex >= 0 ? ComboQrMode.SelectedIndex : 0);
        settings.SaveFormat = (SaveFormat)(ComboSaveFormat.SelectedIndex >= 0 ? ComboSaveFormat.SelectedIndex : 0);
        settings.WindowSnap = CheckWindowSnap.IsChecked == true;

        settings.HotkeyModifiers = _recordedModifiers;
        settings.HotkeyKey = _recordedKey;
        settings.HotkeyDisplay = HotkeyDisplay.Text;

        var newStartup = (StartupMode)(ComboStartup.SelectedIndex >= 0 ? ComboStartup.SelectedIndex : (int)StartupMode.WithSystem);
        // Computed before Startup is assigned, so it compares the stored elevation flag against
        // the newly chosen mode.
        var elevationChanged = settings.RunElevated != (newStartup is StartupMode.WithSystemAsAdmin or StartupMode.AlwaysAsAdmin);

        settings.Startup = newStartup;
        settings.Save();
        StartupService.Apply(newStartup);

        // Relaunches only when elevation has just been enabled and this process is not already
        // admin. If the elevated relaunch succeeds, this instance exits. Otherwise the dialog
        // simply closes.
        if (elevationChanged && settings.RunElevated && !StartupService.IsRunningAsAdmin()
            && App.RelaunchElevated())
        {
            System.Windows.Application.Current.Shutdown();
            return;
        }

        Close();
    }

    private void ComboStartup_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (StartupHint == null) return;
        // Any index without a named arm, including a none option, gets the default hint.
        StartupHint.Text = (StartupMode)ComboStartup.SelectedIndex switch
        {
            StartupMode.WithSystem => "Launch KShot automatically when Windows starts",
            StartupMode.WithSystemAsAdmin => "Launch elevated at logon via a scheduled task — no UAC prompt",
            StartupMode.AlwaysAsAdmin => "Elevate on every manual launch, but do not start with Windows",
            _ => "KShot only runs when you launch it"
        };
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // === HOTKEY RECORDING ===

    private void HotkeyRecord_Click(object sender, RoutedEventArgs e)
    {
        // Clicking again while recording cancels it and shows the previously recorded combination.
        if (_isRecordingHotkey)
        {
            HotkeyDisplay.Text = FormatHotkey(_recordedModifiers, _recordedKey);
            StopRecordingHotkey();
            return;
        }

        _isRecordingHotkey = true;
        HotkeyDisplay.Text = "Press keys...";
        HotkeyDisplay.Foreground = new SolidColorBrush(Color.FromRgb(79, 195, 247));
        HotkeyRecordBtn.Content = "Stop";

        // Hooked at window level so key presses are caught wherever focus is. The handler is
        // removed in StopRecordingHotkey.
        PreviewKeyDown += HotkeyWindow_PreviewKeyDown;
    }

    private void HotkeyWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Swallows every key while recording, including ignored modifier-only presses, so controls
        // don't react to them.
        e.Handled = true;

        // Combinations with Alt arrive as Key.System, with the actual key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // skip modifier-only presses
        if (key is Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin)
            return;

        // build modifiers
        uint modifiers = 0;
        // Reads the live modifier state and maps it to Win32 flags. For example, Ctrl+Shift+S
        // gives MOD_CONTROL | MOD_SHIFT.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) modifiers |= NativeMethods.MOD_CONTROL;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) modifiers |= NativeMethods.MOD_SHIFT;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) modifiers |= NativeMethods.MOD_ALT;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Windows)) modifiers |= NativeMethods.MOD_WIN;

        // Recording stays active, so the user can press again with a modifier held.
        if (modifiers == 0)
        {
            HotkeyDisplay.Text = "Need modifier key!";
            return;
        }

        var vk = (uint)KeyInterop.VirtualKeyFromKey(key);

        _recordedModifiers = modifiers;
        _recordedKey = vk;
        HotkeyDisplay.Text = FormatHotkey(modifiers, vk);

        StopRecordingHotkey();
    }

    private void StopRecordingHotkey()
    {
        _isRecordingHotkey = false;
        HotkeyDisplay.Foreground = new SolidColorBrush(Color.FromRgb(224, 224, 224));
        HotkeyRecordBtn.Content = "Change";
        PreviewKeyDown -= HotkeyWindow_PreviewKeyDown;
    }

    /// <summary>
    /// Lists modifiers in the fixed order Win, Ctrl, Shift, Alt regardless of press order. For
    /// example, Shift and Ctrl with S gives "Ctrl + Shift + S".
    /// </summary>
    private static string FormatHotkey(uint modifiers, uint vk)
    {
        var parts = new System.Collections.Generic.List<string>();
        if ((modifiers & NativeMethods.MOD_WIN) != 0) parts.Add("Win");
        if ((modifiers & NativeMethods.MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((modifiers & NativeMethods.MOD_SHIFT) != 0) parts.Add("Shift");
        if ((modifiers & NativeMethods.MOD_ALT) != 0) parts.Add("Alt");

        var key = KeyInterop.KeyFromVirtualKey((int)vk);
        parts.Add(key.ToString());

        return string.Join(" + ", parts);
    }

    // === FOLDER ===

    private void OpenSaveFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = SaveFolderPath.Text;
            // The folder is created first so the shell has something to open. Any failure is
            // ignored.
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch { }
    }
}
