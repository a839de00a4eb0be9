// A stand-in for RhinoCommon, written from the plug-in's callers: finding texture files.
using System.IO;

namespace Rhino.Render;

public static class Utilities {
    /// The file name itself when that file exists, else null.
    public static string FindFile(RhinoDoc doc, string fullPathToFile, bool unmodifiedIfNotFound) => File.Exists(fullPathToFile) ? fullPathToFile : null;
}
