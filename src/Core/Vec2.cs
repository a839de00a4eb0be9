namespace RhinoOutline.Core;

/// <summary>
/// A point in pixel space: x to the right, y down.
/// </summary>
public struct Vec2
{
  public double X;
  public double Y;

  public Vec2(double x, double y) { X = x; Y = y; }
}
