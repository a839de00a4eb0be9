using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.DocObjects;
using RhinoOutline.Core;
using RhinoOutline.Segmentation;
using Xunit;

namespace RhinoOutline.Tests
{
  public class CommandTests
  {
    static readonly string N = Environment.NewLine;

    static bool In(int x, int y, int x0, int y0, int x1, int y1) => x >= x0 && x < x1 && y >= y0 && y < y1;

    // 40 x 20 px: a black square ring (14 px, its hole 6 px) and a black 12 px square, on white.
    static string Shapes() =>
      Session.Png(40, 20, (x, y) => In(x, y, 2, 3, 16, 17) && !In(x, y, 6, 7, 12, 13) || In(x, y, 24, 4, 36, 16) ? Color.Black : Color.White);

    static List<RhinoObject> On(RhinoDoc doc, string layer) => doc.Objects.Where(o => doc.Layers[o.Attributes.LayerIndex].Name == layer).ToList();

    // Bounding boxes as "x0,y0 x1,y1", sorted.
    static string[] Boxes(IEnumerable<RhinoObject> objects) => objects.Select(o =>
    {
      var b = o.Geometry.GetBoundingBox(true);
      return string.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##} {2:0.##},{3:0.##}", b.Min.X, b.Min.Y, b.Max.X, b.Max.Y);
    }).OrderBy(s => s).ToArray();

    // The stand-in keeps an object's groups to itself.
    static string Groups(RhinoObject o) =>
      string.Join(",", (List<int>)typeof(ObjectAttributes).GetField("Groups", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o.Attributes));

    [Fact]
    public void ScriptedOutlineAddsWhatTheTypedOptionsAsk()
    {
      var doc = new RhinoDoc();
      string a = Shapes(), name = Path.GetFileNameWithoutExtension(a);
      string text = Session.Run(doc, "-Outline", a, "Detect=Dark", "Alpha=0.5", "Holes=No", "Output=Both", "Width=80", "PlaceImage=Yes", "",
        "-Outline", "missing.png");
      // The preview showed three traced curves and two outlines while the prompt was up.
      Assert.Contains("Drawn: 5 curve(s), 1 polyline(s), 0 point(s)." + N + "Outline: Detect=Dark,", text);
      var trace = On(doc, "Outline Trace");
      var outline = On(doc, "Outline");
      var picture = On(doc, "Outline Image");
      // 2 mm a pixel; a small alpha keeps the shapes apart and the hole is left out.
      Assert.Equal(new[] { "12,14 24,26", "4,6 32,34", "48,8 72,32" }, Boxes(trace));
      Assert.Equal(new[] { "4,6 32,34", "48,8 72,32" }, Boxes(outline));
      Assert.Equal(new[] { "0,0 80,40" }, Boxes(picture));
      Assert.Equal(0, doc.Layers.CurrentLayerIndex);
      Assert.Single(trace.Select(Groups).Distinct());
      Assert.NotEqual("", Groups(trace[0]));
      Assert.All(trace, o => Assert.Equal((name + " trace", 0), (o.Attributes.Name, o.IsSelected(false))));
      Assert.All(outline, o => Assert.Equal((name + " outline", 1, ""), (o.Attributes.Name, o.IsSelected(false), Groups(o))));
      Assert.EndsWith("Outline: the file was not found." + N + "Outline: Cancel" + N, text);
      Assert.Equal(6, doc.Objects.Count());
    }

    [Fact]
    public void OptionsOneRunSavesTheNextLoads()
    {
      var doc = new RhinoDoc();
      string a = Shapes();
      // 30 x 10 px at 127 dpi, 6 x 2 mm: black on the left third.
      string b = Session.Png(30, 10, (x, y) => x < 10 ? Color.Black : Color.White, 127);
      string text = Session.Run(doc,
        "-Outline", a, "Detect=Dark", "Threshold=0.4", "Invert=Yes", "FilterSize=3", "CornerRounding=0.5", "Alpha=2", "Holes=No", "Output=Trace", "PlaceImage=Yes", "",
        "-Outline", a, "RestoreDefaults", "Escape",
        "Outline", b,
        "-Outline", a, "Escape");
      var prompts = text.Split('\n').Where(l => l.StartsWith("Outline options")).ToList();
      string set = prompts[9];
      Assert.Contains("Detect=Dark  Threshold=0.4  Invert=Yes  FilterSize=3  CornerRounding=0.5  Alpha=2  Holes=No  Output=Trace  Width=0  PlaceImage=Yes", set);
      // Loaded by the next run; the defaults back; still saved after Escape and the interactive run.
      Assert.Equal(new[] { set, prompts[0], set }, prompts.Skip(10));
      // Only the first run and the interactive one added: traces and pictures, no outlines.
      Assert.Empty(On(doc, "Outline"));
      Assert.Equal(new[] { "0,0 10.58,5.29", "0,0 6,2" }, Boxes(On(doc, "Outline Image")));
      // The interactive run traced b inverted, sized from its resolution.
      Assert.Equal(new[] { "2,0 6,2" }, Boxes(On(doc, "Outline Trace").Where(o => o.Attributes.Name == Path.GetFileNameWithoutExtension(b) + " trace")));

      // Stored values that name no enum value fall back to the defaults.
      var s = OutlinePlugIn.Instance.Settings;
      s.SetInteger("Detect", 9);
      s.SetInteger("Output", -1);
      s.SetInteger("AIModel", 3);
      var o = OutlineOptions.Load();
      Assert.Equal((ShapeDetect.Auto, OutputKind.Outline, AIModel.Accurate, 2.0), (o.Core.Detect, o.Output, o.Model, o.Alpha));
    }

    [Fact]
    public void OutlinePictureTracesTheShownPartOfEachPicture()
    {
      var doc = new RhinoDoc();
      string a = Shapes(), d = Shapes();
      // 1 mm a pixel; the second shows a from 12.4 mm on, through the ring's right side.
      string text = Session.Run(doc, "Picture " + a + " 40", "Picture " + a + " 40 0.31 0 1 1", "Picture " + d + " 10",
        "OutlinePicture", "Alpha=0.5", "Holes=No", "Output=Both", "1",
        "OutlinePicture", "2",
        "OutlinePicture", "4", "Escape");
      var outline = On(doc, "Outline");
      Assert.Equal(new[] { "2,3 16,17", "24,4 36,16" }, Boxes(outline.Take(2)));
      Assert.Equal(new[] { "12.4,3 16,17", "24,4 36,16" }, Boxes(outline.Skip(2)));
      // The mask saw only the shown part.
      Assert.Contains(", 25.0% inside; 2 traced curve(s), 2 outline(s), Alpha=0.5.", text);
      Assert.Equal(5, On(doc, "Outline Trace").Count);
      // Object 4 is a curve.
      Assert.EndsWith("No objects that fit." + N + "Select pictures to outline ( Alpha=0.5  Holes=No  Output=Both ):" + N + "OutlinePicture: Cancel" + N, text);

      File.WriteAllText(d, "not a picture");
      text = Session.Run(doc, "OutlinePicture", "3");
      Assert.Contains("OutlinePicture: cannot read \"" + Path.GetFileName(d) + "\" (", text);
      Assert.EndsWith("OutlinePicture: Nothing" + N, text);
      Assert.Equal(12, doc.Objects.Count());

      // Output=Outline adds outlines and no trace.
      Session.Run(doc, "OutlinePicture", "Output=Outline", "1");
      Assert.Equal((5, 5), (On(doc, "Outline").Count, On(doc, "Outline Trace").Count));
    }

    [Fact]
    public void ImageLoaderGivesRgbaRowsFromTheTopAndTheDpi()
    {
      string p = Session.Png(3, 2, (x, y) => Color.FromArgb(255 - 60 * x, 10 * x + 1, 100 * y + 2, 50 + x + y), 150);
      var image = ImageLoader.Load(p, out double dpi);
      Assert.Equal(150, dpi, 1);
      Assert.Equal((3, 2), (image.Width, image.Height));
      Assert.Equal(Enumerable.Range(0, 6).SelectMany(i => new[] { 10 * (i % 3) + 1, 100 * (i / 3) + 2, 50 + i % 3 + i / 3, 255 - 60 * (i % 3) }.Select(v => (byte)v)), image.Pixels);
    }
  }
}
