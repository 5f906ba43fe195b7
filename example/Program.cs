// The host's part, as BepInEx's loader and the game would play it, on the stand-ins (see
// StandInGame): load the plug-in, then the game's part of one run. The plug-in's log goes to the
// console, with "[example]" lines telling what the game does and shows.
//   (no flag)        the main menu, two pads joining on the Co-op screen, the hero turns, a match with
//                    two players and what happens in it, each showing one of the plug-in's jobs
//   --online, --lineb-ip, --lineb-steam, --test NAME
//                    two processes playing together; the first starts its partner itself (Online.cs,
//                    LineB.cs)
using System;
using System.Linq;
using Example;
using UnityEngine;

string[] cli = Environment.GetCommandLineArgs();
// A mode that takes the command line yields an int, which is returned as the process exit code; a
// null result falls through to the next mode and then to the local script.
if (Online.Run(cli) is int online) return online;
if (LineB.Run(cli) is int lineB) return lineB;

// The plug-in folder is resolved next to the executable rather than in the working directory.
StandInGame.LoadPlugin(System.IO.Path.Combine(AppContext.BaseDirectory, "BepInEx"));

Console.WriteLine("[example] main menu");
StandInGame.MainMenu();
StandInGame.MenuPages();
StandInGame.Seconds(1f);

Console.WriteLine("[example] two pads join on the Co-op screen; P1's START confirms");
var pad1 = StandInGame.AddPad();
var pad2 = StandInGame.AddPad();
StandInGame.JoinOnCoopScreen(pad1, pad2);

Console.WriteLine("[example] Fight: the hero turns; P2 takes the Elementalist, then P1 sees it taken on the hero list");
StandInGame.Fight.Open();
StandInGame.ChooseHero(CharactersType.Elementalist);
StandInGame.Fight.OnFightPressed();
StandInGame.HeroList(CharactersType.Minotaur, CharactersType.Elementalist);
StandInGame.Seconds(0.3f);
Console.WriteLine("[example] P1 takes the Minotaur and confirms");
StandInGame.ChooseHero(CharactersType.Minotaur);
StandInGame.Fight.OnFightPressed();
StandInGame.Seconds(0.3f);

Console.WriteLine("[example] the match starts");
// StartMatch gives P1 only; P2 is looked up with Player(2) after WaitForPlayers(2) has returned.
var p1 = StandInGame.StartMatch();
StandInGame.WaitForPlayers(2);
var p2 = StandInGame.Player(2);
StandInGame.MatchInterface();
StandInGame.CharacterUpdates();
Console.WriteLine($"[example] players in the match: {string.Join(", ", StandInGame.Players().ConvertAll(e => e.name))}");

Console.WriteLine("[example] P1 has Fireball in the skill bar, P2 Arrow and Shield; P2 has one dash charge of two");
StandInGame.GiveSkills(p1, "Fireball");
StandInGame.GiveSkills(p2, "Arrow", "Shield");
p2._character.MaxDashCharges = 2;
p2._character.CurrentDashCharges = 1;
StandInGame.Seconds(2.5f);
// The bar is found by its object name, and a missing one prints (no bar) instead of throwing.
// Inactive slots are searched too, empty slots are left out, and a slot whose icon is off shows
// none.
var p2Bar = GameObject.Find("CoopSkills_P2");
Console.WriteLine("[example] P2's bottom bar shows: " + (p2Bar == null ? "(no bar)" :
    string.Join(", ", p2Bar.GetComponentsInChildren<SkillBarItemReferencesSurvivors>(true).Where(s => s.SlotSkill != null)
        .Select(s => $"{s.SlotSkill.SkillName} (icon {(s.SkillIcon.enabled ? s.SkillIcon.sprite?.name : "none")})"))));

Console.WriteLine("[example] P2 aims with the right stick, straight up");
pad2.rightStick.Set(new Vector2(0f, 1f));
StandInGame.Frames(2);
var aim = GameObject.Find("CoopCrosshair_P2");
var look = p2.GetComponent<ECM2.Characters.PlayerCharacter>().LookAtTarget;
Console.WriteLine($"[example] P2 at {p2.transform.position} aims at {(look != null ? look.position.ToString() : "(nothing)")}; " +
    $"P2's crosshair is drawn on the screen at {(aim != null ? aim.transform.position.ToString() : "(nowhere)")}");
// The stick goes back to rest so no aim carries into the later steps.
pad2.rightStick.Set(Vector2.zero);

Console.WriteLine("[example] the map spawns lords");
var lords = StandInGame.SpawnLords("BossNameGolem", "BossNameHydra", "BossNameWraith");
Console.WriteLine($"[example] lords spawned at: {string.Join(", ", lords.SpawnPoints)}");

Console.WriteLine("[example] P2 walks 30 m east; the game spawns two wave enemies near P1");
p2.transform.position = new Vector3(30f, 0f, 0f);
var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 12f));
StandInGame.SpawnEnemy(new Vector3(0f, 0f, 12f));
StandInGame.Frames(1);
Console.WriteLine($"[example] enemies in the scene, the plug-in's copies included: {string.Join(", ", StandInGame.Enemies().Select(e => e.transform.position))}");

Console.WriteLine("[example] P1 hits a wave enemy for 100, P2 hits it for 10 (P2's damage number)");
enemy.transform.position = new Vector3(0f, 0f, 12f);
// Hit returns the change in the target's health, so it is negated to print the loss with at most
// two decimals: a return of -112.5 prints 112.5.
Console.WriteLine($"[example] the wave enemy lost {-StandInGame.Hit(p1, enemy, 100f):0.##} health (tougher in co-op)");
var number = StandInGame.HitWithNumber(p2, enemy, 10f, false);
StandInGame.Frames(1);
Console.WriteLine($"[example] P2's number '{number.text}' is drawn in {number.fontSharedMaterial.GetColor("_FaceColor")}");

Console.WriteLine("[example] P2 steps onto an interaction circle");
// The circle and P2's new spot are the same point, (30, 0, 5), and two frames pass before the
// circle's holder is read.
var circle = StandInGame.Circle(new Vector3(30f, 0f, 5f));
p2.transform.position = new Vector3(30f, 0f, 5f);
StandInGame.Frames(2);
Console.WriteLine($"[example] the circle is held by {(circle.InteractingEntity != null ? circle.InteractingEntity.name : "nobody")}");
var playerIcons = MinimapManager._activeMinimap.MinimapIconHolderPlayerPriority;
foreach (var window in new[] { "Minimap_1", "Minimap_2" })
{
    var copies = GameObject.Find(window)?.GetComponentsInChildren<MinimapItemReferences>() ?? Array.Empty<MinimapItemReferences>();
    // Unity's (Clone) suffix is cut off before the lookup, so a copy named Icon(Clone) matches the
    // holder's child Icon. A window that cannot be found gives an empty array and prints 0.
    Console.WriteLine($"[example] {window} shows {copies.Count(c => playerIcons.Find(c.name.Replace("(Clone)", "")) != null)} of the players' {playerIcons.childCount} icons");
}

Console.WriteLine("[example] P1 opens the big map, then closes it");
StandInGame.ExpandMap(true);
StandInGame.Frames(2);
Console.WriteLine($"[example] the big map's opacity: {MinimapManager._activeMinimap.CanvasGroup.alpha:0.##}");
StandInGame.ExpandMap(false);
StandInGame.Frames(2);

Console.WriteLine("[example] P2 walks back; P1 casts Fireball (a 5 s buff)");
// P2 gets a frame at (3, 0, 0) before P1's cast, while P2's buffs are read straight after the cast
// with no frame between.
p2.transform.position = new Vector3(3f, 0f, 0f);
StandInGame.Frames(1);
p1._skillCaster.CastSkillAtTarget(p1._playerSkillSlots.Slots[0], null);
Console.WriteLine($"[example] buffs on P2: {p2.BuffStatus.Reference.Applied}");

Console.WriteLine("[example] P2 picks up 40 XP; P2 has a third skill slot and one more option card");
// The third skill and the extra card are set before the XP pickup, so they are in place when it is
// handled.
StandInGame.GiveSkills(p2, "Frost");
p2._inventory.InventoryData.PowerUpSlotChange = 1;
StandInGame.PickUpXp(p2, 40f);
StandInGame.Seconds(0.5f);
Console.WriteLine($"[example] P1 level {p1._experience.Level}, P2 level {p2._experience.Level}, " +
    $"level-up picks queued {GameManagerUtil.GameplayUIManager.LevelUpPanel.PowerUpRequests.Count}");
StandInGame.SetUpLevelUp();
// Both counts come from this one panel, read before P1's pick and again after it, so the second
// line shows the panel as left for P2.
var panel = GameManagerUtil.GameplayUIManager.LevelUpPanel;
Console.WriteLine($"[example] P1's pick: {panel.Items.Count} cards, {panel.ReplaceableSkillItems.Count} replace items");
StandInGame.PickCard("Fire");
Console.WriteLine($"[example] P2's pick: {panel.Items.Count} cards, {panel.ReplaceableSkillItems.Count} replace items");
StandInGame.PickCard("Ice");
StandInGame.Seconds(1.2f);

Console.WriteLine("[example] the config's Testing.TestSoulstoneSwitchSeconds is set to 10 for a moment");
// The old value is kept and written back, so the run ends with the setting as it found it.
var soulstoneSwitch = StandInGame.Setting<int>("Testing", "TestSoulstoneSwitchSeconds");
int switchWas = soulstoneSwitch.Value;
soulstoneSwitch.Value = 10;
StandInGame.Frames(2);
soulstoneSwitch.Value = switchWas;
StandInGame.Frames(2);

Console.WriteLine("[example] the enemy hits P2 for 30, then for 200");
StandInGame.Hit(enemy, p2, 30f);
Console.WriteLine($"[example] P2 health {p2._health.CurrentHealth:0}");
StandInGame.Hit(enemy, p2, 200f);
StandInGame.Seconds(1f);
Console.WriteLine($"[example] P2 is down; the revive zone {(GameObject.Find("CoopReviveZone") is GameObject zone ? "stands at " + zone.transform.position : "is missing")}");
Console.WriteLine("[example] done");
return 0;
