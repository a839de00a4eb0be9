// A stand-in for RhinoCommon, written from the plug-in's callers: the file dialog and the status bar.
namespace Rhino.UI;

/// Prints its title and reads the file name as one typed line; an empty line cancels it.
public class OpenFileDialog {
    public string Title { get; set; }
    public string Filter { get; set; }
    public string FileName { get; set; }

    public bool ShowOpenDialog() {
        RhinoApp.WriteLine(Title + ":");
        string line = RhinoApp.In.ReadLine()?.Trim();
        if (string.IsNullOrEmpty(line)) return false;
        FileName = line;
        return true;
    }
}

/// There is no status bar, so progress is not shown.
public static class StatusBar {
    public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete) => 1;
    public static int UpdateProgressMeter(int position, bool absolute) => 1;
    public static void HideProgressMeter() { }
}
