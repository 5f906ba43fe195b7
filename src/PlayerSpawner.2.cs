/*
 * Creates the extra co-op players shortly after a match starts, driven from the game loop. The
 * StartMatch postfix empties CoopPlayers.Extras, resets CoopHitCheck and sets a due time when
 * co-op is on. Each GameLoop.Update postfix drops destroyed extras and, once the due time passes
 * inside a match, spawns each missing slot and hands the result to CoopCarryOver.AfterSpawn. Spawn
 * places the slot beside P1 and first tries the chosen hero through TrySpawnHero, then falls back
 * to cloning P1's GameObject. Either path adds the entity to Extras and PlayerEntities and turns
 * off its PlayerSkillInputComponent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop;

internal static class PlayerSpawner
{
    /// <summary>
    /// Seconds between StartMatch and the spawn, counted on unscaled time so the time scale does
    /// not stretch it.
    /// </summary>
    private const float SpawnDelaySeconds = 0.1f;

    // Log contained exceptions with a quiet window to avoid per-frame console spam.
    private static float _nextRunesErrorLog;

    // When the extra players are due; -1 when none are pending.
    private static float _spawnAt = -1f;

    // Logs prefixed with [Players].
    private static void Info(string msg)
    {
        Plugin.Log.LogInfo("[Players] " + msg);
    }

    // Schedule extra-player creation for the next Update (reset when registry is cleared).
    [HarmonyPostfix, HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
    private static void StartMatchPost()
    {
        // Cleared here because the loop starts at Extras.Count + 1, so extras left from a previous
        // match would make slots be skipped.
        CoopPlayers.Extras.Clear();
        CoopHitCheck.Reset();
        _spawnAt = CoopPlayers.CoopEnabled ? Time.unscaledTime + SpawnDelaySeconds : -1f;
    }

    // Run a delayed spawn from the game loop.
    [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
    private static void GameLoopUpdate()
    {
        try
        {
            // Destroyed extras (scene unload) leave dead references that break CoopPlayers.Alive.
            CoopPlayers.Extras.RemoveAll(x => x == null || x.WasCollected);

            // A value of -1 (or anything up to zero) means nothing is pending.
            if (!CoopInput.InMatch() || _spawnAt <= 0f || Time.unscaledTime < _spawnAt) return;
            // Cleared before spawning so a failure does not retry every frame; the catch clears it
            // as well.
            _spawnAt = -1f;

            // Example: Count 3 gives top 2, so with no extras slots 1 and 2 (Player2, Player3) are
            // made; Count 6 is capped at 3; Count 1 gives top 0 and nothing spawns.
            int top = Math.Min(CoopPlayers.Count - 1, 3);
            for (int slot = CoopPlayers.Extras.Count + 1; slot <= top; slot++)
            {
                CoopCarryOver.AfterSpawn(Spawn(slot), slot);
            }
        }
        catch (Exception e)
        {
            _spawnAt = -1f;
            Plugin.Log.LogError("[Players] error: " + e);
        }
    }

    // Swallows RunesComponent.UpdateAll errors, logging at most one every 10 seconds.
    [HarmonyFinalizer, HarmonyPatch(typeof(RunesComponent), nameof(RunesComponent.UpdateAll))]
    private static Exception? RunesUpdateAllFinalizer(Exception __exception)
    {
        // One log per 10 seconds at most, however many frames fail in between.
        if (__exception != null && Time.unscaledTime >= _nextRunesErrorLog)
        {
            _nextRunesErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError("[Players] RunesComponent.UpdateAll failed (suppressed, next log in 10 s): "
                                + __exception.Message);
        }
        // Returning null makes Harmony drop the exception, so the caller of UpdateAll goes on.
        return null;
    }

    // Builds the chosen hero for an extra slot from the player prefab; null if that fails (the caller
    // then copies P1).
    private static Entity? TrySpawnHero(int slot, CharactersType hero, Vector3 pos, Quaternion rot)
    {
        // Declared outside the try so the catch can tear the entity down and the finally can
        // destroy the spawn point.
        Entity? entity = null;
        GameObject? spawnPointObject = null;

        try
        {
        PlayerProfile? profile = Global.PlayerProfile;
        string? weapon = profile?.SelectedWeaponPerCharacter?.GetWeaponIdByCharacterId(hero);
        string? skinId = profile?.SelectedSkinPerCharacter?.GetCharacterSkinIdByCharacterId(hero);
        CharacterSkinData? skin = null;
        // The profile's saved skin for this hero is tried first, then the hero's default skin.
        if (!string.IsNullOrEmpty(skinId))
        {
            skin = Global.CharacterSkinCollection.GetSkinById(skinId);
        }
        if (skin == null)
        {
            skin = Global.CharacterSkinCollection.GetDefaultCharacterSkinByCharacterId(hero);
        }
        Entity? prefab = AutomatedTestsUtils.GetPlayerPrefab();
        // Any missing piece returns null before anything is instantiated, so nothing needs
        // undoing.
        if (prefab == null || skin == null || string.IsNullOrEmpty(weapon))
        {
            Info("Missing prefab/skin/weapon; using a copy of P1.");
            return null;
        }

        entity = UnityEngine.Object.Instantiate(prefab, pos, rot);
        entity.gameObject.name = "Player" + (slot + 1);
        AutomatedTestsUtils.EarlySetupPlayerCharacter(entity);

        // A temporary transform used as both spawn points; the finally destroys it whether setup
        // succeeds or throws.
        spawnPointObject = new GameObject("CoopSpawnPoint");
        spawnPointObject.transform.position = pos;
        spawnPointObject.transform.rotation = rot;
        var info = new AutomatedTestsGroupTestData
        {
            SpawnPoint = spawnPointObject.transform,
            DummySpawnPoint = spawnPointObject.transform
        };
        // SetupPlayerCharacter runs with the profile's selected character switched to this hero;
        // the finally puts back the previous choice even if setup throws.
        PlayerProfileSelectedCharacter selected = Global.PlayerProfile.SelectedCharacter;
        CharactersType saved = selected.CharacterIdAsEnum;
        try
        {
            selected.CharacterIdAsEnum = hero;
            AutomatedTestsUtils.SetupPlayerCharacter(entity, hero, weapon, skin, GameManagerUtil.PlayerCamera, info);
        }
        finally
        {
            selected.CharacterIdAsEnum = saved;
        }

        // Added before the remaining steps; the catch removes it again on failure.
        CoopPlayers.Extras.Add(entity);

        Entity? p1Team = GameManagerUtil.PlayerEntity;
        // Only when the team is not Team1: the entity is unregistered, switched to Team1,
        // registered again, and every collider, inactive ones included, is registered by instance
        // id; single failures are ignored, RegisterEntity's is logged.
        if (entity._team != null && entity._team.Team != Team.Team1)
        {
            try
            {
                EntityRegistry.UnregisterEntity(entity);
            }
            catch
            {
            }
            entity._team.Team = Team.Team1;
            try
            {
                EntityRegistry.RegisterEntity(entity);
            }
            catch (Exception e)
            {
                Info("RegisterEntity: " + e.Message);
            }
            foreach (Collider col in entity.GetComponentsInChildren<Collider>(true))
            {
                try
                {
                    EntityRegistry.RegisterEntityByColliderInstanceId(col.GetInstanceID(), entity);
                }
                catch
                {
                }
            }
        }

        // Only transforms still on the root's original layer move to P1's layer; children on other
        // layers keep theirs.
        if (p1Team != null && entity.gameObject.layer != p1Team.gameObject.layer)
        {
            int src = entity.gameObject.layer;
            int dst = p1Team.gameObject.layer;
            foreach (Transform tr in entity.GetComponentsInChildren<Transform>(true))
            {
                if (tr.gameObject.layer == src)
                {
                    tr.gameObject.layer = dst;
                }
            }
        }

        // Root components disabled here but enabled on P1 are switched on, matched by Il2Cpp type
        // name; PlayerSkillInputComponent is left off.
        if (p1Team != null)
        {
            var enabledOnP1 = new HashSet<string>();
            foreach (MonoBehaviour mb in p1Team.GetComponents<MonoBehaviour>())
            {
                if (mb.enabled)
                {
                    enabledOnP1.Add(mb.GetIl2CppType().Name);
                }
            }
            foreach (MonoBehaviour mb in entity.GetComponents<MonoBehaviour>())
            {
                string tn = mb.GetIl2CppType().Name;
                if (!mb.enabled && enabledOnP1.Contains(tn) && tn != nameof(PlayerSkillInputComponent))
                {
                    mb.enabled = true;
                }
            }
        }
        // Runs after the enabling step, so these name patterns win even over a match with P1;
        // inactive children are included.
        foreach (MonoBehaviour mb in entity.GetComponentsInChildren<MonoBehaviour>(true))
        {
            string typeName = mb.GetIl2CppType().Name;
            if (typeName.Contains("Test") || typeName.Contains("Bot") || typeName.EndsWith("AIComponent"))
            {
                mb.enabled = false;
            }
        }
        foreach (PlayerSkillInputComponent skillInput in entity.GetComponentsInChildren<PlayerSkillInputComponent>(true))
        {
            skillInput.enabled = false;
        }

        var pc2 = entity.GetComponent<ECM2.Characters.PlayerCharacter>();
        ECM2.Characters.PlayerCharacter? pc1 = GameManagerUtil.PlayerEntity?.GetComponent<ECM2.Characters.PlayerCharacter>();
        if (pc2 != null)
        {
            // Setup runs only if the controller is not set up yet; movement and rotation modes
            // then follow P1's.
            if (!pc2._isSetUp) pc2.Setup();
            pc2.enabled = true;
            if (pc1 != null)
            {
                pc2.SetMovementMode(pc1._movementMode);
                pc2.SetRotationMode(pc1._rotationMode, null);
            }
        }

        Il2CppSystem.Collections.Generic.List<Entity>? all = GameManagerUtil.PlayerEntities;
        // The SlotOf check keeps the entity from being added to PlayerEntities twice.
        if (all != null && CoopPlayers.SlotOf(entity) < 0)
        {
            all.Add(entity);
        }

        Info($"P{slot + 1} created as {hero}.");
        // Retry: the per-character sprites may not be ready this frame.
        CoopAscensions.RetryModelSetup(entity, slot, hero, skin);

        // Per-player melee (CoopHitCheck).
        CoopHitCheck.Ensure(entity, $"P{slot + 1}");

        // Level-up tracking for the new player.
        if (all != null) CoopLevelUp.InitPlayer(entity, CoopPlayers.SlotOf(entity), weapon, hero);

        return entity;
        }
        catch (Exception e)
        {
            // Undoes what was done so far, each step on its own try, then destroys the object;
            // Spawn then falls back to a copy of P1.
            Plugin.Log.LogError($"[Players] Failed to build P{slot + 1}'s hero; using a copy of P1: {e}");
            if (entity != null)
            {
                CoopPlayers.Extras.Remove(entity);
                try
                {
                    EntityRegistry.UnregisterEntity(entity);
                }
                catch
                {
                }
                try
                {
                    GameManagerUtil.PlayerEntities.Remove(entity);
                }
                catch
                {
                }
                UnityEngine.Object.Destroy(entity.gameObject);
            }
            return null;
        }
        finally
        {
            // Runs on success, on the early null returns and after the catch.
            if (spawnPointObject != null)
            {
                UnityEngine.Object.Destroy(spawnPointObject);
            }
        }
    }

    // Create one extra player slot: the chosen hero if there is one, else a copy of PlayerEntity.
    // Returns the spawned entity, or null if something failed.
    private static Entity? Spawn(int slot)
    {
        // Both paths read P1's transform, so nothing can be made without it.
        Entity? p1 = GameManagerUtil.PlayerEntity;
        if (p1 == null)
        {
            Info("No PlayerEntity; cannot create the extra players.");
            return null;
        }

        // Slot 1 goes three units to P1's right, slot 2 three to the left, slots 3 and up three
        // behind; slot 0 sits on P1.
        Vector3 offset = slot switch
        {
            0 => Vector3.zero,
            1 => p1.transform.right * 3f,
            2 => -p1.transform.right * 3f,
            _ => -p1.transform.forward * 3f,
        };
        Vector3 pos = p1.transform.position + offset;
        // With no chosen hero, or when TrySpawnHero returns null, the code goes on to the clone.
        CharactersType? hero = CoopPlayers.HeroOf(slot);
        if (hero != null)
        {
            Entity? heroEntity = TrySpawnHero(slot, hero.Value, pos, p1.transform.rotation);
            if (heroEntity != null) return heroEntity;
        }
        GameObject clone = UnityEngine.Object.Instantiate(p1.gameObject, pos, p1.transform.rotation);
        clone.name = "Player" + (slot + 1);

        Entity? player = clone.GetComponent<Entity>();
        if (player == null)
        {
            Info("Copy of P1 has no Entity.");
            return null;
        }
        // Registered before setup; each setup call below has its own try, so one failing is logged
        // and the rest still run.
        CoopPlayers.Extras.Add(player);

        // The clone carries P1's values for these flags; they are cleared before CacheReferences,
        // EarlySetup and Setup run in that order.
        player.HasBeenSetUp = false;
        player.HasCachedReferences = false;
        player.HasCachedId = false;
        try { player.CacheReferences(); } catch (Exception e) { Plugin.Log.LogError("[Players] CacheReferences failed: " + e); }

        try { player._runes?.EarlySetup(player, player, false); }
        catch (Exception e) { Plugin.Log.LogError("[Players] RunesComponent.EarlySetup failed: " + e); }

        try { player.Setup(); }
        catch (Exception e) { Plugin.Log.LogError("[Players] Entity.Setup failed: " + e); }

        foreach (PlayerSkillInputComponent skillInput in clone.GetComponentsInChildren<PlayerSkillInputComponent>(true))
        {
            skillInput.enabled = false;
        }

        // With split gamepads the copy keeps its own PlayerCharacter, set up like P1's; otherwise that
        // component is turned off.
        var pc2 = clone.GetComponent<ECM2.Characters.PlayerCharacter>();
        var pc1 = p1.GetComponent<ECM2.Characters.PlayerCharacter>();
        // Without split gamepads the copy's PlayerCharacter is disabled; with them it is set up
        // and given P1's movement and rotation modes.
        if (pc2 != null && !Plugin.SplitGamepads.Value)
        {
            pc2.enabled = false;
        }
        else if (pc2 != null)
        {
            try
            {
                pc2.Setup();
                if (pc1 != null)
                {
                    pc2.SetMovementMode(pc1._movementMode);
                    pc2.SetRotationMode(pc1._rotationMode, null);
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[Players] PlayerCharacter.Setup failed: " + e); }
        }

        Il2CppSystem.Collections.Generic.List<Entity>? all = GameManagerUtil.PlayerEntities;
        if (all != null && CoopPlayers.SlotOf(player) < 0)
        {
            all.Add(player);
        }

        Info($"P{slot + 1} created as a copy of P1.");
        // Unlike the hero path, level-up tracking gets no weapon or hero here.
        if (all != null) CoopLevelUp.InitPlayer(player, CoopPlayers.SlotOf(player), null, null);
        return player;
    }
}
