// A stand-in for RhinoCommon, written from the plug-in's callers: the document's objects and what they carry.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects;

public class RhinoObject {
    internal bool Selected;
    internal Material Material;

    internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes) {
        Geometry = geometry;
        Attributes = attributes;
    }

    public Guid Id { get; } = Guid.NewGuid();
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; }

    /// 1 when selected, else 0.
    public int IsSelected(bool checkSubObjects) => Selected ? 1 : 0;

    /// The object's own material; null when it has none.
    public Material GetMaterial(bool frontMaterial) => Material;
}

public class ObjectAttributes {
    internal readonly List<int> Groups = new List<int>();

    public string Name { get; set; }
    public int LayerIndex { get; set; }

    public void AddToGroup(int groupIndex) => Groups.Add(groupIndex);
}

public class Layer {
    public string Name { get; set; }
    public Color Color { get; set; }
}

public enum TextureType { None, Bitmap }

public class Texture {
    public string FileName { get; set; }

    /// Maps face fractions (s, t) to image fractions.
    public Transform UvwTransform { get; set; } = Transform.Identity;
}

public class Material {
    internal Texture Bitmap;

    public Texture GetTexture(TextureType which) => which == TextureType.Bitmap ? Bitmap : null;
}

/// A reference to a picked object.
public class ObjRef {
    readonly RhinoObject obj;

    internal ObjRef(RhinoObject obj) => this.obj = obj;

    public RhinoObject Object() => obj;
}

[Flags]
public enum ObjectType { None = 0, Curve = 4, Surface = 8, Brep = 0x10, PolysrfFilter = 0x200000 }
