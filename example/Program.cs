// The host's part, as BepInEx's loader and the game would play it, on the stand-ins.
using System;
using UnityEngine;

BepInEx.Paths.BepInExRootPath = System.IO.Path.Combine(AppContext.BaseDirectory, "BepInEx");
var plugin = new SoulstoneCoop.Plugin();
plugin.Load();
UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
new GameObject("GameLoop").AddComponent<GameLoop>();
for (int i = 0; i < 60; i++) EngineLoop.Frame();
Console.WriteLine("[example] done");
