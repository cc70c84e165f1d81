using Gatekeeper.CameraScripts.HUD.SkillPanelStuff;
using Gatekeeper.Enemy.Base.StatusEffects;
using Gatekeeper.Enemy.Base.StatusEffects.Bleeding;
using Gatekeeper.General.InputSystem;
using Gatekeeper.General.InputSystem.Enums;
using Gatekeeper.Infrastructure.Providers.InfoProviders;
using Gatekeeper.StatusEffects;
using UnityEngine;
using Xunit;
using static BladeAlpha.Tests.Run;

namespace BladeAlpha.Tests;

public class FanSlashTests
{
    [Fact]
    public void FanSlashCutsTheEnemiesAheadAndLunges()
    {
        var (world, blade) = Start();
        var figure = Figure(blade);
        var ahead = world.AddEnemy(new Vector3(0, 0, 3));
        var side = world.AddEnemy(new Vector3(4.4f, 0, 0));
        var spared = new[] { world.AddEnemy(new Vector3(0, 0, -3)), world.AddEnemy(new Vector3(0, 0, 5.2f)), world.AddEnemy(new Vector3(0, 2.5f, 2)) };
        var cup = world.AddCup(new Vector3(-1, 0, 2));
        blade.playableCharacterMain.Skills.UseFirstSkill();
        Assert.Equal(new[] { "Draw", "BasicIn", "BasicRight", "BasicOutLeft", "Sheathe", "Lobby" }, Clips(figure, 1.2f));
        Assert.Equal((75f, 75f, 25f), (ahead.CurrentHealth, side.CurrentHealth, cup.Health));
        Assert.All(spared, enemy => Assert.Equal(100, enemy.CurrentHealth));
        Assert.Equal(.92f, blade.transform.position.z, 3);
        Assert.Equal(Vector3.zero, blade.Controller.GetCharacterMovement().velocity);

        // Held Attack alternates swings; released, the mirrored exit, Sheathe, then locomotion.
        string[] log = null;
        Traced(() => log = Logged(() =>
        {
            GameplayInputManager.SetButton(ActionName.Attack, true);
            Engine.Run(.7f);
            GameplayInputManager.SetButton(ActionName.Attack, false);
            Engine.Run(1f);
        }));
        var clips = log.Where(line => line.Contains("Blade clip ")).Select(line => line.Split("Blade clip ")[1].Split(',')[0]).ToList();
        Assert.Equal(new[] { "Draw", "BasicIn", "BasicRight", "BasicLeft" }, clips.Take(4));
        Assert.Equal("Lobby", figure.Clip);
        var swings = clips.Where(clip => clip is "BasicRight" or "BasicLeft").ToList();
        Assert.All(swings.Zip(swings.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
        Assert.Equal(new[] { swings[^1] == "BasicRight" ? "BasicOutLeft" : "BasicOutRight", "Sheathe" }, clips.TakeLast(2));
        Assert.Equal(Math.Max(0, 75 - 25 * swings.Count), ahead.CurrentHealth);
        Assert.Equal((100f, 100f), (spared[0].CurrentHealth, spared[2].CurrentHealth));
        // A trail destroyed from outside, as by a scene unload, starts again within the swing.
        blade.playableCharacterMain.Skills.UseFirstSkill();
        for (int frame = 0; frame < 60 && Named("Blade swept steel").Length == 0; frame++) Engine.Step(1 / 60f);
        UnityEngine.Object.Destroy(Named("Blade swept steel")[0].gameObject);
        Engine.Run(.05f);
        Assert.NotEmpty(Named("Blade swept steel"));
    }

    [Fact]
    public void EvolutionsRaiseTheBleedSpeedUpSwingsAndAddTheWind()
    {
        var (world, blade) = Start();
        var figure = Figure(blade);
        var skill = blade.Data.SkillsData.Skills[(SkillType)1];
        var enemy = world.AddEnemy(new Vector3(0, 0, 3), 1000);
        var holder = enemy.GetComponent<EnemyStatusEffectsHolder>();
        void Press() { blade.playableCharacterMain.Skills.UseFirstSkill(); Engine.Run(1f); }
        // 1: a roll of 0.05 to 0.15 bleeds only with Serrated Edge.
        Seed(roll => roll >= .05f && roll < .15f);
        Press();
        Assert.Equal(0, holder.GetStacksQuantity(StatusEffectType.Bleeding, false));
        skill.CurrentSkillLevel = 1;
        Seed(roll => roll >= .05f && roll < .15f);
        Traced(() => Assert.Contains(Logged(Press), line => line.Contains("Blade native bleed confirmed")));
        Assert.Equal(1, holder.GetStacksQuantity(StatusEffectType.Bleeding, false));

        // 2: Blade Dance, 5 % faster per swing up to 40 %, fading 20 % a second once released.
        skill.CurrentSkillLevel = 2;
        var fighter = BladeTick.Get(blade);
        var swingFrames = new List<int>();
        GameplayInputManager.SetButton(ActionName.Attack, true);
        for (int frame = 0; frame < 200; frame++)
        {
            string before = figure.Clip;
            Engine.Step(1 / 60f);
            if (figure.Clip is "BasicRight" or "BasicLeft") { if (before != figure.Clip) swingFrames.Add(0); swingFrames[^1]++; }
        }
        Assert.Equal(.4f, fighter.DevDance, 3);
        Assert.True(swingFrames[^2] < swingFrames[0] * .8f, $"swings of {string.Join(", ", swingFrames)} frames");
        GameplayInputManager.SetButton(ActionName.Attack, false);
        Engine.Run(1f);
        Assert.Equal(.2f, fighter.DevDance, 1);

        // 3: Severing Wind, every third swing, within 8 m and 72 degrees.
        (world, blade) = Start();
        blade.Data.SkillsData.Skills[(SkillType)1].CurrentSkillLevel = 3;
        var far = world.AddEnemy(new Vector3(0, 0, 7.5f));
        var wide = world.AddEnemy(new Vector3(5.5f, 0, 5.5f));
        blade.playableCharacterMain.Skills.UseFirstSkill();
        Engine.Run(1f);
        blade.playableCharacterMain.Skills.UseFirstSkill();
        Engine.Run(1f);
        Assert.Equal(100, far.CurrentHealth);
        blade.playableCharacterMain.Skills.UseFirstSkill();
        Engine.Run(1f);
        Assert.Equal((85f, 100f), (far.CurrentHealth, wide.CurrentHealth));
    }

    [Fact]
    public void OpenWoundHealsOnAHitOfABleedingEnemy()
    {
        var (world, blade) = Start();
        blade.Data.HealthData.CurrentHealth = 100;
        var bleeding = world.AddEnemy(new Vector3(0, 0, 3));
        var clean = world.AddEnemy(new Vector3(1, 0, 3));
        bleeding.GetComponent<EnemyStatusEffectsHolder>().ClientAddEffect(new EnemyBleedingEffect(blade, 6), true, false);
        Seed(roll => roll < .25f);
        blade.playableCharacterMain.Skills.UseFirstSkill();
        Engine.Run(1f);
        Assert.Equal((true, false), (bleeding.LastHitOpenedWound, clean.LastHitOpenedWound));
        Assert.Equal(104, blade.Data.HealthData.CurrentHealth, 3);
        // A failed roll: no wound, no heal.
        Seed(roll => roll >= .25f);
        blade.playableCharacterMain.Skills.UseFirstSkill();
        Engine.Run(1f);
        Assert.False(bleeding.LastHitOpenedWound);
        Assert.Equal(104, blade.Data.HealthData.CurrentHealth, 3);
    }

    [Fact]
    public void FanSlashCooldownComesFromTheConfig()
    {
        var (_, blade) = Start();
        var figure = Figure(blade);
        var cooldown = Setting<float>("FanSlash", "Cooldown");
        string PressAfter(float seconds)
        {
            Engine.Run(seconds);
            blade.playableCharacterMain.Skills.UseFirstSkill();
            Engine.Step(1 / 60f);
            return figure.Clip;
        }
        try
        {
            Assert.NotEqual("Lobby", PressAfter(0));
            Assert.NotEqual("Lobby", PressAfter(1f));
            cooldown.Value = 2;
            Assert.NotEqual("Lobby", PressAfter(1f));
            Assert.Equal("Lobby", PressAfter(1f));
            Assert.NotEqual("Lobby", PressAfter(1.1f));
            // The database shows a negative cooldown as 0.
            cooldown.Value = -3;
            MenuTests.Menu();
            Assert.Equal(0, DatabaseInfoProvider.Gatekeepers.GetCharacterByType(Blade).SkillInfos[(SkillType)1].SkillInfo.CooldownTime);
        }
        finally { cooldown.Value = 0; }
    }
}
