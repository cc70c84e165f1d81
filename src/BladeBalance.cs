using System;
using UnityEngine;

namespace BladeAlpha;

/// <summary>The approved Alpha formulas. Actor ticks supply elapsed time, never game speed.</summary>
internal static class BladeBalance
{
    // Native CharBaseStats.moveSpeed=15 × the movement action's 1.5 sprint multiplier.
    internal const float BaseMovementSpeed = 15f;
    internal const float NativeSprintMultiplier = 1.5f;
    internal const float Fan = 1.25f, Counter = 2.1f, Ghost = 1f, Triple = 3.85f;
    internal const float BasicBleedChance = .05f, SerratedChance = .15f, BleedDuration = 6;
    internal const float DanceStep = .05f, DanceCap = .4f, DanceDecay = .2f;
    internal const int WindInterval = 3;
    /// <summary>
    /// WindHalfAngle is measured from the facing direction; descriptions show the full cone, 72.
    /// </summary>
    internal const float WindDamage = .75f, WindRadius = 8f, WindHalfAngle = 36f;
    internal const float ReflectRatio = 2f, ReflectCap = 3f, Refund = .6f;
    internal const int ShatterStacks = 2, DeepStacks = 3, UltimateStacks = 3, PhantomLimit = 3;
    internal const float PhantomDamage = .5f, PhantomDelay = .5f, PhantomRadius = 2.5f;
    internal const float GhostSpeed = .35f, GhostExtension = .5f, RelentlessStep = .25f;
    internal const float VerdictStep = .1f, VerdictCap = 1.5f, LastDamage = 1.5f, LastRadius = 6f, LastPush = 9f;
    /// <summary>Native ability recovery is 0.27 s; this grounded lunge completes by that boundary.</summary>
    internal const float LastPushTime = .27f;
    /// <summary>Chance is validated on a confirmed melee hit; a wound heals when a slash damages its target.</summary>
    internal const float WoundChance = .25f, WoundHeal = .04f;

    /// <summary>
    /// Slots 1 to 4 map to Fan, Counter, Ghost and Triple; any other slot throws, including the
    /// passive slot 5.
    /// </summary>
    internal static float MainMultiplier(int slot) => slot switch
    {
        1 => Fan,
        2 => Counter,
        3 => Ghost,
        4 => Triple,
        _ => throw new ArgumentOutOfRangeException(nameof(slot))
    };

    /// <summary>Counter multiplies only primary damage; the reflected part is capped at 300 % of the hit.</summary>
    internal static float CounterDamage(float damage, float absorbed)
        => damage * Counter + Math.Min(Math.Max(0f, absorbed) * ReflectRatio, damage * ReflectCap);

    /// <summary>Each earlier hit is +25 %; Verdict marks add at most +150 %.</summary>
    internal static float UltimateDamage(float damage, int priorHits, int finalHitMarks)
        => damage * Triple * (1f + priorHits * RelentlessStep + Math.Min(finalHitMarks * VerdictStep, VerdictCap));

    /// <summary>
    /// Refunds 60 % of the full cooldown and never goes below zero. For example, 5 s left of an 8 s
    /// cooldown gives 5 - 4.8 = 0.2 s. A negative full cooldown refunds nothing.
    /// </summary>
    internal static float RefundRemaining(float remaining, float full) => Math.Max(0f, remaining - Math.Max(0f, full) * Refund);
    /// <summary>
    /// Each call adds 5 %, capped at 40 %, so eight steps from zero reach the cap.
    /// </summary>
    internal static float AddDance(float bonus) => Math.Min(DanceCap, bonus + DanceStep);
    /// <summary>
    /// Loses 20 % per second of elapsed time, so a full 40 % bonus fades in 2 s.
    /// </summary>
    internal static float DecayDance(float bonus, float elapsed) => Math.Max(0f, bonus - DanceDecay * elapsed);
}
