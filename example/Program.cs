// The host's part, as BepInEx's loader and the game would play it, on the stand-ins.
using System;
using UnityEngine;

Console.WriteLine("[example] stand-in game: main menu");
SceneManagement_LoadMainMenu();
for (int i = 0; i < 60; i++) EngineLoop.Frame();
Console.WriteLine("[example] done");

static void SceneManagement_LoadMainMenu() => UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
