using System.Collections.Generic;

namespace RhinoOutline.Core;

/// <summary>
/// Closed polygons in pixel space, a crop's outline and its holes, read even-odd.
/// </summary>
public sealed class ClipRegion
{
  public List<Vec2[]> Polygons = new List<Vec2[]>();
}
