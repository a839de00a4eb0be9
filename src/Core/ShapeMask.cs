using System;
using System.Collections.Generic;
using System.Globalization;

namespace RhinoOutline.Core;

/// <summary>
/// Inside or outside for every pixel: the detection scores each pixel from 0 to 1 and the pixel is
/// inside when its score is at least 1 - Threshold; then Invert and Clip apply.
/// </summary>
public sealed class ShapeMask
{
  public readonly int Width;
  public readonly int Height;
  /// <summary>Inside or outside for every pixel, rows from the top: Inside[y * Width + x].</summary>
  public readonly bool[] Inside;
  public readonly string Description;

  /// <summary>Auto takes the border as one colour when most border pixels lie this close to its median.</summary>
  const double Near = 32;

  public ShapeMask(RgbaImage image, OutlineSettings settings)
  {
    Width = image.Width;
    Height = image.Height;
    int n = Width * Height;
    var p = image.Pixels;
    // Colours composited over white by their alpha, three doubles a pixel.
    var rgb = new double[3 * n];
    for (int i = 0; i < n; i++)
      for (int k = 0; k < 3; k++)
        rgb[3 * i + k] = (p[4 * i + k] * p[4 * i + 3] + 255.0 * (255 - p[4 * i + 3])) / 255;
    var border = new List<int>();
    for (int i = 0; i < n; i++)
    {
      int x = i % Width, y = i / Width;
      if (x == 0 || y == 0 || x == Width - 1 || y == Height - 1) border.Add(i);
    }

    var detect = settings.Detect;
    if (detect == ShapeDetect.AI && settings.Probability == null) detect = ShapeDetect.Auto;
    string name = detect.ToString();
    if (detect == ShapeDetect.Auto)
    {
      detect = Choose(p, rgb, border);
      name = "Auto (" + detect + ")";
    }

    var score = new double[n];
    switch (detect)
    {
      case ShapeDetect.Transparency:
        for (int i = 0; i < n; i++) score[i] = p[4 * i + 3] / 255.0;
        break;
      case ShapeDetect.Dark:
        for (int i = 0; i < n; i++) score[i] = 1 - (0.299 * rgb[3 * i] + 0.587 * rgb[3 * i + 1] + 0.114 * rgb[3 * i + 2]) / 255;
        break;
      case ShapeDetect.Background:
        FromBorder(rgb, border, score);
        break;
      case ShapeDetect.Shadows:
        // Chromaticity: each channel divided by the sum of the three, so shades of one colour agree.
        var chroma = new double[3 * n];
        for (int i = 0; i < n; i++)
        {
          double sum = rgb[3 * i] + rgb[3 * i + 1] + rgb[3 * i + 2];
          for (int k = 0; k < 3; k++) chroma[3 * i + k] = sum > 0 ? rgb[3 * i + k] / sum : 1.0 / 3;
        }
        FromBorder(chroma, border, score);
        break;
      case ShapeDetect.AI:
        for (int i = 0; i < n; i++) score[i] = settings.Probability[i] / 255.0;
        break;
    }

    // The clip's polygons as the paths of an even-odd test, tried at pixel centres.
    EvenOdd clip = null;
    if (settings.Clip != null)
    {
      var coords = new List<double>();
      var pathOf = new List<int>();
      for (int k = 0; k < settings.Clip.Polygons.Count; k++)
        foreach (var v in settings.Clip.Polygons[k])
        {
          coords.Add(v.X);
          coords.Add(v.Y);
          pathOf.Add(k);
        }
      clip = new EvenOdd(coords.ToArray(), pathOf);
    }

    Inside = new bool[n];
    int count = 0;
    for (int i = 0; i < n; i++)
    {
      bool inside = (score[i] >= 1 - settings.Threshold) != settings.Invert;
      if (inside && clip != null) inside = clip.Contains(i % Width + 0.5, i / Width + 0.5);
      Inside[i] = inside;
      if (inside) count++;
    }
    Description = string.Format(CultureInfo.InvariantCulture, "Detect={0}, Threshold={1}, {2:0.0}% inside",
                                name, settings.Threshold, n > 0 ? 100.0 * count / n : 0);
  }

  /// <summary>
  /// Auto: Transparency when a border pixel is transparent, else Background when most border pixels
  /// are near the border's median colour, else Dark.
  /// </summary>
  static ShapeDetect Choose(byte[] p, double[] rgb, List<int> border)
  {
    foreach (int i in border)
      if (p[4 * i + 3] < 128) return ShapeDetect.Transparency;
    var median = Median(rgb, border);
    int near = 0;
    foreach (int i in border)
      if (Distance(rgb, i, median) <= Near) near++;
    return 4 * near >= 3 * border.Count ? ShapeDetect.Background : ShapeDetect.Dark;
  }

  /// <summary>Scores each pixel by its distance from the border's median, divided by the largest distance.</summary>
  static void FromBorder(double[] f, List<int> border, double[] score)
  {
    var median = Median(f, border);
    double max = 0;
    for (int i = 0; i < score.Length; i++) max = Math.Max(max, score[i] = Distance(f, i, median));
    if (max > 0)
      for (int i = 0; i < score.Length; i++) score[i] /= max;
  }

  /// <summary>The per-channel median of three values a pixel over the given pixels.</summary>
  static double[] Median(double[] f, List<int> pixels)
  {
    var median = new double[3];
    var values = new double[pixels.Count];
    for (int k = 0; k < 3; k++)
    {
      for (int j = 0; j < pixels.Count; j++) values[j] = f[3 * pixels[j] + k];
      Array.Sort(values);
      median[k] = values[values.Length / 2];
    }
    return median;
  }

  static double Distance(double[] f, int i, double[] to)
  {
    double dr = f[3 * i] - to[0], dg = f[3 * i + 1] - to[1], db = f[3 * i + 2] - to[2];
    return Math.Sqrt(dr * dr + dg * dg + db * db);
  }
}
