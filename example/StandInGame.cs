// The host's part on the stand-ins, shared by the example and the tests: what BepInEx's loader does
// (make the Plugin, call Load) and what the game itself would do (its boot, the title screen, the
// match with P1, its per-frame rules, an enemy spawn, XP, hits). Everything the plug-in does is left
// to the plug-in: it is only reached through the game methods it patches and the input it reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example
{
    public static class StandInGame
    {
        public const string MenuScene = "MainMenu";
        public const string MapId = "StandInMap";
        public const float Frame = 1f / 60f;

        /// <summary>The plug-in as BepInEx's loader made it; null until <see cref="LoadPlugin"/>.</summary>
        public static SoulstoneCoop.Plugin Plugin { get; private set; }

        /// <summary>The heroes' prefab (the game's player prefab) and a regular enemy's.</summary>
        public static Entity HeroPrefab { get; private set; }
        public static Entity EnemyPrefab { get; private set; }

        /// <summary>The title screen of the menu scene loaded last.</summary>
        public static SplashScreenPanel Splash { get; private set; }

        /// <summary>P1 as the game spawned it at the match start.</summary>
        public static Entity P1 { get; private set; }

        private static EntityByEnemyPrefabData _enemyData;
        private static GameObject _assets;

        // ---- BepInEx's loader ------------------------------------------------------------------

        /// <summary>
        /// Plays BepInEx's IL2CPP loader once per process: the BepInEx folder (config/ under it), then
        /// the plug-in's instance and its Load, before any game code runs.
        /// </summary>
        public static SoulstoneCoop.Plugin LoadPlugin(string bepInExRoot)
        {
            if (Plugin != null) return Plugin;
            Directory.CreateDirectory(bepInExRoot);
            BepInEx.Paths.BepInExRootPath = bepInExRoot;
            Plugin = new SoulstoneCoop.Plugin();
            Plugin.Load();
            Boot();
            return Plugin;
        }

        // ---- The game's boot: what lives across scenes ------------------------------------------

        private static void Boot()
        {
            SceneManager.Register(MenuScene, MapId);

            var loop = new GameObject("GameLoop");
            UnityEngine.Object.DontDestroyOnLoad(loop);
            loop.AddComponent<GameLoop>();

            var ui = new GameObject("MainUIManager");
            UnityEngine.Object.DontDestroyOnLoad(ui);
            var input = ui.AddComponent<InputManager>();
            input.UIMap = new InputActionMap("UI");
            input.UIMap.AddAction("Submit", InputActionType.Button, "<Gamepad>/buttonSouth");
            input.UIMap.AddAction("Cancel", InputActionType.Button, "<Gamepad>/buttonEast");
            input.UIMap.Enable();
            input.GameplayMap = new InputActionMap("Gameplay");
            ui.AddComponent<MainUIManager>().InputManager = input;

            // The save: the selected hero with its weapon and skin.
            var hero = CharactersType.Minotaur;
            var weapons = new PlayerProfileSelectedWeaponPerCharacter();
            weapons.WeaponPerCharacter.Add(new PlayerProfileSelectedWeaponPerCharacter.WeaponByCharacter { CharacterId = hero, WeaponId = "Axe" });
            var skins = new PlayerProfileSelectedSkinPerCharacter();
            skins.SkinsPerCharacter.Add(new PlayerProfileSelectedSkinPerCharacter.SkinsByCharacter { CharacterId = hero, CharacterSkinId = "MinotaurDefault" });
            Global.PlayerProfile = new PlayerProfile
            {
                SelectedCharacter = new PlayerProfileSelectedCharacter { CharacterId = hero.ToString(), CharacterIdAsEnum = hero },
                SelectedWeaponPerCharacter = weapons,
                SelectedSkinPerCharacter = skins,
            };
            var skin = ScriptableObject.CreateInstance<CharacterSkinData>();
            skin.CharacterSkinID = "MinotaurDefault";
            var skinCollection = ScriptableObject.CreateInstance<CharacterSkinCollectionSO>();
            skinCollection.SkinsByCharacter[hero] = new Il2CppSystem.Collections.Generic.List<CharacterSkinData>();
            skinCollection.SkinsByCharacter[hero].Add(skin);
            Global.CharacterSkinCollection = skinCollection;

            // Prefabs are assets: kept under an inactive holder, so they are never part of a scene;
            // a copy of one is a live object of its own.
            _assets = new GameObject("Assets");
            UnityEngine.Object.DontDestroyOnLoad(_assets);
            _assets.SetActive(false);
            HeroPrefab = MakeUnit("Hero", Team.Player, 100f, player: true);
            EnemyPrefab = MakeUnit("Skeleton", Team.Enemy, 100f, player: false);
            AutomatedTestsUtils.PlayerPrefab = HeroPrefab;
            _enemyData = new EntityByEnemyPrefabData { Prefab = EnemyPrefab, Tier = 1 };
        }

        private static Entity MakeUnit(string name, Team team, float health, bool player)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_assets.transform, false);
            go.layer = player ? 8 : 9;
            var e = go.AddComponent<Entity>();
            e.EntityName = name;
            e._isPlayer = player;
            go.AddComponent<TeamComponent>().Team = team;
            go.AddComponent<StatsComponent>().Stats = new Stats { MaxHealth = health };
            var h = go.AddComponent<HealthComponent>();
            h.Entity = e;
            h.CurrentHealth = health;
            if (player)
            {
                var xp = go.AddComponent<ExperienceComponent>();
                xp.Entity = e;
                xp.SetLevelAndExperience(1, 0f, 10f);
                go.AddComponent<InventoryComponent>().InventoryData = new InventoryData();
                go.AddComponent<ECM2.Characters.PlayerCharacter>().Entity = e;
            }
            return e;
        }

        // ---- Frames ----------------------------------------------------------------------------

        /// <summary>Runs this many frames of the game.</summary>
        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.Frame(Frame);
        }

        /// <summary>Runs the game for this many seconds.</summary>
        public static void Seconds(float seconds) => Frames(Math.Max(1, (int)Math.Ceiling(seconds / Frame)));

        // ---- Input devices ---------------------------------------------------------------------

        /// <summary>Plugs in a gamepad (it takes the next index in Gamepad.all).</summary>
        public static Gamepad AddPad() => InputSystem.AddDevice<Gamepad>();

        /// <summary>Presses a button for one frame and lets it go on the next.</summary>
        public static void Press(ButtonControl button)
        {
            button.SetPressed(true);
            Frames(1);
            button.SetPressed(false);
            Frames(1);
        }

        /// <summary>A mouse click on a UI button, as the event system hands it on.</summary>
        public static void Click(GameObject target)
        {
            var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            foreach (var handler in target.GetComponents<IPointerClickHandler>()) handler.OnPointerClick(data);
        }

        // ---- The main menu ---------------------------------------------------------------------

        /// <summary>
        /// Loads the menu scene as the game builds it: an event system and the title screen (Start
        /// game, Options, Credits, Quit in a column, with their cursor targets), then opens the title.
        /// </summary>
        public static SplashScreenPanel MainMenu()
        {
            EndMatch();
            SceneManager.LoadScene(MenuScene);

            var es = new GameObject("EventSystem");
            es.AddComponent<EventSystem>();

            var canvasGo = new GameObject("Canvas");
            canvasGo.AddComponent<RectTransform>();
            canvasGo.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var splash = canvasGo.AddComponent<SplashScreenPanel>();
            var column = new GameObject("Buttons");
            column.AddComponent<RectTransform>().SetParent(canvasGo.transform, false);

            SplashMenuSelectionState Item(string name, string label, float y)
            {
                var go = new GameObject(name);
                var rt = go.AddComponent<RectTransform>();
                rt.SetParent(column.transform, false);
                rt.sizeDelta = new Vector2(400f, 70f);
                rt.localPosition = new Vector3(0f, y, 0f);
                go.AddComponent<CanvasGroup>().alpha = 1f;
                go.AddComponent<Button>();
                var state = go.AddComponent<SplashMenuSelectionState>();
                state.CursorTargetPosition = new Vector2(-240f, y);
                var text = new GameObject("Text");
                text.AddComponent<RectTransform>().SetParent(go.transform, false);
                text.AddComponent<TextMeshProUGUI>().text = label;
                return state;
            }

            splash.StartGameButton = Item("StartGame", "Start game", 0f);
            splash.OptionsButton = Item("Options", "Options", -80f);
            splash.CreditsButton = Item("Credits", "Credits", -160f);
            splash.QuitButton = Item("Quit", "Quit", -240f);
            var indicator = new GameObject("SelectedItemIndicator");
            splash.SelectedItemIndicator = indicator.AddComponent<RectTransform>();
            splash.SelectedItemIndicator.SetParent(canvasGo.transform, false);

            Splash = splash;
            splash.Open();
            EventSystem.current?.SetSelectedGameObject(splash.StartGameButton.gameObject);
            Frames(1);
            return splash;
        }

        /// <summary>The title screen's Co-op button (the plug-in's copy of Options), once it is there.</summary>
        public static GameObject CoopButton =>
            Splash != null && Splash.OptionsButton != null && Splash.OptionsButton.transform.parent != null
                ? Splash.OptionsButton.transform.parent.Find("CoopButton")?.gameObject
                : null;

        /// <summary>Clicks the Co-op button and waits out the screen's guard against the opening press.</summary>
        public static void OpenCoopScreen()
        {
            for (int i = 0; i < 60 && CoopButton == null; i++) Frames(1);
            if (CoopButton == null) throw new InvalidOperationException("The title screen has no Co-op button.");
            Click(CoopButton);
            Seconds(0.3f);
        }

        /// <summary>
        /// On the Co-op screen each pad in turn presses A (one press per frame, in order: the first one
        /// is P1), then P1's pad presses START to confirm and close the screen.
        /// </summary>
        public static void JoinOnCoopScreen(params Gamepad[] pads)
        {
            OpenCoopScreen();
            foreach (var pad in pads) Press(pad.buttonSouth);
            Press(pads[0].startButton);
        }

        // ---- The match -------------------------------------------------------------------------

        /// <summary>
        /// The game's part of a match start: loads the map, spawns P1 from the player prefab and
        /// registers it, sets up the match state (game manager, game data, the player list with P1, the
        /// gameplay interface with its level-up panel, the camera), then calls the game's
        /// GameManagerUtil.StartMatch and runs a few frames.
        /// </summary>
        public static Entity StartMatch(string mapId = MapId)
        {
            EndMatch();
            SceneManager.LoadScene(mapId);
            Time.timeScale = 1f;

            var camGo = new GameObject("PlayerCamera");
            var cam = camGo.AddComponent<Camera>();
            camGo.transform.rotation = Quaternion.Euler(50f, 0f, 0f);
            camGo.transform.position = new Vector3(0f, 15f, -12f);
            var cameraController = camGo.AddComponent<PlayerCameraController>();
            cameraController.Camera = cam;

            var uiGo = new GameObject("GameplayUI");
            var ui = uiGo.AddComponent<GameplayUIManager>();
            ui.LevelUpPanel = uiGo.AddComponent<LevelUpPanelManager>();

            var p1 = UnityEngine.Object.Instantiate(HeroPrefab, Vector3.zero, Quaternion.identity);
            p1.gameObject.name = "Player1";
            p1.Setup();
            EntityRegistry.RegisterEntity(p1);
            foreach (var col in p1.GetComponentsInChildren<Collider>(true))
                EntityRegistry.RegisterEntityByColliderInstanceId(col.GetInstanceID(), p1);
            p1.GetComponent<ECM2.Characters.PlayerCharacter>()?.Setup();
            cameraController.Target = p1.transform;
            ui.LevelUpPanel.PlayerEntity = p1;
            ui.Setup(p1, cam);

            var data = new GameData();
            data.Players.Add(p1);
            GameManagerUtil.GameData = data;
            GameManagerUtil.PlayerEntity = p1;
            GameManagerUtil.PlayerEntities = new Il2CppSystem.Collections.Generic.List<Entity>();
            GameManagerUtil.PlayerEntities.Add(p1);
            GameManagerUtil.GameplayUIManager = ui;
            GameManagerUtil.PlayerCamera = cameraController;
            GameManagerUtil.CombatActive = true;
            GameManagerUtil.HasGameManager = true;
            P1 = p1;

            new GameObject("MatchRules").AddComponent<StandInRules>();

            GameManagerUtil.StartMatch(mapId);
            Seconds(0.5f);
            return p1;
        }

        /// <summary>The game's end of a match: the game manager goes, and with it the match's lists.</summary>
        public static void EndMatch()
        {
            if (!GameManagerUtil.HasGameManager && P1 == null) return;
            GameManagerUtil.UnsetGameManager();
            GameManagerUtil.CombatActive = false;
            GameManagerUtil.PlayerEntity = null;
            GameManagerUtil.PlayerEntities = new Il2CppSystem.Collections.Generic.List<Entity>();
            GameManagerUtil.GameData = null;
            GameManagerUtil.GameplayUIManager = null;
            GameManagerUtil.PlayerCamera = null;
            EntityRegistry.AllEntities.Clear();
            P1 = null;
        }

        /// <summary>The match's players, P1 first, as the game lists them.</summary>
        public static List<Entity> Players()
        {
            var list = new List<Entity>();
            var players = GameManagerUtil.PlayerEntities;
            for (int i = 0; players != null && i < players.Count; i++) list.Add(players[i]);
            return list;
        }

        /// <summary>The player named PlayerN (P2 is "Player2"), or null.</summary>
        public static Entity Player(int number) =>
            number == 1 ? P1 : Players().FirstOrDefault(e => e != null && e.gameObject.name == "Player" + number);

        /// <summary>Runs frames until the game lists this many players, at most the given seconds.</summary>
        public static bool WaitForPlayers(int count, float seconds = 2f)
        {
            for (float t = 0; t < seconds && Players().Count < count; t += Frame) Frames(1);
            return Players().Count >= count;
        }

        // ---- What happens in a match -----------------------------------------------------------

        /// <summary>A wave spawns one regular enemy through the game's spawn; the game registers it.</summary>
        public static Entity SpawnEnemy(Vector3 position)
        {
            var enemy = EnemyPrefabsUtil.SpawnEnemyEntity(_enemyData, 0f, false, position);
            if (enemy != null)
            {
                enemy.Setup();
                EntityRegistry.RegisterEntity(enemy);
            }
            return enemy;
        }

        /// <summary>The live enemies in the scene.</summary>
        public static List<Entity> Enemies() =>
            UnityEngine.Object.FindObjectsOfType<Entity>().Where(e => e.GetComponent<TeamComponent>()?.Team == Team.Enemy).ToList();

        /// <summary>A hero picks up an XP crystal of this value: the game adds it to the hero's experience.</summary>
        public static void PickUpXp(Entity hero, float experience) => hero._experience.AddExperience(experience);

        /// <summary>A hit, through the game's health change; returns the change that took effect.</summary>
        public static float Hit(Entity attacker, Entity target, float damage)
        {
            UnitUtil.ChangeEntityHealth(attacker, target, -damage, true, out float effective, out _, out _);
            return effective;
        }
    }

    /// <summary>
    /// The game's per-frame match rules that the stand-ins lack: the crystal pickup pass, and each
    /// experience component taking its gains, levelling up past the requirement; a level of the
    /// game's player queues a level-up pick and opens the level-up panel.
    /// </summary>
    public class StandInRules : MonoBehaviour
    {
        private void Update()
        {
            if (!GameManagerUtil.HasGameManager) return;
            XpDropper.OnUpdate();
            HealthComponent.UpdateAll();
            foreach (var xp in FindObjectsOfType<ExperienceComponent>())
            {
                if (xp._experienceToAdd <= 0f) continue;
                xp.GetLevelExperienceAndRequirement(out int level, out float experience, out float required);
                experience += xp._experienceToAdd;
                xp._experienceToAdd = 0f;
                while (required > 0f && experience >= required)
                {
                    experience -= required;
                    level++;
                    required += 10f;
                    var panel = GameManagerUtil.GameplayUIManager?.LevelUpPanel;
                    if (panel != null && xp.Entity != null && xp.Entity == GameManagerUtil.PlayerEntity)
                    {
                        xp.SetLevelAndExperience(level, experience, required);
                        panel.PowerUpRequests.Add(new PowerUpRequest(level, PowerUpSpecialSource.Levelup, true, true));
                        panel.OpenPopup();
                    }
                }
                xp.SetLevelAndExperience(level, experience, required);
            }
        }
    }
}
