// A stand-in for RhinoCommon's kinds of curve, written from the plug-in's callers.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry;

/// A straight line, its parameter running over its length.
public class LineCurve : Curve {
    public LineCurve(Point3d from, Point3d to) {
        S.Add(new[] { from, to });
        K.AddRange(new[] { 0, from.DistanceTo(to) });
    }
}

/// Straight spans through the points, its parameter running over the point indices.
public class PolylineCurve : Curve {
    public PolylineCurve(IEnumerable<Point3d> points) {
        List<Point3d> p = points.ToList();
        for (int i = 0; i + 1 < p.Count; i++) S.Add(new[] { p[i], p[i + 1] });
        K.AddRange(Enumerable.Range(0, p.Count).Select(i => (double)i));
    }

    public int PointCount => S.Count + 1;

    public Point3d Point(int index) => index < S.Count ? S[index][0] : PointAtEnd;
}

/// A cubic Bezier span.
public class BezierCurve {
    readonly Point3d[] points;

    public BezierCurve(IEnumerable<Point3d> controlPoints) { points = controlPoints.ToArray(); }

    /// The span as a curve on the domain 0..1.
    public NurbsCurve ToNurbsCurve() => new NurbsCurve(points);
}

public class NurbsCurve : Curve {
    internal NurbsCurve(Point3d[] bezier) {
        S.Add(bezier);
        K.AddRange(new[] { 0.0, 1.0 });
    }
}

/// Curves joined end to end.
public class PolyCurve : Curve {
    /// Adds the curve at the end, its domain moved on to continue from the end of this one's.
    public bool Append(Curve curve) {
        double shift = K.Count == 0 ? 0 : K[K.Count - 1] - curve.K[0];
        if (K.Count == 0) K.Add(curve.K[0]);
        K.AddRange(curve.K.Skip(1).Select(k => k + shift));
        S.AddRange(curve.S);
        return true;
    }
}
