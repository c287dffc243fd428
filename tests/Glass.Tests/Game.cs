using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;

namespace Glass.Tests;

[CollectionDefinition("game", DisableParallelization = true)]
public class GameCollection { }

/// <summary>
/// The game started in this process as the Player starts it, in a folder of its own, driven by the
/// Player's lines; what the game logs and the lines print is gathered in one text.
/// </summary>
public sealed class Game
{
    public string Folder { get; }
    readonly StringWriter _out = new();
    readonly Runner _runner;

    public Game(string options = "", string folder = null)
    {
        Folder = folder ?? Directory.CreateTempSubdirectory("glass").FullName;
        Directory.SetCurrentDirectory(Folder);
        Console.SetOut(_out);
        Assert.True(Program.Start(options.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
        _runner = new Runner(_out);
    }

    /// <summary>Runs lines (separated by "; ") and returns what was printed meanwhile.</summary>
    public string Do(string lines)
    {
        int from = _out.GetStringBuilder().Length;
        foreach (var line in lines.Split("; "))
            _runner.Run(line);
        return _out.ToString().Substring(from);
    }

    public string Output => _out.ToString();

    public string File(string name) => System.IO.File.ReadAllText(Path.Combine(Folder, name));

    /// <summary>
    /// Runs a test body (a lambda that captures nothing) in a fresh load of the game's assemblies,
    /// so every static of the game and the stand-in starts anew, as in a new process.
    /// </summary>
    public static void Isolated(Action body) => Isolated((Delegate)body);

    public static void Isolated(Action<string> body, string folder) => Isolated((Delegate)body, folder);

    static void Isolated(Delegate body, params object[] args)
    {
        var copy = new Fresh().LoadFromAssemblyPath(typeof(Game).Assembly.Location);
        var method = (MethodInfo)copy.ManifestModule.ResolveMethod(body.Method.MetadataToken)!;
        var target = method.IsStatic ? null : method.DeclaringType!.GetField("<>9", BindingFlags.Static | BindingFlags.Public)!.GetValue(null);
        try { method.Invoke(target, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); }
    }

    sealed class Fresh : AssemblyLoadContext
    {
        protected override Assembly Load(AssemblyName name) =>
            name.Name is "Unity" or "Glass" or "Player" or "Glass.Tests"
                ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"))
                : null;
    }
}
