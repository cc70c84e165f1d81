using System.Reflection;
using BepInEx.Configuration;
using Gatekeeper.Char_Scripts.General;
using StandIns;
using UnityEngine;

namespace BladeAlpha.Tests;

/// <summary>The hosts' part of a run: a fresh level with a spawned hero, frames and the log.</summary>
internal static class Run
{
    internal const CharacterType Blade = (CharacterType)77;

    /// <summary>The menu as the game sets it up (database, selector, network prefab), then a run with the hero.</summary>
    internal static (GameWorld World, CharManager Player) Start(CharacterType hero = Blade)
    {
        var world = MenuTests.Menu();
        world.Selector.gameObject.SetActive(true);
        world.Menu.SetupMenu();
        return (world, world.StartRun(hero));
    }

    /// <summary>Blade's figure as its fighter plays it.</summary>
    internal static BladeRig.BladeVisual Figure(CharManager player) => (BladeRig.BladeVisual)typeof(BladeFighter)
        .GetField("visual", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(BladeTick.Get(player));

    internal static string[] Logged(Action action)
    {
        int mark = Host.Lines.Count;
        action();
        return Host.Lines.Since(mark);
    }

    /// <summary>A setting of the plug-in's config file, as the player would edit it.</summary>
    internal static ConfigEntry<T> Setting<T>(string section, string key) => Host.Load().Plugin.Config.Bind(section, key, default(T), "");

    /// <summary>Steps frames of 1/60 s, listing each clip the figure plays, in order.</summary>
    internal static List<string> Clips(BladeRig.BladeVisual figure, float seconds)
    {
        var clips = new List<string> { figure.Clip };
        for (float elapsed = 0; elapsed < seconds; elapsed += 1 / 60f)
        {
            Engine.Step(1 / 60f);
            if (clips[^1] != figure.Clip) clips.Add(figure.Clip);
        }
        return clips;
    }

    /// <summary>A seed whose first UnityEngine.Random.value passes the test; the generator is left seeded with it.</summary>
    internal static void Seed(Func<float, bool> first)
    {
        int seed = 0;
        do UnityEngine.Random.InitState(++seed); while (!first(UnityEngine.Random.value));
        UnityEngine.Random.InitState(seed);
    }

    internal static void Traced(Action action)
    {
        var trace = Setting<bool>("Diagnostics", "LogCombat");
        trace.Value = true;
        try { action(); } finally { trace.Value = false; }
    }

    internal static Transform[] Named(string name) =>
        Resources.FindObjectsOfTypeAll<Transform>().Where(node => node.name == name).ToArray();
}
