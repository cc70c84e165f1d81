/*
 * Drives a custom melee character on top of the player's character manager. Each frame Update
 * syncs the visual, reads input, tracks movement and dispatches on the `skill` field: 0 is
 * locomotion, 1 the basic combo, 2 the counter guard, 3 Ghost Step and 4 the Triple Dash ultimate.
 * Animation frame crossings on the visual trigger hits, effects and dashes. Hits use physics
 * overlaps and deal damage through DamageDealer or Spectris cups, while custom bleed marks in
 * `wounds` tick once per second. Dash and lunge movement is not applied here: the static mover
 * maps let the native move step fetch a replacement velocity from StepBasicLunge, GhostVelocity or
 * UltimateVelocity. Ghost Step and the ultimate share one damage-immunity lock through owner
 * flags, and their opacities are merged with the arrival opacity into a single value.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using EasyCharacterMovement;
using FishNet;
using FishNet.Object;
using Gatekeeper.CameraScripts.HUD.SkillPanelStuff;
using Gatekeeper.Char_Scripts.Base;
using Gatekeeper.Char_Scripts.General;
using Gatekeeper.Char_Scripts.General.CharacterController;
using Gatekeeper.Char_Scripts.General.CharData;
using Gatekeeper.EnvironmentStuff.Spectris;
using Gatekeeper.Enemy.Base;
using Gatekeeper.Enemy.Base.StatusEffects;
using Gatekeeper.Enemy.Base.StatusEffects.Bleeding;
using Gatekeeper.General.InputSystem;
using Gatekeeper.General.InputSystem.Enums;
using Gatekeeper.Interfaces;
using Gatekeeper.Network.Team;
using Gatekeeper.NPC;
using Gatekeeper.StatusEffects;
using Gatekeeper.Utility;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BladeAlpha;

// Proof-of-concept Blade behavior.
internal sealed class BladeFighter
{
    /// <summary>
    /// The running arrival effect. It is non-null only between BeginArrival and EndArrivalVisual,
    /// and every arrival method checks it before use.
    /// </summary>
    private BladeFx.Arrival? arrival;
    /// <summary>
    /// True while this fighter's own arrival is meant to replace the native one. StopArrival clears
    /// it. After a natural finish it stays set until the next BeginArrival call sees the arrival
    /// gone.
    /// </summary>
    internal bool SuppressNativeArrival { get; private set; }
    internal bool HasAttemptedArrival { get; private set; }
    /// <summary>
    /// Starts true for each arrival and is cleared for good once the player casts or moves, so the
    /// arrival stops overriding stance, mesh hiding and opacity.
    /// </summary>
    private bool arrivalMaySetPose;
    /// <summary>
    /// Records whether SetArrivalHidden last forced the renderers off, so an unhide request can be
    /// skipped when nothing was hidden.
    /// </summary>
    private bool arrivalMeshesHidden;
    /// <summary>
    /// Last arrival opacity handed to RefreshPhaseOpacity. Comparing against it avoids refreshing
    /// every frame with the same value.
    /// </summary>
    private float arrivalOpacity;

    /// <summary>
    /// Starts at most one arrival per fighter. The first call that finds both the actor root and
    /// the visual root records the attempt, starts the effect at the spawn position and asks for
    /// native suppression. If either root is missing, nothing is recorded and a later call may try
    /// again.
    /// </summary>
    internal void BeginArrival()
    {
        if (HasAttemptedArrival)
        {
            // Once the attempted arrival has ended, a repeat call releases native suppression.
            // This is the only path besides StopArrival that clears it after a natural finish.
            if (arrival is null)
            {
                SuppressNativeArrival = false;
            }
            return;
        }
        if (root == null || visual.Root == null)
        {
            return;
        }
        HasAttemptedArrival = true;
        Vector3 position = player.SpawnPosition;
        // The controller rotation is used when a controller exists; otherwise the actor
        // transform's rotation is used.
        arrival = fx.BeginArrival(position, player.Controller ? player.Controller.GetRotation() : root.rotation);
        SuppressNativeArrival = true;
        arrivalMaySetPose = true;
        Plugin.log.LogInfo(
            $"Blade arrival started at {position} (visual only)");
    }

    /// <summary>
    /// Forwards the camera handoff cue to the running effect and logs only when the effect reports
    /// that it accepted the cue. With no arrival it does nothing.
    /// </summary>
    internal void SignalArrivalHandoff()
    {
        if (arrival?.SignalHandoff() == true)
        {
            Plugin.log.LogInfo(
                $"Blade arrival camera handoff t={arrival.Age:F2}s");
        }
    }

    /// <summary>
    /// Per-frame arrival entry point. Any exception while drawing stops the arrival and releases
    /// native suppression instead of propagating, so a renderer failure is logged once rather than
    /// thrown every frame.
    /// </summary>
    internal void UpdateArrival()
    {
        if (arrival is null)
        {
            return;
        }
        try
        {
            DrawArrival();
        }
        catch (Exception exception)
        {
            StopArrival();
            Plugin.log.LogError(
                $"Blade arrival renderer stopped: {exception}");
        }
    }

    /// <summary>
    /// Choreography timing, worked at t=0.5 s: stance blend is 1 − SmoothStep((0.5−0.44)/0.25) ≈
    /// 0.855, meshes are visible because t ≥ 0.24, and opacity is 1 − SmoothStep((0.5−0.24)/0.32) ≈
    /// 0.09. So the stance is held fully until 0.44 s and released by 0.69 s, meshes stay hidden
    /// until 0.24 s, and opacity fades between 0.24 s and 0.56 s.
    /// </summary>
    private void DrawArrival()
    {
        // Leaving the arrival's scene, or losing or disabling the player, ends the arrival through
        // StopArrival, which also drops native suppression.
        if (!arrival!.InScene || !player || !player.isActiveAndEnabled)
        {
            StopArrival();
            return;
        }
        float time = arrival.ChoreographyTime;
        // A finished arrival releases its effect without clearing SuppressNativeArrival.
        if (arrival.Finished)
        {
            Plugin.log.LogInfo(
                $"Blade arrival ended t={arrival.Age:F2}s " +
                $"cue={(arrival.UsedNativeHandoff ? "camera" : "fallback")}; " +
                "effects and ghost meshes released");
            EndArrivalVisual();
            return;
        }
        // Any cast or movement hands pose control back for the rest of this arrival. Opacity then
        // drops straight to zero and the meshes are unhidden.
        if (skill != 0 || moving)
        {
            arrivalMaySetPose = false;
        }
        if (arrivalMaySetPose)
        {
            visual.BlendArrivalStance(
                1f - Mathf.SmoothStep(0f, 1f, (time - 0.44f) / 0.25f));
        }
        SetArrivalHidden(arrivalMaySetPose && time < 0.24f);
        UpdateArrivalOpacity(
            arrivalMaySetPose
                ? 1f - Mathf.SmoothStep(0f, 1f, (time - 0.24f) / 0.32f)
                : 0f);
        // The effect is drawn every frame regardless of pose control, using the same choreography
        // time.
        arrival.Draw(time);
    }

    /// <summary>
    /// External stop. Unlike the finished path, it also releases native suppression. It can be
    /// called repeatedly.
    /// </summary>
    internal void StopArrival()
    {
        SuppressNativeArrival = false;
        EndArrivalVisual();
    }

    /// <summary>
    /// Disposes the effect and clears the field before restoring meshes and zeroing the arrival
    /// opacity. The remaining ghost and ultimate opacities then decide what is rendered. A second
    /// call returns at the null check.
    /// </summary>
    private void EndArrivalVisual()
    {
        if (arrival is null)
        {
            return;
        }
        arrival.Dispose();
        arrival = null;
        SetArrivalHidden(false);
        UpdateArrivalOpacity(0f);
    }

    /// <summary>
    /// Writes forceRenderingOff on every live renderer. An unhide request is skipped when nothing
    /// was hidden, so the renderers are not rewritten each frame after the arrival's hidden window.
    /// </summary>
    private void SetArrivalHidden(bool hide)
    {
        if (!hide && !arrivalMeshesHidden)
        {
            return;
        }
        foreach (Renderer? renderer in visual.Renderers)
        {
            if (renderer)
            {
                renderer!.forceRenderingOff = hide;
            }
        }
        arrivalMeshesHidden = hide;
    }

    /// <summary>
    /// Exact float comparison: only a changed value triggers RefreshPhaseOpacity.
    /// </summary>
    private void UpdateArrivalOpacity(float opacity)
    {
        if (arrivalOpacity == opacity)
        {
            return;
        }
        arrivalOpacity = opacity;
        RefreshPhaseOpacity();
    }

    // Lunge: Blade translates the actor through native ClientMove at a
    // constant speed once the cut cue has passed.
    private const float BasicLungeDistance = 0.92f;   // metres in full
    private const float BasicLungeDuration = 0.15f;   // after the cut cue

    /// <summary>
    /// Instance id of the mover registered in BasicLungeMovers. Zero means no lunge is active,
    /// which StopBasicLunge uses as its guard.
    /// </summary>
    private int basicLungeMover;
    /// <summary>
    /// Swing number captured when the lunge began, reported in the completion trace.
    /// </summary>
    private int basicLungeSwing;
    private Vector3 basicLungeHeading;
    /// <summary>
    /// Mover position at lunge start, used to measure the actual flat travel when the lunge
    /// completes.
    /// </summary>
    private Vector3 basicLungeOrigin;
    /// <summary>
    /// Metres still to travel. StepBasicLunge consumes it and SampleBasicLunge treats 0.0001 or
    /// less as done.
    /// </summary>
    private float basicLungeRemaining;

    /// <summary>
    /// These maps go from a mover's instance id to the fighter currently overriding its velocity.
    /// An entry exists only while the matching lunge, Ghost Step dash or ultimate is registered, so
    /// a caller holding only the movement component can find the fighter.
    /// </summary>
    internal static readonly Dictionary<int, BladeFighter> BasicLungeMovers = new();
    internal static readonly Dictionary<int, BladeFighter> GhostMovers = new();
    internal static readonly Dictionary<int, BladeFighter> UltimateMovers = new();

    /// <summary>
    /// Ending any current lunge first means a new cut replaces the old registration instead of
    /// stacking a second one. Without a controller and movement component, no lunge happens. The
    /// heading is frozen at this moment, so later re-aiming does not bend the lunge.
    /// </summary>
    private void BeginBasicLunge()
    {
        StopBasicLunge();  // an interrupted lunge keeps its actual travel
        GatekeeperCharacter? character = player.Controller;
        GatekeeperCharacterMovement? mover = character
            ? character!.GetCharacterMovement()
            : null;
        if (!mover)
        {
            return;
        }
        basicLungeMover = mover!.GetInstanceID();
        basicLungeSwing = basicSwing;
        basicLungeHeading = heading;
        basicLungeOrigin = mover!.GetPosition();
        basicLungeRemaining = BasicLungeDistance;
        BasicLungeMovers[basicLungeMover] = this;
        Plugin.Trace(
            $"Blade lunge swing={basicSwing}, " +
            $"target={BasicLungeDistance:F2}, aim=" +
            $"({heading.x:F3},{heading.z:F3})");
    }

    /// <summary>
    /// Constant speed of 0.92/0.15 ≈ 6.13 m/s. At dt=0.02 each tick moves 0.123 m; the last tick
    /// moves only the remainder, so the total is exactly 0.92 m unless stopped. The returned
    /// velocity has no vertical component because the heading is flat. It returns zero rather than
    /// the native velocity when dt is not positive, the player is not alive, or the basic skill is
    /// not active.
    /// </summary>
    internal Vector3 StepBasicLunge(float deltaTime)
    {
        if (deltaTime <= 0f || !player || !player.IsActiveAndAlive
            || skill != 1)
        {
            return Vector3.zero;
        }
        float step = Mathf.Min(
            basicLungeRemaining,
            deltaTime *
            (BasicLungeDistance / BasicLungeDuration));
        basicLungeRemaining -= step;
        return basicLungeHeading * (step / deltaTime);
    }

    /// <summary>
    /// Called with the current mover position. It does nothing until the lunge distance is spent,
    /// then logs the flat travel and its forward component before unregistering.
    /// </summary>
    internal void SampleBasicLunge(Vector3 position)
    {
        if (basicLungeRemaining > 0.0001f)
        {
            return;
        }
        Vector3 travel = Flat(position - basicLungeOrigin);
        Plugin.Trace(
            $"Blade lunge complete swing={basicLungeSwing}, " +
            $"actual={travel.magnitude:F3}, " +
            $"forward={Vector3.Dot(travel, basicLungeHeading):F3}");
        StopBasicLunge();
    }

    /// <summary>
    /// Idempotent: unregisters the mover and zeroes the remaining distance. Finish, Update's death
    /// path and BeginBasicLunge all call it.
    /// </summary>
    internal void StopBasicLunge()
    {
        if (basicLungeMover == 0)
        {
            return;
        }
        BasicLungeMovers.Remove(basicLungeMover);
        basicLungeMover = 0;
        basicLungeRemaining = 0f;
    }
    /// <summary>
    /// Eight directional sprint clips indexed in 45° steps by UpdateLocomotion. Index 0 is straight
    /// ahead and the index grows toward the character's right.
    /// </summary>
    private static readonly string[] SprintClips =
    {
        "Sprint0", "Sprint1", "Sprint2", "Sprint3",
        "Sprint4", "Sprint5", "Sprint6", "Sprint7"
    };

    /// <summary>
    /// The player, the visual and the actor root are fixed at construction. The effects object is
    /// built from the same visual.
    /// </summary>
    private readonly CharManager player;
    private readonly BladeRig.BladeVisual visual;
    private readonly Transform root;
    private readonly BladeFx fx;

    /// <summary>
    /// Basic strike reach in flat metres. The half angle of 130° gives a 260° fan, which HitBasic
    /// tests as a dot product against cos 130° ≈ −0.643.
    /// </summary>
    private const float BasicRadius = 4.7f;
    private const float BasicHalfAngle = 130f;

    // Development-only UI hooks; ordinary runtime work is gated.
    internal bool HasPlayer => player != null;
    internal bool DevInputBlocked { get; private set; }
    internal bool DevCooldownBypassed { get; private set; }
    internal Action<string>? DevJournal { get; set; }
    internal string DevLastSource { get; private set; } = "";
    internal float DevDance => danceBonus;
    internal bool DevIsPhased => ghostPhased || ultimatePhased;
    internal bool DevIsCasting => skill != 0;
    internal float DevLastDamage { get; private set; }
    internal float DevLastHeal { get; private set; }
    internal float DevLastAbsorbed { get; private set; }
    internal float DevLastRefund { get; private set; }
    internal bool DevLastWound { get; private set; }
    /// <summary>
    /// Blocking input also clears attackHeld, so a held attack cannot chain the basic combo before
    /// the next owner frame recomputes it.
    /// </summary>
    internal void DevControls(bool blockInput, bool bypassCooldown)
    {
        DevInputBlocked = blockInput;
        DevCooldownBypassed = bypassCooldown;
        if (blockInput)
        {
            attackHeld = false;
        }
    }
    /// <summary>
    /// Counts native bleeding stacks plus unexpired custom marks for the enemy. A missing enemy
    /// gives 0.
    /// </summary>
    internal int DevBleedCount(NpcCharacter enemy) =>
        enemy ? BleedStacks(enemy, enemy.GetInstanceID()) : 0;
    /// <summary>
    /// Removes the enemy's whole custom wound entry, including any pending basic-bleed
    /// confirmation.
    /// </summary>
    internal void DevClearLegacyBleed(NpcCharacter enemy)
    {
        if (enemy)
        {
            wounds.Remove(enemy.GetInstanceID());
        }
    }
    /// <summary>
    /// Resets native cooldowns for slots 2 to 4 and clears every local cooldown timestamp,
    /// including the basic slot's.
    /// </summary>
    internal void DevResetCooldowns()
    {
        PlayableCharacterSkills skills = player.playableCharacterMain.Skills;
        for (int slot = 2; slot <= 4; slot++)
        {
            skills.ResetSkillCooldown((SkillType)slot, 0f);
        }
        Array.Clear(next, 0, next.Length);
    }
    /// <summary>
    /// Reports the larger of the local remaining time and the native item's current cooldown.
    /// Example: next[2]=now+3 and a native cooldown of 5 report 5. The bypass reports 0.
    /// </summary>
    internal float DevCooldown(int slot) =>
        DevCooldownBypassed
            ? 0f
            : Mathf.Max(
                Mathf.Max(0f, next[slot] - Time.time),
                player.Data.SkillsData.Skills.TryGetValue((SkillType)slot, out CharDataSkillItem? item) && item
                    ? item!.CurrentCooldown
                    : 0f);
    /// <summary>
    /// Records only when a journal listener is attached and health actually fell. Unchanged or
    /// raised health leaves the last-hit fields as they were.
    /// </summary>
    private void DevRecordHit(string source, float before, float after, bool openWound = false, float heal = 0f)
    {
        if (DevJournal is null || after >= before)
        {
            return;
        }
        DevLastSource = source;
        DevLastDamage = before - after;
        DevLastWound = openWound;
        DevLastHeal = heal;
        DevJournal(
            $"Hit {source}: {DevLastDamage:F2} damage, " +
            $"Open Wound={openWound}, heal={heal:F2}");
    }
    /// <summary>
    /// Absorption and refund are exclusive in the journal: recording one zeroes the other.
    /// </summary>
    private void DevRecordAbsorption(float amount)
    {
        if (DevJournal is null)
        {
            return;
        }
        DevLastAbsorbed = amount;
        DevLastRefund = 0f;
        DevJournal($"Counter absorbed {amount:F2}");
    }
    /// <summary>
    /// The refund is the drop in native cooldown across the reset, clamped at zero.
    /// </summary>
    private void DevRecordRefund(float before, float after)
    {
        if (DevJournal is null)
        {
            return;
        }
        DevLastRefund = Mathf.Max(0f, before - after);
        DevLastAbsorbed = 0f;
        DevJournal(
            $"Patience cooldown {before:F2} → {after:F2} " +
            $"({DevLastRefund:F2}s refunded)");
    }
    /// <summary>
    /// An evolution tier counts as owned when the native skill item for that slot exists and its
    /// current level is at least the tier. Slot numbers are cast directly to SkillType, and missing
    /// data at any level gives false.
    /// </summary>
    private bool HasEvolution(int slot, int tier) =>
        player.Data?.SkillsData?.Skills is { } skills &&
        skills.TryGetValue((SkillType)slot, out CharDataSkillItem? item) && item
            && item is not null &&
            item!.CurrentSkillLevel >= tier;
    /// <summary>
    /// Negative final damage is clamped to zero, so multiplier-based damage is never negative and
    /// callers can skip zero damage.
    /// </summary>
    private float CurrentDamage =>
        Mathf.Max(0f, player.Data.DamageData.FinalDamage);
    private float SkillDamage(int slot) =>
        CurrentDamage * BladeBalance.MainMultiplier(slot);
    /// <summary>
    /// Speed bonus applied to the basic combo only with evolution (1,2). It grows through AddDance
    /// on every finished swing and passes through DecayDance on each frame when attack is not held
    /// or the basic skill is not running.
    /// </summary>
    private float danceBonus;
    private void UpdateDance(float dt)
    {
        if (!attackHeld || skill != 1)
        {
            danceBonus = BladeBalance.DecayDance(danceBonus, dt);
        }
    }
    /// <summary>
    /// windSwings advances only with evolution (1,3), because the &amp;&amp; short-circuits before
    /// the increment. Every WindInterval-th strike fires the wind. The half angle is doubled
    /// because EvolutionAttack takes the full sector.
    /// </summary>
    private void TrySeveringWind(Vector3 origin, Vector3 direction)
    {
        if (HasEvolution(1, 3) && ++windSwings >= BladeBalance.WindInterval)
        {
            windSwings = 0;
            EvolutionAttack(
                "Severing Wind",
                origin,
                direction,
                BladeBalance.WindRadius,
                BladeBalance.WindHalfAngle * 2f,
                BladeBalance.WindDamage);
            fx.SeveringWind(origin, direction);
        }
    }
    /// <summary>
    /// Native Skill2 cooldown captured when the counter is cast with evolution (2,3). Otherwise it
    /// is 0, and the native cooldown is then not reset by a refund.
    /// </summary>
    private float counterFullCooldown;
    /// <summary>
    /// Used when the counter guard expires without a hit. The remaining time comes from the current
    /// and full cooldowns. The native reset happens only when both are positive, but the local
    /// timestamp is always lowered to at most now plus the remaining time.
    /// </summary>
    private void RefundCounterCooldown()
    {
        if (!HasEvolution(2, 3))
        {
            return;
        }
        PlayableCharacterSkills skills = player.playableCharacterMain.Skills;
        CharDataSkillItem item = player.Data.SkillsData.Skills[SkillType.Skill2SpecialAttack];
        float before = item.CurrentCooldown;
        float remaining = BladeBalance.RefundRemaining(before, counterFullCooldown);
        if (item.CurrentCooldown > 0f && counterFullCooldown > 0f)
        {
            skills.ResetSkillCooldown(SkillType.Skill2SpecialAttack, remaining);
        }
        next[2] =
            Mathf.Min(next[2], Time.time + remaining);
        DevRecordRefund(before, item.CurrentCooldown);
        Plugin.Trace(
            $"Blade Samurai's Patience full={counterFullCooldown:F2} " +
            $"remaining={remaining:F2}");
    }
    /// <summary>
    /// Adds count engine Bleeding effects of BleedDuration each. It does nothing when the enemy has
    /// no enemy effect holder or cannot receive bleeding.
    /// </summary>
    private void AddNativeBleeding(NpcCharacter enemy, int count)
    {
        EnemyStatusEffectsHolder? holder =
            enemy.StatusEffectsHolder?.TryCast<EnemyStatusEffectsHolder>();
        if (!holder || !holder!.CanReceiveEffect(StatusEffectType.Bleeding))
        {
            return;
        }
        // Separate Bleeding objects let the engine own each stack's expiry.
        for (int i = 0; i < count; i++)
        {
            EnemyBleedingEffect effect = new(player, BladeBalance.BleedDuration);
            holder.ClientAddEffect(effect.Cast<IStatusEffect>(), true, false);
        }
    }

    /// <summary>
    /// True only in Ghost Step's free-run stage for the local, living owner with evolution (3,2).
    /// That stage means phased, with the dash already released (ghostMover is 0) and ghostUntil not
    /// yet reached.
    /// </summary>
    internal bool BeyondRealityActive =>
        player && player.IsOwner && player.IsActiveAndAlive &&
        ghostPhased && ghostMover == 0 && Time.time < ghostUntil &&
        HasEvolution(3, 2);
    /// <summary>
    /// Strikes counted toward the next Severing Wind. It is reset when the wind fires and by
    /// ClearEvolutionTransient.
    /// </summary>
    private int windSwings;
    /// <summary>
    /// Scene handle captured at dash start. A scene change drops any queued echoes.
    /// </summary>
    private int phantomScene;
    /// <summary>
    /// Echoes queued during the current dash, capped at PhantomLimit and reset by BeginGhostDash.
    /// </summary>
    private int phantomCreated;
    /// <summary>
    /// Echo positions with the time each one is due. Every entry uses the same delay, so queue
    /// order is also due-time order.
    /// </summary>
    private readonly Queue<(Vector3 Position, float At)> phantomEchoes = new();
    /// <summary>
    /// Records the actor position with a due time of now plus PhantomDelay, provided evolution
    /// (3,1) is owned and the per-dash limit is not reached.
    /// </summary>
    private void QueuePhantomEcho()
    {
        if (phantomCreated >= BladeBalance.PhantomLimit || !HasEvolution(3, 1))
        {
            return;
        }
        phantomCreated++;
        phantomEchoes.Enqueue((root.position, Time.time + BladeBalance.PhantomDelay));
    }
    /// <summary>
    /// Drops all echoes after a scene change so none fire in the new scene. Otherwise it fires
    /// every echo that has come due; the loop stops at the first one not yet due, which holds
    /// because due times are in queue order.
    /// </summary>
    private void UpdatePhantomEchoes()
    {
        if (phantomEchoes.Count == 0)
        {
            return;
        }
        if (phantomScene != SceneManager.GetActiveScene().handle)
        {
            phantomEchoes.Clear();
            return;
        }
        while (phantomEchoes.TryPeek(out (Vector3 Position, float At) echo) && Time.time >= echo.At)
        {
            phantomEchoes.Dequeue();
            // A full 360° burst, so the Vector3.forward direction has no effect on which targets
            // are hit.
            EvolutionAttack(
                "Phantom Trail",
                echo.Position,
                Vector3.forward,
                BladeBalance.PhantomRadius,
                360f,
                BladeBalance.PhantomDamage);
            fx.PhantomBurst(echo.Position);
        }
    }
    /// <summary>
    /// Per-enemy count of damaging ultimate hits in this cast, fed into KatanaDamage with evolution
    /// (4,1). It is cleared when each ultimate starts and stops.
    /// </summary>
    private readonly Dictionary<int, int> relentlessHits = new();
    /// <summary>
    /// Clears evolution state that must not survive death, such as the dance bonus, the captured
    /// counter cooldown, the wind count, queued echoes and relentless counts.
    /// </summary>
    internal void ClearEvolutionTransient()
    {
        danceBonus = 0f;
        counterFullCooldown = 0f;
        windSwings = 0;
        phantomEchoes.Clear();
        relentlessHits.Clear();
    }
    /// <summary>
    /// Sums native bleeding stacks and custom marks whose expiry has not passed. A confirmed basic
    /// bleed (BasicUntil) is already counted natively, so it is not added again.
    /// </summary>
    private int BleedStacks(NpcCharacter enemy, int id)
    {
        int native = enemy.StatusEffectsHolder?.GetStacksQuantity(StatusEffectType.Bleeding, false) ?? 0;
        if (wounds.TryGetValue(id, out Bleed? wound))
        {
            foreach (float until in wound.Until)
            {
                if (until >= Time.time)
                {
                    native++;
                }
            }
        }
        return native;
    }
    /// <summary>
    /// Slots other than 4 use the plain skill multiplier. The ultimate adds the per-enemy
    /// relentless hit count with evolution (4,1), and the target's bleed stacks only on the third
    /// leg with evolution (4,2).
    /// </summary>
    private float KatanaDamage(NpcCharacter enemy, int id, int slot)
    {
        if (slot != 4)
        {
            return SkillDamage(slot);
        }
        int relentless = HasEvolution(4, 1) && relentlessHits.TryGetValue(id, out int hits) ? hits : 0;
        int thirsty = ultLeg == 3 && HasEvolution(4, 2) ? BleedStacks(enemy, id) : 0;
        return BladeBalance.UltimateDamage(CurrentDamage, relentless, thirsty);
    }
    /// <summary>
    /// Full-circle burst with push, centred on the actor. It is used once after a three-leg
    /// ultimate sheathes.
    /// </summary>
    private void EmitFinalBreath()
    {
        EvolutionAttack(
            "Final Breath",
            root.position,
            heading,
            BladeBalance.LastRadius,
            360f,
            BladeBalance.LastDamage,
            BladeBalance.LastPush);
        fx.FinalBreath(root.position, heading);
    }
    /// <summary>
    /// Shared area damage for evolution effects, with damage = CurrentDamage × multiplier. The
    /// overlap sphere is lifted 0.55 m and includes triggers. Colliders without an NPC are offered
    /// to Spectris cups. Enemies are filtered by flat distance and sector around `direction`, and
    /// each is damaged once through the `targets` set even when it has several colliders.
    /// </summary>
    private void EvolutionAttack(
        string effect,
        Vector3 origin,
        Vector3 direction,
        float radius,
        float sector,
        float multiplier,
        float push = 0f)
    {
        float damage = CurrentDamage * multiplier;
        if (damage <= 0f)
        {
            return;
        }
        HashSet<int> targets = new();
        HashSet<int> spectris = new();
        int enemies = 0;
        // ~0 queries every layer, so every filter is done in code below.
        foreach (Collider? collider in Physics.OverlapSphere(origin + Vector3.up * 0.55f, radius, ~0, QueryTriggerInteraction.Collide))
        {
            if (!collider)
            {
                continue;
            }
            NpcCharacter? target = collider!.GetComponentInParent<NpcCharacter>();
            if (!target)
            {
                HitSpectris(collider!, origin, direction, radius, sector, damage, spectris, true, false, effect);
                continue;
            }
            // Dead or invulnerable NPCs and NPCs that are not enemies are skipped.
            if (!target!.IsActiveAndAlive || !target!.CanTakeDamage || target.TryCast<IEnemy>() is null)
            {
                continue;
            }
            Vector3 diff = Flat(target.transform.position - origin);
            // Flat range, then the sector (skipped for 360° or a target at the origin), then the
            // duplicate check. The Add runs only when the earlier tests pass, so rejected targets
            // are not recorded.
            if (diff.sqrMagnitude > radius * radius ||
                (sector < 360f && diff.sqrMagnitude > 0.0001f &&
                 Vector3.Angle(direction, diff) > sector * 0.5f) ||
                !targets.Add(target!.GetInstanceID()))
            {
                continue;
            }
            float before = target!.CurrentHealth;
            DamageDealer.PlayerDealDamage(
                player,
                PlayableCharacterHitType.Melee,
                target.gameObject,
                damage,
                false,
                null,
                DamageType.Melee,
                true,
                true,
                true,
                false,
                false,
                false);
            // The target may be destroyed by the hit, so it is tested for Unity null before
            // reading health. A hit counts if the target vanished, died or lost health.
            if (!target! || !target!.IsActiveAndAlive || target!.CurrentHealth < before)
            {
                DevRecordHit(effect, before, target! && target!.IsActiveAndAlive ? target!.CurrentHealth : 0f);
                enemies++;
                if (push > 0f && target! && target!.IsActiveAndAlive)
                {
                    // Pushes away from the origin, or along the effect direction when the target
                    // stands on the origin.
                    target!.ServerPush(diff.sqrMagnitude > 0.0001f ? diff.normalized : direction, push, BladeBalance.LastPushTime, true);
                }
            }
        }
        Plugin.Trace(
            $"Blade {effect} amount={damage:F2} radius={radius:F2} " +
            $"hits={enemies} cups={spectris.Count}");
    }

    /// <summary>
    /// Local cooldown end times indexed by slot 1 to 4; index 0 is unused. Request rejects a slot
    /// while Time.time is below its entry.
    /// </summary>
    private readonly float[] next = new float[5];
    /// <summary>
    /// Active skill slot; 0 means none, and locomotion runs.
    /// </summary>
    private int skill;
    private bool attackHeld;
    /// <summary>
    /// Set by Hit for non-ultimate slots so each played clip lands at most one hit. Play clears it.
    /// </summary>
    private bool landed;
    /// <summary>
    /// Time the counter guard opened. 0 means the guard is closed.
    /// </summary>
    private float guardStart;
    private bool moving;
    private bool warnedRemote;
    private bool deathPlaying;
    /// <summary>
    /// Swing number within the current basic combo. 1 marks the opening swing.
    /// </summary>
    private int basicSwing;
    /// <summary>
    /// Combo start time, used for the first swing's interval trace.
    /// </summary>
    private float basicStartedAt;
    private float basicLastStrikeAt;
    /// <summary>
    /// Next time Update forces renderer visibility. renderReports limits the diagnostic render
    /// trace to two samples.
    /// </summary>
    private float nextRenderCheck;
    private int renderReports;
    /// <summary>
    /// The first owner snapshots the player's current CanTakeDamage as the value to restore; a
    /// second owner only adds its flag. Damage is disabled only if currently enabled.
    /// writingPhaseDamage brackets that write so PreservePhaseDamageLock ignores it.
    /// </summary>
    private void AcquirePhaseDamage(PhaseDamageOwner owner)
    {
        if (phaseDamageOwners == PhaseDamageOwner.None)
        {
            // Ghost Step and Ultimate may overlap at their boundary.
            restoreCanTakeDamage = player.Data.CanTakeDamage;
        }
        phaseDamageOwners |= owner;
        if (player.Data.CanTakeDamage)
        {
            writingPhaseDamage = true;
            try
            {
                player.playableCharacterMain.ServerSetCanTakeDamage(false);
            }
            finally
            {
                writingPhaseDamage = false;
            }
        }
    }
    /// <summary>
    /// While any owner holds the lock, another write to canTakeDamage is captured as the value to
    /// restore and forced to false. Example: during Ghost Step, a write of true leaves damage off
    /// and restores it to true on release.
    /// </summary>
    internal void PreservePhaseDamageLock(ref bool canTakeDamage)
    {
        if (phaseDamageOwners == PhaseDamageOwner.None || writingPhaseDamage)
        {
            return;
        }
        restoreCanTakeDamage = canTakeDamage;
        canTakeDamage = false;
    }
    /// <summary>
    /// Releasing an owner that does not hold the lock does nothing. Damage is re-enabled only when
    /// no owner remains, the captured value was true and damage is still off. Example: with both
    /// Ghost Step and Ultimate held, releasing Ghost Step keeps immunity until Ultimate releases.
    /// </summary>
    private void ReleasePhaseDamage(PhaseDamageOwner owner)
    {
        if ((phaseDamageOwners & owner) == PhaseDamageOwner.None)
        {
            return;
        }
        phaseDamageOwners &= ~owner;
        if (phaseDamageOwners == PhaseDamageOwner.None && restoreCanTakeDamage &&
            player && player.Data && player.playableCharacterMain &&
            !player.Data.CanTakeDamage)
        {
            player.playableCharacterMain.ServerSetCanTakeDamage(true);
        }
    }
    private PhaseDamageOwner phaseDamageOwners = PhaseDamageOwner.None;
    private bool restoreCanTakeDamage;
    private bool writingPhaseDamage;
    private void RefreshPhaseOpacity()
    {
        // The ghost, ultimate, and arrival opacities are independent:
        // render at the highest so an arrival overlapping a ghost fade
        // or an ultimate end-of-clip fade-in cannot flicker meshes.
        fx.SetGhostOpacity(Mathf.Max(arrivalOpacity,
            Mathf.Max(ghostOpacity, ultimateOpacity)));
    }
    /// <summary>
    /// Ghost Step and ultimate opacity in 0..1, merged with the arrival opacity by
    /// RefreshPhaseOpacity.
    /// </summary>
    private float ghostOpacity;
    private float ultimateOpacity;
    /// <summary>
    /// Physical duration, in move-step time, over which GhostVelocity spreads the retreat distance.
    /// </summary>
    private const float GhostDashTime = 0.44f;
    // The cut occupies frames 30-39 and the retreat begins on frame 47.
    private const float GhostCutStart = 30f;
    private const int GhostHitFrame = 32;
    private const float GhostCutEnd = 39f;
    private const int GhostRetreatFrame = 47;
    /// <summary>
    /// Ghost cut reach in metres and full sector in degrees. The same values drive Hit and the cut
    /// effect.
    /// </summary>
    private const float GhostRadius = 4.25f;
    private const float GhostSector = 153f;
    /// <summary>
    /// Count of Ghost Step casts, used as the trace id and to enable TracingGhostDamage.
    /// </summary>
    private int ghostCast;
    /// <summary>
    /// Damage tracing stays on for 5 s after a cast starts. EndGhostPhase moves the end to 3 s
    /// after the phase ends.
    /// </summary>
    internal bool TracingGhostDamage =>
        ghostCast > 0 && Time.time < ghostTraceEnd;
    /// <summary>
    /// Mover id registered in GhostMovers. It is non-zero only during the retreat dash, which is
    /// how the phase code tells dash from free-run.
    /// </summary>
    private int ghostMover;
    private int ghostAfterimages;
    /// <summary>
    /// Retreat direction, always opposite the aim heading at dash start.
    /// </summary>
    private Vector3 ghostDirection;
    private Vector3 ghostOrigin;
    private Vector3 ghostLastWake;
    private Vector3 ghostRunOrigin;
    private float ghostStartedAt;
    private float ghostDashEndedAt;
    /// <summary>
    /// End of the phased free-run. It is positive infinity during the dash, so the fade-out stays
    /// at 1 until EndGhostDash sets the real end.
    /// </summary>
    private float ghostUntil;
    /// <summary>
    /// Move-step time spent in the dash, clamped at GhostDashTime.
    /// </summary>
    private float ghostElapsed;
    private float ghostDistance;
    private float ghostLastCollision;
    private float ghostTraceEnd;
    private bool ghostPhased;
    private bool ghostRunReported;
    /// <summary>
    /// Rotation mode to restore after the dash. It is null when no dash changed it.
    /// </summary>
    private RotationMode? ghostPreviousRotation;

    /// <summary>
    /// Aims along the player's plane ray look direction flattened to the ground. With no plane ray
    /// or a near-zero direction it keeps the previous heading.
    /// </summary>
    private Vector3 GhostAim()
    {
        Vector3 stick = player.PlaneRay
            ? Flat(player.PlaneRay.LookDirection())
            : Vector3.zero;
        return stick.sqrMagnitude > 0.001f ? stick.normalized : heading;
    }

    /// <summary>
    /// Any previous Ghost Step is reset first, so its phase ends as "interrupted" and its echoes
    /// are dropped before the new cast.
    /// </summary>
    private void StartGhostStep()
    {
        ResetGhostStep();
        ghostCast++;
        ghostTraceEnd = Time.time + 5f;
        Play("Ghost");
        heading = GhostAim();
        Plugin.Trace(
            $"Blade Ghost Step start cast={ghostCast} t={Time.time:F3} p=" +
            $"{root.position}");
    }

    /// <summary>
    /// The aim follows the stick until the hit frame and is then locked. Playback runs at 2.7
    /// before frame 22, 1.95 until frame 32 and 1.65 after. Crossing frame 32 deals the cut,
    /// crossing 47 starts the retreat dash, and the clip end calls Finish. The phased free-run then
    /// continues separately in UpdateGhostPhase.
    /// </summary>
    private void UpdateGhostAttack(float dt)
    {
        float from = visual.Frame;
        if (from < GhostHitFrame)
        {
            heading = GhostAim();
        }
        Face();
        visual.Tick(
            dt,
            from < 22f ? 2.7f : from < 32f ? 1.95f : 1.65f);
        float to = visual.Frame;
        // Crossed fires only on the tick whose frame range reaches the threshold, so the cut lands
        // once per cast.
        if (Crossed(from, to, GhostHitFrame))
        {
            Plugin.Trace(
                $"Blade Ghost Step cut cast={ghostCast} t={Time.time:F3} frame={to:F2} " +
                $"aim=({heading.x:F3},{heading.z:F3}) material={!ghostPhased} " +
                $"damageEnabled={player.Data.CanTakeDamage} " +
                $"p={root.position}");
            Hit(3, GhostRadius, GhostSector);
            fx.GhostCut(root.position, heading, GhostRadius, GhostSector);
        }
        // The trail shows on any tick whose frame range overlaps frames 30 to 39.
        if (from < GhostCutEnd && to >= GhostCutStart)
        {
            fx.SwordTrail(true, 0.23f);
        }
        if (Crossed(from, to, GhostRetreatFrame))
        {
            BeginGhostDash();
        }
        if (visual.Finished)
        {
            Plugin.Trace(
                $"Blade Ghost Step sheathed cast={ghostCast} t={Time.time:F3} " +
                $"frame={to:F2} phased={ghostPhased}");
            Finish();
        }
    }

    /// <summary>
    /// Without a mover, the main character component or data, no dash starts and the phase is never
    /// entered. Otherwise the character retreats backward while facing the aim: rotation mode is
    /// set to None and the rotation fixed. It then registers the mover, turns phased with an
    /// open-ended ghostUntil, takes the damage lock, ignores collisions along the retreat, and
    /// leaves the first echo.
    /// </summary>
    private void BeginGhostDash()
    {
        GatekeeperCharacter? character = player.Controller;
        GatekeeperCharacterMovement? mover = character
            ? character!.GetCharacterMovement()
            : null;
        if (!mover || !player.playableCharacterMain || !player.Data)
        {
            return;
        }
        heading = GhostAim();
        ghostDirection = -heading;
        ghostMover = mover!.GetInstanceID();
        ghostOrigin = ghostLastWake = root.position;
        ghostStartedAt = Time.time;
        ghostElapsed = 0f;
        ghostDistance = Plugin.GhostDashDistance;
        ghostAfterimages = 0;
        phantomScene = SceneManager.GetActiveScene().handle;
        phantomCreated = 0;
        ghostRunReported = false;
        ghostPreviousRotation = character!.GetRotationMode();
        character.SetRotationMode(RotationMode.None);
        character.SetRotation(Quaternion.LookRotation(heading, Vector3.up));
        GhostMovers[ghostMover] = this;
        ghostPhased = true;
        ghostUntil = float.PositiveInfinity;
        AcquirePhaseDamage(PhaseDamageOwner.GhostStep);
        player.playableCharacterMain.SwitchIgnoreCollision(true, ghostDirection);
        fx.CaptureGhostEcho();
        QueuePhantomEcho();
        // The first afterimage counts toward the limit of 4 checked in UpdateGhostPhase.
        ghostAfterimages++;
        Vector3 actualInput = Flat(player.ClientAdjustedMovementDirection());
        Plugin.Trace(
            $"Blade Ghost Step retreat cast={ghostCast} t={ghostStartedAt:F3} p=" +
            $"{ghostOrigin} aim=({heading.x:F3},{heading.z:F3}) dash=" +
            $"({ghostDirection.x:F3},{ghostDirection.z:F3}) input=" +
            $"({actualInput.x:F3},{actualInput.z:F3}) target=" +
            $"{ghostDistance:F2} damageEnabled=" +
            $"{player.Data.CanTakeDamage}");
    }

    // Call once during ClientPerformMove's native movement calculation.
    internal Vector3 GhostVelocity(Vector3 nativeVelocity, float deltaTime)
    {
        if (!player || !player.IsActiveAndAlive || deltaTime <= 0f)
        {
            return nativeVelocity;
        }
        float from = ghostElapsed / GhostDashTime;
        ghostElapsed = Mathf.Min(ghostElapsed + deltaTime, GhostDashTime);
        float to = ghostElapsed / GhostDashTime;
        float step = ghostDistance *
            (GhostProgress(to) - GhostProgress(from));
        Vector3 velocity = ghostDirection * (step / deltaTime);
        velocity.y = nativeVelocity.y;
        return velocity;
    }

    /// <summary>
    /// Eases the dash with progress 0 at t=0 and 1 at t=1. The slope 1 − 0.6·cos(2πt) is 0.4 at
    /// both ends and 1.6 in the middle, so the retreat starts and ends slow and peaks halfway.
    /// </summary>
    private static float GhostProgress(float t) =>
        t - (0.6f * Mathf.Sin(2f * Mathf.PI * t)) / (2f * Mathf.PI);

    /// <summary>
    /// Dash stage: it completes when physics time reaches 0.44 s, or when 0.58 s of wall time pass
    /// if move steps stall. A wake segment is drawn every 2.15 m, plus a final one over 0.2 m, and
    /// extra afterimages are added only mid-dash up to 4. Free stage: it expires at ghostUntil,
    /// renews collision ignoring toward the input at most every 0.18 s, and logs once after 0.8 m.
    /// </summary>
    private void UpdateGhostPhase()
    {
        if (!ghostPhased)
        {
            return;
        }
        float now = Time.time;
        if (ghostMover != 0)
        {
            bool complete = ghostElapsed >= GhostDashTime ||
                now - ghostStartedAt > 0.58f;
            Vector3 position = root.position;
            float moved = Flat(position - ghostLastWake).magnitude;
            if (moved >= 2.15f || (complete && moved > 0.2f))
            {
                fx.GhostWake(ghostLastWake, position);
                ghostLastWake = position;
                if (!complete && ghostAfterimages < 4)
                {
                    fx.CaptureGhostEcho();
                    QueuePhantomEcho();
                    ghostAfterimages++;
                }
            }
            if (complete)
            {
                EndGhostDash();
            }
        }
        else
        {
            if (now >= ghostUntil)
            {
                EndGhostPhase("expired");
                return;
            }
            Vector3 input = Flat(player.ClientAdjustedMovementDirection());
            if (input.sqrMagnitude > 0.01f && now >= ghostLastCollision)
            {
                ghostLastCollision = now + 0.18f;
                player.playableCharacterMain.SwitchIgnoreCollision(
                    true,
                    input.normalized);
            }
            if (!ghostRunReported &&
                Flat(root.position - ghostRunOrigin).magnitude > 0.8f)
            {
                ghostRunReported = true;
                Plugin.Trace(
                    $"Blade Ghost Step free movement cast={ghostCast} t={now:F3} p=" +
                    $"{root.position} input={input} damageEnabled=" +
                    $"{player.Data.CanTakeDamage}");
            }
        }
        // Fades in over BasicLungeDuration (0.15 s) from dash start. For example, 0.075 s in gives
        // 0.5.
        float fadeIn = Mathf.SmoothStep(
            0f,
            1f,
            (now - ghostStartedAt) / BasicLungeDuration);
        // Fades out over the last 0.36 s before ghostUntil. During the dash ghostUntil is
        // infinite, so this term is 1.
        float fadeOut = Mathf.SmoothStep(
            0f,
            1f,
            (ghostUntil - now) / 0.36f);
        ghostOpacity = Mathf.Min(fadeIn, fadeOut);
        RefreshPhaseOpacity();
    }

    /// <summary>
    /// Unregisters the dash and starts the free-run, which lasts GhostDuration plus GhostExtension
    /// with evolution (3,2) and measures run distance from here.
    /// </summary>
    private void EndGhostDash()
    {
        RestoreGhostMovement();
        ghostDashEndedAt = Time.time;
        ghostUntil = ghostDashEndedAt + Plugin.GhostDuration +
            (HasEvolution(3, 2) ? BladeBalance.GhostExtension : 0f);
        ghostRunOrigin = root.position;
        ghostLastCollision = ghostDashEndedAt;
        Vector3 travel = Flat(ghostRunOrigin - ghostOrigin);
        Plugin.Trace(
            $"Blade Ghost Step released cast={ghostCast} t={ghostDashEndedAt:F3} p=" +
            $"{ghostRunOrigin} actual={travel.magnitude:F3} forward=" +
            $"{Vector3.Dot(ghostDirection, travel):F3} lateral=" +
            $"{Vector3.Cross(ghostDirection, travel).y:F3} dashTime=" +
            $"{ghostDashEndedAt - ghostStartedAt:F3} physicsTime=" +
            $"{ghostElapsed:F3} phasedUntil=" +
            $"{ghostUntil:F3} damageEnabled=" +
            $"{player.Data.CanTakeDamage} echoes={ghostAfterimages}");
    }

    /// <summary>
    /// Idempotent: it returns when no dash is registered. Horizontal velocity is zeroed so dash
    /// speed does not carry into free movement. The saved rotation mode is restored only if the
    /// mode is still None, keeping any mode set meanwhile.
    /// </summary>
    private void RestoreGhostMovement()
    {
        if (ghostMover == 0)
        {
            return;
        }
        GhostMovers.Remove(ghostMover);
        ghostMover = 0;
        if (player && player.Controller)
        {
            GatekeeperCharacter character = player.Controller;
            Vector3 velocity = character.GetVelocity();
            character.SetVelocity(new Vector3(0f, velocity.y, 0f));
            if (ghostPreviousRotation is RotationMode mode &&
                character.GetRotationMode() == RotationMode.None)
            {
                character.SetRotationMode(mode);
            }
        }
        ghostPreviousRotation = null;
    }

    /// <summary>
    /// Idempotent. It releases the Ghost Step damage lock, restores collisions, zeroes ghost
    /// opacity and keeps damage tracing on for 3 more seconds.
    /// </summary>
    private void EndGhostPhase(string reason)
    {
        if (!ghostPhased)
        {
            return;
        }
        ghostPhased = false;
        ReleasePhaseDamage(PhaseDamageOwner.GhostStep);
        if (player && player.playableCharacterMain)
        {
            player.playableCharacterMain.SwitchIgnoreCollision(
                false,
                Vector3.zero);
        }
        ghostOpacity = 0f;
        RefreshPhaseOpacity();
        ghostTraceEnd = Time.time + 3f;
        Plugin.Trace(
            $"Blade Ghost Step phase ended cast={ghostCast} t={Time.time:F3} reason=" +
            $"{reason} total={Time.time - ghostStartedAt:F3} postDash=" +
            $"{(ghostDashEndedAt > 0f ? Time.time - ghostDashEndedAt : 0f):F3} " +
            $"damageEnabled={player && player.Data && player.Data.CanTakeDamage}");
    }

    /// <summary>
    /// Movement is restored before the phase ends, so a mid-dash reset unregisters the mover and
    /// stops dash velocity as well as dropping immunity.
    /// </summary>
    internal void ResetGhostStep()
    {
        phantomEchoes.Clear();
        RestoreGhostMovement();
        EndGhostPhase("interrupted");
        ghostDashEndedAt = 0f;
    }

    // Scene/mod cleanup only.
    internal void ReleaseGhostMaterials()
    {
        fx.ReleaseGhostMaterials();
    }
    /// <summary>
    /// True while the ultimate is phased and for 3 s after its phase ends.
    /// </summary>
    internal bool TracingUltimateDamage =>
        ultimatePhased || Time.time < ultimateTraceUntil;

    /// <summary>
    /// The phase label is "material" when not phased, "retreat" while a dash mover is registered,
    /// and "free-run" otherwise.
    /// </summary>
    internal void LogGhostDamage(
        IDamageSource source,
        float damage,
        float healthBefore)
    {
        Component? component = source.DamageSourceComponent;
        string phase = !ghostPhased
            ? "material"
            : ghostMover != 0
                ? "retreat"
                : "free-run";
        Plugin.Trace(
            $"Blade Ghost Step incoming cast={ghostCast} t={Time.time:F3} phase={phase} source=" +
            $"{(component ? component!.name : "unknown")} amount=" +
            $"{damage:F1} hp={healthBefore:F1}->" +
            $"{player.Data.HealthData.CurrentHealth:F1} damageEnabled=" +
            $"{player.Data.CanTakeDamage}");
    }
    /// <summary>
    /// Captures the scene handle, which UpdateUltimate compares each tick to cancel on a scene
    /// change, and the start time for the fade-in, then takes the Ultimate damage lock.
    /// </summary>
    private void BeginUltimatePhase()
    {
        ultimateScene = SceneManager.GetActiveScene().handle;
        ultimatePhaseStart = Time.time;
        ultimatePhased = true;
        AcquirePhaseDamage(PhaseDamageOwner.Ultimate);
        Plugin.Trace(
            $"Blade Triple Dash phase begin cast={ultCast} t={ultimatePhaseStart:F3} " +
            $"clip={visual.Clip} damageEnabled={player.Data.CanTakeDamage}");
    }
    /// <summary>
    /// Idempotent. It releases the Ultimate lock and opacity and keeps damage tracing on for 3 more
    /// seconds.
    /// </summary>
    private void EndUltimatePhase(string reason)
    {
        if (!ultimatePhased)
        {
            return;
        }
        ultimatePhased = false;
        ultimateTraceUntil = Time.time + 3f;
        ReleasePhaseDamage(PhaseDamageOwner.Ultimate);
        ultimateOpacity = 0f;
        RefreshPhaseOpacity();
        Plugin.Trace(
            $"Blade Triple Dash phase end cast={ultCast} reason={reason} t={Time.time:F3} " +
            $"duration={Time.time - ultimatePhaseStart:F3} clip={visual.Clip} " +
            $"frame={visual.Frame:F2} damageEnabled=" +
            $"{player && player.Data && player.Data.CanTakeDamage}");
    }
    internal void LogUltimateDamage(float damage, float healthBefore) =>
        Plugin.Trace(
            $"Blade Triple Dash incoming cast={ultCast} t={Time.time:F3} phased={ultimatePhased} " +
            $"clip={visual.Clip} leg={ultLeg} amount={damage:F1} hp={healthBefore:F1}->" +
            $"{player.Data.HealthData.CurrentHealth:F1} damageEnabled=" +
            $"{player.Data.CanTakeDamage}");

    private int ultMover;
    private int ultCast;
    /// <summary>
    /// Number of dashes started in this cast, from 0 to 3. The third leg gates the thirsty damage
    /// bonus and Final Breath.
    /// </summary>
    private int ultLeg;
    private RotationMode? ultPreviousRotation;
    private Vector3 ultDashOrigin;
    private Vector3 ultLastWake;
    /// <summary>
    /// Dash metres left. UltimateVelocity consumes it, and it is zero between dashes.
    /// </summary>
    private float ultRemaining;
    private float ultSpeed;
    private float ultStartedAt;
    private float ultimatePhaseStart;
    private float ultimateTraceUntil;
    private int ultimateScene;
    private bool ultDashActive;
    private bool ultimatePhased;
    /// <summary>
    /// Dash speed is the dash distance divided by 0.34 s.
    /// </summary>
    private const float UltimateDashDuration = 0.34f;
    /// <summary>
    /// Mover carrying the enemy-ignoring collider filter, the callback it replaced, and the
    /// installed wrapper. All three are cleared on release.
    /// </summary>
    private GatekeeperCharacterMovement? ultimateFilteredMover;
    private GatekeeperCharacterMovement.ColliderFilterCallback? previousUltimateFilter;
    private GatekeeperCharacterMovement.ColliderFilterCallback? ultimateFilter;
    /// <summary>
    /// Enemy contacts ignored during the current dash, reported when the dash ends.
    /// </summary>
    private int ultimateIgnoredContacts;

    /// <summary>
    /// Resets per-cast counts and registers the mover with rotation mode None so the dash code
    /// controls facing. Without a mover it returns with ultMover at 0, which makes UpdateUltimate
    /// cancel on its first tick.
    /// </summary>
    private void StartUltimateMotion()
    {
        relentlessHits.Clear();
        ultCast++;
        ultLeg = 0;
        GatekeeperCharacter? character = player.Controller;
        GatekeeperCharacterMovement? mover = character
            ? character!.GetCharacterMovement()
            : null;
        if (!mover)
        {
            Plugin.Trace(
                $"Blade Triple Dash cast={ultCast} native movement unavailable");
            return;
        }
        ultMover = mover!.GetInstanceID();
        UltimateMovers[ultMover] = this;
        ultPreviousRotation = character!.GetRotationMode();
        character.SetRotationMode(RotationMode.None);
    }

    /// <summary>
    /// The movement path is recorded only while a dash leg is active in a running ultimate with a
    /// living player.
    /// </summary>
    internal bool CollectingUltimatePath =>
        ultDashActive && skill == 4 &&
        player && player.IsActiveAndAlive;
    /// <summary>
    /// Movement shorter than 0.0001 m (a squared length of 1e-8) is not recorded.
    /// </summary>
    internal void RecordUltimateMovement(Vector3 from, Vector3 to)
    {
        if (CollectingUltimatePath && (to - from).sqrMagnitude > 0.00000001f)
        {
            ultimatePath.Add((from, to));
        }
    }

    // Call once from ClientPerformMove with the resolved velocity so the
    // physics movement and damage origin advance on the same tick.
    internal Vector3 UltimateVelocity(Vector3 nativeVelocity, float deltaTime)
    {
        if (!player || !player.IsActiveAndAlive || skill != 4 ||
            deltaTime <= 0f)
        {
            return nativeVelocity;
        }
        float step = Mathf.Min(ultRemaining, ultSpeed * deltaTime);
        ultRemaining -= step;
        Vector3 velocity = heading * (step / deltaTime);
        velocity.y = nativeVelocity.y;
        return velocity;
    }

    /// <summary>
    /// The heading comes from the plane ray look direction, or from the visual's current forward
    /// direction. Controller and visual are rotated at once. Victim and Spectris sets are cleared
    /// so each leg can hit the same enemies again, the path is restarted, and enemy contacts are
    /// filtered for this leg.
    /// </summary>
    private void BeginUltimateDash()
    {
        Vector3 stick = player.PlaneRay
            ? Flat(player.PlaneRay.LookDirection())
            : Vector3.zero;
        heading = stick.sqrMagnitude > 0.001f ? stick.normalized : Flat(visual.Root.forward).normalized;
        Quaternion look = Quaternion.LookRotation(heading, Vector3.up);
        player.Controller.SetRotation(look);
        visual.Root.rotation = look;
        ultLastWake = ultDashOrigin = root.position;
        ultRemaining = Plugin.UltimateDashDistance;
        ultSpeed = ultRemaining / UltimateDashDuration;
        ultStartedAt = Time.time;
        ultDashActive = true;
        ultLeg++;
        castVictims.Clear();
        castSpectris.Clear();
        ultimatePath.Clear();
        BeginUltimateCollisionFilter(player.Controller.GetCharacterMovement());
        fx.CaptureGhostEcho();
        Plugin.Trace(
            $"Blade Triple Dash start cast={ultCast} leg={ultLeg} clip={visual.Clip} t={Time.time:F3} heading=" +
            $"({heading.x:F3},{heading.z:F3}) origin={ultDashOrigin} target=" +
            $"{ultRemaining:F2} damageEnabled=" +
            $"{player.Data.CanTakeDamage}");
    }

    /// <summary>
    /// The dash completes when the remaining distance is 0.001 m or less, or after 0.46 s of wall
    /// time. A wake segment is drawn every 1.15 m, plus a final one over 0.08 m.
    /// </summary>
    private void SampleUltimateDash()
    {
        if (!ultDashActive)
        {
            return;
        }
        Vector3 position = root.position;
        bool complete = ultRemaining <= 0.001f || Time.time - ultStartedAt > 0.46f;
        float moved = Flat(position - ultLastWake).magnitude;
        if (moved >= 1.15f || (complete && moved > 0.08f))
        {
            fx.UltimateWake(ultLastWake, position);
            ultLastWake = position;
        }
        if (complete)
        {
            CompleteUltimateDash("movement");
        }
    }

    /// <summary>
    /// Zeroes the remaining distance even when no dash is active, so later velocity requests stay
    /// stationary. It then releases the collider filter and stops horizontal velocity before
    /// logging the leg's travel.
    /// </summary>
    private void CompleteUltimateDash(string reason)
    {
        ultRemaining = 0f;
        if (!ultDashActive)
        {
            return;
        }
        ultDashActive = false;
        ReleaseUltimateCollisionFilter();
        if (player && player.Controller)
        {
            Vector3 velocity = player.Controller.GetVelocity();
            player.Controller.SetVelocity(new Vector3(0f, velocity.y, 0f));
        }
        Vector3 end = root.position;
        Vector3 travel = Flat(end - ultDashOrigin);
        float forward = Vector3.Dot(heading, travel);
        float lateral = Vector3.Cross(heading, travel).y;
        Plugin.Trace(
            $"Blade Triple Dash end cast={ultCast} leg={ultLeg} t={Time.time:F3} end={end} actual=" +
            $"{travel.magnitude:F2} forward={forward:F2} lateral={lateral:F2} reason={reason} " +
            $"filteredEnemyContacts={ultimateIgnoredContacts}");
    }

    // Every recorded body movement segment of the current dash is swept
    // against the shared hit ledger.
    private readonly List<(Vector3 From, Vector3 To)> ultimatePath = new();
    /// <summary>
    /// Sweeps each recorded segment as a capsule through Hit and stops early once the ultimate has
    /// ended. The path is cleared afterward so each segment is swept only once.
    /// </summary>
    private void HitUltimatePath(float radius, float sector)
    {
        for (int i = 0; i < ultimatePath.Count && skill == 4; i++)
        {
            var segment = ultimatePath[i];
            Hit(4, radius, sector, false, null, segment);
        }
        ultimatePath.Clear();
    }

    /// <summary>
    /// Finds a point on the flat segment from which the target is in range and in the aim sector.
    /// Example: from (0,0,0) to (4,0,0) with the target at (2,0,3) and radius 4.65 gives projection
    /// 8/16 = 0.5 and a closest point (2,0,0) 3 m away. With aim (1,0,0) the angle is 90° and the
    /// 260° sector allows 130°, so the origin is (2,0,0). A near-zero segment is tested from its
    /// start only.
    /// </summary>
    private static bool TryUltimateSweepOrigin(
        Vector3 from, Vector3 to, Vector3 target, Vector3 aim,
        float radius, float sector, out Vector3 origin)
    {
        Vector3 segment = Flat(to - from);
        Vector3 offset = Flat(target - from);
        float length = segment.sqrMagnitude;
        origin = from;
        if (length < 0.00000001f)
        {
            return offset.sqrMagnitude <= radius * radius &&
                WithinUltimateSector(offset, aim, sector);
        }
        float projection = Vector3.Dot(offset, segment) / length;
        float amount = Mathf.Clamp01(projection);
        if ((offset - segment * amount).sqrMagnitude > radius * radius)
        {
            return false;
        }
        // When the tangent projection itself fails the sector but a touched
        // arc half is eligible, sample both half-open crossing intervals
        // instead of failing the whole segment at its contact-depth endpoint.
        if (WithinUltimateSector(offset - segment * amount, aim, sector))
        {
            origin = Vector3.Lerp(from, to, amount);
            return true;
        }
        // Half-width of the in-range interval, in segment fractions. In the example, sqrt((21.62 −
        // 9)/16) ≈ 0.89 gives candidate fractions clamped to 0 and 1, which are tested as origins
        // in turn.
        float root = Mathf.Sqrt(
            Mathf.Max(0f, radius * radius - (offset - segment * projection).sqrMagnitude) / length);
        float before = Mathf.Clamp01(projection - root);
        float after = Mathf.Clamp01(projection + root);
        if (WithinUltimateSector(offset - segment * before, aim, sector))
        {
            origin = Vector3.Lerp(from, to, before);
            return true;
        }
        if (WithinUltimateSector(offset - segment * after, aim, sector))
        {
            origin = Vector3.Lerp(from, to, after);
            return true;
        }
        return false;
    }
    /// <summary>
    /// A target essentially at the sample point counts as inside any sector.
    /// </summary>
    private static bool WithinUltimateSector(Vector3 offset, Vector3 aim, float sector) =>
        offset.sqrMagnitude <= 0.0001f || Vector3.Angle(aim, offset) <= sector * 0.5f;

    // While the dash is active, enemy contacts are ignored before any
    // previous filter is consulted.
    private void BeginUltimateCollisionFilter(GatekeeperCharacterMovement? mover)
    {
        ReleaseUltimateCollisionFilter();
        if (!mover)
        {
            return;
        }
        ultimateFilteredMover = mover;
        GatekeeperCharacterMovement.ColliderFilterCallback? previous = mover!.colliderFilterCallback;
        previousUltimateFilter = previous;
        GatekeeperCharacterMovement.ColliderFilterCallback? filter = null;
        // The variable is declared before assignment so the lambda can compare itself against
        // ultimateFilter.
        filter =
            (GatekeeperCharacterMovement.ColliderFilterCallback)new Func<Collider, bool>(collider =>
            {
                if (ultDashActive && ReferenceEquals(ultimateFilter, filter) && collider)
                {
                    NpcCharacter? npc = collider!.GetComponentInParent<NpcCharacter>();
                    if (npc && npc!.TryCast<IEnemy>() is not null)
                    {
                        ultimateIgnoredContacts++;
                        return true;
                    }
                }
                // The mover's game-provided predicate remains authoritative
                // for ground, allies, static geometry, and every non-enemy.
                return previous?.Invoke(collider) == true;
            });
        ultimateFilter = filter;
        mover!.colliderFilterCallback = filter;
        ultimateIgnoredContacts = 0;
    }

    /// <summary>
    /// The replaced callback is restored only if the mover still holds this wrapper, compared by
    /// native pointer, so a callback installed later by other code is not overwritten. The fields
    /// are cleared either way.
    /// </summary>
    private void ReleaseUltimateCollisionFilter()
    {
        if (ultimateFilteredMover &&
            ultimateFilter != null &&
            ultimateFilteredMover!.colliderFilterCallback is { } current &&
            current.Pointer == ultimateFilter.Pointer)
        {
            ultimateFilteredMover!.colliderFilterCallback = previousUltimateFilter;
        }
        ultimateFilteredMover = null;
        previousUltimateFilter = null;
        ultimateFilter = null;
    }

    /// <summary>
    /// Does nothing outside the ultimate. After stopping the motion, it settles into locomotion
    /// through Finish when the visual and a living player remain and the reason is not destruction,
    /// disabling or a server stop. Otherwise it only clears the skill.
    /// </summary>
    internal void CancelUltimate(string reason)
    {
        if (skill != 4)
        {
            return;
        }
        StopUltimateMotion(reason);
        bool canSettle = visual.Root && player && player.IsActiveAndAlive &&
            reason is not ("destroyed" or "disabled" or "server-stopped");
        if (canSettle)
        {
            Finish();
            return;
        }
        skill = 0;
    }

    /// <summary>
    /// Safe to call without an active ultimate: Update's death path does so. The filter, path,
    /// phase, relentless counts and visuals are always released. The dash end, mover unregistration
    /// and rotation restore happen only when a mover was registered, and the rotation mode is
    /// restored only if it is still None.
    /// </summary>
    internal void StopUltimateMotion(string reason = "interrupted")
    {
        ReleaseUltimateCollisionFilter();
        ultimatePath.Clear();
        EndUltimatePhase(reason);
        relentlessHits.Clear();
        fx.EndUltimateVisuals();
        if (ultMover == 0)
        {
            return;
        }
        if (root)
        {
            CompleteUltimateDash(reason);
        }
        else
        {
            ultRemaining = 0f;
            ultDashActive = false;
        }
        UltimateMovers.Remove(ultMover);
        ultMover = 0;
        if (player && player.Controller && player.Controller.GetRotationMode() == RotationMode.None &&
            ultPreviousRotation is RotationMode mode)
        {
            player.Controller.SetRotationMode(mode);
        }
        ultPreviousRotation = null;
    }

    /// <summary>
    /// Cancels on a loss of ownership, data, main component, controller or mover, on a scene
    /// change, or on any clip outside UltIn, UltRight, UltLeft, UltFinal, UltOut and Sheathe. The
    /// dash is sampled before ticking so its completion uses the position from the latest move
    /// step.
    /// </summary>
    private void UpdateUltimate(float dt)
    {
        string clip = visual.Clip;
        if (!player.IsOwner || !player.Data ||
            !player.playableCharacterMain ||
            !player.Controller || ultMover == 0 ||
            SceneManager.GetActiveScene().handle != ultimateScene ||
            (clip != "UltIn" && clip != "UltRight" && clip != "UltLeft" &&
             clip != "UltFinal" && clip != "UltOut" && clip != "Sheathe"))
        {
            CancelUltimate("state-changed");
            return;
        }
        SampleUltimateDash();
        float from = visual.Frame;
        float speed = SpeedFor(clip);
        visual.Tick(dt, speed);
        float to = visual.Frame;
        // Fades in over 0.15 s from the phase start. Only during Sheathe does it fade out over the
        // clip's last 0.36 s at the current speed.
        float fadeIn = Mathf.SmoothStep(
            0f,
            1f,
            (Time.time - ultimatePhaseStart) / BasicLungeDuration);
        float fadeOut = clip == "Sheathe"
            ? Mathf.SmoothStep(
                0f,
                1f,
                visual.SecondsRemaining(speed) / 0.36f)
            : 1f;
        ultimateOpacity = Mathf.Min(fadeIn, fadeOut);
        RefreshPhaseOpacity();

        if (clip == "UltIn" && Crossed(from, to, 12))
        {
            fx.BeginUltimateAura();
        }
        if (clip == "UltOut" && Crossed(from, to, 8))
        {
            fx.EndUltimateVisuals();
        }
        // In each dash clip, the dash starts at frame 2. The ribbon starts at cutEnd (4, or 5 in
        // the final clip) and advances until strikeEnd. Sparks and hits start at cutStart (9, or
        // 11 in the final clip).
        if (clip == "UltRight" || clip == "UltLeft" || clip == "UltFinal")
        {
            if (Crossed(from, to, 2))
            {
                BeginUltimateDash();
            }
            bool final = clip == "UltFinal";
            int cutStart = final ? 11 : 9;
            int cutEnd = final ? 5 : 4;
            int strikeEnd = final ? 17 : clip == "UltLeft" ? 14 : 15;
            if (Crossed(from, to, cutEnd))
            {
                fx.BeginUltimateRibbon(ultLeg, cutEnd, strikeEnd);
            }
            if (from < strikeEnd && to >= cutEnd)
            {
                fx.AdvanceUltimateRibbon(to);
            }
            if (Crossed(from, to, cutStart))
            {
                fx.UltimateSparks(ultLeg);
                Plugin.Trace(
                    $"Blade Triple Dash cut cast={ultCast} phase={ultLeg} clip=" +
                    $"{clip} frame={to:F2}");
            }
            // From cutStart on, every tick sweeps the recorded path. The sphere hit at the current
            // position runs only on ticks that start before strikeEnd. castVictims keeps each
            // enemy to one hit per leg across both. The skill is rechecked after each pass because
            // the ultimate may have ended during it.
            if (to >= cutStart)
            {
                float radius = final ? 5.3f : 4.65f;
                float sector = final ? 318f : 260f;
                HitUltimatePath(radius, sector);
                if (skill != 4)
                {
                    return;
                }
                if (from < strikeEnd)
                {
                    Hit(4, radius, sector);
                }
                if (skill != 4)
                {
                    return;
                }
            }
        }
        // On clip end the current dash is closed, then the sequence advances UltIn → UltRight →
        // UltLeft → UltFinal → UltOut → Sheathe.
        if (visual.Finished)
        {
            CompleteUltimateDash("clip-end");
            switch (clip)
            {
            case "UltIn":
                Play("UltRight");
                break;
            case "UltRight":
                Play("UltLeft");
                break;
            case "UltLeft":
                Play("UltFinal");
                break;
            case "UltFinal":
                Play("UltOut");
                break;
            case "UltOut":
                Play("Sheathe");
                Plugin.Trace(
                    $"Blade Triple Dash sheathe cast={ultCast} t={Time.time:F3} " +
                    $"damageEnabled={player.Data.CanTakeDamage}");
                break;
            case "Sheathe":
                StopUltimateMotion("fully-sheathed");
                // StopUltimateMotion runs first, releasing the lock and filter. Final Breath
                // follows only when all three legs ran and evolution (4,3) is owned.
                if (ultLeg == 3 && HasEvolution(4, 3))
                {
                    EmitFinalBreath();
                }
                Plugin.Trace(
                    $"Blade Triple Dash restored cast={ultCast} t={Time.time:F3} position=" +
                    $"{root.position}");
                Finish();
                break;
            }
        }
    }

    /// <summary>
    /// A skill starts only for a living owner in a running server session that counts as solo. Then
    /// input must not be blocked, no skill may be active and the slot must be off local cooldown.
    /// Skills other than the basic attack restore the native rotation mode first. The skill and its
    /// local cooldown are set before the clip starts.
    /// </summary>
    public void Request(int slot)
    {
        if (!player.IsOwner || !player.IsActiveAndAlive)
        {
            return;
        }
        if (!InstanceFinder.IsServerStarted ||
            !TeamManager.IsSoloPlayer)
        {
            if (!warnedRemote)
            {
                Plugin.log.LogWarning(
                    "Blade 0.1 active skills are enabled only in verified " +
                    "local-host solo runs.");
            }
            // The warning is logged only on the first refused request.
            warnedRemote = true;
            return;
        }
        if (DevInputBlocked || skill != 0 ||
            (!DevCooldownBypassed && Time.time < next[slot]))
        {
            return;
        }
        if (slot != 1)
        {
            RestoreNativeRotationMode();
        }
        skill = slot;
        // The cooldown is recorded even with the dev bypass on; the bypass only skips the check.
        next[slot] = Time.time + Plugin.CooldownFor(slot);
        switch (slot)
        {
        case 1:
            basicSwing = 0;
            basicStartedAt = Time.time;
            basicLastStrikeAt = 0f;
            // The draw clip starts at frame 4.
            Play("Draw", 4f);
            break;
        case 2:
            counterFullCooldown = HasEvolution(2, 3)
                ? player.playableCharacterMain.Skills.GetSkillCooldown(SkillType.Skill2SpecialAttack)
                : 0f;
            Play("CounterMiss");
            break;
        case 3:
            StartGhostStep();
            break;
        case 4:
            ultTargets.Clear();
            StartUltimateMotion();
            Play("UltIn");
            break;
        }
        // Skills above the basic attack spend a native charge unless the bypass is on. The
        // exception filter catches only ultimate failures, cancelling the cast before rethrowing;
        // failures in slots 2 and 3 propagate as they are.
        if (slot > 1)
        {
            try
            {
                if (slot == 4)
                {
                    BeginUltimatePhase();
                }
                if (!DevCooldownBypassed)
                {
                    player.playableCharacterMain.Skills.SpendSkillCharge((SkillType)slot);
                }
            }
            catch when (slot == 4)
            {
                CancelUltimate("activation-failed");
                throw;
            }
        }
        Plugin.Trace($"Blade cast {slot}: {visual.Clip}");
    }

    /// <summary>
    /// Returns false to block a hit only when it meets the counter. Hits with no source component,
    /// a source on the actor, or bleeding damage pass. The counter must be active, its guard open,
    /// and the source in front: with heading (0,0,1), a source at (1,0,0.05) has a dot of about
    /// 0.05 and is blocked, while (1,0,0) has a dot of 0 and passes. The guard is used up by one
    /// block.
    /// </summary>
    public bool ShouldTakeDamage(IDamageSource source, DamageType kind, float incoming)
    {
        Component? component = source.DamageSourceComponent;
        if (!component)
        {
            return true;
        }
        Vector3 incomingDiff = Flat(component!.transform.position - root.position);
        if (incomingDiff.sqrMagnitude < 0.0001f || kind == DamageType.Bleeding)
        {
            return true;
        }
        if (skill != 2 || guardStart <= 0f ||
            Vector3.Dot(incomingDiff.normalized, heading) < 0.01f)
        {
            return true;
        }
        guardStart = 0f;
        fx.ClearGuard();
        Play("CounterHit", 61f);
        // When damage is already disabled, for example under a phase lock, the absorbed amount
        // counts as 0.
        float absorbed = player.Data.CanTakeDamage ? incoming : 0f;
        DevRecordAbsorption(absorbed);
        float reaction = HasEvolution(2, 1)
            ? BladeBalance.CounterDamage(CurrentDamage, absorbed)
            : SkillDamage(2);
        Plugin.Trace($"Blade counter absorbed={absorbed:F2} input={incoming:F2} wave={reaction:F2}");
        // The counter wave reaches 5.1 m all around with knockback and uses the reaction damage
        // instead of the skill multiplier.
        Hit(2, 5.1f, 360f, true, reaction);
        if (HasEvolution(2, 2))
        {
            fx.ShatterWave(root.position, heading);
        }
        fx.Impact(
            root.position,
            heading,
            5.1f,
            incomingDiff.normalized);
        Plugin.Trace(
            "Blade Counter confirmed an incoming frontal hit and fired its radial wave");
        return false;
    }

    /// <summary>
    /// Order per frame: sync the visual's position; every 0.3 s re-enable the visual's renderers
    /// and hide the native mesh; handle death; run owner-only ticks; measure movement; then
    /// dispatch on the active skill. A player that is missing under Unity's null check stops
    /// everything.
    /// </summary>
    public void Update(float dt)
    {
        if (!player)
        {
            return;
        }
        visual.Root.position = root.position;
        if (Time.time >= nextRenderCheck)
        {
            nextRenderCheck = Time.time + 0.3f;
            foreach (Renderer? renderer in visual.Renderers)
            {
                if (renderer)
                {
                    renderer!.enabled = true;
                    renderer.forceRenderingOff = false;
                }
            }
            if (player.CharMesh)
            {
                player.CharMesh.forceRenderingOff = true;
            }
            if (player.IsActiveAndAlive && renderReports++ < 2)
            {
                Renderer sample = visual.Renderers[0];
                Material? material = sample.sharedMaterial;
                SkinnedMeshRenderer? skinned = sample.TryCast<SkinnedMeshRenderer>();
                Plugin.Trace(
                    $"Blade runtime render: actor={root.position}, visual=" +
                    $"{visual.Root.position}, scale={visual.Root.lossyScale}, bounds=" +
                    $"{sample.bounds.center}, layer={sample.gameObject.layer}, mesh=" +
                    $"{(skinned && skinned!.sharedMesh ? skinned.sharedMesh.vertexCount : 0)}, shader=" +
                    $"{(material && material!.shader ? material.shader.name : "missing")}, visible=" +
                    $"{sample.isVisible}");
            }
        }
        // On the first dead frame, every transient skill state is cleared and the death clip
        // plays. Each later dead frame only ticks that clip. On the first living frame after that,
        // Finish returns to locomotion.
        if (!player.IsActiveAndAlive)
        {
            if (!deathPlaying)
            {
                deathPlaying = true;
                ClearEvolutionTransient();
                StopBasicLunge();
                StopUltimateMotion("inactive");
                ResetGhostStep();
                fx.ClearGuard();
                visual.Play("Death", false, 0f);
            }
            visual.Tick(dt, 1f);
            return;
        }
        if (deathPlaying)
        {
            deathPlaying = false;
            Finish();
        }
        if (player.IsOwner)
        {
            TickWounds();
            // attackHeld is recomputed from input on every owner frame.
            attackHeld = !DevInputBlocked &&
                GameplayInputManager.ButtonIsPressed(ActionName.Attack);
            UpdateDance(dt);
            UpdatePhantomEchoes();
            fx.SwordTrail(false, 0.18f);
            UpdateGhostPhase();
        }
        // A frame counts as moving when the flat step exceeds about 2.6 mm, since its squared
        // length must exceed 7e-6. That is roughly 0.16 m/s at 60 frames per second.
        // travelDirection keeps the last moving direction.
        Vector3 step = Flat(root.position - oldPosition);
        moving = step.sqrMagnitude > 7e-06f;
        if (moving)
        {
            travelDirection = step.normalized;
        }
        movementSpeed = step.magnitude / dt;
        oldPosition = root.position;
        // When idle, a held or newly pressed attack requests the basic combo. If Request refuses,
        // locomotion runs this frame. If it accepts, UpdateBasic runs in the same frame.
        if (skill == 0)
        {
            if (!DevInputBlocked && player.IsOwner &&
                player.playableCharacterMain.Skills.CanUseSkills &&
                (attackHeld || GameplayInputManager.ButtonWasPressed(ActionName.Attack)))
            {
                Request(1);
            }
            if (skill == 0)
            {
                UpdateLocomotion(dt);
                return;
            }
        }
        if (skill == 1)
        {
            UpdateBasic(dt);
            return;
        }
        if (skill == 4)
        {
            UpdateUltimate(dt);
            return;
        }
        if (skill == 3)
        {
            UpdateGhostAttack(dt);
            return;
        }
        // Only the counter clips reach this point.
        string clip = visual.Clip;
        Face();
        float from = visual.Frame;
        // While the guard is open the clip stays held at frame 49 and the method returns before
        // ticking. After ShieldDuration without a block, the clip is held at frame 86, the guard
        // cleared and the cooldown refunded.
        if (clip == "CounterMiss" && guardStart > 0f)
        {
            fx.Guard(root.position, heading, Time.time - guardStart);
            if (Time.time - guardStart < Plugin.ShieldDuration)
            {
                return;
            }
            guardStart = 0f;
            visual.HoldAt(86f);
            fx.ClearGuard();
            RefundCounterCooldown();
            Plugin.Trace("Blade Counter expired without impact. No counter was fired.");
        }
        visual.Tick(dt, SpeedFor(clip));
        float to = visual.Frame;
        // Crossing frame 49 opens the guard and holds the clip there.
        if (clip == "CounterMiss" && Crossed(from, to, 49))
        {
            guardStart = Time.time;
            visual.HoldAt(49f);
            fx.Guard(root.position, heading, 0f);
            Plugin.Trace("Blade Counter frontal guard open");
        }
        if (visual.Finished)
        {
            Finish();
        }
    }

    /// <summary>
    /// Flat speed in metres per second from the last frame's step.
    /// </summary>
    private float movementSpeed;
    private Vector3 travelDirection;
    /// <summary>
    /// Current aim. Play, the skill code and the constructor set it, and Face and the hit code read
    /// it.
    /// </summary>
    private Vector3 heading;
    private Vector3 oldPosition;
    /// <summary>
    /// Rotation mode saved by UseNativeLocomotionFacing. It is null when nothing needs restoring.
    /// </summary>
    private RotationMode? previousRotationMode;

    /// <summary>
    /// Clip chain: Draw → BasicIn → BasicRight or BasicLeft, alternating while attack is held →
    /// BasicOutLeft or BasicOutRight → Sheathe → Finish. The first swing plays at 3.2 until frame
    /// 9, other swings at 2.55. With evolution (1,2) the dance bonus multiplies the speed, so a
    /// bonus of 0.2 gives 2.55 × 1.2 = 3.06.
    /// </summary>
    private void UpdateBasic(float dt)
    {
        string clip = visual.Clip;
        float from = visual.Frame;
        bool clockwise = clip is "BasicRight" or "BasicLeft";
        float speed = clip switch
        {
            "Draw" => 9.4f,
            "BasicIn" => 7f,
            "BasicRight" or "BasicLeft" => basicSwing == 1 && from < 9f ? 3.2f : 2.55f,
            "BasicOutLeft" or "BasicOutRight" => 2.9f,
            _ => 3.8f
        };
        visual.Tick(dt, HasEvolution(1, 2) ? speed * (1f + danceBonus) : speed);
        float to = visual.Frame;
        // In a swing, crossing frame 9 re-aims and strikes, crossing 18 starts the lunge, and the
        // trail shows between frames 4 and 17.
        if (clockwise)
        {
            if (Crossed(from, to, 9))
            {
                // The stick direction is used when present; otherwise the controller's facing is
                // used.
                Vector3 stick = Flat(player.PlaneRay.LookDirection());
                heading = stick.sqrMagnitude > 0.001f
                    ? stick.normalized
                    : Flat(player.Controller.GetRotation() * Vector3.forward)
                        .normalized;
                visual.Root.rotation = Quaternion.LookRotation(heading, Vector3.up);
                Vector3 strikeOrigin = root.position;
                fx.FanSlash(
                    strikeOrigin,
                    heading,
                    BasicRadius,
                    BasicHalfAngle);
                HitBasic(strikeOrigin, heading);
                TrySeveringWind(strikeOrigin, heading);
            }
            if (Crossed(from, to, 18))
            {
                BeginBasicLunge();
            }
            SwordTrail(to >= 4f && to <= 17f, 0.22f);
        }
        if (!visual.Finished)
        {
            return;
        }
        switch (clip)
        {
        case "Draw":
            Play("BasicIn");
            break;
        case "BasicIn":
            StartBasicSwing(true);
            break;
        case "BasicRight":
        case "BasicLeft":
            if (HasEvolution(1, 2))
            {
                danceBonus = BladeBalance.AddDance(danceBonus);
            }
            // A held attack continues the combo: after BasicLeft comes BasicRight, and after
            // BasicRight comes BasicLeft. On release, BasicRight exits through BasicOutLeft and
            // BasicLeft through BasicOutRight.
            if (attackHeld)
            {
                StartBasicSwing(clip == "BasicLeft");
            }
            else
            {
                Plugin.Trace($"Blade release after swing={basicSwing}");
                Play(clip == "BasicRight" ? "BasicOutLeft" : "BasicOutRight");
            }
            break;
        case "BasicOutLeft":
        case "BasicOutRight":
            Play("Sheathe");
            break;
        // Sheathe, or any other clip ending here, finishes the combo.
        default:
            Plugin.Trace($"Blade fully sheathed after swing={basicSwing}");
            Finish();
            break;
        }
    }

    private void StartBasicSwing(bool clockwise)
    {
        basicSwing++;
        Play(clockwise ? "BasicRight" : "BasicLeft");
    }

    /// <summary>
    /// The interval is measured from the combo start on the first swing and from the previous
    /// strike after that. The 5.7 m probe is wider than the 4.7 m reach, which is tested on the
    /// enemy's transform position together with the 260° fan and 1.6 m height. Each enemy is
    /// considered once per strike. Bleeding is rolled only for targets that lost health and
    /// survived.
    /// </summary>
    private void HitBasic(Vector3 origin, Vector3 direction)
    {
        float interval = Time.time
            - (basicSwing == 1 ? basicStartedAt : basicLastStrikeAt);
        basicLastStrikeAt = Time.time;
        float minimumDot = Mathf.Cos(BasicHalfAngle * Mathf.Deg2Rad);
        castVictims.Clear();
        castSpectris.Clear();
        int hits = 0;
        Vector3 probeCenter = origin + Vector3.up * 0.55f;
        foreach (Collider? collider in Physics.OverlapSphere(probeCenter, 5.7f, ~0, QueryTriggerInteraction.Collide))
        {
            if (!collider)
            {
                continue;
            }
            NpcCharacter? npc = collider!.GetComponentInParent<NpcCharacter>();
            if (!npc)
            {
                HitSpectris(
                    collider!,
                    origin,
                    direction,
                    BasicRadius,
                    260f,
                    SkillDamage(1),
                    castSpectris,
                    checkRadius: true,
                    checkHeight: true,
                    label: "S1");
                continue;
            }
            if (!npc!.IsActiveAndAlive || !npc.CanTakeDamage ||
                npc.TryCast<IEnemy>() is null)
            {
                continue;
            }
            int id = npc.GetInstanceID();
            if (!castVictims.Add(id))
            {
                continue;
            }
            Vector3 difference = npc.transform.position - origin;
            Vector3 planeDifference = Flat(difference);
            float range = planeDifference.magnitude;
            // A target on the origin counts as dead ahead.
            float dot = range > 0.001f
                ? Vector3.Dot(direction, planeDifference / range)
                : 1f;
            float angle = Mathf.Acos(
                Mathf.Clamp(dot, -1f, 1f)) * Mathf.Rad2Deg;
            if (range > BasicRadius || dot < minimumDot ||
                Mathf.Abs(difference.y) > 1.6f)
            {
                Plugin.Trace(
                    $"Blade miss swing={basicSwing}, target={id}, angle=" +
                    $"{angle:F1}, range={range:F2}, height={difference.y:F2}");
                continue;
            }
            (float before, float after, bool alive) =
                HitWithKatana(npc, id, 1);
            if (after >= before)
            {
                Plugin.Trace(
                    $"Blade no damage swing={basicSwing}, target={id}, angle=" +
                    $"{angle:F1}, range={range:F2}, hp={before:F1}");
                continue;
            }
            fx.BasicImpact(origin + difference, direction);
            hits++;
            float roll = UnityEngine.Random.value;
            // ApplyBasicBleed runs only when the roll succeeds. Evolution (1,1) swaps in the
            // serrated chance.
            bool bleed = alive && roll <
                (HasEvolution(1, 1) ? BladeBalance.SerratedChance : BladeBalance.BasicBleedChance) &&
                ApplyBasicBleed(id, npc);
            Plugin.Trace(
                $"Blade hit swing={basicSwing}, target={id}, angle=" +
                $"{angle:F1}, range={range:F2}, hp={before:F1}->" +
                $"{after:F1}, roll={roll:F4}, " +
                $"bleedRequested={bleed}");
        }
        Plugin.Trace(
            $"Blade strike swing={basicSwing}, clip={visual.Clip}, held=" +
            $"{attackHeld}, moving={moving}, origin={origin}, aim=" +
            $"({direction.x:F3},{direction.z:F3}), radius=" +
            $"{BasicRadius:F2}, sector={BasicHalfAngle * 2f:F0}, hits=" +
            $"{hits}, interval={interval:F3}s, t=" +
            $"{Time.time:F3}");
    }

    /// <summary>
    /// Adds one engine Bleeding effect and records the stack count before it. It creates or reuses
    /// the enemy's wound entry and gives the engine 0.55 s to show the new stack. True means the
    /// bleed was requested, not confirmed.
    /// </summary>
    private bool ApplyBasicBleed(int id, NpcCharacter enemy)
    {
        EnemyStatusEffectsHolder? holder =
            enemy.StatusEffectsHolder?.TryCast<EnemyStatusEffectsHolder>();
        if (!holder || !holder!.CanReceiveEffect(StatusEffectType.Bleeding))
        {
            return false;
        }
        int before = holder.GetStacksQuantity(StatusEffectType.Bleeding, false);
        EnemyBleedingEffect native = new(player, BladeBalance.BleedDuration);
        holder.ClientAddEffect(native.Cast<IStatusEffect>(), true, false);
        if (!wounds.TryGetValue(id, out Bleed? sharedWound))
        {
            sharedWound = new Bleed { Enemy = enemy, NextTick = Time.time + 1f };
            wounds.Add(id, sharedWound);
        }
        sharedWound.BasicStacksBefore = before;
        sharedWound.BasicConfirmBy = Time.time + 0.55f;
        ConfirmBasicBleed(id, sharedWound);
        return true;
    }

    /// <summary>
    /// A zero deadline means nothing is pending. A raised stack count confirms the bleed and marks
    /// its end time. Without a raise, it gives up once the deadline passes. TickWounds calls this
    /// on each owner frame until one of those happens.
    /// </summary>
    private static void ConfirmBasicBleed(int id, Bleed wound)
    {
        if (wound.BasicConfirmBy <= 0f)
        {
            return;
        }
        int after = wound.Enemy.StatusEffectsHolder.GetStacksQuantity(
            StatusEffectType.Bleeding,
            false);
        if (after > wound.BasicStacksBefore)
        {
            Plugin.Trace(
                $"Blade native bleed confirmed target={id}, stacks=" +
                $"{wound.BasicStacksBefore}->{after}, duration=" +
                $"{BladeBalance.BleedDuration:F1}");
            wound.BasicUntil = Time.time + BladeBalance.BleedDuration;
            wound.BasicConfirmBy = 0f;
        }
        else if (Time.time >= wound.BasicConfirmBy)
        {
            Plugin.Trace(
                $"Blade native bleed unconfirmed target={id}, stacks=" +
                $"{after}");
            wound.BasicConfirmBy = 0f;
        }
    }

    /// <summary>
    /// Zero damage returns the health unchanged with alive true, and nothing is dealt. Open Wound
    /// can trigger only on targets that already bleed, at WoundChance. A damaging Open Wound heals
    /// the player by WoundHeal times their own current health; for example, a fraction of 0.1 at
    /// 200 hp requests 20. The healed amount is measured only when a journal is attached.
    /// </summary>
    private (float Before, float After, bool Alive) HitWithKatana(NpcCharacter enemy, int id, int slot)
    {
        float before = enemy.CurrentHealth;
        float damage = KatanaDamage(enemy, id, slot);
        if (damage <= 0f)
        {
            return (before, before, true);
        }
        bool openWound = BleedStacks(enemy, id) > 0 && UnityEngine.Random.value < BladeBalance.WoundChance;
        PlayableCharacterHitType hitType = slot == 1
            ? PlayableCharacterHitType.MainAttack
            : PlayableCharacterHitType.Melee;
        DamageDealer.PlayerDealDamage(
            player,
            hitType,
            enemy.gameObject,
            damage,
            false,
            null,
            DamageType.Melee,
            true,
            openWound,
            true,
            openWound,
            false,
            false);
        bool alive = enemy && enemy.IsActiveAndAlive;
        float after = alive ? enemy.CurrentHealth : 0f;
        if (slot == 4 && after < before && HasEvolution(4, 1))
        {
            relentlessHits.TryGetValue(id, out int count);
            relentlessHits[id] = count + 1;
        }
        float heal = 0f;
        if (openWound && after < before && player && player.IsActiveAndAlive)
        {
            CharDataHealth health = player.Data.HealthData;
            float bladeBefore = health.CurrentHealth;
            float requested = bladeBefore * BladeBalance.WoundHeal;
            health.ServerTakeHeal(requested, true, true, HealType.Default);
            if (DevJournal is not null)
            {
                heal = Mathf.Max(0f, health.CurrentHealth - bladeBefore);
            }
            Plugin.Trace(
                $"Blade Open Wound S{slot}/{visual.Clip}: target={id}, " +
                $"enemyHp={before:F2}->{after:F2}, bladeHp={bladeBefore:F2}->" +
                $"{health.CurrentHealth:F2}, requestedHeal={requested:F2}");
        }
        if (DevJournal is not null)
        {
            DevRecordHit($"S{slot}/{visual.Clip}", before, after, openWound, heal);
        }
        return (before, after, alive);
    }

    /// <summary>
    /// During locomotion or the basic combo, with a living player, the controller is switched to
    /// Custom rotation. The earlier mode is remembered only when switching, so an existing Custom
    /// mode does not overwrite the saved one. Any other state restores the saved mode.
    /// </summary>
    internal void UseNativeLocomotionFacing()
    {
        if (skill is not (0 or 1) || !player.IsActiveAndAlive)
        {
            RestoreNativeRotationMode();
            return;
        }
        GatekeeperCharacter? character = player.Controller;
        if (!character)
        {
            return;
        }
        RotationMode mode = character!.GetRotationMode();
        if (mode == RotationMode.Custom)
        {
            return;
        }
        previousRotationMode = mode;
        character.SetRotationMode(RotationMode.Custom);
    }

    /// <summary>
    /// Restores the saved mode only while the controller is still in Custom, and forgets it either
    /// way.
    /// </summary>
    private void RestoreNativeRotationMode()
    {
        if (previousRotationMode is not RotationMode mode)
        {
            return;
        }
        previousRotationMode = null;
        GatekeeperCharacter? character = player.Controller;
        if (character && character!.GetRotationMode() == RotationMode.Custom)
        {
            character.SetRotationMode(mode);
        }
    }

    /// <summary>
    /// During locomotion or the basic combo, the visual's yaw follows the controller's yaw at up to
    /// 900° per second.
    /// </summary>
    internal void FollowNativeFacing(float dt)
    {
        if (dt <= 0f || skill is not (0 or 1) || !player || !visual.Root ||
            !player.IsActiveAndAlive)
        {
            return;
        }
        GatekeeperCharacter? character = player.Controller;
        if (!character)
        {
            return;
        }
        float yaw = character!.GetRotation().eulerAngles.y;
        Quaternion goal = Quaternion.Euler(0f, yaw, 0f);
        visual.Root.rotation = Quaternion.RotateTowards(visual.Root.rotation, goal, 900f * dt);
    }

    /// <summary>
    /// Chooses Lobby when still, Walk when moving, or a directional sprint clip: local travel to
    /// the right gives atan2 90° / 45 = 2 (Sprint2), and back-left gives −3, wrapped to 5. The
    /// playback rate scales with measured speed against the base or sprint reference and is clamped
    /// to 0.65 to 1.35. Moving at exactly the reference speed plays at about 0.88.
    /// </summary>
    private void UpdateLocomotion(float dt)
    {
        bool sprinting = moving && player.Data && player.Data.MoveSpeedData &&
            player.Data.MoveSpeedData.IsSprint;
        string clip = moving ? "Walk" : "Lobby";
        if (sprinting)
        {
            Vector3 local = visual.Root.InverseTransformDirection(travelDirection);
            int sector = Mathf.RoundToInt(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg / 45f);
            clip = SprintClips[(sector + 8) % 8];
        }
        visual.PlayLocomotion(clip, moving && visual.Clip != "Lobby");
        float reference = BladeBalance.BaseMovementSpeed * (sprinting ? BladeBalance.NativeSprintMultiplier : 1f);
        float speed = moving
            ? Mathf.Clamp(0.88235295f * movementSpeed / reference, 0.65f, 1.35f)
            : 1f;
        visual.Tick(dt, speed);
    }

    /// <summary>
    /// Casts the mouse ray onto a horizontal plane through the actor. It falls back to the actor's
    /// forward direction when there is no camera or the ray misses the plane, and to world forward
    /// when the result is near zero.
    /// </summary>
    private Vector3 Aim()
    {
        Camera? camera = Camera.main;
        Vector3 direction = root.forward;
        if (camera)
        {
            Ray ray = camera!.ScreenPointToRay(Input.mousePosition);
            Plane ground = new(Vector3.up, root.position);
            if (ground.Raycast(ray, out float distance))
            {
                direction = ray.GetPoint(distance) - root.position;
            }
        }
        direction = Flat(direction);
        return direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
    }

    /// <summary>
    /// Turns the visual toward the heading at up to 1080° per second, using Time.deltaTime rather
    /// than the dt Update received.
    /// </summary>
    private void Face()
    {
        Quaternion goal = Quaternion.LookRotation(heading, Vector3.up);
        visual.Root.rotation = Quaternion.RotateTowards(visual.Root.rotation, goal, 1080f * Time.deltaTime);
    }

    /// <summary>
    /// Starting a clip clears landed so it may land one hit. The heading is re-aimed from the mouse
    /// except during the ultimate and for CounterHit and the continuation clips, which keep the
    /// heading already chosen.
    /// </summary>
    private void Play(string clip, float start = 0f)
    {
        visual.Play(clip, false, start);
        landed = false;
        if (skill != 4 && clip != "CounterHit" && clip != "Sheathe" &&
            clip != "UltOut" && clip != "BasicOutLeft" &&
            clip != "BasicOutRight" && clip != "BasicIn")
        {
            heading = Aim();
        }
        Plugin.Trace($"Blade clip {clip}, aim=({heading.x:F2},{heading.z:F2})");
    }

    /// <summary>
    /// Default playback rates for clips without their own speed logic.
    /// </summary>
    private static float SpeedFor(string clip) => clip switch
    {
        "Sheathe" => 2.9f,
        "CounterMiss" or "CounterHit" => 1.7f,
        _ => 1.35f
    };

    private void SwordTrail(bool active, float size) => fx.SwordTrail(active, size);

    /// <summary>
    /// Ends the active skill: stops the lunge, closes the guard and trail, and picks a locomotion
    /// clip at once without advancing time. It does not touch the Ghost Step phase, so a free-run
    /// continues after it.
    /// </summary>
    private void Finish()
    {
        StopBasicLunge();
        skill = 0;
        guardStart = 0f;
        fx.ClearGuard();
        fx.SwordTrail(false, 0f);
        UpdateLocomotion(0f);
    }

    /// <summary>
    /// Shared skill hit. Non-ultimate slots land once per clip and start a fresh victim set. The
    /// ultimate keeps the victim set for the whole leg. The query is a capsule along the sweep
    /// segment or a sphere at the actor, each lifted 0.55 m.
    /// </summary>
    private void Hit(
        int slot,
        float radius,
        float sector,
        bool knockback = false,
        float? damageOverride = null,
        (Vector3 From, Vector3 To)? sweep = null)
    {
        if (slot != 4)
        {
            if (landed)
            {
                return;
            }
            landed = true;
            castVictims.Clear();
            castSpectris.Clear();
        }
        Vector3 origin = root.position;
        int hits = 0;
        int bleedStacks = 0;
        Il2CppReferenceArray<Collider> colliders = sweep is { } path
            ? Physics.OverlapCapsule(path.From + Vector3.up * 0.55f,
                path.To + Vector3.up * 0.55f, radius, ~0,
                QueryTriggerInteraction.Collide)
            : Physics.OverlapSphere(origin + Vector3.up * 0.55f, radius, ~0,
                QueryTriggerInteraction.Collide);
        foreach (Collider? collider in colliders)
        {
            // The loop stops as soon as the ultimate has ended during the pass.
            if (slot == 4 && skill != 4)
            {
                break;
            }
            if (!collider)
            {
                continue;
            }
            NpcCharacter? npc = collider!.GetComponentInParent<NpcCharacter>();
            if (!npc)
            {
                // Only ultimate passes apply a radius check to Spectris cups.
                HitSpectris(
                    collider!,
                    origin,
                    heading,
                    radius,
                    sector,
                    damageOverride ?? SkillDamage(slot),
                    castSpectris,
                    slot == 4,
                    false,
                    $"S{slot}",
                    sweep);
                continue;
            }
            if (!npc!.IsActiveAndAlive || !npc!.CanTakeDamage ||
                npc!.TryCast<IEnemy>() is null)
            {
                continue;
            }
            int id = npc!.GetInstanceID();
            Vector3 sweepOrigin = origin;
            // For a path sweep, the origin moves to a point on the segment that puts the enemy in
            // range and sector. Enemies with no such point are skipped.
            if (sweep is { } actual &&
                !TryUltimateSweepOrigin(
                    actual.From,
                    actual.To,
                    npc!.transform.position,
                    heading,
                    radius,
                    sector,
                    out sweepOrigin))
            {
                continue;
            }
            Vector3 diff = Flat(npc!.transform.position - sweepOrigin);
            // Sphere hits of the ultimate check flat range here. Slots 2 and 3 rely on the overlap
            // radius, which is measured to colliders.
            if (sweep is null && slot == 4 &&
                diff.sqrMagnitude > radius * radius)
            {
                continue;
            }
            Vector3 frontal = diff.sqrMagnitude > 0.0001f ? diff.normalized : heading;
            // && binds tighter than ||, so the victim Add runs only for targets that pass the
            // sector test. Rejected targets can still be hit later in the leg.
            if (sweep is null && sector < 360f &&
                Vector3.Angle(heading, frontal) > sector * 0.5f ||
                !castVictims.Add(id))
            {
                continue;
            }
            float before = 0f, after = 0f;
            // Ghost Step and ultimate damage go through HitWithKatana, and non-damaging hits are
            // skipped. Other slots deal their override or skill damage directly.
            if (slot is 3 or 4)
            {
                (before, after, _) = HitWithKatana(npc!, id, slot);
                if (after >= before)
                {
                    continue;
                }
            }
            else
            {
                before = npc!.CurrentHealth;
                float damage = damageOverride ?? SkillDamage(slot);
                if (damage <= 0f)
                {
                    continue;
                }
                DamageDealer.PlayerDealDamage(
                    player,
                    PlayableCharacterHitType.Melee,
                    npc!.gameObject,
                    damage,
                    false,
                    null,
                    DamageType.Melee,
                    true,
                    true,
                    true,
                    false,
                    false,
                    false);
                after = npc! && npc!.IsActiveAndAlive ? npc!.CurrentHealth : 0f;
                DevRecordHit("Holographic Counter", before, after);
            }
            if (npc! && npc!.IsActiveAndAlive)
            {
                // Each enemy gets the ultimate's custom wound marks only on its first hit of the
                // cast, since ultTargets is cleared only when a new ultimate is requested.
                if (slot == 4 && ultTargets.Add(id))
                {
                    AddWound(id, npc!, BladeBalance.UltimateStacks);
                    bleedStacks += BladeBalance.UltimateStacks;
                }
                // Evolution bleeding for the counter (2,2) and Ghost Step (3,3) applies only to
                // hits that removed health.
                if (after < before)
                {
                    if (slot == 2 && HasEvolution(2, 2))
                    {
                        AddNativeBleeding(npc!, BladeBalance.ShatterStacks);
                    }
                    if (slot == 3 && HasEvolution(3, 3))
                    {
                        AddNativeBleeding(npc!, BladeBalance.DeepStacks);
                    }
                }
                if (knockback)
                {
                    // Knockback pushes along the flat direction from the origin to the enemy.
                    npc!.ServerPush(frontal, 8f, 0.27f, true);
                }
            }
            if (slot == 4)
            {
                int woundCount = npc! && npc!.IsActiveAndAlive && wounds.TryGetValue(id, out Bleed? wound)
                    ? wound.Until.Count
                    : 0;
                Plugin.Trace(
                    $"Blade Triple Dash hit cast={ultCast} leg={ultLeg} target={id} " +
                    $"hp={before:F1}->{after:F1} hpLost={before - after:F1} " +
                    $"range={diff.magnitude:F2} angle=" +
                    $"{Vector3.Angle(heading, frontal):F1} " +
                    $"marks={woundCount}");
            }
            if (slot == 3)
            {
                Plugin.Trace(
                    $"Blade Ghost Step hit cast={ghostCast} target={id} t={Time.time:F3} " +
                    $"hp={before:F1}->{after:F1} range={diff.magnitude:F2} angle=" +
                    $"{Vector3.Angle(heading, frontal):F1}");
            }
            hits++;
        }
        // Ultimate passes that hit nothing are not logged, because path sweeps run on every tick.
        if (hits > 0 || slot != 4)
        {
            Plugin.Trace($"Blade hit S{slot}/{visual.Clip}: enemies={hits}, new bleed stacks={bleedStacks}");
        }
    }
    /// <summary>
    /// ultTargets lasts a whole cast. castVictims and castSpectris last one clip for ordinary hits
    /// and one leg for the ultimate. wounds maps an enemy id to its custom bleed state.
    /// </summary>
    private readonly HashSet<int> ultTargets = new();
    private readonly Dictionary<int, Bleed> wounds = new();
    private readonly HashSet<int> castVictims = new();
    private readonly HashSet<int> castSpectris = new();

    /// <summary>
    /// Only live, active cups take damage, and never for zero damage. A sweep finds its origin on
    /// the segment. The radius and height checks are optional, and the sector is skipped for 360°,
    /// for sweeps and for a cup on the origin. Each cup is hit once per set.
    /// </summary>
    private void HitSpectris(
        Collider collider,
        Vector3 origin,
        Vector3 direction,
        float radius,
        float sector,
        float damage,
        HashSet<int> cups,
        bool checkRadius,
        bool checkHeight = false,
        string? label = null,
        (Vector3 From, Vector3 To)? sweep = null)
    {
        SpectrisCup? cup = collider.GetComponentInParent<SpectrisCup>();
        if (!cup || cup!.IsDead || !cup!.isActiveAndEnabled)
        {
            return;
        }
        if (damage <= 0f)
        {
            return;
        }
        if (sweep is { } actual &&
            !TryUltimateSweepOrigin(
                actual.From,
                actual.To,
                cup!.transform.position,
                direction,
                radius,
                sector,
                out origin))
        {
            return;
        }
        Vector3 diff = cup!.transform.position - origin;
        Vector3 diffFlat = Flat(diff);
        int id = cup!.GetInstanceID();
        if (sweep is null && checkRadius &&
            diffFlat.sqrMagnitude > radius * radius ||
            checkHeight && Mathf.Abs(diff.y) > 1.6f ||
            sweep is null && sector < 360f && diffFlat.sqrMagnitude > 0.0001f &&
                Vector3.Angle(direction, diffFlat) > sector * 0.5f ||
            !cups.Add(id))
        {
            return;
        }
        int layer = collider!.gameObject.layer;
        cup!.TakeDamage(
            player.Cast<IDamageSource>(),
            damage,
            DamageType.Melee,
            false,
            false,
            false);
        Plugin.Trace($"Blade Spectris hit {label}/{visual.Clip}: object={id}, layer={layer}");
    }
    /// <summary>
    /// Adds count marks, each expiring BleedDuration from now. When the enemy has no live marks,
    /// the tick clock restarts so the first tick comes one second after a fresh application.
    /// </summary>
    private void AddWound(int id, NpcCharacter enemy, int count)
    {
        if (!wounds.TryGetValue(id, out Bleed? wound))
        {
            wound = new Bleed { Enemy = enemy, NextTick = Time.time + 1f };
            wounds.Add(id, wound);
        }
        if (wound.Until.Count == 0)
        {
            wound.NextTick = Time.time + 1f; // fresh per-enemy clock
        }
        for (int i = 0; i < count; i++)
        {
            wound.Until.Add(Time.time + BladeBalance.BleedDuration);
        }
    }

    /// <summary>
    /// On each owner frame: prune expired marks, drop entries for gone or dead enemies, check basic
    /// confirmations, and drop entries with nothing live or pending. Every second it deals 4
    /// bleeding damage per live mark, so 3 marks deal 12. NextTick advances by exactly 1, so after
    /// a long frame ticks catch up one per frame. Removal waits until after the loop because the
    /// dictionary is being enumerated.
    /// </summary>
    private void TickWounds()
    {
        if (wounds.Count == 0)
        {
            return;
        }
        List<int> completed = new();
        foreach ((int id, Bleed wound) in wounds)
        {
            wound.Until.RemoveAll(t => t < Time.time);
            if (!wound.Enemy || !wound.Enemy.IsActiveAndAlive)
            {
                completed.Add(id);
                continue;
            }
            ConfirmBasicBleed(id, wound);
            if (wound.Until.Count == 0 &&
                wound.BasicUntil <= Time.time &&
                wound.BasicConfirmBy <= 0f)
            {
                completed.Add(id);
                continue;
            }
            if (wound.Until.Count > 0 && wound.NextTick <= Time.time)
            {
                wound.NextTick += 1f;
                float before = DevJournal is null ? 0f : wound.Enemy.CurrentHealth;
                wound.Enemy.TakeDamage(
                    player.Cast<IDamageSource>(),
                    4f * wound.Until.Count,
                    DamageType.Bleeding,
                    false,
                    false,
                    false);
                DevRecordHit(
                    "Bleeding",
                    before,
                    wound.Enemy && wound.Enemy.IsActiveAndAlive
                        ? wound.Enemy.CurrentHealth
                        : 0f);
            }
        }
        foreach (int id in completed)
        {
            wounds.Remove(id);
        }
    }

    /// <summary>
    /// Stores the player's instance id, seeds the movement tracking from the current position and
    /// sets the first heading from the mouse aim.
    /// </summary>
    public BladeFighter(CharManager player, BladeRig.BladeVisual visual)
    {
        this.player = player;
        this.visual = visual;
        root = player.transform;
        Instance = player.GetInstanceID();
        oldPosition = root.position;
        fx = new BladeFx(visual);
        heading = Aim();
    }

    /// <summary>
    /// Projects onto the ground plane by dropping the height.
    /// </summary>
    private static Vector3 Flat(Vector3 point) => new(point.x, 0f, point.z);
    /// <summary>
    /// True on the tick whose frame range reaches the threshold. From 8.7 to 9.1 crosses 9; a tick
    /// ending exactly on 9 fires, and the next tick starting at 9 does not.
    /// </summary>
    private static bool Crossed(float from, float to, int threshold) =>
        from < threshold && to >= threshold;

    /// <summary>
    /// Player instance id captured at construction.
    /// </summary>
    internal readonly int Instance;

    /// <summary>
    /// Custom bleed state for one enemy. Until holds the expiry times of live marks, and NextTick
    /// is when the next damage tick is due. BasicConfirmBy is the deadline for confirming a native
    /// basic bleed, with 0 meaning none pending; BasicStacksBefore is the stack count it compares
    /// against. BasicUntil keeps the entry alive while a confirmed native bleed runs.
    /// </summary>
    private sealed class Bleed
    {
        public NpcCharacter Enemy = null!;
        public float NextTick;
        public float BasicUntil;
        public float BasicConfirmBy;
        public int BasicStacksBefore;
        public readonly List<float> Until = new();
    }

    /// <summary>
    /// Each source of phase immunity is one bit, so Ghost Step and Ultimate can hold the lock at
    /// the same time.
    /// </summary>
    [Flags]
    private enum PhaseDamageOwner
    {
        None = 0,
        GhostStep = 1,
        Ultimate = 2,
    }
}
