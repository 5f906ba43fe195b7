using PlayerCharacter = ECM2.Characters.PlayerCharacter;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using SoulstoneCoop.Online;
using UnityEngine;

namespace SoulstoneCoop;

/// <summary>
/// Spawns the extra players (P2-P4): the chosen hero built from the player prefab,
/// or else a copy of the player (P1).
/// </summary>
internal static class PlayerSpawner
{
    /// <summary>
    /// Delay after the match starts before the extra players are spawned.
    /// </summary>
    private const float SpawnDelaySeconds = 0.1f;

    /// <summary>
    /// A value of zero or less means no spawn is pending. Unscaled time is used so that a paused or
    /// slowed game does not hold back the spawn.
    /// </summary>
    private static float _spawnAt = -1f;

    /// <summary>
    /// The entity that <see cref="TrySpawnHero"/> is setting up, and its skin, while the setup runs;
    /// null otherwise.
    /// </summary>
    private static Entity _building;

    private static CharacterSkinData _buildingSkin;
    /// <summary>
    /// The unscaled time before which another runes error is not logged.
    /// </summary>
    private static float _nextRunesErrorLog;

    private static void Info(string msg) => Plugin.Log.LogInfo($"[Players] {msg}");

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
    private static void StartMatchPost()
    {
        CoopPlayers.Extras.Clear();
        CoopHitCheck.Reset();
        // Extras are cleared at every match start, and a spawn is only scheduled when co-op is
        // enabled.
        _spawnAt = CoopPlayers.CoopEnabled ? Time.unscaledTime + SpawnDelaySeconds : -1f;
    }

    /// <summary>
    /// Only the missing slots are filled, because the spawn loop starts after the extras that are
    /// still alive.
    /// </summary>
    internal static void SpawnMissingSoon() => _spawnAt = Time.unscaledTime + SpawnDelaySeconds;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
    private static void GameLoopUpdate()
    {
        try
        {
            // Destroyed or collected extras are pruned first, so Extras.Count counts only live
            // players before the next free slot is worked out.
            CoopPlayers.Extras.RemoveAll(x => x == null || x.WasCollected);
            // InMatch so it does not spawn the extra players in the lobby.
            if (!CoopInput.InMatch() || _spawnAt <= 0f || Time.unscaledTime < _spawnAt) return;
            // The pending spawn is cleared before spawning, so one schedule gives at most one
            // pass, even if a spawn throws.
            _spawnAt = -1f;

            // CoopPlayers.Count includes P1 at slot 0, and slots are capped at 3 (P4). For
            // example, a count of 3 gives slots 1 and 2.
            int maxSlot = System.Math.Min(CoopPlayers.Count - 1, 3);
            // This assumes the live extras fill slots 1..Count in order. For example, with one
            // extra alive and a count of 4, slots 2 and 3 are spawned.
            for (int slot = CoopPlayers.Extras.Count + 1; slot <= maxSlot; slot++)
                CoopCarryOver.AfterSpawn(Spawn(slot), slot);
        }
        catch (System.Exception e)
        {
            // After a failure no retry happens until a spawn is scheduled again.
            _spawnAt = -1f;
            Plugin.Log.LogError($"[Players] error: {e}");
        }
    }

    // RunesComponent.UpdateAll can throw on an extra player whose runes are not set up yet.
    // The exception is swallowed (logged at most once every 10 s) so it never reaches the game.
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(RunesComponent), nameof(RunesComponent.UpdateAll))]
    private static System.Exception? RunesUpdateAllFinalizer(System.Exception? __exception)
    {
        if (__exception != null && Time.unscaledTime >= _nextRunesErrorLog)
        {
            _nextRunesErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError("[Players] RunesComponent.UpdateAll failed (suppressed, next log in 10 s): " + __exception.Message);
        }
        // Returning null swallows the exception whether or not it was logged.
        return null;
    }

    /// <summary>
    /// Builds the hero with the selected (or the online peer's) weapon and skin from the player prefab,
    /// set up through <see cref="AutomatedTestsUtils.SetupPlayerCharacter"/>.
    /// Returns null on failure, so the caller falls back to a copy of P1.
    /// </summary>
    private static Entity? TrySpawnHero(int slot, CharactersType hero, Vector3 pos, Quaternion rot)
    {
        Entity? newPlayer = null;
        GameObject? spawnMark = null;
        try
        {
            string? weaponId = Global.PlayerProfile?.SelectedWeaponPerCharacter?.GetWeaponIdByCharacterId(hero);
            // Skin: the profile's selection for this hero.
            string? skinId = Global.PlayerProfile?.SelectedSkinPerCharacter?.GetCharacterSkinIdByCharacterId(hero);
            var netPeer = CoopPlayers.DeviceOf(slot);
            // NetPeer is keyed by the slot's device. Only online peers override the profile's
            // weapon and skin.
            if (CoopPlayers.NetPeer.TryGetValue(netPeer, out ulong netSteamId))
            {
                // An online peer brings its own weapon and skin.
                var gear = OnlineSession.GearOf(netSteamId);
                if (!string.IsNullOrEmpty(gear.weapon)) weaponId = gear.weapon;
                if (!string.IsNullOrEmpty(gear.skin)) skinId = gear.skin;
                Info($"P{slot + 1} ({hero}) uses their own weapon '{weaponId}', skin '{skinId}'.");
            }
            CharacterSkinData? skin = null;
            if (!string.IsNullOrEmpty(skinId))
                skin = Global.CharacterSkinCollection.GetSkinById(skinId);
            // Fall back to the hero's default skin.
            skin ??= Global.CharacterSkinCollection.GetDefaultCharacterSkinByCharacterId(hero);

            Entity? prefab = AutomatedTestsUtils.GetPlayerPrefab();
            // A weapon id is required. Returning null here makes Spawn fall back to a copy of P1.
            if (prefab == null || skin == null || string.IsNullOrEmpty(weaponId))
            { Info("Missing prefab/skin/weapon; using a copy of P1."); return null; }

            newPlayer = Object.Instantiate(prefab, pos, rot);
            // Slots are zero-based with P1 at 0, so slot 1 is named "Player2".
            newPlayer.gameObject.name = "Player" + (slot + 1);
            AutomatedTestsUtils.EarlySetupPlayerCharacter(newPlayer);

            // This is a temporary transform that carries the spawn pose into the test data. It is
            // always destroyed in the outer finally.
            spawnMark = new GameObject("CoopSpawnPoint");
            spawnMark.transform.position = pos;
            spawnMark.transform.rotation = rot;
            var testData = new AutomatedTestsGroupTestData
            {
                SpawnPoint = spawnMark.transform,
                DummySpawnPoint = spawnMark.transform,
            };

            // The selected character is restored in the finally below, even when the setup throws.
            var profileHero = Global.PlayerProfile.SelectedCharacter;
            // The profile's selected character is switched to this hero during the setup.
            CharactersType saved = profileHero.CharacterIdAsEnum;
            NetHeroBuild.Swap? netBuild = null;
            try
            {
                profileHero.CharacterIdAsEnum = hero;
                _building = newPlayer;
                _buildingSkin = skin;

                if (CoopPlayers.NetPeer.TryGetValue(netPeer, out ulong netBuildSteamId))
                    netBuild = NetHeroBuild.Begin(netBuildSteamId, hero);

                AutomatedTestsUtils.SetupPlayerCharacter(newPlayer, hero, weaponId, skin,
                    GameManagerUtil.PlayerCamera, testData);
            }
            finally
            {
                // End is called even when netBuild is null or the setup threw.
                NetHeroBuild.End(netBuild, newPlayer);
                profileHero.CharacterIdAsEnum = saved;
                _building = null;
                _buildingSkin = null;
            }

            // The player is added before the team switch, so a later failure is undone by the
            // catch below.
            CoopPlayers.Extras.Add(newPlayer);

            // The prefab's team is not the player team; switch it to Team.Player.
            var mainPlayer = GameManagerUtil.PlayerEntity;
            if (newPlayer._team != null && newPlayer._team.Team != Team.Player)
            {
                // Unregister while the old team still applies, then switch the team.
                try { EntityRegistry.UnregisterEntity(newPlayer); } catch { }
                newPlayer._team.Team = Team.Player;
                // Register the entity again, and each of its colliders by instance id.
                try { EntityRegistry.RegisterEntity(newPlayer); } catch (System.Exception ex) { Info("RegisterEntity: " + ex.Message); }
                // The flag true includes inactive colliders, so colliders that are enabled later
                // also resolve to this entity.
                foreach (var col in newPlayer.GetComponentsInChildren<Collider>(true))
                {
                    try { EntityRegistry.RegisterEntityByColliderInstanceId(col.GetInstanceID(), newPlayer); }
                    catch { }
                }
            }

            // Children on the new player's root layer are moved to P1's layer.
            if (mainPlayer != null && newPlayer.gameObject.layer != mainPlayer.gameObject.layer)
            {
                // Only objects on the root's layer are moved. Children on other layers keep their
                // own layer.
                int from = newPlayer.gameObject.layer, to = mainPlayer.gameObject.layer;
                foreach (var t in newPlayer.GetComponentsInChildren<Transform>(true))
                    if (t.gameObject.layer == from) t.gameObject.layer = to;
            }

            // Enable the behaviours that are enabled on P1 but not on the new player,
            // except the skill input.
            var clonedBehaviours = new System.Collections.Generic.HashSet<string>();
            if (mainPlayer != null)
            {
                // Behaviours are matched by IL2CPP type name, so several components of one type
                // share one entry.
                foreach (var mb in mainPlayer.GetComponents<UnityEngine.MonoBehaviour>())
                    if (mb.enabled) clonedBehaviours.Add(mb.GetIl2CppType().Name);
                foreach (var mb in newPlayer.GetComponents<UnityEngine.MonoBehaviour>())
                {
                    string name = mb.GetIl2CppType().Name;
                    if (!mb.enabled && clonedBehaviours.Contains(name)
                        && name != "PlayerSkillInputComponent") mb.enabled = true;
                }
            }
            // Test, bot and AI components are turned off.
            foreach (var mb in newPlayer.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true))
            {
                string name = mb.GetIl2CppType().Name;
                // This is substring matching: any type whose name contains "Test" or "Bot" is
                // disabled. It runs after the enabling pass, so it overrides that pass.
                if (name.Contains("Test") || name.Contains("Bot") || name.EndsWith("AIComponent"))
                    mb.enabled = false;
            }

            // The skill input components are turned off.
            foreach (var skill in newPlayer.GetComponentsInChildren<PlayerSkillInputComponent>(true))
                skill.enabled = false;

            // Set up the movement controller if needed and take over P1's movement and rotation modes.
            PlayerCharacter? pc = newPlayer.GetComponent<PlayerCharacter>();
            var pc1 = mainPlayer?.GetComponent<PlayerCharacter>();
            if (pc != null)
            {
                // Setup runs only when the controller has not been set up yet.
                if (!pc._isSetUp) pc.Setup();
                pc.enabled = true;
                if (pc1 != null)
                {
                    pc.SetMovementMode(pc1._movementMode);
                    pc.SetRotationMode(pc1._rotationMode, null);
                }
            }

            // Add the new player to the game's player entities.
            var entities = GameManagerUtil.PlayerEntities;
            // The SlotOf check keeps the entity from being added to PlayerEntities twice.
            if (entities != null && CoopPlayers.SlotOf(newPlayer) < 0) entities.Add(newPlayer);

            Info($"P{slot + 1} created as {hero}.");
            CoopAscensions.RetryModelSetup(newPlayer, slot, hero, skin);
            CoopHitCheck.Ensure(newPlayer, $"P{slot + 1}");
            // SlotOf is read after the add above, so it gives the slot the entity has in
            // PlayerEntities.
            if (entities != null) CoopLevelUp.InitPlayer(newPlayer, CoopPlayers.SlotOf(newPlayer), weaponId, hero);
            return newPlayer;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[Players] Failed to build P{slot + 1}'s hero; using a copy of P1: {e}");
            // Registration, the entities list and Extras are all undone, so the copy fallback
            // starts clean.
            if (newPlayer != null)
            {
                CoopPlayers.Extras.Remove(newPlayer);
                try { EntityRegistry.UnregisterEntity(newPlayer); } catch { }
                try { GameManagerUtil.PlayerEntities.Remove(newPlayer); } catch { }
                Object.Destroy(newPlayer.gameObject);
            }
            return null;
        }
        finally
        {
            if (spawnMark != null) Object.Destroy(spawnMark);
        }
    }

    private static Entity? Spawn(int slot)
    {
        var p1 = GameManagerUtil.PlayerEntity;
        if (p1 == null) { Info("No PlayerEntity; cannot create the extra players."); return null; }

        // The extra players appear around P1.
        Vector3[] offsets =
        {
            Vector3.zero,
            p1.transform.right * 3f,
            -p1.transform.right * 3f,
            -p1.transform.forward * 3f,
        };
        // Slot 1 appears 3 units to P1's right, slot 2 to the left and slot 3 behind. The Min
        // clamps any higher slot to the last offset.
        var pos = p1.transform.position + offsets[System.Math.Min(slot, offsets.Length - 1)];

        if (CoopPlayers.HeroOf(slot) is CharactersType hero)
        {
            var heroPlayer = TrySpawnHero(slot, hero, pos, p1.transform.rotation);
            if (heroPlayer != null) return heroPlayer;
        }

        var go = Object.Instantiate(p1.gameObject, pos, p1.transform.rotation);
        go.name = "Player" + (slot + 1);
        var p = go.GetComponent<Entity>();
        if (p == null) { Info("Copy of P1 has no Entity."); return null; }

        CoopPlayers.Extras.Add(p);

        // The copy takes over P1's setup flags; clear them and run the setup again.
        p.HasBeenSetUp = false;
        p.HasCachedReferences = false;
        p.HasCachedId = false;
        // Each setup step is wrapped on its own, so one failure does not stop the later steps.
        try { p.CacheReferences(); } catch (System.Exception e) { Plugin.Log.LogError($"[Players] CacheReferences failed: {e}"); }
        try { p._runes?.EarlySetup(p, p, false); } catch (System.Exception e) { Plugin.Log.LogError($"[Players] RunesComponent.EarlySetup failed: {e}"); }
        try { p.Setup(); } catch (System.Exception e) { Plugin.Log.LogError($"[Players] Entity.Setup failed: {e}"); }

        // The channeling skills of the copy get their VFX lifetime property id.
        foreach (var skill in go.GetComponentsInChildren<ChannelingForwardProjectileSkill>(true))
        {
            try
            {
                if (!string.IsNullOrEmpty(skill.LifeTimePropertyName))
                    skill._vfxLifeTimePropertyID = Shader.PropertyToID(skill.LifeTimePropertyName);
            }
            catch { }
        }

        // The skill input components are turned off.
        foreach (var skill in go.GetComponentsInChildren<PlayerSkillInputComponent>(true))
            skill.enabled = false;

        // Without split gamepads the copy's movement controller is turned off; otherwise it is
        // set up and takes over P1's movement and rotation modes.
        var pc = go.GetComponent<PlayerCharacter>();
        // Without split gamepads the copy's controller stays disabled.
        if (pc != null && !Plugin.SplitGamepads.Value)
        {
            pc.enabled = false;
        }
        else if (pc != null)
        {
            var pc1 = p1.GetComponent<PlayerCharacter>();
            try
            {
                pc.Setup();
                if (pc1 != null)
                {
                    pc.SetMovementMode(pc1._movementMode);
                    pc.SetRotationMode(pc1._rotationMode, null);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogError($"[Players] PlayerCharacter.Setup failed: {e}"); }
        }

        // Add the copy to the game's player entities.
        var entities = GameManagerUtil.PlayerEntities;
        if (entities != null && CoopPlayers.SlotOf(p) < 0) entities.Add(p);

        Info($"P{slot + 1} created as a copy of P1.");
        // Unlike a hero, the copy is initialised without a weapon id or a hero.
        if (entities != null) CoopLevelUp.InitPlayer(p, CoopPlayers.SlotOf(p));
        return p;
    }
}
