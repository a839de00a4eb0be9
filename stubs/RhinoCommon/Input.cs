// A stand-in for RhinoCommon, written from the plug-in's callers: what a prompt got.
namespace Rhino.Input;

public enum GetResult { NoResult, Cancel, Nothing, Option, Point, Object, String }
