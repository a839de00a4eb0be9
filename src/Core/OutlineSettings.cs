namespace RhinoOutline.Core;

/// <summary>
/// How the shape is told from its surroundings, traced and outlined.
/// </summary>
public sealed class OutlineSettings
{
  public ShapeDetect Detect = ShapeDetect.Auto;
  /// <summary>A pixel is inside when its score is at least 1 - Threshold.</summary>
  public double Threshold = 0.5;
  public bool Invert;
  public int FilterSize = 2;
  public double CornerRounding = 1.0;
  public bool KeepHoles = true;
  /// <summary>The alpha radius in pixels; 0 means automatic.</summary>
  public double AlphaPixels;
  /// <summary>One byte a pixel for Detect=AI, or null.</summary>
  public byte[] Probability;
  public ClipRegion Clip;
  public TurnPolicy TurnPolicy = TurnPolicy.Minority;
}
