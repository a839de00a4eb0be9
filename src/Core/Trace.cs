/*
 * Declares two option enums: five turn policies and six shape-detection modes.
 */
namespace RhinoOutline.Core;

public enum TurnPolicy { Minority, Majority, Right, Black, White }

public enum ShapeDetect
{
  Auto, Transparency, Background, Dark, Shadows,
  AI
}
