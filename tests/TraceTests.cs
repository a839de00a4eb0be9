using System;
using System.Linq;
using RhinoOutline.Core;
using Xunit;

namespace RhinoOutline.Tests
{
  public class TraceTests
  {
    // A 24 x 24 picture, black where ink is, white elsewhere, traced.
    static PathTrace Trace(Func<int, int, bool> ink, OutlineSettings s = null)
    {
      s = s ?? new OutlineSettings();
      s.Detect = ShapeDetect.Dark;
      var image = Session.Picture(24, 24, (x, y) => ink(x, y) ? 0x000000FFu : 0xFFFFFFFFu);
      return new PathTrace(new ShapeMask(image, s), s);
    }

    // Signed area from the segment starts, after checking that each segment starts where the one before ends.
    static double Area(TracePath p)
    {
      var g = p.Segments;
      double a = 0;
      for (int k = 0; k < g.Count; k++)
      {
        Vec2 u = g[k].P0, v = g[(k + 1) % g.Count].P0;
        Assert.Equal(v, g[k].P3);
        a += (u.X * v.Y - v.X * u.Y) / 2;
      }
      return a;
    }

    [Fact]
    public void RectangleAtNoRoundingIsItsCorners()
    {
      var p = Assert.Single(Trace((x, y) => x >= 3 && x < 20 && y >= 5 && y < 12, new OutlineSettings { CornerRounding = 0 }).Paths);
      Assert.All(p.Segments, g => Assert.Equal(SegmentKind.Line, g.Kind));
      Assert.Equal(new[] { "20,12", "20,5", "3,12", "3,5" }, p.Segments.Select(g => $"{g.P0.X:0.###},{g.P0.Y:0.###}").OrderBy(t => t));
    }

    [Fact]
    public void DiscIsBeziersWithinHalfAPixel()
    {
      var p = Assert.Single(Trace((x, y) => (x - 11.5) * (x - 11.5) + (y - 11.5) * (y - 11.5) < 64).Paths);
      Assert.True(Area(p) > 0);
      foreach (var g in p.Segments)
      {
        Assert.Equal(SegmentKind.Bezier, g.Kind);
        for (double t = 0; t <= 1; t += 0.125)
        {
          double u = 1 - t, x = u * u * u * g.P0.X + 3 * u * t * (u * g.P1.X + t * g.P2.X) + t * t * t * g.P3.X,
            y = u * u * u * g.P0.Y + 3 * u * t * (u * g.P1.Y + t * g.P2.Y) + t * t * t * g.P3.Y;
          Assert.InRange(Math.Sqrt((x - 12) * (x - 12) + (y - 12) * (y - 12)), 7.5, 8.5);
        }
      }
    }

    [Fact]
    public void HolesSpecksAndCrossingsDecideThePaths()
    {
      int Count(Func<int, int, bool> ink, OutlineSettings s = null) => Trace(ink, s).Paths.Count;
      // A ring: outer boundary and hole, in opposite directions.
      var ring = Trace((x, y) => x > 2 && x < 20 && y > 2 && y < 20 && !(x > 6 && x < 16 && y > 6 && y < 16)).Paths;
      Assert.Equal(2, ring.Count);
      Assert.True(Area(ring[0]) * Area(ring[1]) < 0);
      // FilterSize 2: a 2-pixel speck and pinhole go, 3 pixels stay.
      Assert.Equal(1, Count((x, y) => y == 3 && x > 2 && x < 6 || y == 9 && x > 2 && x < 5));
      Assert.Equal(1, Count((x, y) => x > 2 && x < 20 && y > 2 && y < 20 && !(y == 9 && x > 8 && x < 11)));
      Assert.Equal(2, Count((x, y) => x > 2 && x < 20 && y > 2 && y < 20 && !(y == 9 && x > 8 && x < 12)));
      // Two pixels meeting at a corner: one path when black connects, two when white does.
      Func<int, int, bool> two = (x, y) => x == y && (x == 5 || x == 6);
      Assert.Equal(1, Count(two, new OutlineSettings { FilterSize = 0, TurnPolicy = TurnPolicy.Black }));
      Assert.Equal(2, Count(two, new OutlineSettings { FilterSize = 0, TurnPolicy = TurnPolicy.White }));
    }
  }
}
