/*
 * Turns left-button drags on a WPF canvas into annotation elements that stay as separate children.
 * OnDown creates a live element for the current Tool and adds it to Children, OnMove reshapes it,
 * and OnUp drops it if it is trivial or commits it to the history. The Text tool instead opens a
 * TextBox, which CommitText swaps for a TextBlock. Undo and Redo move elements between _history
 * and _redo and remove or re-add them in Children. A new commit clears the redo stack, and Changed
 * fires after every commit, undo and redo.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GeekCapture;

/// <summary>An editable annotation canvas: committed strokes/shapes/text stay in the visual tree as separate elements,
/// so they can be undone and redone after the fact.</summary>
public class AnnotationCanvas : Canvas
{
    public AnnoTool Tool = AnnoTool.Pen;
    /// <summary>
    /// Tool, Color and StrokeW are read when an element is built, so changing them later never
    /// restyles committed elements. The arrow head size is the exception: it is recomputed from
    /// StrokeW on every move.
    /// </summary>
    public Color Color = Color.FromRgb(0xEF, 0x44, 0x44);
    public double StrokeW = 4;

    /// <summary>
    /// Committed elements in commit order; Undo takes from the end. Elements that never pass
    /// through Commit are not listed here.
    /// </summary>
    private readonly List<UIElement> _history = new();
    private readonly Stack<UIElement> _redo = new();

    /// <summary>
    /// True only between OnDown and OnUp of a drag tool, and only one of the shape fields below is
    /// non-null during that drag.
    /// </summary>
    private bool _drawing;
    private Point _start;
    private Polyline? _poly;
    private Line? _line;
    private Path? _arrow;
    private Rectangle? _rect;
    private Ellipse? _ellipse;
    /// <summary>
    /// The text box currently open for editing, or null; at most one is open at a time.
    /// </summary>
    private TextBox? _text;

    public event Action? Changed;
    public bool HasAny => _history.Count > 0;
    public bool CanUndo => _history.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public AnnotationCanvas()
    {
        // A transparent brush, unlike a null background, makes empty canvas areas hit-testable, so
        // clicks reach the handlers. ClipToBounds hides strokes dragged past the edge.
        Background = Brushes.Transparent;
        ClipToBounds = true;
        Focusable = true;

        MouseLeftButtonDown += OnDown;
        MouseMove += OnMove;
        MouseLeftButtonUp += OnUp;
    }

    public Cursor CursorForTool()
        => Tool == AnnoTool.Text ? Cursors.IBeam : (Tool == AnnoTool.None ? Cursors.Arrow : Cursors.Cross);

    private SolidColorBrush Brush() => new(Color);

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        if (Tool == AnnoTool.None) return;
        var p = e.GetPosition(this);
        _start = p;
        _drawing = true;
        // Capture keeps move and up events coming when the pointer leaves the canvas, so the drag
        // always ends in OnUp.
        CaptureMouse();
        e.Handled = true;

        switch (Tool)
        {
            case AnnoTool.Pen:
                _poly = new Polyline
                {
                    Stroke = Brush(), StrokeThickness = StrokeW,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round
                };
                _poly.Points.Add(p);
                Children.Add(_poly);
                break;
            case AnnoTool.Highlighter:
                // Alpha 110 of 255 makes the highlighter translucent. Its width is 4×StrokeW but
                // at least 10, e.g. StrokeW 4 gives 16.
                _poly = new Polyline
                {
                    Stroke = new SolidColorBrush(Color.FromArgb(110, Color.R, Color.G, Color.B)),
                    StrokeThickness = Math.Max(10, StrokeW * 4),
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round
                };
                _poly.Points.Add(p);
                Children.Add(_poly);
                break;
            case AnnoTool.Line:
                _line = new Line
                {
                    X1 = p.X, Y1 = p.Y, X2 = p.X, Y2 = p.Y,
                    Stroke = Brush(), StrokeThickness = StrokeW,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
                };
                Children.Add(_line);
                break;
            case AnnoTool.Arrow:
                // The path has no Data until the first move, which IsTrivial uses to spot a click
                // without a drag.
                _arrow = new Path
                {
                    Stroke = Brush(), StrokeThickness = StrokeW,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round, Fill = Brush()
                };
                Children.Add(_arrow);
                break;
            case AnnoTool.Rect:
                // Width and Height stay NaN until OnMove sizes the shape.
                _rect = new Rectangle { Stroke = Brush(), StrokeThickness = StrokeW };
                SetLeft(_rect, p.X); SetTop(_rect, p.Y);
                Children.Add(_rect);
                break;
            case AnnoTool.Ellipse:
                _ellipse = new Ellipse { Stroke = Brush(), StrokeThickness = StrokeW };
                SetLeft(_ellipse, p.X); SetTop(_ellipse, p.Y);
                Children.Add(_ellipse);
                break;
            case AnnoTool.Text:
                // Text needs no drag, so _drawing is cleared and OnMove and OnUp ignore this
                // click.
                _drawing = false;
                ReleaseMouseCapture();
                // A box still open is committed first, so a click elsewhere keeps its text.
                CommitText();
                PlaceText(p);
                break;
        }
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (!_drawing) return;
        var p = e.GetPosition(this);
        switch (Tool)
        {
            case AnnoTool.Pen:
            case AnnoTool.Highlighter:
                _poly?.Points.Add(p);
                break;
            case AnnoTool.Line:
                if (_line != null) { _line.X2 = p.X; _line.Y2 = p.Y; }
                break;
            case AnnoTool.Arrow:
                // Head length is 2.6×StrokeW but at least 8, e.g. StrokeW 4 gives 10.4.
                if (_arrow != null) _arrow.Data = ArrowGeometry(_start, p, Math.Max(8, StrokeW * 2.6));
                break;
            case AnnoTool.Rect:
                if (_rect != null)
                {
                    // Norm allows dragging in any direction: start (50,50) to (20,80) gives left
                    // 20, top 50, width 30, height 30.
                    var r = Norm(_start, p);
                    SetLeft(_rect, r.Left); SetTop(_rect, r.Top); _rect.Width = r.Width; _rect.Height = r.Height;
                }
                break;
            case AnnoTool.Ellipse:
                if (_ellipse != null)
                {
                    var r = Norm(_start, p);
                    SetLeft(_ellipse, r.Left); SetTop(_ellipse, r.Top); _ellipse.Width = r.Width; _ellipse.Height = r.Height;
                }
                break;
        }
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (!_drawing) return;
        _drawing = false;
        ReleaseMouseCapture();
        // Only the field for the current drag is set, so the chain yields that element. The casts
        // give ?? a common type.
        UIElement? el = _poly ?? (UIElement?)_line ?? _arrow ?? (UIElement?)_rect ?? _ellipse;
        if (el != null && IsTrivial(el))
        {
            // a stray click with no drag: discard empty shapes instead of committing them
            Children.Remove(el);
            el = null;
        }
        if (el != null) Commit(el);
        // Reset so the next drag starts with no stale element.
        _poly = null; _line = null; _arrow = null; _rect = null; _ellipse = null;
    }

    private bool IsTrivial(UIElement el)
    {
        switch (el)
        {
            // A line is dropped only if both deltas are under 3 px. A rectangle or ellipse is
            // dropped if either side is under 3 px, or if it was never sized (NaN), and an arrow
            // if it has no geometry yet.
            case Line l: return Math.Abs(l.X2 - l.X1) < 3 && Math.Abs(l.Y2 - l.Y1) < 3;
            case Rectangle r: return double.IsNaN(r.Width) || r.Width < 3 || r.Height < 3;
            case Ellipse en: return double.IsNaN(en.Width) || en.Width < 3 || en.Height < 3;
            case Path a: return a.Data == null;
            // A pen or highlighter stroke holding only its starting point.
            case Polyline pl: return pl.Points.Count < 2;
        }
        return false;
    }

    private void PlaceText(Point p)
    {
        // Font size follows the stroke width: StrokeW 4 gives 14 + 8 = 22.
        var tb = new TextBox
        {
            MinWidth = 36,
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
            BorderBrush = Brush(),
            Foreground = Brush(),
            FontSize = 14 + StrokeW * 2,
            FontWeight = FontWeights.Bold,
            Padding = new Thickness(2, 0, 2, 0)
        };
        SetLeft(tb, p.X); SetTop(tb, p.Y);
        Children.Add(tb);
        _text = tb;

        tb.KeyDown += (s, e) =>
        {
            // Only Enter without Shift commits here; Shift+Enter is left to the TextBox.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                CommitText();
            }
            else if (e.Key == Key.Escape)
            {
                // Escape discards the box without committing. Clearing _text also stops its
                // LostFocus from committing it.
                Children.Remove(tb);
                _text = null;
            }
        };
        // Only while this box is the open one, so a late LostFocus of a box already committed leaves
        // the next box alone.
        tb.LostFocus += (s, e) => { if (_text == tb) CommitText(); };
        // Focus is queued rather than called directly, so it runs after the current mouse handling
        // and once the box is in the tree.
        Dispatcher.BeginInvoke(new Action(() => tb.Focus()), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void CommitText()
    {
        var tb = _text;
        if (tb == null) return;
        // _text is cleared first, so any later LostFocus from this box fails the _text == tb check
        // and cannot commit twice.
        _text = null;

        double left = GetLeft(tb), top = GetTop(tb);
        var s = tb.Text;
        Children.Remove(tb);

        // Empty or whitespace-only text leaves nothing behind and adds no history entry.
        if (string.IsNullOrWhiteSpace(s)) return;

        var label = new TextBlock
        {
            Text = s,
            Foreground = Brush(),
            FontSize = tb.FontSize,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        };
        // The small offset roughly lines the label up with where the text sat inside the box's
        // border and padding. The colour comes from Color as it is at commit time.
        SetLeft(label, left + 2); SetTop(label, top + 1);
        Children.Add(label);
        Commit(label);
    }

    /// <summary>
    /// The element is already in Children. Clearing _redo means a new commit after an undo drops
    /// the undone elements for good.
    /// </summary>
    private void Commit(UIElement el)
    {
        _history.Add(el);
        _redo.Clear();
        Changed?.Invoke();
    }

    public void Undo()
    {
        if (_history.Count == 0) return;
        // Undo always removes the most recently committed or redone element.
        var el = _history[^1];
        _history.RemoveAt(_history.Count - 1);
        Children.Remove(el);
        _redo.Push(el);
        Changed?.Invoke();
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        var el = _redo.Pop();
        // Redone elements are re-added at the end of Children, so they draw on top of anything
        // added since.
        Children.Add(el);
        _history.Add(el);
        Changed?.Invoke();
    }

    private static Rect Norm(Point a, Point b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    private static Geometry ArrowGeometry(Point a, Point b, double head)
    {
        // main shaft + a filled triangular head at b
        var group = new GeometryGroup();
        group.Children.Add(new LineGeometry(a, b));
        // The head wings sit π/7 (about 25.7°) either side of the shaft, head units back from b.
        // For a=(0,0), b=(10,0) and head 10: angle 0, p1 ≈ (0.99, 4.34), p2 ≈ (0.99, −4.34).
        var angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
        var p1 = new Point(b.X - head * Math.Cos(angle - Math.PI / 7), b.Y - head * Math.Sin(angle - Math.PI / 7));
        var p2 = new Point(b.X - head * Math.Cos(angle + Math.PI / 7), b.Y - head * Math.Sin(angle + Math.PI / 7));
        // The closed, filled triangle b–p1–p2 takes the path's Fill; the shaft line has no area
        // and shows only as stroke.
        var fig = new PathFigure { StartPoint = b, IsClosed = true, IsFilled = true };
        fig.Segments.Add(new LineSegment(p1, true));
        fig.Segments.Add(new LineSegment(p2, true));
        var pg = new PathGeometry();
        pg.Figures.Add(fig);
        group.Children.Add(pg);
        return group;
    }

    /// <summary>Seeds a few editable sample shapes.</summary>
    internal void AddDemoShapes()
    {
        // Each sample goes through Commit, so it can be undone like a drawn element, and seeding
        // clears the redo stack.
        var red = Color.FromRgb(0xEF, 0x44, 0x44);
        var blue = Color.FromRgb(0x3B, 0x82, 0xF6);

        var r = new Rectangle { Stroke = new SolidColorBrush(blue), StrokeThickness = 4, Width = 180, Height = 78 };
        SetLeft(r, 56); SetTop(r, 150);
        Children.Add(r); Commit(r);

        var hl = new Polyline { Stroke = new SolidColorBrush(Color.FromArgb(110, 253, 224, 71)), StrokeThickness = 18, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        hl.Points.Add(new Point(40, 300)); hl.Points.Add(new Point(300, 300));
        Children.Add(hl); Commit(hl);

        var a = new Path { Stroke = new SolidColorBrush(red), StrokeThickness = 4, Fill = new SolidColorBrush(red), Data = ArrowGeometry(new Point(420, 70), new Point(252, 150), 13) };
        Children.Add(a); Commit(a);

        var tx = new TextBlock { Text = "Look here!", Foreground = new SolidColorBrush(red), FontSize = 22, FontWeight = FontWeights.Bold };
        SetLeft(tx, 250); SetTop(tx, 40);
        Children.Add(tx); Commit(tx);
    }
}
