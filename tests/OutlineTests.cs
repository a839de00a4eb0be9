using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using RhinoOutline.Core;
using Xunit;

namespace RhinoOutline.Tests
{
  public class OutlineTests
  {
    static bool Disc(int x, int y, double cx, double cy, double r) => (x + 0.5 - cx) * (x + 0.5 - cx) + (y + 0.5 - cy) * (y + 0.5 - cy) <= r * r;

    // A 60 x 40 picture, black where ink is, white elsewhere, outlined at one pixel a unit.
    static OutlineEngine Outline(Func<int, int, bool> ink, double alpha, bool holes = true)
    {
      var e = new OutlineEngine(Session.Picture(60, 40, (x, y) => ink(x, y) ? 0x000000FFu : 0xFFFFFFFFu));
      var o = new OutlineOptions { Alpha = alpha };
      o.Core.KeepHoles = holes;
      OutlineCommand.Compute(e, o, Transform.Identity, 1, out _, out List<Curve> outline);
      Assert.Equal(e.Loops.Count, outline.Count);
      // Each one closed curve joined from its pieces, not the polyline LoopCurve falls back to.
      Assert.All(outline, c => Assert.True(c.IsClosed && !(c is PolylineCurve)));
      // And it follows its loop: its box is the box of the loop's samples.
      var xy = e.Triangulation.Coords;
      for (int i = 0; i < outline.Count; i++)
      {
        var box = outline[i].GetBoundingBox(true);
        var p = e.Loops[i].Vertices.Select(k => (x: xy[2 * k], y: xy[2 * k + 1])).ToList();
        Assert.All(new[] { box.Min.X - p.Min(q => q.x), box.Min.Y - p.Min(q => q.y), box.Max.X - p.Max(q => q.x), box.Max.Y - p.Max(q => q.y) }, d => Assert.InRange(d, -0.3, 0.3));
      }
      return e;
    }

    // Each loop as hole or outer and its pieces: Full path, Bridge or Part of a path; sorted.
    static string Kinds(OutlineEngine e) => string.Join(" ", e.Loops.Select(l =>
      (l.IsHole ? "hole:" : "outer:") + string.Concat(l.Pieces.Select(p => p.IsFullPath ? 'F' : p.IsBridge ? 'B' : 'P').OrderBy(k => k))).OrderBy(k => k));

    [Fact]
    public void DiscsApartJoinByTwoBridgesAtAutoAlpha()
    {
      // Radius 10, 10 px apart.
      Func<int, int, bool> discs = (x, y) => Disc(x, y, 15, 20, 10) || Disc(x, y, 45, 20, 10);
      Assert.Equal("outer:F outer:F", Kinds(Outline(discs, 2)));
      var e = Outline(discs, 0);
      Assert.InRange(e.AutoAlpha, 5, 6);
      Assert.Equal("outer:BBPP", Kinds(e));
      // Every sample lies on its path's curve at its parameter.
      var tt = e.Triangulation;
      var curves = e.Trace.Paths.Select(CurveBuilder.PathCurve).ToList();
      for (int i = 0; i < tt.PointCount; i++)
        Assert.True(curves[tt.PathOf[i]].PointAt(tt.ParamOf[i]).DistanceTo(new Point3d(tt.Coords[2 * i], tt.Coords[2 * i + 1], 0)) < 0.01);
    }

    [Fact]
    public void RingKeepsItsHoleUnlessHolesIsOff()
    {
      Func<int, int, bool> ring = (x, y) => Disc(x, y, 30, 20, 16) && !Disc(x, y, 30, 20, 7);
      Assert.Equal("hole:F outer:F", Kinds(Outline(ring, 1)));
      Assert.Equal("outer:F", Kinds(Outline(ring, 1, false)));
    }

    [Fact]
    public void AlphaWiderThanHalfTheMouthClosesAC()
    {
      // A ring with an 8 px mouth on the right.
      Func<int, int, bool> c = (x, y) => Disc(x, y, 30, 20, 16) && !Disc(x, y, 30, 20, 8) && !(x >= 36 && Math.Abs(y + 0.5 - 20) < 4);
      Assert.Equal("outer:F", Kinds(Outline(c, 3)));
      Assert.Equal("hole:BP outer:BP", Kinds(Outline(c, 5)));
    }
  }
}
