using System;
using System.Collections.Generic;

namespace RhinoOutline.Core;

/// <summary>
/// The Delaunay triangulation of x,y points: each point is inserted into the triangle or onto the
/// edge it falls in, then edges are flipped until every triangle's circle is empty. Triangles run
/// with positive signed area in x,y. The points are first moved onto a fine grid, in the given
/// coords as well; one that falls on an earlier one is left out.
/// </summary>
public sealed class Delaunay
{
  /// <summary>Three point indices a triangle.</summary>
  public readonly int[] Triangles;
  /// <summary>For corner k of a triangle, the triangle across the edge from corner k to k+1, or -1.</summary>
  public readonly int[] Neighbours;
  public int TriangleCount => Triangles.Length / 3;

  private readonly double[] x, y;
  private readonly int[] v, nb;
  private readonly int[] cv = new int[4], co = new int[4], cs = new int[4];
  private readonly Stack<int> flip = new Stack<int>();
  private uint seed = 2463534242;

  public Delaunay(double[] coords)
  {
    int n = coords.Length / 2;
    double lo = double.MaxValue, hi = -lo;
    foreach (double c in coords) { lo = Math.Min(lo, c); hi = Math.Max(hi, c); }
    // The points move onto a power-of-two grid with at most 2^20 steps across, in coords too, so
    // callers see what is triangulated. With the outer triangle at 64 times that, orientation tests
    // multiply integers with products below 2^53: exact.
    double q = Math.Pow(2, Math.Floor(Math.Log(1048576 / Math.Max(hi - lo, 1), 2))), o = Math.Floor(lo * q), s = 1;
    x = new double[n + 3];
    y = new double[n + 3];
    for (int i = 0; i < n; i++)
    {
      x[i] = Math.Round(coords[2 * i] * q);
      y[i] = Math.Round(coords[2 * i + 1] * q);
      coords[2 * i] = x[i] / q;
      coords[2 * i + 1] = y[i] / q;
      x[i] -= o;
      y[i] -= o;
      s = Math.Max(s, Math.Max(x[i], y[i]) + 1);
    }
    // An outer triangle around every point, left out at the end.
    x[n] = y[n] = y[n + 1] = x[n + 2] = -32 * s;
    x[n + 1] = y[n + 2] = 64 * s;
    v = new int[6 * n + 3];
    nb = new int[6 * n + 3];
    Set(0, n, n + 1, n + 2, -1, -1, -1);
    int count = 1, g = (int)Math.Sqrt(n / 4 + 1);
    // Random order keeps the expected work low whatever order the points come in; each walk starts
    // at the last triangle made in the point's cell of a g x g grid.
    var cells = new int[g * g];
    var order = new int[n];
    for (int i = 0; i < n; i++) { int j = (int)(Next() % (uint)(i + 1)); order[i] = order[j]; order[j] = i; }
    foreach (int p in order)
    {
      int cell = (int)(x[p] * g / (s + 1)) * g + (int)(y[p] * g / (s + 1)), t = Locate(cells[cell], p, out int on);
      if (on == -2) continue;
      cells[cell] = t;
      if (on == -1)
      {
        for (int k = 0; k < 3; k++) { cv[k] = v[3 * t + k]; co[k] = nb[3 * t + k]; }
        cs[0] = t; cs[1] = count++; cs[2] = count++;
        Fan(p, 3);
        continue;
      }
      // On the edge a-b of t = (a,b,c) with u = (b,a,d) across: four triangles around c, a, d, b.
      int u = nb[3 * t + on], j2 = Corner(v, u, v[3 * t + (on + 1) % 3]);
      cv[0] = v[3 * t + (on + 2) % 3]; co[0] = nb[3 * t + (on + 2) % 3];
      cv[1] = v[3 * t + on]; co[1] = nb[3 * u + (j2 + 1) % 3];
      cv[2] = v[3 * u + (j2 + 2) % 3]; co[2] = nb[3 * u + (j2 + 2) % 3];
      cv[3] = v[3 * u + j2]; co[3] = nb[3 * t + (on + 1) % 3];
      cs[0] = t; cs[1] = u; cs[2] = count++; cs[3] = count++;
      Fan(p, 4);
    }
    // Keep the triangles clear of the outer triangle's corners, renumbered.
    var map = new int[count];
    int kept = 0;
    for (int i = 0; i < count; i++) map[i] = v[3 * i] < n && v[3 * i + 1] < n && v[3 * i + 2] < n ? kept++ : -1;
    Triangles = new int[3 * kept];
    Neighbours = new int[3 * kept];
    for (int i = 0; i < count; i++)
      if (map[i] >= 0)
        for (int k = 0; k < 3; k++)
        {
          Triangles[3 * map[i] + k] = v[3 * i + k];
          Neighbours[3 * map[i] + k] = nb[3 * i + k] < 0 ? -1 : map[nb[3 * i + k]];
        }
  }

  /// <summary>The corner of triangle t at point p.</summary>
  internal static int Corner(int[] tris, int t, int p)
  {
    return tris[3 * t] == p ? 0 : tris[3 * t + 1] == p ? 1 : 2;
  }

  private uint Next()
  {
    seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5;
    return seed;
  }

  private double Orient(int a, int b, int p)
  {
    return (x[b] - x[a]) * (y[p] - y[a]) - (y[b] - y[a]) * (x[p] - x[a]);
  }

  /// <summary>
  /// Walks from t to the triangle holding p, starting each step at a random edge so it cannot
  /// cycle. on: -1 inside, k on edge k, -2 on a corner.
  /// </summary>
  private int Locate(int t, int p, out int on)
  {
    while (true)
    {
      int r = (int)(Next() % 3), k = 0;
      on = -1;
      for (; k < 3; k++)
      {
        int e = (r + k) % 3;
        double o = Orient(v[3 * t + e], v[3 * t + (e + 1) % 3], p);
        if (o < 0) break;
        if (o == 0) on = on == -1 ? e : -2;
      }
      if (k == 3) return t;
      t = nb[3 * t + (r + k) % 3];
    }
  }

  private void Set(int t, int a, int b, int c, int na, int nbb, int nc)
  {
    v[3 * t] = a; v[3 * t + 1] = b; v[3 * t + 2] = c;
    nb[3 * t] = na; nb[3 * t + 1] = nbb; nb[3 * t + 2] = nc;
  }

  /// <summary>Joins p to the cycle cv (outer neighbours co) in slots cs, then flips.</summary>
  private void Fan(int p, int m)
  {
    for (int i = 0; i < m; i++)
    {
      int o = co[i], w = cv[(i + 1) % m];
      Set(cs[i], cv[i], w, p, o, cs[(i + 1) % m], cs[(i + m - 1) % m]);
      if (o >= 0) nb[3 * o + Corner(v, o, w)] = cs[i];
    }
    for (int i = 0; i < m; i++) flip.Push(cs[i]);
    // Each stacked triangle is (a, b, p): flip a-b while d across it lies in its circle.
    while (flip.Count > 0)
    {
      int t = flip.Pop(), u = nb[3 * t];
      if (u < 0) continue;
      int a = v[3 * t], b = v[3 * t + 1], j = Corner(v, u, b), d = v[3 * u + (j + 2) % 3];
      if (!InCircle(a, b, p, d) || Orient(a, d, p) <= 0 || Orient(d, b, p) <= 0) continue;
      int ad = nb[3 * u + (j + 1) % 3], db = nb[3 * u + (j + 2) % 3], bp = nb[3 * t + 1], pa = nb[3 * t + 2];
      Set(t, a, d, p, ad, u, pa);
      Set(u, d, b, p, db, bp, t);
      if (ad >= 0) nb[3 * ad + Corner(v, ad, d)] = t;
      if (bp >= 0) nb[3 * bp + Corner(v, bp, p)] = u;
      flip.Push(t);
      flip.Push(u);
    }
  }

  /// <summary>Whether d lies inside the circle through a, b, c, beyond rounding.</summary>
  private bool InCircle(int a, int b, int c, int d)
  {
    double ax = x[a] - x[d], ay = y[a] - y[d], bx = x[b] - x[d], by = y[b] - y[d], cx = x[c] - x[d], cy = y[c] - y[d];
    double al = ax * ax + ay * ay, bl = bx * bx + by * by, cl = cx * cx + cy * cy;
    double det = al * (bx * cy - cx * by) + bl * (cx * ay - ax * cy) + cl * (ax * by - bx * ay);
    double size = al * (Math.Abs(bx * cy) + Math.Abs(cx * by)) + bl * (Math.Abs(cx * ay) + Math.Abs(ax * cy)) + cl * (Math.Abs(ax * by) + Math.Abs(bx * ay));
    return det > 1e-12 * size;
  }
}
