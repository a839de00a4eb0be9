// A stand-in for RhinoCommon, written from the plug-in's callers: views and display conduits.
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display;

public class RhinoView {
    public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
}

public class RhinoViewport {
    public bool ZoomBoundingBox(BoundingBox box) => true;
}

/// Draws over the views while enabled.
public class DisplayConduit {
    static readonly List<DisplayConduit> enabled = new List<DisplayConduit>();

    public bool Enabled {
        get => enabled.Contains(this);
        set {
            enabled.Remove(this);
            if (value) enabled.Add(this);
        }
    }

    protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
    protected virtual void DrawOverlay(DrawEventArgs e) { }

    /// Calls every enabled conduit and prints one line of what was drawn; nothing when none is enabled.
    internal static void DrawAll() {
        if (enabled.Count == 0) return;
        var box = new CalculateBoundingBoxEventArgs();
        var draw = new DrawEventArgs();
        foreach (var c in enabled) {
            c.CalculateBoundingBox(box);
            c.DrawOverlay(draw);
        }
        var d = draw.Display;
        RhinoApp.WriteLine(string.Format("Drawn: {0} curve(s), {1} polyline(s), {2} point(s).", d.Curves, d.Polylines, d.Points));
    }
}

/// There is no view to fit, so the boxes are not kept.
public class CalculateBoundingBoxEventArgs {
    public void IncludeBoundingBox(BoundingBox box) { }
}

public class DrawEventArgs {
    public DisplayPipeline Display { get; } = new DisplayPipeline();
}

/// Counts what is drawn.
public class DisplayPipeline {
    internal int Curves, Polylines, Points;

    public void DrawCurve(Curve curve, Color color, int thickness) => Curves++;
    public void DrawPolyline(Polyline polyline, Color color) => Polylines++;
    public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Points++;
}

public enum PointStyle { Simple, RoundActivePoint }
