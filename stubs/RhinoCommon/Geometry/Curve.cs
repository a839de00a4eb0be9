// A stand-in for RhinoCommon's Curve, written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry;

public abstract class GeometryBase {
    public abstract BoundingBox GetBoundingBox(bool accurate);
}

public enum CurveOrientation { Undefined, Clockwise, CounterClockwise }

public enum PointContainment { Unset, Inside, Outside, Coincident }

/// Every curve is a chain of spans, each a line (2 points) or a cubic Bezier (4 points); span i
/// runs over the parameters K[i] to K[i + 1], linearly in its own 0..1.
public abstract class Curve : GeometryBase {
    internal List<Point3d[]> S = new List<Point3d[]>();
    internal List<double> K = new List<double>();

    public Interval Domain {
        get => new Interval(K[0], K[K.Count - 1]);
        // Rescales every span's parameters onto the new domain.
        set {
            double a = K[0], scale = (value.Max - value.Min) / (K[K.Count - 1] - a);
            K = K.Select(k => value.Min + (k - a) * scale).ToList();
        }
    }

    /// Ends meet and the curve has room for an area: a polyline of 3 spans, or a Bezier span.
    public bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) <= 1e-10 && S.Sum(s => s.Length - 1) >= 3;

    public Point3d PointAtStart => S[0][0];
    internal Point3d PointAtEnd => S[S.Count - 1][S[S.Count - 1].Length - 1];

    public Point3d PointAt(double t) {
        int i = 0;
        while (i < S.Count - 1 && t >= K[i + 1]) i++;
        double u = (t - K[i]) / (K[i + 1] - K[i]);
        return Blossom(S[i], u, u, 0);
    }

    /// The span's blossom at (a, .., a, b, .., b), k of them b: the point at a when k is 0.
    static Point3d Blossom(Point3d[] p, double a, double b, int k) {
        Point3d[] q = (Point3d[])p.Clone();
        for (int l = 1; l < q.Length; l++)
            for (int i = 0; i < q.Length - l; i++) q[i] += (l <= k ? b : a) * (q[i + 1] - q[i]);
        return q[0];
    }

    /// The control points of the span's part from its own parameter a to b.
    static Point3d[] Part(Point3d[] p, double a, double b) => Enumerable.Range(0, p.Length).Select(k => Blossom(p, a, b, k)).ToArray();

    /// A copy of the same kind of curve with other spans.
    Curve With(List<Point3d[]> spans, List<double> knots) {
        Curve c = (Curve)MemberwiseClone();
        c.S = spans;
        c.K = knots;
        return c;
    }

    // Span arrays are never changed in place, so copies may share them.
    public Curve DuplicateCurve() => With(S.ToList(), K.ToList());

    public bool Transform(Transform xform) {
        S = S.Select(s => s.Select(p => xform * p).ToArray()).ToList();
        return true;
    }

    /// Runs the other way; the domain is negated, as Rhino does.
    public bool Reverse() {
        S = S.Select(s => Enumerable.Reverse(s).ToArray()).Reverse().ToList();
        K = K.Select(k => -k).Reverse().ToList();
        return true;
    }

    /// Adds the parts of the spans between parameters a and b, their parameters moved by shift.
    void Cut(double a, double b, double shift, List<Point3d[]> spans, List<double> knots) {
        for (int i = 0; i < S.Count; i++) {
            double k0 = Math.Max(a, K[i]), k1 = Math.Min(b, K[i + 1]), w = K[i + 1] - K[i];
            if (k1 <= k0) continue;
            spans.Add(Part(S[i], (k0 - K[i]) / w, (k1 - K[i]) / w));
            if (knots.Count == 0) knots.Add(k0 + shift);
            knots.Add(k1 + shift);
        }
    }

    /// The part from t0 to t1, keeping its parameters; on a closed curve t0 > t1 runs across the
    /// seam, continuing the domain past its end. Null when nothing is left.
    public Curve Trim(double t0, double t1) {
        List<Point3d[]> spans = new List<Point3d[]>();
        List<double> knots = new List<double>();
        if (t0 < t1) Cut(t0, t1, 0, spans, knots);
        else if (t0 > t1 && IsClosed) {
            Cut(t0, K[K.Count - 1], 0, spans, knots);
            Cut(K[0], t1, K[K.Count - 1] - K[0], spans, knots);
        }
        return spans.Count == 0 ? null : With(spans, knots);
    }

    /// The spans' own points while all are lines.
    public bool TryGetPolyline(out Polyline polyline) {
        polyline = S.All(s => s.Length == 2) ? new Polyline(S.Select(s => s[0]).Append(PointAtEnd)) : null;
        return polyline != null;
    }

    /// Parameters and points along the curve: a line's ends, and each Bezier span cut into pieces
    /// that stray from it by at most tolerance (at most 64 pieces).
    internal List<(double T, Point3d P)> Sample(double tolerance) {
        var r = new List<(double, Point3d)>();
        for (int i = 0; i < S.Count; i++) {
            Point3d[] p = S[i];
            // A piece 1/n long strays at most max|B''| / (8 n^2) from the cubic.
            double bend = p.Length < 4 ? 0 : 6 * Math.Max(((p[0] - p[1]) + (p[2] - p[1])).Length, ((p[1] - p[2]) + (p[3] - p[2])).Length);
            int n = bend == 0 ? 1 : (int)Math.Min(64, Math.Ceiling(Math.Sqrt(bend / (8 * tolerance))));
            for (int j = 0; j < n; j++) r.Add((K[i] + (K[i + 1] - K[i]) * j / n, Blossom(p, (double)j / n, 0, 0)));
        }
        r.Add((K[K.Count - 1], PointAtEnd));
        return r;
    }

    List<Point3d> Points(double tolerance) => Sample(tolerance).Select(s => s.P).ToList();

    public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength) =>
        new PolylineCurve(Points(tolerance));

    /// Parameters that cut the (sampled) curve into count pieces of equal length.
    public double[] DivideByCount(int segmentCount, bool includeEnds) {
        var s = Sample(0);
        double[] len = new double[s.Count];
        for (int i = 1; i < s.Count; i++) len[i] = len[i - 1] + s[i].P.DistanceTo(s[i - 1].P);
        List<double> r = new List<double>();
        // A closed curve's end is its start, so it is left out.
        for (int k = includeEnds ? 0 : 1, j = 0; k <= (includeEnds && !IsClosed ? segmentCount : segmentCount - 1); k++) {
            double d = len[s.Count - 1] * k / segmentCount;
            while (j < s.Count - 2 && len[j + 1] < d) j++;
            double w = len[j + 1] - len[j];
            r.Add(s[j].T + (w > 0 ? (d - len[j]) / w : 0) * (s[j + 1].T - s[j].T));
        }
        return r.ToArray();
    }

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(accurate ? Points(0) : S.SelectMany(s => s));

    /// Twice the area vector of a closed polygon (its first point repeated at the end).
    static Vector3d Area(List<Point3d> p) {
        Vector3d v = new Vector3d();
        for (int i = 1; i < p.Count - 1; i++) v += Vector3d.CrossProduct(p[i] - p[0], p[i + 1] - p[0]);
        return v;
    }

    /// Counterclockwise when the sampled curve's area vector points along upDirection.
    public CurveOrientation ClosedCurveOrientation(Vector3d upDirection) {
        double a = IsClosed ? Area(Points(0)) * upDirection : 0;
        return a > 0 ? CurveOrientation.CounterClockwise : a < 0 ? CurveOrientation.Clockwise : CurveOrientation.Undefined;
    }

    /// Where the point lies against the closed curve, both seen square to the plane: within
    /// tolerance of the sampled curve is Coincident, else even-odd.
    public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance) {
        if (!IsClosed) return PointContainment.Unset;
        List<Point3d> p = Points(tolerance).Select(x => { Point3d l = plane.Local(x); l.Z = 0; return l; }).ToList();
        Point3d q = plane.Local(testPoint);
        q.Z = 0;
        bool inside = false;
        for (int i = 0; i + 1 < p.Count; i++) {
            Point3d a = p[i], b = p[i + 1];
            Vector3d e = b - a;
            double t = e * e > 0 ? Math.Max(0, Math.Min(1, (q - a) * e / (e * e))) : 0;
            if ((a + t * e).DistanceTo(q) <= tolerance) return PointContainment.Coincident;
            if ((a.Y > q.Y) != (b.Y > q.Y) && a.X + (q.Y - a.Y) / (b.Y - a.Y) * (b.X - a.X) > q.X) inside = !inside;
        }
        return inside ? PointContainment.Inside : PointContainment.Outside;
    }

    /// Chains the curves whose ends lie within tolerance, reversing where needed and closing the
    /// gaps; each chain becomes one curve.
    public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) {
        List<Curve> left = inputCurves.Select(c => c.DuplicateCurve()).ToList();
        List<Curve> joined = new List<Curve>();
        bool Near(Point3d a, Point3d b) => a.DistanceTo(b) <= joinTolerance;
        while (left.Count > 0) {
            List<Curve> chain = new List<Curve> { left[0] };
            left.RemoveAt(0);
            bool Closed() => Near(chain[0].PointAtStart, chain[chain.Count - 1].PointAtEnd) && chain.Sum(c => c.S.Sum(s => s.Length - 1)) >= 3;
            for (int i = 0; i < left.Count && !Closed(); i++) {
                Curve c = left[i];
                Point3d start = chain[0].PointAtStart, end = chain[chain.Count - 1].PointAtEnd;
                if (Near(c.PointAtEnd, end) || Near(c.PointAtStart, start)) c.Reverse();
                if (Near(c.PointAtStart, end)) chain.Add(c);
                else if (Near(c.PointAtEnd, start)) chain.Insert(0, c);
                else continue;
                left.RemoveAt(i);
                i = -1;
            }
            PolyCurve pc = new PolyCurve();
            foreach (Curve c in chain) {
                if (pc.S.Count > 0) c.Move(true, pc.PointAtEnd);
                pc.Append(c);
            }
            if (Closed()) pc.Move(false, pc.PointAtStart);
            joined.Add(pc);
        }
        return joined.ToArray();
    }

    /// Moves the curve's start (or end) to p.
    void Move(bool start, Point3d p) {
        int i = start ? 0 : S.Count - 1;
        Point3d[] s = (Point3d[])S[i].Clone();
        s[start ? 0 : s.Length - 1] = p;
        S[i] = s;
    }

    public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance) => Boolean(ClipType.Intersection, curveA, curveB, tolerance);

    public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance) => Boolean(ClipType.Difference, curveA, curveB, tolerance);

    /// The boolean of two closed curves, sampled within tolerance into polygons in the plane of
    /// the first and handed to Clipper2; each resulting polygon is a closed PolylineCurve.
    static Curve[] Boolean(ClipType op, Curve a, Curve b, double tolerance) {
        if (!a.IsClosed || !b.IsClosed) return null;
        List<Point3d> pa = a.Points(tolerance);
        Vector3d n = Area(pa);
        n.Unitize();
        Plane plane = Plane.FromNormal(pa[0], n);
        PathsD Polygon(Curve c) => new PathsD { new PathD(c.Points(tolerance).Select(p => plane.Local(p)).Select(l => new PointD(l.X, l.Y))) };
        int digits = (int)Math.Max(-8, Math.Min(8, Math.Ceiling(-Math.Log10(tolerance)) + 1));
        PathsD result = Clipper.BooleanOp(op, Polygon(a), Polygon(b), FillRule.EvenOdd, digits);
        return result.Select(r => (Curve)new PolylineCurve(r.Append(r[0]).Select(p => plane.PointAt(p.x, p.y)))).ToArray();
    }
}
