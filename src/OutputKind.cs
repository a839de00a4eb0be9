/*
 * Declares which result to produce: an outline, a trace or both.
 */
using RhinoOutline.Core;

namespace RhinoOutline;

public enum OutputKind { Outline, Trace, Both }
