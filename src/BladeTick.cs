using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using Gatekeeper.Char_Scripts.General;
using UnityEngine;

namespace BladeAlpha;

/// <summary>One component delivers frame and lobby ticks to menu, practice and run Blade visuals.</summary>
public sealed class BladeTick : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop needs this pointer constructor to create the injected component.
    /// </summary>
    public BladeTick(System.IntPtr pointer) : base(pointer) { }
    /// <summary>
    /// Shared by every BladeTick. A null fighter marks a lobby or menu visual with no player.
    /// </summary>
    private static readonly List<(BladeRig.BladeVisual visual, BladeFighter fighter)> Actors = new();
    private static readonly Dictionary<int, BladeFighter> Fighters = new();

    /// <summary>
    /// If the same player is added again, the dictionary entry is replaced, but the earlier Actors
    /// entry stays until its root or player is gone.
    /// </summary>
    internal static void Add(BladeRig.BladeVisual visual, CharManager player = null)
    {
        var fighter = player != null ? new BladeFighter(player, visual) : null;
        Actors.Add((visual, fighter));
        // Native damage calls land on the exact player instance, not on a PlayerFighter.
        if (fighter != null) Fighters[player.GetInstanceID()] = fighter;
    }

    /// <summary>
    /// Returns null for players never registered or already removed. The player itself must not be
    /// null.
    /// </summary>
    internal static BladeFighter Get(CharManager player)
        => Fighters.TryGetValue(player.GetInstanceID(), out var fighter) ? fighter : null;

    public void Update()
    {
        // Lobby returns and PVP trainings create new visuals after Awake, so completed lobby
        // discovery must reopen on their setup frames. Once the menu is complete this returns
        // immediately; practice refreshes its explicit request only while the panel remains open.
        Plugin.MaintainLobby();
        // Spin, bleed and fade are presentation of real native events. They follow
        // Time.deltaTime, never a native CharManager.ScaledTimeSpeed or slow-motion query.
        float delta = Time.deltaTime;
        // Iterates backwards so that RemoveAt does not skip the next entry.
        for (int index = Actors.Count - 1; index >= 0; index--)
        {
            var (visual, fighter) = Actors[index];
            // Lobby already sheds a dead visual; a run fighter gone from its Players list is the
            // same event. destroyCharacter strips live damage to 0.01, so the token must be
            // forgotten too or a redrafted/requeued instance is served the corpse's dance.
            if (!visual.Root || (fighter != null && !fighter.HasPlayer))
            {
                if (fighter != null)
                {
                    fighter.StopBasicLunge();
                    fighter.StopUltimateMotion("interrupted");
                    fighter.ResetGhostStep();
                    fighter.StopArrival();
                    fighter.ReleaseGhostMaterials();
                    if (Fighters.GetValueOrDefault(fighter.Instance) == fighter) Fighters.Remove(fighter.Instance);
                }
                if (visual.Root) Object.Destroy(visual.Root.gameObject);
                Actors.RemoveAt(index);
                continue;
            }
            try
            {
                // Lobby visuals use unscaled time so they keep animating at zero time scale.
                // Fighters skip frames where delta is zero.
                if (fighter == null) visual.TickLobby(Time.unscaledDeltaTime);
                else if (delta > 0f)
                {
                    fighter.Update(delta);
                    fighter.UpdateArrival();
                }
            }
            catch (System.Exception exception)
            {
                // Only this actor is dropped; unlike the dead-visual path, its root GameObject is
                // not destroyed.
                Plugin.log.LogError($"Blade visual or combat tick disabled for this instance: {exception}");
                if (fighter != null)
                {
                    fighter.StopBasicLunge();
                    fighter.StopUltimateMotion("interrupted");
                    fighter.ResetGhostStep();
                    fighter.StopArrival();
                    fighter.ReleaseGhostMaterials();
                    if (Fighters.GetValueOrDefault(fighter.Instance) == fighter) Fighters.Remove(fighter.Instance);
                }
                Actors.RemoveAt(index);
            }
        }
        // Effects advance once per frame after all actors, and not while paused.
        if (delta > 0f) BladeFx.Update(delta);
    }

    /// <summary>
    /// Lobby entries have no fighter and are skipped.
    /// </summary>
    public void LateUpdate()
    {
        // Gatekeeper's native facing and follow controllers both run in Update. Remote ticks can
        // still run before this instance's Update, so keep the authoritative conversion last.
        foreach (var (_, fighter) in Actors) fighter?.FollowNativeFacing(Time.deltaTime);
    }
}
