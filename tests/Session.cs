using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Rhino;
using RhinoHost;
using RhinoOutline.Core;

// The stand-in's command line and the Console are shared, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RhinoOutline.Tests;

/// Drives the commands through the host example as a user would.
public static class Session {
    /// Runs the typed lines in the document and returns everything printed.
    public static string Run(RhinoDoc doc, params string[] lines) {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try {
            Host.Run(doc, new StringReader(string.Join("\n", lines) + "\n"));
        }
        finally {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    /// A width x height picture from a colour 0xRRGGBBAA per pixel.
    public static RgbaImage Picture(int width, int height, Func<int, int, uint> colour) {
        var b = new byte[4 * width * height];
        for (int i = 0; i < width * height; i++)
            for (int k = 0; k < 4; k++) b[4 * i + k] = (byte)(colour(i % width, i / width) >> (24 - 8 * k));
        return new RgbaImage(width, height, b);
    }

    /// Writes a width x height PNG with the given pixels and resolution to a temporary file and returns its path.
    public static string Png(int width, int height, Func<int, int, Color> pixel, float dpi = 96) {
        var png = new MemoryStream();
        using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb)) {
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) bitmap.SetPixel(x, y, pixel(x, y));
            bitmap.Save(png, ImageFormat.Png);
        }
        // Mono's GDI+ saves no resolution, so a pHYs chunk (pixels per metre) goes in after IHDR.
        int ppm = (int)Math.Round(dpi / 0.0254);
        var chunk = new List<byte> { 0, 0, 0, 9 };
        chunk.AddRange(Encoding.ASCII.GetBytes("pHYs"));
        for (int i = 0; i < 8; i++) chunk.Add((byte)(ppm >> (24 - 8 * (i % 4))));
        chunk.Add(1);
        uint crc = ~0u;
        foreach (byte b in chunk.Skip(4)) {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ ((crc & 1) * 0xEDB88320);
        }
        for (int i = 0; i < 4; i++) chunk.Add((byte)(~crc >> (24 - 8 * i)));
        byte[] bytes = png.ToArray();
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllBytes(path, bytes.Take(33).Concat(chunk).Concat(bytes.Skip(33)).ToArray());
        return path;
    }
}
