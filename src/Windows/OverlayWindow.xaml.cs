/*
 * Runs a full-screen capture overlay over the whole virtual screen, showing a frozen screenshot
 * that the user picks from: a dragged region, a snapped window, or an OCR region. Space switches
 * to an annotation editor whose shapes live on OverlayCanvas as groups in _drawUndoStack. Leaving
 * the editor burns those groups into _fullScreenshot, so any later crop includes them. The caller
 * supplies the bitmap through SetScreenshot before the window loads, because OnLoaded reads it.
 * After the window closes, the caller reads WasCancelled, SelectedRegionImage, EditorRequested and
 * UploadModeOverride; the Trigger* methods are entry points for keys handled outside the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using KShot.Interop;
using KShot.Services;

namespace KShot.Windows;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Bitmap of the whole virtual screen in physical pixels, and the source of every crop, blur
    /// and magnifier view. BurnAnnotations replaces it with a render that includes the annotations.
    /// </summary>
    private BitmapSource _fullScreenshot = null!;
    /// <summary>
    /// Canvas point, in DIPs, where the current region drag began; UpdateSelection and
    /// OnMouseLeftButtonUp measure from it.
    /// </summary>
    private Point _startPoint;
    private bool _isDragging;
    /// <summary>
    /// Window size in DIPs: the virtual-screen pixel size divided by the DPI scale. All canvas
    /// geometry, including annotations, uses this space.
    /// </summary>
    private double _screenW, _screenH;
    /// <summary>
    /// Device pixels per DIP, taken from the composition target: 1.0 at 96 DPI, 1.5 at 144 DPI.
    /// Multiplying a canvas coordinate by it gives a screenshot pixel, so canvas x 200 at 1.5
    /// becomes pixel 300.
    /// </summary>
    private double _dpiX = 1.0, _dpiY = 1.0;

    /// <summary>
    /// Set only together with WasCancelled = false, by CaptureSelection or CaptureWindow.
    /// </summary>
    public BitmapSource SelectedRegionImage { get; private set; } = null!;
    /// <summary>
    /// Starts true so that every close without a capture reports a cancel; the OCR path also closes
    /// with it left true.
    /// </summary>
    public bool WasCancelled { get; private set; } = true;
    /// <summary>
    /// Latched true the first time the editor opens and never reset in this class, even after
    /// ExitDrawMode.
    /// </summary>
    public bool EditorRequested { get; private set; }
    public bool IsEditorOpen { get; private set; }
    /// <summary>
    /// True while a text annotation is being typed, so outside key handling can leave keys to the
    /// TextBox.
    /// </summary>
    public bool HasActiveInput => _activeTextBox != null;
    /// <summary>
    /// Null until the editor first opens, then seeded from AppSettings; after that only the Local
    /// and Cloud buttons change it.
    /// </summary>
    public UploadMode? UploadModeOverride { get; private set; }

    /// <summary>
    /// The names must match the strings in UpdateToolHighlight and ToolBtn_Click, and the order of
    /// _toolBorders, because highlighting compares tags with ToString().
    /// </summary>
    public enum DrawToolType { Arrow, Blur, Rect, Text, Highlight, Number }

    private bool _isDrawMode;
    private DrawToolType _drawTool = DrawToolType.Arrow;
    private Color _drawColor = Color.FromRgb(0xF4, 0x43, 0x36);
    /// <summary>
    /// Kept between 1 and 8 by the size buttons. It scales the stroke width, text size, highlight
    /// width and number radius of new annotations only.
    /// </summary>
    private double _drawSize = 3.0;
    /// <summary>
    /// True only between press and release of a dragged tool (arrow, rect, blur, highlight). Text
    /// and number placement never set it.
    /// </summary>
    private bool _isDrawing;
    /// <summary>
    /// Press point of the current drag; previews, arrow heads and the blur rectangle are measured
    /// from it.
    /// </summary>
    private Point _drawStart;

    /// <summary>
    /// Cap on kept action groups. TrimUndoStack removes the oldest groups past it from the canvas
    /// as well.
    /// </summary>
    private const int MaxUndoSteps = 50;
    /// <summary>
    /// One entry per user action, newest last. Each holds the elements that act together: line and
    /// head, rect and its dashed overlay, blur image and border, circle and number, a single
    /// TextBlock, or one highlight polyline. Hit testing, moving, text editing and burning read
    /// only this list, so an element outside it is never moved or burned.
    /// </summary>
    private readonly List<List<UIElement>> _drawUndoStack = new();
    /// <summary>
    /// Groups removed by undo, newest last. Every new annotation clears it.
    /// </summary>
    private readonly List<List<UIElement>> _drawRedoStack = new();

    /// <summary>
    /// Live elements for the drag in progress. HandleDrawEnd moves them into an undo group or
    /// removes them, then sets them to null.
    /// </summary>
    private Line? _previewArrowLine;
    private Polygon? _previewArrowHead;
    private Rectangle? _previewRect;
    /// <summary>
    /// Dashed white rectangle laid over _previewRect with the same geometry and animated by
    /// StartRectAntsAnimation.
    /// </summary>
    private Rectangle? _previewRectAnts;
    private Rectangle? _previewBlur;
    private Polyline? _previewHighlight;
    /// <summary>
    /// Points of the stroke in progress, appended in step with the polyline's own Points.
    /// </summary>
    private List<Point>? _highlightPoints;

    /// <summary>
    /// When set, the next region drag or snap click is cropped and sent to OCR instead of being
    /// returned as a capture.
    /// </summary>
    private bool _ocrSelectionMode;
    /// <summary>
    /// Next number for the Number tool. It only grows; undoing a number does not lower it.
    /// </summary>
    private int _stepCounter = 1;

    private TextBox? _activeTextBox;
    // The text group that TryEditText took off the undo stack, and where it stood; Escape puts it back.
    private (int Index, List<UIElement> Group)? _editedText;
    /// <summary>
    /// The very list stored in _drawUndoStack, so moving its elements moves the recorded annotation
    /// in place.
    /// </summary>
    private List<UIElement>? _movingGroup;
    private Point _moveStartMouse;
    /// <summary>
    /// Canvas Left/Top of each group element when the move began, at the same index as in
    /// _movingGroup. Each step adds the mouse delta to these, so rounding never accumulates.
    /// </summary>
    private List<Point>? _moveStartPositions;
    /// <summary>
    /// Time and place of the previous draw-mode press; HandleDrawStart compares against them to
    /// detect a double click.
    /// </summary>
    private DateTime _lastClickTime;
    private Point _lastClickPos;

    // Window snap
    private Rectangle? _snapHighlight;
    /// <summary>
    /// Canvas rectangle of the highlighted window. A snap click crops it, and CaptureWindow falls
    /// back to it.
    /// </summary>
    private Rect _snapRect;
    /// <summary>
    /// Handle of the highlighted window, given to CaptureWindow on click.
    /// </summary>
    private IntPtr _snapHwnd;
    private bool _isSnapHighlighted;
    /// <summary>
    /// Distance in DIPs from a window edge at which the cursor snaps to that window.
    /// </summary>
    private const double SnapThreshold = 8.0;
    /// <summary>
    /// Kept in EnumWindows order, top of the Z order first. Occlusion checks and pruning treat a
    /// lower index as in front.
    /// </summary>
    private List<SnapWindow> _snapWindows = new();

    /// <summary>
    /// Window classes never offered as snap targets, matched case-sensitively against GetClassName.
    /// </summary>
    private static readonly HashSet<string> ShellWindowClasses = new(StringComparer.Ordinal)
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd"
    };

    /// <summary>
    /// Empty until OnLoaded fills it, which makes UpdateToolHighlight a no-op before then. Its
    /// order must match the tag array there.
    /// </summary>
    private Border[] _toolBorders = Array.Empty<Border>();

    // Magnifier
    private Border? _magnifierBorder;
    private Image? _magnifierImage;
    /// <summary>
    /// Diameter of the magnifier lens in DIPs.
    /// </summary>
    private const double MagnifierSize = 120.0;
    /// <summary>
    /// A 40-DIP snippet scaled by 3 fills the 120-DIP lens.
    /// </summary>
    private const double MagnifierZoom = 3.0;

    public OverlayWindow()
    {
        // Layout depends on the window's final size and DPI, so setup waits for Loaded.
        InitializeComponent();
        Loaded += OnLoaded;
    }

    public void SetScreenshot(BitmapSource screenshot)
    {
        // Must be called before the window loads; OnLoaded assigns this bitmap to the background
        // image.
        _fullScreenshot = screenshot;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Reads the DPI scale first, because every later step converts between pixels and DIPs.
        var source = PresentationSource.FromVisual(this);
        // TransformToDevice M11 and M22 are the horizontal and vertical device scales. A missing
        // source falls back to 1.0, which treats pixels as DIPs.
        _dpiX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        _dpiY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;

        int vsLeft = NativeMethods.GetSystemMetrics(76);   // SM_XVIRTUALSCREEN
        int vsTop = NativeMethods.GetSystemMetrics(77);    // SM_YVIRTUALSCREEN
        int vsWidth = NativeMethods.GetSystemMetrics(78);  // SM_CXVIRTUALSCREEN
        int vsHeight = NativeMethods.GetSystemMetrics(79); // SM_CYVIRTUALSCREEN

        // The window covers the whole virtual screen, whose origin can be negative when a monitor
        // sits left of or above the primary. For example, vsLeft -1920 at scale 1.0 gives Left
        // -1920.
        Left = vsLeft / _dpiX;
        Top = vsTop / _dpiY;
        Width = vsWidth / _dpiX;
        Height = vsHeight / _dpiY;
        _screenW = Width;
        _screenH = Height;

        // The background fills the canvas in DIPs while the bitmap keeps its pixel size, so each
        // DIP maps to _dpiX by _dpiY pixels.
        BackgroundImage.Source = _fullScreenshot;
        BackgroundImage.Width = _screenW;
        BackgroundImage.Height = _screenH;
        Canvas.SetLeft(BackgroundImage, 0);
        Canvas.SetTop(BackgroundImage, 0);

        OverlayFull.Width = _screenW;
        OverlayFull.Height = _screenH;
        Canvas.SetLeft(OverlayFull, 0);
        Canvas.SetTop(OverlayFull, 0);

        // The four strips frame a selection only during a drag; until then OverlayFull dims the
        // whole screen.
        OverlayTop.Visibility = Visibility.Collapsed;
        OverlayBottom.Visibility = Visibility.Collapsed;
        OverlayLeft.Visibility = Visibility.Collapsed;
        OverlayRight.Visibility = Visibility.Collapsed;

        // The help label is measured with unlimited space so that its desired width can center it
        // horizontally, 50 DIPs from the top.
        UpdateLayout();
        HelpLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(HelpLabel, (_screenW - HelpLabel.DesiredSize.Width) / 2);
        Canvas.SetTop(HelpLabel, 50);

        // Same order as the tags in UpdateToolHighlight.
        _toolBorders = new[] { ToolArrow, ToolBlur, ToolRectBtn, ToolTextBtn, ToolHighlightBtn, ToolNumberBtn };

        // Windows are listed once, here. Windows that move or open later are not seen until the
        // overlay is created again.
        if (AppSettings.Instance.WindowSnap)
            EnumerateSnapWindows();

        // Starts transparent and fades in over 150 ms; Activate gives the window keyboard focus.
        Opacity = 0;
        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        BeginAnimation(OpacityProperty, fadeIn);
        Activate();
    }

    /// <summary>
    /// Unwinds one level per press: it cancels text entry, then leaves OCR selection for the
    /// editor, then leaves the editor, and only then closes as cancelled.
    /// </summary>
    public void TriggerEscape()
    {
        // IsHitTestVisible is false while closing or while OCR runs, so input is ignored then.
        if (!IsHitTestVisible) return;

        if (_activeTextBox != null)
        {
            CancelActiveTextBox();
            return;
        }

        if (_ocrSelectionMode)
        {
            // OCR selection starts from the editor, so Escape returns there. Annotations burned on
            // the way stay in the screenshot.
            _ocrSelectionMode = false;
            ResetOverlay();
            EnterDrawMode();
            return;
        }

        if (_isDrawMode)
        {
            ExitDrawMode();
            return;
        }

        WasCancelled = true;
        CloseWithAnimation();
    }

    /// <summary>
    /// Toggles the editor, but not in the middle of a region drag or a shape drag.
    /// </summary>
    public void TriggerSpace()
    {
        if (!IsHitTestVisible) return;
        if (_isDragging || _isDrawing) return;
        // The editor crops and burns from the screenshot, so it cannot open without one.
        if (_fullScreenshot == null) return;

        if (_isDrawMode)
            ExitDrawMode();
        else
            EnterDrawMode();
    }

    public void TriggerEnter()
    {
        // Only meaningful while text is being typed; otherwise nothing happens.
        if (_activeTextBox != null)
            CommitActiveTextBox();
    }

    /// <summary>
    /// Removes the newest group's elements from the canvas and moves the group to the redo stack.
    /// Groups already burned into the screenshot are no longer on the stack and cannot be undone.
    /// </summary>
    public void TriggerUndo()
    {
        if (!IsHitTestVisible) return;
        if (!_isDrawMode) return;
        if (_activeTextBox != null) return;

        if (_drawUndoStack.Count > 0)
        {
            var last = _drawUndoStack[^1];
            _drawUndoStack.RemoveAt(_drawUndoStack.Count - 1);
            foreach (var el in last) OverlayCanvas.Children.Remove(el);
            _drawRedoStack.Add(last);
        }
    }

    /// <summary>
    /// Re-adds the group's elements at the end of the canvas children, so a redone annotation is
    /// drawn above everything else.
    /// </summary>
    public void TriggerRedo()
    {
        if (!IsHitTestVisible) return;
        if (!_isDrawMode) return;
        if (_activeTextBox != null) return;

        if (_drawRedoStack.Count > 0)
        {
            var last = _drawRedoStack[^1];
            _drawRedoStack.RemoveAt(_drawRedoStack.Count - 1);
            foreach (var el in last) OverlayCanvas.Children.Add(el);
            _drawUndoStack.Add(last);
        }
    }

    /// <summary>
    /// Keyboard tool switch; it is ignored while text is being typed, so tool shortcuts type into
    /// the box instead.
    /// </summary>
    public void TriggerToolSwitch(DrawToolType tool)
    {
        if (!IsHitTestVisible) return;
        if (!_isDrawMode) return;
        if (_activeTextBox != null) return;

        CommitActiveTextBox();
        _drawTool = tool;
        UpdateToolHighlight();
        // Text places a TextBox on click, so it gets the text cursor; every other tool uses the
        // cross.
        Cursor = _drawTool == DrawToolType.Text ? Cursors.IBeam : Cursors.Cross;
    }

    private void EnterDrawMode()
    {
        // Entering the editor also ends any pending OCR selection.
        _ocrSelectionMode = false;
        _isDrawMode = true;
        IsEditorOpen = true;
        EditorRequested = true;
        // ??= keeps a Local or Cloud choice made on an earlier visit to the editor.
        UploadModeOverride ??= AppSettings.Instance.UploadMode;

        HideSnapHighlight();
        // Hides the dimming and the crosshair so the screenshot shows at full brightness while
        // annotating.
        OverlayFull.Visibility = Visibility.Collapsed;
        HelpLabel.Visibility = Visibility.Collapsed;
        CrosshairH.Visibility = Visibility.Collapsed;
        CrosshairV.Visibility = Visibility.Collapsed;

        EditorToolbar.Visibility = Visibility.Visible;
        PositionToolbar();

        UpdateSpacePanelButtons();
        SpacePanel.Visibility = Visibility.Visible;
        PositionSpacePanel();

        UpdateToolHighlight();
        Cursor = _drawTool == DrawToolType.Text ? Cursors.IBeam : Cursors.Cross;
    }

    private void ExitDrawMode()
    {
        // Text is committed first so that it becomes a TextBlock group and is burned with the
        // rest.
        CommitActiveTextBox();
        _isDrawMode = false;
        IsEditorOpen = false;
        // After the burn the annotations are pixels in _fullScreenshot and the undo history is
        // empty, so a region picked afterwards includes them.
        BurnAnnotations();

        EditorToolbar.Visibility = Visibility.Collapsed;
        SpacePanel.Visibility = Visibility.Collapsed;
        OverlayFull.Visibility = Visibility.Visible;
        HelpLabel.Visibility = Visibility.Visible;
        Cursor = Cursors.Cross;
    }

    /// <summary>
    /// Centers the toolbar 40 DIPs below the top; it is measured after it becomes visible, since a
    /// collapsed element has no size.
    /// </summary>
    private void PositionToolbar()
    {
        EditorToolbar.UpdateLayout();
        EditorToolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(EditorToolbar, (_screenW - EditorToolbar.DesiredSize.Width) / 2);
        Canvas.SetTop(EditorToolbar, 40);
    }

    /// <summary>
    /// Centers the upload panel 50 DIPs above the bottom edge.
    /// </summary>
    private void PositionSpacePanel()
    {
        SpacePanel.UpdateLayout();
        SpacePanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(SpacePanel, (_screenW - SpacePanel.DesiredSize.Width) / 2);
        Canvas.SetTop(SpacePanel, _screenH - SpacePanel.DesiredSize.Height - 50);
    }

    private void UpdateSpacePanelButtons()
    {
        // Anything other than Local, including null, shows Cloud as the active button.
        bool isLocal = UploadModeOverride == UploadMode.Local;
        var activeBg = new SolidColorBrush(Color.FromRgb(0x4F, 0xC3, 0xF7));
        var inactiveBg = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A));
        var activeFg = new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11));
        var inactiveFg = new SolidColorBrush(Color.FromRgb(0xB0, 0xB0, 0xB0));

        BtnLocal.Background = isLocal ? activeBg : inactiveBg;
        BtnLocalText.Foreground = isLocal ? activeFg : inactiveFg;
        BtnCloud.Background = isLocal ? inactiveBg : activeBg;
        BtnCloudText.Foreground = isLocal ? inactiveFg : activeFg;
    }

    private void BurnAnnotations()
    {
        // Flattens every group still on the undo stack, oldest first, so later annotations are
        // drawn over earlier ones. With nothing to burn the screenshot is left untouched.
        var allElements = _drawUndoStack.SelectMany(x => x).ToList();
        if (allElements.Count == 0) return;

        int baseW = _fullScreenshot.PixelWidth;
        int baseH = _fullScreenshot.PixelHeight;

        // Renders at the screenshot's pixel size with DPI 96 times the scale, so DIP geometry
        // lands on the same pixels. A 2880×1620 bitmap at scale 1.5 gets 144 DPI, and a
        // 1920×1080-DIP canvas fills it exactly.
        var renderBmp = new RenderTargetBitmap(baseW, baseH, 96 * _dpiX, 96 * _dpiY, PixelFormats.Pbgra32);

        // The current screenshot is drawn first, in DIPs, as the base layer.
        var bg = new DrawingVisual();
        using (var dc = bg.RenderOpen())
            dc.DrawImage(_fullScreenshot, new Rect(0, 0, _screenW, _screenH));
        renderBmp.Render(bg);

        var annotationPanel = new Canvas
        {
            Width = _screenW,
            Height = _screenH
        };
        // A WPF element can have only one parent, so each annotation leaves OverlayCanvas before
        // joining the offscreen panel. The burned bitmap then stands in for it on screen.
        foreach (var el in allElements)
        {
            OverlayCanvas.Children.Remove(el);
            annotationPanel.Children.Add(el);
        }
        // The panel is not in any visual tree, so it needs an explicit measure and arrange;
        // otherwise it would render with no layout.
        annotationPanel.Measure(new Size(_screenW, _screenH));
        annotationPanel.Arrange(new Rect(0, 0, _screenW, _screenH));
        renderBmp.Render(annotationPanel);

        // Later crops, blurs and the magnifier all read the burned bitmap. The undo stack is
        // cleared because its elements now live only as pixels.
        _fullScreenshot = renderBmp;
        BackgroundImage.Source = _fullScreenshot;
        _drawUndoStack.Clear();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Presses on the toolbar or upload panel belong to their own handlers and must not start a
        // selection or a shape.
        if (IsUIClick(e))
            return;

        if (_isDrawMode)
        {
            HandleDrawStart(e);
            return;
        }

        // A highlighted window takes the click instead of a region drag.
        if (_isSnapHighlighted)
        {
            // In OCR mode the highlighted rectangle is cropped from the screenshot and read.
            // Otherwise the window itself is printed, or the rectangle is cropped when there is no
            // handle.
            var snapHwnd = _snapHwnd;
            HideSnapHighlight();
            if (_ocrSelectionMode)
            {
                CaptureSelection(_snapRect);
                return;
            }
            if (snapHwnd != IntPtr.Zero)
            {
                CaptureWindow(snapHwnd);
                return;
            }
            CaptureSelection(_snapRect);
            return;
        }

        // Starts a region drag: the full dimming is swapped for four strips that leave the
        // selection clear.
        _startPoint = e.GetPosition(OverlayCanvas);
        _isDragging = true;

        HelpLabel.Visibility = Visibility.Collapsed;
        CrosshairH.Visibility = Visibility.Collapsed;
        CrosshairV.Visibility = Visibility.Collapsed;
        OverlayFull.Visibility = Visibility.Collapsed;

        OverlayTop.Visibility = Visibility.Visible;
        OverlayBottom.Visibility = Visibility.Visible;
        OverlayLeft.Visibility = Visibility.Visible;
        OverlayRight.Visibility = Visibility.Visible;

        SelectionBorder.Visibility = Visibility.Visible;
        DimensionLabel.Visibility = Visibility.Visible;

        UpdateSelection(_startPoint);

        // Captures the mouse so the release still arrives if it happens outside the window.
        CaptureMouse();
        base.OnMouseLeftButtonDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // In the editor a move either continues a shape or move gesture, or only updates the
        // cursor for hover feedback.
        if (_isDrawMode)
        {
            if (_isDrawing || _movingGroup != null)
            {
                HandleDrawMove(e);
                return;
            }
            UpdateDrawCursor(e.GetPosition(OverlayCanvas));
            return;
        }

        var current = e.GetPosition(OverlayCanvas);

        if (_isDragging)
        {
            UpdateSelection(current);
        }
        else
        {
            // The crosshair spans the whole canvas through the cursor.
            CrosshairH.X1 = 0; CrosshairH.Y1 = current.Y; CrosshairH.X2 = _screenW; CrosshairH.Y2 = current.Y;
            CrosshairV.X1 = current.X; CrosshairV.Y1 = 0; CrosshairV.X2 = current.X; CrosshairV.Y2 = _screenH;

            // Picks the first window in Z order whose border is within SnapThreshold of the cursor
            // and is not covered there by a window in front of it. A border of window 3 that lies
            // inside window 1's rectangle is skipped, and the search goes on. With snapping off
            // the list is empty and the highlight stays hidden.
            bool snapped = false;
            for (int i = 0; i < _snapWindows.Count; i++)
            {
                var snap = _snapWindows[i];
                if (IsNearWindowBorder(current, snap.VisibleRect, SnapThreshold))
                {
                    bool occluded = false;
                    for (int j = 0; j < i; j++)
                    {
                        var occluder = _snapWindows[j];
                        if (occluder.VisibleRect.Contains(current))
                        {
                            occluded = true;
                            break;
                        }
                    }
                    if (!occluded)
                    {
                        ShowSnapHighlight(snap.VisibleRect, snap.Hwnd);
                        snapped = true;
                        break;
                    }
                }
            }
            if (!snapped)
                HideSnapHighlight();
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_isDrawMode)
        {
            if (_isDrawing || _movingGroup != null)
            {
                HandleDrawEnd(e);
            }
            return;
        }

        // A region drag ends on release: the rectangle is normalized from both corners and then
        // captured or dropped.
        if (_isDragging)
        {
            _isDragging = false;
            ReleaseMouseCapture();

            var endPoint = e.GetPosition(OverlayCanvas);
            var rect = GetSelectionRect(_startPoint, endPoint);

            // Both sides must exceed 3 DIPs; a click or a thin 2×200 drag resets the overlay
            // instead of capturing.
            if (rect.Width > 3 && rect.Height > 3)
                CaptureSelection(rect);
            else
                ResetOverlay();
        }

        base.OnMouseLeftButtonUp(e);
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        // In the editor a right click only leaves the editor. Outside it, a right click cancels
        // the overlay, even in the middle of a drag.
        if (_isDrawMode)
        {
            ExitDrawMode();
            e.Handled = true;
            return;
        }

        WasCancelled = true;
        if (_isDragging)
        {
            _isDragging = false;
            ReleaseMouseCapture();
        }
        CloseWithAnimation();
        e.Handled = true;
    }

    // ════════════════════════════════════════════
    // DRAWING MODE EVENTS
    // ════════════════════════════════════════════

    private void HandleDrawStart(MouseButtonEventArgs e)
    {
        // Pending text is committed first, so clicking elsewhere finishes it. A press counts as a
        // double click when it comes within 400 ms and under 5 DIPs on each axis of the previous
        // one; (100,100) then (103,98) 250 ms later qualifies. The first press of such a pair on
        // text has already started a zero-distance move.
        CommitActiveTextBox();
        var pos = e.GetPosition(OverlayCanvas);
        _drawStart = pos;

        var now = DateTime.UtcNow;
        var elapsed = now - _lastClickTime;
        bool isDblClick = elapsed.TotalMilliseconds < 400 &&
                          Math.Abs(pos.X - _lastClickPos.X) < 5 &&
                          Math.Abs(pos.Y - _lastClickPos.Y) < 5;
        _lastClickTime = now;
        _lastClickPos = pos;

        // Precedence: a double click edits text, a press on any annotation moves it, and only a
        // press on empty canvas uses the current tool.
        if (isDblClick && TryEditText(pos)) { e.Handled = true; return; }
        if (TryStartMove(pos)) { e.Handled = true; return; }

        // Text and Number are single-click tools, so no drag starts and no capture is taken.
        if (_drawTool == DrawToolType.Text)
        {
            PlaceTextBox(pos);
            return;
        }

        if (_drawTool == DrawToolType.Number)
        {
            PlaceNumberAnnotation(pos);
            return;
        }

        _isDrawing = true;
        // The canvas captures the mouse so the drag keeps its move and release events outside the
        // canvas.
        OverlayCanvas.CaptureMouse();

        switch (_drawTool)
        {
            case DrawToolType.Arrow:
                // The arrow starts as a zero-length line; its head stays empty until
                // UpdateArrowHead sees a length of at least 5.
                _previewArrowLine = new Line
                {
                    X1 = pos.X, Y1 = pos.Y, X2 = pos.X, Y2 = pos.Y,
                    Stroke = new SolidColorBrush(_drawColor),
                    StrokeThickness = _drawSize,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };
                _previewArrowHead = new Polygon
                {
                    Fill = new SolidColorBrush(_drawColor),
                    Stroke = new SolidColorBrush(_drawColor),
                    StrokeThickness = 1
                };
                OverlayCanvas.Children.Add(_previewArrowLine);
                OverlayCanvas.Children.Add(_previewArrowHead);
                break;

            case DrawToolType.Rect:
                _previewRect = new Rectangle
                {
                    Stroke = new SolidColorBrush(_drawColor),
                    StrokeThickness = _drawSize,
                    Fill = Brushes.Transparent
                };
                Canvas.SetLeft(_previewRect, pos.X);
                Canvas.SetTop(_previewRect, pos.Y);
                OverlayCanvas.Children.Add(_previewRect);

                // A semi-transparent dashed rectangle with the same thickness, drawn over the
                // colored one and animated.
                _previewRectAnts = new Rectangle
                {
                    Stroke = new SolidColorBrush(Color.FromArgb(180, 0xFF, 0xFF, 0xFF)),
                    StrokeThickness = _drawSize,
                    StrokeDashArray = new DoubleCollection { 2, 2 },
                    Fill = Brushes.Transparent,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(_previewRectAnts, pos.X);
                Canvas.SetTop(_previewRectAnts, pos.Y);
                OverlayCanvas.Children.Add(_previewRectAnts);
                StartRectAntsAnimation(_previewRectAnts);
                break;

            case DrawToolType.Blur:
                // While dragging, a blur shows only a dashed outline; the pixelated image is built
                // from the screenshot on release.
                _previewBlur = new Rectangle
                {
                    Stroke = new SolidColorBrush(Color.FromArgb(100, 0xFF, 0xFF, 0xFF)),
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 4, 3 },
                    Fill = Brushes.Transparent
                };
                Canvas.SetLeft(_previewBlur, pos.X);
                Canvas.SetTop(_previewBlur, pos.Y);
                OverlayCanvas.Children.Add(_previewBlur);
                break;

            case DrawToolType.Highlight:
                _highlightPoints = new List<Point> { pos };
                // The highlight uses the draw color at alpha 100 and a width of 14 plus 3 times
                // the size, so size 3 gives 23 DIPs.
                _previewHighlight = new Polyline
                {
                    Stroke = new SolidColorBrush(Color.FromArgb(100, _drawColor.R, _drawColor.G, _drawColor.B)),
                    StrokeThickness = 14 + _drawSize * 3,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    IsHitTestVisible = false
                };
                _previewHighlight.Points.Add(pos);
                OverlayCanvas.Children.Add(_previewHighlight);
                break;
        }

        e.Handled = true;
    }

    private void HandleDrawMove(MouseEventArgs e)
    {
        var pos = e.GetPosition(OverlayCanvas);

        // The magnifier runs first and hides itself during a move.
        UpdateOverlayMagnifier(pos);

        // A move in progress takes precedence over the tool's preview.
        if (_movingGroup != null)
        {
            HandleMoveUpdate(pos);
            return;
        }

        switch (_drawTool)
        {
            case DrawToolType.Arrow:
                if (_previewArrowLine != null && _previewArrowHead != null)
                {
                    _previewArrowLine.X2 = pos.X;
                    _previewArrowLine.Y2 = pos.Y;
                    // The head is rebuilt from the drag start to the cursor on every move.
                    UpdateArrowHead(_previewArrowHead, _drawStart, pos, _drawSize);
                }
                break;

            case DrawToolType.Rect:
                if (_previewRect != null)
                {
                    UpdateRectPreview(_previewRect, _drawStart, pos);
                    if (_previewRectAnts != null) UpdateRectPreview(_previewRectAnts, _drawStart, pos);
                }
                break;

            case DrawToolType.Blur:
                if (_previewBlur != null) UpdateRectPreview(_previewBlur, _drawStart, pos);
                break;

            case DrawToolType.Highlight:
                if (_previewHighlight != null && _highlightPoints != null)
                {
                    // Each mouse move adds one vertex, so the stroke's detail follows the event
                    // rate.
                    _highlightPoints.Add(pos);
                    _previewHighlight.Points.Add(pos);
                }
                break;
        }
    }

    private void HandleDrawEnd(MouseButtonEventArgs e)
    {
        // Ends a move. The endpoints saved in each Line's Tag are cleared, so the next move reads
        // the line's new position as its origin.
        if (_movingGroup != null)
        {
            foreach (var el in _movingGroup)
            {
                if (el is Line mLine && mLine.Tag is Point[])
                    mLine.Tag = null;
            }
            _movingGroup = null;
            _moveStartPositions = null;
            OverlayCanvas.ReleaseMouseCapture();
            e.Handled = true;
            return;
        }
        _isDrawing = false;
        OverlayCanvas.ReleaseMouseCapture();

        // Hides the magnifier, which is only shown during a drag.
        if (_magnifierBorder != null)
            _magnifierBorder.Visibility = Visibility.Collapsed;

        var pos = e.GetPosition(OverlayCanvas);
        var newElements = new List<UIElement>();

        switch (_drawTool)
        {
            case DrawToolType.Arrow:
                if (_previewArrowLine != null) newElements.Add(_previewArrowLine);
                if (_previewArrowHead != null) newElements.Add(_previewArrowHead);
                _previewArrowLine = null;
                _previewArrowHead = null;
                break;

            case DrawToolType.Rect:
                if (_previewRect != null) newElements.Add(_previewRect);
                if (_previewRectAnts != null)
                {
                    newElements.Add(_previewRectAnts);
                    StartRectAntsAnimation(_previewRectAnts);
                }
                _previewRect = null;
                _previewRectAnts = null;
                break;

            case DrawToolType.Blur:
                if (_previewBlur != null)
                {
                    // The outline is discarded; CreateBlurRegion adds its own image and border, or
                    // nothing when the area is too small.
                    OverlayCanvas.Children.Remove(_previewBlur);
                    newElements.AddRange(CreateBlurRegion(_drawStart, pos));
                }
                _previewBlur = null;
                break;

            case DrawToolType.Highlight:
                if (_previewHighlight != null) newElements.Add(_previewHighlight);
                _previewHighlight = null;
                _highlightPoints = null;
                break;
        }

        // Arrows and rectangles are kept only if the drag went more than 3 DIPs; an arrow from
        // (10,10) to (12,11) travels about 2.24 DIPs and is removed. Blur and highlight skip the
        // distance test, though a tiny blur never gets this far because it returns no elements.
        if (newElements.Count > 0)
        {
            if (Math.Sqrt(Math.Pow(pos.X - _drawStart.X, 2) + Math.Pow(pos.Y - _drawStart.Y, 2)) > 3 || _drawTool == DrawToolType.Blur || _drawTool == DrawToolType.Highlight)
            {
                _drawUndoStack.Add(newElements);
                // A new action makes the redone history invalid, so the redo stack is cleared.
                _drawRedoStack.Clear();
                TrimUndoStack();
            }
            else
            {
                foreach (var el in newElements) OverlayCanvas.Children.Remove(el);
            }
        }

        e.Handled = true;
    }

    private void TrimUndoStack()
    {
        // Dropped groups also leave the canvas, because an element outside the stack would never
        // be burned or moved. The oldest annotation therefore disappears once the 51st group
        // arrives.
        while (_drawUndoStack.Count > MaxUndoSteps)
        {
            var removed = _drawUndoStack[0];
            _drawUndoStack.RemoveAt(0);
            foreach (var el in removed)
                OverlayCanvas.Children.Remove(el);
        }
    }

    private static void UpdateArrowHead(Polygon head, Point from, Point to, double thickness)
    {
        // Builds a triangle with its tip at to and its base headLen back along the line, headWidth
        // out to each side. With length 100 and thickness 3, headLen = min(30, 18) = 18 and each
        // base corner sits 9 DIPs off the line.
        double dx = to.X - from.X;
        double dy = to.Y - from.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // Under 5 DIPs the direction is too unstable to orient a head, so the head is emptied.
        if (len < 5)
        {
            head.Points.Clear();
            return;
        }

        double headLen = Math.Min(len * 0.3, 12 + thickness * 2);
        double headWidth = headLen * 0.5;
        // Unit direction (px, py) and its perpendicular (nx, ny), used to place the two base
        // corners.
        double px = dx / len, py = dy / len;
        double nx = -py, ny = px;

        head.Points.Clear();
        head.Points.Add(to);
        head.Points.Add(new Point(to.X - px * headLen + nx * headWidth, to.Y - py * headLen + ny * headWidth));
        head.Points.Add(new Point(to.X - px * headLen - nx * headWidth, to.Y - py * headLen - ny * headWidth));
    }

    private static void UpdateRectPreview(Rectangle rect, Point start, Point current)
    {
        // Normalizes a drag in any direction to a top-left corner and a positive size, with a
        // minimum of 1 DIP.
        Canvas.SetLeft(rect, Math.Min(start.X, current.X));
        Canvas.SetTop(rect, Math.Min(start.Y, current.Y));
        rect.Width = Math.Max(1, Math.Abs(current.X - start.X));
        rect.Height = Math.Max(1, Math.Abs(current.Y - start.Y));
    }

    private static void StartRectAntsAnimation(Rectangle rect)
    {
        // 8 is a whole multiple of the 2+2 dash period, so each repeat starts where the last one
        // ended and the dashes appear to crawl without a jump.
        var anim = new DoubleAnimation
        {
            From = 0,
            To = 8,
            Duration = TimeSpan.FromMilliseconds(600),
            RepeatBehavior = RepeatBehavior.Forever
        };
        rect.BeginAnimation(Shape.StrokeDashOffsetProperty, anim);
    }

    private List<UIElement> CreateBlurRegion(Point start, Point end)
    {
        // Pixelates by cropping the area from the screenshot, shrinking it so the shorter side has
        // about 8 blocks, and stretching it back with nearest-neighbor scaling. A 300×150-DIP area
        // at scale 1 gives pixelSize 18 and a 16×8 bitmap, so blocks are about 18.75 DIPs wide.
        double left = Math.Min(start.X, end.X);
        double top = Math.Min(start.Y, end.Y);
        double width = Math.Abs(end.X - start.X);
        double height = Math.Abs(end.Y - start.Y);

        // Areas under 4 DIPs on either side produce no elements, so HandleDrawEnd records nothing.
        if (width < 4 || height < 4 || _fullScreenshot == null) return new List<UIElement>();

        // Converts to pixels and clamps to the bitmap, so a drag running past the screen edge
        // crops only what exists.
        int cropX = Math.Max(0, (int)(left * _dpiX));
        int cropY = Math.Max(0, (int)(top * _dpiY));
        int cropW = Math.Min((int)(width * _dpiX), _fullScreenshot.PixelWidth - cropX);
        int cropH = Math.Min((int)(height * _dpiY), _fullScreenshot.PixelHeight - cropY);

        if (cropW <= 0 || cropH <= 0) return new List<UIElement>();

        // The crop comes from the current screenshot, which includes earlier burned annotations
        // but not the live ones on the canvas.
        var cropped = new CroppedBitmap(_fullScreenshot, new Int32Rect(cropX, cropY, cropW, cropH));

        int pixelSize = Math.Max(1, Math.Min(cropW, cropH) / 8);
        int minW = Math.Max(1, cropW / pixelSize);
        int minH = Math.Max(1, cropH / pixelSize);

        var scaleGroup = new TransformGroup();
        scaleGroup.Children.Add(new ScaleTransform((double)minW / cropW, (double)minH / cropH));
        var small = new TransformedBitmap(cropped, scaleGroup);

        var img = new Image
        {
            Source = small,
            Width = width,
            Height = height,
            Stretch = Stretch.Fill,
            SnapsToDevicePixels = true
        };
        // Nearest-neighbor scaling keeps hard block edges; smooth scaling would turn the mosaic
        // into a soft blur.
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);

        Canvas.SetLeft(img, left);
        Canvas.SetTop(img, top);
        OverlayCanvas.Children.Add(img);

        var border = new Rectangle
        {
            Width = width,
            Height = height,
            Stroke = new SolidColorBrush(Color.FromArgb(180, 0xFF, 0xFF, 0xFF)),
            StrokeThickness = 1.5,
            Fill = Brushes.Transparent,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(border, left);
        Canvas.SetTop(border, top);
        OverlayCanvas.Children.Add(border);

        // Both elements are already on the canvas; the caller records them as one undo group.
        return new List<UIElement> { img, border };
    }

    private void PlaceTextBox(Point pos)
    {
        // The font is 12 plus 3 times the size, so size 3 gives 21. The bottom border alone draws
        // an underline in the draw color.
        _activeTextBox = new TextBox
        {
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(_drawColor),
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(100, _drawColor.R, _drawColor.G, _drawColor.B)),
            FontSize = 12 + _drawSize * 3,
            FontFamily = new FontFamily("Segoe UI"),
            FontWeight = FontWeights.SemiBold,
            MinWidth = 60,
            CaretBrush = new SolidColorBrush(_drawColor),
            AcceptsReturn = false,
            Padding = new Thickness(2)
        };
        Canvas.SetLeft(_activeTextBox, pos.X);
        Canvas.SetTop(_activeTextBox, pos.Y);
        OverlayCanvas.Children.Add(_activeTextBox);
        // Sets both logical and keyboard focus so typing goes into the box at once.
        _activeTextBox.Focus();
        Keyboard.Focus(_activeTextBox);
    }

    private void CommitActiveTextBox()
    {
        if (_activeTextBox == null) return;
        var tb = _activeTextBox;
        // The field is cleared before the canvas changes, so a second commit or cancel finds
        // nothing to do. Clearing _editedText also means Escape can no longer restore the old
        // text.
        _activeTextBox = null;
        _editedText = null;

        // Empty or whitespace text is dropped. When editing, this deletes the original, because
        // TryEditText already took its group off the stack.
        if (string.IsNullOrWhiteSpace(tb.Text))
        {
            OverlayCanvas.Children.Remove(tb);
            return;
        }

        double left = Canvas.GetLeft(tb);
        double top = Canvas.GetTop(tb);
        OverlayCanvas.Children.Remove(tb);

        // The box becomes a read-only TextBlock with the same look and position, and is stored as
        // its own single-element group, which is the form TryEditText looks for.
        var textBlock = new TextBlock
        {
            Text = tb.Text,
            Foreground = tb.Foreground,
            FontSize = tb.FontSize,
            FontFamily = tb.FontFamily,
            FontWeight = tb.FontWeight,
            Padding = new Thickness(2)
        };
        Canvas.SetLeft(textBlock, left);
        Canvas.SetTop(textBlock, top);
        OverlayCanvas.Children.Add(textBlock);

        _drawUndoStack.Add(new List<UIElement> { textBlock });
        _drawRedoStack.Clear();
        TrimUndoStack();
    }

    private void CancelActiveTextBox()
    {
        // Drops the box. A new text simply vanishes; an edited one has its old group put back at
        // its old stack index, and its TextBlock back on the canvas.
        if (_activeTextBox == null) return;
        var tb = _activeTextBox;
        _activeTextBox = null;
        OverlayCanvas.Children.Remove(tb);
        if (_editedText is { } edited)
        {
            _drawUndoStack.Insert(edited.Index, edited.Group);
            // The TextBlock is appended to the canvas children, so after a cancel it draws on top
            // even though its stack position is restored.
            OverlayCanvas.Children.Add(edited.Group[0]);
            _editedText = null;
        }
    }

    /// <summary>
    /// Only groups holding a single TextBlock are editable text. The newest group is searched
    /// first, so the topmost text wins. The text leaves the undo stack here and returns on the top
    /// when it is committed again, or to its old place when the edit is cancelled.
    /// </summary>
    private bool TryEditText(Point pos)
    {
        for (int g = _drawUndoStack.Count - 1; g >= 0; g--)
        {
            var group = _drawUndoStack[g];
            if (group.Count == 1 && group[0] is TextBlock tb)
            {
                double left = Canvas.GetLeft(tb);
                double top = Canvas.GetTop(tb);
                // A TextBlock without Canvas.Left/Top reports NaN, which counts as 0 here.
                if (double.IsNaN(left)) left = 0;
                if (double.IsNaN(top)) top = 0;
                // Before layout ActualWidth/Height are 0, so a 60×20 box stands in for the hit
                // area.
                double w = tb.ActualWidth > 0 ? tb.ActualWidth : 60;
                double h = tb.ActualHeight > 0 ? tb.ActualHeight : 20;
                // The hit area is the text bounds grown by 5 DIPs on every side.
                if (pos.X >= left - 5 && pos.X <= left + w + 5 &&
                    pos.Y >= top - 5 && pos.Y <= top + h + 5)
                {
                    _editedText = (g, group);
                    _drawUndoStack.RemoveAt(g);
                    OverlayCanvas.Children.Remove(tb);
                    _activeTextBox = new TextBox
                    {
                        Text = tb.Text,
                        Background = Brushes.Transparent,
                        Foreground = tb.Foreground,
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(100,
                            ((SolidColorBrush)tb.Foreground).Color.R,
                            ((SolidColorBrush)tb.Foreground).Color.G,
                            ((SolidColorBrush)tb.Foreground).Color.B)),
                        FontSize = tb.FontSize,
                        FontFamily = tb.FontFamily,
                        FontWeight = tb.FontWeight,
                        MinWidth = 60,
                        CaretBrush = tb.Foreground,
                        AcceptsReturn = false,
                        Padding = new Thickness(2)
                    };
                    Canvas.SetLeft(_activeTextBox, left);
                    Canvas.SetTop(_activeTextBox, top);
                    OverlayCanvas.Children.Add(_activeTextBox);
                    _activeTextBox.Focus();
                    Keyboard.Focus(_activeTextBox);
                    // Selecting all makes the first keystroke replace the old text.
                    _activeTextBox.SelectAll();
                    return true;
                }
            }
        }
        return false;
    }

    private void PlaceNumberAnnotation(Point pos)
    {
        // The radius is 14 plus 2 times the size, so size 3 gives a 40-DIP circle centered on the
        // click.
        double radius = 14 + _drawSize * 2;
        var circle = new Ellipse { Width = radius * 2, Height = radius * 2, Fill = new SolidColorBrush(_drawColor), IsHitTestVisible = true };
        Canvas.SetLeft(circle, pos.X - radius);
        Canvas.SetTop(circle, pos.Y - radius);
        OverlayCanvas.Children.Add(circle);

        // The number's font is 1.1 times the radius; it is measured and then centered on the
        // click. It ignores WPF hit testing, but HitTestElement still counts its box.
        var num = new TextBlock
        {
            Text = _stepCounter.ToString(),
            Foreground = Brushes.White,
            FontSize = radius * 1.1,
            FontFamily = new FontFamily("Segoe UI"),
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            IsHitTestVisible = false
        };
        num.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(num, pos.X - num.DesiredSize.Width / 2);
        Canvas.SetTop(num, pos.Y - num.DesiredSize.Height / 2);
        OverlayCanvas.Children.Add(num);

        // The circle and number form one group, so they move, undo and burn together.
        _drawUndoStack.Add(new List<UIElement> { circle, num });
        _drawRedoStack.Clear();
        TrimUndoStack();
        _stepCounter++;
    }

    // ════════════════════════════════════════════
    // MOVE EXISTING ELEMENTS
    // ════════════════════════════════════════════

    private bool IsOverUndoElement(Point pos)
    {
        // Runs the same newest-first scan as TryStartMove, but only reports a hit, for hover
        // feedback.
        for (int g = _drawUndoStack.Count - 1; g >= 0; g--)
        {
            var group = _drawUndoStack[g];
            foreach (var el in group)
            {
                if (el is FrameworkElement fe && HitTestElement(fe, pos))
                    return true;
            }
        }
        return false;
    }

    private void UpdateDrawCursor(Point pos)
    {
        // Over an annotation the cursor promises a move; otherwise it shows what a click with the
        // current tool will do.
        bool overElement = IsOverUndoElement(pos);
        Cursor = overElement ? Cursors.SizeAll
            : _drawTool == DrawToolType.Text ? Cursors.IBeam
            : _drawTool == DrawToolType.Number ? Cursors.Hand
            : Cursors.Cross;
    }

    private bool TryStartMove(Point pos)
    {
        // Scans from the newest group, so the annotation drawn last, which is on top, is grabbed
        // first. A hit on any element moves its whole group.
        for (int g = _drawUndoStack.Count - 1; g >= 0; g--)
        {
            var group = _drawUndoStack[g];
            foreach (var el in group)
            {
                if (el is FrameworkElement fe && HitTestElement(fe, pos))
                {
                    _movingGroup = group;
                    _moveStartMouse = pos;
                    _moveStartPositions = new List<Point>();
                    // A highlight has no Canvas.Left/Top until its first move, which counts as 0.
                    foreach (var item in group)
                        _moveStartPositions.Add(new Point(double.IsNaN(Canvas.GetLeft(item)) ? 0 : Canvas.GetLeft(item),
                            double.IsNaN(Canvas.GetTop(item)) ? 0 : Canvas.GetTop(item)));
                    // The canvas captures the mouse so the move continues outside it.
                    OverlayCanvas.CaptureMouse();
                    return true;
                }
            }
        }
        return false;
    }

    private static bool HitTestElement(FrameworkElement el, Point pos)
    {
        // Missing positions read as NaN and count as 0. Lines and polylines keep their geometry in
        // their own points, and polygons are tested by those points alone.
        double left = Canvas.GetLeft(el);
        double top = Canvas.GetTop(el);
        if (double.IsNaN(left)) left = 0;
        if (double.IsNaN(top)) top = 0;

        // A line is hit within 10 DIPs of its segment, whatever its thickness.
        if (el is Line line)
        {
            return PointToLineDistance(pos,
                new Point(line.X1, line.Y1),
                new Point(line.X2, line.Y2)) < 10;
        }

        // Arrow heads are tested by the bounding box of their points, grown by 5 DIPs.
        if (el is Polygon polygon && polygon.Points.Count > 0)
        {
            double minX = polygon.Points.Min(p => p.X);
            double minY = polygon.Points.Min(p => p.Y);
            double maxX = polygon.Points.Max(p => p.X);
            double maxY = polygon.Points.Max(p => p.Y);
            return pos.X >= minX - 5 && pos.X <= maxX + 5 && pos.Y >= minY - 5 && pos.Y <= maxY + 5;
        }

        // Highlight points stay in drawing coordinates, so the cursor is shifted back by the
        // polyline's Left/Top before each segment test. The tolerance is half the stroke plus 5.
        if (el is Polyline polyline && polyline.Points.Count > 1)
        {
            for (int i = 0; i < polyline.Points.Count - 1; i++)
            {
                // The points stay where they were drawn; a move shifts the polyline by Left/Top.
                if (PointToLineDistance(pos - new Vector(left, top), polyline.Points[i], polyline.Points[i + 1])
                    < polyline.StrokeThickness / 2 + 5)
                    return true;
            }
            return false;
        }

        // The ellipse is grown by 5 DIPs and tested with the ellipse equation. For a 40-DIP circle
        // rx is 25, so a point 20 right of center gives 400/625 = 0.64 ≤ 1, a hit.
        if (el is Ellipse ellipse)
        {
            double cx = left + ellipse.Width / 2;
            double cy = top + ellipse.Height / 2;
            double rx = ellipse.Width / 2 + 5;
            double ry = ellipse.Height / 2 + 5;
            double dx = (pos.X - cx) * (pos.X - cx) / (rx * rx);
            double dy = (pos.Y - cy) * (pos.Y - cy) / (ry * ry);
            return dx + dy <= 1.0;
        }

        // Everything else (text, blur image, rectangles) uses its box grown by 5 DIPs, taking the
        // laid-out size first and the set size when no layout has run.
        double w = el.ActualWidth > 0 ? el.ActualWidth : (el.Width > 0 ? el.Width : 0);
        double h = el.ActualHeight > 0 ? el.ActualHeight : (el.Height > 0 ? el.Height : 0);
        return pos.X >= left - 5 && pos.X <= left + w + 5 && pos.Y >= top - 5 && pos.Y <= top + h + 5;
    }

    private static double PointToLineDistance(Point p, Point a, Point b)
    {
        // Projects p onto segment ab, clamps t to [0, 1] so the closest point stays on the
        // segment, and returns the distance to it. For a(0,0), b(10,0) and p(15,3), t clamps from
        // 1.5 to 1, giving √34 ≈ 5.83.
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double lenSq = dx * dx + dy * dy;
        // A near-zero-length segment is treated as a point, which avoids dividing by almost zero.
        if (lenSq < 0.001) return Math.Sqrt(Math.Pow(p.X - a.X, 2) + Math.Pow(p.Y - a.Y, 2));
        double t = Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq));
        double cx = a.X + t * dx, cy = a.Y + t * dy;
        return Math.Sqrt(Math.Pow(p.X - cx, 2) + Math.Pow(p.Y - cy, 2));
    }

    private void HandleMoveUpdate(Point pos)
    {
        if (_movingGroup == null || _moveStartPositions == null) return;
        // The offset is measured from the move's start, not the previous event, and is added to
        // saved origins.
        double dx = pos.X - _moveStartMouse.X;
        double dy = pos.Y - _moveStartMouse.Y;
        for (int i = 0; i < _movingGroup.Count; i++)
        {
            var el = _movingGroup[i];
            if (el is Line line)
            {
                // On the first step the line's endpoints are stored in Tag as the origin for the
                // rest of the move; HandleDrawEnd clears Tag.
                if (line.Tag is not Point[])
                    line.Tag = new[] { new Point(line.X1, line.Y1), new Point(line.X2, line.Y2) };
                var pts = (Point[])line.Tag;
                line.X1 = pts[0].X + dx; line.Y1 = pts[0].Y + dy;
                line.X2 = pts[1].X + dx; line.Y2 = pts[1].Y + dy;
                // A polygon right after a line is that arrow's head; it is rebuilt from the moved
                // endpoints rather than offset.
                if (i + 1 < _movingGroup.Count && _movingGroup[i + 1] is Polygon head)
                    UpdateArrowHead(head, new Point(line.X1, line.Y1), new Point(line.X2, line.Y2), line.StrokeThickness);
            }
            else if (el is Polygon)
            {
                // arrow heads follow their line via the Line branch above
                continue;
            }
            else
            {
                // All other elements move by Canvas.Left/Top from their saved start positions.
                Canvas.SetLeft(el, _moveStartPositions[i].X + dx);
                Canvas.SetTop(el, _moveStartPositions[i].Y + dy);
            }
        }
    }

    // ════════════════════════════════════════════
    // MAGNIFIER
    // ════════════════════════════════════════════

    private void EnsureOverlayMagnifier()
    {
        // Built once, on first use, and added to the canvas above everything, starting collapsed.
        // The outer border with a radius of half its size makes a ring, and the inner border clips
        // the image to a circle.
        if (_magnifierBorder != null) return;

        _magnifierImage = new Image
        {
            Width = MagnifierSize,
            Height = MagnifierSize,
            Stretch = Stretch.Fill,
            IsHitTestVisible = false
        };
        RenderOptions.SetBitmapScalingMode(_magnifierImage, BitmapScalingMode.NearestNeighbor);

        _magnifierBorder = new Border
        {
            Width = MagnifierSize + 4,
            Height = MagnifierSize + 4,
            CornerRadius = new CornerRadius(MagnifierSize / 2 + 2),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x4F, 0xC3, 0xF7)),
            BorderThickness = new Thickness(2),
            Background = new SolidColorBrush(Color.FromRgb(0x18, 0x18, 0x18)),
            Child = new Border
            {
                CornerRadius = new CornerRadius(MagnifierSize / 2),
                Child = _magnifierImage,
                ClipToBounds = true
            },
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        _magnifierBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = Colors.Black,
            BlurRadius = 10,
            ShadowDepth = 2,
            Opacity = 0.5
        };
        Panel.SetZIndex(_magnifierBorder, 9999);
        OverlayCanvas.Children.Add(_magnifierBorder);
    }

    private void UpdateOverlayMagnifier(Point pos)
    {
        // The lens shows only while a tool drag is in progress, never for text or while moving an
        // annotation.
        if (!_isDrawing || _drawTool == DrawToolType.Text || _movingGroup != null)
        {
            if (_magnifierBorder != null)
                _magnifierBorder.Visibility = Visibility.Collapsed;
            return;
        }

        EnsureOverlayMagnifier();
        if (_magnifierBorder == null || _magnifierImage == null || _fullScreenshot == null) return;

        _magnifierBorder.Visibility = Visibility.Visible;

        // Normally the lens sits 30 DIPs right of and 150 above the cursor. Near the top it drops
        // below: a cursor at y 100 gives -50, so y becomes 130. Near the right edge it moves left:
        // at x 1800 on a 1920-wide screen it lands at 1650.
        double offsetDistX = 30;
        double offsetDistY = -150;

        double mX = pos.X + offsetDistX;
        double mY = pos.Y + offsetDistY;

        if (mY < 0) mY = pos.Y + 30;
        if (mX + MagnifierSize + 4 > _screenW) mX = pos.X - MagnifierSize - 30;

        Canvas.SetLeft(_magnifierBorder, mX);
        Canvas.SetTop(_magnifierBorder, mY);
        
        // Take a 40x40 pixel snippet from the screen pos, center it around the mouse
        double snippetSize = 40.0;
        double snippetX = pos.X - snippetSize / 2.0;
        double snippetY = pos.Y - snippetSize / 2.0;
        
        int wPx = 120; // 40 * 3
        int hPx = 120;

        if (wPx <= 0 || hPx <= 0) return;

        // Renders at 96 DPI, so 120 pixels equal the 120-DIP lens.
        var rtb = new RenderTargetBitmap(wPx, hPx, 96, 96, PixelFormats.Pbgra32);

        // Hide the magnifier overlay so it doesn't appear in its own reflection
        _magnifierBorder.Visibility = Visibility.Hidden;

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Pushed transforms apply innermost first: the translate moves the snippet corner to
            // the origin, then the scale enlarges it. A cursor at x 500 gives snippetX 480, and
            // (500 − 480) × 3 = 60, the lens center.
            dc.PushTransform(new ScaleTransform(MagnifierZoom, MagnifierZoom));
            dc.PushTransform(new TranslateTransform(-snippetX, -snippetY));

            // Background screenshot
            dc.DrawImage(_fullScreenshot, new Rect(0, 0, _screenW, _screenH));

            // Annotations
            var vb = new VisualBrush(OverlayCanvas)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
            dc.DrawRectangle(vb, null, new Rect(0, 0, _screenW, _screenH));

            // Both transforms are popped so the crosshair is drawn in lens pixels through the
            // center.
            dc.Pop();
            dc.Pop();

            var p = new Pen(new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), 1);
            dc.DrawLine(p, new Point(wPx / 2.0, 0), new Point(wPx / 2.0, hPx));
            dc.DrawLine(p, new Point(0, hPx / 2.0), new Point(wPx, hPx / 2.0));
        }

        rtb.Render(dv);

        // Shown again after rendering, with the new image.
        _magnifierBorder.Visibility = Visibility.Visible;
        _magnifierImage.Source = rtb;
    }

    // ════════════════════════════════════════════
    // WINDOW SNAP
    // ════════════════════════════════════════════

    private static bool IsGhostWindow(IntPtr hWnd, int exStyle)
    {
        // Skips windows that are click-through, or layered with alpha set to 0. If the layered
        // attributes cannot be read, the window is kept.
        if ((exStyle & 0x20) != 0) // WS_EX_TRANSPARENT
            return true;

        if ((exStyle & 0x80000) != 0) // WS_EX_LAYERED
        {
            if (NativeMethods.GetLayeredWindowAttributes(hWnd, out _, out byte alpha, out uint flags))
            {
                if ((flags & 2u) != 0 && alpha == 0) // LWA_ALPHA
                    return true;
            }
        }

        return false;
    }

    private static string GetWindowClass(IntPtr hWnd)
    {
        // Returns an empty string when the class name cannot be read, which matches no shell
        // class.
        var sb = new System.Text.StringBuilder(256);
        int len = NativeMethods.GetClassName(hWnd, sb, sb.Capacity);
        return len > 0 ? sb.ToString() : string.Empty;
    }

    private void EnumerateSnapWindows()
    {
        // Keeps only windows a user could mean: visible, not minimized, not cloaked, not tool or
        // owned windows, not transparent, not shell, with a real size on the virtual screen. Each
        // survivor's screen rectangle is converted to canvas DIPs.
        _snapWindows.Clear();

        int vsLeft = NativeMethods.GetSystemMetrics(76);   // SM_XVIRTUALSCREEN
        int vsTop = NativeMethods.GetSystemMetrics(77);    // SM_YVIRTUALSCREEN
        int vsWidth = NativeMethods.GetSystemMetrics(78);  // SM_CXVIRTUALSCREEN
        int vsHeight = NativeMethods.GetSystemMetrics(79); // SM_CYVIRTUALSCREEN

        var overlayHwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

        NativeMethods.EnumWindows((hWnd, _) =>
        {
            // Skips the overlay itself, which covers everything.
            if (hWnd == overlayHwnd)
                return true;

            if (!NativeMethods.IsWindowVisible(hWnd))
                return true;

            if (NativeMethods.IsIconic(hWnd))
                return true;

            int style = NativeMethods.GetWindowLong(hWnd, -16); // GWL_STYLE
            if ((style & 0x20000000) != 0) // WS_MINIMIZE
                return true;

            // Cloaked windows count as visible to IsWindowVisible but are not drawn by DWM, so a
            // nonzero cloak value excludes them.
            if (NativeMethods.DwmGetWindowAttribute(hWnd, 14 /* DWMWA_CLOAKED */, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
                return true;

            int exStyle = NativeMethods.GetWindowLong(hWnd, -20); // GWL_EXSTYLE
            if ((exStyle & 0x80) != 0) // WS_EX_TOOLWINDOW
                return true;

            // Owned windows such as dialogs are skipped; only unowned top-level windows can be
            // snapped.
            var owner = NativeMethods.GetWindow(hWnd, 4u); // GW_OWNER
            if (owner != IntPtr.Zero)
                return true;

            if (IsGhostWindow(hWnd, exStyle))
                return true;

            if (ShellWindowClasses.Contains(GetWindowClass(hWnd)))
                return true;

            if (!NativeMethods.GetWindowRect(hWnd, out var rect))
                return true;

            int w = rect.Right - rect.Left;
            int h = rect.Bottom - rect.Top;
            if (w <= 0 || h <= 0)
                return true;

            // A window lying entirely outside the virtual screen could never be under the cursor.
            if (rect.Right <= vsLeft || rect.Left >= vsLeft + vsWidth ||
                rect.Bottom <= vsTop || rect.Top >= vsTop + vsHeight)
                return true;

            // Screen pixels become canvas DIPs relative to the virtual-screen origin. With vsLeft
            // -1920 at scale 1.0, a window at screen x 0 sits at canvas x 1920.
            double canvasLeft = (rect.Left - vsLeft) / _dpiX;
            double canvasTop = (rect.Top - vsTop) / _dpiY;
            double canvasW = w / _dpiX;
            double canvasH = h / _dpiY;

            var visibleRect = new Rect(canvasLeft, canvasTop, canvasW, canvasH);

            // When DWM reports the extended frame bounds, they replace the GetWindowRect rectangle
            // as the snap target; CanvasRect keeps the GetWindowRect rectangle.
            var hr = NativeMethods.DwmGetWindowAttribute(hWnd, NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS, out NativeMethods.RECT fb,
                System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.RECT>());
            if (hr == 0)
            {
                int fbW = fb.Right - fb.Left;
                int fbH = fb.Bottom - fb.Top;
                if (fbW > 0 && fbH > 0)
                    visibleRect = new Rect((fb.Left - vsLeft) / _dpiX, (fb.Top - vsTop) / _dpiY, fbW / _dpiX, fbH / _dpiY);
            }

            _snapWindows.Add(new SnapWindow
            {
                CanvasRect = new Rect(canvasLeft, canvasTop, canvasW, canvasH),
                VisibleRect = visibleRect,
                Hwnd = hWnd
            });

            // Returning true continues the enumeration.
            return true;
        }, IntPtr.Zero);

        PruneFullyCoveredWindows();
    }

    private void PruneFullyCoveredWindows()
    {
        // Removes each window whose visible rectangle lies entirely inside a window in front of
        // it. Such a window has no edge the cursor could reach unoccluded. Walking from the end
        // keeps removals from shifting entries not yet visited.
        for (int i = _snapWindows.Count - 1; i >= 0; i--)
        {
            var snapRect = _snapWindows[i].VisibleRect;
            for (int j = 0; j < i; j++)
            {
                var keep = _snapWindows[j];
                if (keep.VisibleRect.Contains(snapRect))
                {
                    _snapWindows.RemoveAt(i);
                    break;
                }
            }
        }
    }

    private static bool IsNearWindowBorder(Point cursor, Rect rect, double threshold)
    {
        // The cursor must be within threshold of one of the four edges, inside the band that edge
        // spans. For the rectangle (100,100,400,300), the cursor (105,250) is 5 from the left edge
        // and snaps; (250,250) is far from every edge and does not, so snapping happens only near
        // borders.
        var expanded = new Rect(
            rect.X - threshold,
            rect.Y - threshold,
            rect.Width + threshold * 2,
            rect.Height + threshold * 2);

        if (!expanded.Contains(cursor))
            return false;

        double dLeft = Math.Abs(cursor.X - rect.Left);
        double dRight = Math.Abs(cursor.X - rect.Right);
        double dTop = Math.Abs(cursor.Y - rect.Top);
        double dBottom = Math.Abs(cursor.Y - rect.Bottom);

        bool inV = cursor.Y >= rect.Top - threshold && cursor.Y <= rect.Bottom + threshold;
        bool inH = cursor.X >= rect.Left - threshold && cursor.X <= rect.Right + threshold;

        if (dLeft <= threshold && inV) return true;
        if (dRight <= threshold && inV) return true;
        if (dTop <= threshold && inH) return true;
        if (dBottom <= threshold && inH) return true;

        return false;
    }

    private void ShowSnapHighlight(Rect windowRect, IntPtr hwnd = 0)
    {
        // The highlight rectangle is created on first use and reused. It sits at z-index 1 and
        // ignores hit testing, so clicks still reach the window.
        if (_snapHighlight == null)
        {
            _snapHighlight = new Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(0x4F, 0xC3, 0xF7)),
                StrokeThickness = 2.5,
                Fill = new SolidColorBrush(Color.FromArgb(24, 0x4F, 0xC3, 0xF7)),
                IsHitTestVisible = false
            };
            _snapHighlight.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromRgb(0x4F, 0xC3, 0xF7),
                BlurRadius = 8,
                ShadowDepth = 0,
                Opacity = 0.6
            };
            Panel.SetZIndex(_snapHighlight, 1);
            OverlayCanvas.Children.Add(_snapHighlight);
        }

        Canvas.SetLeft(_snapHighlight, windowRect.X);
        Canvas.SetTop(_snapHighlight, windowRect.Y);
        _snapHighlight.Width = windowRect.Width;
        _snapHighlight.Height = windowRect.Height;
        _snapHighlight.Visibility = Visibility.Visible;
        // Records the target that the next left click will capture.
        _snapRect = windowRect;
        _snapHwnd = hwnd;
        _isSnapHighlighted = true;
    }

    private void HideSnapHighlight()
    {
        // Only the visual and the flag are reset; the rectangle and handle stay until the next
        // highlight.
        if (_snapHighlight != null)
            _snapHighlight.Visibility = Visibility.Collapsed;
        _isSnapHighlighted = false;
    }

    // ════════════════════════════════════════════
    // TOOLBAR UI HANDLERS
    // ════════════════════════════════════════════

    private void ToolBtn_Click(object sender, MouseButtonEventArgs e)
    {
        // Each tool button's Tag names its tool; an unknown tag falls back to Arrow. Pending text
        // is committed before the switch.
        if (sender is Border b && b.Tag is string tag)
        {
            CommitActiveTextBox();
            _drawTool = tag switch
            {
                "Arrow" => DrawToolType.Arrow,
                "Blur" => DrawToolType.Blur,
                "Rect" => DrawToolType.Rect,
                "Text" => DrawToolType.Text,
                "Highlight" => DrawToolType.Highlight,
                "Number" => DrawToolType.Number,
                _ => DrawToolType.Arrow
            };
            UpdateToolHighlight();
            Cursor = _drawTool == DrawToolType.Text ? Cursors.IBeam : Cursors.Cross;
        }
        // Marking the click handled keeps it from reaching the window as a drawing press.
        e.Handled = true;
    }

    private void UpdateToolHighlight()
    {
        // The border at index i shows tool tags[i], so _toolBorders, tags and the enum names must
        // stay in the same order.
        var active = new SolidColorBrush(Color.FromRgb(0x4F, 0xC3, 0xF7));
        var inactive = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A));
        string[] tags = { "Arrow", "Blur", "Rect", "Text", "Highlight", "Number" };
        for (int i = 0; i < _toolBorders.Length; i++)
            _toolBorders[i].Background = tags[i] == _drawTool.ToString() ? active : inactive;
    }

    private void UpdateColorPickerSwatch()
    {
        // Changes the swatch brush's color in place instead of assigning a new brush.
        if (ColorPickerSwatch != null)
            ((SolidColorBrush)ColorPickerSwatch.Fill).Color = _drawColor;
    }

    private void SizeMinus_Click(object sender, MouseButtonEventArgs e)
    {
        // Sizes never drop below 1; the label shows the whole-number value.
        _drawSize = Math.Max(1, _drawSize - 1);
        OverlaySizeLabel.Text = ((int)_drawSize).ToString();
        e.Handled = true;
    }

    private void SizePlus_Click(object sender, MouseButtonEventArgs e)
    {
        // Sizes never exceed 8.
        _drawSize = Math.Min(8, _drawSize + 1);
        OverlaySizeLabel.Text = ((int)_drawSize).ToString();
        e.Handled = true;
    }

    private void OverlayUndo_Click(object sender, MouseButtonEventArgs e)
    {
        TriggerUndo();
        e.Handled = true;
    }

    private void OverlayRedo_Click(object sender, MouseButtonEventArgs e)
    {
        TriggerRedo();
        e.Handled = true;
    }

    public void TriggerOcr()
    {
        if (!IsHitTestVisible || _fullScreenshot == null) return;
        if (!_isDrawMode) return;

        // Builds a left-button event only to reuse the OCR click handler, which just marks it
        // handled.
        var args = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
        {
            RoutedEvent = MouseLeftButtonDownEvent
        };
        BtnOcr_Click(BtnOcr, args);
    }

    private void CustomColor_Click(object sender, MouseButtonEventArgs e)
    {
        // Opens a modal Windows Forms color dialog. Only RGB is copied, so the draw color is
        // always opaque, and Cancel leaves the color unchanged.
        e.Handled = true;
        var dlg = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            Color = System.Drawing.Color.FromArgb(_drawColor.R, _drawColor.G, _drawColor.B)
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            _drawColor = Color.FromRgb(dlg.Color.R, dlg.Color.G, dlg.Color.B);
            UpdateColorPickerSwatch();
        }
    }

    private void DrawDone_Click(object sender, MouseButtonEventArgs e)
    {
        ExitDrawMode();
        e.Handled = true;
    }

    // ════════════════════════════════════════════
    // SELECTION UPDATE
    // ════════════════════════════════════════════

    private void UpdateSelection(Point currentPoint)
    {
        // Places four strips around the selection. Top and bottom span the full width; left and
        // right span only the selection's height. On a 1920×1080 canvas with the selection
        // (100,200,300,150), top is 200 tall, bottom starts at 350 and is 730 tall, left is 100
        // wide, and right starts at 400 and is 1520 wide.
        var rect = GetSelectionRect(_startPoint, currentPoint);

        Canvas.SetLeft(SelectionBorder, rect.X);
        Canvas.SetTop(SelectionBorder, rect.Y);
        SelectionBorder.Width = Math.Max(1, rect.Width);
        SelectionBorder.Height = Math.Max(1, rect.Height);

        Canvas.SetLeft(OverlayTop, 0);
        Canvas.SetTop(OverlayTop, 0);
        OverlayTop.Width = _screenW;
        OverlayTop.Height = Math.Max(0, rect.Y);

        Canvas.SetLeft(OverlayBottom, 0);
        Canvas.SetTop(OverlayBottom, rect.Y + rect.Height);
        OverlayBottom.Width = _screenW;
        OverlayBottom.Height = Math.Max(0, _screenH - (rect.Y + rect.Height));

        Canvas.SetLeft(OverlayLeft, 0);
        Canvas.SetTop(OverlayLeft, rect.Y);
        OverlayLeft.Width = Math.Max(0, rect.X);
        OverlayLeft.Height = Math.Max(0, rect.Height);

        Canvas.SetLeft(OverlayRight, rect.X + rect.Width);
        Canvas.SetTop(OverlayRight, rect.Y);
        OverlayRight.Width = Math.Max(0, _screenW - (rect.X + rect.Width));
        OverlayRight.Height = Math.Max(0, rect.Height);

        // The label shows physical pixels, truncated: 300×150 DIPs at scale 1.5 reads "450 × 225".
        int physW = (int)(rect.Width * _dpiX);
        int physH = (int)(rect.Height * _dpiY);
        DimensionText.Text = $"{physW} × {physH}";

        DimensionLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double labelX = rect.X + (rect.Width - DimensionLabel.DesiredSize.Width) / 2;
        double labelY = rect.Y + rect.Height + 8;
        // The label sits 8 DIPs below the selection; within 30 DIPs of the bottom edge it moves
        // above, and it is kept at least 4 DIPs from the top-left edges.
        if (labelY + 30 > _screenH) labelY = rect.Y - 30;
        Canvas.SetLeft(DimensionLabel, Math.Max(4, labelX));
        Canvas.SetTop(DimensionLabel, Math.Max(4, labelY));
    }

    private void ResetOverlay()
    {
        // Returns to the idle state: full dimming, the help text, and no selection or snap
        // highlight.
        HideSnapHighlight();
        SelectionBorder.Visibility = Visibility.Collapsed;
        DimensionLabel.Visibility = Visibility.Collapsed;
        OverlayTop.Visibility = Visibility.Collapsed;
        OverlayBottom.Visibility = Visibility.Collapsed;
        OverlayLeft.Visibility = Visibility.Collapsed;
        OverlayRight.Visibility = Visibility.Collapsed;
        OverlayFull.Visibility = Visibility.Visible;
        HelpLabel.Visibility = Visibility.Visible;
    }

    private void CaptureWindow(IntPtr hwnd)
    {
        // Prints the window itself instead of cropping the frozen screenshot, so the image
        // reflects the window at click time and leaves out burned annotations. Every failure (no
        // rectangle, zero size, print failure, exception) falls back to cropping the highlighted
        // rectangle.
        try
        {
            var hr = NativeMethods.DwmGetWindowAttribute(hwnd, NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS, out NativeMethods.RECT rect,
                System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.RECT>());
            // Tries the DWM frame bounds first, then GetWindowRect.
            if (hr != 0)
            {
                if (!NativeMethods.GetWindowRect(hwnd, out rect))
                {
                    CaptureSelection(_snapRect);
                    return;
                }
            }

            int w = rect.Right - rect.Left;
            int h = rect.Bottom - rect.Top;
            if (w <= 0 || h <= 0)
            {
                CaptureSelection(_snapRect);
                return;
            }

            // PrintWindow draws from the outer window rectangle's origin, so the window is printed
            // at that size and the frame bounds are cropped out of it afterwards.
            NativeMethods.GetWindowRect(hwnd, out var outer);
            using var full = new System.Drawing.Bitmap(outer.Right - outer.Left, outer.Bottom - outer.Top,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            using (var gfx = System.Drawing.Graphics.FromImage(full))
            {
                var hdc = gfx.GetHdc();
                bool success = NativeMethods.PrintWindow(hwnd, hdc, 2u);
                gfx.ReleaseHdc(hdc);
                if (!success)
                {
                    CaptureSelection(_snapRect);
                    return;
                }
            }
            // The frame is cut out at its offset inside the outer rectangle: an outer left of 100
            // and a frame left of 107 start the crop at x 7.
            using var bitmap = full.Clone(new System.Drawing.Rectangle(rect.Left - outer.Left, rect.Top - outer.Top, w, h), full.PixelFormat);

            // The System.Drawing bitmap goes through PNG into a WPF frame.
            // BitmapCacheOption.OnLoad decodes fully at once, so the frame outlives the disposed
            // stream.
            using var ms = new System.IO.MemoryStream();
            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            ms.Position = 0;
            var decoder = new PngBitmapDecoder(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            SelectedRegionImage = decoder.Frames[0];

            WasCancelled = false;
            CloseWithAnimation();
        }
        catch
        {
            CaptureSelection(_snapRect);
        }
    }

    private void CaptureSelection(Rect rect)
    {
        // Converts the DIP rectangle to screenshot pixels, truncating. (100.5,200,300,150) at
        // scale 1.5 becomes (150,300,450,225).
        if (_fullScreenshot == null) return;

        var pixelRect = new Int32Rect(
            (int)(rect.X * _dpiX),
            (int)(rect.Y * _dpiY),
            (int)(rect.Width * _dpiX),
            (int)(rect.Height * _dpiY));

        // In OCR mode the crop goes to text recognition and the window stays open until that
        // finishes.
        if (_ocrSelectionMode)
        {
            var cropped = ScreenCaptureService.CropRegion(_fullScreenshot, pixelRect);
            OcrAndCopy(cropped);
            return;
        }

        SelectedRegionImage = ScreenCaptureService.CropRegion(_fullScreenshot, pixelRect);
        WasCancelled = false;
        CloseWithAnimation();
    }

    private async void OcrAndCopy(BitmapSource image)
    {
        // Disabling hit testing makes the Trigger methods and the mouse ignore input while OCR
        // runs.
        _ocrSelectionMode = false;
        IsHitTestVisible = false;
        try
        {
            var text = await OcrService.ExtractTextAsync(image);
            // Text is copied, with a sound, only when OCR returns a string; any exception is
            // swallowed.
            if (text != null)
            {
                Clipboard.SetText(text);
                SoundService.PlayHarmony();
            }
        }
        catch { }
        // Closes as cancelled either way, so the caller never treats an OCR run as an image
        // capture.
        WasCancelled = true;
        CloseWithAnimation();
    }

    private void CloseWithAnimation()
    {
        // Input stops at once; Close runs only when the 120 ms fade-out completes.
        IsHitTestVisible = false;
        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        fadeOut.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fadeOut);
    }

    private void BtnLocal_Click(object sender, MouseButtonEventArgs e)
    {
        // The choice is shown immediately and read by the caller after close.
        UploadModeOverride = UploadMode.Local;
        UpdateSpacePanelButtons();
        e.Handled = true;
    }

    private void BtnCloud_Click(object sender, MouseButtonEventArgs e)
    {
        UploadModeOverride = UploadMode.Cloud;
        UpdateSpacePanelButtons();
        e.Handled = true;
    }

    private void BtnOcr_Click(object sender, MouseButtonEventArgs e)
    {
        // Handled first so the click never reaches the canvas, even on an early return.
        e.Handled = true;
        if (_fullScreenshot == null) return;

        // Leaves the editor inline: it commits text and burns annotations, so the OCR crop
        // includes them.
        if (_isDrawMode)
        {
            CommitActiveTextBox();
            _isDrawMode = false;
            IsEditorOpen = false;
            BurnAnnotations();
            EditorToolbar.Visibility = Visibility.Collapsed;
            SpacePanel.Visibility = Visibility.Collapsed;
        }

        // Restores dimming and the crosshair for the OCR region pick; the help label stays hidden.
        _ocrSelectionMode = true;
        OverlayFull.Visibility = Visibility.Visible;
        HelpLabel.Visibility = Visibility.Collapsed;
        CrosshairH.Visibility = Visibility.Visible;
        CrosshairV.Visibility = Visibility.Visible;
        Cursor = Cursors.Cross;
    }

    private bool IsUIClick(RoutedEventArgs e)
    {
        // Only checked while the toolbar or upload panel is visible. The check walks up the visual
        // parents of the clicked element, looking for either panel.
        if (SpacePanel.Visibility != Visibility.Visible &&
            EditorToolbar.Visibility != Visibility.Visible)
            return false;

        DependencyObject? element = e.OriginalSource as DependencyObject;
        while (element != null)
        {
            if (element == SpacePanel || element == EditorToolbar) return true;
            element = VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    private static Rect GetSelectionRect(Point p1, Point p2)
    {
        // Normalizes two corners in any order into a rectangle with non-negative size.
        return new Rect(
            Math.Min(p1.X, p2.X),
            Math.Min(p1.Y, p2.Y),
            Math.Abs(p2.X - p1.X),
            Math.Abs(p2.Y - p1.Y));
    }

    /// <summary>
    /// CanvasRect holds the GetWindowRect bounds in DIPs. VisibleRect, often the DWM frame bounds,
    /// is what snapping tests and highlights, and Hwnd is what CaptureWindow prints.
    /// </summary>
    private struct SnapWindow
    {
        public Rect CanvasRect;
        public Rect VisibleRect;
        public IntPtr Hwnd;
    }
}
