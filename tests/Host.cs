// The hosts' part for the tests: the plug-in is loaded once per process, as the mod loader does,
// after attempts on an older and a newer game version it does not support; every log line is kept.
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BladeAlpha.Tests;

internal static class Host
{
    private static readonly Lazy<Start> Started = new(Boot);

    /// <summary>What the wrong-version attempt left behind, and the loaded plug-in.</summary>
    internal sealed record Start(string[] WrongVersionLog, bool WrongVersionConfig, int WrongVersionTicks, bool WrongVersionPatched,
        string[] LoadLog, string ConfigPath, BasePlugin Plugin);

    internal static Start Load() => Started.Value;
    internal static readonly Log Lines = new(Console.Out);

    private static Start Boot()
    {
        Console.SetOut(Lines);
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "blade-tests-" + Guid.NewGuid().ToString("N"));
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BladeAlpha.dll"));
        string config = Path.Combine(Paths.ConfigPath, "ralbenix_inc.blade.alpha.cfg");
        Application.unityVersion = "2022.3.21f1";

        int mark = Lines.Count;
        foreach (var version in new[] { "1.2.0.29", "1.2.0.31" })
        {
            Application.version = version;
            IL2CPPChainloader.LoadPlugin(assembly);
        }
        var wrong = Lines.Since(mark);
        bool wrongConfig = File.Exists(config);
        int ticks = Resources.FindObjectsOfTypeAll<BladeTick>().Count();
        bool patched = HarmonyLib.Harmony.GetAllPatchedMethods().Any();

        Application.version = "1.2.0.30";
        mark = Lines.Count;
        var plugin = IL2CPPChainloader.LoadPlugin(assembly);
        return new Start(wrong, wrongConfig, ticks, patched, Lines.Since(mark), config, plugin);
    }
}

/// <summary>Keeps every line written to the console and passes it on.</summary>
internal sealed class Log(TextWriter forward) : TextWriter
{
    private readonly List<string> lines = new();
    private readonly StringBuilder pending = new();
    public override Encoding Encoding => forward.Encoding;
    public int Count { get { lock (lines) return lines.Count; } }

    public override void Write(char value)
    {
        forward.Write(value);
        lock (lines)
            if (value == '\n') { lines.Add(pending.ToString()); pending.Clear(); }
            else if (value != '\r') pending.Append(value);
    }

    public string[] Since(int mark) { lock (lines) return lines.Skip(mark).ToArray(); }
}
