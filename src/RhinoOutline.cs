/*
 * Outlines picture objects, meaning flat single-face surfaces whose bitmap texture file can be
 * found. For each picked picture, TryGetFrame finds where the image's corners land. PixelToWorld
 * turns that into a pixel-to-model transform, the image is loaded, and OutlineCommand.Compute
 * traces it. When the picture is cropped, the results are clipped to the face's boundary. Trace
 * and outline curves go to their own layers. Options are loaded first, changed through
 * command-line options, and saved after the pictures are processed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using RhinoOutline.Core;

namespace RhinoOutline
{
  public class OutlinePlugIn : PlugIn
  {
    /// <summary>
    /// Sets the static Instance when the plug-in is constructed.
    /// </summary>
    public OutlinePlugIn() { Instance = this; }

    public static OutlinePlugIn Instance { get; private set; }

    public override PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
  }

  public class OutlinePictureCommand : Command
  {
    public override string EnglishName => "OutlinePicture";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var options = OutlineOptions.Load();

      var go = new GetObject();
      go.SetCommandPrompt("Select pictures to outline");
      go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter;
      // Only objects that pass every picture check in TryGetFrame can be picked; the reason for a
      // failed check is dropped here.
      go.SetCustomGeometryFilter((obj, geom, ci) => TryGetFrame(doc, obj, out _, out _));
      go.GroupSelect = true;
      go.SubObjectSelect = false;
      go.EnablePreSelect(true, true);
      while (true)
      {
        go.ClearCommandOptions();
        var alphaOpt = new OptionDouble(options.Alpha, true, 0.0);
        int ia = go.AddOptionDouble("Alpha", ref alphaOpt, "Alpha radius in model units, 0 = automatic");
        var holesOpt = new OptionToggle(options.Core.KeepHoles, "No", "Yes");
        int ih = go.AddOptionToggle("Holes", ref holesOpt);
        int io = go.AddOptionEnumList("Output", options.Output);

        // At least one object, with no upper limit.
        var res = go.GetMultiple(1, 0);
        if (res == GetResult.Option)
        {
          int idx = go.Option().Index;
          // The option's lower bound is 0, which means the alpha is chosen automatically.
          if (idx == ia) options.Alpha = alphaOpt.CurrentValue;
          else if (idx == ih) options.Core.KeepHoles = holesOpt.CurrentValue;
          else if (idx == io) options.Output = (OutputKind)go.Option().CurrentListOptionIndex;
          // After an option change the prompt repeats with preselection turned off.
          go.EnablePreSelect(false, true);
          continue;
        }
        if (res != GetResult.Object) return go.CommandResult();

        var newObjects = new List<Guid>();
        int done = 0;
        for (int p = 0; p < go.ObjectCount; p++)
        {
          var rhinoObject = go.Object(p).Object();
          if (!TryGetFrame(doc, rhinoObject, out PictureFrame frame, out string problem))
          {
            RhinoApp.WriteLine("OutlinePicture: skipped an object, " + problem + ".");
            continue;
          }
          RgbaImage image;
          // An image that cannot be read is reported and skipped, and the remaining pictures are
          // still processed.
          try { image = ImageLoader.Load(frame.ImagePath, out _); }
          catch (Exception ex) { RhinoApp.WriteLine("OutlinePicture: cannot read \"" + Path.GetFileName(frame.ImagePath) + "\" (" + ex.Message + ")."); continue; }

          double unitsPerPixel;
          var world = PixelToWorld(frame, image, out unitsPerPixel);
          string name = string.IsNullOrEmpty(rhinoObject.Attributes.Name) ? Path.GetFileNameWithoutExtension(frame.ImagePath) : rhinoObject.Attributes.Name;

          // Where the picture is cropped, restrict the result to the part of the image that is shown.
          ClipRegion clip = null;
          List<Curve> outer = null, hole = null;
          if (frame.Cropped)
          {
            // The crop curves are in model space, so the inverse transform maps them into image
            // pixels. Failing either step skips the picture.
            if (!world.TryGetInverse(out Transform toPixels) || !CropLoops(frame.Face, out outer, out hole))
            {
              RhinoApp.WriteLine("OutlinePicture: skipped " + name + ", its crop boundary could not be read.");
              continue;
            }
            clip = new ClipRegion();
            foreach (var loop in outer.Concat(hole))
              clip.Polygons.Add(PixelPolygon(loop, toPixels));
          }

          var engine = new OutlineEngine(image);
          // The clip is set only for this computation and cleared afterwards, so the next picture
          // does not inherit it.
          options.Core.Clip = clip;
          OutlineCommand.Compute(engine, options, world, unitsPerPixel, out var paths, out var outlines);
          options.Core.Clip = null;
          if (clip != null)
          {
            var cropPlane = new Plane(frame.Origin, frame.Right, frame.Up);
            // The curves are trimmed again in model space against the exact crop curves; outer[0]
            // is the single outer loop that CropLoops requires.
            paths = ClipToCrop(paths, outer[0], hole, cropPlane, doc.ModelAbsoluteTolerance);
            outlines = ClipToCrop(outlines, outer[0], hole, cropPlane, doc.ModelAbsoluteTolerance);
          }

          if (options.Output != OutputKind.Outline)
          {
            var attr = new ObjectAttributes { LayerIndex = OutlineCommand.Layer(doc, OutlineCommand.TraceLayer, Color.FromArgb(90, 90, 90)), Name = name + " trace" };
            // Each picture's trace curves get a new group of their own.
            attr.AddToGroup(doc.Groups.Add());
            foreach (var path in paths) doc.Objects.AddCurve(path, attr);
          }
          if (options.Output != OutputKind.Trace)
          {
            var attr = new ObjectAttributes { LayerIndex = OutlineCommand.Layer(doc, OutlineCommand.OutlineLayer, Color.FromArgb(220, 30, 40)), Name = name + " outline" };
            foreach (var outline in outlines) newObjects.Add(doc.Objects.AddCurve(outline, attr));
          }

          // AutoAlpha is in pixels and is converted to model units: 4 pixels at 0.5 units per
          // pixel reports 2.
          string alphaReport = options.Alpha > 0.0 ? OutlineCommand.Format(options.Alpha) : "Auto (" + OutlineCommand.Format(engine.AutoAlpha * unitsPerPixel) + ")";
          RhinoApp.WriteLine("OutlinePicture: " + Path.GetFileName(frame.ImagePath) + ": " + engine.Mask.Description + "; " + string.Format("{0} traced curve(s), {1} outline(s), Alpha={2}.", paths.Count, outlines.Count, alphaReport));
          done++;
        }
        options.Save();
        doc.Objects.UnselectAll();
        foreach (var id in newObjects) doc.Objects.Select(id);
        doc.Views.Redraw();
        // Success only if at least one picture was outlined.
        return done > 0 ? Result.Success : Result.Nothing;
      }
    }

    /// <summary>
    /// Origin is where texture point (0,0) lands on the face; Right and Up reach texture points
    /// (1,0) and (0,1).
    /// </summary>
    internal struct PictureFrame
    {
      public string ImagePath;
      public Point3d Origin;
      public Vector3d Right;
      public Vector3d Up;
      public BrepFace Face;
      public bool Cropped;
    }

    /// <summary>
    /// Pixel x runs along Right and pixel y runs down from the top edge (Origin + Up), so pixel
    /// (0,0) maps to Origin + Up and (Width, Height) to Origin + Right. The third column is the
    /// unit normal, which keeps the matrix invertible. unitsPerPixel uses the horizontal step:
    /// Right of length 10 over 200 pixels gives 0.05.
    /// </summary>
    internal static Transform PixelToWorld(PictureFrame frame, RgbaImage image, out double unitsPerPixel)
    {
      var du = frame.Right / image.Width;
      var dv = -frame.Up / image.Height;
      var normal = Vector3d.CrossProduct(frame.Right, frame.Up);
      normal.Unitize();
      var o = frame.Origin + frame.Up;
      var xform = Transform.Identity;
      xform.M00 = du.X; xform.M01 = dv.X; xform.M02 = normal.X; xform.M03 = o.X;
      xform.M10 = du.Y; xform.M11 = dv.Y; xform.M12 = normal.Y; xform.M13 = o.Y;
      xform.M20 = du.Z; xform.M21 = dv.Z; xform.M22 = normal.Z; xform.M23 = o.Z;
      unitsPerPixel = du.Length;
      return xform;
    }

    /// <summary>Reads the face's loops as the crop's outer boundary and its holes.</summary>
    internal static bool CropLoops(BrepFace face, out List<Curve> outer, out List<Curve> inner)
    {
      // Fails if any loop cannot become a closed curve, and succeeds only with exactly one outer
      // loop.
      outer = new List<Curve>();
      inner = new List<Curve>();
      foreach (var loop in face.Loops)
      {
        var curve = loop.To3dCurve();
        if (curve == null || !curve.IsClosed) return false;
        (loop.LoopType == BrepLoopType.Outer ? outer : inner).Add(curve);
      }
      return outer.Count == 1;
    }

    /// <summary>Reads a closed boundary as a polygon in image pixels, keeping its point order.</summary>
    internal static Vec2[] PixelPolygon(Curve loop, Transform toPixels)
    {
      var pixels = loop.DuplicateCurve();
      pixels.Transform(toPixels);
      var points = new List<Point3d>();
      if (pixels.TryGetPolyline(out Polyline polyline)) points.AddRange(polyline);
      else
      {
        // Since the curve is in pixels, the 0.05 tolerances are fractions of a pixel; dividing
        // into 400 points is the last resort.
        var rebuilt = pixels.ToPolyline(0.05, 0.05, 0.0, 0.0);
        if (rebuilt != null) for (int i = 0; i < rebuilt.PointCount; i++) points.Add(rebuilt.Point(i));
        else points.AddRange(pixels.DivideByCount(400, true).Select(t => pixels.PointAt(t)));
      }
      return points.Select(p => new Vec2(p.X, p.Y)).ToArray();
    }

    /// <summary>Keeps the parts of the curves that lie within the crop boundary and outside its holes.</summary>
    internal static List<Curve> ClipToCrop(List<Curve> curves, Curve outer, List<Curve> inner, Plane plane, double tolerance)
    {
      var clipped = new List<Curve>();
      foreach (var curve in curves)
      {
        // The orientation is read before clipping so the pieces can be given it back afterwards.
        var orientation = curve.ClosedCurveOrientation(plane.ZAxis);
        var cut = Curve.CreateBooleanIntersection(curve, outer, tolerance);
        if (cut == null || cut.Length == 0)
        {
          // Without an intersection result, a curve whose start is not outside the boundary is kept as it is.
          var containment = outer.Contains(curve.PointAtStart, plane, tolerance);
          // A null result keeps the curve unchanged, while an empty result keeps it only if its
          // start is not outside.
          if (cut == null || containment != PointContainment.Outside) clipped.Add(curve);
          continue;
        }
        var pieces = cut.ToList();
        foreach (var hole in inner)
          pieces = pieces.SelectMany(p => Curve.CreateBooleanDifference(p, hole, tolerance) ?? new[] { p }).ToList();
        // Restore each piece's orientation from how deeply it is nested among the others.
        foreach (var p in pieces)
        {
          // A piece inside an even number of other pieces keeps the original orientation; one
          // inside an odd number, such as a hole left within a clipped outline, is reversed.
          int around = pieces.Count(q => !ReferenceEquals(q, p) && q.Contains(p.PointAtStart, plane, tolerance) == PointContainment.Inside);
          var wanted = around % 2 == 0 ? orientation : orientation == CurveOrientation.Clockwise ? CurveOrientation.CounterClockwise : CurveOrientation.Clockwise;
          if (p.ClosedCurveOrientation(plane.ZAxis) != wanted) p.Reverse();
          clipped.Add(p);
        }
      }
      return clipped;
    }

    internal static bool TryGetFrame(RhinoDoc doc, RhinoObject obj, out PictureFrame frame, out string problem)
    {
      frame = new PictureFrame();
      problem = null;
      // Accepts a Brep or a Surface converted to one, and needs exactly one face.
      var brep = obj?.Geometry as Brep ?? (obj?.Geometry as Surface)?.ToBrep();
      if (brep == null || brep.Faces.Count != 1) { problem = "it is not a picture"; return false; }
      var texture = obj.GetMaterial(true)?.GetTexture(TextureType.Bitmap);
      var fileName = texture?.FileName;
      if (string.IsNullOrEmpty(fileName)) { problem = "it has no picture texture"; return false; }
      var path = Rhino.Render.Utilities.FindFile(doc, fileName, true);
      if (string.IsNullOrEmpty(path) || !File.Exists(path)) { problem = "its image \"" + Path.GetFileName(fileName) + "\" was not found"; return false; }
      var face = brep.Faces[0];
      if (!face.IsPlanar(doc.ModelAbsoluteTolerance)) { problem = "the picture is not flat"; return false; }
      var u = face.Domain(0);
      var v = face.Domain(1);
      var p00 = face.PointAt(u.Min, v.Min);
      var p10 = face.PointAt(u.Max, v.Min);
      var p01 = face.PointAt(u.Min, v.Max);
      var p11 = face.PointAt(u.Max, v.Max);
      // Checks that the four corners form a parallelogram, within 1e-6 of the diagonal length and
      // at least 1e-6.
      if ((p10 + (p01 - p00)).DistanceTo(p11) > 1e-6 * Math.Max(1.0, p00.DistanceTo(p11)))
      { problem = "the picture frame is not a parallelogram"; return false; }
      if ((p10 - p00).IsTiny() || (p01 - p00).IsTiny()) { problem = "the picture has no size"; return false; }
      var xf = texture.UvwTransform;
      double a = xf.M00, b = xf.M01, cx = xf.M03, c = xf.M10, d = xf.M11, dy = xf.M13;
      double det = a * d - b * c;
      // Solves the texture mapping [a b; c d]·(s,t) + (cx,dy) = (iu,iv) by Cramer's rule, where s
      // and t are fractions along the face's two sides. With a = d = 2 and no offset, texture
      // point (1,0) gives s = 0.5, halfway across. It is only called after det has been checked
      // below.
      Point3d ImagePoint(double iu, double iv)
      {
        double s = (d * (iu - cx) - b * (iv - dy)) / det;
        double t = (a * (iv - dy) - c * (iu - cx)) / det;
        return p00 + s * (p10 - p00) + t * (p01 - p00);
      }
      if (Math.Abs(det) < 1e-12) { problem = "its picture mapping cannot be read"; return false; }
      bool uncropped = Math.Abs(a - 1) < 1e-9 && Math.Abs(b) < 1e-9 && Math.Abs(cx) < 1e-9
                    && Math.Abs(c) < 1e-9 && Math.Abs(d - 1) < 1e-9 && Math.Abs(dy) < 1e-9;
      frame.ImagePath = path;
      frame.Origin = ImagePoint(0, 0);
      frame.Right = ImagePoint(1, 0) - frame.Origin;
      frame.Up = ImagePoint(0, 1) - frame.Origin;
      frame.Face = face;
      // A trimmed face or any non-identity texture mapping counts as cropped.
      frame.Cropped = !face.IsSurface || !uncropped;
      return true;
    }
  }
}
