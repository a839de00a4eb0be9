using System.Collections.Generic;

namespace RhinoOutline.Core;

/// <summary>
/// A closed traced path in pixels; each segment starts where the one before it ends.
/// </summary>
public sealed class TracePath
{
  public List<TraceSegment> Segments = new List<TraceSegment>();
}

/// <summary>
/// A Line runs from P0 to P3; a Bezier is the cubic with control points P0 to P3.
/// </summary>
public struct TraceSegment
{
  public SegmentKind Kind;
  public Vec2 P0, P1, P2, P3;
}
