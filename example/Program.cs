// Plays Rhino's part: loads the plug-in into a document and runs the commands typed one a line.
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using RhinoOutline;

namespace RhinoHost;

public static class Host {
    /// Loads the plug-in as Rhino does, then reads commands from input until it ends. A command's
    /// name runs it Interactive and -Name runs it Scripted; its own prompts read the lines after it.
    public static void Run(RhinoDoc doc, TextReader input) {
        RhinoDoc.ActiveDoc = doc;
        RhinoApp.In = input;
        var types = typeof(OutlinePlugIn).Assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
        foreach (var t in types.Where(typeof(PlugIn).IsAssignableFrom)) Activator.CreateInstance(t);
        var commands = types.Where(typeof(Command).IsAssignableFrom).Select(t => (Command)Activator.CreateInstance(t)).ToList();
        string line;
        while ((line = input.ReadLine()) != null) {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            string name = words[0].TrimStart('-');
            var command = commands.FirstOrDefault(c => c.EnglishName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (command != null) {
                var mode = words[0].StartsWith("-") ? RunMode.Scripted : RunMode.Interactive;
                RhinoApp.WriteLine(command.EnglishName + ": " + command.ExecuteCommand(doc, mode));
            }
            else if (name.Equals("Picture", StringComparison.OrdinalIgnoreCase) && (words.Length == 3 || words.Length == 7)) Picture(doc, words);
            else if (name.Equals("List", StringComparison.OrdinalIgnoreCase)) List(doc);
            else RhinoApp.WriteLine("Unknown command: " + line.Trim() + ". Commands: " + string.Join(", ", commands.Select(c => c.EnglishName)) + ", Picture FILE WIDTH [U0 V0 U1 V1], List.");
        }
    }

    /// Picture FILE WIDTH [U0 V0 U1 V1]: the picture on the world XY plane, its height from the
    /// image's aspect. A crop (image fractions: left, bottom, right, top) keeps the part's place
    /// and scale, and its texture maps face fractions (s, t) onto that part of the image.
    static void Picture(RhinoDoc doc, string[] words) {
        string path = Path.GetFullPath(words[1]);
        double[] crop;
        double width, height;
        try {
            var n = words.Skip(2).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();
            crop = n.Length == 5 ? n.Skip(1).ToArray() : new double[] { 0, 0, 1, 1 };
            width = n[0];
            using (var image = Image.FromFile(path)) height = width * image.Height / image.Width;
        }
        catch (Exception ex) {
            RhinoApp.WriteLine("Picture: cannot read \"" + words[1] + "\" (" + ex.Message + ").");
            return;
        }
        var plane = new Plane(new Point3d(crop[0] * width, crop[1] * height, 0), Vector3d.XAxis, Vector3d.YAxis);
        Guid id = doc.Objects.AddPictureFrame(plane, path, false, (crop[2] - crop[0]) * width, (crop[3] - crop[1]) * height, true, false);
        var uvw = Transform.Identity;
        uvw.M00 = crop[2] - crop[0];
        uvw.M03 = crop[0];
        uvw.M11 = crop[3] - crop[1];
        uvw.M13 = crop[1];
        doc.Objects.First(o => o.Id == id).GetMaterial(true).GetTexture(TextureType.Bitmap).UvwTransform = uvw;
        RhinoApp.WriteLine("Picture: added object " + doc.Objects.Count() + ".");
    }

    /// One line an object: its number, layer, name, kind, closed or open, and bounding box.
    static void List(RhinoDoc doc) {
        int number = 0;
        foreach (var o in doc.Objects) {
            var box = o.Geometry.GetBoundingBox(true);
            string kind = o.GetMaterial(true)?.GetTexture(TextureType.Bitmap) != null ? "picture" : o.Geometry.GetType().Name;
            RhinoApp.WriteLine(string.Format("{0}  {1}  \"{2}\"  {3}  {4}  {5} to {6}", ++number, doc.Layers[o.Attributes.LayerIndex].Name,
                o.Attributes.Name, kind, (o.Geometry as Curve)?.IsClosed == true ? "closed" : "open", Text(box.Min), Text(box.Max)));
        }
        if (number == 0) RhinoApp.WriteLine("No objects.");
    }

    static string Text(Point3d p) => string.Join(",", new[] { p.X, p.Y, p.Z }.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture)));
}

static class Program {
    static void Main() => Host.Run(new RhinoDoc(), Console.In);
}
