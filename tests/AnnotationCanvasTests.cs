/*
 * Checks the annotation canvas's undo/redo history and its Changed event, how text boxes get
 * committed, that a click without a drag adds nothing, and which cursor each tool gets. Every test
 * runs its body through OnSta on a new STA thread. Each test builds a fresh canvas and drives it
 * by raising mouse and focus routed events directly.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Xunit;

namespace GeekCapture.Tests;

/// <summary>
/// The canvas outside any window: its routed events are raised directly, where e.GetPosition gives (0,0),
/// so no test needs a drag.
/// </summary>
public class AnnotationCanvasTests
{
    /// <summary>WPF needs an STA thread and xunit runs tests on MTA threads.</summary>
    private static void OnSta(Action body)
    {
        Exception? error = null;
        // The exception is caught inside the thread and stored, because an unhandled exception on
        // that thread would end the whole test process instead of failing this one test.
        var thread = new Thread(() => { try { body(); } catch (Exception e) { error = e; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // ExceptionDispatchInfo.Throw rethrows on the test thread and keeps the original stack
        // trace, so a failed assertion points at its own line.
        if (error != null) ExceptionDispatchInfo.Throw(error);
    }

    /// <summary>
    /// RaiseEvent needs RoutedEvent to be set, so each args object is built for one specific press
    /// or release event.
    /// </summary>
    private static MouseButtonEventArgs Click(RoutedEvent routedEvent)
        => new(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = routedEvent };

    [Fact]
    public void History_UndoRedoAndChanged() => OnSta(() =>
    {
        var canvas = new AnnotationCanvas();
        var changed = 0;
        canvas.Changed += () => changed++;

        // Undo on an empty history changes nothing and raises no Changed.
        canvas.Undo();
        Assert.Empty(canvas.Children);
        Assert.Equal(0, changed);

        canvas.AddDemoShapes();
        Assert.Equal(4, canvas.Children.Count);
        Assert.True(canvas.CanUndo);
        // Each of the four demo shapes is its own history step and raises Changed once.
        Assert.Equal(4, changed);

        canvas.Undo();
        canvas.Undo();
        Assert.Equal(2, canvas.Children.Count);
        Assert.True(canvas.CanRedo);
        // Two undos remove two shapes and raise Changed twice, so the count goes from 4 to 6.
        Assert.Equal(6, changed);

        canvas.Redo();
        Assert.Equal(3, canvas.Children.Count);
        Assert.Equal(7, changed);

        canvas.AddDemoShapes();
        Assert.False(canvas.CanRedo);
        // Adding new shapes drops the redo step, and the count goes from 7 to 7 + 4 = 11.
        Assert.Equal(11, changed);
    });

    [Fact]
    public void Text_LeavingTheBoxCommitsAndBlankLeavesNothing() => OnSta(() =>
    {
        var canvas = new AnnotationCanvas { Tool = AnnoTool.Text };

        canvas.RaiseEvent(Click(UIElement.MouseLeftButtonDownEvent));
        var box = Assert.IsType<TextBox>(Assert.Single(canvas.Children));
        box.Text = "Look";
        box.RaiseEvent(new RoutedEventArgs(UIElement.LostFocusEvent));
        // When the box loses focus, it is replaced by a TextBlock that holds the same text.
        Assert.Equal("Look", Assert.IsType<TextBlock>(Assert.Single(canvas.Children)).Text);

        canvas.RaiseEvent(Click(UIElement.MouseLeftButtonDownEvent));
        var open = Assert.IsType<TextBox>(canvas.Children[1]);
        open.Text = "here";
        // A click elsewhere commits the open box, and that box's late LostFocus leaves the new box open.
        canvas.RaiseEvent(Click(UIElement.MouseLeftButtonDownEvent));
        open.RaiseEvent(new RoutedEventArgs(UIElement.LostFocusEvent));
        Assert.Equal("here", Assert.IsType<TextBlock>(canvas.Children[1]).Text);
        var blank = Assert.IsType<TextBox>(canvas.Children[2]);
        blank.RaiseEvent(new RoutedEventArgs(UIElement.LostFocusEvent));
        // A blank box that loses focus is removed, so only the two committed TextBlocks remain.
        Assert.Equal(2, canvas.Children.Count);

        // Each committed text is one undo step, and the blank box added no step.
        canvas.Undo();
        canvas.Undo();
        Assert.Empty(canvas.Children);
        Assert.False(canvas.CanUndo);
    });

    [Fact]
    public void ClickWithNoDrag_LeavesNoMark() => OnSta(() =>
    {
        foreach (var tool in new[] { AnnoTool.Pen, AnnoTool.Line })
        {
            var canvas = new AnnotationCanvas { Tool = tool };
            // Press and release both land at (0,0), so a Pen or Line stroke has no length and
            // leaves no history.
            canvas.RaiseEvent(Click(UIElement.MouseLeftButtonDownEvent));
            canvas.RaiseEvent(Click(UIElement.MouseLeftButtonUpEvent));
            Assert.Empty(canvas.Children);
            Assert.False(canvas.CanUndo);
        }

        var none = new AnnotationCanvas { Tool = AnnoTool.None };
        var down = Click(UIElement.MouseLeftButtonDownEvent);
        none.RaiseEvent(down);
        // With no tool selected, the canvas leaves the press unhandled and adds nothing.
        Assert.False(down.Handled);
        Assert.Empty(none.Children);
    });

    [Fact]
    public void CursorForTool_FollowsTheTool() => OnSta(() =>
    {
        var canvas = new AnnotationCanvas { Tool = AnnoTool.Text };
        Assert.Same(Cursors.IBeam, canvas.CursorForTool());
        canvas.Tool = AnnoTool.None;
        Assert.Same(Cursors.Arrow, canvas.CursorForTool());
        canvas.Tool = AnnoTool.Rect;
        Assert.Same(Cursors.Cross, canvas.CursorForTool());
    });
}
