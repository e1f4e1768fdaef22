using System.Numerics;

namespace PrincessStudio.Overlay.Base;

/// <summary>A window that draws a timeline: its sizes, colours, zoom, pan and hover state.</summary>
public abstract class Style : Window
{
    protected Style(string name, Window parent = null) : base(name, parent) { }

    /// <summary>The timeline's width at scale 1: a pixel a logical frame, 90 seconds of 60.</summary>
    public float TimelinePixelX = 5400f;
    public float TimelinePixelY;
    public float TimelineScale = 1f;
    public Vector2 TimelineOffset;
    public float TicksInTimeline = 90f;
    public float ScrollBarSize = 14f;
    public float BarHeight = 20f;
    public float BarPadding = 2f;
    public Vector4 BGTextColor = new(0.55f, 0.55f, 0.6f, 1f);
    public Vector4 FGTextColor = new(1f, 1f, 1f, 1f);
    public bool IsSelectingRange;
    public float RangeSelectionStart;
    public Dictionary<object, bool> IsHoveredDict = new();
    public Dictionary<string, bool> IsOpenDict = new();
}
