/*
 * Names two segment kinds: a straight line or a Bezier curve.
 */
namespace RhinoOutline.Core;

public enum SegmentKind { Line, Bezier }
