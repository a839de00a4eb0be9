using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using RhinoOutline.Core;

namespace RhinoOutline {
    /// Converts traced geometry into RhinoCommon curves. Everything from OutlineCore is in pixel
    /// coordinates with y pointing down; the world transform maps it onto the picture's plane, so
    /// the result lands on the source image.
    internal static class CurveBuilder {
        /// Tolerance for joining curve pieces that should touch exactly.
        const double join = 0.01;

        /// The transform from image pixels (origin at the top-left corner, y down) to Rhino world
        /// coordinates (origin at the bottom-left, y up), keeping one pixel at unitsPerPixel.
        /// The output co-locates with the image only when unitsPerPixel is the picture's units
        /// per pixel.
        public static Transform ImageToWorld(int imageHeight, double unitsPerPixel) {
            // Scale by unitsPerPixel, flip y and move up by the image's height.
            Transform world = Transform.Identity;
            // Only x and y are set: x scales by unitsPerPixel, y is negated and shifted. A pixel
            // at y = 0 on a 100-pixel image at 0.5 units lands at world y = 50, and y = 100 at 0.
            world.M00 = unitsPerPixel;
            world.M11 = -unitsPerPixel;
            world.M13 = imageHeight * unitsPerPixel;
            return world;
        }

        /// A traced path as a curve in pixel coordinates.
        /// Paths that are polylines only come out as a PolylineCurve.
        public static Curve PathCurve(TracePath path) {
            // A path made only of lines keeps its corners as one polyline, which is cheaper than a
            // joined poly curve.
            if (path.Segments.All(s => s.Kind == SegmentKind.Line)) {
                List<Point3d> points = new List<Point3d>(path.Segments.Count + 1);
                foreach (TraceSegment segment in path.Segments) points.Add(P(segment.P0));
                // Repeating the first point closes the polyline, since each segment contributes
                // only its start point.
                points.Add(points[0]);
                return new PolylineCurve(points);
            }
            PolyCurve curve = new PolyCurve();
            foreach (TraceSegment segment in path.Segments) {
                Curve piece = segment.Kind != SegmentKind.Line
                    ? new BezierCurve(new[] { P(segment.P0), P(segment.P1), P(segment.P2), P(segment.P3) }).ToNurbsCurve()
                    : new LineCurve(P(segment.P0), P(segment.P3));
                // Every piece gets the domain 0 to 1, so a parameter in the joined curve counts
                // pieces. Without this, pieces of differing length would shift the parameters that
                // ParamOf refers to.
                piece.Domain = new Interval(0.0, 1.0);
                curve.Append(piece);
            }
            return curve;
        }

        /// A region loop as a closed curve made of the pieces of picture paths it follows.
        public static Curve LoopCurve(OutlineLoop loop, TriangulatedTrace tt, IList<Curve> pathCurves) {
            List<Curve> pieces = new List<Curve>();
            foreach (OutlinePiece piece in loop.Pieces) {
                // A full path ends the loop at once, and any pieces gathered before it are
                // dropped.
                if (piece.IsFullPath)
                    // The loop is exactly this path, so the curve is a copy of the path's own.
                    return pathCurves[piece.Path].DuplicateCurve();
                if (piece.IsBridge) {
                    // A bridge is a straight segment between two sample points.
                    Point3d u = SamplePoint(tt, pathCurves, piece.FromVertex);
                    Point3d v = SamplePoint(tt, pathCurves, piece.ToVertex);
                    // A bridge shorter than 1e-9 adds nothing, and a zero-length line would not
                    // form a valid curve.
                    if (u.DistanceTo(v) > 1e-9) pieces.Add(new LineCurve(u, v));
                    continue;
                }
                Curve source = pathCurves[piece.Path];
                double t0 = tt.ParamOf[piece.FromVertex], t1 = tt.ParamOf[piece.ToVertex];
                // Trim takes its parameters in increasing order, so a backward piece is trimmed
                // from t1 to t0 and then reversed.
                Curve cut = piece.Forward ? source.Trim(t0, t1) : source.Trim(t1, t0);
                if (cut == null) {
                    // A piece that cannot be trimmed becomes a straight segment between its ends.
                    pieces.Add(new LineCurve(SamplePoint(tt, pathCurves, piece.FromVertex), SamplePoint(tt, pathCurves, piece.ToVertex)));
                    continue;
                }
                if (!piece.Forward) cut.Reverse();
                pieces.Add(cut);
            }
            Curve[] joined = Curve.JoinCurves(pieces, join);
            // Anything other than exactly one closed curve falls back to a polyline, so the result
            // is always closed.
            if (joined != null && joined.Length == 1 && joined[0].IsClosed) return joined[0];
            // When the pieces do not join into one closed curve, the loop becomes a closed
            // polyline through its vertices.
            List<Point3d> points = loop.Vertices.Select(i =>
                new Point3d(tt.Coords[2 * i], tt.Coords[2 * i + 1], 0.0)).ToList();
            points.Add(points[0]);
            return new PolylineCurve(points);
        }

        /// <summary>
        /// The position of a sample on the curve of the path it belongs to, at its stored
        /// parameter.
        /// </summary>
        static Point3d SamplePoint(TriangulatedTrace tt, IList<Curve> pathCurves, int sample) {
            int path = tt.PathOf[sample];
            return pathCurves[path].PointAt(tt.ParamOf[sample]);
        }

        static Point3d P(Vec2 v) => new Point3d(v.X, v.Y, 0.0);
    }
}
