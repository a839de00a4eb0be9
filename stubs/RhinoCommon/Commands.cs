// A stand-in for RhinoCommon, written from the plug-in's callers: commands.
namespace Rhino.Commands;

public enum Result { Success, Cancel, Nothing, Failure }

public enum RunMode { Interactive, Scripted }

public abstract class Command {
    public abstract string EnglishName { get; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    /// How the host runs the command.
    public Result ExecuteCommand(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
}
