/*
 * Annotates a screenshot: an Image holding the capture sits under a Canvas on which the user draws
 * arrows, rectangles, pixelated blur regions and text, and can zoom with Ctrl+wheel or buttons.
 * The three canvas mouse handlers share _isDrawing, _drawStart and the preview fields while a
 * shape is dragged, and _movingGroup switches them into move mode instead. Each committed
 * annotation becomes one group on _undoStack, which also drives hover cursors, hit-testing for
 * moves, double-click text editing and Ctrl+Z. SetImage is expected before editing, since canvas
 * coordinates are treated as image pixels. FinishEditing renders the canvas at 1:1 into
 * ResultImage and is the only path that sets WasCancelled to false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace KShot.Windows
{
    public partial class EditorWindow : Window
    {
        /// <summary>
        /// Tool_Changed maps radio button tags onto these values, falling back to Arrow for an
        /// unknown tag.
        /// </summary>
        public enum ToolKind { Arrow, Blur, Rect, Text }

        /// <summary>
        /// Matches the Arrow radio button that the constructor checks, so the initial UI and state
        /// agree.
        /// </summary>
        private ToolKind _currentTool = ToolKind.Arrow;
        /// <summary>
        /// True only between a drawing mouse-down and its mouse-up; the magnifier and the preview
        /// updates in MouseMove key off it.
        /// </summary>
        private bool _isDrawing;
        private Point _drawStart;
        /// <summary>
        /// The preview fields hold the shape being dragged; Arrow and Rect previews become the
        /// final annotation on mouse-up, while the Blur preview is only an outline that is
        /// replaced.
        /// </summary>
        private Line? _previewArrowLine;
        private Polygon? _previewArrowHead;
        private Rectangle? _previewRect;
        private Rectangle? _previewBlur;
        /// <summary>
        /// When more groups than this exist, TrimUndoStack drops the oldest one from both the stack
        /// and the canvas.
        /// </summary>
        private const int MaxUndoSteps = 50;
        /// <summary>
        /// Each entry becomes a swatch whose Tag carries the Color; the first entry is the starting
        /// drawing color.
        /// </summary>
        private static readonly Color[] Palette = new[]
        {
            Color.FromRgb(244, 67, 54),    // Red
            Color.FromRgb(255, 235, 59),   // Yellow
            Color.FromRgb(76, 175, 80),    // Green
            Color.FromRgb(41, 182, 246),   // Blue
            Color.FromRgb(255, 255, 255),  // White
            Color.FromRgb(33, 33, 33),     // Dark
        };
        private Color _currentColor = Palette[0];
        /// <summary>
        /// Used as stroke thickness for arrows and rectangles, and to size text as 12 + size * 3,
        /// so the default 3 gives a 21-unit font.
        /// </summary>
        private double _strokeSize = 3;

        // Undo stack: each entry is a group of elements added together
        private readonly List<List<UIElement>> _undoStack = new();

        // Text editing
        private TextBox? _activeTextBox;

        // Move/drag
        private List<UIElement>? _movingGroup;
        /// <summary>
        /// Move offsets are always taken from this point and the recorded start positions, not from
        /// the previous mouse event, so small steps do not accumulate.
        /// </summary>
        private Point _moveStartMouse;
        /// <summary>
        /// Parallel to _movingGroup index for index; entries for lines and polygons may be NaN
        /// because their Canvas position is never set, but HandleMoveUpdate does not read those.
        /// </summary>
        private List<Point>? _moveStartPositions;

        // Double-click detection for text edit
        private DateTime _lastClickTime;
        /// <summary>
        /// Together with _lastClickTime, lets Canvas_MouseLeftButtonDown detect a double-click on
        /// its own: within 400 ms and less than 5 units on each axis.
        /// </summary>
        private Point _lastClickPos;

        // Pixel magnifier
        private Border? _magnifierBorder;
        private Image? _magnifierImage;
        /// <summary>
        /// 120 display units at 3x zoom means each magnifier view covers a 40 by 40 unit area of
        /// the canvas.
        /// </summary>
        private const double MagnifierSize = 120;
        private const double MagnifierZoom = 3;
        private System.Windows.Media.Imaging.WriteableBitmap? _magnifierBitmap;

        // Zoom
        private const double ZoomMin = 0.25;
        /// <summary>
        /// Zoom changes additively by ZoomStep and is clamped to this range, e.g. 4.9 + 0.15 = 5.05
        /// becomes 5.0.
        /// </summary>
        private const double ZoomMax = 5.0;
        private const double ZoomStep = 0.15;
        private double _zoomLevel = 1.0;

        /// <summary>
        /// BuildColorPalette runs after InitializeComponent because it fills the ColorPalette
        /// control created by the XAML.
        /// </summary>
        public EditorWindow()
        {
            InitializeComponent();
            BuildColorPalette();
            BtnArrow.IsChecked = true;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Set only by FinishEditing; remains null on cancel or if no image was given.
        /// </summary>
        public BitmapSource? ResultImage { get; private set; }
        /// <summary>
        /// Starts true so closing the window any other way (title bar, Escape, Cancel) reports
        /// cancellation.
        /// </summary>
        public bool WasCancelled { get; private set; } = true;

        /// <summary>
        /// Sizes both the Image and the Canvas to the bitmap's pixel dimensions so that one canvas
        /// unit equals one source pixel; CreateBlurRegion, the magnifier and FinishEditing all
        /// depend on that.
        /// </summary>
        public void SetImage(BitmapSource image)
        {
            CaptureImage.Source = image;
            CaptureImage.Width = image.PixelWidth;
            CaptureImage.Height = image.PixelHeight;
            EditorCanvas.Width = image.PixelWidth;
            EditorCanvas.Height = image.PixelHeight;

            // The window gets room for the image plus fixed toolbar padding but is capped at 90%
            // of the work area, e.g. a 3000-pixel-wide image on a 1920-wide work area gives a
            // 1728-wide window.
            var screenWidth = SystemParameters.WorkArea.Width * 0.9;
            var screenHeight = SystemParameters.WorkArea.Height * 0.9;
            var toolbarWidth = 40;
            var toolbarHeight = 80;

            Width = Math.Min(image.PixelWidth + toolbarWidth, screenWidth);
            Height = Math.Min(image.PixelHeight + toolbarHeight, screenHeight);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Activate();
            Focus();
            // PreviewMouseWheel runs before the ScrollViewer's own wheel handling, so Ctrl+wheel
            // can be taken for zoom before it scrolls.
            ScrollArea.PreviewMouseWheel += ScrollArea_PreviewMouseWheel;
            UpdateZoomLabel();
        }

        private void ScrollArea_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Requires exactly Control; Ctrl+Shift+wheel falls through to normal scrolling.
            // Marking the event handled stops the scroll area from also scrolling.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                if (e.Delta > 0)
                    ZoomIn();
                else
                    ZoomOut();
            }
        }

        private void ZoomIn()
        {
            _zoomLevel = Math.Min(ZoomMax, _zoomLevel + ZoomStep);
            ApplyZoom();
        }

        private void ZoomOut()
        {
            _zoomLevel = Math.Max(ZoomMin, _zoomLevel - ZoomStep);
            ApplyZoom();
        }

        private void ZoomReset()
        {
            _zoomLevel = 1.0;
            ApplyZoom();
        }

        /// <summary>
        /// LayoutTransform (rather than RenderTransform) makes the scaled canvas change its layout
        /// size, so the scroll area's extent follows the zoom; positions read with
        /// GetPosition(EditorCanvas) stay in unscaled canvas units.
        /// </summary>
        private void ApplyZoom()
        {
            EditorCanvas.LayoutTransform = new ScaleTransform(_zoomLevel, _zoomLevel);
            UpdateZoomLabel();
        }

        private void UpdateZoomLabel()
        {
            // Guarded so a call made before the named label exists does nothing instead of
            // throwing.
            if (ZoomValueLabel is not null)
                ZoomValueLabel.Text = $"{Math.Round(_zoomLevel * 100)}%";
        }

        /// <summary>
        /// Toolbar buttons share the same clamped zoom logic as the mouse wheel.
        /// </summary>
        private void ZoomIn_Click(object sender, RoutedEventArgs e) => ZoomIn();
        private void ZoomOut_Click(object sender, RoutedEventArgs e) => ZoomOut();
        private void ZoomReset_Click(object sender, RoutedEventArgs e) => ZoomReset();

        /// <summary>
        /// Only the swatch matching _currentColor starts with the highlight border; every swatch is
        /// also recorded in _swatchBorders so a later click can clear the old highlight.
        /// </summary>
        private void BuildColorPalette()
        {
            foreach (var c in Palette)
            {
                var swatch = new Border
                {
                    Width = 20,
                    Height = 20,
                    CornerRadius = new CornerRadius(4),
                    Background = new SolidColorBrush(c),
                    Margin = new Thickness(2, 0, 2, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    BorderThickness = new Thickness(2),
                    BorderBrush = Brushes.Transparent,
                    Tag = c
                };
                if (c == _currentColor)
                    swatch.BorderBrush = new SolidColorBrush(Color.FromRgb(79, 195, 247));
                swatch.MouseLeftButtonDown += Swatch_Click;
                _swatchBorders.Add(swatch);
                ColorPalette.Items.Add(swatch);
            }
        }

        /// <summary>
        /// Declared below its first use but still a field initializer, so the list exists before
        /// the constructor body calls BuildColorPalette.
        /// </summary>
        private readonly List<Border> _swatchBorders = new();

        /// <summary>
        /// Changing the color affects only annotations created afterwards; existing shapes keep the
        /// brushes they were built with.
        /// </summary>
        private void Swatch_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border b && b.Tag is Color color)
            {
                _currentColor = color;
                foreach (var bd in _swatchBorders)
                    bd.BorderBrush = Brushes.Transparent;
                b.BorderBrush = new SolidColorBrush(Color.FromRgb(79, 195, 247));
            }
        }

        /// <summary>
        /// Also switches the idle cursor to an I-beam for text and a crosshair for the drawing
        /// tools.
        /// </summary>
        private void Tool_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.Tag is string tag)
            {
                _currentTool = tag switch
                {
                    "Arrow" => ToolKind.Arrow,
                    "Blur" => ToolKind.Blur,
                    "Rect" => ToolKind.Rect,
                    "Text" => ToolKind.Text,
                    _ => ToolKind.Arrow
                };
                EditorCanvas.Cursor = _currentTool == ToolKind.Text
                    ? System.Windows.Input.Cursors.IBeam
                    : System.Windows.Input.Cursors.Cross;
            }
        }

        /// <summary>
        /// The label shows the value truncated to an integer (3.7 shows "3") while _strokeSize
        /// keeps the full value; the null check covers the event firing before the label field is
        /// assigned.
        /// </summary>
        private void SizeSlider_ValueChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            _strokeSize = e.NewValue;
            if (SizeValueLabel is not null)
                SizeValueLabel.Text = ((int)e.NewValue).ToString();
        }

        /// <summary>
        /// DragMove only works while the left button is down, hence the button check.
        /// </summary>
        private void Toolbar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        // ===== Draw / Move / Text editing =====

        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Any pending text box is committed first, so clicking elsewhere finalizes text before
            // the click is handled. The order after that is double-click text edit, then moving an
            // existing annotation, then placing text, then starting a new shape.
            CommitActiveTextBox();
            var pos = e.GetPosition(EditorCanvas);
            _drawStart = pos;

            // Double-click detection
            var now = DateTime.UtcNow;
            // For example, a click 300 ms after the last one and 3 units away counts as a
            // double-click; one at 450 ms or 6 units away does not.
            var isDoubleClick = (now - _lastClickTime).TotalMilliseconds < 400
                && Math.Abs(pos.X - _lastClickPos.X) < 5
                && Math.Abs(pos.Y - _lastClickPos.Y) < 5;
            _lastClickTime = now;
            _lastClickPos = pos;

            // A double-click that does not land on a text block falls through to the move and draw
            // checks below.
            if (isDoubleClick && TryEditText(pos))
                return;

            // Check if clicking on existing elements (move mode)
            if (TryStartMove(pos))
                return;

            // Place new text
            if (_currentTool == ToolKind.Text)
            {
                PlaceTextBox(pos);
                return;
            }

            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving even if the drag
            // leaves the canvas.
            _isDrawing = true;
            EditorCanvas.CaptureMouse();

            switch (_currentTool)
            {
                case ToolKind.Arrow:
                    // The arrow starts as a zero-length line and an empty head; MouseMove
                    // stretches the line and rebuilds the head.
                    _previewArrowLine = new Line
                    {
                        X1 = pos.X, Y1 = pos.Y,
                        X2 = pos.X, Y2 = pos.Y,
                        Stroke = new SolidColorBrush(_currentColor),
                        StrokeThickness = _strokeSize,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                    };
                    _previewArrowHead = new Polygon
                    {
                        Fill = new SolidColorBrush(_currentColor),
                        Stroke = new SolidColorBrush(_currentColor),
                        StrokeThickness = 1,
                    };
                    EditorCanvas.Children.Add(_previewArrowLine);
                    EditorCanvas.Children.Add(_previewArrowHead);
                    break;

                case ToolKind.Rect:
                    _previewRect = new Rectangle
                    {
                        Stroke = new SolidColorBrush(_currentColor),
                        StrokeThickness = _strokeSize,
                        Fill = Brushes.Transparent,
                    };
                    Canvas.SetLeft(_previewRect, pos.X);
                    Canvas.SetTop(_previewRect, pos.Y);
                    EditorCanvas.Children.Add(_previewRect);
                    break;

                case ToolKind.Blur:
                    // The blur preview is only a faint dashed outline; the pixelated image is
                    // built from the capture on mouse-up.
                    _previewBlur = new Rectangle
                    {
                        Stroke = new SolidColorBrush(Color.FromArgb(100, 255, 255, 255)),
                        StrokeThickness = 1,
                        StrokeDashArray = new DoubleCollection { 4, 3 },
                        Fill = Brushes.Transparent,
                    };
                    Canvas.SetLeft(_previewBlur, pos.X);
                    Canvas.SetTop(_previewBlur, pos.Y);
                    EditorCanvas.Children.Add(_previewBlur);
                    break;
            }
        }

        /// <summary>
        /// The magnifier is updated on every move, before the mode checks, so UpdateMagnifier
        /// itself decides when to hide it.
        /// </summary>
        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            var pos = e.GetPosition(EditorCanvas);
            UpdateMagnifier(pos);

            // Move mode
            if (_movingGroup is not null)
            {
                HandleMoveUpdate(pos);
                return;
            }

            if (!_isDrawing)
            {
                // Show move cursor when hovering over undo elements
                var overElement = IsOverUndoElement(pos);
                // When idle, hovering any annotation shows the move cursor regardless of the
                // current tool, because a click there starts a move instead of drawing.
                EditorCanvas.Cursor = overElement
                    ? System.Windows.Input.Cursors.SizeAll
                    : _currentTool == ToolKind.Text
                        ? System.Windows.Input.Cursors.IBeam
                        : System.Windows.Input.Cursors.Cross;
                return;
            }

            switch (_currentTool)
            {
                case ToolKind.Arrow:
                    if (_previewArrowLine is not null && _previewArrowHead is not null)
                    {
                        _previewArrowLine.X2 = pos.X;
                        _previewArrowLine.Y2 = pos.Y;
                        // The head is recomputed from the fixed start point each move so it always
                        // points along the current line direction.
                        UpdateArrowHead(_previewArrowHead, _drawStart, pos, _strokeSize);
                    }
                    break;
                case ToolKind.Rect:
                    if (_previewRect is not null)
                        UpdateRectPreview(_previewRect, _drawStart, pos);
                    break;
                case ToolKind.Blur:
                    if (_previewBlur is not null)
                        UpdateRectPreview(_previewBlur, _drawStart, pos);
                    break;
            }
        }

        /// <summary>
        /// Ends either a move or a drawing; move mode is checked first since the two never overlap.
        /// </summary>
        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Move mode
            if (_movingGroup is not null)
            {
                // Restore arrow head tags (clear position cache)
                foreach (var el in _movingGroup)
                    if (el is Line ln && ln.Tag is Point[] _)
                        ln.Tag = null;
                _movingGroup = null;
                _moveStartPositions = null;
                EditorCanvas.ReleaseMouseCapture();
                return;
            }

            // Mouse-ups that follow text placement or a double-click edit never set _isDrawing and
            // are ignored here.
            if (!_isDrawing) return;
            _isDrawing = false;
            EditorCanvas.ReleaseMouseCapture();
            if (_magnifierBorder is not null)
                _magnifierBorder.Visibility = Visibility.Collapsed;

            var pos = e.GetPosition(EditorCanvas);
            var added = new List<UIElement>();

            switch (_currentTool)
            {
                // The preview elements themselves become the annotation, so nothing new is added
                // to the canvas; line then head order matters to HandleMoveUpdate.
                case ToolKind.Arrow:
                    if (_previewArrowLine is not null) added.Add(_previewArrowLine);
                    if (_previewArrowHead is not null) added.Add(_previewArrowHead);
                    _previewArrowLine = null;
                    _previewArrowHead = null;
                    break;
                case ToolKind.Rect:
                    if (_previewRect is not null) added.Add(_previewRect);
                    _previewRect = null;
                    break;
                case ToolKind.Blur:
                    if (_previewBlur is not null)
                    {
                        // The outline is swapped for the pixelated image, which CreateBlurRegion
                        // has already put on the canvas; the list may come back empty for a
                        // too-small region.
                        EditorCanvas.Children.Remove(_previewBlur);
                        added.AddRange(CreateBlurRegion(_drawStart, pos));
                    }
                    _previewBlur = null;
                    break;
            }

            if (added.Count > 0)
            {
                // Check if any meaningful shape was drawn (not just a click)
                var dist = Math.Sqrt(Math.Pow(pos.X - _drawStart.X, 2) + Math.Pow(pos.Y - _drawStart.Y, 2));
                // Strokes shorter than 3 units are treated as plain clicks and discarded, e.g. a
                // press and release at the same point gives distance 0. Blur skips this check
                // because CreateBlurRegion already returns nothing under 4 units per side.
                if (dist > 3 || _currentTool == ToolKind.Blur)
                {
                    // The whole group is one undo step, so Ctrl+Z removes an arrow's line and head
                    // together.
                    _undoStack.Add(added);
                    TrimUndoStack();
                }
                else
                {
                    // Remove tiny preview
                    foreach (var el in added)
                        EditorCanvas.Children.Remove(el);
                }
            }
        }

        /// <summary>
        /// Builds a triangle at the tip: two base corners sit headLen back along the line and
        /// headWidth out on each side. For (0,0) to (100,0) with thickness 3, headLen = min(30, 18)
        /// = 18, headWidth = 9, giving points (100,0), (82,9) and (82,-9). Lines under 5 units get
        /// no head.
        /// </summary>
        private static void UpdateArrowHead(Polygon head, Point from, Point to, double thickness)
        {
            var dx = to.X - from.X;
            var dy = to.Y - from.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 5)
            {
                head.Points.Clear();
                return;
            }

            var headLen = Math.Min(len * 0.3, 12 + thickness * 2);
            var headWidth = headLen * 0.5;
            var nx = dx / len;
            var ny = dy / len;
            var px = -ny;
            var py = nx;

            var p1 = to;
            var p2 = new Point(to.X - nx * headLen + px * headWidth,
                               to.Y - ny * headLen + py * headWidth);
            var p3 = new Point(to.X - nx * headLen - px * headWidth,
                               to.Y - ny * headLen - py * headWidth);

            head.Points.Clear();
            head.Points.Add(p1);
            head.Points.Add(p2);
            head.Points.Add(p3);
        }

        /// <summary>
        /// Normalizes the drag so it works in any direction: start (50,50) and current (20,80) give
        /// left 20, top 50, size 30 by 30. Size is at least 1 so the rectangle stays visible.
        /// </summary>
        private static void UpdateRectPreview(Rectangle rect, Point start, Point current)
        {
            var x = Math.Min(start.X, current.X);
            var y = Math.Min(start.Y, current.Y);
            var w = Math.Abs(current.X - start.X);
            var h = Math.Abs(current.Y - start.Y);
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            rect.Width = Math.Max(1, w);
            rect.Height = Math.Max(1, h);
        }

        /// <summary>
        /// Pixelates by shrinking the cropped region and stretching it back with nearest-neighbor
        /// scaling. For a 200 by 100 region, smallSize = 100 / 8 = 12, giving a 16 by 8 bitmap, so
        /// each block covers about 12.5 pixels. It samples only the original capture, not
        /// annotations drawn over it.
        /// </summary>
        private List<UIElement> CreateBlurRegion(Point start, Point end)
        {
            var x = Math.Min(start.X, end.X);
            var y = Math.Min(start.Y, end.Y);
            var w = Math.Abs(end.X - start.X);
            var h = Math.Abs(end.Y - start.Y);
            // Regions under 4 units on either side produce no annotation, and the caller then
            // records no undo step.
            if (w < 4 || h < 4) return new List<UIElement>();

            var src = CaptureImage.Source as BitmapSource;
            if (src is null) return new List<UIElement>();

            // Clamping keeps the crop rectangle within the bitmap's pixel bounds; a region
            // starting past the right or bottom edge yields a non-positive size and is dropped.
            var sourceX = Math.Max(0, (int)x);
            var sourceY = Math.Max(0, (int)y);
            var sourceW = Math.Min((int)w, src.PixelWidth - sourceX);
            var sourceH = Math.Min((int)h, src.PixelHeight - sourceY);
            if (sourceW <= 0 || sourceH <= 0) return new List<UIElement>();

            var cropped = new CroppedBitmap(src, new Int32Rect(sourceX, sourceY, sourceW, sourceH));
            var smallSize = Math.Max(1, Math.Min(sourceW, sourceH) / 8);
            var smallW = Math.Max(1, sourceW / smallSize);
            var smallH = Math.Max(1, sourceH / smallSize);

            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform((double)smallW / sourceW, (double)smallH / sourceH));
            var tBitmap = new TransformedBitmap(cropped, transform);

            var image = new Image
            {
                Source = tBitmap,
                Width = sourceW,
                Height = sourceH,
                Stretch = System.Windows.Media.Stretch.Fill,
                SnapsToDevicePixels = true,
            };
            // Nearest-neighbor scaling keeps the enlarged blocks sharp; default smoothing would
            // blur them into a soft gradient instead of a mosaic.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            Canvas.SetLeft(image, sourceX);
            Canvas.SetTop(image, sourceY);
            // Unlike the other tools, this image is added here rather than reused from the
            // preview.
            EditorCanvas.Children.Add(image);

            return new List<UIElement> { image };
        }

        // ===== Move/Drag =====

        private bool IsOverUndoElement(Point pos)
        {
            // Any hit in any group counts; the scan order only matters for TryStartMove, which
            // stops at the first hit.
            for (int g = _undoStack.Count - 1; g >= 0; g--)
            {
                foreach (var el in _undoStack[g])
                {
                    if (el is FrameworkElement fe && HitTestElement(fe, pos))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans from the newest group down, so the most recently drawn annotation under the cursor
        /// wins, and the whole group moves together.
        /// </summary>
        private bool TryStartMove(Point pos)
        {
            for (int g = _undoStack.Count - 1; g >= 0; g--)
            {
                var group = _undoStack[g];
                foreach (var el in group)
                {
                    if (el is not FrameworkElement fe) continue;
                    if (HitTestElement(fe, pos))
                    {
                        _movingGroup = group;
                        _moveStartMouse = pos;
                        _moveStartPositions = new List<Point>();
                        foreach (var item in group)
                            _moveStartPositions.Add(new Point(Canvas.GetLeft(item), Canvas.GetTop(item)));
                        EditorCanvas.CaptureMouse();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Lines match within 10 units of the segment, polygons within 5 units of their point
        /// bounds, and everything else within 5 units of its Canvas box using the actual size, then
        /// the set size, then zero.
        /// </summary>
        private static bool HitTestElement(FrameworkElement el, Point pos)
        {
            var x = Canvas.GetLeft(el);
            var y = Canvas.GetTop(el);
            if (double.IsNaN(x)) x = 0;
            if (double.IsNaN(y)) y = 0;

            // For Lines: distance to line segment
            if (el is Line line)
            {
                var p1 = new Point(line.X1, line.Y1);
                var p2 = new Point(line.X2, line.Y2);
                return PointToLineDistance(pos, p1, p2) < 10;
            }

            // For Polygons: bounding box of the points
            if (el is Polygon poly && poly.Points.Count > 0)
            {
                var minX = poly.Points.Min(p => p.X);
                var minY = poly.Points.Min(p => p.Y);
                var maxX = poly.Points.Max(p => p.X);
                var maxY = poly.Points.Max(p => p.Y);
                return pos.X >= minX - 5 && pos.X <= maxX + 5 && pos.Y >= minY - 5 && pos.Y <= maxY + 5;
            }

            var w = el.ActualWidth > 0 ? el.ActualWidth : el.Width > 0 ? el.Width : 0;
            var h = el.ActualHeight > 0 ? el.ActualHeight : el.Height > 0 ? el.Height : 0;
            return pos.X >= x - 5 && pos.X <= x + w + 5 && pos.Y >= y - 5 && pos.Y <= y + h + 5;
        }

        /// <summary>
        /// Projects p onto segment ab with t clamped to 0..1. For a(0,0), b(10,0), p(15,3): t = 150
        /// / 100 = 1.5, clamped to 1, so the nearest point is (10,0) and the distance is about
        /// 5.83. A near zero-length segment falls back to distance from a.
        /// </summary>
        private static double PointToLineDistance(Point p, Point a, Point b)
        {
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var lenSq = dx * dx + dy * dy;
            if (lenSq < 0.001)
                return Math.Sqrt(Math.Pow(p.X - a.X, 2) + Math.Pow(p.Y - a.Y, 2));
            var t = Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq));
            var proj = new Point(a.X + t * dx, a.Y + t * dy);
            return Math.Sqrt(Math.Pow(p.X - proj.X, 2) + Math.Pow(p.Y - proj.Y, 2));
        }

        /// <summary>
        /// Lines are moved by shifting their endpoints, since their Canvas position is never set;
        /// other elements are moved by Canvas.Left and Top.
        /// </summary>
        private void HandleMoveUpdate(Point pos)
        {
            if (_movingGroup is null || _moveStartPositions is null) return;
            var dx = pos.X - _moveStartMouse.X;
            var dy = pos.Y - _moveStartMouse.Y;

            for (int i = 0; i < _movingGroup.Count; i++)
            {
                var el = _movingGroup[i];

            if (el is Line line)
            {
                // Cache original endpoints on first move
                if (line.Tag is not Point[])
                    line.Tag = new[] { new Point(line.X1, line.Y1), new Point(line.X2, line.Y2) };
                var origPts = (Point[])line.Tag;
                line.X1 = origPts[0].X + dx;
                line.Y1 = origPts[0].Y + dy;
                line.X2 = origPts[1].X + dx;
                line.Y2 = origPts[1].Y + dy;
                // Relies on the arrow head sitting right after its line in the group, the order
                // MouseLeftButtonUp stores them in.
                if (i + 1 < _movingGroup.Count && _movingGroup[i + 1] is Polygon head)
                    UpdateArrowHead(head, new Point(line.X1, line.Y1), new Point(line.X2, line.Y2), line.StrokeThickness);
            }
            else if (el is not Polygon)
                {
                    Canvas.SetLeft(el, _moveStartPositions[i].X + dx);
                    Canvas.SetTop(el, _moveStartPositions[i].Y + dy);
                }
            }
        }

        // ===== Pixel Magnifier =====

        private void EnsureMagnifier()
        {
            if (_magnifierBorder is not null)
                return;

            _magnifierBitmap = new System.Windows.Media.Imaging.WriteableBitmap(
                360, 360, 96, 96, PixelFormats.Pbgra32, null);
            _magnifierImage = new Image
            {
                Width = MagnifierSize,
                Height = MagnifierSize,
                Source = _magnifierBitmap,
                Stretch = System.Windows.Media.Stretch.Fill,
                IsHitTestVisible = false,
            };
            RenderOptions.SetBitmapScalingMode(_magnifierImage, BitmapScalingMode.NearestNeighbor);
            _magnifierBorder = new Border
            {
                Width = MagnifierSize + 4,
                Height = MagnifierSize + 4,
                CornerRadius = new CornerRadius((MagnifierSize + 4) / 2),
                BorderBrush = new SolidColorBrush(Color.FromRgb(79, 195, 247)),
                BorderThickness = new Thickness(2),
                Background = new SolidColorBrush(Color.FromRgb(24, 24, 24)),
                Child = new Border
                {
                    CornerRadius = new CornerRadius(MagnifierSize / 2),
                    ClipToBounds = true,
                    Child = _magnifierImage,
                },
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
            };
            _magnifierBorder.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 10, ShadowDepth = 2, Opacity = 0.5 };
            Panel.SetZIndex(_magnifierBorder, 9999);
            EditorCanvas.Children.Add(_magnifierBorder);
        }

        /// <summary>
        /// Shown only while dragging a new shape with a non-text tool; otherwise hidden and
        /// skipped.
        /// </summary>
        private void UpdateMagnifier(Point pos)
        {
            if (!_isDrawing || _currentTool == ToolKind.Text || _movingGroup is not null)
            {
                if (_magnifierBorder is not null)
                    _magnifierBorder.Visibility = Visibility.Collapsed;
                return;
            }

            EnsureMagnifier();
            if (_magnifierBorder is null || _magnifierImage is null) return;
            _magnifierBorder.Visibility = Visibility.Visible;

            // Position the magnifier above-right of cursor
            const double offset = 30;
            // Placed 30 units above and to the right of the cursor, flipping below when it would
            // pass the top and to the left when it would pass the right edge. For cursor (50,100),
            // top would be -50, so it moves to 130.
            var mx = pos.X + offset;
            var my = pos.Y - MagnifierSize - offset;  // above cursor
            if (my < 0) my = pos.Y + offset; // flip below
            if (mx + MagnifierSize + 4 > EditorCanvas.Width)
                mx = pos.X - MagnifierSize - offset; // flip left

            Canvas.SetLeft(_magnifierBorder, mx);
            Canvas.SetTop(_magnifierBorder, my);

            // Grab pixel region
            if (CaptureImage.Source is not BitmapSource bmp)
                return;

            var sampleSize = MagnifierSize / MagnifierZoom; // 120 / 3 = 40 source pixels
            // The sample square is centered on the cursor, so half of the 40 units lies on each
            // side.
            var srcX = pos.X - sampleSize / 2;
            var srcY = pos.Y - sampleSize / 2;
            const int dstSize = 120;

            // Render the surrounding canvas region including drawn elements
            var canvasW = EditorCanvas.Width;
            var canvasH = EditorCanvas.Height;

            // A new 120 by 120 bitmap is rendered on every move.
            var rtb = new RenderTargetBitmap(dstSize, dstSize, 96, 96, PixelFormats.Pbgra32);
            // The magnifier is hidden while the canvas is captured and shown again after, since it
            // is itself a child of EditorCanvas.
            _magnifierBorder.Visibility = Visibility.Hidden;

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // The last pushed transform applies first: canvas points shift by -src then scale
                // by 3. For cursor (200,150), src is (180,130), so the cursor lands at (20,20) * 3
                // = (60,60), the center.
                dc.PushTransform(new ScaleTransform(MagnifierZoom, MagnifierZoom));
                dc.PushTransform(new TranslateTransform(-srcX, -srcY));
                // No stretching and top-left alignment keep the brush content at canvas scale, so
                // the transforms alone decide what is visible.
                var vb = new System.Windows.Media.VisualBrush(EditorCanvas)
                {
                    Stretch = System.Windows.Media.Stretch.None,
                    AlignmentX = System.Windows.Media.AlignmentX.Left,
                    AlignmentY = System.Windows.Media.AlignmentY.Top
                };
                dc.DrawRectangle(vb, null, new Rect(0, 0, canvasW, canvasH));
                dc.Pop();
                dc.Pop();

                // Crosshair at center
                var pen = new Pen(new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), 1);
                // The crosshair lines cross at 60,60, the point under the cursor.
                dc.DrawLine(pen, new Point(dstSize / 2, 0), new Point(dstSize / 2, dstSize));
                dc.DrawLine(pen, new Point(0, dstSize / 2), new Point(dstSize, dstSize / 2));
            }

            rtb.Render(dv);

            _magnifierBorder.Visibility = Visibility.Visible;
            _magnifierImage.Source = rtb;
        }

        // ===== Text editing =====

        private void PlaceTextBox(Point pos)
        {
            _activeTextBox = new TextBox
            {
                Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(_currentColor),
                BorderThickness = new Thickness(0, 0, 0, 1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(100, _currentColor.R, _currentColor.G, _currentColor.B)),
                FontSize = 12 + _strokeSize * 3,
                FontFamily = new FontFamily("Segoe UI"),
                FontWeight = FontWeights.SemiBold,
                MinWidth = 60,
                CaretBrush = new SolidColorBrush(_currentColor),
                AcceptsReturn = false,
                Padding = new Thickness(2),
            };
            Canvas.SetLeft(_activeTextBox, pos.X);
            Canvas.SetTop(_activeTextBox, pos.Y);
            EditorCanvas.Children.Add(_activeTextBox);
            _activeTextBox.KeyDown += TextBox_KeyDown;
            _activeTextBox.Focus();
        }

        /// <summary>
        /// Enter and Escape both commit the text; Escape does not discard it. Marking the key
        /// handled keeps it from also reaching the window's OnKeyDown, which, with no active box
        /// left, would finish or cancel the editor.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape || e.Key == Key.Enter)
            {
                CommitActiveTextBox();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The field is cleared before anything else, so every path leaves no active box. Empty or
        /// whitespace-only text is dropped. Otherwise the box becomes a read-only TextBlock with
        /// the same look and position, stored as a one-element group, the shape TryEditText looks
        /// for.
        /// </summary>
        private void CommitActiveTextBox()
        {
            if (_activeTextBox is null)
                return;

            var textBox = _activeTextBox;
            string text = textBox.Text;
            _activeTextBox = null;

            if (string.IsNullOrWhiteSpace(text))
            {
                EditorCanvas.Children.Remove(textBox);
                return;
            }

            var left = Canvas.GetLeft(textBox);
            var top = Canvas.GetTop(textBox);
            EditorCanvas.Children.Remove(textBox);

            var tb = new TextBlock
            {
                Text = text,
                Foreground = textBox.Foreground,
                FontSize = textBox.FontSize,
                FontFamily = textBox.FontFamily,
                FontWeight = textBox.FontWeight,
                Padding = new Thickness(2),
            };
            Canvas.SetLeft(tb, left);
            Canvas.SetTop(tb, top);
            EditorCanvas.Children.Add(tb);
            _undoStack.Add(new List<UIElement> { tb });
            TrimUndoStack();
        }

        /// <summary>
        /// Drops groups from the front (oldest) until at most MaxUndoSteps remain, removing their
        /// elements from the canvas as well.
        /// </summary>
        private void TrimUndoStack()
        {
            while (_undoStack.Count > MaxUndoSteps)
            {
                var oldest = _undoStack[0];
                _undoStack.RemoveAt(0);
                foreach (var el in oldest)
                    EditorCanvas.Children.Remove(el);
            }
        }

        /// <summary>
        /// Only one-element TextBlock groups qualify, newest first. A block not yet laid out uses a
        /// 60 by 20 fallback size. The hit block leaves both the stack and the canvas and is
        /// replaced by an editable box with its text selected; committing it again adds a new group
        /// at the top.
        /// </summary>
        private bool TryEditText(Point pos)
        {
            // Find topmost TextBlock at click position
            for (int g = _undoStack.Count - 1; g >= 0; g--)
            {
                var group = _undoStack[g];
                if (group.Count != 1 || group[0] is not TextBlock tb)
                    continue;

                var x = Canvas.GetLeft(tb);
                var y = Canvas.GetTop(tb);
                if (double.IsNaN(x)) x = 0;
                if (double.IsNaN(y)) y = 0;
                var w = tb.ActualWidth > 0 ? tb.ActualWidth : 60;
                var h = tb.ActualHeight > 0 ? tb.ActualHeight : 20;

                if (pos.X < x - 5 || pos.X > x + w + 5 || pos.Y < y - 5 || pos.Y > y + h + 5)
                    continue;

                // Remove from undo stack and canvas
                _undoStack.RemoveAt(g);
                EditorCanvas.Children.Remove(tb);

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
                    Padding = new Thickness(2),
                };
                Canvas.SetLeft(_activeTextBox, x);
                Canvas.SetTop(_activeTextBox, y);
                EditorCanvas.Children.Add(_activeTextBox);
                _activeTextBox.KeyDown += TextBox_KeyDown;
                _activeTextBox.Focus();
                _activeTextBox.SelectAll();
                return true;
            }
            return false;
        }

        /// <summary>
        /// While a text box is active, window shortcuts are skipped so Enter and Escape go to the
        /// box. Otherwise Escape cancels, Enter finishes, and Ctrl+Z (exactly Control) undoes.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (_activeTextBox is not null)
            {
                base.OnKeyDown(e);
                return;
            }

            if (e.Key == Key.Escape)
            {
                WasCancelled = true;
                Close();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                FinishEditing();
                e.Handled = true;
            }
            else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Undo();
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Removes the most recent group; a re-edited text counts as most recent because its commit
        /// pushes it again.
        /// </summary>
        private void Undo()
        {
            if (_undoStack.Count == 0) return;
            var last = _undoStack[^1];
            _undoStack.RemoveAt(_undoStack.Count - 1);
            foreach (var el in last)
                EditorCanvas.Children.Remove(el);
        }

        private void BtnDone_Click(object sender, RoutedEventArgs e) => FinishEditing();

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            WasCancelled = true;
            Close();
        }

        /// <summary>
        /// Pending text is committed first so it appears in the result. The zoom transform is reset
        /// and layout updated before rendering, so the 96 DPI bitmap sized to the source pixels
        /// captures the canvas at 1:1.
        /// </summary>
        private void FinishEditing()
        {
            CommitActiveTextBox();

            var bmp = CaptureImage.Source as BitmapSource;
            // Without an image the window closes with WasCancelled still true and ResultImage
            // null.
            if (bmp is null) { Close(); return; }

            var width = bmp.PixelWidth;
            var height = bmp.PixelHeight;
            EditorCanvas.LayoutTransform = Transform.Identity;
            EditorCanvas.UpdateLayout();

            var rtb = new RenderTargetBitmap(
                width, height, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(EditorCanvas);
            ResultImage = rtb;
            WasCancelled = false;
            Close();
        }
    }
}
