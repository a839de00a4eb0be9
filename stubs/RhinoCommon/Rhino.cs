// A stand-in for RhinoCommon, written from the plug-in's callers: the application, the document and settings.
using System;
using System.Collections.Generic;
using System.IO;
using Rhino.DocObjects.Tables;

namespace Rhino;

public static class RhinoApp {
    static TextReader reader;

    /// The typed command line that every prompt reads from: Console.In unless a caller sets another.
    public static TextReader In { get => reader ?? Console.In; set => reader = value; }

    public static void WriteLine(string message) => Console.Out.WriteLine(message);

    public static void Wait() { }

    /// Never raised: there is no keyboard to watch.
    public static event EventHandler EscapeKeyPressed { add { } remove { } }
}

public class RhinoDoc {
    public RhinoDoc() => Objects = new ObjectTable(this);

    /// The document object prompts pick from, set by the host.
    public static RhinoDoc ActiveDoc { get; set; }

    public ObjectTable Objects { get; }
    public LayerTable Layers { get; } = new LayerTable();
    public GroupTable Groups { get; } = new GroupTable();
    public ViewTable Views { get; } = new ViewTable();
    public double ModelAbsoluteTolerance => 0.001;
    public UnitSystem ModelUnitSystem => UnitSystem.Millimeters;

    public string GetUnitSystemName(bool modelUnits, bool capitalize, bool singular, bool abbreviate) => "millimeters";
}

public enum UnitSystem { Millimeters = 2, Inches = 8 }

public static class RhinoMath {
    /// The factor that turns a length in one unit into the other.
    public static double UnitScale(UnitSystem from, UnitSystem to) => Metres(from) / Metres(to);

    static double Metres(UnitSystem unit) => unit == UnitSystem.Inches ? 0.0254 : 0.001;
}

/// A plug-in's settings, kept in memory.
public class PersistentSettings {
    readonly Dictionary<string, object> values = new Dictionary<string, object>();

    T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;

    public int GetInteger(string key, int defaultValue) => Get(key, defaultValue);
    public double GetDouble(string key, double defaultValue) => Get(key, defaultValue);
    public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);
    public void SetInteger(string key, int value) => values[key] = value;
    public void SetDouble(string key, double value) => values[key] = value;
    public void SetBool(string key, bool value) => values[key] = value;
}
