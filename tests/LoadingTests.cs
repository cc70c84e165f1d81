using HarmonyLib;
using Gatekeeper.Char_Scripts.General;
using UnityEngine;
using Xunit;

namespace BladeAlpha.Tests;

public class LoadingTests
{
    [Fact]
    public void LoadsOnlyOnTheSupportedGameVersion()
    {
        var start = Host.Load();
        // 1.2.0.29 and 1.2.0.31: the warning and nothing else.
        foreach (var version in new[] { "1.2.0.29", "1.2.0.31" })
            Assert.Contains(start.WrongVersionLog, line => line.Contains("[Warning:Blade Alpha] Blade expects Gatekeeper 1.2.0.30, running " + version));
        // Two lines for two attempts means each attempt logged its warning and nothing more.
        Assert.Equal(2, start.WrongVersionLog.Length);
        Assert.False(start.WrongVersionConfig);
        Assert.Equal(0, start.WrongVersionTicks);
        Assert.False(start.WrongVersionPatched);
        // 1.2.0.30: settings in the config file, the tick component and every patch.
        Assert.Contains(start.LoadLog, line => line.Contains("Blade loaded: app=1.2.0.30 unity=2022.3.21f1, enum 77, asset id BLADE_ALPHA"));
        var config = File.ReadAllText(start.ConfigPath);
        foreach (var setting in new[] { "[FanSlash]", "[HolographicCounter]", "ShieldDuration = 1.6", "[GhostStep]", "DashDistance = 8.5",
                     "GhostDuration = 1.65", "[TripleDash]", "DashDistance = 17.5", "Cooldown = 19", "[Diagnostics]", "LogCombat = false" })
            Assert.Contains(setting, config);
        Assert.Single(Resources.FindObjectsOfTypeAll<BladeTick>());
        var move = AccessTools.Method(typeof(Gatekeeper.Char_Scripts.General.CharacterController.GatekeeperCharacterMovement), "Move");
        var patches = Harmony.GetPatchInfo(move);
        // GetPatchInfo counts the patches of every Harmony owner on Move: three prefixes and two
        // postfixes in all.
        Assert.Equal(3, patches.Prefixes.Count);
        Assert.Equal(2, patches.Postfixes.Count);
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(CharManager), nameof(CharManager.TakeDamage))));
    }
}
