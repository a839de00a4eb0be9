using System;
using System.Collections.Generic;

namespace RhinoOutline.Core;

/// <summary>
/// Masks and traces a picture, then outlines the trace: the alpha shape over the trace's samples,
/// all in pixels.
/// </summary>
public sealed class OutlineEngine
{
  public RgbaImage Image { get; }
  public ShapeMask Mask { get; private set; }
  public PathTrace Trace { get; private set; }
  public TriangulatedTrace Triangulation { get; private set; }
  public List<OutlineLoop> Loops { get; private set; }
  /// <summary>The smallest alpha radius, in pixels, that joins all the inside triangles; 0 when they already are.</summary>
  public double AutoAlpha { get; private set; }

  public OutlineEngine(RgbaImage image)
  {
    Image = image;
  }

  public void Update(OutlineSettings s)
  {
    Mask = new ShapeMask(Image, s);
    Trace = new PathTrace(Mask, s);
    var tt = Triangulation = Sample(Trace.Paths, 1.0);
    var d = tt.Delaunay = new Delaunay(tt.Coords);
    int[] v = d.Triangles, nb = d.Neighbours;
    int m = d.TriangleCount;
    double[] c = tt.Coords;
    tt.Inside = new bool[m];
    tt.Radius = new double[m];
    var evenOdd = new EvenOdd(c, new List<int>(tt.PathOf));
    double Side(int i, int j) => Math.Sqrt((c[i] - c[j]) * (c[i] - c[j]) + (c[i + 1] - c[j + 1]) * (c[i + 1] - c[j + 1]));
    for (int t = 0; t < m; t++)
    {
      int a = 2 * v[3 * t], b = 2 * v[3 * t + 1], e = 2 * v[3 * t + 2];
      tt.Inside[t] = evenOdd.Contains((c[a] + c[b] + c[e]) / 3, (c[a + 1] + c[b + 1] + c[e + 1]) / 3);
      // The circumradius is the sides' product over four times the area (positive on the grid).
      double area2 = (c[b] - c[a]) * (c[e + 1] - c[a + 1]) - (c[b + 1] - c[a + 1]) * (c[e] - c[a]);
      tt.Radius[t] = Side(a, b) * Side(b, e) * Side(e, a) / (2 * area2);
    }

    // AutoAlpha: join the inside triangles across their edges, then add the outside ones by
    // growing radius until a single group holds every inside triangle.
    var parent = new int[m];
    var hasInside = (bool[])tt.Inside.Clone();
    var on = (bool[])tt.Inside.Clone();
    int groups = 0;
    for (int t = 0; t < m; t++) { parent[t] = t; if (on[t]) groups++; }
    int Find(int t)
    {
      while (parent[t] != t) t = parent[t] = parent[parent[t]];
      return t;
    }
    void Add(int t)
    {
      on[t] = true;
      for (int k = 0; k < 3; k++)
      {
        int u = nb[3 * t + k];
        if (u < 0 || !on[u]) continue;
        int ra = Find(t), rb = Find(u);
        if (ra == rb) continue;
        if (hasInside[ra] && hasInside[rb]) groups--;
        parent[ra] = rb;
        hasInside[rb] |= hasInside[ra];
      }
    }
    for (int t = 0; t < m; t++) if (on[t]) Add(t);
    AutoAlpha = 0;
    if (groups > 1)
    {
      var outside = new List<int>();
      for (int t = 0; t < m; t++) if (!on[t]) outside.Add(t);
      outside.Sort((p, q) => tt.Radius[p].CompareTo(tt.Radius[q]));
      foreach (int t in outside)
      {
        Add(t);
        if (groups == 1) { AutoAlpha = tt.Radius[t]; break; }
      }
    }

    double alpha = s.AlphaPixels > 0 ? s.AlphaPixels : AutoAlpha;
    var keep = new bool[m];
    for (int t = 0; t < m; t++) keep[t] = tt.Inside[t] || tt.Radius[t] <= alpha;

    // Loops: follow the kept region's boundary edges in the triangles' own order, so outer loops
    // get positive area; at a corner turn through the kept triangles around it to the next edge.
    Loops = new List<OutlineLoop>();
    var seen = new bool[3 * m];
    for (int e0 = 0; e0 < 3 * m; e0++)
    {
      if (!keep[e0 / 3] || seen[e0] || nb[e0] >= 0 && keep[nb[e0]]) continue;
      var verts = new List<int>();
      double area = 0;
      for (int e = e0; !seen[e];)
      {
        seen[e] = true;
        int t = e / 3, k = (e + 1) % 3, p = v[e], w = v[3 * t + k];
        verts.Add(p);
        area += (c[2 * p] * c[2 * w + 1] - c[2 * w] * c[2 * p + 1]) / 2;
        while (nb[3 * t + k] >= 0 && keep[nb[3 * t + k]]) { t = nb[3 * t + k]; k = Delaunay.Corner(v, t, w); }
        e = 3 * t + k;
      }
      if (area < 0 && !s.KeepHoles) continue;
      Loops.Add(new OutlineLoop { Vertices = verts.ToArray(), SignedArea = area, Pieces = Pieces(verts, tt) });
    }
  }

  /// <summary>Samples every path about every spacing pixels, a segment's end once as the next one's start.</summary>
  private static TriangulatedTrace Sample(List<TracePath> paths, double spacing)
  {
    var c = new List<double>();
    var pathOf = new List<int>();
    var index = new List<int>();
    var param = new List<double>();
    var counts = new int[paths.Count];
    for (int p = 0; p < paths.Count; p++)
      for (int k = 0; k < paths[p].Segments.Count; k++)
      {
        TraceSegment g = paths[p].Segments[k];
        double len = 0;
        for (int j = 0; j < 8; j++)
        {
          Vec2 a = At(g, j / 8.0), b = At(g, (j + 1) / 8.0);
          len += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        }
        int n = len > 1e-9 ? Math.Max(1, (int)Math.Round(len / spacing)) : 0;
        for (int j = 0; j < n; j++)
        {
          Vec2 q = At(g, (double)j / n);
          c.Add(q.X); c.Add(q.Y);
          pathOf.Add(p);
          index.Add(counts[p]++);
          param.Add(k + (double)j / n);
        }
      }
    return new TriangulatedTrace
    {
      Paths = paths, Coords = c.ToArray(), PathOf = pathOf.ToArray(), IndexOnPath = index.ToArray(),
      ParamOf = param.ToArray(), PathSampleCount = counts, SampleSpacing = spacing
    };
  }

  /// <summary>The point at parameter u (0 to 1) of a segment.</summary>
  private static Vec2 At(TraceSegment g, double u)
  {
    if (g.Kind == SegmentKind.Line) return new Vec2(g.P0.X + u * (g.P3.X - g.P0.X), g.P0.Y + u * (g.P3.Y - g.P0.Y));
    double r = 1 - u, b0 = r * r * r, b1 = 3 * r * r * u, b2 = 3 * r * u * u, b3 = u * u * u;
    return new Vec2(b0 * g.P0.X + b1 * g.P1.X + b2 * g.P2.X + b3 * g.P3.X, b0 * g.P0.Y + b1 * g.P1.Y + b2 * g.P2.Y + b3 * g.P3.Y);
  }

  /// <summary>
  /// A loop's pieces: runs of edges along one path in one direction, bridges between other
  /// samples, or one full path.
  /// </summary>
  private static List<OutlinePiece> Pieces(List<int> verts, TriangulatedTrace tt)
  {
    int m = verts.Count;
    // +1 along the path, -1 against it, 0 a bridge.
    int Dir(int i)
    {
      int a = verts[i % m], b = verts[(i + 1) % m], n = tt.PathSampleCount[tt.PathOf[a]];
      if (tt.PathOf[a] != tt.PathOf[b]) return 0;
      return (tt.IndexOnPath[a] + 1) % n == tt.IndexOnPath[b] ? 1 : (tt.IndexOnPath[b] + 1) % n == tt.IndexOnPath[a] ? -1 : 0;
    }
    int start = 0;
    while (start < m && Dir(start) != 0 && Dir(start) == Dir(start + m - 1)) start++;
    if (start == m) return new List<OutlinePiece> { new OutlinePiece { IsFullPath = true, Path = tt.PathOf[verts[0]] } };
    var pieces = new List<OutlinePiece>();
    for (int i = start; i < start + m;)
    {
      int dir = Dir(i), j = i + 1;
      if (dir != 0) while (j < start + m && Dir(j) == dir) j++;
      pieces.Add(new OutlinePiece
      {
        IsBridge = dir == 0, Path = tt.PathOf[verts[i % m]], Forward = dir > 0, FromVertex = verts[i % m], ToVertex = verts[j % m]
      });
      i = j;
    }
    return pieces;
  }
}
