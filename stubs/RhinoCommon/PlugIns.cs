// A stand-in for RhinoCommon, written from the plug-in's callers: the plug-in.
namespace Rhino.PlugIns;

public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

public abstract class PlugIn {
    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

    public PersistentSettings Settings { get; } = new PersistentSettings();
}
