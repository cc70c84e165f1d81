/*
 * Builds the Blade character's game content from files under a root folder: English and Russian
 * locale JSON plus portrait and icon PNGs. Localize adds any missing terms to the first I2 source
 * that has languages, picking Russian or English text per language and filling `{blade:…}` tokens
 * with balance and plugin values. SetupCharacter copies a template character's stats and skill
 * records, overrides four stats, attaches loaded sprites, and gives each of the four active skills
 * three upgrade description keys. Both the constructor and sprite loading throw on missing or
 * malformed files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Gatekeeper.Char_Scripts.Base;
using Gatekeeper.MainMenuScripts.MainMenu.CharacterSelectPanel;
using Gatekeeper.MainMenuScripts.Database;
using I2.Loc;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BladeAlpha;

/// <summary>Native locale terms and metadata for the playable Blade entry and five tree nodes.</summary>
internal sealed class BladeContent
{
    /// <summary>
    /// Folder that holds the localization, portrait and icons subfolders read below.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Term-to-text maps; english decides which terms get created, while russian may lack a term
    /// and then falls back to english.
    /// </summary>
    private readonly Dictionary<string, string> english, russian;
    /// <summary>
    /// Filled lazily with ??= so repeated SetupCharacter calls reuse the same sprites instead of
    /// reloading the PNGs.
    /// </summary>
    private Sprite miniPortrait, fullPortrait;
    /// <summary>
    /// Indexed as icons[index - 1] for skill index 1 to 5, so the order must match the skill loop;
    /// the fifth entry belongs to the passive.
    /// </summary>
    private readonly string[] icons =
    {
        "blade_skill_1_fan_slash_256.png", "blade_skill_2_holographic_counter_256.png",
        "blade_skill_3_ghost_step_256.png", "blade_skill_4_triple_dash_256.png", "blade_passive_open_wound_256.png"
    };

    /// <summary>
    /// Both locale files are read eagerly, so a missing or malformed JSON file fails construction
    /// rather than a later Localize call.
    /// </summary>
    public BladeContent(string root)
    {
        this.root = root;
        english = ReadLocale("en");
        russian = ReadLocale("ru");
    }

    private Dictionary<string, string> ReadLocale(string locale) => JsonSerializer.Deserialize<Dictionary<string, string>>(
        File.ReadAllText(Path.Combine(root, "localization", locale + ".json")))!;

    /// <summary>
    /// Tokens are rendered from values computed once up front. Only the first source with at least
    /// one language receives terms, because of the break at the end of the loop. Terms that already
    /// exist are skipped, so a repeated call never overwrites them.
    /// </summary>
    public void Localize()
    {
        var values = BladeDescriptions.Values(Plugin.CooldownFor, Plugin.ShieldDuration, Plugin.GhostDashDistance,
            Plugin.GhostDuration);
        var source = LocalizationManager.Sources.GetEnumerator();
        while (source.MoveNext())
        {
            var data = source.Current;
            if (data!.mLanguages.Count == 0) continue;
            foreach (var (term, text) in english)
            {
                if (data.GetTermData(term, false) != null) continue;
                var created = data.AddTerm(term) ?? throw new InvalidOperationException("Cannot create I2 locale term " + term);
                for (int index = 0; index < data.mLanguages.Count; index++)
                {
                    // A null language code counts as empty and selects English; a code such as
                    // "ru" or "RU-ru" selects Russian only if that dictionary has the term.
                    bool useRussian = (data.mLanguages[index].Code ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) &&
                        russian.ContainsKey(term);
                    var selectedLanguage = useRussian ? russian : english;
                    var selectedText = useRussian ? russian[term] : text;
                    // Upgrade descriptions get their name prepended:
                    // "blade.skill1.upgrade2.description" looks up "blade.skill1.upgrade2.name" in
                    // the same selected dictionary, so that name key must exist there or the
                    // lookup throws.
                    if (term.Contains(".upgrade") && term.EndsWith(".description", StringComparison.Ordinal))
                        selectedText = selectedLanguage[term[..^".description".Length] + ".name"] + "\n\n" + selectedText;
                    created.Languages[index] = BladeDescriptions.Render(selectedText, useRussian, values);
                }
            }
            break;
        }
    }

    public void SetupCharacter(PlayableCharacterInfo blade, PlayableCharacterInfo template)
    {
        SetupBaseStats(blade, template);
        miniPortrait ??= LoadSprite("portrait", "blade_portrait_mini.png", 128, 128);
        fullPortrait ??= LoadSprite("portrait", "blade_portrait.png", 512, 1024);
        blade.characterMiniPortraitSprite = miniPortrait;
        blade._DatabaseIcon_k__BackingField = fullPortrait;
        blade.characterHowToOpenKey = "blade.ui.alpha";
        blade.hideInDatabase = false;

        // Types are the integers 1 to 5 cast to SkillType; the template must hold a SkillInfos
        // entry for each, or the indexer throws.
        var skills = new Il2CppSystem.Collections.Generic.Dictionary<Gatekeeper.CameraScripts.HUD.SkillPanelStuff.SkillType, CharacterSkillInfoPad>();
        for (int index = 1; index <= 5; index++)
        {
            var type = (Gatekeeper.CameraScripts.HUD.SkillPanelStuff.SkillType)index;
            var original = template.SkillInfos[type].SkillInfo;
            // Instantiate clones the template's skill info, so editing names, sprites and
            // cooldowns leaves the template character untouched.
            var info = GameObject.Instantiate(original);
            // The Passive type maps to "blade.passive", any other to "blade.skillN", matching the
            // locale keys.
            string node = type == Gatekeeper.CameraScripts.HUD.SkillPanelStuff.SkillType.Passive ? "blade.passive" : $"blade.skill{index}";
            info.name = node;
            info._SkillNameKey_k__BackingField = node + ".name";
            info._SkillDescriptionKey_k__BackingField = node + ".description";
            info._OriginalSprite_k__BackingField = LoadSprite("icons", icons[index - 1], 256, 256);
            // Both sprite slots get the same icon.
            info._AlternativeSprite_k__BackingField = info._OriginalSprite_k__BackingField;
            if (index < 5)
            {
                // Cooldown is rounded up to whole seconds, e.g. 7.2 becomes 8.
                info._CooldownTime_k__BackingField = (int)Math.Ceiling(Plugin.CooldownFor(index));
                info._SkillEvoDescriptionKeys_k__BackingField = new Il2CppStringArray(3);
                // Evolution keys are copied from the template with empty parameter lists, so the
                // slots exist but carry no native parameters.
                info._SkillEvoParams_k__BackingField =
                    new Il2CppSystem.Collections.Generic.Dictionary<int, Il2CppSystem.Collections.Generic.List<SkillParam>>();
                foreach (var evolution in original.SkillEvoParams)
                    info._SkillEvoParams_k__BackingField.Add(evolution.Key, new Il2CppSystem.Collections.Generic.List<SkillParam>());
                for (int upgrade = 1; upgrade <= 3; upgrade++)
                    info._SkillEvoDescriptionKeys_k__BackingField[upgrade - 1] = $"{node}.upgrade{upgrade}.description";
            }
            skills.Add(type, new CharacterSkillInfoPad { SkillInfo = info });
        }
        blade._SkillInfos_k__BackingField = skills;
        Plugin.log.LogInfo("Blade native I2 content prepared: five skill icons, two portraits and 12 native evolution slots with Blade effects.");
    }

    private static void SetupBaseStats(PlayableCharacterInfo blade, PlayableCharacterInfo template)
    {
        // Native CSV/CharacterSelection.Setup restores save deltas over these roster records.
        // Rewrite only Blade's own battle-affecting records; all other stats remain the copied
        // native values.
        var stats = new Il2CppSystem.Collections.Generic.Dictionary<Gatekeeper.CameraScripts.HUD.EvolutionPanel.EvolutionStatSelector.StatType, StatInfo>();
        // Each copied stat gets a new StatInfo, so Blade never shares stat objects with the
        // template. Only Health (210), MovementSpeed (45), AirDashTimes (4) and
        // EnergyEvolutionCost (15) differ from the template's ValueBase.
        foreach (var copied in template.Stats)
        {
            float value = copied.Key switch
            {
                Gatekeeper.CameraScripts.HUD.EvolutionPanel.EvolutionStatSelector.StatType.Health => 210f,
                Gatekeeper.CameraScripts.HUD.EvolutionPanel.EvolutionStatSelector.StatType.MovementSpeed => 45f,
                Gatekeeper.CameraScripts.HUD.EvolutionPanel.EvolutionStatSelector.StatType.AirDashTimes => 4,
                Gatekeeper.CameraScripts.HUD.EvolutionPanel.EvolutionStatSelector.StatType.EnergyEvolutionCost => 15,
                _ => copied.Value.ValueBase
            };
            stats.Add(copied.Key, new StatInfo { ValueBase = value });
        }
        blade.Stats = stats;
    }

    /// <summary>
    /// The 2×2 texture is a placeholder that LoadImage resizes. A decode failure or an unexpected
    /// size destroys it and throws, so callers never get a wrongly sized sprite. markNonReadable
    /// drops the CPU-side copy after upload. The sprite is centred at 100 pixels per unit with a
    /// full-rect mesh.
    /// </summary>
    private Sprite LoadSprite(string folder, string filename, int width, int height)
    {
        string path = Path.Combine(root, folder, filename);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), markNonReadable: true) ||
            texture.width != width || texture.height != height)
        {
            UnityEngine.Object.Destroy(texture);
            throw new System.IO.InvalidDataException($"Expected {width}×{height} PNG at {path}");
        }
        texture.name = Path.GetFileNameWithoutExtension(filename); texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        var sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(.5f, .5f),
            100f, 0, SpriteMeshType.FullRect);
        sprite.name = texture.name;
        return sprite;
    }
}

internal static class BladeDescriptions
{
    /// <summary>
    /// Matches `{blade:name}` where name is ASCII letters and digits; group 1 is the lookup key.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Token = new(@"\{blade:([a-zA-Z0-9]+)\}");

    /// <summary>
    /// Multipliers and chances are turned into percentages, e.g. Counter 2.1 becomes 210 and
    /// WoundChance 0.25 becomes 25. windAngle is the full cone, 2 × 36 = 72. cd1 to cd4 call the
    /// supplied cooldown function once each.
    /// </summary>
    internal static Dictionary<string, float> Values(Func<int, float> cooldown, float shield, float retreat, float ghostDuration)
    {
        return new()
        {
            ["fan"] = BladeBalance.Fan * 100f, ["counter"] = BladeBalance.Counter * 100f,
            ["ghost"] = BladeBalance.Ghost * 100f, ["triple"] = BladeBalance.Triple * 100f,
            ["cd1"] = cooldown(1), ["cd2"] = cooldown(2), ["cd3"] = cooldown(3),
            ["cd4"] = cooldown(4), ["shield"] = shield, ["retreat"] = retreat,
            ["ghostTime"] = ghostDuration, ["basicBleed"] = BladeBalance.BasicBleedChance * 100f,
            ["bleedTime"] = BladeBalance.BleedDuration,
            ["ultimateStacks"] = BladeBalance.UltimateStacks, ["woundChance"] = BladeBalance.WoundChance * 100f,
            ["woundHeal"] = BladeBalance.WoundHeal * 100f,
            ["serrated"] = BladeBalance.SerratedChance * 100f, ["dance"] = BladeBalance.DanceStep * 100f,
            ["danceCap"] = BladeBalance.DanceCap * 100f, ["danceDecay"] = BladeBalance.DanceDecay * 100f,
            ["windCount"] = BladeBalance.WindInterval, ["wind"] = BladeBalance.WindDamage * 100f,
            ["windRadius"] = BladeBalance.WindRadius, ["windAngle"] = BladeBalance.WindHalfAngle * 2f,
            ["reflect"] = BladeBalance.ReflectRatio * 100f, ["reflectCap"] = BladeBalance.ReflectCap * 100f,
            ["shatter"] = BladeBalance.ShatterStacks, ["refund"] = BladeBalance.Refund * 100f,
            ["phantom"] = BladeBalance.PhantomDamage * 100f, ["phantomDelay"] = BladeBalance.PhantomDelay,
            ["phantomRadius"] = BladeBalance.PhantomRadius, ["phantomLimit"] = BladeBalance.PhantomLimit,
            ["ghostSpeed"] = BladeBalance.GhostSpeed * 100f, ["ghostExtra"] = BladeBalance.GhostExtension,
            ["deep"] = BladeBalance.DeepStacks, ["relentless"] = BladeBalance.RelentlessStep * 100f,
            ["verdict"] = BladeBalance.VerdictStep * 100f, ["verdictCap"] = BladeBalance.VerdictCap * 100f,
            ["last"] = BladeBalance.LastDamage * 100f, ["lastRadius"] = BladeBalance.LastRadius
        };
    }

    /// <summary>
    /// A token whose key is absent from values throws KeyNotFoundException. "0.##" keeps at most
    /// two decimals in the chosen culture, so 1.25 renders as "1.25" in English and "1,25" in
    /// Russian, while 210 stays "210".
    /// </summary>
    internal static string Render(string text, bool russian, IReadOnlyDictionary<string, float> values)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo(russian ? "ru-RU" : "en-US");
        return Token.Replace(text, match => values[match.Groups[1].Value].ToString("0.##", culture));
    }
}
