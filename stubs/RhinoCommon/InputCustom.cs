// A stand-in for RhinoCommon, written from the plug-in's callers: the prompts of the typed command line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input.Custom;

/// <summary>
/// Imitates RhinoCommon's command-line prompts as typed text. Each prompt's Get hands a line
/// handler to Read, which prints the prompt with every option's current value and reads lines from
/// RhinoApp.In. A line naming an option, as Name or Name=value, goes to that option's Set closure,
/// which writes into the Option object passed by ref; other lines go to the handler. GetObject
/// picks from RhinoDoc.ActiveDoc by one-based object numbers or all, unless pre-selected objects
/// pass its filters.
/// </summary>
public class OptionDouble {
    internal readonly double Lower = double.MinValue, Upper = double.MaxValue;

    public OptionDouble(double initialValue, double lowerLimit, double upperLimit) {
        CurrentValue = initialValue;
        Lower = lowerLimit;
        Upper = upperLimit;
    }

    /// The limit is the lower one when setLowerLimit, else the upper one.
    public OptionDouble(double initialValue, bool setLowerLimit, double limit) {
        CurrentValue = initialValue;
        if (setLowerLimit) Lower = limit;
        else Upper = limit;
    }

    public double CurrentValue { get; set; }
}

public class OptionInteger {
    internal readonly int Lower, Upper;

    public OptionInteger(int initialValue, int lowerLimit, int upperLimit) {
        CurrentValue = initialValue;
        Lower = lowerLimit;
        Upper = upperLimit;
    }

    public int CurrentValue { get; set; }
}

public class OptionToggle {
    internal readonly string Off, On;

    public OptionToggle(bool initialValue, string offValue, string onValue) {
        CurrentValue = initialValue;
        Off = offValue;
        On = onValue;
    }

    public bool CurrentValue { get; set; }
}

public class CommandLineOption {
    internal string Name, Expects;
    /// The current value as printed; null for a plain option.
    internal Func<string> Show;
    /// Takes the typed value (null when only the name was typed); false refuses it.
    internal Func<string, bool> Set;

    public int Index { get; internal set; }
    public int CurrentListOptionIndex { get; internal set; }
}

public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

/// A prompt: prints itself with its options and their values, then reads typed lines until one is
/// Enter, Escape (or the end of input), an option (Name or Name=value) or what the prompt asks for.
public abstract class GetBaseClass {
    readonly List<CommandLineOption> options = new List<CommandLineOption>();
    string prompt = "";
    bool acceptNothing;
    CommandLineOption option;
    private protected GetResult result = GetResult.NoResult;

    public void SetCommandPrompt(string prompt) => this.prompt = prompt;
    public void AcceptNothing(bool enable) => acceptNothing = enable;
    public void ClearCommandOptions() => options.Clear();
    public CommandLineOption Option() => option;

    public Result CommandResult() => result == GetResult.Cancel ? Result.Cancel : result == GetResult.Nothing ? Result.Nothing : Result.Success;

    int Add(string name, string expects, Func<string> show, Func<string, bool> set, CommandLineOption o = null) {
        o = o ?? new CommandLineOption();
        o.Name = name;
        o.Expects = expects;
        o.Show = show;
        o.Set = set;
        options.Add(o);
        return o.Index = options.Count;
    }

    static string Text(double v) => v.ToString(CultureInfo.InvariantCulture);

    private protected static bool Parse(string text, out double v) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    static string Range(double lower, double upper) =>
        lower <= int.MinValue ? "at most " + Text(upper) : upper >= int.MaxValue ? "at least " + Text(lower) : "from " + Text(lower) + " to " + Text(upper);

    public int AddOption(string englishName) => Add(englishName, null, null, v => true);

    public int AddOptionDouble(string englishName, ref OptionDouble numberValue, string prompt = null) {
        var o = numberValue;
        return Add(englishName, "a number " + Range(o.Lower, o.Upper), () => Text(o.CurrentValue), v => {
            bool ok = Parse(v, out double d) && d >= o.Lower && d <= o.Upper;
            if (ok) o.CurrentValue = d;
            return ok;
        });
    }

    public int AddOptionInteger(string englishName, ref OptionInteger intValue, string prompt = null) {
        var o = intValue;
        return Add(englishName, "a whole number " + Range(o.Lower, o.Upper), () => Text(o.CurrentValue), v => {
            bool ok = int.TryParse(v, out int i) && i >= o.Lower && i <= o.Upper;
            if (ok) o.CurrentValue = i;
            return ok;
        });
    }

    /// The name alone flips the toggle.
    public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) {
        var o = toggleValue;
        return Add(englishName, o.Off + " or " + o.On, () => o.CurrentValue ? o.On : o.Off, v => {
            bool on = v == null ? !o.CurrentValue : v.Equals(o.On, StringComparison.OrdinalIgnoreCase);
            if (!on && v != null && !v.Equals(o.Off, StringComparison.OrdinalIgnoreCase)) return false;
            o.CurrentValue = on;
            return true;
        });
    }

    /// An option naming one of the enum's values.
    public int AddOptionEnumList<T>(string englishName, T defaultValue) where T : struct, Enum {
        string[] names = Enum.GetNames(typeof(T));
        var o = new CommandLineOption { CurrentListOptionIndex = Array.IndexOf(names, defaultValue.ToString()) };
        return Add(englishName, string.Join(", ", names), () => names[o.CurrentListOptionIndex], v => {
            int i = v == null ? -1 : Array.FindIndex(names, n => n.Equals(v, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) o.CurrentListOptionIndex = i;
            return i >= 0;
        }, o);
    }

    /// Prints a message and has the prompt asked again.
    protected static GetResult Refuse(string message) {
        RhinoApp.WriteLine(message);
        return GetResult.NoResult;
    }

    /// Asks until a line is understood; lines that are no option go to answer, which gives NoResult to ask again.
    protected GetResult Read(Func<string, GetResult> answer) {
        while (true) {
            string shown = string.Join("  ", options.Select(o => o.Show == null ? o.Name : o.Name + "=" + o.Show()));
            RhinoApp.WriteLine(prompt + (shown.Length > 0 ? " ( " + shown + " )" : "") + ":");
            string line = RhinoApp.In.ReadLine()?.Trim();
            // Cancelling here means typing the word Escape or reaching the end of input; in Rhino
            // it is the Esc key.
            if (line == null || line.Equals("Escape", StringComparison.OrdinalIgnoreCase)) return result = GetResult.Cancel;
            if (line.Length == 0) return result = acceptNothing ? GetResult.Nothing : GetResult.Cancel;
            int eq = line.IndexOf('=');
            string name = eq < 0 ? line : line.Substring(0, eq).TrimEnd();
            option = options.FirstOrDefault(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (option != null) {
                if (option.Set(eq < 0 ? null : line.Substring(eq + 1).Trim())) return result = GetResult.Option;
                Refuse(option.Name + " takes " + option.Expects + ".");
                continue;
            }
            result = answer(line);
            if (result != GetResult.NoResult) return result;
        }
    }
}

public class GetOption : GetBaseClass {
    public GetResult Get() => Read(line => Refuse("Choose an option, or press Enter."));
}

public class GetString : GetBaseClass {
    string text;

    public string StringResult() => text;

    public GetResult Get() => Read(line => {
        text = line;
        return GetResult.String;
    });
}

public class GetPoint : GetBaseClass {
    Plane plane;
    bool constrained;
    Point3d point;

    /// <summary>
    /// allowElevator is ignored and true is always returned; in RhinoCommon the flag lets the user
    /// leave the plane in elevator mode.
    /// </summary>
    public bool Constrain(Plane plane, bool allowElevator) {
        this.plane = plane;
        return constrained = true;
    }

    public Point3d Point() => point;

    /// Takes x,y or x,y,z, projected onto the plane given to Constrain.
    public GetResult Get() => Read(line => {
        string[] parts = line.Split(',');
        var c = new double[3];
        if (parts.Length < 2 || parts.Length > 3 || Enumerable.Range(0, parts.Length).Any(i => !Parse(parts[i], out c[i])))
            return Refuse("Type a point as x,y or x,y,z.");
        point = new Point3d(c[0], c[1], c[2]);
        if (constrained) {
            Vector3d n = plane.ZAxis;
            point = point + -((point - plane.Origin) * n) * n;
        }
        return GetResult.Point;
    });
}

/// Picks objects by the numbers the host's List prints, or `all`.
public class GetObject : GetBaseClass {
    GetObjectGeometryFilter custom;
    bool preSelect = true;
    List<ObjRef> picked = new List<ObjRef>();

    public GetObject() => AcceptNothing(true);

    public ObjectType GeometryFilter { get; set; }
    public bool GroupSelect { get; set; }
    /// <summary>
    /// Only stored: picks here are always whole objects, whereas in RhinoCommon true lets faces or
    /// edges of a polysurface be picked.
    /// </summary>
    public bool SubObjectSelect { get; set; }
    public int ObjectCount => picked.Count;

    public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => custom = filter;
    public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => preSelect = enable;
    public ObjRef Object(int index) => picked[index];

    public GetResult Get() => GetMultiple(1, 1);

    bool Passes(RhinoObject o) {
        var brep = o.Geometry as Brep;
        var type = o.Geometry is Curve ? ObjectType.Curve : o.Geometry is Surface ? ObjectType.Surface
            : brep == null ? ObjectType.None : ObjectType.Brep | (brep.Faces.Count == 1 ? ObjectType.Surface : ObjectType.PolysrfFilter);
        // The custom filter always gets a default ComponentIndex, as no sub-object is ever picked
        // here.
        return (GeometryFilter == ObjectType.None || (GeometryFilter & type) != 0) && (custom == null || custom(o, o.Geometry, default));
    }

    /// Gives the pre-selected objects that pass without asking, when pre-selection is on.
    public GetResult GetMultiple(int minimumNumber, int maximumNumber) {
        var all = RhinoDoc.ActiveDoc.Objects.ToList();
        var chosen = all.Where(o => o.Selected && Passes(o)).ToList();
        int most = maximumNumber > 0 ? maximumNumber : int.MaxValue;
        if (!preSelect || chosen.Count == 0) return Read(line => {
            string[] words = line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (line.Equals("all", StringComparison.OrdinalIgnoreCase)) chosen = all;
            else if (words.All(w => int.TryParse(w, out int n) && n >= 1 && n <= all.Count)) chosen = words.Select(w => all[int.Parse(w) - 1]).ToList();
            else return Refuse("Type object numbers as List shows them, or all.");
            // Picking a grouped object picks its group.
            if (GroupSelect) chosen = all.Where(o => chosen.Any(c => c == o || c.Attributes.Groups.Intersect(o.Attributes.Groups).Any())).ToList();
            chosen = chosen.Distinct().Where(Passes).Take(most).ToList();
            if (chosen.Count < Math.Max(1, minimumNumber)) return Refuse("No objects that fit.");
            picked = chosen.Select(o => new ObjRef(o)).ToList();
            return GetResult.Object;
        });
        picked = chosen.Take(most).Select(o => new ObjRef(o)).ToList();
        return result = GetResult.Object;
    }
}
