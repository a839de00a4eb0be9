using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Rhino;
using RhinoOutline.Segmentation;
using Xunit;

namespace RhinoOutline.Tests
{
  // The networks are the small ones of tests/models, bundled beside the plug-in.
  public class SegmentationTests
  {
    // Network downloads go to a fresh folder.
    public SegmentationTests() =>
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName);

    // 240 x 120 px: a black square at x 20..80 and a red one at x 140..200, y 30..90, on white.
    static string Squares() => Session.Png(240, 120, (x, y) =>
      y < 30 || y >= 90 ? Color.White : x >= 20 && x < 80 ? Color.Black : x >= 140 && x < 200 ? Color.Red : Color.White);

    // Each object's layer and bounding box to whole units, in the order added.
    static string[] Boxes(RhinoDoc doc) => doc.Objects.Select(o =>
    {
      var b = o.Geometry.GetBoundingBox(true);
      return FormattableString.Invariant($"{doc.Layers[o.Attributes.LayerIndex].Name} {b.Min.X:0},{b.Min.Y:0} {b.Max.X:0},{b.Max.Y:0}");
    }).ToArray();

    [Fact]
    public void DetectAIFollowsTheNetworkOrFallsBackToAuto()
    {
      var doc = new RhinoDoc();
      string a = Squares();
      // The Accurate network is absent and its download declined each time it is asked for.
      string text = Session.Run(doc, "-Outline", a, "Width=240", "Detect=AI", "No", "", "No",
        "-Outline", a, "No", "AIModel=Fast", "");
      Assert.Contains("Outline: no segmentation network, using Detect=Auto instead.", text);
      // Auto takes both squares; the Fast network the black one, which lacks red.
      Assert.Equal(new[] { "Outline 20,30 200,90", "Outline 20,30 80,90" }, Boxes(doc));
    }

    [Fact]
    public void OutlineClickOutlinesTheObjectAtTheClicks()
    {
      var doc = new RhinoDoc();
      // The decoder's discs around the first click have radii 23, 47 and 70 px; 47 is picked,
      // as 70 touches the picture's edge.
      string text = Session.Run(doc, "Picture " + Squares() + " 240", "OutlineClick", "1",
        "120,60", "500,500", "60,60", "Undo", "Larger", "Smaller", "Smaller", "");
      Assert.Contains("OutlineClick: click inside the picture.", text);
      Assert.Equal("1:2 2:2 1:2 1:3 1:2 1:1",
        string.Join(" ", Regex.Matches(text, @"(\d) click\(s\), object (\d) of 3").Cast<Match>().Select(m => m.Groups[1] + ":" + m.Groups[2])));
      Assert.Equal(new[] { "Default 0,0 240,120", "Outline 97,37 143,83" }, Boxes(doc));
    }

    [Fact]
    public void EnsureDownloadsOnYesAndChecksTheSum()
    {
      byte[] body = Encoding.ASCII.GetBytes("weights");
      var server = new TcpListener(IPAddress.Loopback, 0);
      server.Start();
      // Answers every request with the body.
      Task.Run(() =>
      {
        while (true)
          using (var client = server.AcceptTcpClient())
          {
            var stream = client.GetStream();
            var request = new StreamReader(stream);
            while (!string.IsNullOrEmpty(request.ReadLine())) { }
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 7\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
          }
      });
      try
      {
        const string sum = "9a129038d9a00aed0cf6a7ea059ca50a813449061ab87848cf1a13eafdf33b2c";
        var file = new ModelFile { Name = "w.onnx", Url = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/w.onnx", Bytes = 7, Sha256 = sum };
        string path = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "RhinoOutline", "models", "w.onnx");
        RhinoApp.In = new StringReader("No\nYes\nYes\n");
        Assert.Null(NeuralModels.Ensure(file));
        Assert.False(File.Exists(path));
        file.Sha256 = "0";
        Assert.Null(NeuralModels.Ensure(file));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)));
        file.Sha256 = sum;
        Assert.Equal(path, NeuralModels.Ensure(file));
        Assert.Equal(body, File.ReadAllBytes(path));
      }
      finally
      {
        server.Stop();
      }
    }
  }
}
