/*
 * Holds one traced loop's vertex indices and signed area, where the sign tells an outer boundary
 * from a hole. It also answers whether a pixel-space point lies inside a set of closed paths.
 * EvenOdd builds the edges of every path once and files each edge under every pixel row it spans,
 * so Contains scans only the edges of the query's row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RhinoOutline.Core
{
  /// <summary>An outer boundary (counter-clockwise, positive area) or hole (clockwise, negative area).</summary>
  public sealed class OutlineLoop
  {
    public int[] Vertices;
    public double SignedArea;
    public bool IsHole => SignedArea < 0;
    public List<OutlinePiece> Pieces;
  }

  /// <summary>Even-odd point-in-polygon test over closed paths in pixel space, with the edges bucketed by pixel row.</summary>
  internal sealed class EvenOdd
  {
    private readonly double[] c;
    private readonly List<int>[] rows;
    private readonly double y0;
    private readonly List<int> edges;

    /// <summary>
    /// Points of one path must be consecutive, with pathOf giving each point's path number, and
    /// each path's last point joins back to its first: for pathOf [0,0,0] the edges are 0-1, 1-2
    /// and 2-0.
    /// </summary>
    public EvenOdd(double[] coords, List<int> pathOf)
    {
      c = coords;
      int n = pathOf.Count;
      double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
      for (int i = 0; i < n; i++) { lo = Math.Min(lo, coords[2 * i + 1]); hi = Math.Max(hi, coords[2 * i + 1]); }
      y0 = n > 0 ? Math.Floor(lo) : 0;
      // Rows run from floor(min y) to floor(max y); for y from 2.5 to 5.1, y0 is 2 and there are
      // four rows.
      rows = new List<int>[n > 0 ? (int)(Math.Floor(hi) - y0) + 1 : 0];
      int start = 0;
      edges = new List<int>(2 * n);
      for (int i = 0; i < n; i++)
      {
        bool pathEnds = i + 1 == n || pathOf[i + 1] != pathOf[i];
        int next = pathEnds ? start : i + 1;
        if (pathEnds) start = i + 1;
        if (i == next) continue; // single-point path
        int e = edges.Count / 2;
        edges.Add(i); edges.Add(next);
        int r0 = (int)(Math.Floor(Math.Min(coords[2 * i + 1], coords[2 * next + 1])) - y0);
        int r1 = (int)(Math.Floor(Math.Max(coords[2 * i + 1], coords[2 * next + 1])) - y0);
        for (int r = r0; r <= r1; r++)
          (rows[r] ?? (rows[r] = new List<int>())).Add(e);
      }
    }

    public bool Contains(double x, double y)
    {
      int row = (int)(Math.Floor(y) - y0);
      if (row < 0 || row >= rows.Length || rows[row] == null) return false;
      bool inside = false;
      foreach (int e in rows[row])
      {
        int a = edges[2 * e], b = edges[2 * e + 1];
        double ay = c[2 * a + 1], by = c[2 * b + 1];
        // This half-open test counts a shared vertex once, skips horizontal edges, and ensures by
        // differs from ay in the division below.
        if ((ay > y) != (by > y))
        {
          double ax = c[2 * a], bx = c[2 * b];
          if (ax + (y - ay) / (by - ay) * (bx - ax) > x) inside = !inside;
        }
      }
      return inside;
    }
  }
}
