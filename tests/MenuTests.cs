/*
 * Exercises the plug-in's menu-side behaviour on a freshly built GameWorld: registering hero type
 * 77, its English and Russian texts, a selector card cloned from Hybrid's, selection without
 * lasting skin or statue entries, a distinct FishNet prefab, the lobby figure and the results
 * panel. Each test starts from Menu, which loads the plug-in once through Host and runs the
 * database setup. Refused cases read only the lines logged after a mark, then check that the
 * game's own data is as it was. The tests share static state, and Host's assembly attribute turns
 * off parallel runs.
 */
using System.Text.Json;
using FishNet;
using FishNet.Managing.Object;
using FishNet.Object;
using Gatekeeper.CameraScripts.HUD.SkillPanelStuff;
using Gatekeeper.Char_Scripts.General;
using Gatekeeper.General.SaveLoad;
using Gatekeeper.Infrastructure.Providers.InfoProviders;
using Gatekeeper.MainMenuScripts.Database;
using Gatekeeper.MainMenuScripts.MainMenu.CharacterSelectPanel.CharacterSelectorPanel;
using I2.Loc;
using StandIns;
using UnityEngine;
using Xunit;
using StatType = Gatekeeper.CameraScripts.HUD.EvolutionPanel.EvolutionStatSelector.StatType;

namespace BladeAlpha.Tests;

public class MenuTests
{
    /// <summary>
    /// The hero's type is the bare enum value 77; the load banner reports it as "enum 77" and the
    /// refusal below as "Type 77".
    /// </summary>
    internal const CharacterType Blade = (CharacterType)77;

    /// <summary>A fresh main menu after the game's database setup.</summary>
    internal static GameWorld Menu()
    {
        // Host.Load runs only so the plug-in is loaded before the world is built; Setup is the
        // database step the plug-in hooks, so Blade's record exists before a test reads it.
        Host.Load();
        var world = GameWorld.Build();
        world.Database.Setup();
        return world;
    }

    /// <summary>
    /// Copies the selector's card list by index into an array taken at call time; the tests treat
    /// entry 0 as Hybrid's card and the last one as Blade's.
    /// </summary>
    private static CharacterSelectorCard[] Cards(GameWorld world) =>
        Enumerable.Range(0, world.Selector.CharacterSelectorCards.Count).Select(index => world.Selector.CharacterSelectorCards[index]).ToArray();

    [Fact]
    public void DatabaseSetupRegistersBlade()
    {
        var world = Menu();
        var heroes = DatabaseInfoProvider.Gatekeepers;
        var blade = heroes.GetCharacterByType(Blade);
        Assert.Equal("BLADE_ALPHA", blade.Id);
        Assert.Same(blade, heroes.GetCharacterById("BLADE_ALPHA"));
        // Blade is unlocked while the world's Knight is not, so not every record is unlocked.
        Assert.True(heroes.IsUnlocked(blade));
        Assert.False(heroes.IsUnlocked(world.Knight));
        // Read in this order, the values pair Health 210, Damage 20, MovementSpeed 45,
        // AirDashTimes 4 and EnergyEvolutionCost 15; the count of 5 rules out any further stat.
        var stats = new[] { StatType.Health, StatType.Damage, StatType.MovementSpeed, StatType.AirDashTimes, StatType.EnergyEvolutionCost }
            .Select(stat => blade.Stats[stat].ValueBase);
        Assert.Equal(new[] { 210f, 20, 45, 4, 15 }, stats);
        Assert.Equal(5, blade.Stats.Count);
        string[] icons = { "blade_skill_1_fan_slash_256", "blade_skill_2_holographic_counter_256", "blade_skill_3_ghost_step_256",
            "blade_skill_4_triple_dash_256", "blade_passive_open_wound_256" };
        // Slots 1 to 4 are the skills and slot 5 the passive, whose keys use "blade.passive" and
        // which skips the cooldown and upgrade checks; slot 3, for example, gives node
        // "blade.skill3" and icon "blade_skill_3_ghost_step_256".
        for (int slot = 1; slot <= 5; slot++)
        {
            var skill = blade.SkillInfos[(SkillType)slot].SkillInfo;
            string node = slot == 5 ? "blade.passive" : $"blade.skill{slot}";
            Assert.Equal((node + ".name", node + ".description"), (skill.SkillNameKey, skill.SkillDescriptionKey));
            Assert.Equal(icons[slot - 1], skill.OriginalSprite.name);
            // Each SkillInfo is its own object rather than Hybrid's for the same slot, and the
            // check below shows Hybrid's name key unchanged.
            Assert.NotSame(world.Hybrid.SkillInfos[(SkillType)slot].SkillInfo, skill);
            if (slot == 5) continue;
            // Cooldowns are indexed by slot - 1: slot 3 expects 6 and slot 4 expects 19, the
            // TripleDash Cooldown written to the config.
            Assert.Equal(new[] { 0, 7, 6, 19 }[slot - 1], skill.CooldownTime);
            Assert.Equal(Enumerable.Range(1, 3).Select(tier => $"{node}.upgrade{tier}.description"), skill.SkillEvoDescriptionKeys);
        }
        // Hybrid's own record is untouched, and a second setup adds nothing.
        Assert.Equal(("HYBRID", CharacterType.Hybrid, 180f), (world.Hybrid.Id, world.Hybrid.type, world.Hybrid.Stats[StatType.Health].ValueBase));
        Assert.Equal("hero.hybrid.skill1.name", world.Hybrid.SkillInfos[(SkillType)1].SkillInfo.SkillNameKey);
        world.Database.Setup();
        // The repeated Setup leaves the count at three, so Blade is not added twice.
        Assert.Equal(3, DatabaseInfoProvider.Gatekeepers.PlayableCharacterInfos.Count);

        // Refused: type 77 already belongs to another hero.
        world = GameWorld.Build();
        // A new world whose database already holds a record named OTHER with type 77 when Setup
        // runs, so the registration is refused.
        var other = ScriptableObject.CreateInstance<PlayableCharacterInfo>();
        other._Id_k__BackingField = "OTHER";
        other.type = Blade;
        world.Database.characters.Add(other);
        int mark = Host.Lines.Count;
        world.Database.Setup();
        Assert.Contains(Host.Lines.Since(mark), line => line.Contains("[Error  :Blade Alpha] Blade DatabaseInfoProvider.Setup") && line.Contains("Type 77 already belongs to OTHER"));
        Assert.Equal(3, DatabaseInfoProvider.Gatekeepers.PlayableCharacterInfos.Count);
        // The count stays at three with OTHER in place, and nothing is registered under
        // BLADE_ALPHA.
        Assert.Null(DatabaseInfoProvider.Gatekeepers.GetCharacterById("BLADE_ALPHA"));
    }

    [Fact]
    public void SelectorFillsTheTextsInEachLanguage()
    {
        var world = Menu();
        // An English text for blade.ui.alpha is set before the selector opens and checked later to
        // be unchanged, so terms already present are not overwritten.
        world.Locale.AddTerm("blade.ui.alpha").Languages[0] = "Already translated";
        world.Selector.gameObject.SetActive(true);
        var english = Read("en");
        var russian = Read("ru");
        foreach (var (term, text) in english)
        {
            if (term == "blade.ui.alpha") continue;
            // Index 0 is English and index 1 Russian; a term missing from ru.json carries the
            // English text in both, so the two differ exactly when ru.json has the term.
            var languages = world.Locale.GetTermData(term, false).Languages;
            Assert.DoesNotContain("{blade:", languages[0] + languages[1]);
            Assert.Equal(russian.ContainsKey(term), languages[1] != languages[0]);
        }
        Assert.Equal("Already translated", world.Locale.GetTermData("blade.ui.alpha", false).Languages[0]);
        // The terms are found through world.Locale but not in the first global source.
        Assert.Null(LocalizationManager.Sources[0].GetTermData("blade.name", false));
        Assert.Equal("Serrated Edge\n\nFan Slash hits apply Bleeding with a 15% chance instead.", LocalizationManager.GetTranslation("blade.skill1.upgrade1.description"));
        // 1.6 comes from the ShieldDuration setting; under Russian the same value is written with
        // a decimal comma, "1,6".
        Assert.Contains("1.6 s", LocalizationManager.GetTranslation("blade.skill2.description"));
        Assert.Equal("Blade", LocalizationManager.GetTranslation("blade.name"));
        LocalizationManager.CurrentLanguageCode = "ru";
        Assert.Contains("1,6", LocalizationManager.GetTranslation("blade.skill2.description"));
        Assert.StartsWith("Терпение самурая\n\n", LocalizationManager.GetTranslation("blade.skill2.upgrade3.description"));
        Assert.Equal("Клинок", LocalizationManager.GetTranslation("blade.name"));
        Assert.Equal(english["blade.skill3.name"], LocalizationManager.GetTranslation("blade.skill3.name"));
        // A placeholder with no value is refused.
        Assert.Throws<KeyNotFoundException>(() => BladeDescriptions.Render("{blade:unknown}", false, new Dictionary<string, float>()));
    }

    /// <summary>
    /// Reads a locale's JSON map of term to text from assets/localization beside the test binaries.
    /// </summary>
    private static Dictionary<string, string> Read(string locale) => JsonSerializer.Deserialize<Dictionary<string, string>>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "assets", "localization", locale + ".json")));

    [Fact]
    public void SelectorGetsOneBladeCardClonedFromHybrids()
    {
        var world = Menu();
        // Opening, closing and reopening the selector must still leave one Blade card among three.
        world.Selector.gameObject.SetActive(true);
        world.Selector.gameObject.SetActive(false);
        world.Selector.gameObject.SetActive(true);
        var cards = Cards(world);
        var card = Assert.Single(cards, item => item.CharacterInfo.Id == "BLADE_ALPHA");
        Assert.Equal(3, cards.Length);
        Assert.Equal("Blade", card.name);
        Assert.Same(cards[0].transform.parent, card.transform.parent);
        Assert.Equal(2, card.transform.GetSiblingIndex());
        // The clone gets its own icon under its own transform instead of sharing Hybrid's, and
        // only it is scaled to 0.875 in x and y.
        Assert.NotSame(cards[0].characterIcon, card.characterIcon);
        Assert.Same(card.transform, card.characterIcon.transform.parent);
        Assert.Equal("blade_portrait_mini", card.characterIcon.sprite.name);
        Assert.Equal(new Vector3(.875f, .875f, 1), card.characterIcon.rectTransform.localScale);
        Assert.Equal(Vector3.one, cards[0].characterIcon.rectTransform.localScale);
        Assert.True(card.IsUnlocked);
        Assert.Same(world.Hybrid, cards[0].CharacterInfo);

        // Refused: no Hybrid card to clone.
        world = Menu();
        // Removing Hybrid's card leaves one card and nothing to clone: a warning with that count
        // is logged and no card is added.
        world.Selector.CharacterSelectorCards.Remove(Cards(world)[0]);
        int mark = Host.Lines.Count;
        world.Selector.gameObject.SetActive(true);
        Assert.Contains(Host.Lines.Since(mark), line => line.Contains("[Warning:Blade Alpha] Blade cannot locate native Hybrid card among 1 cards"));
        Assert.Single(Cards(world));
    }

    [Fact]
    public void SelectionAndDetailsWorkForBladeAndLeaveNoTemporaryEntries()
    {
        var world = Menu();
        world.Selector.gameObject.SetActive(true);
        var card = Cards(world)[^1];
        // Both maps are checked for a Blade key after each call: Select and FillInfo show Blade's
        // name and statue, yet no entry keyed by type 77 is left.
        var skins = SaveLoadManager.DataSave.SelectedSkins;
        var statues = DatabaseInfoProvider.OmniStatues.StatueInfos;
        world.Selector.Select(card);
        Assert.Same(card, world.Selector.SelectedCard);
        Assert.Equal("Blade", world.Detail.characterNameText.text);
        Assert.Equal(Blade, world.Detail.ShownStatue.CharacterType);
        Assert.False(skins.ContainsKey(Blade) || statues.ContainsKey(Blade));
        world.Detail.FillInfo(card.CharacterInfo);
        Assert.Same(card.CharacterInfo, world.Detail.ShownCharacter);
        Assert.False(skins.ContainsKey(Blade) || statues.ContainsKey(Blade));

        // The native call throws: the entries still go.
        world.Detail.characterNameText = null;
        Assert.Throws<NullReferenceException>(() => world.Selector.Select(card));
        Assert.False(skins.ContainsKey(Blade) || statues.ContainsKey(Blade));
        // A skin the save held stays.
        skins.Add(Blade, CharSkinType.Default);
        Assert.Throws<NullReferenceException>(() => world.Selector.Select(card));
        Assert.True(skins.ContainsKey(Blade));
        Assert.False(statues.ContainsKey(Blade));
    }

    [Fact]
    public void SetupMenuRegistersADistinctNetworkPrefab()
    {
        var world = Menu();
        var blade = DatabaseInfoProvider.Gatekeepers.GetCharacterByType(Blade);
        // SetupMenu gives Blade an inactive prefab whose NetworkObject is prefab 0 of collection
        // 48077 and whose CharManager points back at Blade's record.
        world.Menu.SetupMenu();
        var prefab = blade.characterPrefab;
        Assert.Equal("Blade_Alpha_Network", prefab.name);
        Assert.False(prefab.activeInHierarchy);
        var collection = InstanceFinder.NetworkManager.GetPrefabObjects<SinglePrefabObjects>(48077, false);
        var registered = collection.GetObject(true, 0);
        Assert.Same(prefab.GetComponentInChildren<NetworkObject>(true), registered);
        Assert.Equal((48077, 0), (registered.SpawnableCollectionId, registered.PrefabId));
        Assert.Same(blade, prefab.GetComponentInChildren<CharManager>(true).PlayableCharacterInfo);
        // Hybrid's prefab is unchanged; a second SetupMenu reuses Blade's.
        Assert.Equal("Hybrid network", world.Hybrid.characterPrefab.name);
        Assert.Same(world.Hybrid, world.Hybrid.characterPrefab.GetComponentInChildren<CharManager>(true).PlayableCharacterInfo);
        Assert.Equal("Hybrid", world.Hybrid.characterPrefab.GetComponentInChildren<NetworkObject>(true).name);
        // A second SetupMenu keeps one object in the collection and the same prefab on the record.
        world.Menu.SetupMenu();
        Assert.Equal(1, collection.GetObjectCount());
        Assert.Same(prefab, blade.characterPrefab);

        // Refused: collection 48077 already holds another object.
        world = Menu();
        var other = new GameObject("Other").AddComponent<NetworkObject>();
        InstanceFinder.NetworkManager.GetPrefabObjects<SinglePrefabObjects>(48077, true).AddObject(other, true, true);
        int mark = Host.Lines.Count;
        world.Menu.SetupMenu();
        Assert.Contains(Host.Lines.Since(mark), line => line.Contains("[Error  :Blade Alpha] Blade distinct prefab registration") && line.Contains("FishNet collection 48077 already in use"));
        Assert.Same(world.Hybrid.characterPrefab, DatabaseInfoProvider.Gatekeepers.GetCharacterByType(Blade).characterPrefab);
    }

    [Fact]
    public void LobbySlotShowsBladesFigureAndGivesTheSlotBack()
    {
        var world = Menu();
        world.Menu.SetupMenu();
        var slot = world.Spawner.spawnPoints[0];
        world.Spawner.SpawnCharacter(0, CharacterType.Hybrid, false);
        var native = slot.GetComponentInChildren<Renderer>(true);
        int mark = Host.Lines.Count;
        world.Spawner.SpawnCharacter(0, Blade, true);
        Transform Figure() => slot.GetComponentsInChildren<Transform>(true).FirstOrDefault(node => node.name == "Blade visual");
        Assert.NotNull(Figure());
        // Hidden means disabled with forceRenderingOff set; the assertion fails if either is not
        // so.
        Assert.False(native.enabled || !native.forceRenderingOff);
        var spine = Figure().GetComponentsInChildren<Transform>(true).First(node => node.name == "Spine");
        Engine.Run(1.2f);
        Assert.Contains(Host.Lines.Since(mark), line => line.Contains("Blade intro started slot=0"));
        Assert.Contains(Host.Lines.Since(mark), line => line.Contains("Blade intro finished anchor=Slot 0"));
        // Sampling the spine and again 0.3 s later shows the figure still animating after the
        // intro.
        var pose = spine.localRotation;
        Engine.Run(.3f);
        Assert.NotEqual(pose, spine.localRotation);
        // A renderer parented to the slot after spawning is hidden within 0.2 s, so hiding goes on
        // frame by frame rather than once.
        var later = new GameObject("Late mesh").AddComponent<MeshRenderer>();
        later.transform.SetParent(slot, false);
        Engine.Run(.2f);
        Assert.False(later.enabled || !later.forceRenderingOff);

        // Another hero in the slot: the figure goes and the meshes come back as they were.
        world.Spawner.SpawnCharacter(0, CharacterType.Knight, false);
        Engine.Step(.02f);
        Assert.Null(Figure());
        Assert.True(later.enabled && !later.forceRenderingOff);
        Assert.True(slot.GetComponentsInChildren<Renderer>(false).All(renderer => renderer.isVisible));
        // Removing Blade does the same.
        world.Spawner.SpawnCharacter(0, Blade, true);
        Assert.False(later.isVisible);
        world.Spawner.RemoveCharacter(0);
        Engine.Step(.02f);
        Assert.Null(Figure());
        Assert.True(later.isVisible);
        // An out-of-range slot is ignored.
        world.Spawner.SpawnCharacter(7, Blade, true);
        for (int index = 0; index < world.Spawner.spawnPoints.Count; index++)
            Assert.DoesNotContain(world.Spawner.spawnPoints[index].GetComponentsInChildren<Transform>(true), node => node.name == "Blade visual");
    }

    [Fact]
    public void ResultsPanelNamesAndPicturesBlade()
    {
        var world = Menu();
        world.Selector.gameObject.SetActive(true);
        world.Menu.SetupMenu();
        var blade = world.StartRun(Blade);
        world.Results._selectedCharacter = blade;
        world.Results.FillInfo();
        // The panel shows blade.name upper-cased, BLADE or КЛИНОК, with Blade's mini portrait.
        Assert.Equal(("BLADE", "blade_portrait_mini"), (world.Results.characterNameText.text, world.Results.characterPortrait.sprite.name));
        LocalizationManager.CurrentLanguageCode = "ru";
        world.Results.FillInfo();
        Assert.Equal("КЛИНОК", world.Results.characterNameText.text);
        // With the Russian text blanked, the name falls back to the English BLADE.
        world.Locale.GetTermData("blade.name", false).Languages[1] = "";
        world.Results.FillInfo();
        Assert.Equal("BLADE", world.Results.characterNameText.text);
        // Another hero keeps the native text and art.
        world.Results._selectedCharacter = world.Level.Spawn(world.Hybrid, Vector3.zero, false);
        world.Results.FillInfo();
        Assert.Equal(("Hybrid", "Hybrid portrait"), (world.Results.characterNameText.text, world.Results.characterPortrait.sprite.name));
    }
}
