using System;
using System.Linq;
using RhinoOutline.Core;
using Xunit;

namespace RhinoOutline.Tests
{
  public class ShapeMaskTests
  {
    // An 8 x 8 picture from a colour 0xRRGGBBAA per pixel.
    static RgbaImage Pic(Func<int, int, uint> colour, int w = 8, int h = 8) => Session.Picture(w, h, colour);

    // A square with a tab reaching the left edge.
    static bool Sq(int x, int y) => x < 6 && y >= 2 && y < 6 && (x >= 2 || y == 3);

    static void Is(ShapeMask m, Func<int, int, bool> f) =>
      Assert.Equal(Enumerable.Range(0, m.Width * m.Height).Select(i => f(i % m.Width, i / m.Width)), m.Inside);

    [Fact]
    public void EachDetectionAndAutosChoiceFindTheSquare()
    {
      var cases = new (ShapeDetect, RgbaImage, byte[], string)[]
      {
        (ShapeDetect.Transparency, Pic((x, y) => Sq(x, y) ? 0xFFFFFFFF : 0x00000000), null, "Transparency"),
        // Light yellow on white; the slightly grey right column stays outside.
        (ShapeDetect.Background, Pic((x, y) => Sq(x, y) ? 0xFFFF80FF : x == 7 ? 0xF8F8F8FF : 0xFFFFFFFF), null, "Background"),
        // A border of two colours, so Auto takes Dark.
        (ShapeDetect.Dark, Pic((x, y) => Sq(x, y) ? 0x000000FF : x < 4 ? 0xFFFFFFFF : 0xFFFF80FF), null, "Dark"),
        // A darker shade of the backdrop along the bottom stays outside.
        (ShapeDetect.Shadows, Pic((x, y) => Sq(x, y) ? 0x32C832FF : y >= 6 ? 0x643232FF : 0xC86464FF), null, null),
        (ShapeDetect.AI, Pic((x, y) => 0xFFFFFFFF), Enumerable.Range(0, 64).Select(i => Sq(i % 8, i / 8) ? (byte)255 : (byte)0).ToArray(), null),
      };
      foreach (var (detect, pic, probability, auto) in cases)
      {
        Is(new ShapeMask(pic, new OutlineSettings { Detect = detect, Probability = probability }), Sq);
        if (auto == null) continue;
        var m = new ShapeMask(pic, new OutlineSettings());
        Is(m, Sq);
        Assert.StartsWith("Detect=Auto (" + auto + "),", m.Description);
      }
      // Composited over white, the transparent black backdrop is not dark.
      Is(new ShapeMask(cases[0].Item2, new OutlineSettings { Detect = ShapeDetect.Dark }), (x, y) => false);
      // AI without a probability falls back to Auto.
      Assert.Equal("Detect=Auto (Background), Threshold=0.5, 28.1% inside",
                   new ShapeMask(cases[1].Item2, new OutlineSettings { Detect = ShapeDetect.AI }).Description);
    }

    [Fact]
    public void ThresholdMovesTheEdgeOfASoftShape()
    {
      // Grey from black to white left to right.
      var pic = Pic((x, y) => (uint)(x * 255 / 9) * 0x01010100 | 0xFF, 10, 1);
      Assert.Equal(new[] { 1, 5, 8 }, new[] { 0, 0.5, 0.8 }.Select(t =>
        new ShapeMask(pic, new OutlineSettings { Detect = ShapeDetect.Dark, Threshold = t }).Inside.Count(b => b)));
    }

    [Fact]
    public void InvertThenClipToAPolygonWithAHole()
    {
      var pic = Pic((x, y) => Sq(x, y) ? 0x000000FF : 0xFFFFFFFF);
      var clip = new ClipRegion();
      clip.Polygons.Add(new[] { new Vec2(1.4, 1.4), new Vec2(6.6, 1.4), new Vec2(6.6, 6.6), new Vec2(1.4, 6.6) });
      clip.Polygons.Add(new[] { new Vec2(3.4, 3.4), new Vec2(4.6, 3.4), new Vec2(4.6, 4.6), new Vec2(3.4, 4.6) });
      Func<int, int, bool> inClip = (x, y) => x >= 1 && x < 7 && y >= 1 && y < 7 && !(x >= 3 && x < 5 && y >= 3 && y < 5);
      foreach (bool invert in new[] { false, true })
        Is(new ShapeMask(pic, new OutlineSettings { Detect = ShapeDetect.Dark, Invert = invert, Clip = clip }),
           (x, y) => Sq(x, y) != invert && inClip(x, y));
    }
  }
}
