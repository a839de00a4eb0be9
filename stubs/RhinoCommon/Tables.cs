// A stand-in for RhinoCommon, written from the plug-in's callers: the document's tables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

/// The document's objects, in the order added.
public class ObjectTable : IEnumerable<RhinoObject> {
    readonly RhinoDoc doc;
    readonly List<RhinoObject> objects = new List<RhinoObject>();

    internal ObjectTable(RhinoDoc doc) => this.doc = doc;

    Guid Add(RhinoObject obj) {
        objects.Add(obj);
        return obj.Id;
    }

    public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(new RhinoObject(curve.DuplicateCurve(), attributes));

    /// A width x height picture on the plane, on the current layer: a one-face planar Brep whose
    /// material carries the picture as its bitmap texture.
    public Guid AddPictureFrame(Plane plane, string texturePath, bool asMesh, double width, double height, bool selfIllumination, bool embedBitmap) {
        Point3d o = plane.Origin, x = o + width * plane.XAxis, y = o + height * plane.YAxis;
        var brep = Brep.CreateFromCornerPoints(o, x, x + height * plane.YAxis, y, doc.ModelAbsoluteTolerance);
        var obj = new RhinoObject(brep, new ObjectAttributes { LayerIndex = doc.Layers.CurrentLayerIndex });
        obj.Material = new Material { Bitmap = new Texture { FileName = texturePath } };
        return Add(obj);
    }

    public bool Select(Guid objectId) {
        var obj = objects.FirstOrDefault(o => o.Id == objectId);
        if (obj == null) return false;
        obj.Selected = true;
        return true;
    }

    public int UnselectAll() {
        int n = objects.Count(o => o.Selected);
        objects.ForEach(o => o.Selected = false);
        return n;
    }

    public IEnumerator<RhinoObject> GetEnumerator() => objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// The layers, starting with the Default layer, which is current.
public class LayerTable {
    readonly List<Layer> layers = new List<Layer> { new Layer { Name = "Default" } };

    public Layer this[int index] => layers[index];
    public int CurrentLayerIndex { get; private set; }

    public int FindByFullPath(string layerPath, int notFoundReturnValue) {
        int i = layers.FindIndex(l => l.Name == layerPath);
        return i < 0 ? notFoundReturnValue : i;
    }

    public int Add(Layer layer) {
        layers.Add(layer);
        return layers.Count - 1;
    }

    public bool SetCurrentLayerIndex(int layerIndex, bool quiet) {
        CurrentLayerIndex = layerIndex;
        return true;
    }
}

public class GroupTable {
    int count;

    /// A new group's index.
    public int Add() => count++;
}

public class ViewTable {
    public RhinoView ActiveView { get; } = new RhinoView();

    /// Draws every enabled conduit and prints one line of what was drawn.
    public void Redraw() => DisplayConduit.DrawAll();
}
