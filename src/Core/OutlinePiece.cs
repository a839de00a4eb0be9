/*
 * Holds one outline piece as plain mutable fields: two flags, a path number, a direction and a
 * vertex range.
 */
namespace RhinoOutline.Core;

public struct OutlinePiece
{
  public bool IsBridge;
  public bool IsFullPath;
  public int Path;
  public bool Forward;
  public int FromVertex;
  public int ToVertex;
}
