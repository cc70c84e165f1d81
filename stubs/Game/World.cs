// Stand-in for the game's content and scene: a minimal world with two heroes (Hybrid and Knight),
// their records, prefabs and statues, a save, the menu panels, the lobby spawner, the results panel
// and the level's spawner, plus the host's helpers for a run: the appear sequence and enemies.
using System;
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using Gatekeeper.CameraScripts;
using Gatekeeper.CameraScripts.HUD.EvolutionPanel;
using Gatekeeper.CameraScripts.HUD.SkillPanelStuff;
using Gatekeeper.CameraScripts.HUD.StatisticPanel;
using Gatekeeper.Char_Scripts.Base;
using Gatekeeper.Char_Scripts.General;
using Gatekeeper.Char_Scripts.General.CharacterController;
using Gatekeeper.Char_Scripts.General.CharData;
using Gatekeeper.Char_Scripts.Hybrid;
using Gatekeeper.Enemy.Base.StatusEffects;
using Gatekeeper.EnvironmentStuff.OmniStatue;
using Gatekeeper.EnvironmentStuff.Scene;
using Gatekeeper.EnvironmentStuff.Spectris;
using Gatekeeper.General.SaveLoad;
using Gatekeeper.Infrastructure.Providers.InfoProviders;
using Gatekeeper.MainMenuScripts.Database;
using Gatekeeper.MainMenuScripts.MainMenu.CharacterSelectPanel;
using Gatekeeper.MainMenuScripts.MainMenu.CharacterSelectPanel.Characters;
using Gatekeeper.MainMenuScripts.MainMenu.CharacterSelectPanel.CharacterSelectorPanel;
using Gatekeeper.MainMenuScripts.MainMenu.CharacterSelectPanel.PanelCharacterInfo;
using Gatekeeper.Network.Team;
using Gatekeeper.NPC;
using I2.Loc;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Il2Cpp = Il2CppSystem.Collections.Generic;
using StatType = Gatekeeper.CameraScripts.HUD.EvolutionPanel.EvolutionStatSelector.StatType;

namespace StandIns
{
    public sealed class GameWorld
    {
        public PlayableCharacterInfo Hybrid, Knight;
        public DatabaseInfoProvider Database;
        public CharacterSelectorPanel Selector;
        public PanelCharacterInfo Detail;
        public CharactersMenuController Menu;
        public MenuCharacterSpawner Spawner;
        public StatisticPanelView Results;
        public TeamManager Team;
        public SceneInitializer Level;
        public CameraManager Camera;
        public LanguageSourceData Locale;
        private Transform assets;

        /// <summary>Loads a fresh main menu scene (the previous world's objects go) and builds the world in it.</summary>
        public static GameWorld Build()
        {
            SceneManager.LoadScene("Main Menu");
            DatabaseInfoProvider.Reset();
            InstanceFinder.IsServerStarted = true;
            TeamManager.IsSoloPlayer = true;
            var world = new GameWorld();
            var scene = new GameObject("Main Menu");
            scene.SetActive(false);
            world.assets = Node("Game assets", scene.transform);
            world.assets.gameObject.SetActive(false);

            world.Locale = new LanguageSourceData();
            world.Locale.mLanguages.Add(new LanguageData { Code = "en" });
            world.Locale.mLanguages.Add(new LanguageData { Code = "ru" });
            LocalizationManager.Sources.Clear();
            LocalizationManager.Sources.Add(new LanguageSourceData());
            LocalizationManager.Sources.Add(world.Locale);
            LocalizationManager.CurrentLanguageCode = "en";

            world.Hybrid = world.Hero("HYBRID", "Hybrid", CharacterType.Hybrid, 180, 20, true);
            world.Knight = world.Hero("KNIGHT", "Knight", CharacterType.Knight, 240, 25, false);
            SaveLoadManager.DataSave = new DataSave();
            SaveLoadManager.DataSave.UnlockedCharacterIds.Add(world.Hybrid.Id);
            world.Database = Node("Database", scene.transform).gameObject.AddComponent<DatabaseInfoProvider>();
            foreach (var hero in new[] { world.Hybrid, world.Knight })
            {
                SaveLoadManager.DataSave.SelectedSkins.Add(hero.type, CharSkinType.Default);
                world.Database.characters.Add(hero);
                var statue = ScriptableObject.CreateInstance<OmniStatueInfo>();
                statue.name = hero.name + " statue";
                statue._CharacterType_k__BackingField = hero.type;
                world.Database.statues.Add(statue);
            }

            InstanceFinder.NetworkManager = Node("NetworkManager", scene.transform).gameObject.AddComponent<NetworkManager>();
            world.Detail = Node("Hero details", scene.transform).gameObject.AddComponent<PanelCharacterInfo>();
            world.Detail.characterNameText = Node("Name", world.Detail.transform, true).gameObject.AddComponent<Text>();
            world.Detail.characterDescriptionText = Node("Description", world.Detail.transform, true).gameObject.AddComponent<Text>();
            world.Selector = Node("Hero selector", scene.transform).gameObject.AddComponent<CharacterSelectorPanel>();
            world.Selector.detailPanel = world.Detail;
            world.Selector.gameObject.SetActive(false);
            var cards = Node("Cards", world.Selector.transform, true);
            foreach (var hero in new[] { world.Hybrid, world.Knight })
            {
                var card = Node(hero.name + " card", cards, true).gameObject.AddComponent<CharacterSelectorCard>();
                card._CharacterInfo_k__BackingField = hero;
                card.characterIcon = Node("Icon", card.transform, true).gameObject.AddComponent<Image>();
                card.characterIcon.sprite = hero.characterMiniPortraitSprite;
                world.Selector.CharacterSelectorCards.Add(card);
            }

            world.Spawner = Node("Lobby figures", scene.transform).gameObject.AddComponent<MenuCharacterSpawner>();
            world.Spawner.gameObject.SetActive(false);
            for (int slot = 0; slot < 3; slot++) world.Spawner.spawnPoints.Add(Node($"Slot {slot}", world.Spawner.transform, position: new Vector3(slot * 2.5f, 0, 0)));
            world.Menu = Node("Menu", scene.transform).gameObject.AddComponent<CharactersMenuController>();
            world.Menu.spawner = world.Spawner;

            world.Results = Node("Results", scene.transform, true).gameObject.AddComponent<StatisticPanelView>();
            world.Results.characterPortrait = Node("Portrait", world.Results.transform, true).gameObject.AddComponent<Image>();
            world.Results.characterNameText = Node("Name", world.Results.transform, true).gameObject.AddComponent<Text>();
            foreach (var hero in new[] { world.Hybrid, world.Knight }) world.Results.portraits.Add(hero.type, hero.characterMiniPortraitSprite);
            foreach (var row in new[] { "Kills", "Damage dealt", "Time" }) world.Results._statisticListItems.Add(Node(row, world.Results.transform, true).gameObject);

            world.Camera = Node("Camera rig", scene.transform).gameObject.AddComponent<CameraManager>();
            world.Team = Node("Team", scene.transform).gameObject.AddComponent<TeamManager>();
            world.Level = Node("Level", scene.transform).gameObject.AddComponent<SceneInitializer>();
            world.Level.team = world.Team;
            world.Level.cameraManager = world.Camera;
            scene.SetActive(true);
            return world;
        }

        /// <summary>The game's run start: the player joins the team with a hero and the level spawns it.</summary>
        public CharManager StartRun(CharacterType hero)
        {
            Team.TryAddMember(0, new TeammateData { SelectedCharacter = hero });
            Level.TryServerSpawnCharacters();
            return Level.Spawned[^1];
        }

        /// <summary>The appear sequence; the camera's end-of-appear call comes only when asked.</summary>
        public void Appear(CharManager player, bool cameraHandoff)
        {
            player.playableCharacterMain.ClientHandleOnStartAppear();
            player.GetComponent<PlayableCharacterParticles>().ClientPlayAppearPs();
            if (cameraHandoff) Camera.OwnerHandleOnEndAppearOrResurrect();
        }

        public NpcCharacter AddEnemy(Vector3 position, float health = 100)
        {
            var enemy = new GameObject("Enemy");
            enemy.transform.position = position;
            enemy.AddComponent<Collider>();
            enemy.AddComponent<EnemyStatusEffectsHolder>();
            var npc = enemy.AddComponent<NpcCharacter>();
            npc.CurrentHealth = health;
            return npc;
        }

        public SpectrisCup AddCup(Vector3 position, float health = 50)
        {
            var cup = new GameObject("Spectris cup");
            cup.transform.position = position;
            cup.AddComponent<Collider>();
            var spectris = cup.AddComponent<SpectrisCup>();
            spectris.Health = health;
            return spectris;
        }

        private PlayableCharacterInfo Hero(string id, string name, CharacterType type, float health, float damage, bool hybrid)
        {
            var hero = ScriptableObject.CreateInstance<PlayableCharacterInfo>();
            hero.name = name;
            hero._Id_k__BackingField = id;
            hero.type = type;
            hero.characterNameKey = $"hero.{id.ToLowerInvariant()}.name";
            hero.characterDescriptionKey = $"hero.{id.ToLowerInvariant()}.description";
            hero.characterMiniPortraitSprite = Art(name + " portrait", 128, 128);
            AddTerm(hero.characterNameKey, name, name);
            AddTerm(hero.characterDescriptionKey, $"The {name} hero.", $"Герой {name}.");
            hero.Stats = new Il2Cpp.Dictionary<StatType, StatInfo>();
            foreach (var (stat, value) in new[] { (StatType.Health, health), (StatType.Damage, damage), (StatType.MovementSpeed, 30f),
                         (StatType.AirDashTimes, 2f), (StatType.EnergyEvolutionCost, 20f) })
                hero.Stats.Add(stat, new StatInfo { ValueBase = value });
            hero._SkillInfos_k__BackingField = new Il2Cpp.Dictionary<SkillType, CharacterSkillInfoPad>();
            int[] cooldowns = { 0, 5, 8, 20, 0 };
            for (int slot = 1; slot <= 5; slot++)
            {
                var skill = ScriptableObject.CreateInstance<CharacterSkillInfo>();
                skill.name = $"{name} skill {slot}";
                skill._SkillNameKey_k__BackingField = $"hero.{id.ToLowerInvariant()}.skill{slot}.name";
                skill._CooldownTime_k__BackingField = cooldowns[slot - 1];
                skill._OriginalSprite_k__BackingField = Art(skill.name, 256, 256);
                skill._SkillEvoParams_k__BackingField = new Il2Cpp.Dictionary<int, Il2Cpp.List<SkillParam>>();
                for (int tier = 1; slot < 5 && tier <= 3; tier++)
                    skill._SkillEvoParams_k__BackingField.Add(tier, new Il2Cpp.List<SkillParam>());
                hero._SkillInfos_k__BackingField.Add((SkillType)slot, new CharacterSkillInfoPad { SkillInfo = skill });
            }

            var figure = Node(name + " menu", assets).gameObject;
            figure.AddComponent<PlayableMenuCharacter>();
            Body(Node(name + " menu mesh", figure.transform), 3.6f);
            hero.menuPrefab = figure;

            var container = Node(name + " network", assets);
            var body = Node(name, container);
            var player = body.gameObject.AddComponent<CharManager>();
            body.gameObject.AddComponent<NetworkObject>();
            body.gameObject.AddComponent(hybrid ? typeof(HybridMain) : typeof(PlayableCharacterMain));
            body.gameObject.AddComponent(hybrid ? typeof(HybridSkills) : typeof(PlayableCharacterSkills));
            var particles = (PlayableCharacterParticles)body.gameObject.AddComponent(hybrid ? typeof(HybridParticles) : typeof(PlayableCharacterParticles));
            particles.appearParticles = Node("Appear particles", body).gameObject.AddComponent<ParticleSystem>();
            foreach (var part in new[] { typeof(CharData), typeof(CharDataHealth), typeof(CharDataDamage), typeof(CharDataMoveSpeed),
                         typeof(CharDataSkills), typeof(GatekeeperCharacter), typeof(GatekeeperCharacterMovement), typeof(PlaneRay) })
                body.gameObject.AddComponent(part);
            player.PlayableCharacterInfo = hero;
            player.charRig = Node("Rig", body);
            player.CharMesh = Body(player.charRig, 3.3f);
            Body(Node("Weapon", player.charRig, position: new Vector3(.6f, 1, 0)), .8f);
            hero.characterPrefab = container.gameObject;
            return hero;
        }

        private void AddTerm(string term, string english, string russian)
        {
            var data = Locale.AddTerm(term);
            data.Languages[0] = english;
            data.Languages[1] = russian;
        }

        private static Sprite Art(string name, int width, int height)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false, false) { name = name };
            var sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(.5f, .5f), 100, 0, SpriteMeshType.FullRect);
            sprite.name = name;
            return sprite;
        }

        /// <summary>A box mesh of the given height standing on the node, drawn by a mesh renderer.</summary>
        private static MeshRenderer Body(Transform node, float height)
        {
            var mesh = new Mesh { name = node.name };
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? -.4f : .4f, (i & 2) == 0 ? 0 : height, (i & 4) == 0 ? -.3f : .3f);
            mesh.vertices = corners;
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateBounds();
            node.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = node.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = node.name };
            return renderer;
        }

        private static Transform Node(string name, Transform parent, bool ui = false, Vector3 position = default)
        {
            var node = new GameObject(name, ui ? new[] { typeof(RectTransform) } : Type.EmptyTypes).transform;
            node.SetParent(parent, false);
            node.localPosition = position;
            return node;
        }
    }
}
