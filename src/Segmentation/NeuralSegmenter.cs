/*
 * Turns an RgbaImage into masks with ONNX networks in two ways. Probability runs one whole-image
 * network and returns a 0..255 foreground map at the image's size. ObjectAt runs MobileSAM on
 * clicked points and returns binary candidate masks sorted by area, plus the index of the chosen
 * mask. Both first call NeuralModels.Ensure, which may ask the user to download the model, and
 * they return null when the model is missing. Sessions are cached by model path, and the last
 * encoded SAM image is cached by object reference. Resize and ResizeChannel handle scaling the
 * image down for the network and the result back up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using RhinoOutline.Core;

namespace RhinoOutline.Segmentation;

/// <summary>Runs the segmentation networks through ONNX Runtime, keeping one session per model file.</summary>
internal static class NeuralSegmenter
{
  /// <summary>
  /// Keyed by model path, so each ONNX file is loaded once and its session reused on later calls.
  /// </summary>
  static readonly Dictionary<string, InferenceSession> sessions = new Dictionary<string, InferenceSession>();
  /// <summary>
  /// Per-channel RGB mean and std for inputs already scaled to 0..1; Fast and Best use them, and
  /// Accurate substitutes its own.
  /// </summary>
  static readonly float[] ImageNetMean = { 0.485f, 0.456f, 0.406f };
  static readonly float[] ImageNetStd = { 0.229f, 0.224f, 0.225f };

  static InferenceSession Session(string path)
  {
    if (!sessions.TryGetValue(path, out InferenceSession session))
    {
      // Must run before the first InferenceSession is built, so the runtime DLL beside this
      // assembly is already loaded.
      NeuralModels.LoadNativeRuntime();
      var options = new SessionOptions { LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR };
      session = new InferenceSession(path, options);
      sessions[path] = session;
    }
    return session;
  }

  /// <summary> The whole-image 'AI' pass. Returns foreground probabilities at the image's own size,
  /// or null when the model is not on this computer and could not be downloaded.</summary>
  public static byte[] Probability(RgbaImage image, AIModel model)
  {
    var file = NeuralModels.For(model);
    string path = NeuralModels.Ensure(file);
    if (path == null) return null;

    // The input is square, so the image's aspect ratio is not kept; Fast gets 320×320 and the
    // others 1024×1024.
    int side = model == AIModel.Fast ? 320 : 1024;
    // Accurate uses mean 0.5 and std 1, so white (255/255 = 1) becomes 0.5 and black becomes -0.5.
    var mean = model == AIModel.Accurate ? new float[] { 0.5f, 0.5f, 0.5f } : ImageNetMean;
    var std = model == AIModel.Accurate ? new float[] { 1f, 1f, 1f } : ImageNetStd;

    var pixels = Resize(image, side, side);

    // The fast network is fed the picture scaled by its own brightest value; the others by 1/255.
    float scale = 1f / 255f;
    // Example: if the brightest value is 200, scale is 1/200 and 200 maps to 1.0; the 1e-6 floor
    // avoids dividing by zero.
    if (model == AIModel.Fast)
    {
      float max = 1e-6f;
      foreach (float v in pixels) max = Math.Max(max, v);
      scale = 1f / max;
    }

    // Planar CHW layout: channel c of pixel i sits at c·side²+i, so with side 320 green starts at
    // 102400.
    var tensor = new float[3 * side * side];
    for (int i = 0; i < side * side; i++)
      for (int c = 0; c < 3; c++)
        tensor[c * side * side + i] = (pixels[3 * i + c] * scale - mean[c]) / std[c];

    var session = Session(path);
    var input = new DenseTensor<float>(tensor, new[] { 1, 3, side, side });
    float[] mask;
    // The input name is read from the model's metadata instead of being fixed, and only the first
    // output is used.
    using (var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(session.InputMetadata.Keys.First(), input) }))
    {
      // Keeps the first side² values, the first plane of the output.
      var output = results.First().AsEnumerable<float>().Take(side * side).ToArray();
      // For Best only, the raw output goes through a sigmoid, so 0 becomes 0.5.
      if (model == AIModel.Best)
        for (int i = 0; i < output.Length; i++) output[i] = 1f / (1f + (float)Math.Exp(-output[i]));

      // Min-max stretch to 0..1. A constant output has its span floored at 1e-6 and becomes all
      // zeros instead of NaN.
      float lo = output.Min();
      float span = Math.Max(output.Max() - lo, 1e-6f);
      for (int i = 0; i < output.Length; i++) output[i] = (output[i] - lo) / span;

      // Bilinear scaling from the square network grid back to the image's width and height.
      mask = ResizeChannel(output, side, side, image.Width, image.Height);
    }

    return ToBytes(mask);
  }

  /// <summary> MobileSAM. The image is encoded once and cached, then each set of points is answered by
  /// the decoder, which returns several candidate masks.</summary>
  static RgbaImage samImage;
  /// <summary>
  /// Paired with samImage. The cache hit depends on reference identity, not on pixel content.
  /// </summary>
  static DenseTensor<float> samEmbedding;

  /// <summary>
  /// Points are in image pixels. On a missing model it returns null with pick 0; otherwise pick
  /// indexes the area-sorted list.
  /// </summary>
  public static List<byte[]> ObjectAt(RgbaImage image, IList<(double x, double y)> points, out int pick)
  {
    pick = 0;
    // Both files go in one call so the user is asked once; the returned path is the encoder's, the
    // first argument.
    string encoder = NeuralModels.Ensure(NeuralModels.MobileSamEncoder, NeuralModels.MobileSamDecoder);
    if (encoder == null) return null;
    string decoder = NeuralModels.PathOf(NeuralModels.MobileSamDecoder);

    int w = image.Width, h = image.Height;
    const int S = 1024;
    // The longest side goes to 1024; for example, 2000×1000 gives scale 0.512 and a 1024×512
    // encoder input.
    double scale = S / (double)Math.Max(w, h);

    if (!ReferenceEquals(samImage, image))
    {
      int rw = (int)Math.Round(w * scale), rh = (int)Math.Round(h * scale);
      // Fed as HWC floats in 0..255 with no padding, with shape (rh, rw, 3).
      var pixels = Resize(image, rw, rh);

      using (var result = Session(encoder).Run(new[]
      {
        NamedOnnxValue.CreateFromTensor("input_image",
          new DenseTensor<float>(pixels, new[] { rh, rw, 3 }))
      }))
      {
        var tensor = result.First().AsTensor<float>();
        // Copies the output into its own tensor so the embedding outlives the disposed results.
        samEmbedding = new DenseTensor<float>(tensor.ToArray(),
          tensor.Dimensions.ToArray());
      }
      // Set only after the embedding is stored, so a failed encoding leaves the earlier pair
      // unchanged.
      samImage = image;
    }

    int n = points.Count;
    // One slot more than the clicks for the padding point; its coordinates stay at zero.
    var coords = new float[2 * (n + 1)];
    var labels = new float[n + 1];
    for (int i = 0; i < n; i++)
    {
      // Clicks are scaled into the same 1024 frame as the encoder input.
      coords[2 * i] = (float)(points[i].x * scale);
      coords[2 * i + 1] = (float)(points[i].y * scale);
      labels[i] = 1f;
    }

    // The padding point the decoder expects when no box is given: label -1 at (0, 0).
    labels[n] = -1f;

    var session = Session(decoder);
    // A zero mask_input with has_mask_input 0 means no prior mask. orig_im_size (h, w) makes the
    // masks come back at image size, which the w·h plane indexing below relies on.
    var inputs = new List<NamedOnnxValue>
    {
      NamedOnnxValue.CreateFromTensor("image_embeddings", samEmbedding),
      NamedOnnxValue.CreateFromTensor("point_coords",
        new DenseTensor<float>(coords, new[] { 1, n + 1, 2 })),
      NamedOnnxValue.CreateFromTensor("point_labels",
        new DenseTensor<float>(labels, new[] { 1, n + 1 })),
      NamedOnnxValue.CreateFromTensor("mask_input",
        new DenseTensor<float>(new float[256 * 256], new[] { 1, 1, 256, 256 })),
      NamedOnnxValue.CreateFromTensor("has_mask_input",
        new DenseTensor<float>(new float[] { 0 }, new[] { 1 })),
      NamedOnnxValue.CreateFromTensor("orig_im_size",
        new DenseTensor<float>(new float[] { h, w }, new[] { 2 }))
    };

    using (var results = session.Run(inputs))
    {
      var masks = (DenseTensor<float>)results.First(r => r.Name == "masks").AsTensor<float>();
      var iou = results.First(r => r.Name == "iou_predictions").AsTensor<float>();
      // Dimension 1 of the masks tensor holds the number of candidates; each plane is w·h values
      // read flat from the buffer.
      int count = masks.Dimensions[1];
      int plane = w * h;
      var buffer = masks.Buffer.Span;

      // A single click takes the largest candidate whose share of the image border is within 0.05 of
      // the least; with more points the decoder's iou score decides.
      int best = 0;
      // Border share counts positive pixels on all four edges over 2(w+h), with corners counted
      // twice. For example, a mask that fills the top row of a 100×50 image scores 100/300 ≈ 0.33.
      if (n == 1)
      {
        var sizes = new long[count];
        var edge = new double[count];
        for (int k = 0; k < count; k++)
        {
          for (int p = 0; p < plane; p++) if (buffer[k * plane + p] > 0) sizes[k]++;

          long border = 0;
          for (int x = 0; x < w; x++)
          {
            if (buffer[k * plane + x] > 0) border++;
            if (buffer[k * plane + (h - 1) * w + x] > 0) border++;
          }
          for (int y = 0; y < h; y++)
          {
            if (buffer[k * plane + y * w] > 0) border++;
            if (buffer[k * plane + y * w + w - 1] > 0) border++;
          }
          edge[k] = border / (2.0 * (w + h));
        }

        double leastEdge = edge.Min();
        // Example: edge shares 0.00, 0.03 and 0.40 let the first two qualify, and the larger of
        // them wins.
        best = -1;
        for (int k = 0; k < count; k++)
          if (edge[k] <= leastEdge + 0.05 && (best < 0 || sizes[k] > sizes[best])) best = k;
      }
      else
        for (int k = 1; k < count; k++)
          if (iou[0, k] > iou[0, best]) best = k;

      // The candidates are returned smallest first, so index 0 is the tightest subject.
      long[] areas = new long[count];
      // Uses the same >0 test as the masks below.
      for (int k = 0; k < count; k++) areas[k] = Area(buffer, k, plane);
      // OrderBy is stable, so equal areas keep the decoder's order.
      var order = Enumerable.Range(0, count).OrderBy(k => areas[k]).ToList();
      var list = new List<byte[]>();
      foreach (var k in order)
      {
        var candidate = new byte[plane];
        for (int i = 0; i < plane; i++) candidate[i] = buffer[k * plane + i] > 0 ? (byte)255 : (byte)0;
        list.Add(candidate);
      }
      // Maps the chosen candidate from decoder order to its position in the sorted list.
      pick = order.IndexOf(best);
      return list;
    }
  }

  /// <summary>
  /// Counts the positive values in plane k of the flat mask buffer.
  /// </summary>
  static long Area(Span<float> m, int k, int plane)
  {
    long sum = 0;
    for (int i = 0; i < plane; i++) if (m[k * plane + i] > 0) sum++;
    return sum;
  }

  /// <summary>Area resample (box filter) to interleaved RGB, each pixel composited over white by its
  /// alpha. When upscaling, each target pixel takes the source pixel under its centre.</summary>
  static float[] Resize(RgbaImage image, int tw, int th)
  {
    int sw = image.Width, sh = image.Height;
    var src = image.Pixels;
    var dst = new float[3 * tw * th];
    // Source pixels per target pixel on each axis.
    double fx = sw / (double)tw, fy = sh / (double)th;
    for (int y = 0; y < th; y++)
    {
      int y0 = (int)Math.Floor(y * fy);
      // The box runs from floor(y·fy) to ceil((y+1)·fy) and covers at least one row. For example,
      // fx = 3.125 and x = 1 give columns 3 to 6.
      int y1 = Math.Max(y0 + 1, Math.Min(sh, (int)Math.Ceiling((y + 1) * fy)));
      for (int x = 0; x < tw; x++)
      {
        int x0 = (int)Math.Floor(x * fx);
        int x1 = Math.Max(x0 + 1, Math.Min(sw, (int)Math.Ceiling((x + 1) * fx)));
        // If either axis is enlarged, both axes switch to sampling the single source pixel under
        // the target centre.
        if (fx < 1 || fy < 1)
        {
          x0 = Math.Min(sw - 1, (int)((x + 0.5) * fx));
          x1 = x0 + 1;
          y0 = Math.Min(sh - 1, (int)((y + 0.5) * fy));
          y1 = y0 + 1;
        }
        double r = 0, g = 0, b = 0;
        int count = 0;
        for (int yy = y0; yy < y1; yy++)
          for (int xx = x0; xx < x1; xx++)
          {
            int o = 4 * (yy * sw + xx);
            double a = src[o + 3];
            // Compositing over white: alpha 0 gives 255 and alpha 255 gives the colour unchanged.
            double na = 255 - a;
            r += (src[o + 0] * a + 255 * na) / 255.0;
            g += (src[o + 1] * a + 255 * na) / 255.0;
            b += (src[o + 2] * a + 255 * na) / 255.0;
            count++;
          }

        int i = 3 * (y * tw + x);
        // The count is at least 1 because each box spans at least one pixel.
        dst[i + 0] = (float)(r / count);
        dst[i + 1] = (float)(g / count);
        dst[i + 2] = (float)(b / count);
      }
    }
    return dst;
  }

  static float[] ResizeChannel(float[] src, int sw, int sh, int tw, int th)
  {
    var dst = new float[tw * th];
    for (int y = 0; y < th; y++)
    {
      // Pixel-centre mapping clamped to the grid. For example, sh 320 and th 1000 give y = 500 →
      // 159.66, so rows 159 and 160 are blended with weight 0.66.
      double sy = Math.Max(0, Math.Min(sh - 1, (y + 0.5) * sh / th - 0.5));
      int y0 = (int)sy, y1 = Math.Min(sh - 1, y0 + 1);
      double my = sy - y0;
      for (int x = 0; x < tw; x++)
      {
        double sx = Math.Max(0, Math.Min(sw - 1, (x + 0.5) * sw / tw - 0.5));
        int x0 = (int)sx, x1 = Math.Min(sw - 1, x0 + 1);
        double mx = sx - x0;
        dst[y * tw + x] = (float)((src[y0 * sw + x0] * (1 - mx) + src[y0 * sw + x1] * mx) * (1 - my)
                                + (src[y1 * sw + x0] * (1 - mx) + src[y1 * sw + x1] * mx) * my);
      }
    }
    return dst;
  }

  static byte[] ToBytes(float[] probabilities)
  {
    var bytes = new byte[probabilities.Length];
    for (int i = 0; i < probabilities.Length; i++)
      bytes[i] = (byte)Math.Max(0, Math.Min(255, Math.Round(probabilities[i] * 255)));
    return bytes;
  }
}
