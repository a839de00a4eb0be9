using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Rhino;

namespace RhinoOutline.Segmentation;

/// <summary>
/// Fast uses u2netp, Best uses BiRefNet lite, and any other value IsNet.
/// </summary>
public enum AIModel { Fast, Accurate, Best }

/// <summary> A network file: its name on disk, where it is fetched from, its size and its SHA-256.</summary>
internal sealed class ModelFile
{
  public string Name;
  public string Url;
  public long Bytes;
  public string Sha256;
}

/// <summary> The network weights are too large for a package and run through ONNX Runtime; unless they
/// were installed with the package, they are fetched once to %LOCALAPPDATA% and checksum-verified.</summary>
internal static class NeuralModels
{
  /// <summary> MobileSAM comes as an encoder, which reads the image once, and a decoder, which answers
  /// each set of points.</summary>
  public static readonly ModelFile
    U2netp = new ModelFile
    {
      Name = "u2netp.onnx",
      Url = Rembg + "u2netp.onnx",
      Bytes = 4574861,
      Sha256 = "309c8469258dda742793dce0ebea8e6dd393174f89934733ecc8b14c76f4ddd8"
    },
    IsNet = new ModelFile
    {
      Name = "isnet-general-use.onnx",
      Url = Rembg + "isnet-general-use.onnx",
      Bytes = 178648008,
      Sha256 = "60920e99c45464f2ba57bee2ad08c919a52bbf852739e96947fbb4358c0d964a"
    },
    BiRefNetLite = new ModelFile
    {
      Name = "BiRefNet-general-bb_swin_v1_tiny-epoch_232.onnx",
      Url = Rembg + "BiRefNet-general-bb_swin_v1_tiny-epoch_232.onnx",
      Bytes = 224005088,
      Sha256 = "5600024376f572a557870a5eb0afb1e5961636bef4e1e22132025467d0f03333"
    },
    MobileSamEncoder = new ModelFile
    {
      Name = "mobile_sam_image_encoder.onnx",
      Url = MobileSamRepo + "mobile_sam_image_encoder.onnx",
      Bytes = 28157093,
      Sha256 = "580f5fb648ea1062c0aabc26217aed56921985f03f0cbbd852bba81d760cc749"
    },
    MobileSamDecoder = new ModelFile
    {
      Name = "sam_mask_decoder_multi.onnx",
      Url = MobileSamRepo + "sam_mask_decoder_multi.onnx",
      Bytes = 16496559,
      Sha256 = "8976b90a87ba50a6a72217a5ff994f7d25ce16f2229fcc1ed259e1294c622ffe"
    };

  /// rembg's release downloads.
  const string Rembg = "https://github.com/danielgatis/rembg/releases/download/v0.0.0/";

  /// The ONNX export of MobileSAM.
  const string MobileSamRepo = "https://huggingface.co/Acly/MobileSAM/resolve/main/";

  public static ModelFile For(AIModel model)
  {
    switch (model)
    {
      case AIModel.Fast: return U2netp;
      case AIModel.Best: return BiRefNetLite;
      default: return IsNet;
    }
  }

  /// <summary> %LOCALAPPDATA%, not %APPDATA%: the weights are a cache fetched on the user's machine, not
  /// settings that should roam with a domain profile. Model files installed with the package win; the
  /// local cache holds the downloads.</summary>
  public static string Folder =>
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "RhinoOutline", "models");

  public static string BundledFolder =>
    Path.Combine(Path.GetDirectoryName(typeof(NeuralModels).Assembly.Location) ?? "", "models");

  public static string PathOf(ModelFile f)
  {
    string bundled = Path.Combine(BundledFolder, f.Name);
    // A bundled copy takes precedence; otherwise the path points into the cache folder, whether or
    // not the file is there yet.
    return File.Exists(bundled) ? bundled : Path.Combine(Folder, f.Name);
  }

  /// <summary> Every file of an algorithm in one question, so a two-part one (MobileSAM) asks only once.
  /// null: the user declined the download or it failed; use another mode. Otherwise the first file's path.</summary>
  public static string Ensure(params ModelFile[] files)
  {
    long missing = 0;
    // Sums only missing files, so the prompt states the size actually to be downloaded.
    foreach (var f in files) if (!File.Exists(PathOf(f))) missing += f.Bytes;
    if (missing > 0)
    {
      var prompt = new Rhino.Input.Custom.GetOption();
      prompt.SetCommandPrompt(string.Format(
        "The segmentation network ({0:0.#} MB) is not on this computer yet. Download it to {1}?",
        missing / 1e6, Folder));
      int yes = prompt.AddOption("Yes");
      prompt.AddOption("No");
      // Cancelling or pressing anything but Yes counts as declining.
      if (prompt.Get() != Rhino.Input.GetResult.Option || prompt.Option().Index != yes) return null;

      Directory.CreateDirectory(Folder);
      foreach (var f in files)
        if (!File.Exists(PathOf(f)) && !Download(f, Path.Combine(Folder, f.Name))) return null;
    }
    return PathOf(files[0]);
  }

  static bool Download(ModelFile f, string path)
  {
    // Downloads go to a .part file so a broken or unchecked file is never found at the final path.
    string part = path + ".part";
    // Adds TLS 1.2, which .NET Framework may not enable by default, without removing other
    // protocols.
    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

    using (var web = new WebClient())
    {
      bool done = false;
      Exception error = null;
      web.DownloadProgressChanged += (s, e) => Rhino.UI.StatusBar.UpdateProgressMeter(
        (int)(e.BytesReceived * 100 / Math.Max(1, f.Bytes)), true);
      web.DownloadFileCompleted += (s, e) =>
      {
        error = e.Cancelled ? new OperationCanceledException() : e.Error;
        done = true;
      };
      Rhino.UI.StatusBar.ShowProgressMeter(0, 100, "Downloading " + f.Name, true, true);
      RhinoApp.WriteLine(string.Format("Outline: downloading {0} ({1:0.#} MB) from {2}... press Esc to cancel.",
        f.Name, f.Bytes / 1e6, new Uri(f.Url).Host));

      bool escape = false;
      EventHandler esc = (s, e) => { escape = true; };
      RhinoApp.EscapeKeyPressed += esc;
      try
      {
        web.DownloadFileAsync(new Uri(f.Url), part);
        while (!done)
        {
          // Keeps Rhino's message loop running so progress, Esc and the completion event are
          // delivered on this thread.
          RhinoApp.Wait();
          if (escape)
          {
            web.CancelAsync();
            // Reset so cancellation is requested once per key press.
            escape = false;
          }
          System.Threading.Thread.Sleep(30);
        }
      }
      finally
      {
        RhinoApp.EscapeKeyPressed -= esc;
        Rhino.UI.StatusBar.HideProgressMeter();
      }

      if (error != null)
      {
        RhinoApp.WriteLine("Outline: the download of " + f.Name + " failed (" + error.Message + ").");
        TryDelete(part);
        return false;
      }
    }

    // Compared case-insensitively, though the hash here is already lower case.
    if (!string.Equals(Sha256(part), f.Sha256, StringComparison.OrdinalIgnoreCase))
    {
      RhinoApp.WriteLine("Outline: " + f.Name + " did not match its checksum and was deleted.");
      TryDelete(part);
      return false;
    }

    // Replaces any stale file at the target before the move, since File.Move will not overwrite.
    if (File.Exists(path)) File.Delete(path);
    File.Move(part, path);
    return true;
  }

  static string Sha256(string path)
  {
    using (var hash = SHA256.Create())
    using (var stream = File.OpenRead(path))
      return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
  }

  static void TryDelete(string path)
  {
    try
    {
      File.Delete(path);
    }
    catch (IOException)
    { }
    catch (UnauthorizedAccessException)
    { }
  }

  [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
  static extern IntPtr LoadLibrary(string path);

  static bool nativeLoaded;

  /// Loads the onnxruntime.dll that sits beside this assembly by its full path, once.
  public static void LoadNativeRuntime()
  {
    if (nativeLoaded) return;
    string dll = Path.Combine(Path.GetDirectoryName(typeof(NeuralModels).Assembly.Location),
      "onnxruntime.dll");
    // When no dll sits beside the assembly, nothing is loaded and the default search applies; the
    // flag is still set.
    if (File.Exists(dll) && LoadLibrary(dll) == IntPtr.Zero)
      throw new Win32Exception(Marshal.GetLastWin32Error(), "cannot load " + dll);
    nativeLoaded = true;
  }
}
