using EasyCharacterMovement;
using Gatekeeper.CameraScripts.HUD.SkillPanelStuff;
using Gatekeeper.Enemy.Base.StatusEffects;
using Gatekeeper.StatusEffects;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static BladeAlpha.Tests.Run;

namespace BladeAlpha.Tests;

public class GhostStepTests
{
    [Fact]
    public void GhostStepCutsRetreatsAndPhases()
    {
        var (world, blade) = Start();
        var figure = Figure(blade);
        var health = blade.Data.HealthData;
        blade.PlaneRay.Look = Vector3.right;
        var cut = world.AddEnemy(new Vector3(3, 0, 0));
        var spared = new[] { world.AddEnemy(new Vector3(0, 0, 3)), world.AddEnemy(new Vector3(5, 0, 0)) };
        blade.playableCharacterMain.Skills.UseThirdSkill();
        Assert.Equal("Ghost", figure.Clip);
        Engine.Run(.6f);
        Assert.Equal((80f, 100f, 100f), (cut.CurrentHealth, spared[0].CurrentHealth, spared[1].CurrentHealth));
        Assert.Equal(Vector3.zero, blade.transform.position);
        Engine.Run(.3f);
        Assert.Equal(RotationMode.None, blade.Controller.GetRotationMode());
        Assert.False(blade.Data.CanTakeDamage);
        Engine.Run(.4f);
        Assert.Equal(-8.5f, blade.transform.position.x, 2);
        Assert.Equal(90, blade.Controller.GetRotation().eulerAngles.y, 1);
        Assert.Equal(RotationMode.OrientRotationToMovement, blade.Controller.GetRotationMode());
        // Phased: hits do nothing, and an outside write waits for the release.
        cut.Attack(blade, 50);
        blade.playableCharacterMain.ServerSetCanTakeDamage(true);
        Assert.Equal((210f, false), (health.CurrentHealth, blade.Data.CanTakeDamage));
        Engine.Run(1.5f);
        Assert.False(blade.Data.CanTakeDamage);
        Engine.Run(.2f);
        Assert.True(blade.Data.CanTakeDamage);
        cut.Attack(blade, 50);
        Assert.Equal(160, health.CurrentHealth);

        // A write of false during the phase holds after it; the distance is clamped to 14 m, the duration to 0 s.
        var distance = Setting<float>("GhostStep", "DashDistance");
        var duration = Setting<float>("GhostStep", "GhostDuration");
        (distance.Value, duration.Value) = (20, -1);
        try
        {
            (_, blade) = Start();
            blade.playableCharacterMain.Skills.UseThirdSkill();
            Engine.Run(1f);
            blade.playableCharacterMain.ServerSetCanTakeDamage(false);
            Engine.Run(.3f);
            Assert.Equal(-14, blade.transform.position.z, 2);
            Assert.False(BladeTick.Get(blade).DevIsPhased);
            Assert.False(blade.Data.CanTakeDamage);
        }
        finally { (distance.Value, duration.Value) = (8.5f, 1.65f); }
    }

    [Fact]
    public void GhostStepEvolutionsLeaveEchoesSpeedTheRunAndBleed()
    {
        // 1: Phantom Trail, three echoes bursting half a second after they were left, none after a scene change.
        string[] Echoes(bool changeScene, out float enemyHealth)
        {
            var (world, blade) = Start();
            blade.Data.SkillsData.Skills[(SkillType)3].CurrentSkillLevel = 1;
            blade.PlaneRay.Look = Vector3.right;
            var enemy = world.AddEnemy(new Vector3(0, 0, -2));
            string[] log = null;
            Traced(() => log = Logged(() =>
            {
                blade.playableCharacterMain.Skills.UseThirdSkill();
                Engine.Run(.8f);
                if (changeScene) SceneManager.SetActiveScene(SceneManager.CreateScene("Level 2"));
                Engine.Run(1f);
            }));
            enemyHealth = enemy.CurrentHealth;
            return log.Where(line => line.Contains("Blade Phantom Trail amount=10.00")).ToArray();
        }
        Assert.Equal(3, Echoes(false, out float health).Length);
        Assert.Equal(90, health);
        Assert.Empty(Echoes(true, out health));
        Assert.Equal(100, health);

        // 2: Beyond Reality, this Blade runs 35 % faster while phased, and the phase lasts 0.5 s longer.
        var (world, blade) = Start();
        var other = world.Level.Spawn(world.Hybrid, Vector3.right * 10, false);
        blade.Data.SkillsData.Skills[(SkillType)3].CurrentSkillLevel = 2;
        blade.playableCharacterMain.Skills.UseThirdSkill();
        Engine.Run(1.3f);
        Assert.Equal((15 * 1.35f, 15f), (blade.Data.MoveSpeedData.ClientGetMoveSpeed(), other.Data.MoveSpeedData.ClientGetMoveSpeed()));
        Engine.Run(1.95f);
        Assert.False(blade.Data.CanTakeDamage);
        Engine.Run(.3f);
        Assert.True(blade.Data.CanTakeDamage);
        Assert.Equal(15, blade.Data.MoveSpeedData.ClientGetMoveSpeed());

        // 3: the cut leaves three native Bleeding stacks.
        (world, blade) = Start();
        blade.Data.SkillsData.Skills[(SkillType)3].CurrentSkillLevel = 3;
        var enemy = world.AddEnemy(new Vector3(0, 0, 3));
        blade.playableCharacterMain.Skills.UseThirdSkill();
        Engine.Run(.6f);
        Assert.Equal(3, enemy.GetComponent<EnemyStatusEffectsHolder>().GetStacksQuantity(StatusEffectType.Bleeding, false));
    }

    [Fact]
    public void IncomingDamageIsLoggedDuringThePhaseAndShortlyAfter()
    {
        var (world, blade) = Start();
        var enemy = world.AddEnemy(new Vector3(0, 0, -12));
        Traced(() =>
        {
            blade.playableCharacterMain.Skills.UseThirdSkill();
            Engine.Run(1.5f);
            Assert.Contains(Logged(() => enemy.Attack(blade, 10)), line => line.Contains("Blade Ghost Step incoming cast=1") &&
                line.Contains("phase=free-run source=Enemy amount=10.0 hp=210.0->210.0"));
            Engine.Run(3f);
            Assert.Contains(Logged(() => enemy.Attack(blade, 10)), line => line.Contains("phase=material") && line.Contains("hp=210.0->200.0"));
            Engine.Run(2f);
            Assert.DoesNotContain(Logged(() => enemy.Attack(blade, 10)), line => line.Contains("Blade Ghost Step incoming"));
        });
    }
}
