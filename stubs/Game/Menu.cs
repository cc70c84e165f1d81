// Stand-in for the game's database, menu and lobby: hero and skill records, info providers, the
// save, the hero selector with its cards and detail panel, the lobby figures, the results panel,
// the team and the level's spawner. Patched methods are declared on the patched type and never
// inlined; bodies are plain.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Gatekeeper.CameraScripts;
using Gatekeeper.CameraScripts.HUD.EvolutionPanel;
using Gatekeeper.CameraScripts.HUD.SkillPanelStuff;
using Gatekeeper.Char_Scripts.Base;
using Gatekeeper.Char_Scripts.General;
using Gatekeeper.EnvironmentStuff.OmniStatue;
using Gatekeeper.General.SaveLoad;
using Gatekeeper.Infrastructure.Providers.InfoProviders;
using Gatekeeper.MainMenuScripts.Database;
using Gatekeeper.MainMenuScripts.MainMenu.CharacterSelectPanel.Characters;
using Gatekeeper.MainMenuScripts.MainMenu.CharacterSelectPanel.CharacterSelectorPanel;
using Gatekeeper.Network.GameLobby;
using Gatekeeper.Network.Team;
using I2.Loc;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace Gatekeeper.CameraScripts.HUD.SkillPanelStuff
{
    /// <summary>Slots 1 to 4 are the active skills, 5 the passive.</summary>
    public enum SkillType { None, Skill1MainAttack, Skill2SpecialAttack, Skill3Movement, Skill4Ultimate, Passive }
}

namespace Gatekeeper.CameraScripts.HUD.EvolutionPanel
{
    public class EvolutionStatSelector : MonoBehaviour
    {
        public enum StatType { Health, Damage, MovementSpeed, AirDashTimes, EnergyEvolutionCost }
    }
}

namespace Gatekeeper.MainMenuScripts.Database
{
    public class BaseDatabaseInfo : ScriptableObject
    {
        public string _Id_k__BackingField;
        public Sprite _DatabaseIcon_k__BackingField;
        public string Id => _Id_k__BackingField;
    }

    public class CharacterSkillInfo : ScriptableObject
    {
        public Il2Cpp.Dictionary<int, Il2Cpp.List<SkillParam>> _SkillEvoParams_k__BackingField;
        public Il2CppStringArray _SkillEvoDescriptionKeys_k__BackingField;
        public Sprite _OriginalSprite_k__BackingField, _AlternativeSprite_k__BackingField;
        public int _CooldownTime_k__BackingField;
        public string _SkillNameKey_k__BackingField, _SkillDescriptionKey_k__BackingField;

        public Il2Cpp.Dictionary<int, Il2Cpp.List<SkillParam>> SkillEvoParams => _SkillEvoParams_k__BackingField;
        public Il2CppStringArray SkillEvoDescriptionKeys => _SkillEvoDescriptionKeys_k__BackingField;
        public Sprite OriginalSprite => _OriginalSprite_k__BackingField;
        public int CooldownTime => _CooldownTime_k__BackingField;
        public string SkillNameKey => _SkillNameKey_k__BackingField;
        public string SkillDescriptionKey => _SkillDescriptionKey_k__BackingField;
    }

    public class CharacterSkillInfoPad
    {
        public CharacterSkillInfo SkillInfo { get; set; }
    }

    public class PlayableCharacterInfo : BaseDatabaseInfo
    {
        public CharacterType type;
        public GameObject characterPrefab, menuPrefab;
        public Sprite characterMiniPortraitSprite;
        public bool hideInDatabase, unlocked;
        public string characterNameKey, characterDescriptionKey, characterHowToOpenKey;
        public Il2Cpp.Dictionary<EvolutionStatSelector.StatType, StatInfo> Stats;
        public Il2Cpp.Dictionary<SkillType, CharacterSkillInfoPad> _SkillInfos_k__BackingField;
        public Il2Cpp.Dictionary<SkillType, CharacterSkillInfoPad> SkillInfos => _SkillInfos_k__BackingField;
    }
}

namespace Gatekeeper.EnvironmentStuff.OmniStatue
{
    public class OmniStatueInfo : ScriptableObject
    {
        public CharacterType _CharacterType_k__BackingField;
        public CharacterType CharacterType => _CharacterType_k__BackingField;
    }
}

namespace Gatekeeper.General.SaveLoad
{
    public class DataSave
    {
        public Il2Cpp.Dictionary<CharacterType, CharSkinType> SelectedSkins { get; } = new();
        public HashSet<string> UnlockedCharacterIds { get; } = new();
    }

    public static class SaveLoadManager
    {
        public static DataSave DataSave { get; set; }
    }
}

namespace Gatekeeper.Infrastructure.Providers.InfoProviders
{
    /// <summary>Holds the game's records; Setup publishes them through the static providers.</summary>
    public class DatabaseInfoProvider : MonoBehaviour
    {
        public Il2Cpp.List<PlayableCharacterInfo> characters = new();
        public Il2Cpp.List<OmniStatueInfo> statues = new();
        public static GatekeepersInfoProvider Gatekeepers { get; private set; }
        public static OmniStatuesInfoProvider OmniStatues { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup()
        {
            Gatekeepers = new GatekeepersInfoProvider();
            OmniStatues = new OmniStatuesInfoProvider();
            for (int index = 0; index < characters.Count; index++) Gatekeepers.PlayableCharacterInfos.Add(characters[index].type, characters[index]);
            for (int index = 0; index < statues.Count; index++) OmniStatues.StatueInfos.Add(statues[index].CharacterType, statues[index]);
        }

        /// <summary>Before Setup there is no provider.</summary>
        internal static void Reset() => Gatekeepers = null;
    }

    public class GatekeepersInfoProvider
    {
        public Il2Cpp.Dictionary<CharacterType, PlayableCharacterInfo> PlayableCharacterInfos { get; } = new();

        public PlayableCharacterInfo GetCharacterByType(CharacterType type) => PlayableCharacterInfos.TryGetValue(type, out var info) ? info : null;
        public PlayableCharacterInfo GetCharacterById(string id)
        {
            var entries = PlayableCharacterInfos.GetEnumerator();
            while (entries.MoveNext()) if (entries.Current.Value.Id == id) return entries.Current.Value;
            return null;
        }

        /// <summary>A hero is unlocked when the save lists it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsUnlocked(BaseDatabaseInfo info) => info && SaveLoadManager.DataSave?.UnlockedCharacterIds.Contains(info.Id) == true;
    }

    public class OmniStatuesInfoProvider
    {
        public Il2Cpp.Dictionary<CharacterType, OmniStatueInfo> StatueInfos { get; } = new();
    }
}

namespace Gatekeeper.MainMenuScripts.MainMenu.CharacterSelectPanel.CharacterSelectorPanel
{
    public class CharacterSelectorCard : MonoBehaviour
    {
        public PlayableCharacterInfo _CharacterInfo_k__BackingField;
        public Image characterIcon;
        public CharacterSelectorPanel selectorPanel;
        public PlayableCharacterInfo CharacterInfo => _CharacterInfo_k__BackingField;
        public bool IsUnlocked { get; private set; }

        public void CheckUnlockCard() => IsUnlocked = DatabaseInfoProvider.Gatekeepers.IsUnlocked(CharacterInfo);
        [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateInfo() => CheckUnlockCard();
    }

    /// <summary>The hero picker: a card per hero; selecting one shows its details.</summary>
    public class CharacterSelectorPanel : MonoBehaviour
    {
        public Il2Cpp.List<CharacterSelectorCard> CharacterSelectorCards = new();
        public PanelCharacterInfo.PanelCharacterInfo detailPanel;
        public CharacterSelectorCard SelectedCard { get; private set; }
        public CharSkinType SelectedSkin { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            for (int index = 0; index < CharacterSelectorCards.Count; index++) CharacterSelectorCards[index].selectorPanel = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
            for (int index = 0; index < CharacterSelectorCards.Count; index++) CharacterSelectorCards[index].UpdateInfo();
        }

        /// <summary>Looks up the hero's selected skin (throws when the save has none) and shows its details.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Select(CharacterSelectorCard card)
        {
            SelectedSkin = SaveLoadManager.DataSave.SelectedSkins[card.CharacterInfo.type];
            SelectedCard = card;
            detailPanel.FillInfo(card.CharacterInfo);
        }
    }
}

namespace Gatekeeper.MainMenuScripts.MainMenu.CharacterSelectPanel.PanelCharacterInfo
{
    public class PanelCharacterInfo : MonoBehaviour
    {
        public Text characterNameText, characterDescriptionText;
        public PlayableCharacterInfo ShownCharacter { get; private set; }
        public OmniStatueInfo ShownStatue { get; private set; }
        public CharSkinType ShownSkin { get; private set; }

        /// <summary>Looks up the hero's selected skin and omni statue (each throws when missing) and fills the texts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FillInfo(PlayableCharacterInfo info)
        {
            ShownSkin = SaveLoadManager.DataSave.SelectedSkins[info.type];
            ShownStatue = DatabaseInfoProvider.OmniStatues.StatueInfos[info.type];
            characterNameText.text = LocalizationManager.GetTranslation(info.characterNameKey);
            characterDescriptionText.text = LocalizationManager.GetTranslation(info.characterDescriptionKey);
            ShownCharacter = info;
        }
    }
}

namespace Gatekeeper.MainMenuScripts.MainMenu.CharacterSelectPanel.Characters
{
    public class PlayableMenuCharacter : MonoBehaviour { }

    /// <summary>Stands each lobby player's hero on its slot.</summary>
    public class MenuCharacterSpawner : MonoBehaviour
    {
        public Il2Cpp.List<Transform> spawnPoints = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnCharacter(int slot, CharacterType type, bool isLocal)
        {
            if (slot < 0 || slot >= spawnPoints.Count) return;
            ClearSlot(slot);
            Instantiate(DatabaseInfoProvider.Gatekeepers.GetCharacterByType(type).menuPrefab, spawnPoints[slot], false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveCharacter(int slot)
        {
            if (slot >= 0 && slot < spawnPoints.Count) ClearSlot(slot);
        }

        private void ClearSlot(int slot)
        {
            foreach (var figure in spawnPoints[slot].GetComponentsInChildren<PlayableMenuCharacter>(true)) Destroy(figure.gameObject);
        }
    }
}

namespace Gatekeeper.Network.GameLobby
{
    public class NetworkLobbyPlayerData
    {
        /// <summary>The chosen hero's CharacterType.</summary>
        public int CharacterIndex { get; set; }
        public int PlayerPanelIndex { get; set; }
        public int RandomCharacterIndex { get; set; }
    }
}

namespace Gatekeeper.MainMenuScripts.MainMenu.CharacterSelectPanel
{
    public class CharactersMenuController : MonoBehaviour
    {
        public MenuCharacterSpawner spawner;

        [MethodImpl(MethodImplOptions.NoInlining)] public void SetupMenu() => spawner.gameObject.SetActive(true);

        /// <summary>A lobby player's data arrived: stand its hero on its slot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePlayerAndCharacterInfo(NetworkLobbyPlayerData data, bool isLocal) =>
            spawner.SpawnCharacter(data.PlayerPanelIndex, (CharacterType)data.CharacterIndex, isLocal);
    }
}

namespace Gatekeeper.CameraScripts.HUD.StatisticPanel
{
    /// <summary>The results panel of a finished run.</summary>
    public class StatisticPanelView : MonoBehaviour
    {
        public CharManager _selectedCharacter;
        public Image characterPortrait;
        public Text characterNameText;
        public Il2Cpp.List<UnityEngine.Object> _statisticListItems = new();
        /// <summary>Result art per hero, as the game's inspector assigns it.</summary>
        public Il2Cpp.Dictionary<CharacterType, Sprite> portraits = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FillCharacterName() =>
            characterNameText.text = LocalizationManager.GetTranslation(_selectedCharacter.PlayableCharacterInfo.characterNameKey);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FillInfo()
        {
            FillCharacterName();
            characterPortrait.sprite = portraits.TryGetValue(_selectedCharacter.CharacterType, out var portrait) ? portrait : null;
        }
    }
}

namespace Gatekeeper.Network.Team
{
    public class TeammateData
    {
        public CharacterType SelectedCharacter { get; set; }
    }

    public class TeamManager : MonoBehaviour
    {
        /// <summary>Whether the run has one player; set by the host.</summary>
        public static bool IsSoloPlayer { get; set; }
        public Dictionary<int, TeammateData> Members { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryAddMember(int connection, TeammateData data) => Members.TryAdd(connection, data);
    }
}

namespace Gatekeeper.EnvironmentStuff.Scene
{
    /// <summary>Starts a level: spawns each team member's hero as the game does.</summary>
    public class SceneInitializer : MonoBehaviour
    {
        public TeamManager team;
        public CameraManager cameraManager;
        public Vector3 spawnPoint;
        public List<CharManager> Spawned { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryServerSpawnCharacters()
        {
            foreach (var (connection, member) in team.Members)
                Spawned.Add(Spawn(DatabaseInfoProvider.Gatekeepers.GetCharacterByType(member.SelectedCharacter),
                    spawnPoint + Vector3.right * 3 * connection, connection == 0));
        }

        /// <summary>The body is instantiated (Awake runs), started on the client and initialised.</summary>
        public CharManager Spawn(PlayableCharacterInfo info, Vector3 position, bool owner)
        {
            var body = Instantiate(info.characterPrefab);
            body.transform.position = position;
            var player = body.GetComponentInChildren<CharManager>(true);
            player.IsOwner = owner;
            player.SpawnPosition = player.transform.position;
            if (owner) cameraManager._charManager = player;
            player.OnStartClient();
            player.playableCharacterMain.ClientInit();
            return player;
        }
    }
}
