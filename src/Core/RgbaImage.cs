namespace RhinoOutline.Core;

/// <summary>
/// A picture as four bytes a pixel (R, G, B, A), rows from the top.
/// </summary>
public sealed class RgbaImage
{
  public readonly int Width;
  public readonly int Height;
  public readonly byte[] Pixels;

  public RgbaImage(int width, int height, byte[] rgba)
  {
    Width = width;
    Height = height;
    Pixels = rgba;
  }
}
