/*
 * Bundles the traced paths with all points, stored as interleaved x,y pairs in Coords, plus
 * per-point arrays indexed by point number and their Delaunay triangulation, and Point(i) reads
 * pair 2i, 2i+1.
 */
using System.Collections.Generic;

namespace RhinoOutline.Core
{
  /// <summary>The traced curve vertices plus fill points, triangulated with inside/outside classification.</summary>
  public sealed class TriangulatedTrace
  {
    public List<TracePath> Paths;
    public double[] Coords;
    public int PointCount => Coords.Length / 2;
    public int[] PathOf;
    public int[] IndexOnPath;
    public double[] ParamOf;
    public int[] PathSampleCount;
    public Delaunay Delaunay;
    public bool[] Inside;
    public double[] Radius;
    public double SampleSpacing;
    public Vec2 Point(int i) { return new Vec2(Coords[2 * i], Coords[2 * i + 1]); }
  }
}
