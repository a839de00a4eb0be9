namespace RhinoOutline.Core;

public struct OutlinePiece
{
  /// <summary>
  /// Flags and indices describing one piece of a silhouette outline.
  /// </summary>
  public bool IsBridge;
  public bool IsFullPath;
  public int Path;
  public bool Forward;
  public int FromVertex;
  public int ToVertex;
}
