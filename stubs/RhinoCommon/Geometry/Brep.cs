// A stand-in for RhinoCommon's surfaces and boundary representations, written from the plug-in's callers.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry;

/// A bilinear patch over four corners a, b, c, d: a at (0, 0), b at (|b - a|, 0), c at the far
/// corner of the domain and d at (0, |d - a|).
public class Surface : GeometryBase {
    internal Point3d[] Corners;

    public Interval Domain(int direction) => new Interval(0, Corners[direction == 0 ? 1 : 3].DistanceTo(Corners[0]));

    public Point3d PointAt(double u, double v) {
        double s = u / Domain(0).Max, t = v / Domain(1).Max;
        Point3d a = Corners[0];
        return a + s * (1 - t) * (Corners[1] - a) + s * t * (Corners[2] - a) + (1 - s) * t * (Corners[3] - a);
    }

    /// The four corners lie in one plane within tolerance.
    public bool IsPlanar(double tolerance) {
        Vector3d n = Vector3d.CrossProduct(Corners[1] - Corners[0], Corners[3] - Corners[0]);
        n.Unitize();
        return System.Math.Abs((Corners[2] - Corners[0]) * n) <= tolerance;
    }

    public Brep ToBrep() => Brep.CreateFromCornerPoints(Corners[0], Corners[1], Corners[2], Corners[3], 0);

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Corners);
}

public class Brep : GeometryBase {
    public List<BrepFace> Faces { get; } = new List<BrepFace>();

    /// One untrimmed face over the corners, its outer loop the closed polyline a, b, c, d, a.
    public static Brep CreateFromCornerPoints(Point3d a, Point3d b, Point3d c, Point3d d, double tolerance) {
        BrepFace face = new BrepFace { Corners = new[] { a, b, c, d } };
        face.Loops.Add(new BrepLoop(new PolylineCurve(new[] { a, b, c, d, a }), BrepLoopType.Outer));
        Brep brep = new Brep();
        brep.Faces.Add(face);
        return brep;
    }

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Faces.SelectMany(f => f.Corners));
}

public class BrepFace : Surface {
    public List<BrepLoop> Loops { get; } = new List<BrepLoop>();

    /// Untrimmed: the face's one loop is the surface's own edge.
    public bool IsSurface => Loops.Count == 1;
}

public enum BrepLoopType { Outer, Inner }

public class BrepLoop {
    readonly Curve curve;

    internal BrepLoop(Curve curve, BrepLoopType type) { this.curve = curve; LoopType = type; }

    public BrepLoopType LoopType { get; }

    public Curve To3dCurve() => curve.DuplicateCurve();
}
