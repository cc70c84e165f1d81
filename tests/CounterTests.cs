using Gatekeeper.CameraScripts.HUD.SkillPanelStuff;
using Gatekeeper.Enemy.Base.StatusEffects;
using Gatekeeper.StatusEffects;
using Gatekeeper.Utility;
using UnityEngine;
using Xunit;
using static BladeAlpha.Tests.Run;

namespace BladeAlpha.Tests;

public class CounterTests
{
    [Fact]
    public void CounterCancelsAFrontalHitAndAnswersWithAWave()
    {
        var (world, blade) = Start();
        var figure = Figure(blade);
        var health = blade.Data.HealthData;
        var front = world.AddEnemy(new Vector3(0, 0, 3));
        var behind = world.AddEnemy(new Vector3(0, 0, -3));
        var far = world.AddEnemy(new Vector3(0, 0, 7));
        blade.playableCharacterMain.Skills.UseSecondSkill();
        Assert.Equal("CounterMiss", figure.Clip);
        Engine.Run(1f);
        Assert.Equal(49, figure.Frame);
        // A shield destroyed from outside, as by a scene unload, is built again on the next frame.
        UnityEngine.Object.Destroy(Assert.Single(Named("Blade holographic half shell")).gameObject);
        Engine.Run(.05f);
        Assert.Single(Named("Blade holographic half shell"));
        // From behind, Bleeding, without a source or without damage: the native path.
        behind.Attack(blade, 10);
        blade.TakeDamage(front, 10, DamageType.Bleeding, false, false, false);
        blade.TakeDamage(null, 10, DamageType.Melee, false, false, false);
        blade.TakeDamage(front, 0, DamageType.Melee, false, false, false);
        Assert.Equal((180f, "CounterMiss"), (health.CurrentHealth, figure.Clip));
        front.Attack(blade, 30);
        Assert.Equal((180f, "CounterHit"), (health.CurrentHealth, figure.Clip));
        Assert.Equal((58f, 58f, 100f), (front.CurrentHealth, behind.CurrentHealth, far.CurrentHealth));
        Assert.True(front.transform.position.z > 3.5f && behind.transform.position.z < -3.5f);
        front.Attack(blade, 10);
        Assert.Equal(170, health.CurrentHealth);
        Engine.Run(1.5f);
        Assert.Equal("Lobby", figure.Clip);

        // Unanswered, the guard expires after ShieldDuration at frame 86.
        (_, blade) = Start();
        figure = Figure(blade);
        blade.playableCharacterMain.Skills.UseSecondSkill();
        Engine.Run(2.45f);
        Assert.Equal(("CounterMiss", 49f), (figure.Clip, figure.Frame));
        Traced(() => Assert.Contains(Logged(() => Engine.Run(.2f)), line => line.Contains("Blade Counter expired without impact")));
        Assert.True(figure.Clip == "Lobby" || figure.Frame >= 86);
        // The guard never lasts under 0.1 s.
        var shield = Setting<float>("HolographicCounter", "ShieldDuration");
        shield.Value = 0;
        try
        {
            (_, blade) = Start();
            figure = Figure(blade);
            blade.playableCharacterMain.Skills.UseSecondSkill();
            Engine.Run(1.02f);
            Assert.Equal(49, figure.Frame);
            Engine.Run(.1f);
            Assert.True(figure.Frame > 86);
        }
        finally { shield.Value = 1.6f; }
    }

    [Fact]
    public void CounterEvolutionsReflectShatterAndRefund()
    {
        (float Wave, Gatekeeper.NPC.NpcCharacter Front) Counter(int level, float hit, bool damageOn)
        {
            var (world, blade) = Start();
            blade.Data.SkillsData.Skills[SkillType.Skill2SpecialAttack].CurrentSkillLevel = level;
            var front = world.AddEnemy(new Vector3(0, 0, 3), 1000);
            blade.playableCharacterMain.Skills.UseSecondSkill();
            Engine.Run(1f);
            if (!damageOn) blade.playableCharacterMain.ServerSetCanTakeDamage(false);
            front.Attack(blade, hit);
            return (1000 - front.CurrentHealth, front);
        }
        // 1: twice the absorbed hit on top, at most three times Blade's damage; nothing absorbed while damage is off.
        Assert.Equal(42 + 20, Counter(1, 10, true).Wave, 3);
        Assert.Equal(42 + 60, Counter(1, 50, true).Wave, 3);
        Assert.Equal(42, Counter(1, 50, false).Wave, 3);
        // 2: two native Bleeding stacks on the enemies hit, and the shatter.
        var front = Counter(2, 10, true).Front;
        Assert.Equal(2, front.GetComponent<EnemyStatusEffectsHolder>().GetStacksQuantity(StatusEffectType.Bleeding, false));
        Assert.NotEmpty(Named("Blade shattered hologram fragments"));

        // 3: Samurai's Patience, an unanswered guard refunds 60 % of the full cooldown.
        var (_, blade) = Start();
        var figure = Figure(blade);
        var item = blade.Data.SkillsData.Skills[SkillType.Skill2SpecialAttack];
        item.CurrentSkillLevel = 3;
        blade.playableCharacterMain.Skills.UseSecondSkill();
        Traced(() => Assert.Contains(Logged(() => Engine.Run(2.7f)), line => line.Contains("Blade Samurai's Patience full=7.00 remaining=0.2")));
        Assert.InRange(item.CurrentCooldown, .05f, .15f);
        Engine.Run(.3f);
        blade.playableCharacterMain.Skills.UseSecondSkill();
        Assert.Equal("CounterMiss", figure.Clip);
    }
}
