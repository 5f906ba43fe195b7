// The host's part, as BepInEx's loader and the game would play it, on the stand-ins (see
// StandInGame): load the plug-in, the main menu, two pads joining on the Co-op screen, a match, and a
// few things happening in it. The plug-in's log goes to the console.
using System;
using Example;
using UnityEngine;

StandInGame.LoadPlugin(System.IO.Path.Combine(AppContext.BaseDirectory, "BepInEx"));

Console.WriteLine("[example] main menu");
StandInGame.MainMenu();
StandInGame.Seconds(1f);

Console.WriteLine("[example] two pads join on the Co-op screen; P1's START confirms");
var pad1 = StandInGame.AddPad();
var pad2 = StandInGame.AddPad();
StandInGame.JoinOnCoopScreen(pad1, pad2);

Console.WriteLine("[example] the match starts");
var p1 = StandInGame.StartMatch();
StandInGame.WaitForPlayers(2);
var p2 = StandInGame.Player(2);
Console.WriteLine($"[example] players in the match: {string.Join(", ", StandInGame.Players().ConvertAll(e => e.name))}");
StandInGame.Seconds(10f);

Console.WriteLine("[example] the game spawns one wave enemy");
var enemy = StandInGame.SpawnEnemy(new Vector3(0f, 0f, 12f));
StandInGame.Frames(1);
Console.WriteLine($"[example] enemies in the scene: {StandInGame.Enemies().Count}");

Console.WriteLine("[example] P2 picks up 40 XP");
StandInGame.PickUpXp(p2, 40f);
StandInGame.Seconds(0.5f);
Console.WriteLine($"[example] P1 level {p1._experience.Level}, P2 level {p2._experience.Level}, " +
    $"level-up picks queued {GameManagerUtil.GameplayUIManager.LevelUpPanel.PowerUpRequests.Count}");

Console.WriteLine("[example] P1 hits the enemy for 100");
Console.WriteLine($"[example] the enemy lost {-StandInGame.Hit(p1, enemy, 100f):0.##} health");
Console.WriteLine("[example] the enemy hits P2 for 30, then for 200");
StandInGame.Hit(enemy, p2, 30f);
Console.WriteLine($"[example] P2 health {p2._health.CurrentHealth:0}");
StandInGame.Hit(enemy, p2, 200f);
StandInGame.Seconds(1f);
Console.WriteLine("[example] done");
