/*
 * Adds an extra playable hero by cloning the Hybrid database entry, menu prefab and network
 * prefab, then steers that hero through Harmony patches on native character, skill, damage,
 * movement, menu and result-panel methods. Load binds settings, creates the content and rig
 * loaders, adds the BladeTick component and applies the patches in Plugin and UltimateMovePatches.
 * Register is called lazily from database setup, card mounting, prefab registration and Awake, so
 * whichever hook runs first creates the entry and later calls return the same object. Gameplay
 * patches recognise the hero through IsBlade, find its per-character object through BladeTick.Get,
 * and either hand work to it or return true so native code runs. Lobby slot visuals live in the
 * static lobbySlots map and are refreshed by MaintainLobby.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using FishNet;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using Gatekeeper.CameraScripts;
using Gatekeeper.CameraScripts.HUD.StatisticPanel;
using Gatekeeper.Char_Scripts.Base;
using Gatekeeper.Char_Scripts.General;
using Gatekeeper.Char_Scripts.General.CharData;
using Gatekeeper.Char_Scripts.General.CharacterController;
using Gatekeeper.Char_Scripts.Hybrid;
using Gatekeeper.EnvironmentStuff.OmniStatue;
using Gatekeeper.Infrastructure.Providers.InfoProviders;
using Gatekeeper.Interfaces;
using Gatekeeper.MainMenuScripts.Database;
using Gatekeeper.MainMenuScripts.MainMenu.CharacterSelectPanel;
using Gatekeeper.MainMenuScripts.MainMenu.CharacterSelectPanel.Characters;
using Gatekeeper.MainMenuScripts.MainMenu.CharacterSelectPanel.CharacterSelectorPanel;
using Gatekeeper.MainMenuScripts.MainMenu.CharacterSelectPanel.PanelCharacterInfo;
using Gatekeeper.Network.GameLobby;
using Gatekeeper.Network.Team;
using Gatekeeper.General.SaveLoad;
using Gatekeeper.Utility;
using HarmonyLib;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

namespace BladeAlpha;

[BepInPlugin("ralbenix_inc.blade.alpha", "Blade Alpha", "0.2.1")]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// CharacterType key for this hero in the provider dictionary, the skin and statue lookups, the
    /// team check and the menu spawner checks.
    /// </summary>
    const CharacterType BladeType = (CharacterType)77;
    /// <summary>
    /// FishNet spawnable collection id that holds the cloned network prefab; AfterSetupMenu treats
    /// a non-empty collection as a conflict unless its first object carries BladePrefabName.
    /// </summary>
    const ushort BladeCollection = 48077;
    /// <summary>
    /// Name given to the cloned container, its CharManager and its NetworkObject;
    /// AfterCharacterAwake recognises spawned copies by this prefix, which survives Unity's
    /// "(Clone)" suffix.
    /// </summary>
    const string BladePrefabName = "Blade_Alpha_Network";
    /// <summary>
    /// Lobby visuals keyed by the instance id of the spawn-point transform they sit on, so each
    /// slot has at most one.
    /// </summary>
    static readonly Dictionary<int, LobbyVisual> lobbySlots = new();
    /// <summary>
    /// Four entries for skills 1 to 4 at indices 0 to 3; CooldownFor converts the 1-based skill
    /// index.
    /// </summary>
    static ConfigEntry<float>[] cooldown;
    static ConfigEntry<float> dashDistance, shieldDuration, ghostDuration;
    static ConfigEntry<bool> traceCombat;
    static ConfigEntry<float> ultimateDashDistance;
    /// <summary>
    /// stagingRoot is an inactive, scene-persistent parent for cloned templates;
    /// temporaryNetworkPrefab is the container last registered with FishNet, reused when SetupMenu
    /// runs again.
    /// </summary>
    static GameObject stagingRoot, temporaryNetworkPrefab;
    /// <summary>
    /// Id compared against database info everywhere to decide whether an object belongs to this
    /// hero.
    /// </summary>
    const string BladeId = "BLADE_ALPHA";
    const string NameKey = "blade.name", DescKey = "blade.hero.description";
    internal static BepInEx.Logging.ManualLogSource log;
    static BladeContent content;
    static BladeRig rig;
    /// <summary>
    /// Blocks nested MountCard calls while a card copy is being created and wired up.
    /// </summary>
    static bool cardMounting;
    /// <summary>
    /// Statue info cloned from Hybrid's entry once and re-added for each detail-panel fill.
    /// </summary>
    static OmniStatueInfo temporaryOmni;
    /// <summary>
    /// Unscaled-time deadline that throttles MaintainLobby.
    /// </summary>
    static float nextLobbyCheck;

    // Give networked Blade its arrival visual from the earliest appear callback.
    [HarmonyPrefix, HarmonyPatch(typeof(PlayableCharacterMain), nameof(PlayableCharacterMain.ClientHandleOnStartAppear))]
    static void BeforeBladeAppearStart(PlayableCharacterMain __instance)
    {
        var player = __instance.Manager;
        // Attempt logs any exception instead of letting it escape into the native appear callback.
        if (IsBlade(player)) Attempt("arrival visual", () => BladeTick.Get(player)?.BeginArrival());
    }

    // Take over only the appearance suppressed by Blade's own arrival gate; other
    // characters still behave normally.
    [HarmonyPrefix, HarmonyPatch(typeof(HybridParticles), nameof(HybridParticles.ClientPlayAppearPs))]
    static bool BeforeBladeAppearParticles(HybridParticles __instance) => KeepNativeArrival(__instance);
    [HarmonyPrefix, HarmonyPatch(typeof(PlayableCharacterParticles), nameof(PlayableCharacterParticles.ClientPlayAppearPs))]
    static bool BeforeBaseAppearParticles(PlayableCharacterParticles __instance) => KeepNativeArrival(__instance);

    [HarmonyPostfix, HarmonyPatch(typeof(CharManager), nameof(CharManager.ClientHandleDeath))]
    static void AfterBladeDeath(CharManager __instance)
    {
        // Postfix, so arrival is stopped only after native death handling has run.
        if (IsBlade(__instance)) BladeTick.Get(__instance)?.StopArrival();
    }

    // The camera's end-of-appear callback marks the arrival handoff.
    [HarmonyPostfix, HarmonyPatch(typeof(CameraManager), nameof(CameraManager.OwnerHandleOnEndAppearOrResurrect))]
    static void AfterNativeArrivalHandoff(CameraManager __instance)
    {
        var player = __instance._charManager;
        // Tells the per-character object that native arrival finished so it can end its own
        // sequence.
        if (IsBlade(player)) BladeTick.Get(player)?.SignalArrivalHandoff();
    }

    static bool KeepNativeArrival(PlayableCharacterParticles particles) {
        var player = particles.CharManager;
        if (!IsBlade(player)) return true;
        var fighter = BladeTick.Get(player);
        if (fighter == null) return true;
        // Particles may fire before the start-appear prefix has started arrival, so arrival starts
        // here too and the suppression flag reflects it.
        if (!fighter.HasAttemptedArrival)
            Attempt("arrival particles", () => fighter.BeginArrival());
        // Skips native appear particles only while the fighter reports it is suppressing them.
        return !fighter.SuppressNativeArrival;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(GatekeeperCharacterMovement), nameof(GatekeeperCharacterMovement.Move), typeof(Vector3), typeof(float))]
    static void ApplyBasicLunge(GatekeeperCharacterMovement __instance, ref Vector3 __0, float __1, out BasicLungeStep __state)
    {
        // A default __state has no Fighter, which tells the postfix this call was not lunged.
        __state = default;
        if (!BladeFighter.BasicLungeMovers.TryGetValue(__instance.GetInstanceID(), out var fighter)) return;
        // __0 is the velocity passed to Move and __1 its time step; a non-positive step falls back
        // to the frame delta.
        var lunge = fighter.StepBasicLunge(__1 > 0f ? __1 : Time.deltaTime);
        // No lunge this step: velocity is left untouched and the postfix does nothing.
        if (lunge.sqrMagnitude <= 0f) return;
        // The pre-lunge velocity is kept so the postfix can take the lunge back out of the stored
        // velocity.
        __state = new BasicLungeStep { Fighter = fighter, NativeVelocity = __0 };
        __0 += lunge;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(GatekeeperCharacterMovement), nameof(GatekeeperCharacterMovement.Move), typeof(Vector3), typeof(float))]
    static void FinishBasicLungeStep(GatekeeperCharacterMovement __instance, BasicLungeStep __state)
    {
        // Runs for every Move call but only acts when the prefix added a lunge.
        if (__state.Fighter == null) return;
        var native = __state.NativeVelocity;
        // Horizontal velocity reverts to the pre-lunge value while the vertical part stays
        // whatever Move produced; native (2,0,0) plus lunge (10,0,0), moving to (12,-1,0), ends as
        // (2,-1,0).
        native.y = __instance.velocity.y;
        __instance.velocity = native;
        // The fighter sees the position reached after the lunged move.
        __state.Fighter.SampleBasicLunge(__instance.GetPosition());
    }

    void BindCombatSettings()
    {
        // Each skill gets its own config section; the four cooldown defaults in seconds are 0, 7,
        // 6 and 19.
        string[] skills = { "FanSlash", "HolographicCounter", "GhostStep", "TripleDash" };
        float[] defaults = { 0, 7, 6, 19 };
        cooldown = new ConfigEntry<float>[4];
        for (int i = 0; i < 4; i++)
            cooldown[i] = Config.Bind(skills[i], "Cooldown", defaults[i],
                "Temporary cooldown in seconds.");
        dashDistance = Config.Bind("GhostStep", "DashDistance", 8.5f,
            "Target backward retreat distance on open ground.");
        ultimateDashDistance = Config.Bind("TripleDash", "DashDistance", 17.5f,
            "Target distance per dash on open ground.");
        shieldDuration = Config.Bind("HolographicCounter", "ShieldDuration", 1.6f,
            "Front guard duration in seconds.");
        ghostDuration = Config.Bind("GhostStep", "GhostDuration", 1.65f,
            "Intangible duration after the retreat.");
        traceCombat = Config.Bind("Diagnostics", "LogCombat", false,
            "Log skill events and confirmed damage.");
    }
    /// <summary>
    /// i is a 1-based skill index; negative configured values become 0.
    /// </summary>
    internal static float CooldownFor(int i) => Mathf.Max(0, cooldown[i - 1].Value);
    /// <summary>
    /// Config values are clamped on every read, so out-of-range entries are honoured only within
    /// these bounds, e.g. 20 becomes 14.
    /// </summary>
    internal static float GhostDashDistance => Mathf.Clamp(dashDistance.Value, 0, 14);
    internal static float GhostDuration => Mathf.Clamp(ghostDuration.Value, 0, 10);
    /// <summary>
    /// Lower bound 0.1 s keeps the guard from having zero length.
    /// </summary>
    internal static float ShieldDuration => Mathf.Clamp(shieldDuration.Value, .1f, 10);
    internal static float UltimateDashDistance => Mathf.Clamp(ultimateDashDistance.Value, 1, 30);
    /// <summary>
    /// Combat logging is gated by the Diagnostics setting on each call.
    /// </summary>
    internal static void Trace(string info) { if (traceCombat.Value) log.LogInfo(info); }

    [HarmonyPrefix, HarmonyPatch(typeof(CharManager), nameof(CharManager.OnOwnerUpdate))]
    public static void UseNativeFacingForBlade(CharManager __instance)
    {
        // Only the owning client switches the fighter to native locomotion facing, before the
        // owner update runs.
        if (__instance.IsOwner) BladeTick.Get(__instance)?.UseNativeLocomotionFacing();
    }
    [HarmonyPrefix, HarmonyPatch(typeof(CharManager), nameof(CharManager.OwnerSetAttack))]
    public static bool OverrideAttackInput(CharManager __instance) => !IsBlade(__instance);
    [HarmonyPrefix, HarmonyPatch(typeof(HybridSkills), nameof(HybridSkills.OwnerFirstSkillUpdate))]
    public static bool SuppressTemplatePrimary(HybridSkills __instance) =>
        !IsBlade(__instance.CharManager);
    [HarmonyPrefix, HarmonyPatch(typeof(PlayableCharacterSkills), nameof(PlayableCharacterSkills.UseFirstSkill))]
    public static bool DoFirst(PlayableCharacterSkills __instance) => Intercept(__instance, 1);
    [HarmonyPrefix, HarmonyPatch(typeof(PlayableCharacterSkills), nameof(PlayableCharacterSkills.UseSecondSkill))]
    public static bool DoSecond(PlayableCharacterSkills __instance) => Intercept(__instance, 2);
    [HarmonyPrefix, HarmonyPatch(typeof(PlayableCharacterSkills), nameof(PlayableCharacterSkills.UseThirdSkill))]
    public static bool DoThird(PlayableCharacterSkills __instance) => Intercept(__instance, 3);
    [HarmonyPrefix, HarmonyPatch(typeof(PlayableCharacterSkills), nameof(PlayableCharacterSkills.UseFourthSkill))]
    public static bool DoFourth(PlayableCharacterSkills __instance) => Intercept(__instance, 4);
    /// <summary>
    /// The native skill is skipped on every peer for this hero; only the owner forwards the 1-based
    /// skill index to the fighter.
    /// </summary>
    static bool Intercept(PlayableCharacterSkills skill, int index)
    {
        var player = skill.CharManager;
        if (!IsBlade(player)) return true;
        if (player.IsOwner) BladeTick.Get(player)?.Request(index);
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(CharManager), nameof(CharManager.TakeDamage))]
    public static bool InterceptDamage(CharManager __instance, IDamageSource __0, float __1, DamageType __2, bool __3, bool __5)
    {
        // Native damage runs unchanged for other characters, non-positive amounts, a null source,
        // or when either of the two flagged booleans is set.
        if (!IsBlade(__instance) || __1 <= 0 || __3 || __5 || __0 == null)
            return true;
        var fighter = BladeTick.Get(__instance);
        // The fighter decides whether native damage applies; with no fighter, native handling
        // runs.
        return fighter?.ShouldTakeDamage(__0, __2, __1) ?? true;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(CharDataMoveSpeed), nameof(CharDataMoveSpeed.ClientGetMoveSpeed))]
    static void ApplyBeyondReality(CharDataMoveSpeed __instance, ref float __result)
    {
        var data = __instance.charData;
        if (data && data.CharManager &&
            (BladeTick.Get(data.CharManager)?.BeyondRealityActive ?? false))
            __result *= 1f + BladeBalance.GhostSpeed;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(PlayableCharacterMain), nameof(PlayableCharacterMain.ServerSetCanTakeDamage))]
    public static void PreserveBladePhase(PlayableCharacterMain __instance, ref bool __0)
    {
        var player = __instance.Manager;
        // The null check and Unity's implicit bool both guard against a destroyed manager.
        if (player != null && player)
            BladeTick.Get(player)?.PreservePhaseDamageLock(ref __0);
    }
    [HarmonyPrefix, HarmonyPatch(typeof(GatekeeperCharacterMovement), nameof(GatekeeperCharacterMovement.Move), typeof(Vector3), typeof(float))]
    public static void ApplyBladeGhostVelocity(GatekeeperCharacterMovement __instance, ref Vector3 __0, float __1)
    {
        // Characters in GhostMovers have their Move velocity replaced by the fighter's ghost
        // velocity, with the same time-step fallback as the lunge.
        if (BladeFighter.GhostMovers.TryGetValue(__instance.GetInstanceID(), out var fighter))
            __0 = fighter.GhostVelocity(__0, __1 > 0 ? __1 : Time.deltaTime);
    }
    [HarmonyPrefix, HarmonyPatch(typeof(CharManager), nameof(CharManager.TakeDamage))]
    public static void BeforeGhostDamage(CharManager __instance, IDamageSource __0, float __1, out float __state)
    {
        // -1 marks an untraced call; otherwise health before the hit is stored so the postfix can
        // compare.
        __state = -1;
        if (__1 > 0 && __0 != null &&
            BladeTick.Get(__instance) is { TracingGhostDamage: true } or { TracingUltimateDamage: true })
            __state = __instance.Data.HealthData.CurrentHealth;
    }
    [HarmonyPostfix, HarmonyPatch(typeof(CharManager), nameof(CharManager.TakeDamage))]
    public static void AfterGhostDamage(CharManager __instance, IDamageSource __0, float __1, float __state)
    {
        // Skips untraced calls and characters destroyed or without a fighter during the hit.
        if (__state < 0 || !__instance || BladeTick.Get(__instance) is not { } fighter) return;
        if (fighter.TracingGhostDamage) fighter.LogGhostDamage(__0, __1, __state);
        if (fighter.TracingUltimateDamage) fighter.LogUltimateDamage(__1, __state);
    }
    // Blade never inherits the Hybrid template's death-avoiding passive.
    [HarmonyPrefix, HarmonyPatch(typeof(HybridMain), "CanAvoidDeathByPassive", MethodType.Getter)]
    public static bool RefuseHybridDeathPassiveForBlade(HybridMain __instance, ref bool __result)
    {
        // Non-Blade Hybrid characters keep the native getter; for this hero the passive reports
        // false without running it.
        if (!IsBlade(__instance.Manager)) return true;
        __result = false;
        return false;
    }
    // Only the selected-hero result text is replaced.
    [HarmonyPrefix, HarmonyPatch(typeof(StatisticPanelView), nameof(StatisticPanelView.FillCharacterName))]
    public static bool FillNativeResultName(StatisticPanelView __instance)
    {
        var player = __instance._selectedCharacter;
        if (!IsBlade(player)) return true;
        // Empty translation falls back to "Blade"; the result is upper-cased before display.
        string name = LocalizationManager.GetTranslation(
            player.PlayableCharacterInfo.characterNameKey);
        if (__instance.characterNameText)
            __instance.characterNameText.text = (string.IsNullOrEmpty(name) ? "Blade" : name).ToUpperInvariant();
        // Skips the native name fill, which would otherwise overwrite this text.
        return false;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(StatisticPanelView), nameof(StatisticPanelView.FillInfo))]
    public static void FillBladeResultPortrait(StatisticPanelView __instance)
    {
        var player = __instance._selectedCharacter;
        if (!IsBlade(player)) return;
        if (__instance.characterPortrait)
            __instance.characterPortrait.sprite = player.PlayableCharacterInfo.characterMiniPortraitSprite;
        log.LogInfo($"Blade result panel filled: character={player.CharacterType}, name={__instance.characterNameText?.text}, statistics={__instance._statisticListItems?.Count}");
    }
    [HarmonyPrefix, HarmonyPatch(typeof(CharManager), nameof(CharManager.ClientHandleLevelLoadStarted))]
    public static void StopBladeUltimateForLevelLoad(CharManager __instance)
    {
        StopBladeForTransition(__instance, "level-load");
    }
    [HarmonyPrefix, HarmonyPatch(typeof(CharManager), nameof(CharManager.OwnerHandleOnGameOver))]
    public static void StopBladeUltimateForGameOver(CharManager __instance)
    {
        StopBladeForTransition(__instance, "run-ended");
    }
    [HarmonyPrefix, HarmonyPatch(typeof(CharManager), nameof(CharManager.OnDisable))]
    public static void StopBladeUltimateForDisable(CharManager __instance)
    {
        StopBladeForTransition(__instance, "disabled");
    }
    [HarmonyPrefix, HarmonyPatch(typeof(CharManager), nameof(CharManager.OnStopServer))]
    public static void StopBladeUltimateForNetworkStop(CharManager __instance)
    {
        StopBladeForTransition(__instance, "server-stopped");
    }
    [HarmonyPrefix, HarmonyPatch(typeof(CharManager), nameof(CharManager.OnDestroy))]
    public static void StopBladeUltimateForDestroy(CharManager __instance)
    {
        StopBladeForTransition(__instance, "destroyed");
    }
    /// <summary>
    /// Each transition hook calls this; every call is null-conditional, so characters without a
    /// fighter pass through.
    /// </summary>
    static void StopBladeForTransition(CharManager player, string reason)
    {
        var fighter = BladeTick.Get(player);
        fighter?.StopArrival();
        fighter?.ClearEvolutionTransient();
        fighter?.CancelUltimate(reason);
    }

    // Harmony keeps one __state slot per patch class and original, so the ultimate's Move pair
    // sits in its own class and never shares the lunge pair's slot.
    static class UltimateMovePatches
    {
        [HarmonyPrefix, HarmonyPatch(typeof(GatekeeperCharacterMovement), nameof(GatekeeperCharacterMovement.Move), typeof(Vector3), typeof(float))]
        static void ApplyBladeUltimateVelocity(GatekeeperCharacterMovement __instance, ref Vector3 __0, float __1, out UltimateMoveStep __state)
        {
            __state = default;
            if (!BladeFighter.UltimateMovers.TryGetValue(__instance.GetInstanceID(), out var fighter)) return;
            // The start position is saved only while the fighter collects its path; otherwise the
            // postfix sees no Fighter and records nothing.
            if (fighter.CollectingUltimatePath) __state = new UltimateMoveStep { Fighter = fighter, From = __instance.GetPosition() };
            // Velocity is replaced unconditionally for characters in UltimateMovers.
            __0 = fighter.UltimateVelocity(__0, __1 > 0 ? __1 : Time.deltaTime);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GatekeeperCharacterMovement), nameof(GatekeeperCharacterMovement.Move), typeof(Vector3), typeof(float))]
        static void RecordBladeUltimateMovement(GatekeeperCharacterMovement __instance, UltimateMoveStep __state)
        {
            __state.Fighter?.RecordUltimateMovement(__state.From, __instance.GetPosition());
        }
    }

    /// <summary>
    /// Carried from the lunge prefix to its postfix through Harmony's __state.
    /// </summary>
    struct BasicLungeStep { public BladeFighter Fighter; public Vector3 NativeVelocity; }
    /// <summary>
    /// Carried from the ultimate prefix to its postfix; From is the position before Move.
    /// </summary>
    struct UltimateMoveStep { internal BladeFighter Fighter; internal Vector3 From; }

    public override void Load()
    {
        log = Log;
        // On any other game build nothing is loaded or patched, so the hero never appears.
        if (Application.version != "1.2.0.30") {
            log.LogWarning($"Blade expects Gatekeeper 1.2.0.30, running {Application.version}. The hero was not registered."); return;
        }
        // Asset files are read from an assets folder beside the plugin assembly.
        string directory = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        content = new BladeContent(Path.Combine(directory, "assets"));
        rig = new BladeRig(Path.Combine(directory, "assets", "blade.rig"));
        BindCombatSettings();
        // Adds the BladeTick component that this class's patches query through BladeTick.Get.
        AddComponent<BladeTick>();
        // Only the patch attributes declared in this class and in UltimateMovePatches are applied.
        new Harmony("ralbenix_inc.blade.alpha").PatchAll(typeof(Plugin));
        new Harmony("ralbenix_inc.blade.alpha").PatchAll(typeof(UltimateMovePatches));
        log.LogInfo($"Blade loaded: app={Application.version} unity={Application.unityVersion}, enum {(int)BladeType}, asset id {BladeId}");
    }

    // Hybrid remains the database template. Register Blade into live provider
    // dictionaries once the native singletons exist, so the selector/menu,
    // statistics, and gameplay lookup all see the same distinct hero.
    [HarmonyPostfix, HarmonyPatch(typeof(DatabaseInfoProvider), nameof(DatabaseInfoProvider.Setup))]
    public static void AfterDatabaseSetup()
    {
        Attempt("DatabaseInfoProvider.Setup", () => Register());
    }

    /// <summary>
    /// Returns null while the provider is not ready, returns the existing entry when one is already
    /// stored, throws if the type key belongs to another id, and otherwise builds and stores a
    /// Hybrid clone.
    /// </summary>
    static PlayableCharacterInfo Register()
    {
        var gk = DatabaseInfoProvider.Gatekeepers;
        var dictionary = gk?.PlayableCharacterInfos;
        if (dictionary == null) return null;
        if (dictionary.TryGetValue(BladeType, out var existing))
        {
            if (existing.Id != BladeId)
                throw new InvalidOperationException($"Type {BladeType} already belongs to {existing.Id}");
            return existing;
        }
        var hybrid = gk.GetCharacterByType(CharacterType.Hybrid);
        int before = dictionary.Count;
        // Instantiate copies Hybrid's info so edits below leave the native Hybrid entry untouched.
        var info = UnityEngine.Object.Instantiate(hybrid);
        info.name = "Blade";
        info._Id_k__BackingField = BladeId;
        info.type = BladeType;
        info.unlocked = true;
        info.characterNameKey = NameKey;
        info.characterDescriptionKey = DescKey;
        content.SetupCharacter(info, hybrid);
        EnsureStagingRoot();
        // The native menu activates the asset returned by the provider, so keep Blade's
        // copy under the inactive staging root with its meshes hidden.
        var template = UnityEngine.Object.Instantiate(hybrid.menuPrefab, stagingRoot.transform, false);
        template.name = "Blade lobby template";
        // Meshes are disabled on the copy as well, so even an activated copy renders nothing from
        // the template.
        HideTemplateMeshes(template.transform);
        info.menuPrefab = template;
        // Added only after every field is set, so lookups never see a half-built entry.
        dictionary.Add(BladeType, info);
        log.LogInfo($"Blade registry: {before} -> {dictionary.Count}; lookup by type={gk.GetCharacterByType(BladeType)?.Id}, by id={gk.GetCharacterById(BladeId)?.Id}; original Hybrid id={hybrid.Id}; menu={info.menuPrefab?.name} and playable base={info.characterPrefab?.name}");
        return info;
    }

    // Report Blade as unlocked; other database entries keep their own state.
    [HarmonyPrefix, HarmonyPatch(typeof(GatekeepersInfoProvider), nameof(GatekeepersInfoProvider.IsUnlocked))]
    public static bool UnlockOnlyBlade(BaseDatabaseInfo __0, ref bool __result)
    {
        // A null argument yields a null id, which differs from BladeId, so native logic handles
        // it.
        if (__0?.Id != BladeId) return true;
        __result = true;
        return false;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(CharacterSelectorPanel), nameof(CharacterSelectorPanel.Awake))]
    public static void AfterPanelAwake(CharacterSelectorPanel __instance) => MountCard(__instance);

    [HarmonyPrefix, HarmonyPatch(typeof(CharacterSelectorPanel), nameof(CharacterSelectorPanel.OnEnable))]
    public static void BeforePanelEnable(CharacterSelectorPanel __instance) => MountCard(__instance);

    static void MountCard(CharacterSelectorPanel selector)
    {
        // Both Awake and OnEnable call this; the guard and the id scan below keep it from adding a
        // second card.
        if (cardMounting) return;
        Attempt("MountCard", () =>
        {
        var cards = selector.CharacterSelectorCards;
        var info = Register();
        if (info == null || cards == null) return;
        content.Localize();

        CharacterSelectorCard template = null;
        int sibling = 0;
        // One pass finds an existing hero card, the Hybrid card used as template, and the largest
        // sibling index.
        foreach (var card in cards)
        {
            var other = card?.CharacterInfo;
            if (other?.Id == BladeId) return; // idempotent
            if (other?.type == CharacterType.Hybrid) template = card;
            if (card) sibling = Math.Max(sibling, card.transform.GetSiblingIndex());
        }
        // Without a Hybrid card there is nothing to clone, so no card is added.
        if (!template) { log.LogWarning($"Blade cannot locate native Hybrid card among {cards.Count} cards"); return; }

        cardMounting = true;
        try
        {
        var card = UnityEngine.Object.Instantiate(template, template.transform.parent, false);
        card.name = "Blade";
        // Placed after the highest existing sibling, e.g. after index 9 at index 10.
        card.transform.SetSiblingIndex(sibling + 1);
        // Never mutate the vanilla Hybrid card's backing info. The native picker
        // may keep that card's header/detail context alive while Blade is clicked.
        card._CharacterInfo_k__BackingField = info;
        card.selectorPanel = selector;
        cards.Add(card);
        // UpdateInfo and CheckUnlockCard read the new backing info, so the card shows Blade's data
        // and the forced unlock.
        card.UpdateInfo();
        card.CheckUnlockCard();
        SetCardPortrait(card);
        if (card.characterIcon)
        {
            var rt = card.characterIcon.rectTransform;
            var s = rt.localScale;
            // Icon shrinks to 87.5 % of its current x and y scale; a scale of 1 becomes 0.875.
            rt.localScale = new Vector3(s.x * .875f, s.y * .875f, s.z);
        }
        log.LogInfo($"Blade native selector card added: list index {cards.Count - 1}, unlocked={card.IsUnlocked}, id={card.CharacterInfo.Id}, object={card.name}");
        }
        finally { cardMounting = false; }
        });
    }

    // The native selector and detail panel look up the selected skin (and the detail
    // panel an omni statue) by CharacterType. Give enum 77 temporary entries; the
    // finalizers remove them again.
    [HarmonyPrefix, HarmonyPatch(typeof(CharacterSelectorPanel), nameof(CharacterSelectorPanel.Select))]
    public static void BeforeSelection(CharacterSelectorCard __0, ref bool __state)
    {
        if (__0?.CharacterInfo?.Id != BladeId) return;
        var skins = SaveLoadManager.DataSave?.SelectedSkins;
        // __state becomes true only when this prefix inserted the entry, so the finalizer removes
        // only what it added.
        if (skins != null && !skins.ContainsKey(BladeType))
        {
            // The skin entry is merely a local selection index.
            skins.Add(BladeType, default(CharSkinType));
            __state = true;
            log.LogInfo("Blade supplied native default skin lookup for enum 77 (only during Select)");
        }
    }
    [HarmonyFinalizer, HarmonyPatch(typeof(CharacterSelectorPanel), nameof(CharacterSelectorPanel.Select))]
    public static Exception AfterSelectionCleanup(bool __state, Exception __exception)
    {
        // Finalizers run even when Select throws; returning the exception unchanged lets it
        // propagate as before.
        if (__state) SaveLoadManager.DataSave?.SelectedSkins?.Remove(BladeType);
        return __exception;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(PanelCharacterInfo), nameof(PanelCharacterInfo.FillInfo))]
    public static void BeforeFillInfo(PlayableCharacterInfo __0, ref int __state)
    {
        if (__0?.Id != BladeId) return;
        var skins = SaveLoadManager.DataSave?.SelectedSkins;
        if (skins != null && !skins.ContainsKey(BladeType))
        {
            skins.Add(BladeType, default(CharSkinType));
            // Bit 1 means a skin entry was added, bit 2 a statue entry; both together give 3.
            __state |= 1;
        }
        var omni = DatabaseInfoProvider.OmniStatues?.StatueInfos;
        if (omni != null && !omni.ContainsKey(BladeType))
        {
            // The clone is made once and stays alive between fills, with its type changed to this
            // hero.
            if (!temporaryOmni)
            {
                temporaryOmni = UnityEngine.Object.Instantiate(omni[CharacterType.Hybrid]);
                temporaryOmni._CharacterType_k__BackingField = BladeType;
            }
            omni.Add(BladeType, temporaryOmni);
            __state |= 2;
        }
        log.LogInfo($"Blade native detail panel supplied dependency flags {__state} for {BladeId}");
    }

    [HarmonyFinalizer, HarmonyPatch(typeof(PanelCharacterInfo), nameof(PanelCharacterInfo.FillInfo))]
    public static Exception AfterFillInfo(int __state, Exception __exception)
    {
        // Removes only the entries whose bits the prefix set, even if FillInfo threw.
        if ((__state & 1) != 0) SaveLoadManager.DataSave?.SelectedSkins?.Remove(BladeType);
        if ((__state & 2) != 0) DatabaseInfoProvider.OmniStatues?.StatueInfos?.Remove(BladeType);
        if (__state != 0 && __exception == null)
            log.LogInfo($"Blade native detail panel filled {BladeId}");
        return __exception;
    }

    // Give Blade its own FishNet prefab collection holding a clone of Hybrid's
    // network prefab, so spawning resolves to a distinct object.
    [HarmonyPostfix, HarmonyPatch(typeof(CharactersMenuController), nameof(CharactersMenuController.SetupMenu))]
    public static void AfterSetupMenu()
    {
        Attempt("distinct prefab registration", () =>
        {
        var info = Register();
        var network = InstanceFinder.NetworkManager;
        if (!network || !info) throw new InvalidOperationException("No FishNet NetworkManager or Blade database info at SetupMenu");
        // The second argument asks FishNet to create the collection when missing.
        var prefabs = network.GetPrefabObjects<SinglePrefabObjects>(BladeCollection, true);
        if (!prefabs)
            throw new InvalidOperationException("FishNet did not create the Blade prefab collection");
        // A non-empty collection means registration already happened this session; the stored
        // container is reused only if the first object matches and it still exists.
        if (prefabs.GetObjectCount() > 0)
        {
            var registered = prefabs.GetObject(true, 0);
            if (!registered || registered.name != BladePrefabName || !temporaryNetworkPrefab)
                throw new InvalidOperationException($"FishNet collection {BladeCollection} already in use");
            info.characterPrefab = temporaryNetworkPrefab;
            return;
        }
        EnsureStagingRoot();
        var hybrid = DatabaseInfoProvider.Gatekeepers.GetCharacterByType(CharacterType.Hybrid);
        // Cloned under the inactive staging root, so the copy itself stays inert while FishNet
        // instantiates new objects from it.
        var container = UnityEngine.Object.Instantiate(hybrid.characterPrefab, stagingRoot.transform, false);
        container.name = BladePrefabName;
        var player = container.GetComponentInChildren<CharManager>(true);
        // Prefers a NetworkObject on the CharManager's own object, falling back to the first one
        // anywhere in the clone.
        var networkObject = player?.GetComponent<NetworkObject>() ??
            container.GetComponentInChildren<NetworkObject>(true);
        log.LogInfo($"Blade cloned container={container.name}, native player node={player?.name}, network node={networkObject?.name}");
        if (!player || !networkObject)
            throw new InvalidOperationException("Base controller lacks native CharManager or NetworkObject");
        player.name = BladePrefabName;
        networkObject.name = BladePrefabName;
        // The prefab points at Blade's info; AfterCharacterAwake sets it again on each spawned
        // copy.
        player.PlayableCharacterInfo = info;
        networkObject.SetSceneId(0);
        prefabs.AddObject(networkObject, true, true);
        // Confirms FishNet assigned the new collection and can look the object up by its prefab
        // id.
        if (networkObject.SpawnableCollectionId != BladeCollection ||
            prefabs.GetObject(true, networkObject.PrefabId) != networkObject)
            throw new InvalidOperationException($"FishNet registered inconsistent collection={networkObject.SpawnableCollectionId} / prefab={networkObject.PrefabId}");
        // Do not transparent/set-active-false the spawned prefab: FishNet must Instantiate
        // a normally initialized object and then call ClientInit/OnStartNetwork.
        temporaryNetworkPrefab = container;
        info.characterPrefab = container;
        log.LogInfo($"Blade distinct FishNet prefab registered: collection={networkObject.SpawnableCollectionId}, prefab={networkObject.PrefabId}, name={container.name}, template remains={hybrid.characterPrefab.name}");
        });
    }

    [HarmonyPostfix, HarmonyPatch(typeof(TeamManager), nameof(TeamManager.TryAddMember))]
    public static void AfterTeamMemberRegistered(TeammateData __1, bool __result)
    {
        if (__result && __1.SelectedCharacter == BladeType)
            log.LogInfo($"Blade server registered team member with independent character type {(int)__1.SelectedCharacter}");
    }

    [HarmonyPostfix, HarmonyPatch(typeof(CharManager), nameof(CharManager.Awake))]
    public static void AfterCharacterAwake(CharManager __instance)
    {
        // Spawned copies keep the prefab name as a prefix, which is how they are recognised here.
        if (__instance.name.StartsWith(BladePrefabName, StringComparison.Ordinal))
        {
            // Clones of the Blade network prefab point back at Blade's database info.
            __instance.PlayableCharacterInfo = Register();
            log.LogInfo($"Blade Blade CharManager.Awake: id={__instance.PlayableCharacterInfo?.Id}, enum={(int)__instance.CharacterType}");
        }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Gatekeeper.EnvironmentStuff.Scene.SceneInitializer), nameof(Gatekeeper.EnvironmentStuff.Scene.SceneInitializer.TryServerSpawnCharacters))]
    public static void BeforeLevelSpawn() { log.LogInfo("Blade SceneInitializer.TryServerSpawnCharacters"); }

    [HarmonyPostfix, HarmonyPatch(typeof(CharacterSelectorPanel), nameof(CharacterSelectorPanel.Select))]
    public static void AfterSelection(CharacterSelectorCard __0)
    {
        if (__0?.CharacterInfo?.Id == BladeId)
            log.LogInfo($"Blade native selector selected {__0.CharacterInfo.Id}; enum={(int)__0.CharacterInfo.type}");
    }

    [HarmonyPrefix, HarmonyPatch(typeof(MenuCharacterSpawner), nameof(MenuCharacterSpawner.SpawnCharacter))]
    public static void BeforeMenuSpawn(int __0, CharacterType __1, bool __2)
    {
        if (__1 == BladeType) log.LogInfo($"Blade native menu spawner accepted enum {(int)__1}, slot {__0}, local={__2}");
    }

    [HarmonyPostfix, HarmonyPatch(typeof(CharactersMenuController), nameof(CharactersMenuController.UpdatePlayerAndCharacterInfo))]
    public static void AfterLobbyUpdate(NetworkLobbyPlayerData __0, bool __1)
    {
        if (__1) log.LogInfo($"Blade local lobby data: slot {__0.PlayerPanelIndex}, char index {__0.CharacterIndex}, random index {__0.RandomCharacterIndex}");
    }

    [HarmonyPostfix, HarmonyPatch(typeof(CharManager), nameof(CharManager.OnStartClient))]
    public static void AfterCharacterSpawn(CharManager __instance)
    {
        Attempt("CharManager.OnStartClient", () =>
        {
        log.LogInfo($"Blade gameplay spawn: object={__instance.name}, enum={(int)__instance.CharacterType}, id={__instance.PlayableCharacterInfo?.Id}, owner={__instance.IsOwner}");
        });
    }

    // Runtime CharacterInfo sprites are normally assigned by serialized inspector assets.
    [HarmonyPostfix, HarmonyPatch(typeof(CharacterSelectorCard), nameof(CharacterSelectorCard.UpdateInfo))]
    public static void SetCardPortrait(CharacterSelectorCard __instance)
    {
        if (__instance.CharacterInfo?.Id == BladeId && __instance.characterIcon)
            __instance.characterIcon.sprite = __instance.CharacterInfo.characterMiniPortraitSprite;
    }

    static void EnsureStagingRoot()
    {
        if (stagingRoot) return;
        stagingRoot = new GameObject("Blade template storage");
        stagingRoot.SetActive(false);   // Unity inactive children also render nothing.
        UnityEngine.Object.DontDestroyOnLoad(stagingRoot);
    }

    static IEnumerable<Renderer> MeshRenderers(Transform root) {
        foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (renderer) yield return renderer;
        foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            if (renderer) yield return renderer;
    }

    static void HideTemplateMeshes(Transform root) {
        foreach (var renderer in MeshRenderers(root)) {
            renderer.enabled = false;
            renderer.forceRenderingOff = true;
        }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(MenuCharacterSpawner), nameof(MenuCharacterSpawner.SpawnCharacter))]
    public static void AfterMenuSpawn(MenuCharacterSpawner __instance, int __0, CharacterType __1)
    {
        Attempt("native lobby slot visual", () => {
            var points = __instance.spawnPoints;
            // Slot indices outside the spawn-point list are ignored.
            if (points == null || __0 < 0 || __0 >= points.Count) return;
            var anchor = points[__0];
            if (!anchor) return;
            int key = anchor.GetInstanceID();
            // Another character spawning into a slot that held Blade removes the rig and restores
            // the slot's native meshes.
            if (__1 != BladeType) {
                if (lobbySlots.Remove(key, out var oldVisual)) {
                    oldVisual.Restore();
                    log.LogInfo($"Blade lobby slot {__0} restored for {__1}");
                }
                return;
            }
            // The rig is created once per slot and placed at the native menu character's pose when
            // one is active.
            if (!lobbySlots.TryGetValue(key, out var visual)) {
                var native = anchor.GetComponentInChildren<PlayableMenuCharacter>(false);
                var lobby = rig.Attach(anchor, true, anchor.gameObject.layer);
                if (native) lobby.Root.SetPositionAndRotation(native.transform.position, native.transform.rotation);
                lobby.Play("LobbySelect");
                visual = new LobbyVisual(lobby, anchor);
                lobbySlots.Add(key, visual);
                BladeTick.Add(lobby);
                log.LogInfo($"Blade intro started slot={__0} anchor={anchor.name} meshes={lobby.Renderers.Length}");
            }
            // Runs on every spawn, so native meshes that appeared since the last call are hidden
            // too.
            visual.HideNativeMeshes();
        });
    }

    // Removing a slot's character restores that slot's native meshes.
    [HarmonyPostfix, HarmonyPatch(typeof(MenuCharacterSpawner), nameof(MenuCharacterSpawner.RemoveCharacter))]
    public static void ReleaseLobbySlot(MenuCharacterSpawner __instance, int __0)
    {
        var points = __instance.spawnPoints;
        // Ignores out-of-range indices and destroyed spawn points.
        if (points == null || __0 < 0 || __0 >= points.Count || !points[__0]) return;
        int key = points[__0].GetInstanceID();
        if (lobbySlots.Remove(key, out var visual)) visual.Restore();
    }

    internal static void MaintainLobby()
    {
        // Runs at most about every 0.17 s of unscaled time and does nothing with no lobby slots.
        if (lobbySlots.Count == 0 || Time.unscaledTime < nextLobbyCheck) return;
        nextLobbyCheck = Time.unscaledTime + .17f;
        // Dead keys are collected first because a dictionary cannot be changed while it is being
        // enumerated.
        var dead = new List<int>();
        foreach (var (key, visual) in lobbySlots)
            if (!visual.Alive) dead.Add(key);
            else visual.HideNativeMeshes();
        // Dead slots are dropped without Restore, since their anchor or rig is already gone.
        foreach (int key in dead) lobbySlots.Remove(key);
    }
    // Keep only Blade's attached subtree visible in a lobby slot.
    sealed class LobbyVisual
    {
        readonly BladeRig.BladeVisual visual;
        readonly Transform anchor;
        /// <summary>
        /// Original enabled and forceRenderingOff values, stored only the first time a renderer is
        /// hidden, so Restore returns it to its state before any hiding.
        /// </summary>
        readonly Dictionary<int, (Renderer renderer, bool enabled, bool force)> replaced = new();
        internal LobbyVisual(BladeRig.BladeVisual visual, Transform anchor)
        { this.visual = visual; this.anchor = anchor; }
        internal bool Alive => anchor && visual.Root;
        internal void HideNativeMeshes()
        {
            if (!Alive) return;
            foreach (var renderer in MeshRenderers(anchor))
            {
                // Renderers inside Blade's own rig are left visible.
                if (renderer.transform.IsChildOf(visual.Root)) continue;
                int key = renderer.GetInstanceID();
                if (!replaced.ContainsKey(key))
                {
                    replaced.Add(key, (renderer, renderer.enabled, renderer.forceRenderingOff));
                    log.LogInfo($"Blade lobby isolated native mesh {renderer.name} from slot {anchor.name}");
                }
                renderer.enabled = false;
                renderer.forceRenderingOff = true;
            }
        }
        internal void Restore()
        {
            if (visual.Root)
            {
                // Deactivation hides the rig at once, since Destroy only takes effect at the end
                // of the frame.
                visual.Root.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(visual.Root.gameObject);
            }
            foreach (var (_, item) in replaced) if (item.renderer)
            {
                item.renderer.enabled = item.enabled;
                item.renderer.forceRenderingOff = item.force;
            }
            replaced.Clear();
        }
    }
    [HarmonyPostfix, HarmonyPatch(typeof(PlayableCharacterMain), nameof(PlayableCharacterMain.ClientInit))]
    public static void AfterPlayableInit(PlayableCharacterMain __instance)
    {
        var player = __instance.Manager;
        if (!IsBlade(player)) return;
        // The rig follows the character; native meshes are taken from charRig when present.
        Attempt("game visual", () => {
            var character = player.transform;
            // Native meshes are searched under charRig when it exists, otherwise under the whole
            // character.
            var nativeMeshRoot = player.charRig ? player.charRig : player.transform;
            AttachGameplayVisual(character, nativeMeshRoot, player);
        });
    }

    static bool IsBlade(CharManager player) =>
        player && player.PlayableCharacterInfo?.Id == BladeId;

    static void AttachGameplayVisual(Transform anchor, Transform nativeMeshRoot, CharManager player)
    {
        // Never create a second attached rig for one playable character.
        if (BladeTick.Get(player) != null) return;
        var natives = new List<Renderer>(MeshRenderers(nativeMeshRoot));
        // Layer and height come from CharMesh first, then the first native renderer, then the
        // anchor; height is 0 when no mesh is found.
        int layer = player != null && player.CharMesh ? player.CharMesh.gameObject.layer :
            natives.Count > 0 ? natives[0].gameObject.layer : anchor.gameObject.layer;
        float nativeHeight = player != null && player.CharMesh ? player.CharMesh.bounds.size.y :
            natives.Count > 0 ? natives[0].bounds.size.y : 0;
        var visual = rig.Attach(anchor, false, layer, nativeHeight);
        // After attachment the visual is moved to the scene root.
        visual.Root.SetParent(null, true);
        visual.Root.name = "Blade gameplay visual";

        // Native mesh stays as the root/network body; its renderers are invisible.
        foreach (var renderer in natives) {
            renderer.enabled = false;
            renderer.forceRenderingOff = true;
        }
        // CharMesh is also forced off in case it sits outside the searched mesh root.
        if (player != null && player.CharMesh) player.CharMesh.forceRenderingOff = true;
        BladeTick.Add(visual, player);
        log.LogInfo($"Blade assets attached in gameplay, native height={nativeHeight:F2}, layer={layer}, anchor={anchor.name} {anchor.position}, hidden native meshes={natives.Count}, renderers={visual.Renderers.Length}");
    }

    static void Attempt(string stage, Action action) {
        // Errors are logged with the stage name and swallowed, so the caller and the native method
        // continue.
        try { action(); } catch (Exception e) { log.LogError($"Blade {stage}: {e}"); }
    }
}
