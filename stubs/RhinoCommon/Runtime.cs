// A stand-in for RhinoCommon, written from the plug-in's callers: the host it runs in.
namespace Rhino.Runtime;

public static class HostUtils {
    /// The stand-in plays Rhino for Windows, whose pictures are read through GDI+.
    public static bool RunningOnWindows => true;
}
