using System;
using System.Collections.Generic;

namespace RhinoOutline.Core;

/// <summary>
/// The mask traced into closed paths: pixel-edge boundaries, their optimal polygons, then corners and
/// Bezier curves. Outer boundaries have positive signed area in pixel coordinates (clockwise as seen,
/// y down); holes run the other way.
/// </summary>
public sealed class PathTrace
{
  public readonly List<TracePath> Paths = new List<TracePath>();

  public PathTrace(ShapeMask mask, OutlineSettings settings)
  {
    int w = mask.Width, h = mask.Height;
    var bits = (bool[])mask.Inside.Clone();
    // Each boundary inverts the pixels it encloses, so a hole turns up as inside pixels after its outer
    // boundary, and a shape in a hole after the hole.
    for (int i = 0; i < bits.Length; i++)
    {
      if (!bits[i]) continue;
      bool outer = mask.Inside[i];
      Walk(bits, w, h, i % w, i / w, outer, settings.TurnPolicy, out int[] xs, out int[] ys, out long area);
      Invert(bits, w, xs, ys);
      // A speck or pinhole goes, its pixels inverted all the same.
      if (area <= settings.FilterSize) continue;
      if (!outer)
      {
        Array.Reverse(xs, 1, xs.Length - 1);
        Array.Reverse(ys, 1, ys.Length - 1);
      }
      double[] s = Sums(xs, ys);
      Paths.Add(Smooth(Adjust(xs, ys, s, Polygon(xs, ys, s)), settings.CornerRounding));
    }
  }

  static bool Get(bool[] bits, int w, int h, int x, int y) => x >= 0 && y >= 0 && x < w && y < h && bits[y * w + x];

  /// <summary>
  /// Walks a boundary from the top-left corner of pixel (x, y), first to the right, with the inside
  /// pixels on the side (-dy, dx) of the heading; area counts the pixels enclosed.
  /// </summary>
  static void Walk(bool[] bits, int w, int h, int x, int y, bool outer, TurnPolicy policy,
    out int[] xs, out int[] ys, out long area)
  {
    var px = new List<int>();
    var py = new List<int>();
    int dx = 1, dy = 0, x0 = x, y0 = y;
    area = 0;
    do
    {
      px.Add(x);
      py.Add(y);
      x += dx;
      y += dy;
      area += (long)x * dy;
      // The two pixels ahead: a on the inside side, b on the outside.
      bool a = Get(bits, w, h, x + ((dx - dy) >> 1), y + ((dy + dx) >> 1));
      bool b = Get(bits, w, h, x + ((dx + dy) >> 1), y + ((dy - dx) >> 1));
      int t = dx;
      // Turn outward round an inside pixel ahead, inward when both are outside, else go straight.
      if (b && (a || Connect(policy, outer, bits, w, h, x, y)))
      {
        dx = dy;
        dy = -t;
      }
      else if (!a)
      {
        dx = -dy;
        dy = t;
      }
    } while (x != x0 || y != y0);
    xs = px.ToArray();
    ys = py.ToArray();
  }

  /// <summary>
  /// Whether a crossing of two diagonal inside pixels joins them; outer tells whether the current
  /// inside is the shape (rather than a hole).
  /// </summary>
  static bool Connect(TurnPolicy policy, bool outer, bool[] bits, int w, int h, int x, int y)
  {
    if (policy == TurnPolicy.Black) return outer;
    if (policy == TurnPolicy.White) return !outer;
    // Right turns inward, to the right as seen.
    if (policy == TurnPolicy.Right) return false;
    // The colour that prevails in the first of the squares 4, 6 and 8 pixels wide round the vertex
    // that isn't evenly split.
    int c = 0;
    for (int r = 2; r < 5 && c == 0; r++)
      for (int j = y - r; j < y + r; j++)
        for (int i = x - r; i < x + r; i++) c += Get(bits, w, h, i, j) ? 1 : -1;
    return (c >= 0) == (policy == TurnPolicy.Majority);
  }

  /// <summary>Inverts the pixels inside a path, row by row between each vertical edge and the start's column.</summary>
  static void Invert(bool[] bits, int w, int[] xs, int[] ys)
  {
    int n = xs.Length;
    for (int i = 0; i < n; i++)
    {
      int j = (i + 1) % n;
      if (xs[i] != xs[j]) continue;
      int row = Math.Min(ys[i], ys[j]) * w;
      for (int x = Math.Min(xs[i], xs[0]); x < Math.Max(xs[i], xs[0]); x++) bits[row + x] = !bits[row + x];
    }
  }

  /// <summary>
  /// Running sums of x, y, x², xy and y² over path vertices 0 to n (vertex n is vertex 0 again),
  /// relative to vertex 0: entry 5k + q sums vertices before k.
  /// </summary>
  static double[] Sums(int[] xs, int[] ys)
  {
    int n = xs.Length;
    var s = new double[5 * (n + 2)];
    for (int k = 0; k <= n; k++)
    {
      double x = xs[k % n] - xs[0], y = ys[k % n] - ys[0];
      double[] t = { x, y, x * x, x * y, y * y };
      for (int q = 0; q < 5; q++) s[5 * k + 5 + q] = s[5 * k + q] + t[q];
    }
    return s;
  }

  static long Cross(long ax, long ay, long bx, long by) => ax * by - ay * bx;

  /// <summary>
  /// The polygon through path vertex 0 with the fewest sides, then the least deviation; its vertices
  /// as ascending path indices.
  /// </summary>
  static List<int> Polygon(int[] xs, int[] ys, double[] s)
  {
    int n = xs.Length;
    // len[i]: how far v_i..v_k stays straight, that is holds at most three directions and the line
    // from v_i to v_k passes within 1 (max norm) of every vertex between.
    var len = new int[n];
    for (int i = 0; i < n; i++)
    {
      int k = i, dirs = 0;
      // The directions allowed from v_i lie between c0 and c1 (either zero: any).
      long c0x = 0, c0y = 0, c1x = 0, c1y = 0;
      while (true)
      {
        int a = (k + 1) % n, b = k % n;
        dirs |= 1 << (3 + 3 * (xs[a] - xs[b]) + ys[a] - ys[b]) / 2;
        long ox = xs[a] - xs[i], oy = ys[a] - ys[i];
        if (dirs == 15 || Cross(c0x, c0y, ox, oy) < 0 || Cross(c1x, c1y, ox, oy) > 0) break;
        k++;
        if (Math.Abs(ox) <= 1 && Math.Abs(oy) <= 1) continue;
        // The outermost corners of the square of radius 1 round the offset narrow the cone.
        long lx = 0, ly = 0, hx = 0, hy = 0;
        for (int c = 0; c < 4; c++)
        {
          long qx = ox + (c & 1) * 2 - 1, qy = oy + (c & 2) - 1;
          if (c == 0 || Cross(lx, ly, qx, qy) < 0) { lx = qx; ly = qy; }
          if (c == 0 || Cross(hx, hy, qx, qy) > 0) { hx = qx; hy = qy; }
        }
        if (c0x == 0 && c0y == 0 || Cross(c0x, c0y, lx, ly) > 0) { c0x = lx; c0y = ly; }
        if (c1x == 0 && c1y == 0 || Cross(c1x, c1y, hx, hy) < 0) { c1x = hx; c1y = hy; }
      }
      len[i] = k - i;
    }
    // A side from v_i to v_j is possible when v_(i-1)..v_(j+1) is straight and leaves at least
    // three sides; the shortest cycle from 0 to n follows.
    var count = new int[n + 1];
    var pen = new double[n + 1];
    var prev = new int[n + 1];
    for (int j = 1; j <= n; j++) count[j] = int.MaxValue;
    for (int i = 0; i < n; i++)
    {
      int far = Math.Min(Math.Min(i - 2 + len[(i + n - 1) % n], i + n - 3), n);
      for (int j = i + 1; j <= far; j++)
      {
        double p = pen[i] + Penalty(xs, ys, s, i, j);
        if (count[i] + 1 < count[j] || count[i] + 1 == count[j] && p < pen[j])
        {
          count[j] = count[i] + 1;
          pen[j] = p;
          prev[j] = i;
        }
      }
    }
    var v = new List<int>();
    for (int j = n; j > 0; j = prev[j]) v.Add(prev[j]);
    v.Reverse();
    return v;
  }

  /// <summary>
  /// A side's length times the root mean square distance of path vertices i..j from it.
  /// </summary>
  static double Penalty(int[] xs, int[] ys, double[] s, int i, int j)
  {
    int n = xs.Length;
    double ax = xs[i % n] - xs[0], ay = ys[i % n] - ys[0];
    double dx = xs[j % n] - xs[i % n], dy = ys[j % n] - ys[i % n];
    double m = j - i + 1, c = dx * ay - dy * ax;
    double S(int q) => s[5 * j + 5 + q] - s[5 * i + q];
    // The sum of squares of cross(d, v - a), expanded over the running sums.
    double v = dx * dx * S(4) + dy * dy * S(2) - 2 * dx * dy * S(3) + m * c * c - 2 * dx * c * S(1) + 2 * dy * c * S(0);
    return Math.Sqrt(Math.Max(0, v) / m);
  }

  static double Clamp(double v, double c) => Math.Max(c - 0.5, Math.Min(c + 0.5, v));

  /// <summary>
  /// Each polygon vertex moved, within half a pixel of its path vertex, to where the summed squared
  /// distance from the least-squares lines of its two sides is least.
  /// </summary>
  static Vec2[] Adjust(int[] xs, int[] ys, double[] s, List<int> v)
  {
    int n = xs.Length, m = v.Count;
    // Unit normal and offset of each side's line, through the side's path vertices.
    var lines = new double[3 * m];
    for (int k = 0; k < m; k++)
    {
      int i = v[k], j = k + 1 < m ? v[k + 1] : n;
      double S(int q) => (s[5 * j + 5 + q] - s[5 * i + q]) / (j - i + 1);
      double cx = S(0), cy = S(1);
      double th = Math.Atan2(2 * (S(3) - cx * cy), S(2) - cx * cx - S(4) + cy * cy) / 2;
      lines[3 * k] = -Math.Sin(th);
      lines[3 * k + 1] = Math.Cos(th);
      lines[3 * k + 2] = cy * Math.Cos(th) - cx * Math.Sin(th);
    }
    var r = new Vec2[m];
    for (int k = 0; k < m; k++)
    {
      // The quadratic qxx x² + 2 qxy xy + qyy y² - 2 rx x - 2 ry y, with a trace of the distance from
      // the path vertex for when the lines are parallel.
      double bx = xs[v[k]] - xs[0], by = ys[v[k]] - ys[0], e = 1e-6;
      double qxx = e, qxy = 0, qyy = e, rx = e * bx, ry = e * by;
      foreach (int l in new[] { 3 * ((k + m - 1) % m), 3 * k })
      {
        double nx = lines[l], ny = lines[l + 1], o = lines[l + 2];
        qxx += nx * nx;
        qxy += nx * ny;
        qyy += ny * ny;
        rx += o * nx;
        ry += o * ny;
      }
      double Q(double x, double y) => qxx * x * x + 2 * qxy * x * y + qyy * y * y - 2 * rx * x - 2 * ry * y;
      double det = qxx * qyy - qxy * qxy, px = (rx * qyy - ry * qxy) / det, py = (qxx * ry - qxy * rx) / det;
      if (Math.Abs(px - bx) > 0.5 || Math.Abs(py - by) > 0.5)
      {
        // Outside the square the least lies on one of its edges.
        double best = double.MaxValue;
        for (int g = -1; g <= 1; g += 2)
        {
          double ex = bx + g / 2.0, ey = Clamp((ry - qxy * ex) / qyy, by);
          double fy = by + g / 2.0, fx = Clamp((rx - qxy * fy) / qxx, bx);
          if (Q(ex, ey) < best) { best = Q(ex, ey); px = ex; py = ey; }
          if (Q(fx, fy) < best) { best = Q(fx, fy); px = fx; py = fy; }
        }
      }
      r[k] = new Vec2(px + xs[0], py + ys[0]);
    }
    return r;
  }

  static Vec2 Lerp(Vec2 a, Vec2 b, double t) => new Vec2(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y));

  static TraceSegment Line(Vec2 a, Vec2 b) =>
    new TraceSegment { Kind = SegmentKind.Line, P0 = a, P1 = Lerp(a, b, 1 / 3.0), P2 = Lerp(a, b, 2 / 3.0), P3 = b };

  /// <summary>
  /// Curves from side midpoint to side midpoint round each vertex; a vertex whose alpha reaches
  /// alphamax stays a corner, two lines (merged with a neighbouring corner's).
  /// </summary>
  static TracePath Smooth(Vec2[] a, double alphamax)
  {
    int m = a.Length;
    var mid = new Vec2[m];
    var alpha = new double[m];
    for (int k = 0; k < m; k++) mid[k] = Lerp(a[k], a[(k + 1) % m], 0.5);
    for (int k = 0; k < m; k++)
    {
      // alpha puts the curve's middle half a pixel (max norm) inside the vertex, measured across the
      // chord between the midpoints: 4/3 (1 - t/h) for t half a pixel and h the vertex's distance.
      Vec2 p = mid[(k + m - 1) % m], q = mid[k];
      double cx = q.X - p.X, cy = q.Y - p.Y;
      double h = Math.Abs(cx * (a[k].Y - p.Y) - cy * (a[k].X - p.X)), t = (Math.Abs(cx) + Math.Abs(cy)) / 2;
      alpha[k] = h > t ? 4 / 3.0 * (1 - t / h) : 0;
    }
    var path = new TracePath();
    for (int k = 0; k < m; k++)
    {
      int j = (k + m - 1) % m;
      Vec2 p = mid[j], q = mid[k];
      if (alpha[k] < alphamax)
      {
        double al = Math.Max(0.55, Math.Min(1, alpha[k]));
        path.Segments.Add(new TraceSegment { Kind = SegmentKind.Bezier, P0 = p, P1 = Lerp(p, a[k], al), P2 = Lerp(q, a[k], al), P3 = q });
        continue;
      }
      path.Segments.Add(Line(alpha[j] >= alphamax ? a[j] : p, a[k]));
      if (alpha[(k + 1) % m] < alphamax) path.Segments.Add(Line(a[k], q));
    }
    return path;
  }
}
