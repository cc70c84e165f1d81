// The start: plays the hosts' part. As the game it sets its version, as the mod loader it creates
// the plug-in class and calls Load, then as the game it makes its calls in order and prints each
// outcome. The stand-in world it plays in is built by stubs/Game/World.cs.
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using Gatekeeper.CameraScripts.HUD.SkillPanelStuff;
using Gatekeeper.Char_Scripts.General;
using Gatekeeper.General.SaveLoad;
using Gatekeeper.Infrastructure.Providers.InfoProviders;
using Gatekeeper.Network.GameLobby;
using Gatekeeper.Utility;
using Gatekeeper.General.InputSystem;
using Gatekeeper.General.InputSystem.Enums;
using I2.Loc;
using StandIns;
using UnityEngine;

const CharacterType Blade = (CharacterType)77;
// The "Game: " prefix marks the lines this program prints itself.
static void Say(string text) => Console.WriteLine("Game: " + text);

// Both versions are set before the plug-in assembly is loaded, so any check its Load makes against
// them already sees these values.
Application.version = "1.2.0.30";
Application.unityVersion = "2022.3.21f1";
// The assembly is looked up next to the running program. Assembly.LoadFrom throws when the file is
// absent, so nothing below runs without it.
IL2CPPChainloader.LoadPlugin(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BladeAlpha.dll")));

// The main menu.
var world = GameWorld.Build();
// Setup copies the database lists into the static providers. Build's Reset left Gatekeepers null,
// so the next line depends on this call coming first.
world.Database.Setup();
var heroes = DatabaseInfoProvider.Gatekeepers;
// GetCharacterByType gives null when nothing is registered under 77. The Id read on the next line
// would then throw a NullReferenceException.
var blade = heroes.GetCharacterByType(Blade);
// IsUnlocked is true only when the save's UnlockedCharacterIds holds the hero's Id. Range(1, 4)
// yields slots 1 to 4, which cast to Skill1MainAttack through Skill4Ultimate, so the Passive slot
// (5) is left out of the cooldown list.
Say($"database: {heroes.PlayableCharacterInfos.Count} heroes; type 77 is {blade.Id}, unlocked={heroes.IsUnlocked(blade)}, " +
    $"health={blade.Stats[Gatekeeper.CameraScripts.HUD.EvolutionPanel.EvolutionStatSelector.StatType.Health].ValueBase}, " +
    $"cooldowns={string.Join("/", Enumerable.Range(1, 4).Select(slot => blade.SkillInfos[(SkillType)slot].SkillInfo.CooldownTime))}");

// Build left the selector inactive, so activating it now runs its Awake, which links each card to
// the panel. It also runs OnEnable, which refreshes every card's IsUnlocked from the save before
// the cards are read.
world.Selector.gameObject.SetActive(true);
// The cards are copied by index into a managed list so that LINQ can be used on them.
var cards = Enumerable.Range(0, world.Selector.CharacterSelectorCards.Count).Select(index => world.Selector.CharacterSelectorCards[index]).ToList();
// Build adds the Hybrid card and then the Knight card, so the last card is taken to be Blade's.
// The Select and Say lines below rely on that order.
var card = cards.Last();
Say($"selector cards: {string.Join(", ", cards.Select(item => $"{item.name}(unlocked={item.IsUnlocked})"))}; Blade's icon={card.characterIcon.sprite.name}");
Say($"texts: {LocalizationManager.GetTranslation("blade.name")}: {LocalizationManager.GetTranslation("blade.skill2.description")}");

// Select reads the save's SelectedSkins entry for the card's type, and the detail panel reads the
// omni statue entry. Each indexer throws when the hero has no entry, and Build adds entries only
// for Hybrid and Knight.
world.Selector.Select(card);
Say($"selected {world.Selector.SelectedCard.CharacterInfo.Id}; details show \"{world.Detail.characterNameText.text}\"; " +
    $"temporary skin left={SaveLoadManager.DataSave.SelectedSkins.ContainsKey(Blade)}, statue left={DatabaseInfoProvider.OmniStatues.StatueInfos.ContainsKey(Blade)}");

// SetupMenu activates the lobby spawner, which Build left inactive. SpawnCharacter is called on it
// next.
world.Menu.SetupMenu();
Say($"Blade spawns from {blade.characterPrefab.name}; Hybrid still from {world.Hybrid.characterPrefab.name}");

// Slot 0 gets Hybrid from a remote player, and slot 1 gets type 77 as the local player.
// SpawnCharacter casts CharacterIndex to CharacterType, clears the slot and instantiates that
// hero's menuPrefab under the slot. A panel index outside Build's three slots (0 to 2) is ignored.
world.Menu.UpdatePlayerAndCharacterInfo(new NetworkLobbyPlayerData { PlayerPanelIndex = 0, CharacterIndex = (int)CharacterType.Hybrid }, false);
world.Menu.UpdatePlayerAndCharacterInfo(new NetworkLobbyPlayerData { PlayerPanelIndex = 1, CharacterIndex = 77 }, true);
Engine.Run(1.5f);
var slot = world.Spawner.spawnPoints[1];
// Passing true to GetComponentsInChildren also lists renderers on inactive objects, each printed
// with its isVisible flag.
Say($"lobby slot 1 holds {string.Join(", ", slot.GetComponentsInChildren<Renderer>(true).Select(item => $"{item.name}(visible={item.isVisible})"))}");
// RemoveCharacter destroys the slot's menu figures. Unity carries out Destroy at the end of the
// frame, so one step runs before the objects are counted.
world.Spawner.RemoveCharacter(1);
Engine.Step(1 / 60f);
// GetComponentsInChildren includes the slot's own Transform, so one is subtracted; 0 means the
// slot is empty.
Say($"slot 1 after removal holds {slot.GetComponentsInChildren<Transform>(true).Count() - 1} objects");

// A run: the body appears, moves and fights.
var player = world.StartRun(Blade);
// FindObjectsOfTypeAll also finds inactive objects. Single throws unless exactly one transform has
// this name.
var figure = Resources.FindObjectsOfTypeAll<Transform>().Single(node => node.name == "Blade gameplay visual");
// With cameraHandoff the camera's end-of-appear call follows the appear start and the appear
// particles.
world.Appear(player, cameraHandoff: true);
Engine.Run(3f);
Say($"Blade's body at {player.transform.position}; figure {figure.name} at {figure.transform.position}, scale {figure.transform.localScale.x:F2}");
// Movement input is held to the right for one second, then cleared.
player.MovementInput = Vector3.right;
Engine.Run(1f);
player.MovementInput = Vector3.zero;
// One more frame runs with no input before the positions are printed.
Engine.Step(1 / 60f);
Say($"after a second of walking: body at {player.transform.position}, figure at {figure.transform.position}");

// Skill 1, Fan Slash: enemies ahead and behind, Attack held for a combo.
var origin = player.transform.position;
var ahead = world.AddEnemy(origin + new Vector3(0, 0, 3));
var behind = world.AddEnemy(origin + new Vector3(0, 0, -3));
var cup = world.AddCup(origin + new Vector3(1.5f, 0, 2));
player.playableCharacterMain.Skills.UseFirstSkill();
Engine.Run(1f);
Say($"Fan Slash: enemy ahead {ahead.CurrentHealth}, behind {behind.CurrentHealth}, cup {cup.Health}; Blade lunged to {player.transform.position}");
// A press counts as new on the frame after SetButton (frameCount + 1), and ButtonIsPressed stays
// true until the release two lines below, so Attack is held for one second.
GameplayInputManager.SetButton(ActionName.Attack, true);
Engine.Run(1f);
GameplayInputManager.SetButton(ActionName.Attack, false);
Engine.Run(1f);
Say($"a held combo: enemy ahead {ahead.CurrentHealth}, behind {behind.CurrentHealth}");

// Skill 2, Holographic Counter: an enemy in front strikes into the guard.
var striker = world.AddEnemy(player.transform.position + new Vector3(0, 0, 2.5f));
player.playableCharacterMain.Skills.UseSecondSkill();
Engine.Run(1f);
// Health is read after the guard has had a second to come up, so the drop printed below comes from
// the single 30-point hit.
float before = player.Data.HealthData.CurrentHealth;
// Attack calls the player's TakeDamage with the striker as source, Melee type and all flags false.
striker.Attack(player, 30);
Engine.Run(1f);
Say($"Counter: Blade's health {before} -> {player.Data.HealthData.CurrentHealth} after a 30 hit; striker {striker.CurrentHealth}, pushed to {striker.transform.position}; behind {behind.CurrentHealth}");

// Skill 3, Ghost Step: a cut toward the aim, then a phased retreat.
player.PlaneRay.Look = Vector3.right;
var target = world.AddEnemy(player.transform.position + new Vector3(3, 0, 0));
var start = player.transform.position;
player.playableCharacterMain.Skills.UseThirdSkill();
Engine.Run(1.3f);
// The 40-point hit lands 1.3 seconds after the skill starts, and the health printed next shows
// whether it got through.
target.Attack(player, 40);
Say($"Ghost Step: target {target.CurrentHealth}; Blade retreated {start} -> {player.transform.position}, health {player.Data.HealthData.CurrentHealth} after a 40 hit while phased");
Engine.Run(2f);
// Aim is set back to forward for the dash that follows.
player.PlaneRay.Look = Vector3.forward;

// Skill 4, Triple Dash: three dashes through the enemies on the path, whose wounds then bleed.
var path = Enumerable.Range(1, 3).Select(leg => world.AddEnemy(player.transform.position + new Vector3(0, 0, 17.5f * leg - 9), 200)).ToArray();
player.playableCharacterMain.Skills.UseFourthSkill();
// Health and position are printed once per second for four seconds, so damage that keeps coming
// after the dashes shows up in the later lines.
for (int second = 1; second <= 4; second++)
{
    Engine.Run(1f);
    Say($"Triple Dash +{second}s: enemies on the path {string.Join(", ", path.Select(enemy => enemy.CurrentHealth))}; Blade at {player.transform.position}");
}

// A new enemy two units forward serves as the source of a 1000-point Melee hit, with every flag
// false.
player.TakeDamage(world.AddEnemy(player.transform.position + Vector3.forward * 2), 1000, DamageType.Melee, false, false, false);
Engine.Run(.5f);
Say($"a lethal hit: alive={player.IsActiveAndAlive}, health={player.Data.HealthData.CurrentHealth}");
player.Revive();
// After Revive the camera's end-of-appear-or-resurrect call is made, as Appear does when
// cameraHandoff is true.
world.Camera.OwnerHandleOnEndAppearOrResurrect();
Engine.Run(.5f);
Say($"revived: alive={player.IsActiveAndAlive}, health={player.Data.HealthData.CurrentHealth}");

// The run ends.
player.OwnerHandleOnGameOver();
// The character is assigned to the field directly. FillInfo takes the name key from its
// PlayableCharacterInfo and looks up the portrait by its CharacterType.
world.Results._selectedCharacter = player;
world.Results.FillInfo();
// Build fills portraits only for Hybrid and Knight, so any other type gets a null sprite, and
// ?.name then prints an empty value.
Say($"results: name=\"{world.Results.characterNameText.text}\", portrait={world.Results.characterPortrait.sprite?.name}");
