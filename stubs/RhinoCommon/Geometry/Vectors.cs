// A stand-in for RhinoCommon's points, vectors, planes, boxes and transforms, written from the plug-in's callers.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry;

public struct Point3d {
    public double X, Y, Z;

    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static Point3d Origin => new Point3d(0, 0, 0);

    public double DistanceTo(Point3d other) => (this - other).Length;

    public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
}

public struct Vector3d {
    public double X, Y, Z;

    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static Vector3d XAxis => new Vector3d(1, 0, 0);
    public static Vector3d YAxis => new Vector3d(0, 1, 0);

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public bool IsTiny(double tolerance = 1e-12) => Math.Abs(X) <= tolerance && Math.Abs(Y) <= tolerance && Math.Abs(Z) <= tolerance;

    /// Scales the vector to length 1; false, and unchanged, when it has no length.
    public bool Unitize() {
        double l = Length;
        if (l == 0) return false;
        X /= l; Y /= l; Z /= l;
        return true;
    }

    public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
        new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
    public static Vector3d operator *(double s, Vector3d v) => new Vector3d(s * v.X, s * v.Y, s * v.Z);
    public static Vector3d operator *(Vector3d v, double s) => s * v;
    public static Vector3d operator /(Vector3d v, double s) => new Vector3d(v.X / s, v.Y / s, v.Z / s);
    /// The dot product.
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
}

public struct Interval {
    public double Min, Max;

    public Interval(double t0, double t1) { Min = t0; Max = t1; }
}

/// A point with unit axes; YAxis is made square to XAxis and ZAxis is their cross product.
public struct Plane {
    public Point3d Origin;
    public Vector3d XAxis, YAxis, ZAxis;

    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection) {
        Origin = origin;
        XAxis = xDirection;
        XAxis.Unitize();
        YAxis = yDirection - yDirection * XAxis * XAxis;
        YAxis.Unitize();
        ZAxis = Vector3d.CrossProduct(XAxis, YAxis);
    }

    public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

    /// A plane through origin square to normal.
    internal static Plane FromNormal(Point3d origin, Vector3d normal) {
        Vector3d x = Vector3d.CrossProduct(Math.Abs(normal.Z) < 0.9 ? new Vector3d(0, 0, 1) : Vector3d.XAxis, normal);
        return new Plane(origin, x, Vector3d.CrossProduct(normal, x));
    }

    internal Point3d PointAt(double u, double v) => Origin + u * XAxis + v * YAxis;

    /// The point in the plane's own coordinates: X along XAxis, Y along YAxis, Z its height above.
    internal Point3d Local(Point3d p) {
        Vector3d d = p - Origin;
        return new Point3d(d * XAxis, d * YAxis, d * ZAxis);
    }
}

public struct BoundingBox {
    public Point3d Min, Max;

    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

    public BoundingBox(IEnumerable<Point3d> points) : this(Empty.Min, Empty.Max) {
        foreach (Point3d p in points) Union(new BoundingBox(p, p));
    }

    /// Holds nothing: a union with it changes nothing.
    public static BoundingBox Empty => new BoundingBox(new Point3d(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
        new Point3d(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity));

    public void Union(BoundingBox other) {
        Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
        Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
    }
}

public class Polyline : List<Point3d> {
    public Polyline() { }
    public Polyline(IEnumerable<Point3d> points) : base(points) { }
}

/// A 4x4 matrix acting on column vectors: row r, column c is Mrc.
public struct Transform {
    public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

    public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

    double[] Rows() => new[] { M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33 };

    static Transform Of(double[] m) => new Transform {
        M00 = m[0], M01 = m[1], M02 = m[2], M03 = m[3], M10 = m[4], M11 = m[5], M12 = m[6], M13 = m[7],
        M20 = m[8], M21 = m[9], M22 = m[10], M23 = m[11], M30 = m[12], M31 = m[13], M32 = m[14], M33 = m[15]
    };

    /// Gauss-Jordan elimination with partial pivoting; false when the matrix is singular.
    public bool TryGetInverse(out Transform inverse) {
        double[] a = Rows(), b = Identity.Rows();
        inverse = default;
        for (int c = 0; c < 4; c++) {
            int p = c;
            for (int r = c + 1; r < 4; r++) if (Math.Abs(a[4 * r + c]) > Math.Abs(a[4 * p + c])) p = r;
            double d = a[4 * p + c];
            if (Math.Abs(d) < 1e-12) return false;
            // Swap the pivot row into row c, scaling it to a leading 1.
            for (int j = 0; j < 4; j++) {
                (a[4 * p + j], a[4 * c + j]) = (a[4 * c + j], a[4 * p + j] / d);
                (b[4 * p + j], b[4 * c + j]) = (b[4 * c + j], b[4 * p + j] / d);
            }
            for (int r = 0; r < 4; r++) {
                double f = r == c ? 0 : a[4 * r + c];
                for (int j = 0; j < 4; j++) { a[4 * r + j] -= f * a[4 * c + j]; b[4 * r + j] -= f * b[4 * c + j]; }
            }
        }
        inverse = Of(b);
        return true;
    }

    public static Point3d operator *(Transform m, Point3d p) {
        double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
        return new Point3d((m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03) / w,
            (m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13) / w, (m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23) / w);
    }

    /// A vector takes only the 3x3 part: no translation.
    public static Vector3d operator *(Transform m, Vector3d v) => new Vector3d(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z,
        m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z, m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);
}

/// Names a part of a geometry object; the stand-in has no parts to name.
public struct ComponentIndex { }
