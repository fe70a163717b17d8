/*
 * Runs a tray-resident screenshot tool. On startup it allows only one running instance through a
 * named mutex, can relaunch itself elevated, sets DPI awareness and applies any pending update,
 * then installs a tray menu, a registered hotkey and a low-level keyboard hook. Region captures
 * pass from a trigger through a 150 ms delay into a full-screen overlay, then optionally an
 * editor, and end in SaveAndNotifyAsync, which either uploads and copies a URL or copies the image
 * and saves it locally. The _isOverlayOpen flag is checked by every capture entry point and by the
 * QR timer. A background timer finds QR codes, shows a box window over each, tracks them with fast
 * region scans and closes boxes after repeated misses.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using KShot.Interop;
using KShot.Services;
using KShot.Windows;
using WinForms = System.Windows.Forms;

namespace KShot;

public partial class App : Application
{
    private WinForms.NotifyIcon? _trayIcon;
    private HwndSource? _hwndSource;
    /// <summary>
    /// Handle returned by SetWindowsHookEx. It stays zero if no hook was installed, and the exit
    /// paths skip unhooking in that case.
    /// </summary>
    private IntPtr _keyboardHook = IntPtr.Zero;
    /// <summary>
    /// Holds the delegate passed to native code, so the garbage collector cannot reclaim it while
    /// the hook is installed. A delegate referenced only by native code could be collected, and the
    /// next callback would then fail.
    /// </summary>
    private NativeMethods.LowLevelKeyboardProc? _hookProc;
    /// <summary>
    /// Set when a region or OCR capture is triggered and cleared when its overlay or editor closes
    /// or fails. While set, it blocks new captures and background QR ticks, and it routes hooked
    /// keys to the overlay.
    /// </summary>
    private bool _isOverlayOpen;
    /// <summary>
    /// The overlay currently on screen. The keyboard hook and QR box activation act on it, and each
    /// overlay's Closed handler resets it to null.
    /// </summary>
    private OverlayWindow? _currentOverlay;
    /// <summary>
    /// Static because the static RelaunchElevated must release it and take it back.
    /// </summary>
    private static Mutex? _mutex;
    private DispatcherTimer? _qrScanTimer;
    /// <summary>
    /// Re-entry guard for the async void scan methods. A timer tick can fire while the previous
    /// scan is still awaiting Task.Run, and this flag makes that tick return at once.
    /// </summary>
    private volatile bool _qrScanning;
    /// <summary>
    /// One window per displayed QR code. Each window removes itself from this list in its Closed
    /// handler.
    /// </summary>
    private readonly List<QrCodeBoxWindow> _qrBoxWindows = new();
    /// <summary>
    /// Consecutive scans in which a displayed code's text was not found, keyed by decoded text. Two
    /// boxes showing the same text would therefore share one counter.
    /// </summary>
    private readonly Dictionary<string, int> _qrMissCount = new();
    private readonly object _qrLock = new();
    /// <summary>
    /// Example: a box whose code is missed on three scans in a row reaches 3 and is closed by
    /// CloseStaleBoxes. A hit in between removes the entry and starts the count again from zero.
    /// </summary>
    private const int QrMissThreshold = 3; // close after this many consecutive misses
    /// <summary>
    /// Id used to register and unregister the hotkey, and matched against wParam in WndProc.
    /// </summary>
    private const int HOTKEY_ID = 9000;
    private SettingsWindow? _settingsWindow;
    /// <summary>
    /// Cancels the cloud upload in progress. A new upload cancels the previous one, and the
    /// uploading toast's cancel action cancels the current one.
    /// </summary>
    private CancellationTokenSource? _uploadCts;

    /// <summary>
    /// The timer ticks every 2 s while no boxes are shown and every 120 ms while boxes are shown,
    /// so boxes follow codes that move. With boxes present, a full-screen rescan happens at most
    /// once per QrFullScanInterval.
    /// </summary>
    private static readonly TimeSpan QrIntervalIdle        = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan QrIntervalActive      = TimeSpan.FromMilliseconds(120);
    private static readonly TimeSpan QrFullScanInterval    = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Starting at MinValue means the first check against QrFullScanInterval always passes.
    /// </summary>
    private DateTime _lastFullScan = DateTime.MinValue;

    /// <summary>
    /// The steps run in a fixed order: instance guard, elevation, DPI awareness, update check, then
    /// tray, hotkey and hook. Because the update check is awaited, the tray icon and hotkeys only
    /// appear after it finishes.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Single instance guard
        _mutex = new Mutex(true, "KShot_SingleInstance_Mutex", out bool isNewInstance);
        // With initiallyOwned set to true, this process owns the mutex only if the name was new. A
        // second instance never owns it.
        if (!isNewInstance)
        {
            MessageBox.Show("KShot is already running.", "KShot", MessageBoxButton.OK, MessageBoxImage.Information);
            _mutex.Dispose();
            // Nulling the field means OnExit, which runs after Shutdown, does not try to release a
            // mutex this process never owned.
            _mutex = null;
            Shutdown();
            return;
        }

        // Relaunch as admin if the user opted in (skip if already elevated).
        if (AppSettings.Instance.RunElevated && !StartupService.IsRunningAsAdmin())
        {
            // A true result means the elevated copy started, so this copy exits. On false,
            // RelaunchElevated has already taken the mutex back.
            if (RelaunchElevated())
            {
                Shutdown();
                return;
            }

            // UAC was declined — keep running unelevated rather than exiting.
            LogService.Info("UAC declined or elevation failed; continuing unelevated");
        }

        // DPI awareness — must be called before any window is created
        // PROCESS_PER_MONITOR_DPI_AWARE = 2
        try { NativeMethods.SetProcessDpiAwareness(2); }
        catch
        {
            // If the per-monitor call throws, the older system-wide DPI-aware call is tried. If
            // that also fails, the error is only logged.
            try { NativeMethods.SetProcessDPIAware(); }
            catch (Exception ex) { LogService.Warn($"DPI awareness failed: {ex.Message}"); }
        }

        // Auto-update check
        try
        {
            var changed = await AutoUpdateService.CheckForUpdatesAsync();
            // The property pattern treats both a null result and an empty list as nothing to
            // update.
            if (changed is { Count: > 0 })
            {
                var updateWindow = new UpdateWindow();
                updateWindow.Show();

                // Each progress report is marshalled onto the UI thread with Dispatcher.Invoke
                // before it touches the window.
                await AutoUpdateService.DownloadUpdatesAsync(changed, (current, total, fileName) =>
                {
                    Dispatcher.Invoke(() => updateWindow.SetProgress(current, total, fileName));
                });

                updateWindow.SetRestarting();
                // Gives the window 800 ms to show its restarting state before the update is
                // applied.
                await Task.Delay(800);

                AutoUpdateService.ApplyUpdateAndRestart();
                // Shut down gracefully if ApplyUpdateAndRestart returns
                _mutex?.ReleaseMutex();
                _mutex?.Dispose();
                _mutex = null;
                Shutdown();
                return;
            }
        }
        catch (Exception ex)
        {
            // A failed check or download is only logged, and startup continues with the current
            // files.
            LogService.Error("Auto-update check failed", ex);
        }

        // Initialize tray icon
        SetupTrayIcon();

        // Initialize hotkey
        SetupHotkey();

        // Install low-level keyboard hook for hotkey interception
        InstallKeyboardHook();

        // Start QR scanner in background mode if enabled
        UpdateQrScanner();
    }

    /// <summary>
    /// Frees the single-instance mutex so the elevated copy can take it, and takes it back when
    /// the copy did not start.
    /// </summary>
    internal static bool RelaunchElevated()
    {
        // ReleaseMutex must run on the thread that owns the mutex; here that is the UI thread that
        // created it in OnStartup.
        _mutex?.ReleaseMutex();
        if (StartupService.RelaunchElevated())
        {
            _mutex?.Dispose();
            _mutex = null;
            return true;
        }
        // WaitOne takes ownership back, so this instance keeps blocking later launches after
        // elevation was declined.
        _mutex?.WaitOne();
        return false;
    }

    private void SetupTrayIcon()
    {
        // This text is placeholder only. RegisterConfiguredHotkey replaces it with the configured
        // hotkey, and that works because SetupTrayIcon runs before SetupHotkey.
        _trayIcon = new WinForms.NotifyIcon
        {
            Text = "KShot — Win+Shift+S to capture",
            Visible = true
        };

        // Load icon from embedded resource
        using var resStream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/icon.ico")).Stream;
        // The resource stream is disposed when this method returns, after the icon has been built
        // from it.
        _trayIcon.Icon = new System.Drawing.Icon(resStream);

        // Context menu
        var contextMenu = new WinForms.ContextMenuStrip();
        contextMenu.Items.Add("Capture Region", null, (_, _) => TriggerCapture());
        contextMenu.Items.Add("Capture Fullscreen", null, (_, _) => CaptureFullscreen());
        contextMenu.Items.Add("Capture Active Window", null, (_, _) => CaptureActiveWindow());
        contextMenu.Items.Add("Copy Text (OCR)", null, (_, _) => CaptureOcr());
        contextMenu.Items.Add(new WinForms.ToolStripSeparator());
        contextMenu.Items.Add("Settings", null, (_, _) => OpenSettings());
        contextMenu.Items.Add(new WinForms.ToolStripSeparator());
        contextMenu.Items.Add("Exit", null, (_, _) => ExitApplication());

        _trayIcon.ContextMenuStrip = contextMenu;

        // Click handler
        _trayIcon.DoubleClick += (_, _) => TriggerCapture();
    }

    private void SetupHotkey()
    {
        // An invisible, zero-size window whose role here is to own the hotkey registration and
        // receive WM_HOTKEY through WndProc.
        var parameters = new HwndSourceParameters("KShotHotkeyWindow")
        {
            Width = 0,
            Height = 0,
            WindowStyle = 0
        };

        _hwndSource = new HwndSource(parameters);
        _hwndSource.AddHook(WndProc);

        RegisterConfiguredHotkey();
    }

    private void RegisterConfiguredHotkey()
    {
        if (_hwndSource == null) return;

        // Unregistering first lets this method be called again after settings change, replacing
        // the old key combination. On the first call there is nothing to unregister and the result
        // is ignored.
        NativeMethods.UnregisterHotKey(_hwndSource.Handle, HOTKEY_ID);

        var s = AppSettings.Instance;
        // MOD_NOREPEAT stops auto-repeat from sending repeated WM_HOTKEY messages while the keys
        // are held down.
        if (!NativeMethods.RegisterHotKey(_hwndSource.Handle, HOTKEY_ID,
                                          s.HotkeyModifiers | NativeMethods.MOD_NOREPEAT,
                                          s.HotkeyKey))
        {
            // Failure is only logged. The low-level hook below checks the same configured key and
            // modifiers, so it can still trigger a capture.
            LogService.Warn($"Could not register hotkey {s.HotkeyDisplay} (may be already registered)");
        }
        else
        {
            LogService.Info($"Hotkey registered: {s.HotkeyDisplay}");
        }

        if (_trayIcon != null)
            _trayIcon.Text = $"KShot — {s.HotkeyDisplay} to capture";
    }

    private void InstallKeyboardHook()
    {
        _hookProc = LowLevelKeyboardCallback;
        using var curProcess = Process.GetCurrentProcess();
        using var curModule = curProcess.MainModule!;
        // The hook uses the executable's module handle and thread id 0, which makes it a global
        // low-level hook that sees keystrokes for every application on the desktop.
        var moduleHandle = NativeMethods.GetModuleHandle(curModule.ModuleName);
        _keyboardHook = NativeMethods.SetWindowsHookEx(
            NativeMethods.WH_KEYBOARD_LL,
            _hookProc,
            moduleHandle,
            0);
    }

    /// <summary>
    /// Returning 1 swallows the keystroke, while CallNextHookEx passes it on to other hooks and
    /// applications. Every action is queued with BeginInvoke so the callback itself returns
    /// quickly.
    /// </summary>
    private IntPtr LowLevelKeyboardCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // Negative nCode values and key-up messages are never examined; they always go straight to
        // CallNextHookEx.
        if (nCode >= 0 && (wParam == NativeMethods.WM_KEYDOWN || wParam == NativeMethods.WM_SYSKEYDOWN))
        {
            // lParam points to a KBDLLHOOKSTRUCT whose vkCode holds the virtual-key code of the
            // key pressed.
            var kbStruct = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);

            // Handle overlay keyboard shortcuts BEFORE anything else
            if (_isOverlayOpen && _currentOverlay != null)
            {
                // While an input box is active, only Enter and Escape are claimed, so every other
                // key reaches the input as typing.
                if (_currentOverlay.HasActiveInput)
                {
                    if (kbStruct.vkCode == NativeMethods.VK_RETURN)
                    {
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _currentOverlay?.TriggerEnter());
                        return 1;
                    }
                    else if (kbStruct.vkCode == NativeMethods.VK_ESCAPE)
                    {
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _currentOverlay?.TriggerEscape());
                        return 1;
                    }
                }
                else
                {
                    if (kbStruct.vkCode == NativeMethods.VK_ESCAPE)
                    {
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _currentOverlay?.TriggerEscape());
                        return 1;
                    }
                    else if (kbStruct.vkCode == NativeMethods.VK_SPACE)
                    {
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _currentOverlay?.TriggerSpace());
                        return 1;
                    }
                    else if (kbStruct.vkCode == NativeMethods.VK_Z)
                    {
                        // Bit 0x8000 of GetAsyncKeyState means the key is down right now. Left and
                        // right keys are tested separately. Example: Ctrl+Shift+Z triggers redo,
                        // Ctrl+Z triggers undo, and a plain Z falls through.
                        bool ctrl = ((NativeMethods.GetAsyncKeyState(NativeMethods.VK_LCONTROL) & 0x8000) != 0) ||
                                    ((NativeMethods.GetAsyncKeyState(NativeMethods.VK_RCONTROL) & 0x8000) != 0);
                        if (ctrl)
                        {
                            bool shift = ((NativeMethods.GetAsyncKeyState(NativeMethods.VK_LSHIFT) & 0x8000) != 0) ||
                                         ((NativeMethods.GetAsyncKeyState(NativeMethods.VK_RSHIFT) & 0x8000) != 0);
                            if (shift)
                                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _currentOverlay?.TriggerRedo());
                            else
                                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _currentOverlay?.TriggerUndo());
                            return 1; // Claim Z only when Ctrl is held
                        }
                    }
                    else if (kbStruct.vkCode == NativeMethods.VK_Y)
                    {
                        bool ctrl = ((NativeMethods.GetAsyncKeyState(NativeMethods.VK_LCONTROL) & 0x8000) != 0) ||
                                    ((NativeMethods.GetAsyncKeyState(NativeMethods.VK_RCONTROL) & 0x8000) != 0);
                        if (ctrl)
                        {
                            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _currentOverlay?.TriggerRedo());
                            return 1; // Claim Y only when Ctrl is held
                        }
                    }

                    // Single-letter tool shortcuts apply only while the editor is open. Letter
                    // virtual-key codes equal their uppercase character codes, so 'A' matches the
                    // A key. Letters not listed here fall through to the hotkey check.
                    if (_currentOverlay?.IsEditorOpen == true)
                    {
                        switch (kbStruct.vkCode)
                        {
                            case 'A':
                                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _currentOverlay?.TriggerToolSwitch(OverlayWindow.DrawToolType.Arrow));
                                return 1;
                            case 'R':
                                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _currentOverlay?.TriggerToolSwitch(OverlayWindow.DrawToolType.Rect));
                                return 1;
                            case 'B':
                                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _currentOverlay?.TriggerToolSwitch(OverlayWindow.DrawToolType.Blur));
                                return 1;
                            case 'T':
                                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _currentOverlay?.TriggerToolSwitch(OverlayWindow.DrawToolType.Text));
                                return 1;
                            case 'H':
                                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _currentOverlay?.TriggerToolSwitch(OverlayWindow.DrawToolType.Highlight));
                                return 1;
                            case 'N':
                                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _currentOverlay?.TriggerToolSwitch(OverlayWindow.DrawToolType.Number));
                                return 1;
                            case 'O':
                                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _currentOverlay?.TriggerOcr());
                                return 1;
                        }
                    }
                }
            }

            // This check also runs while an overlay is open. In that case TriggerCapture returns
            // early, but the key is still swallowed.
            var settings = AppSettings.Instance;
            if (kbStruct.vkCode == settings.HotkeyKey)
            {
                // Verify exactly the configured modifiers are held
                uint required = settings.HotkeyModifiers;
                // match starts true, so the Win test can assign it directly and each later test is
                // ANDed in. Modifiers not required are not inspected. Example: for Win+Shift+S, S
                // plus either Win key and either Shift key gives a match.
                bool match = true;
                if ((required & NativeMethods.MOD_WIN)   != 0)
                    match = ((NativeMethods.GetAsyncKeyState(NativeMethods.VK_LWIN) & 0x8000) != 0 ||
                             (NativeMethods.GetAsyncKeyState(NativeMethods.VK_RWIN) & 0x8000) != 0);
                if ((required & NativeMethods.MOD_SHIFT) != 0)
                    match = match && ((NativeMethods.GetAsyncKeyState(NativeMethods.VK_LSHIFT)   & 0x8000) != 0 ||
                                      (NativeMethods.GetAsyncKeyState(NativeMethods.VK_RSHIFT)   & 0x8000) != 0);
                if ((required & NativeMethods.MOD_CONTROL) != 0)
                    match = match && ((NativeMethods.GetAsyncKeyState(NativeMethods.VK_LCONTROL) & 0x8000) != 0 ||
                                      (NativeMethods.GetAsyncKeyState(NativeMethods.VK_RCONTROL) & 0x8000) != 0);
                if ((required & NativeMethods.MOD_ALT)   != 0)
                    match = match && ((NativeMethods.GetAsyncKeyState(NativeMethods.VK_LMENU)    & 0x8000) != 0 ||
                                      (NativeMethods.GetAsyncKeyState(NativeMethods.VK_RMENU)    & 0x8000) != 0);

                if (match)
                {
                    // Returning 1 keeps the combination from also reaching other applications or
                    // the system's own handler for it.
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(TriggerCapture);
                    return 1;
                }
            }
        }

        return NativeMethods.CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Hotkey messages with any id other than HOTKEY_ID fall through unhandled; the return value is
    /// ignored by HwndSource unless handled is set.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_HOTKEY)
        {
            // For WM_HOTKEY, wParam carries the id given to RegisterHotKey.
            int id = wParam.ToInt32();
            if (id == HOTKEY_ID) // Our hotkey
            {
                TriggerCapture();
                handled = true;
            }
        }
        return IntPtr.Zero;
    }

    private void OpenSettings()
    {
        // Only one settings window exists at a time; asking again brings the open one to the
        // front.
        if (_settingsWindow != null && _settingsWindow.IsVisible)
        {
            _settingsWindow.Activate();
            return;
        }
        _settingsWindow = new SettingsWindow();
        // When settings close, they are applied again: the QR scanner restarts in the chosen mode
        // and the hotkey is re-registered.
        _settingsWindow.Closed += (_, _) => { _settingsWindow = null; UpdateQrScanner(); RegisterConfiguredHotkey(); };
        _settingsWindow.Show();
    }

    private void TriggerCapture()
    {
        // The flag is set before the delayed capture, so repeated triggers within the 150 ms
        // window are ignored.
        if (_isOverlayOpen) return;
        _isOverlayOpen = true;

        try
        {
            // The screen is grabbed 150 ms later on the dispatcher, giving the UI that triggered
            // the capture time to repaint.
            var delayTimer = new DispatcherTimer();
            delayTimer.Interval = TimeSpan.FromMilliseconds(150);
            delayTimer.Tick += (_, __) =>
            {
                delayTimer.Stop();
                DoCapture();
            };
            delayTimer.Start();
        }
        catch (Exception ex)
        {
            LogService.Error("TriggerCapture failed", ex);
            _isOverlayOpen = false;
        }
    }

    private void DoCapture()
    {
        try
        {
            // If QR boxes are excluded from capture (best path), nothing needs to
            // happen — the screenshot won't see them. On fallback paths, hide and
            // flush DWM so the screenshot doesn't contain the boxes.
            if (_qrBoxWindows.Any(w => !w.IsExcludedFromCapture))
            {
                HideQrBoxes();
                NativeMethods.DwmFlush();
            }

            // Scan for QR codes while the screen still shows the user's content.
            List<QrCodeResult>? qrResults = null;
            // The scan runs before the overlay covers the screen. Any scan error is swallowed and
            // the capture continues without boxes.
            if (AppSettings.Instance.QrCodeMode != QrCodeMode.Off)
            {
                try { qrResults = QrCodeService.ScanScreen(); }
                catch { }
            }

            // Show overlay that stays open for selection
            var screenshot = ScreenCaptureService.CaptureFullScreen();

            var overlay = new OverlayWindow();
            _currentOverlay = overlay;
            overlay.SetScreenshot(screenshot);
            // Possible outcomes: cancelled or nothing selected only clears the flag; an editor
            // already used inside the overlay saves with its upload override; otherwise the
            // OpenEditor setting either opens the editor, which keeps the flag set until it
            // closes, or saves at once.
            overlay.Closed += (_, _) =>
            {
                _currentOverlay = null;
                // This also closes background-scan boxes, since all boxes share one list.
                CloseQrBoxes();
                if (!overlay.WasCancelled && overlay.SelectedRegionImage != null)
                {
                    var result = overlay.SelectedRegionImage;
                    var modeOverride = overlay.UploadModeOverride;
                    if (overlay.EditorRequested)
                    {
                        // Editor was shown — skip re-opening it, go straight to save/upload.
                        _isOverlayOpen = false;
                        // The save is started and not awaited; its own handlers report the result
                        // through toasts.
                        _ = SaveAndNotifyAsync(result, modeOverride);
                    }
                    else
                    {
                        // Open editor after selection if setting is on
                        if (AppSettings.Instance.OpenEditor)
                        {
                            var editor = new EditorWindow();
                            editor.SetImage(result);
                            // The editor's result is saved without the overlay's upload override,
                            // so the UploadMode from settings applies.
                            editor.Closed += async (_, _) =>
                            {
                                _isOverlayOpen = false;
                                if (!editor.WasCancelled && editor.ResultImage != null)
                                    await SaveAndNotifyAsync(editor.ResultImage);
                            };
                            editor.Show();
                            editor.Activate();
                        }
                        else
                        {
                            _isOverlayOpen = false;
                            _ = SaveAndNotifyAsync(result);
                        }
                    }
                }
                else
                {
                    _isOverlayOpen = false;
                }
            };
            overlay.Show();
            overlay.Activate();

            // Display QR boxes over the overlay.
            if (qrResults != null && qrResults.Count > 0)
            {
                // Loaded priority runs this after the overlay has been shown, so the new boxes are
                // created and made topmost above it. Existing boxes are closed first so none are
                // doubled.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                {
                    CloseQrBoxes();
                    AddQrBoxes(qrResults);
                });
            }
        }
        catch (Exception ex)
        {
            LogService.Error("DoCapture failed", ex);
            _isOverlayOpen = false;
        }
    }

    private void CaptureFullscreen()
    {
        // Fullscreen capture neither sets the flag nor waits; it grabs and saves at once.
        if (_isOverlayOpen) return;

        try
        {
            var image = ScreenCaptureService.CaptureFullScreen();
            _ = SaveAndNotifyAsync(image);
        }
        catch (Exception ex)
        {
            LogService.Error("Fullscreen capture failed", ex);
        }
    }

    private void CaptureActiveWindow()
    {
        if (_isOverlayOpen) return;

        try
        {
            var hwnd = NativeMethods.GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return;

            // The extended frame bounds give the window's visible frame. A return value of 0
            // (S_OK) means the call succeeded.
            int hr = NativeMethods.DwmGetWindowAttribute(
                hwnd, NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS,
                out var r, Marshal.SizeOf<NativeMethods.RECT>());

            // Fall back to GetWindowRect if DWM call fails (e.g. minimised)
            if (hr != 0 && !NativeMethods.GetWindowRect(hwnd, out r))
                return;

            // Example: Left 100, Right 900, Top 50, Bottom 650 gives an 800×600 region.
            var w = r.Right - r.Left;
            var h = r.Bottom - r.Top;
            // An empty or inverted rectangle ends the capture silently.
            if (w <= 0 || h <= 0) return;

            // The bitmap is disposed when the method returns; ConvertBitmapToSource has already
            // copied its pixels by then.
            using var bitmap = ScreenCaptureService.CaptureRegionBitmap(new System.Drawing.Rectangle(r.Left, r.Top, w, h));
            var image = ConvertBitmapToSource(bitmap);
            _ = SaveAndNotifyAsync(image);
        }
        catch (Exception ex)
        {
            LogService.Error("Active window capture failed", ex);
        }
    }

    private void CaptureOcr()
    {
        if (_isOverlayOpen) return;
        // Same gating and 150 ms delay as TriggerCapture, but the selection is sent to OCR instead
        // of being saved.
        _isOverlayOpen = true;

        try
        {
            var delayTimer = new DispatcherTimer();
            delayTimer.Interval = TimeSpan.FromMilliseconds(150);
            delayTimer.Tick += (_, __) =>
            {
                delayTimer.Stop();
                DoOcrCapture();
            };
            delayTimer.Start();
        }
        catch (Exception ex)
        {
            LogService.Error("CaptureOcr failed", ex);
            _isOverlayOpen = false;
        }
    }

    private void DoOcrCapture()
    {
        try
        {
            var screenshot = ScreenCaptureService.CaptureFullScreen();
            var overlay = new OverlayWindow();
            _currentOverlay = overlay;
            overlay.SetScreenshot(screenshot);
            // The flag is cleared before OCR is awaited, so a new capture may start while text
            // recognition is still running.
            overlay.Closed += async (_, _) =>
            {
                _currentOverlay = null;
                _isOverlayOpen = false;
                if (!overlay.WasCancelled && overlay.SelectedRegionImage != null)
                {
                    try
                    {
                        var text = await OcrService.ExtractTextAsync(overlay.SelectedRegionImage);
                        // A null result means no text was recognised; the clipboard is left
                        // unchanged.
                        if (text != null)
                        {
                            System.Windows.Clipboard.SetText(text);
                            SoundService.PlayHarmony();
                            new ToastWindow().Show(overlay.SelectedRegionImage, null, "Text copied to clipboard");
                        }
                        else
                        {
                            new ToastWindow().Show(overlay.SelectedRegionImage, null, "No text found");
                        }
                    }
                    catch (Exception ex)
                    {
                        new ToastWindow().Show(null, null, "OCR failed: " + ex.Message);
                    }
                }
            };
            overlay.Show();
            overlay.Activate();
        }
        catch (Exception ex)
        {
            LogService.Error("DoOcrCapture failed", ex);
            _isOverlayOpen = false;
        }
    }

    /// <summary>
    /// Round-trips through PNG in memory. BitmapCacheOption.OnLoad decodes the whole image before
    /// the stream is disposed, so the returned frame does not depend on the stream.
    /// </summary>
    private static BitmapSource ConvertBitmapToSource(System.Drawing.Bitmap bitmap)
    {
        using var ms = new System.IO.MemoryStream();
        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        var decoder = new PngBitmapDecoder(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        return decoder.Frames[0];
    }

    private async Task SaveAndNotifyAsync(System.Windows.Media.Imaging.BitmapSource image, UploadMode? modeOverride = null)
    {
        var settings = AppSettings.Instance;
        // An override from the overlay wins over the configured upload mode.
        var effectiveMode = modeOverride ?? settings.UploadMode;

        if (effectiveMode == UploadMode.Cloud)
        {
            // Cancel any previous upload
            _uploadCts?.Cancel();
            _uploadCts = new CancellationTokenSource();
            var ct = _uploadCts.Token;

            var progressToast = new ToastWindow();
            var progress = new Progress<double>(p => Dispatcher.Invoke(() => progressToast.SetProgress(p)));

            // The lambda reads _uploadCts when clicked, so it cancels whichever upload is current
            // at that moment.
            progressToast.ShowUploading(() => _uploadCts?.Cancel());

            try
            {
                var url = await CloudUploadService.UploadAsync(image, settings.UploadOptimized, progress, ct);
                progressToast.ForceClose();

                // A null URL means the upload failed. The image is then copied and saved locally,
                // and the toast shows CloudUploadService.LastError when one is set.
                if (url != null)
                {
                    var path = ScreenCaptureService.SaveToTemp(image);
                    System.Windows.Clipboard.SetText(url);
                    SoundService.PlayHarmony();
                    new ToastWindow().Show(image, path, "URL copied to clipboard");
                }
                else
                {
                    ScreenCaptureService.CopyToClipboard(image);
                    var path = ScreenCaptureService.SaveToTemp(image);
                    var error = CloudUploadService.LastError;
                    var message = error != null ? "Upload failed: " + error : "Upload failed — saved locally";
                    new ToastWindow().Show(image, path, message);
                }
            }
            catch (OperationCanceledException)
            {
                // The uploading toast is closed, and the image is still copied and saved locally.
                progressToast.ForceClose();
                ScreenCaptureService.CopyToClipboard(image);
                var path = ScreenCaptureService.SaveToTemp(image);
                new ToastWindow().Show(image, path, "Upload cancelled — saved locally");
            }
        }
        else // Local
        {
            // Local mode copies to the clipboard and saves a temp file; the toast shows the saved
            // path.
            ScreenCaptureService.CopyToClipboard(image);
            var savedPath = ScreenCaptureService.SaveToTemp(image);
            SoundService.PlayHarmony();
            new ToastWindow().Show(image, savedPath);
        }
    }

    // ------------------------------------------------------------------ //
    //  QR Code helpers
    // ------------------------------------------------------------------ //

    private void UpdateQrScanner()
    {
        // Always stops the timer and closes all boxes first. Only Background mode starts a new
        // timer; other modes scan only during a region capture, and Off does not scan at all.
        var mode = AppSettings.Instance.QrCodeMode;
        _qrScanTimer?.Stop();
        _qrScanTimer = null;
        CloseQrBoxes();

        if (mode == QrCodeMode.Background)
        {
            // Fixed slow interval; handler shortens it when boxes are on screen.
            _qrScanTimer = new DispatcherTimer { Interval = QrIntervalIdle };
            _qrScanTimer.Tick += OnQrScanTick;
            _qrScanTimer.Start();
        }
    }

    private async void OnQrScanTick(object? sender, EventArgs e)
    {
        // Skipped while a scan is running or an overlay is open, so scans never overlap and never
        // disturb a capture.
        if (_qrScanning || _isOverlayOpen) return;
        _qrScanning = true;

        try
        {
            // Periodically do a full-screen scan so codes that moved elsewhere, or
            // are brand new, get discovered — the tracking path below only watches
            // the codes we already have.
            bool doFull = _qrBoxWindows.Count == 0 ||
                          DateTime.UtcNow - _lastFullScan >= QrFullScanInterval;
            if (doFull) _lastFullScan = DateTime.UtcNow;

            if (doFull)
            {
                // Boxes are hidden only for the grab itself and shown again before decoding
                // begins.
                bool hideBoxes = _qrBoxWindows.Any(w => !w.IsExcludedFromCapture);
                if (hideBoxes)
                {
                    HideQrBoxes();
                    NativeMethods.DwmFlush();
                }

                using var bitmap = ScreenCaptureService.CaptureFullScreenBitmap();
                if (hideBoxes) ShowQrBoxes();
                // Decoding runs off the UI thread. The bitmap stays alive across the await because
                // it is disposed only when the method scope ends.
                var results = await Task.Run(() => QrCodeService.ScanBitmap(bitmap, false));
                ProcessScanResults(results);
            }
            else
            {
                // --- Fast path: zoom-in track each visible box via its live region ---
                var boxes = _qrBoxWindows.ToList();
                var screen = ScreenCaptureService.VirtualScreenSize;
                // Each box's bounds define a region around it to capture. The region's top-left is
                // passed to DecodeRegion along with its bitmap.
                var shots = boxes.Select(w => QrCodeService.TrackingRegion(w.QrBounds, screen))
                                 .Select(r => (r, ScreenCaptureService.CaptureRegionBitmap(r))).ToList();
                List<QrCodeResult?> perBox;
                try
                {
                    perBox = await Task.Run(() => shots
                        .Select(s => QrCodeService.DecodeRegion(s.Item2, s.r.Location))
                        .ToList());
                }
                finally
                {
                    // The region bitmaps are disposed even if decoding throws.
                    foreach (var (_, bmp) in shots) bmp.Dispose();
                }

                // Update box positions
                var (dpiX, dpiY) = QrCodeService.GetDpiScale();
                // perBox[i] belongs to boxes[i] because Select keeps order. Finding a different
                // code in the region counts as a miss for that box.
                for (int i = 0; i < boxes.Count; i++)
                {
                    var win = boxes[i];
                    var fresh = perBox[i];
                    if (fresh != null && fresh.Text == win.QrText)
                    {
                        _qrMissCount.Remove(win.QrText);
                        win.PlaceOver(fresh.Bounds, dpiX, dpiY);
                    }
                    else
                    {
                        // TryGetValue leaves miss at 0 when there is no entry. Example: a count of
                        // 2 becomes 3, and CloseStaleBoxes then closes the box.
                        _qrMissCount.TryGetValue(win.QrText, out int miss);
                        _qrMissCount[win.QrText] = miss + 1;
                    }
                }

                CloseStaleBoxes();
            }
            // Switches the timer between the fast and slow intervals based on whether any box is
            // still shown after this scan.
            var interval = _qrBoxWindows.Count > 0 ? QrIntervalActive : QrIntervalIdle;
            if (_qrScanTimer != null && _qrScanTimer.Interval != interval)
                _qrScanTimer.Interval = interval;
        }
        catch (Exception ex)
        {
            // A failed grab would otherwise leave the boxes cloaked.
            ShowQrBoxes();
            LogService.Error("Background QR scan failed", ex);
        }
        finally
        {
            _qrScanning = false;
        }
    }

    /// <summary>Dispatcher-thread: reconcile fresh scan results against live box windows.</summary>
    private void ProcessScanResults(List<QrCodeResult> results)
    {
        // The set removes duplicate texts, so one code found twice counts as a single hit.
        var foundTexts = new HashSet<string>(results.Select(r => r.Text));

        // Reset miss counter for every text found
        foreach (var text in foundTexts)
            _qrMissCount.Remove(text);

        // Increment miss counter for live boxes not in this batch
        foreach (var text in _qrBoxWindows.Select(w => w.QrText).ToList()
                                          .Where(t => !foundTexts.Contains(t)))
        {
            _qrMissCount.TryGetValue(text, out int miss);
            _qrMissCount[text] = miss + 1;
        }

        // Close boxes that have been missing for too many consecutive scans
        CloseStaleBoxes();

        // Add boxes for codes not yet displayed
        var shown = new HashSet<string>(_qrBoxWindows.Select(w => w.QrText));
        var toAdd = results.Where(r => !shown.Contains(r.Text)).ToList();
        if (toAdd.Count > 0) AddQrBoxes(toAdd);
    }

    /// <summary>Close boxes whose miss count has reached the threshold.</summary>
    private void CloseStaleBoxes()
    {
        // ToList is needed because Close raises Closed, which removes the window from
        // _qrBoxWindows during the loop.
        foreach (var win in _qrBoxWindows.Where(w => _qrMissCount.TryGetValue(w.QrText, out int m) && m >= QrMissThreshold).ToList())
        {
             _qrMissCount.Remove(win.QrText);
             try { win.Close(); } catch { }
        }
    }

    /// <summary>Single-shot QR scan of the whole screen.</summary>
    private async void ScanQrCodeOnce()
    {
        // If codes are found but all are already shown, nothing happens; a toast appears only when
        // no codes are found.
        if (_qrScanning) return;
        _qrScanning = true;
        try
        {
            var results = await Task.Run(QrCodeService.ScanScreen);
            if (results.Count > 0)
            {
                var shown = new HashSet<string>(_qrBoxWindows.Select(w => w.QrText));
                var toAdd = results.Where(r => !shown.Contains(r.Text)).ToList();
                if (toAdd.Count > 0) { AddQrBoxes(toAdd); return; }
            }
            else
            {
                new ToastWindow().Show(null, null, "No QR codes found");
            }
        }
        catch (Exception ex)
        {
            LogService.Error("ScanQrCodeOnce failed", ex);
        }
        finally
        {
            _qrScanning = false;
        }
    }

    /// <summary>Create and show QR box windows (must be called on the UI thread).</summary>
    private void AddQrBoxes(List<QrCodeResult> results)
    {
        var (dpiX, dpiY) = QrCodeService.GetDpiScale();
            
        foreach (var r in results)
        {
            var box = new QrCodeBoxWindow(r, dpiX, dpiY);
            // Every close, whether stale, user-initiated or bulk, removes the box through this
            // handler.
            box.Closed += (_, _) => _qrBoxWindows.Remove(box);
            // Activating a box closes the overlay if a capture is in progress.
            box.QrActivated += () =>
            {
                if (_isOverlayOpen && _currentOverlay != null)
                    _currentOverlay.Close();
            };
            box.Show();
            // The handle exists only after Show. SWP_NOACTIVATE makes the box topmost without
            // taking focus.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(box).Handle;
                if (hwnd != IntPtr.Zero)
                    NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_TOPMOST, 0,0,0,0, NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);

                _qrBoxWindows.Add(box);
        }
    }

    private void CloseQrBoxes()
    {
        // The list is copied and cleared before closing, so the Closed handlers' Remove calls find
        // nothing. Miss counts are reset as well.
        var all = _qrBoxWindows.ToList();
        _qrBoxWindows.Clear();
        _qrMissCount.Clear();
        foreach (var win in all)
        {
            try { win.Close(); } catch { }
        }
    }

    private void HideQrBoxes()
    {
        foreach (var win in _qrBoxWindows)
        {
            // Errors are ignored per window, so one failure does not stop the rest from being
            // hidden.
            try { win.CloakWindow(); } catch { }
        }
    }

    private void ShowQrBoxes()
    {
        foreach (var win in _qrBoxWindows)
        {
            try { win.UncloakWindow(); } catch { }
        }
    }

    /// <summary>
    /// ExitApplication zeroes the hook handle and nulls the mutex, so OnExit, which runs after
    /// Shutdown, skips both.
    /// </summary>
    private void ExitApplication()
    {
        _qrScanTimer?.Stop();
        CloseQrBoxes();
        if (_hwndSource != null)
        {
            NativeMethods.UnregisterHotKey(_hwndSource.Handle, HOTKEY_ID);
            _hwndSource.Dispose();
        }

        if (_keyboardHook != IntPtr.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(_keyboardHook);
            _keyboardHook = IntPtr.Zero;
        }

        if (_trayIcon != null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }

        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        _mutex = null;
        Shutdown();
    }

    /// <summary>
    /// OnExit runs on every shutdown, including the early Shutdown calls in OnStartup, which is why
    /// each resource is checked before release.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        if (_trayIcon != null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }

        if (_keyboardHook != IntPtr.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(_keyboardHook);
        }

        _mutex?.ReleaseMutex();
        _mutex?.Dispose();

        base.OnExit(e);
    }
}
