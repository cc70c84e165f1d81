/*
 * Tests Blade's Triple Dash ultimate end to end: its clip sequence, the distance it covers, damage
 * and bleed on enemies along its path, the level-based evolutions and how it cancels. A test
 * presets a collider filter on the mover, runs the skill for a number of frames, and then checks
 * that invulnerability, rotation mode and the filter are back to their earlier state. The
 * DashDistance setting is changed in one test and set back to 17.5 in a finally block.
 */
using System.Globalization;
using EasyCharacterMovement;
using Gatekeeper.CameraScripts.HUD.SkillPanelStuff;
using Gatekeeper.Char_Scripts.General;
using Gatekeeper.Char_Scripts.General.CharacterController;
using Gatekeeper.Enemy.Base.StatusEffects;
using Gatekeeper.Enemy.Base.StatusEffects.Bleeding;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static BladeAlpha.Tests.Run;

namespace BladeAlpha.Tests;

public class TripleDashTests
{
    /// <summary>A collision filter the game had installed on the mover before the cast.</summary>
    private static GatekeeperCharacterMovement.ColliderFilterCallback Preset(CharManager blade) =>
        blade.Controller.GetCharacterMovement().colliderFilterCallback = (Func<Collider, bool>)(_ => false);

    [Fact]
    public void TripleDashCutsThroughTheEnemiesOnItsPath()
    {
        var (world, blade) = Start();
        var figure = Figure(blade);
        var mover = blade.Controller.GetCharacterMovement();
        var filter = Preset(blade);
        var path = new[] { world.AddEnemy(new Vector3(0, 0, 8), 1000), world.AddEnemy(new Vector3(.5f, 0, 30), 1000), world.AddEnemy(new Vector3(0, 0, 45), 1000) };
        var aside = world.AddEnemy(new Vector3(8, 0, 20), 1000);
        string[] log = null;
        Traced(() => log = Logged(() =>
        {
            blade.playableCharacterMain.Skills.UseFourthSkill();
            Engine.Run(.5f);
            Assert.Equal(RotationMode.None, blade.Controller.GetRotationMode());
            Assert.False(blade.Data.CanTakeDamage);
            // While dashing, the mover uses a different filter, rotation is turned off and damage
            // is blocked.
            Assert.NotSame(filter, mover.colliderFilterCallback);
            Engine.Run(2.2f);
        }));
        // The clip lines must come in this exact order, from UltIn through the three legs to
        // Sheathe.
        Assert.Equal(new[] { "UltIn", "UltRight", "UltLeft", "UltFinal", "UltOut", "Sheathe" },
            log.Where(line => line.Contains("Blade clip ")).Select(line => line.Split("Blade clip ")[1].Split(',')[0]));
        Assert.Equal("Lobby", figure.Clip);
        // Three legs of 17.5 m each end the body at z = 52.5.
        Assert.Equal(52.5f, blade.transform.position.z, 1);
        Assert.True(blade.Data.CanTakeDamage);
        // Compares by method pointer, so the filter only has to point to the same function as the
        // preset one.
        Assert.Equal(filter.Pointer, mover.colliderFilterCallback.Pointer);
        Assert.NotEqual(RotationMode.None, blade.Controller.GetRotationMode());
        // Each enemy on the path takes 77 once; three marks then bleed 12 a second for 6 s.
        Assert.All(path, enemy => Assert.Single(log, line => line.Contains($"target={enemy.GetInstanceID()} ") && line.Contains("hpLost=77.0")));
        Assert.Equal(1000, aside.CurrentHealth);
        float first = path[0].CurrentHealth;
        Engine.Run(1f);
        // One second later the first enemy has lost exactly 12 more to bleed.
        Assert.Equal(first - 12, path[0].CurrentHealth);
        Engine.Run(6f);
        // Six more seconds give at most 6 × 12 = 72 of bleed; the lower bound of 60 allows for
        // tick timing.
        Assert.InRange(1000 - 77 - path[0].CurrentHealth, 60, 72);

        // Each dash is kept to 30 m.
        var distance = Setting<float>("TripleDash", "DashDistance");
        // With 40 m asked for, each leg is held to 30 m, so three legs reach z = 90.
        distance.Value = 40;
        try
        {
            (_, blade) = Start();
            blade.playableCharacterMain.Skills.UseFourthSkill();
            Engine.Run(3f);
            Assert.Equal(90, blade.transform.position.z, 1);
        }
        finally { distance.Value = 17.5f; }
    }

    [Fact]
    public void TripleDashEvolutionsAddRelentlessThirstyAndFinalBreath()
    {
        // Hits per leg of an enemy met on all three legs: the look turns back for the second.
        float[] Legs(int level)
        {
            var (world, blade) = Start();
            var figure = Figure(blade);
            blade.Data.SkillsData.Skills[(SkillType)4].CurrentSkillLevel = level;
            var enemy = world.AddEnemy(new Vector3(0, 0, 8), 1000);
            string[] log = null;
            Traced(() => log = Logged(() =>
            {
                blade.playableCharacterMain.Skills.UseFourthSkill();
                for (int frame = 0; frame < 180; frame++)
                {
                    blade.PlaneRay.Look = figure.Clip == "UltLeft" ? Vector3.back : Vector3.forward;
                    Engine.Step(1 / 60f);
                }
            }));
            return log.Where(line => line.Contains($"target={enemy.GetInstanceID()} ") && line.Contains("hpLost="))
                .Select(line => float.Parse(line.Split("hpLost=")[1].Split(' ')[0], CultureInfo.InvariantCulture)).ToArray();
        }
        // At level 0 every hit is 77. At level 1 each later hit on the same enemy grows: 77, then
        // 96.25, then 115.5.
        Assert.Equal(new[] { 77f, 77f, 77f }, Legs(0));
        var legs = Legs(1);
        Assert.Equal(3, legs.Length);
        Assert.All(legs.Zip(new[] { 77, 77 * 1.25f, 77 * 1.5f }), leg => Assert.Equal(leg.Second, leg.First, .1f));

        // 2: Thirsty, the final leg gains 10 % per bleed stack, at most 150 %; 3: Final Breath after sheathing.
        var (world, blade) = Start();
        blade.Data.SkillsData.Skills[(SkillType)4].CurrentSkillLevel = 3;
        // Both enemies sit on the last leg, from 35 to 52.5, so each is hit only once.
        var few = world.AddEnemy(new Vector3(0, 0, 45), 1000);
        var many = world.AddEnemy(new Vector3(-.5f, 0, 46), 1000);
        var near = world.AddEnemy(new Vector3(5.7f, 0, 52.5f), 1000);
        foreach (var (enemy, stacks) in new[] { (few, 5), (many, 20) })
            for (int stack = 0; stack < stacks; stack++)
                enemy.GetComponent<EnemyStatusEffectsHolder>().ClientAddEffect(new EnemyBleedingEffect(blade, 10), true, false);
        blade.playableCharacterMain.Skills.UseFourthSkill();
        Engine.Run(2.7f);
        // Five stacks add 50 %, giving 77 × 1.5 = 115.5. Twenty stacks would add 200 %, but the
        // cap holds the bonus at 150 %, giving 77 × 2.5 = 192.5.
        Assert.Equal((1000 - 77 * 1.5f, 1000 - 77 * 2.5f), (few.CurrentHealth, many.CurrentHealth));
        // The enemy beside the end point takes 30 after the sheathe and is pushed past x = 7.5.
        Assert.Equal(970, near.CurrentHealth);
        Assert.True(near.transform.position.x > 7.5f);
    }

    [Fact]
    public void TripleDashCancelsCleanly()
    {
        // Each cause breaks the cast in a different way: losing ownership, destroying the
        // controller, or changing the active scene.
        foreach (var (cause, cancel) in new (string, Action<CharManager>)[]
                 {
                     ("ownership", blade => blade.IsOwner = false),
                     ("mover", blade => UnityEngine.Object.Destroy(blade.Controller)),
                     ("scene", _ => SceneManager.SetActiveScene(SceneManager.CreateScene("Level 2")))
                 })
        {
            var (_, blade) = Start();
            var mover = blade.Controller.GetCharacterMovement();
            var filter = Preset(blade);
            blade.playableCharacterMain.Skills.UseFourthSkill();
            Engine.Run(.5f);
            cancel(blade);
            Engine.Run(.1f);
            var stopped = blade.transform.position;
            Engine.Run(.5f);
            // Once cancelled, the body must not move at all over the next half second.
            Assert.True((blade.transform.position - stopped).sqrMagnitude < 1e-8f, cause);
            Assert.True(blade.Data.CanTakeDamage, cause);
            Assert.True(filter.Pointer == mover.colliderFilterCallback.Pointer, cause);
            // When the controller has been destroyed, only damage and the filter can be checked;
            // otherwise rotation must be back on.
            Assert.True(!blade.Controller || blade.Controller.GetRotationMode() != RotationMode.None, cause);
        }
    }
}
