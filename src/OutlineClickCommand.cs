/*
 * Lets the user outline one object in a picture object by clicking on it. Each click is mapped
 * into the picture's pixel space and kept with its world point. The network turns all clicks so
 * far into a list of candidate masks, and the chosen mask is traced into outline curves. Those
 * curves are clipped to a cropped picture's trim and previewed through a display conduit. Undo
 * reruns the network on the remaining clicks, while Larger and Smaller only change which mask is
 * traced. Enter adds the last outline to the document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoOutline.Core;
using RhinoOutline.Segmentation;

namespace RhinoOutline {
    /// Picks an object in a picture out of its background: every click is a point on the
    /// object, the segmentation network finds the object the clicks lie on, and its outline is
    /// shown over the viewports. Undo removes the last click, while Larger and Smaller move
    /// between the bigger and smaller objects the network offers. Enter keeps the outline.
    public class OutlineClickCommand : Command {
        public override string EnglishName { get { return "OutlineClick"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
            GetObject pick = new GetObject();
            pick.SetCommandPrompt("Select a picture");
            pick.GeometryFilter = ObjectType.Surface | ObjectType.Brep;
            // Only objects that are pictures can be picked.
            pick.SetCustomGeometryFilter((o, g, ci) => OutlinePictureCommand.TryGetFrame(doc, o, out _, out _));
            pick.SubObjectSelect = false;
            // Anything other than a picked object, such as Escape, ends the command with the
            // getter's own result.
            if (pick.Get() != GetResult.Object) return pick.CommandResult();
            RhinoObject rhinoObject = pick.Object(0).Object();
            // The filter already admitted only pictures; this call is repeated to get the frame
            // data, or a reason to report.
            if (!OutlinePictureCommand.TryGetFrame(doc, rhinoObject, out OutlinePictureCommand.PictureFrame frame, out string reason)) {
                RhinoApp.WriteLine("OutlineClick: " + reason + ".");
                return Result.Failure;
            }
            RgbaImage picture;
            try { picture = ImageLoader.Load(frame.ImagePath, out _); } catch (Exception ex) {
                RhinoApp.WriteLine("OutlineClick: cannot read \"" + Path.GetFileName(frame.ImagePath) + "\" (" + ex.Message + ").");
                return Result.Failure;
            }
            Transform pixelToWorld = OutlinePictureCommand.PixelToWorld(frame, picture, out double unitsPerPixel);
            // Clicks are measured in pixels through the inverse, so without one the command cannot
            // go on.
            if (!pixelToWorld.TryGetInverse(out Transform worldToPixel)) return Result.Failure;
            // The picture's plane in world coordinates.
            Plane plane = new Plane(frame.Origin, frame.Right, frame.Up);
            // A cropped picture is bounded by its trim, mapped into the same pixel space the
            // click is measured in.
            ClipRegion crop = null;
            List<Curve> boundary = null, holes = null;
            // Clipping is set up only when the picture is cropped and its loops could be read;
            // boundary[0] is later used as the outer loop.
            if (frame.Cropped && OutlinePictureCommand.CropLoops(frame.Face, out boundary, out holes)) {
                crop = new ClipRegion();
                foreach (Curve loop in boundary.Concat(holes))
                    crop.Polygons.Add(OutlinePictureCommand.PixelPolygon(loop, worldToPixel));
            }
            OutlineOptions options = OutlineOptions.Load();
            // The command always traces outlines, whatever output kind the saved options hold.
            options.Output = OutputKind.Outline;
            OutlineEngine engine = new OutlineEngine(picture);
            List<Point3d> clicks = new List<Point3d>();
            // Kept parallel to clicks: entry k is click k in pixel coordinates, and both lists are
            // added to and removed from together.
            List<(double, double)> strokes = new List<(double, double)>();
            List<Curve> outline = new List<Curve>();
            // objects stays null until the first segmentation, and size indexes into it.
            List<byte[]> objects = null; int size = 0;
            ClickConduit feedback = new ClickConduit();
            string baseName = string.IsNullOrEmpty(rhinoObject.Attributes.Name)
                ? Path.GetFileNameWithoutExtension(frame.ImagePath) : rhinoObject.Attributes.Name;
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            try {
                // Enabled inside the try, so the finally block turns the preview off on every
                // exit, including returns and exceptions.
                feedback.Enabled = true;
                while (true) {
                    GetPoint getPoint = new GetPoint();
                    getPoint.SetCommandPrompt(clicks.Count == 0 ? "Click on the object in the picture"
                        : "Click again to add more of the object. Press Enter to keep the outline");
                    getPoint.Constrain(plane, false);
                    getPoint.AcceptNothing(true);
                    // An option that is not offered keeps the index -1, which no chosen option
                    // has.
                    int undo = clicks.Count > 0 ? getPoint.AddOption("Undo") : -1;
                    // Larger is offered only when a bigger mask exists. For example, with three
                    // masks and size 1 it is offered, but with size 2 it is not.
                    int larger = objects != null && size < objects.Count - 1 ? getPoint.AddOption("Larger") : -1;
                    int smaller = objects != null && size > 0 ? getPoint.AddOption("Smaller") : -1;
                    GetResult result = getPoint.Get();
                    bool resegment = true;
                    if (result == GetResult.Nothing) {
                        // Enter keeps the outline only when there is at least one click and a
                        // non-empty outline; otherwise it cancels.
                        if (clicks.Count != 0 && outline.Count != 0) break;
                        return Result.Cancel;
                    }
                    // resegment stays true, so the network reruns on the remaining strokes, or the
                    // outline clears when none are left.
                    if (result == GetResult.Option && getPoint.Option().Index == undo) {
                        clicks.RemoveAt(clicks.Count - 1);
                        strokes.RemoveAt(strokes.Count - 1);
                    }
                    else if (result == GetResult.Option && (getPoint.Option().Index == larger || getPoint.Option().Index == smaller)) {
                        // Larger and Smaller are offered only while the step stays in range, and
                        // the masks already computed are reused.
                        size += getPoint.Option().Index == larger ? 1 : -1;
                        resegment = false;
                    }
                    else if (result == GetResult.Point) {
                        Point3d click = getPoint.Point();
                        Point3d at = worldToPixel * click;
                        // A click outside the picture is reported and skipped without recomputing
                        // or changing the preview.
                        if (at.X < 0 || at.Y < 0 || at.X >= picture.Width || at.Y >= picture.Height) {
                            RhinoApp.WriteLine("OutlineClick: click inside the picture.");
                            continue;
                        }
                        clicks.Add(click);
                        strokes.Add((at.X, at.Y));
                    }
                    else return Result.Cancel;
                    // Reset on each pass, so an empty stroke list leaves an empty preview.
                    outline = new List<Curve>();
                    if (strokes.Count == 0) objects = null;
                    else {
                        if (resegment) {
                            // ObjectAt also resets size to the mask index it returns, replacing
                            // any earlier Larger or Smaller choice.
                            try { objects = NeuralSegmenter.ObjectAt(picture, strokes, out size); }
                            catch (Exception ex) {
                                RhinoApp.WriteLine("OutlineClick: the segmentation network failed (" + ex.Message + ").");
                                return Result.Failure;
                            }
                            if (objects == null) return Result.Cancel;
                        }
                        options.Core.Detect = ShapeDetect.AI;
                        // The selected mask is fed to the tracer as its probability input.
                        options.Core.Probability = objects[size];
                        options.Core.Clip = crop;
                        OutlineCommand.Compute(engine, options, pixelToWorld, unitsPerPixel, out _, out outline);
                        // Crop is set only when CropLoops succeeded, so boundary[0] exists here.
                        if (crop != null) outline = OutlinePictureCommand.ClipToCrop(outline, boundary[0], holes, plane, doc.ModelAbsoluteTolerance);
                        // size is zero-based, so the message adds one.
                        RhinoApp.WriteLine("OutlineClick: " + clicks.Count + " click(s), object " + (size + 1) + " of "
                            + objects.Count + " (smallest first), " + outline.Count + " outline(s).");
                    }
                    // The conduit keeps the outline list as given but copies the clicks.
                    feedback.Set(outline, clicks);
                    doc.Views.Redraw();
                }
            }
            finally {
                feedback.Enabled = false;
                doc.Views.Redraw();
            }
            // The outlines go on the Outline layer, named after the picture.
            ObjectAttributes attributes = new ObjectAttributes {
                LayerIndex = OutlineCommand.Layer(doc, OutlineCommand.OutlineLayer, System.Drawing.Color.FromArgb(220, 30, 40)),
                Name = baseName + " outline"
            };
            foreach (Curve curve in outline)
                doc.Objects.Select(doc.Objects.AddCurve(curve, attributes));
            doc.Views.Redraw();
            return Result.Success;
        }

        /// The outlines and the strokes so far, drawn over the Rhino viewports while the user
        /// picks the next stroke, so what they build on is visible as they build it.
        sealed class ClickConduit : DisplayConduit {
            /// <summary>
            /// Both are replaced through Set and read while drawing.
            /// </summary>
            List<Curve> outline = new List<Curve>();
            List<Point3d> clicks = new List<Point3d>();

            public void Set(List<Curve> curves, List<Point3d> points) {
                outline = curves;
                clicks = new List<Point3d>(points);
            }

            /// <summary>
            /// Only outline curves extend the bounding box, so the preview is not cut off by the
            /// view's clipping.
            /// </summary>
            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) {
                foreach (Curve curve in outline)
                    e.IncludeBoundingBox(curve.GetBoundingBox(false));
            }

            protected override void DrawOverlay(DrawEventArgs e) {
                // Drawn in the same red used for the Outline layer, with clicks as yellow points.
                foreach (Curve curve in outline) e.Display.DrawCurve(curve, System.Drawing.Color.FromArgb(220, 30, 40), 3);
                foreach (Point3d click in clicks)
                    e.Display.DrawPoint(click, PointStyle.RoundActivePoint, 7, System.Drawing.Color.FromArgb(255, 200, 0));
            }
        }
    }
}
