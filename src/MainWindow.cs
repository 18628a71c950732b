using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GeekCapture;

/// <summary>The editor's window: a row of tool, colour, width and history controls above one annotation canvas.</summary>
public class MainWindow : Window
{
    [STAThread]
    public static void Main() => new Application().Run(new MainWindow());

    public MainWindow()
    {
        Title = "GeekCapture";
        var canvas = new AnnotationCanvas();
        // A plain panel rather than a ToolBar: a ToolBar is its own focus scope, so a click there would not take
        // focus from an open text box and its text would never be committed.
        var row = new WrapPanel();

        foreach (var tool in Enum.GetValues<AnnoTool>())
        {
            var rb = new RadioButton { Content = tool.ToString(), IsChecked = tool == canvas.Tool, Margin = new Thickness(4) };
            rb.Checked += (s, e) => { canvas.Tool = tool; canvas.Cursor = canvas.CursorForTool(); };
            row.Children.Add(rb);
        }
        canvas.Cursor = canvas.CursorForTool();

        // The canvas's default red and the two other colours of its sample marks.
        foreach (var c in new[] { canvas.Color, Color.FromRgb(0x3B, 0x82, 0xF6), Color.FromRgb(0xFD, 0xE0, 0x47) })
        {
            var b = new Button { Background = new SolidColorBrush(c), Width = 24, Margin = new Thickness(4) };
            b.Click += (s, e) => canvas.Color = c;
            row.Children.Add(b);
        }

        var width = new Slider { Minimum = 1, Maximum = 12, Value = canvas.StrokeW, Width = 120, Margin = new Thickness(4) };
        width.ValueChanged += (s, e) => canvas.StrokeW = e.NewValue;
        row.Children.Add(width);

        var undo = new Button { Content = "Undo", Margin = new Thickness(4) };
        var redo = new Button { Content = "Redo", Margin = new Thickness(4) };
        undo.Click += (s, e) => canvas.Undo();
        redo.Click += (s, e) => canvas.Redo();
        row.Children.Add(undo);
        row.Children.Add(redo);
        void Refresh() { undo.IsEnabled = canvas.CanUndo; redo.IsEnabled = canvas.CanRedo; }
        canvas.Changed += Refresh;

        canvas.AddDemoShapes();
        Refresh();

        var dock = new DockPanel();
        DockPanel.SetDock(row, Dock.Top);
        dock.Children.Add(row);
        // The last child fills the rest of the window.
        dock.Children.Add(canvas);
        Content = dock;
    }
}
