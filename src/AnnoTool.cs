namespace GeekCapture;

/// <summary>The canvas's current tool. None lets clicks pass through to whatever lies beneath.</summary>
public enum AnnoTool
{
    None,
    Pen,
    Highlighter,
    Line,
    Arrow,
    Rect,
    Ellipse,
    Text
}
