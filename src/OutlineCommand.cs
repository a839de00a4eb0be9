/*
 * Implements a Rhino command that loads an image, runs an outline engine on it and adds the
 * resulting curves to the document in model units. RunCommand gets a path from a dialog
 * (interactive) or the command line, loads the image and its dpi, and restores saved options. In a
 * non-interactive run, an option loop recomputes and previews the result after every change. The
 * final Compute, AddToDocument, options Save and Report then run in that order. A static cache
 * keeps the last neural probability map between runs, keyed on the image object and model, and
 * OutlineOptions persists its settings through the plug-in's settings store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using RhinoOutline.Core;
using RhinoOutline.Segmentation;

namespace RhinoOutline
{
    /// <summary>The -Outline command: open an image, trace its shape, and add the result to the document.</summary>
    public class OutlineCommand : Command
    {
        internal const string OutlineLayer = "Outline";
        internal const string TraceLayer = "Outline Trace";
        const string ImageLayer = "Outline Image";

        /// <summary>
        /// The command name reuses the layer-name constant, so changing OutlineLayer renames both
        /// the command and the outline layer.
        /// </summary>
        public override string EnglishName { get { return OutlineLayer; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Both pickers return null when the user cancels or the file does not exist, which
            // ends the command as cancelled.
            string path = mode == RunMode.Interactive ? PickFile() : AskFile();
            if (path == null) return Result.Cancel;

            double dpi;
            RgbaImage image;
            // The dpi reported by the loader only matters when Width is 0, where it sets the pixel
            // size in model units; any load exception ends the command with a message and Failure.
            try { image = ImageLoader.Load(path, out dpi); }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Outline: cannot read \"" + Path.GetFileName(path) + "\" (" + ex.Message + ").");
                return Result.Failure;
            }

            var options = OutlineOptions.Load();
            var engine = new OutlineEngine(image);

            // Only non-interactive runs show the option prompt; an interactive run uses the saved
            // options unchanged.
            if (mode != RunMode.Interactive)
            {
                Result r = RunOptionsLoop(doc, engine, options, dpi);
                if (r != Result.Success) return r;
            }

            List<Curve> trace, outline;
            Compute(engine, options, doc, dpi, out trace, out outline);
            AddToDocument(doc, path, image, options, dpi, trace, outline);
            // Options are saved only after the curves are added, so a cancelled option loop
            // returns earlier and its changes are not persisted.
            options.Save();
            Report(doc, path, engine, options, dpi, trace.Count, outline.Count);

            if (mode == RunMode.Interactive)
                RhinoApp.WriteLine("Outline: run -Outline to change the detection, alpha, size or output.");
            return Result.Success;
        }

        static string PickFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select an image to outline",
                Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files (*.*)|*.*"
            };
            if (!dialog.ShowOpenDialog() || !File.Exists(dialog.FileName)) return null;
            return dialog.FileName;
        }

        static string AskFile()
        {
            var gs = new GetString();
            gs.SetCommandPrompt("Image file to outline");
            if (gs.Get() != GetResult.String) return null;
            // Whitespace is trimmed before the quotes, so a pasted quoted path with spaces around
            // it still resolves; the null-conditional keeps a null result from throwing before the
            // empty check.
            string path = gs.StringResult()?.Trim().Trim('"');
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                RhinoApp.WriteLine("Outline: the file was not found.");
                return null;
            }
            return path;
        }

        // The options prompt. Computing redraws a preview curve, so the image can be seen while the options are changed.
        Result RunOptionsLoop(RhinoDoc doc, OutlineEngine engine, OutlineOptions o, double dpi)
        {
            // The conduit shows curves without adding them to the document, and the finally block
            // always turns it off again.
            var preview = new PreviewConduit();
            bool zoomed = false;
            try
            {
                while (true)
                {
                    List<Curve> trace, outline;
                    Compute(engine, o, doc, dpi, out trace, out outline);
                    // An Outline output shows no trace curves, a Trace output shows no outline
                    // curves, and any other output kind shows both.
                    preview.Set(o.Output == OutputKind.Outline ? new List<Curve>() : trace,
                                o.Output == OutputKind.Trace ? new List<Curve>() : outline,
                                ImageFrame(engine.Image, UnitsPerPixel(doc, engine.Image, o, dpi)));
                    preview.Enabled = true;
                    // The view is zoomed only on the first pass, so later recomputes leave the
                    // user's view alone.
                    if (!zoomed) { doc.Views.ActiveView?.ActiveViewport.ZoomBoundingBox(preview.Bounds); zoomed = true; }
                    doc.Views.Redraw();
                    RhinoApp.WriteLine(Summary(doc, engine, o, dpi, trace.Count, outline.Count));

                    var go = new GetOption();
                    go.SetCommandPrompt("Outline options. Press Enter when done");
                    go.AcceptNothing(true);
                    int iDetect = go.AddOptionEnumList("Detect", o.Core.Detect);
                    // The model option exists only while Detect is AI; otherwise its index stays
                    // -1, which no option index matches.
                    int iAi = o.Core.Detect == ShapeDetect.AI ? go.AddOptionEnumList("AIModel", o.Model) : -1;
                    var threshold = new OptionDouble(o.Core.Threshold, 0, 1);
                    int iThreshold = go.AddOptionDouble("Threshold", ref threshold, "Threshold, higher includes more pixels (0 to 1)");
                    var invert = new OptionToggle(o.Core.Invert, "No", "Yes");
                    int iInvert = go.AddOptionToggle("Invert", ref invert);
                    var filter = new OptionInteger(o.Core.FilterSize, 0, 1000000);
                    int iFilter = go.AddOptionInteger("FilterSize", ref filter, "Ignore speckles up to this many pixels");
                    var round = new OptionDouble(o.Core.CornerRounding, 0, 1.3334);
                    int iRound = go.AddOptionDouble("CornerRounding", ref round, "Corner rounding, 0 = sharp polygon");
                    // This OptionDouble form sets only a lower limit of 0, which means automatic
                    // for Alpha and Width.
                    var alpha = new OptionDouble(o.Alpha, true, 0);
                    int iAlpha = go.AddOptionDouble("Alpha", ref alpha, "Alpha radius in model units, 0 = automatic");
                    var holes = new OptionToggle(o.Core.KeepHoles, "No", "Yes");
                    int iHoles = go.AddOptionToggle("Holes", ref holes);
                    int iOutput = go.AddOptionEnumList("Output", o.Output);
                    var width = new OptionDouble(o.Width, true, 0);
                    int iWidth = go.AddOptionDouble("Width", ref width, "Image width in model units, 0 = from the image resolution");
                    var place = new OptionToggle(o.PlaceImage, "No", "Yes");
                    int iPlace = go.AddOptionToggle("PlaceImage", ref place);
                    int iDefaults = go.AddOption("RestoreDefaults");

                    GetResult r = go.Get();
                    // Enter (nothing) accepts the current options; Escape or any other result
                    // cancels, and nothing is added.
                    if (r == GetResult.Nothing) return Result.Success;
                    if (r != GetResult.Option) return Result.Cancel;

                    // Each branch edits o in place and the loop then recomputes. RestoreDefaults
                    // copies fresh defaults into the same object, so RunCommand sees the reset
                    // values through its own reference.
                    int index = go.Option().Index;
                    if (index == iDetect) o.Core.Detect = (ShapeDetect)go.Option().CurrentListOptionIndex;
                    else if (index == iAi) o.Model = (AIModel)go.Option().CurrentListOptionIndex;
                    else if (index == iThreshold) o.Core.Threshold = threshold.CurrentValue;
                    else if (index == iInvert) o.Core.Invert = invert.CurrentValue;
                    else if (index == iFilter) o.Core.FilterSize = filter.CurrentValue;
                    else if (index == iRound) o.Core.CornerRounding = round.CurrentValue;
                    else if (index == iAlpha) o.Alpha = alpha.CurrentValue;
                    else if (index == iHoles) o.Core.KeepHoles = holes.CurrentValue;
                    else if (index == iOutput) o.Output = (OutputKind)go.Option().CurrentListOptionIndex;
                    else if (index == iWidth) o.Width = width.CurrentValue;
                    else if (index == iPlace) o.PlaceImage = place.CurrentValue;
                    else if (index == iDefaults) { o = CopyInto(o, new OutlineOptions()); }
                }
            }
            finally
            {
                preview.Enabled = false;
                doc.Views.Redraw();
            }
        }

        // Copy the settings that should be remembered into an existing OutlineOptions (all public and settings-safe).
        static OutlineOptions CopyInto(OutlineOptions target, OutlineOptions source)
        {
            // The Core object itself is assigned rather than copied, so target and source share
            // one OutlineSettings afterwards.
            target.Core = source.Core;
            target.Alpha = source.Alpha;
            target.Width = source.Width;
            target.Output = source.Output;
            target.PlaceImage = source.PlaceImage;
            target.Model = source.Model;
            return target;
        }

        // One image pixel measured in model units, given the image width or the image resolution.
        static double UnitsPerPixel(RhinoDoc doc, RgbaImage image, OutlineOptions o, double dpi)
        {
            // For example, a Width of 200 for a 400-pixel-wide image gives 0.5 units per pixel.
            // Otherwise a pixel is 1/dpi inch converted to model units, so 72 dpi in a millimetre
            // document gives 25.4/72 ≈ 0.353 mm.
            if (o.Width > 0) return o.Width / image.Width;
            return RhinoMath.UnitScale(UnitSystem.Inches, doc.ModelUnitSystem) / dpi;
        }

        // Compute the trace and the outline in model units.
        static void Compute(OutlineEngine engine, OutlineOptions o, RhinoDoc doc, double dpi, out List<Curve> trace, out List<Curve> outline)
        {
            double unitsPerPixel = UnitsPerPixel(doc, engine.Image, o, dpi);
            // The pixel-to-model transform is built from the image height and the pixel size.
            Compute(engine, o, CurveBuilder.ImageToWorld(engine.Image.Height, unitsPerPixel), unitsPerPixel, out trace, out outline);
        }

        internal static void Compute(OutlineEngine engine, OutlineOptions o, Transform xf, double unitsPerPixel, out List<Curve> trace, out List<Curve> outline)
        {
            // Alpha is given in model units but the engine works in pixels: 5 mm at 0.5 mm per
            // pixel becomes 10 pixels, and 0 stays 0 for automatic.
            o.Core.AlphaPixels = o.Alpha > 0 ? o.Alpha / unitsPerPixel : 0;

            // The probability map goes into the settings only for this update and is cleared
            // afterwards, so the saved and reused options never hold the array. It is null when
            // the network failed.
            if (o.Core.Detect == ShapeDetect.AI && o.Core.Probability == null)
            {
                o.Core.Probability = AIProbability(engine.Image, o.Model);
                engine.Update(o.Core);
                o.Core.Probability = null;
            }
            else
            {
                engine.Update(o.Core);
            }

            // The path curves stay in pixel space because LoopCurve builds each loop from them
            // before the loop is transformed.
            List<Curve> pathCurves = engine.Trace.Paths.Select(CurveBuilder.PathCurve).ToList();

            outline = new List<Curve>();
            foreach (OutlineLoop loop in engine.Loops)
            {
                var curve = CurveBuilder.LoopCurve(loop, engine.Triangulation, pathCurves);
                curve.Transform(xf);
                CurveOrientation wanted = loop.IsHole ? CurveOrientation.Clockwise : CurveOrientation.CounterClockwise;
                // Orientation is judged against a normal built from the transformed X axis and the
                // negated transformed Y axis. Outer loops are forced counter-clockwise and holes
                // clockwise about it, and a curve is reversed when it disagrees.
                Vector3d normal = Vector3d.CrossProduct(xf * Vector3d.XAxis, -(xf * Vector3d.YAxis));
                if (curve.ClosedCurveOrientation(normal) != wanted) curve.Reverse();
                outline.Add(curve);
            }

            trace = new List<Curve>(pathCurves.Count);
            foreach (Curve c in pathCurves)
            {
                // Each trace curve is duplicated so the transform does not alter the shared
                // pixel-space path curves.
                Curve t = c.DuplicateCurve();
                t.Transform(xf);
                trace.Add(t);
            }
        }

        /// <summary>
        /// The cache lives for the whole session, across command runs. Because it keys on object
        /// identity, reloading the same file creates a new image object and reruns the network.
        /// </summary>
        static byte[] aiProbability;
        static RgbaImage aiImage;
        static AIModel aiModel;

        // The neural shape, computed once per image and model.
        static byte[] AIProbability(RgbaImage image, AIModel model)
        {
            // A cached null does not count as a hit, so a failed network is tried again on the
            // next call.
            if (ReferenceEquals(image, aiImage) && model == aiModel && aiProbability != null) return aiProbability;
            RhinoApp.WriteLine(string.Format("Outline: running the {0} segmentation network...", model));
            try { aiProbability = NeuralSegmenter.Probability(image, model); }
            catch (Exception ex) { RhinoApp.WriteLine("Outline: the segmentation network failed (" + ex.Message + ")."); aiProbability = null; }
            if (aiProbability == null) RhinoApp.WriteLine("Outline: no segmentation network, using Detect=Auto instead.");
            // The key is recorded even after a failure, alongside a null result.
            aiImage = image;
            aiModel = model;
            return aiProbability;
        }

        // Closed polyline around the image, in model units, used for the preview extents.
        static Polyline ImageFrame(RgbaImage image, double scale)
        {
            // The frame spans from the world origin to the scaled image size in XY, the same
            // rectangle the picture frame later fills.
            double w = image.Width * scale;
            double h = image.Height * scale;
            return new Polyline(new[]
            {
                Point3d.Origin,
                new Point3d(w, 0, 0),
                new Point3d(w, h, 0),
                new Point3d(0, h, 0),
                Point3d.Origin
            });
        }

        // Add the trace and the outline to the document, and optionally the image behind them.
        void AddToDocument(RhinoDoc doc, string path, RgbaImage image, OutlineOptions o, double dpi,
                           List<Curve> trace, List<Curve> outline)
        {
            // Clearing the selection first leaves only the new outline curves selected when the
            // command ends.
            doc.Objects.UnselectAll();
            string name = Path.GetFileNameWithoutExtension(path);

            // Trace curves are added only when the output is not Outline and there is something to
            // add; all of them share one new group.
            if (o.Output != OutputKind.Outline && trace.Count > 0)
            {
                var attributes = new ObjectAttributes { LayerIndex = Layer(doc, TraceLayer, System.Drawing.Color.FromArgb(90, 90, 90)), Name = name + " trace" };
                attributes.AddToGroup(doc.Groups.Add());
                foreach (Curve c in trace) doc.Objects.AddCurve(c, attributes);
            }

            // Outline curves are not grouped, and each one is selected as it is added.
            if (o.Output != OutputKind.Trace)
            {
                var attributes = new ObjectAttributes { LayerIndex = Layer(doc, OutlineLayer, System.Drawing.Color.FromArgb(220, 30, 40)), Name = name + " outline" };
                foreach (Curve c in outline)
                {
                    Guid id = doc.Objects.AddCurve(c, attributes);
                    doc.Objects.Select(id);
                }
            }

            if (o.PlaceImage)
            {
                double scale = UnitsPerPixel(doc, image, o, dpi);
                // The picture frame is created on the current layer, so the image layer is made
                // current only for that call and the previous layer is then restored.
                int previous = doc.Layers.CurrentLayerIndex;
                doc.Layers.SetCurrentLayerIndex(Layer(doc, ImageLayer, System.Drawing.Color.FromArgb(160, 160, 160)), true);
                // The frame is placed on world XY at the origin with the scaled image size, so it
                // lines up under the curves.
                doc.Objects.AddPictureFrame(Plane.WorldXY, path, false, image.Width * scale, image.Height * scale, true, false);
                doc.Layers.SetCurrentLayerIndex(previous, true);
            }

            doc.Views.Redraw();
        }

        internal static int Layer(RhinoDoc doc, string name, System.Drawing.Color color)
        {
            // The layer is looked up by full path; a layer that already exists keeps its own
            // colour, and a new top-level layer is added only when the lookup returns a negative
            // index.
            int index = doc.Layers.FindByFullPath(name, -1);
            if (index >= 0) return index;
            return doc.Layers.Add(new Layer { Name = name, Color = color });
        }

        static string Summary(RhinoDoc doc, OutlineEngine engine, OutlineOptions o, double dpi, int traceCount, int outlineCount)
        {
            double unitsPerPixel = UnitsPerPixel(doc, engine.Image, o, dpi);
            string units = doc.GetUnitSystemName(true, false, true, false);
            // With automatic alpha, the engine's pixel value is converted to model units, so the
            // user sees the radius that was actually used.
            string alpha = o.Alpha > 0 ? "Alpha=" + Format(o.Alpha) + " " + units
                                       : "Alpha=Auto (" + Format(engine.AutoAlpha * unitsPerPixel) + " " + units + ")";
            return string.Format("Outline: {0}; {1} traced curve(s), {2} outline(s), {3}, ",
                                 engine.Mask.Description, traceCount, outlineCount, alpha)
                 + "size " + Format(engine.Image.Width * unitsPerPixel) + " x " + Format(engine.Image.Height * unitsPerPixel) + " " + units + ".";
        }

        void Report(RhinoDoc doc, string path, OutlineEngine engine, OutlineOptions o, double dpi, int traceCount, int outlineCount)
        {
            RhinoApp.WriteLine(string.Format("Outline: {0} ({1} x {2} px)", Path.GetFileName(path), engine.Image.Width, engine.Image.Height));
            RhinoApp.WriteLine(Summary(doc, engine, o, dpi, traceCount, outlineCount));
        }

        internal static string Format(double v)
        {
            // Values of 100 or more get at most one decimal, smaller ones at most three, always
            // with a '.' separator: 1234.56 prints as "1234.6" and 0.35277 as "0.353".
            return v.ToString(v >= 100 ? "0.#" : "0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The preview drawn while the options are being edited.</summary>
        sealed class PreviewConduit : DisplayConduit
        {
            /// <summary>
            /// Set replaces these lists with the caller's lists rather than copying them.
            /// </summary>
            List<Curve> trace = new List<Curve>();
            List<Curve> outline = new List<Curve>();
            Polyline frame;
            public BoundingBox Bounds { get; private set; } = BoundingBox.Empty;

            public void Set(List<Curve> traceCurves, List<Curve> outlineCurves, Polyline imageFrame)
            {
                trace = traceCurves;
                outline = outlineCurves;
                frame = imageFrame;
                // The bounds come from the image frame alone, not from the curves.
                Bounds = new BoundingBox(imageFrame);
            }

            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                // Adding the frame bounds to the scene extents keeps the preview from being
                // clipped by the view's near and far planes.
                e.IncludeBoundingBox(Bounds);
            }

            protected override void DrawOverlay(DrawEventArgs e)
            {
                if (frame != null) e.Display.DrawPolyline(frame, System.Drawing.Color.FromArgb(170, 170, 170));
                foreach (Curve c in trace) e.Display.DrawCurve(c, System.Drawing.Color.FromArgb(40, 90, 210), 1);
                foreach (Curve c in outline) e.Display.DrawCurve(c, System.Drawing.Color.FromArgb(220, 30, 40), 3);
            }
        }
    }

    /// <summary>The settings of the traced result, saved with the Rhino settings.</summary>
    sealed class OutlineOptions
    {
        /// <summary>
        /// Alpha and Width default to 0 (automatic and from-dpi), and Output defaults to its enum's
        /// zero value.
        /// </summary>
        public OutlineSettings Core = new OutlineSettings();
        public double Alpha;
        public double Width;
        public OutputKind Output;
        public bool PlaceImage;
        public Segmentation.AIModel Model = Segmentation.AIModel.Accurate;

        public static OutlineOptions Load()
        {
            var o = new OutlineOptions();
            PersistentSettings s = OutlinePlugIn.Instance.Settings;
            o.Core.Detect = (ShapeDetect)s.GetInteger("Detect", (int)o.Core.Detect);
            o.Core.Threshold = s.GetDouble("Threshold", o.Core.Threshold);
            o.Core.Invert = s.GetBool("Invert", o.Core.Invert);
            o.Core.FilterSize = s.GetInteger("FilterSize", o.Core.FilterSize);
            o.Core.CornerRounding = s.GetDouble("CornerRounding", o.Core.CornerRounding);
            o.Core.KeepHoles = s.GetBool("Holes", o.Core.KeepHoles);
            o.Alpha = s.GetDouble("Alpha", o.Alpha);
            o.Width = s.GetDouble("Width", o.Width);
            o.Output = (OutputKind)s.GetInteger("Output", (int)o.Output);
            o.PlaceImage = s.GetBool("PlaceImage", o.PlaceImage);
            o.Model = (Segmentation.AIModel)s.GetInteger("AIModel", (int)o.Model);
            // Stored integers are cast to enums without checks, so values that match no member
            // fall back to defaults here; the numeric settings are not range-checked.
            if (!Enum.IsDefined(typeof(ShapeDetect), o.Core.Detect)) o.Core.Detect = ShapeDetect.Auto;
            if (!Enum.IsDefined(typeof(OutputKind), o.Output)) o.Output = OutputKind.Outline;
            if (!Enum.IsDefined(typeof(Segmentation.AIModel), o.Model)) o.Model = Segmentation.AIModel.Accurate;
            return o;
        }

        public void Save()
        {
            PersistentSettings s = OutlinePlugIn.Instance.Settings;
            // Keys must match those in Load; KeepHoles is stored as "Holes" and Model as
            // "AIModel".
            s.SetInteger("Detect", (int)Core.Detect);
            s.SetDouble("Threshold", Core.Threshold);
            s.SetBool("Invert", Core.Invert);
            s.SetInteger("FilterSize", Core.FilterSize);
            s.SetDouble("CornerRounding", Core.CornerRounding);
            s.SetBool("Holes", Core.KeepHoles);
            s.SetDouble("Alpha", Alpha);
            s.SetDouble("Width", Width);
            s.SetInteger("Output", (int)Output);
            s.SetBool("PlaceImage", PlaceImage);
            s.SetInteger("AIModel", (int)Model);
        }
    }
}
