// The host's part on the stand-ins, shared by the example and the tests: what BepInEx's loader does
// (make the Plugin, call Load) and what the game itself would do (its boot, the title screen and its
// pages, the match with P1, its interface, its per-frame rules, an enemy or lord spawn, XP, hits,
// level-up picks; Steam, the map's data and frames at the wall clock's pace for two processes).
// Everything the plug-in does is left to the plug-in: it is only reached through the game methods it
// patches and the input it reads.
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
        /// <summary>The menu scene under the game's own name (MenuManager.SurvivorsSceneName), which line B waits for.</summary>
        public const string SurvivorsMenuScene = "Menu-Survivors";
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
            input.PlayerInput = ui.AddComponent<PlayerInput>();
            // The button icons of the game's pads: one icon set, a sprite per input action.
            var buttons = new GamepadInputSprites();
            foreach (var action in new[] { "Submit", "Cancel", "Skip" })
                buttons.SpritePerAction[action] = Picture("gamepad_" + action, Color.white);
            input.GamepadInputSprites = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GamepadInputSprites>(new[] { buttons });
            ui.AddComponent<MainUIManager>().InputManager = input;

            // Unity's built-in shaders, which every game has.
            new Shader { name = "UI/Default" };
            new Shader { name = "Sprites/Default" };

            // The player's options and the save utility with its provider (where the saves live).
            Global.GamePreferences = new GamePreferences { MinimapOpacity = 1f };
            var provider = new StandalonePlayerDataProvider();
            provider.Init();
            PlayerDataUtil.Default = new PlayerDataUtil { Provider = provider };

            // The save: the selected hero, unlocked, with its weapon and skin.
            var hero = CharactersType.Minotaur;
            var unlocked = new PlayerProfileUnlockedCharacters();
            unlocked.UnlockedCharacterIds.Add(CharactersTypeNames.GetStringId(hero));
            unlocked.UnlockedCharacterIdsEnums.Add(hero);
            var weapons = new PlayerProfileSelectedWeaponPerCharacter();
            weapons.WeaponPerCharacter.Add(new PlayerProfileSelectedWeaponPerCharacter.WeaponByCharacter { CharacterId = hero, WeaponId = "Axe" });
            var skins = new PlayerProfileSelectedSkinPerCharacter();
            skins.SkinsPerCharacter.Add(new PlayerProfileSelectedSkinPerCharacter.SkinsByCharacter { CharacterId = hero, CharacterSkinId = "MinotaurDefault" });
            Global.PlayerProfile = new PlayerProfile
            {
                SelectedCharacter = new PlayerProfileSelectedCharacter { CharacterId = hero.ToString(), CharacterIdAsEnum = hero },
                UnlockedCharacters = unlocked,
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
            // The map's task (an altar: kill the elites of its group, five skeletons, inside its
            // player barrier), loaded by its address.
            var altar = new GameObject("EliteAltar");
            altar.transform.SetParent(_assets.transform, false);
            var task = altar.AddComponent<MapKillElitesInAreaTask>();
            task.UsePlayerBarrier = true;
            task.PlayerBarrierPrefab = PlayerBarrier(Vector3.zero, 10f);
            task.PlayerBarrierPrefab.transform.SetParent(_assets.transform, false);
            task._possibleEliteGroupsCachedData.Add(new MapKillElitesInAreaTask.EliteGroupCachedData
            {
                PrefabAddresses = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray(Enumerable.Repeat(EnemyAddress, 5).ToArray()),
                PrefabDataIndex = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(new int[5]),
            });
            Resources.Add(TaskAddress, altar);
            _enemyData = new EntityByEnemyPrefabData { Prefab = EnemyPrefab, Tier = 1 };
            GameAssets();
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

        // ---- The game's assets: heroes' models, skills --------------------------------------------

        /// <summary>The skills the game's heroes cast here, by name.</summary>
        private static readonly string[] SkillNames = { "Fireball", "Arrow", "Shield", "Frost" };

        /// <summary>
        /// The game's assets: in its Resources folder, each hero's model under its default skin
        /// ("Characters/SKIN", with a collider), each skill's prefab ("Skill-Prefabs/NAME", a skill
        /// of that name) and icon ("PowerUpIcons/NAME"; and the placeholder); the heroes' prefab
        /// carries a hero's model and its dash effect (its afterimage prefab, a mesh, and the
        /// effect's numbers).
        /// </summary>
        private static void GameAssets()
        {
            var animator = new RuntimeAnimatorController { name = "HeroAnimator" };
            foreach (var (name, type) in new[] { ("ForwardMovement", AnimatorControllerParameterType.Float), ("SidewaysMovement", AnimatorControllerParameterType.Float),
                                                 ("OnGround", AnimatorControllerParameterType.Bool), ("Dash", AnimatorControllerParameterType.Bool) })
                animator.AddParameter(new AnimatorControllerParameter { name = name, type = type });
            animator.AddLayer("Base Layer", new[] { "Locomotion", "Dash" }.Concat(SkillNames).ToArray());

            foreach (CharactersType hero in Enum.GetValues(typeof(CharactersType)))
            {
                var model = CharacterModel(hero + "Default", _assets.transform, animator);
                model.gameObject.AddComponent<BoxCollider>();
                Resources.Add("Characters/" + model.name, model.gameObject);
            }
            CharacterModel("Model", HeroPrefab.transform, animator);

            var image = new GameObject("DashImage");
            image.transform.SetParent(_assets.transform, false);
            image.AddComponent<MeshFilter>();
            image.AddComponent<MeshRenderer>();
            var dash = HeroPrefab.gameObject.AddComponent<DashEffect>();
            dash.DashEffectPrefab = image;
            dash.TimeBetweenImages = 0.05f;
            dash.FadeSpeed = 0.3f;
            dash.PoolSize = 6;
            dash.ColorProperty = "_Color";
            dash.FadeProperty = "_Fade";

            foreach (var name in SkillNames)
            {
                var skill = new GameObject(name);
                skill.transform.SetParent(_assets.transform, false);
                skill.AddComponent<Skill>().SkillName = name;
                Resources.Add("Skill-Prefabs/" + name, skill);
                Resources.Add("PowerUpIcons/" + name, Picture("icon_" + name, Color.white));
            }
            Resources.Add("PowerUpIcons/Placeholder", Picture("icon_placeholder", Color.gray));
        }

        /// <summary>A picture of the game's: an 8x8 sprite of one colour, by name.</summary>
        internal static Sprite Picture(string name, Color color)
        {
            var tex = new Texture2D(8, 8) { name = name };
            tex.SetPixels(Enumerable.Repeat(color, 64).ToArray());
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        /// <summary>A hero's model: its references, a rig with the heroes' animator, and under it a skinned body 2 m tall.</summary>
        private static PlayerPrefabReferences CharacterModel(string name, Transform parent, RuntimeAnimatorController animator)
        {
            var model = new GameObject(name);
            model.transform.SetParent(parent, false);
            var refs = model.AddComponent<PlayerPrefabReferences>();
            var rig = new GameObject("Rig");
            rig.transform.SetParent(model.transform, false);
            rig.AddComponent<Animator>().runtimeAnimatorController = animator;
            var body = new GameObject("Body");
            body.transform.SetParent(rig.transform, false);
            var mesh = new Mesh
            {
                vertices = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(new[] { Vector3.zero, new Vector3(0f, 2f, 0f), new Vector3(0.5f, 1f, 0f) }),
                triangles = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(new[] { 0, 1, 2 }),
            };
            mesh.RecalculateBounds();
            body.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
            return refs;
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
        /// Loads the menu scene (of that name) as the game builds it: an event system and the title
        /// screen (Start game, Options, Credits, Quit in a column, with their cursor targets), then
        /// opens the title.
        /// </summary>
        public static SplashScreenPanel MainMenu(string scene = MenuScene)
        {
            EndMatch();
            SceneManager.LoadScene(scene);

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
        /// gameplay interface with its level-up panel, the camera and what it turns around, the map's
        /// task spawner), then calls the game's
        /// GameManagerUtil.StartMatch and runs a few frames.
        /// </summary>
        public static Entity StartMatch(string mapId = MapId)
        {
            EndMatch();
            SceneManager.LoadScene(mapId);
            Time.timeScale = 1f;

            var camGo = new GameObject("PlayerCamera");
            camGo.tag = "MainCamera";
            var cam = camGo.AddComponent<Camera>();
            camGo.transform.rotation = Quaternion.Euler(50f, 0f, 0f);
            camGo.transform.position = new Vector3(0f, 15f, -12f);
            var cameraController = camGo.AddComponent<PlayerCameraController>();
            cameraController.Camera = cam;
            var pivot = new GameObject("CameraPivot");
            pivot.AddComponent<SpriteRenderer>();
            cameraController.RotationTarget = pivot.transform;

            var uiGo = new GameObject("GameplayUI");
            var ui = uiGo.AddComponent<GameplayUIManager>();
            ui.LevelUpPanel = uiGo.AddComponent<LevelUpPanelManager>();
            LevelUpPopup(ui.LevelUpPanel);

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
            new GameObject("MapTaskSpawner").AddComponent<GameManagerMapTaskSpawnerComponent>().Setup();
            camGo.AddComponent<CameraRules>();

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

        /// <summary>The address of the map's task.</summary>
        public const string TaskAddress = "Tasks/EliteAltar";

        /// <summary>The map's task spawner starts the map's task through its loader; returns the task.</summary>
        public static MapTask StartTask()
        {
            var spawner = UnityEngine.Object.FindObjectOfType<GameManagerMapTaskSpawnerComponent>();
            spawner.StartCoroutine(spawner.SpawnTask(TaskAddress));
            return UnityEngine.Object.FindObjectsOfType<MapTask>().Last();
        }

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

        /// <summary>The plug-in's config entry of that section and key, as a config manager finds it.</summary>
        public static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string section, string key) =>
            Plugin.Config.Bind(section, key, default(T), "");

        // ---- The match's interface ------------------------------------------------------------

        /// <summary>
        /// The game's match interface, filled into the match's GameplayUIManager: an overlay canvas
        /// (1920x1080) with the gameplay panel (P1's bottom bar: health, six skill slots and the rune
        /// slot, dash, Death Guard, the unique-skill holder and the level row; the dash charge panel;
        /// the screen crosshair), the power-up panel's side pieces, the pending level-ups indicator,
        /// the world-space panels of overhead health bars and combat numbers with their camera, the
        /// level-up panel's option cards and skill replace items, and the minimap with its three icon
        /// holders. Each frame the interface gives a new overhead bar its picture, draws new minimap
        /// icons in their holders and updates its panels.
        /// </summary>
        public static void MatchInterface()
        {
            var ui = GameManagerUtil.GameplayUIManager;
            var canvas = new GameObject("GameplayCanvas");
            canvas.AddComponent<RectTransform>().sizeDelta = new Vector2(1920f, 1080f);
            canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var gpm = Rect("GameplayPanel", canvas.transform, Vector2.zero, new Vector2(1920f, 1080f)).gameObject.AddComponent<GameplayPanelManager>();
            ui.GameplayPanel = gpm;

            var bottom = Rect("Bottom-Holder", gpm.transform, Vector2.zero, new Vector2(1920f, 200f));
            bottom.anchorMin = bottom.anchorMax = new Vector2(0.5f, 0f);
            var holder = Rect("Health-Bar-Holder", bottom, new Vector2(0f, 60f), new Vector2(600f, 60f));
            var frame = Rect("Health-Bar-Frame", holder, Vector2.zero, new Vector2(530f, 40f));
            frame.gameObject.AddComponent<Image>();
            Rect("Health-Bar", frame, Vector2.zero, new Vector2(530f, 30f)).gameObject.AddComponent<Image>();
            Rect("Health-Bar-Green", frame, Vector2.zero, new Vector2(530f, 30f)).gameObject.AddComponent<Image>();
            Rect("Health-Bar-Value", frame, Vector2.zero, new Vector2(100f, 30f)).gameObject.AddComponent<TextMeshProUGUI>();
            Rect("Auto-Aim-Toggle", holder, new Vector2(320f, 0f), new Vector2(40f, 40f));
            var skills = Rect("Skill-Bar-Holder", bottom, new Vector2(0f, 20f), new Vector2(522f, 80f));
            for (int i = 0; i < 7; i++)
            {
                var slot = Rect(i < 6 ? "Skill-Frame-" + (i + 1) : "Skill-Frame-Survivors-Rune", skills, new Vector2(i * 86.09f, 0f), new Vector2(80f, 80f));
                slot.gameObject.AddComponent<Image>();
                var item = slot.gameObject.AddComponent<SkillBarItemReferencesSurvivors>();
                item.SkillIcon = Rect("Icon", slot, Vector2.zero, new Vector2(70f, 70f)).gameObject.AddComponent<Image>();
                item.CooldownFill = Rect("Cooldown", slot, Vector2.zero, new Vector2(70f, 70f)).gameObject.AddComponent<Image>();
            }
            Rect("Skill-Frame-Dash", bottom, new Vector2(400f, 20f), new Vector2(80f, 80f));
            Rect("Skill-Frame-Death-Guard", bottom, new Vector2(-400f, 20f), new Vector2(80f, 80f));
            gpm.AscensionUIContainer = Rect("AscensionUIContainer", bottom, new Vector2(0f, 150f), new Vector2(400f, 100f));
            gpm.SetupUniqueSkillsUI(P1);
            Rect("Level-Frame", bottom, new Vector2(-300f, 110f), new Vector2(60f, 40f));
            Rect("Xp-Bar-Background", bottom, new Vector2(0f, 110f), new Vector2(600f, 20f));

            var dash = Rect("DashChargePanel", gpm.transform, new Vector2(0f, 200f), new Vector2(100f, 20f)).gameObject;
            gpm.DashChargePanel = dash.AddComponent<DashChargePanelReferences>();
            gpm.DashChargePanel.CanvasGroup = dash.AddComponent<CanvasGroup>();
            gpm.DashChargePanel.CanvasGroup.alpha = 1f;
            Rect("DashChargeItem", dash.transform, Vector2.zero, new Vector2(20f, 20f)).gameObject.AddComponent<DashChargeItem>();

            gpm.CrosshairPanel = gpm.gameObject.AddComponent<CrosshairPanelReferences>();
            var crosshair = Rect("Crosshair", canvas.transform, Vector2.zero, new Vector2(64f, 64f));
            crosshair.gameObject.AddComponent<Image>();
            gpm.CrosshairPanel.CrosshairSprite = crosshair;

            var powerUps = Rect("PowerUpPanel", canvas.transform, Vector2.zero, new Vector2(1920f, 1080f));
            ui.PowerUpPanel = powerUps;
            Rect("Rune-Slots", powerUps, new Vector2(800f, 500f), new Vector2(100f, 100f));
            var side = Rect("Collected-Resources-Holder", powerUps, new Vector2(860f, 40f), new Vector2(100f, 100f));
            Rect("Button-Materials-Inventory", side, Vector2.zero, new Vector2(80f, 40f));
            Rect("Button-PowerUps-Inventory", side, new Vector2(0f, 40f), new Vector2(80f, 40f));
            var pending = Rect("Pending-Level-Ups", canvas.transform, new Vector2(960f, 700f), new Vector2(60f, 60f));
            pending.gameObject.AddComponent<Image>();
            Rect("VFX_Glow", pending, Vector2.zero, new Vector2(90f, 90f)).gameObject.AddComponent<Image>();
            ui.LevelUpPanel.SkillPointsLabel = Rect("Count", pending, Vector2.zero, new Vector2(60f, 60f)).gameObject.AddComponent<TextMeshProUGUI>();

            // The level-up panel's four option cards (a button on the card's face) and its row of two
            // skill replace items.
            var panel = ui.LevelUpPanel;
            for (int i = 0; i < 4; i++)
            {
                var card = Rect("Card" + i, canvas.transform, new Vector2(i * 300f, 0f), new Vector2(280f, 400f)).gameObject.AddComponent<LevelUpPanelItem>();
                var face = card.gameObject.AddComponent<Image>();
                face.color = new Color(0.2f, 0.2f, 0.2f, 0.9f);
                card.Button = card.gameObject.AddComponent<Button>();
                card.Button.targetGraphic = face;
                panel.Items.Add(card);
            }
            var row = Rect("ReplaceRow", canvas.transform, Vector2.zero, new Vector2(600f, 100f));
            for (int i = 0; i < 2; i++)
                panel.ReplaceableSkillItems.Add(Rect("ReplaceItem", row, new Vector2(i * 120f, 0f), new Vector2(100f, 100f)).gameObject.AddComponent<LevelUpPanelReplaceableSkillItem>());

            // The world-space panels and the camera that draws them (orthographic, 100 m before them).
            var worldUi = new GameObject("WorldUICamera").AddComponent<Camera>();
            worldUi.transform.position = ui.transform.position + new Vector3(0f, 0f, -100f);
            worldUi.orthographic = true;
            worldUi.orthographicSize = 5.4f;
            var bars = new GameObject("WorldSpaceHealthBars");
            bars.transform.SetParent(ui.transform, false);
            ui.WorldSpaceHealthBarPanel = bars.AddComponent<WorldSpaceOverheadHealthBarPanelManager>();
            ui.WorldSpaceHealthBarPanel.WorldUICamera = worldUi;
            ui.WorldSpaceOverheadCombatTextPanel = new GameObject("CombatTextPanel").AddComponent<WorldSpaceOverheadCombatTextPanelManager>();
            ui.WorldSpaceOverheadCombatTextPanel.Setup(ui.GameplayCamera, worldUi);

            // The minimap panel over a 200-unit map (-100..100 of the world), at the options' opacity:
            // the map image in the corner holder; the centre holder takes it while the map is expanded.
            var minimap = Rect("Minimap", canvas.transform, new Vector2(-800f, 380f), new Vector2(220f, 220f));
            var map = minimap.gameObject.AddComponent<MinimapPanelReferences>();
            map.CanvasGroup = minimap.gameObject.AddComponent<CanvasGroup>();
            map.CanvasGroup.alpha = Global.GamePreferences.MinimapOpacity;
            map.CornerHolder = Rect("Corner", minimap, Vector2.zero, new Vector2(200f, 200f));
            map.CenterHolder = Rect("Center", minimap, Vector2.zero, new Vector2(800f, 800f));
            map.CenterHolder.gameObject.SetActive(false);
            map.MinimapImage = Rect("Map", map.CornerHolder, Vector2.zero, new Vector2(200f, 200f)).gameObject.AddComponent<Image>();
            map.MinimapIconHolderLowPriority = Rect("IconsLow", map.MinimapImage.transform, Vector2.zero, new Vector2(200f, 200f));
            map.MinimapIconHolderHighPriority = Rect("IconsHigh", map.MinimapImage.transform, Vector2.zero, new Vector2(200f, 200f));
            map.MinimapIconHolderPlayerPriority = Rect("IconsPlayers", map.MinimapImage.transform, Vector2.zero, new Vector2(200f, 200f));
            MinimapManager._minWorldPosition = new Vector3(-100f, 0f, -100f);
            MinimapManager._maxWorldPosition = new Vector3(100f, 0f, 100f);
            MinimapManager._activeMinimap = map;

            ui.gameObject.AddComponent<InterfaceRules>();
        }

        /// <summary>The player expands the map (or collapses it): the game moves the map image to the centre holder and back.</summary>
        public static void ExpandMap(bool expanded)
        {
            var map = MinimapManager._activeMinimap;
            map.CenterHolder.gameObject.SetActive(expanded);
            map.MinimapImage.rectTransform.SetParent(expanded ? map.CenterHolder : map.CornerHolder, false);
        }

        /// <summary>A UI rect of this size at this anchored position under the parent.</summary>
        public static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
        {
            var rt = new GameObject(name).AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>
        /// The level-up panel's own overlay canvas (1920x1080) with its popup (and the prompt of its
        /// Skip button), which the game fades in and out through the popup's animation group.
        /// </summary>
        private static void LevelUpPopup(LevelUpPanelManager panel)
        {
            var canvas = new GameObject("LevelUpCanvas");
            canvas.AddComponent<RectTransform>().sizeDelta = new Vector2(1920f, 1080f);
            panel.Canvas = canvas.AddComponent<Canvas>();
            panel.Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            panel.PowerUpAnimation = Rect("PowerUpPopup", canvas.transform, Vector2.zero, new Vector2(1500f, 600f)).gameObject.AddComponent<GameSmithing.UIDeltaTimeAnimationGroup>();
            // The prompt of its Skip button: the button's icon on the device in use.
            var prompt = Rect("SkipPrompt", panel.PowerUpAnimation.transform, new Vector2(0f, -260f), new Vector2(40f, 40f)).gameObject.AddComponent<GamepadSpriteAdjuster>();
            prompt.Image = prompt.gameObject.AddComponent<Image>();
            prompt.Action = "Skip";
        }

        /// <summary>The game's per-frame update of its level-up panel, in a match (GameplayUIManager runs it).</summary>
        public static void LevelUpUpdates() => new GameObject("LevelUpUpdates").AddComponent<LevelUpRules>();

        /// <summary>The game's per-frame update of the heroes' movement controllers (ECM2).</summary>
        public static void CharacterUpdates() => new GameObject("CharacterUpdates").AddComponent<CharacterRules>();

        /// <summary>The game's clock, computed each frame of the match from its pause factors (TimeUtil.SetTime).</summary>
        public static void ClockUpdates() => new GameObject("ClockUpdates").AddComponent<ClockRules>();

        /// <summary>The hero's skill bar holds these skills (a skill's cast gives its caster a 5 s buff).</summary>
        public static Skill[] GiveSkills(Entity hero, params string[] names)
        {
            var slots = hero._playerSkillSlots ?? hero.GetComponent<PlayerSkillSlotsComponent>() ?? hero.gameObject.AddComponent<PlayerSkillSlotsComponent>();
            hero._playerSkillSlots = slots;
            if (!hero.BuffStatus.HasReference)
                hero.BuffStatus = new BuffStatusComponentReference(hero.gameObject.AddComponent<BuffStatusComponent>());
            if (hero._skillCaster == null)
            {
                hero._skillCaster = hero.gameObject.AddComponent<SkillCasterComponent>();
                hero._skillCaster.Entity = hero;
            }
            var given = names.Select(n =>
            {
                var skill = new GameObject(n).AddComponent<Skill>();
                skill.SkillName = n;
                skill.OnCast = caster => caster.BuffStatus.Reference.ApplyBuff((BuffStatusType)1, 5f);
                slots.Slots.Add(skill);
                return skill;
            }).ToArray();
            hero.CacheReferences();
            return given;
        }

        /// <summary>
        /// A hit with its damage number (of that kind): the game's health change, the number it asks its panel for,
        /// and the item the panel shows it with (at the target, in the game's number material and
        /// colour). Returns the number's text.
        /// </summary>
        public static TMP_Text HitWithNumber(Entity attacker, Entity target, float damage, bool critical, CombatTextType kind = CombatTextType.Default)
        {
            var panel = GameManagerUtil.GameplayUIManager.WorldSpaceOverheadCombatTextPanel;
            Hit(attacker, target, damage);
            panel.RequestCombatText(kind, target.transform, critical);
            var item = new GameObject("CombatText").AddComponent<WorldSpaceOverheadCombatTextItemReferences>();
            item.TransformToFollowPosition = target.transform.position + Vector3.up * 2f;
            item.TimeRemaining = 1f;
            var text = new GameObject("Text").AddComponent<TextMeshProUGUI>();
            text.transform.SetParent(item.transform, false);
            var material = new Material((Shader)null) { name = "NumberFont" };
            material.SetColor("_FaceColor", Color.white);
            text.fontSharedMaterial = material;
            text.color = new Color(1f, 0.9f, 0.2f, 0.8f);
            text.text = damage.ToString("0");
            panel.ActiveItems.Add(item);
            return text;
        }

        /// <summary>
        /// A lord spawn of the map's boss spawner (the survivors manager's, made with the map's lord
        /// kinds when missing): the game's SpawnBosses, then its spawn routine. Returns the spawner.
        /// </summary>
        public static BossSpawnProcessor SpawnLords(params string[] kinds)
        {
            var spawner = GameManagerUtil.GameData.SurvivorsGameManager?.BossSpawnDetails ?? LordSpawner(kinds);
            spawner.SpawnBosses(0);
            RunLordSpawn(spawner);
            return spawner;
        }

        /// <summary>A map's survivors manager with its boss spawner and the map's lord kinds, for the match.</summary>
        public static BossSpawnProcessor LordSpawner(params string[] kinds)
        {
            var survivors = new GameObject("SurvivorsGameManager").AddComponent<SurvivorsGameManager>();
            GameManagerUtil.GameData.SurvivorsGameManager = survivors;
            var spawner = new BossSpawnProcessor { SurvivorsGameManager = survivors };
            foreach (var kind in kinds) spawner.BossList.Add(new BossPrefabs { BossNameId = kind });
            survivors.BossSpawnDetails = spawner;
            return spawner;
        }

        /// <summary>The game spawns the queued lords through its spawn routine.</summary>
        public static void RunLordSpawn(BossSpawnProcessor spawner)
        {
            spawner.SurvivorsGameManager.StartCoroutine(spawner.SpawnBossRoutine());
            Frames(10);
        }

        /// <summary>An interaction circle of the map (a 3 s hold, its area a trigger box), updated by the game each frame.</summary>
        public static InteractableOneTimeTrigger Circle(Vector3 at)
        {
            var go = new GameObject("Circle");
            go.transform.position = at;
            var t = go.AddComponent<InteractableOneTimeTrigger>();
            t.InteractionTime = 3f;
            var area = new GameObject("Colliders");
            area.transform.SetParent(go.transform, false);
            var box = area.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(4f, 2f, 4f);
            t.ColliderHolder = area;
            go.AddComponent<CircleRules>();
            return t;
        }

        /// <summary>The game's player barrier around an event: four walls (layer 12) at the radius, lowered.</summary>
        public static CrusadePlayerBarrier PlayerBarrier(Vector3 center, float radius)
        {
            var go = new GameObject("PlayerBarrier");
            go.transform.position = center;
            var holder = new GameObject("Colliders");
            holder.transform.SetParent(go.transform, false);
            foreach (var dir in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
            {
                var w = new GameObject("Wall");
                w.layer = 12;
                w.transform.SetParent(holder.transform, false);
                w.transform.localPosition = dir * radius;
                w.AddComponent<BoxCollider>().size = new Vector3(1f, 3f, 1f);
            }
            holder.SetActive(false);
            var barrier = go.AddComponent<CrusadePlayerBarrier>();
            barrier._colliderHolder = holder;
            return barrier;
        }

        /// <summary>A crusade map's boss gate: its gate trigger and the boss room's trigger, idle, at the gate.</summary>
        public static CrusadeDoorObject CrusadeGate(Vector3 at)
        {
            var go = new GameObject("CrusadeDoor");
            go.transform.position = at;
            var door = go.AddComponent<CrusadeDoorObject>();
            door.DoorTrigger = Trigger("DoorTrigger");
            door.BossRoomTrigger = Trigger("BossRoomTrigger");
            return door;

            InteractableOneTimeTrigger Trigger(string name)
            {
                var t = new GameObject(name).AddComponent<InteractableOneTimeTrigger>();
                t.transform.SetParent(go.transform, false);
                t.State = InteractableTriggerState.IDLE;
                return t;
            }
        }

        /// <summary>The open level-up panel sets up its offers for whoever's pick it is.</summary>
        public static void SetUpLevelUp()
        {
            var panel = GameManagerUtil.GameplayUIManager.LevelUpPanel;
            panel.SetupPopup(panel.IgnoreActiveSkills, false, false);
            // The game cuts the offer to P1's card count (three here): the last card goes.
            panel.AdjustPowerUpSelectableOptions();
            if (panel.Items.Count > 3)
            {
                panel.Items[3].gameObject.SetActive(false);
                panel.Items.RemoveAt(3);
            }
        }

        /// <summary>A card picked: the game takes the front request and sets up the next pick, or closes.</summary>
        public static void PickCard(string id)
        {
            var panel = GameManagerUtil.GameplayUIManager.LevelUpPanel;
            var card = ScriptableObject.CreateInstance<PowerUpData>();
            card.Id = id;
            panel.OnOptionSelected(card);
            panel.PowerUpRequests.RemoveAt(0);
            if (panel.PowerUpRequests.Count > 0) panel.SetupPopup(panel.IgnoreActiveSkills, false, false);
            else panel.OnUpdate(false, false);
        }

        // ---- Online rooms: Steam, the map's data, frames at the wall clock's pace ----------------

        [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetEnv(string name, string value, int overwrite);

        [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "getenv")]
        private static extern IntPtr GetEnv(string name);

        /// <summary>
        /// The Steam stand-in's registry folder (STEAMSTUB_DIR) of this process: the one it was given,
        /// else a folder of its own (the prefix and the process id, under the temp folder), set in the
        /// native environment before anything calls the stand-in and removed when the process ends.
        /// </summary>
        public static string UseOwnSteamDir(string prefix)
        {
            IntPtr given = GetEnv("STEAMSTUB_DIR");
            if (given != IntPtr.Zero && System.Runtime.InteropServices.Marshal.PtrToStringUTF8(given) is { Length: > 0 } dir)
                return dir;
            dir = Path.Combine(Path.GetTempPath(), prefix + Environment.ProcessId);
            SetEnv("STEAMSTUB_DIR", dir, 1);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch { } };
            return dir;
        }

        private static GameObject _steam;

        /// <summary>The game's SteamManager: Steam is up, and each frame pumps its callbacks.</summary>
        public static void StartSteam()
        {
            if (_steam != null) return;
            _steam = new GameObject("SteamManager");
            UnityEngine.Object.DontDestroyOnLoad(_steam);
            _steam.AddComponent<SteamManager>();
            SteamManager.Initialized = true;
        }

        /// <summary>
        /// The game's Resources folder content the plug-in loads by path: the training dummy creep
        /// ("Creeps/Dummy", a unit of the enemy team with a creep's statuses, stun and skill caster)
        /// and the regular enemy ("Creeps/Skeleton").
        /// </summary>
        public static void AddCreeps()
        {
            if (Resources.Load<Entity>("Creeps/Dummy") != null) return;
            var dummy = MakeUnit("Dummy", Team.Enemy, 100f, player: false);
            dummy.gameObject.AddComponent<AbnormalStatusComponent>();
            dummy.gameObject.AddComponent<StunnableComponent>();
            dummy.gameObject.AddComponent<SkillCasterComponent>().Entity = dummy;
            Resources.Add("Creeps/Dummy", dummy.gameObject);
            Resources.Add("Creeps/Skeleton", EnemyPrefab.gameObject);
        }

        /// <summary>The address of the map's regular enemy in its enemy lists.</summary>
        public const string EnemyAddress = "Enemies/Skeleton";

        /// <summary>
        /// The map's data as the game loads it with the match: the enemy tier list with the regular
        /// enemy by its address, which both PCs read.
        /// </summary>
        public static void MapData()
        {
            EnemyPrefabsUtil._prefabDatas.Clear();
            EnemyPrefabsUtil._prefabDatas.Add(new EnemyPrefabData());
            EnemyPrefabsUtil.Tier1.Clear();
            EnemyPrefabsUtil.Tier1.Add(new EnemyPrefabByPowerWithData { PrefabAddress = EnemyAddress, PrefabDataIndex = 0, Prefab = EnemyPrefab });
        }

        private static readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        private static double _frameAt;

        /// <summary>One frame, at the wall clock's pace (60 a second): two PCs' clocks agree.</summary>
        public static void PacedFrame()
        {
            double now = _clock.Elapsed.TotalSeconds;
            if (_frameAt < now - 0.1) _frameAt = now;   // a long stop is not made up
            _frameAt += Frame;
            int wait = (int)((_frameAt - now) * 1000);
            if (wait > 0) System.Threading.Thread.Sleep(wait);
            Frames(1);
        }

        /// <summary>Frames at the wall clock's pace until the condition holds, at most the seconds given.</summary>
        public static bool RunUntil(Func<bool> done, float seconds)
        {
            var limit = System.Diagnostics.Stopwatch.StartNew();
            while (!done())
            {
                if (limit.Elapsed.TotalSeconds > seconds) return false;
                PacedFrame();
            }
            return true;
        }

        /// <summary>Frames at the wall clock's pace for the seconds given.</summary>
        public static void RunFor(float seconds) => RunUntil(() => false, seconds);

        // ---- The title screen's pages ----------------------------------------------------------

        /// <summary>The title's hero page (with its Fight button) and map page, once <see cref="MenuPages"/> made them.</summary>
        public static FightScreenPanel Fight { get; private set; }
        public static MapSelectionScreenPanel Map { get; private set; }
        public static MainMenuPanel MenuBar { get; private set; }

        /// <summary>
        /// The title screen's pages past the splash: the main-menu bar, the hero page with its Fight
        /// button (and its label) and the map page, each updated by the game every frame.
        /// </summary>
        public static void MenuPages()
        {
            var bar = new GameObject("MainMenuPanel");
            MenuBar = bar.AddComponent<MainMenuPanel>();
            Fight = new GameObject("FightScreen").AddComponent<FightScreenPanel>();
            var fightButton = new GameObject("FightButton");
            fightButton.AddComponent<RectTransform>().SetParent(Fight.transform, false);
            Fight.FightButtonSelectable = fightButton.AddComponent<Button>();
            var label = new GameObject("Text");
            label.AddComponent<RectTransform>().SetParent(fightButton.transform, false);
            label.AddComponent<TextMeshProUGUI>().text = "Fight";
            Map = new GameObject("MapSelectionScreen").AddComponent<MapSelectionScreenPanel>();
            bar.AddComponent<MenuRules>();
        }

        /// <summary>
        /// The menu scene's manager with the main-menu bar's tabs (Fight and History, buttons with their
        /// labels in the game's font, on an overlay canvas) and the chosen hero on show (MenuHero), as
        /// the game's menu scene has them; the menu pages are made first when missing.
        /// </summary>
        public static MenuManager MenuManager()
        {
            if (MenuBar == null) MenuPages();
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "GameFont";
            font.material = new Material((Shader)null) { name = "GameFont Material" };
            // The font draws the Latin letters (U+0020 to U+024F).
            font.TryAddCharacters(string.Concat(Enumerable.Range(0x20, 0x250 - 0x20).Select(c => (char)c)));
            var canvas = new GameObject("MenuCanvas");
            canvas.AddComponent<RectTransform>().sizeDelta = new Vector2(1920f, 1080f);
            canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var tabs = Rect("Tabs", canvas.transform, new Vector2(0f, 480f), new Vector2(1200f, 80f));
            Button Tab(string name, string label, float x)
            {
                var rt = Rect(name, tabs, new Vector2(x, 0f), new Vector2(200f, 70f));
                rt.gameObject.AddComponent<Image>();
                rt.gameObject.AddComponent<CanvasGroup>().alpha = 1f;
                var button = rt.gameObject.AddComponent<Button>();
                var text = Rect("Text", rt, Vector2.zero, new Vector2(200f, 70f)).gameObject.AddComponent<TextMeshProUGUI>();
                text.font = font;
                text.text = label;
                return button;
            }
            MenuBar.FightButton = Tab("Fight", "Fight", -220f);
            MenuBar.HistoryButton = Tab("History", "History", 0f);
            var go = new GameObject("MenuManager");
            go.SetActive(false);
            var manager = go.AddComponent<MenuManager>();
            manager.MainMenuPanel = MenuBar;
            go.SetActive(true);
            MenuHero();
            return manager;
        }

        /// <summary>
        /// The menu's hero on show: the menu camera (tagged MainCamera, 6 m in front of the hero at eye
        /// height, facing it) and the character model holder with the chosen hero's model, its skin's
        /// prefab from the Resources.
        /// </summary>
        private static void MenuHero()
        {
            var camera = new GameObject("MenuCamera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            camera.transform.position = new Vector3(0f, 1.5f, -6f);
            var holder = new GameObject("CharacterModelHolder").AddComponent<CharacterModelHolder>();
            var profile = Global.PlayerProfile;
            string skin = profile.SelectedSkinPerCharacter.GetCharacterSkinIdByCharacterId(profile.SelectedCharacter.CharacterIdAsEnum);
            holder.SpawnedCharacter = UnityEngine.Object.Instantiate(Resources.Load<PlayerPrefabReferences>("Characters/" + skin), holder.transform);
        }

        /// <summary>The hero page's list of heroes, open: one list item (button and icon) per hero.</summary>
        public static CharacterScreenPanel HeroList(params CharactersType[] heroes)
        {
            var panel = new GameObject("CharacterScreen").AddComponent<CharacterScreenPanel>();
            foreach (var hero in heroes)
            {
                var go = new GameObject(hero + "Item");
                go.AddComponent<RectTransform>().SetParent(panel.transform, false);
                var item = go.AddComponent<CharacterScreenListItem>();
                item.CharacterId = hero;
                var button = new GameObject("Button");
                button.AddComponent<RectTransform>().SetParent(go.transform, false);
                item.CharacterButton = button.AddComponent<Button>();
                var icon = new GameObject("Icon");
                icon.AddComponent<RectTransform>().SetParent(button.transform, false);
                item.CharacterIcon = icon.AddComponent<Image>();
                item.CharacterIcon.color = new Color(0.9f, 0.8f, 0.7f, 1f);
            }
            return panel;
        }

        /// <summary>
        /// The save's choice of hero; the hero's weapon and skin are in the save and its default skin in
        /// the game's collection (added when missing).
        /// </summary>
        public static void ChooseHero(CharactersType hero)
        {
            var profile = Global.PlayerProfile;
            profile.SelectedCharacter.CharacterId = hero.ToString();
            profile.SelectedCharacter.CharacterIdAsEnum = hero;
            AddHeroData(hero);
        }

        /// <summary>The hero's weapon and skin in the save, and its default skin in the game's collection, when missing.</summary>
        public static void AddHeroData(CharactersType hero)
        {
            var profile = Global.PlayerProfile;
            string weapon = hero == CharactersType.Minotaur ? "Axe" : "Staff";
            string skinId = hero + "Default";
            if (profile.SelectedWeaponPerCharacter.GetWeaponIdByCharacterId(hero) == null)
                profile.SelectedWeaponPerCharacter.WeaponPerCharacter.Add(new PlayerProfileSelectedWeaponPerCharacter.WeaponByCharacter { CharacterId = hero, WeaponId = weapon });
            if (profile.SelectedSkinPerCharacter.GetCharacterSkinIdByCharacterId(hero) == null)
                profile.SelectedSkinPerCharacter.SkinsPerCharacter.Add(new PlayerProfileSelectedSkinPerCharacter.SkinsByCharacter { CharacterId = hero, CharacterSkinId = skinId });
            var skins = Global.CharacterSkinCollection.SkinsByCharacter;
            if (!skins.ContainsKey(hero))
            {
                var skin = ScriptableObject.CreateInstance<CharacterSkinData>();
                skin.CharacterSkinID = skinId;
                skins[hero] = new Il2CppSystem.Collections.Generic.List<CharacterSkinData>();
                skins[hero].Add(skin);
            }
        }
    }

    /// <summary>The game's per-frame update of the title's pages.</summary>
    public class MenuRules : MonoBehaviour
    {
        private void Update()
        {
            if (StandInGame.Fight != null) StandInGame.Fight.OnUpdate();
            if (StandInGame.Map != null) StandInGame.Map.OnUpdate();
        }
    }

    /// <summary>The game's per-frame update of the heroes' movement controllers, in a match.</summary>
    public class CharacterRules : MonoBehaviour
    {
        private void Update()
        {
            if (GameManagerUtil.HasGameManager) ECM2.Characters.PlayerCharacter.UpdateAll();
        }
    }

    /// <summary>The game's per-frame update of its level-up panel, in a match.</summary>
    public class LevelUpRules : MonoBehaviour
    {
        private void Update()
        {
            var panel = GameManagerUtil.HasGameManager ? GameManagerUtil.GameplayUIManager?.LevelUpPanel : null;
            if (panel != null) panel.OnUpdate(false, false);
        }
    }

    /// <summary>The game's per-frame computation of its clock, in a match.</summary>
    public class ClockRules : MonoBehaviour
    {
        private void Update()
        {
            if (GameManagerUtil.HasGameManager) TimeUtil.SetTime();
        }
    }

    /// <summary>The game's per-frame update of an interaction circle.</summary>
    public class CircleRules : MonoBehaviour
    {
        private void Update() => GetComponent<InteractableOneTimeTrigger>()?.OnUpdate();
    }

    /// <summary>
    /// The match interface's part each frame: a new overhead bar gets the bar's picture (its hull
    /// sprite, drawn by the bar shader with its texture), each minimap icon without a view gets its
    /// view with the icons' picture in the holder of its kind, and the overhead panels and the
    /// minimap update.
    /// </summary>
    public class InterfaceRules : MonoBehaviour
    {
        private void Update()
        {
            var ui = GameManagerUtil.GameplayUIManager;
            if (ui == null) return;
            foreach (var bar in ui.WorldSpaceHealthBarPanel.ActiveItems.ToArray())
            {
                if (bar == null || bar.SpriteRenderer != null) continue;
                bar.SpriteRenderer = bar.gameObject.AddComponent<SpriteRenderer>();
                bar.SpriteRenderer.sprite = Sprite.Create(new Texture2D(200, 20), new Rect(0f, 0f, 200f, 20f), new Vector2(0.5f, 0.5f));
                var shader = new Shader { name = "Game/HealthBar" };
                shader.AddProperty("_BarTexture", UnityEngine.Rendering.ShaderPropertyType.Texture);
                var tex = new Texture2D(4, 1) { name = "HealthBarTex" };
                tex.SetPixels(new[] { Color.white, Color.white, Color.white, Color.white });
                bar.SpriteRenderer.sharedMaterial = new Material(shader);
                bar.SpriteRenderer.sharedMaterial.SetTexture("_BarTexture", tex);
            }
            var icons = MinimapManager._items;
            for (int i = 0; icons != null && i < icons.Count; i++)
            {
                var item = icons._elements[i];
                if (item == null || item.References != null) continue;
                var go = new GameObject("MinimapIcon" + item.ItemId);
                var refs = go.AddComponent<MinimapItemReferences>();
                refs.RectTransform = go.AddComponent<RectTransform>();
                refs.RectTransform.SetParent(HolderOf(item), false);
                var image = go.AddComponent<Image>();
                image.sprite = IconSprite();
                image.color = new Color(1f, 1f, 1f, 0.8f);
                item.References = refs;
            }
            ui.WorldSpaceHealthBarPanel?.OnUpdate();
            ui.WorldSpaceOverheadCombatTextPanel?.OnUpdate();
            MinimapManager.OnUpdate();
        }

        // The holder of an icon's kind: the players' icons, the enemies', and the rest (the tasks').
        private static RectTransform HolderOf(MinimapItem item)
        {
            var map = MinimapManager._activeMinimap;
            if (map == null) return null;
            if (item.TransformToFollow != null && item.TransformToFollow.GetComponent<Entity>() is Entity e && e.IsPlayer())
                return map.MinimapIconHolderPlayerPriority;
            return item.Type == MinimapIconType.Enemy ? map.MinimapIconHolderLowPriority : map.MinimapIconHolderHighPriority;
        }

        // The minimap icons' picture (one sprite for every icon): a white 8x8 square.
        private static Sprite _icon;

        private static Sprite IconSprite() => _icon ??= StandInGame.Picture("icon_enemy", Color.white);
    }

    /// <summary>The game's per-frame camera update, after the heroes have moved.</summary>
    public class CameraRules : MonoBehaviour
    {
        private void LateUpdate() => GetComponent<PlayerCameraController>().UpdateAll();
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
