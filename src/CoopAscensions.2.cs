/*
 * Mirrors P1's ascension calls (start, pause, reset, spawn points) onto the other player entities
 * through Harmony postfixes, and repairs ascension model setups on those extras that did not
 * finish. Each postfix acts only when the entity is slot 0 of a multi-player PlayerEntities list,
 * records start or pause in _p1, and replays the same call on the extras through ForExtras. The
 * shared _mirroring flag makes ForExtras do nothing while a mirror, an extra's revive or a Sync is
 * running, so those calls do not fan out again. OnRevived and Sync read _p1 to start or pause a
 * single player. RetryModelSetup queues timed entries in _checks, which the GameLoop.Update
 * postfix drains; each unfinished ascension gets one more setup through SetUpAgain, then a last
 * logged check.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SoulstoneCoop;

/// <summary>Mirrors P1's ascensions (unique skills) to the co-op extras.</summary>
internal static class CoopAscensions
{
    // How one ascension's component is found, checked and set up again.
    private sealed class Ascension
    {
        /// <summary>
        /// Used only in log lines.
        /// </summary>
        public string Name;
        /// <summary>
        /// Returns null when the entity lacks that component; CheckModelSetup skips it then.
        /// </summary>
        public Func<Entity, Component> Get;
        /// <summary>
        /// Reads the component's own "setup finished" flag, whose field name differs between types.
        /// </summary>
        public Func<Component, bool> SetUp;
        /// <summary>
        /// A paused component is reported but never set up again.
        /// </summary>
        public Func<Component, bool> Paused;
        /// <summary>
        /// Writes the model reference the setup routine works from; SetUpAgain calls it before
        /// building the routine.
        /// </summary>
        public Action<Component, PlayerPrefabReferences> SetModel;
        /// <summary>
        /// May return null (Demonic Binding without a model path); SetUpAgain then logs and reports
        /// that nothing was retried.
        /// </summary>
        public Func<Component, Entity, Il2CppSystem.Collections.IEnumerator> Routine;
    }

    // The ascensions whose model setup is checked and retried on the extras.
    private static readonly Ascension[] Ascensions =
    {
        new()
        {
            // Entries are checked in array order, each on its own; an entity missing a component
            // simply skips that entry.
            Name = "panther",
            Get = e => e.GetComponent<NaturesGuardianComponent>(),
            SetUp = c => c.Cast<NaturesGuardianComponent>()._setUp,
            Paused = c => c.Cast<NaturesGuardianComponent>()._isPaused,
            SetModel = (c, m) => c.Cast<NaturesGuardianComponent>()._originalModel = m,
            Routine = (c, e) => c.Cast<NaturesGuardianComponent>().SetupAscensionModelRoutine(e),
        },
        new()
        {
            Name = "Arcane Power",
            Get = e => e.GetComponent<ArcanePowerComponent>(),
            SetUp = c => c.Cast<ArcanePowerComponent>()._setUp,
            Paused = c => c.Cast<ArcanePowerComponent>()._isPaused,
            SetModel = (c, m) => c.Cast<ArcanePowerComponent>()._originalModel = m,
            Routine = (c, e) => c.Cast<ArcanePowerComponent>().SetupAscensionModelRoutine(e),
        },
        new()
        {
            Name = "Concentration",
            Get = e => e.GetComponent<ConcentrationComponent>(),
            SetUp = c => c.Cast<ConcentrationComponent>()._setUp,
            Paused = c => c.Cast<ConcentrationComponent>()._isPaused,
            SetModel = (c, m) => c.Cast<ConcentrationComponent>()._originalModel = m,
            Routine = (c, e) => c.Cast<ConcentrationComponent>().SetupAscensionModelRoutine(e),
        },
        new()
        {
            Name = "Demonic Binding",
            Get = e => e.GetComponent<DemonicBindingComponent>(),
            SetUp = c => c.Cast<DemonicBindingComponent>()._isSetup,
            Paused = c => c.Cast<DemonicBindingComponent>()._isPaused,
            SetModel = (c, m) => c.Cast<DemonicBindingComponent>()._originalModel = m,
            Routine = (c, e) =>
            {
                // A null path means no Demonic Binding data was found, so no routine is built and
                // no retry happens.
                var path = DemonicModelPath();
                return path == null ? null : c.Cast<DemonicBindingComponent>().SetupAscensionModelRoutine(e, path);
            },
        },
        new()
        {
            Name = "Divine Inspiration",
            Get = e => e.GetComponent<DivineInspirationComponent>(),
            SetUp = c => c.Cast<DivineInspirationComponent>()._setUp,
            Paused = c => c.Cast<DivineInspirationComponent>()._isPaused,
            SetModel = (c, m) => c.Cast<DivineInspirationComponent>()._originalModel = m,
            Routine = (c, e) => c.Cast<DivineInspirationComponent>().SetupAscensionModelRoutine(e),
        },
        new()
        {
            Name = "Mechatron",
            Get = e => e.GetComponent<MechatronComponent>(),
            SetUp = c => c.Cast<MechatronComponent>()._setUp,
            Paused = c => c.Cast<MechatronComponent>()._isPaused,
            SetModel = (c, m) => c.Cast<MechatronComponent>()._originalModel = m,
            Routine = (c, e) => c.Cast<MechatronComponent>().SetupAscensionModelRoutine(e),
        },
        new()
        {
            Name = "Myrmidon's Favor",
            Get = e => e.GetComponent<MyrmidonFavorComponent>(),
            SetUp = c => c.Cast<MyrmidonFavorComponent>().HasCompletedSetup,
            Paused = c => c.Cast<MyrmidonFavorComponent>()._isPaused,
            SetModel = (c, m) => c.Cast<MyrmidonFavorComponent>().OriginalModel = m,
            Routine = (c, e) => c.Cast<MyrmidonFavorComponent>().SetupAscensionModelRoutine(e),
        },
        new()
        {
            Name = "Siege Expert",
            Get = e => e.GetComponent<SiegeExpertComponent>(),
            SetUp = c => c.Cast<SiegeExpertComponent>()._isSetup,
            Paused = c => c.Cast<SiegeExpertComponent>()._isPaused,
            SetModel = (c, m) => c.Cast<SiegeExpertComponent>()._originalModel = m,
            Routine = (c, e) => c.Cast<SiegeExpertComponent>().SetupAscensionModelRoutine(e),
        },
    };

    /// <summary>
    /// Unknown until P1 first starts or pauses in a match; OnRevived and Sync treat Unknown like
    /// Started, since only Paused leads to a pause.
    /// </summary>
    private enum State { Unknown, Started, Paused }

    // P1's last known ascension state; the extras follow it.
    private static State _p1 = State.Unknown;

    /// <summary>
    /// While true, ForExtras returns at once, so calls made during a mirror, an extra's revive or a
    /// Sync are not replayed on the extras again.
    /// </summary>
    private static bool _mirroring;

    // Read from the ability's data once and cached.
    private static string _demonicPath;

    /// <summary>
    /// True only with more than one player and e in slot 0, so a solo game mirrors and records
    /// nothing.
    /// </summary>
    private static bool IsP1(Entity e)
    {
        try
        {
            // Comparing Pointer matches the same native object even when the two wrapper instances
            // differ.
            var players = GameManagerUtil.PlayerEntities;
            return e != null && players != null && players.Count > 1 && players[0] != null
                && players[0].Pointer == e.Pointer;
        }
        catch
        {
            // Any failure reading the player list counts as "not P1", so the postfix does nothing.
            return false;
        }
    }

    // Runs the action on every living extra (slot 1 and up), unless a mirror is already under way.
    private static void ForExtras(string what, Action<Entity> action)
    {
        // Blocks re-entry: an action on an extra that reaches a patched method again cannot start
        // a second pass.
        if (_mirroring)
            return;
        _mirroring = true;
        try
        {
            var players = GameManagerUtil.PlayerEntities;
            // Slot 0 is P1 and is skipped; a null list runs no iteration.
            for (var slot = 1; players != null && slot < players.Count; slot++)
            {
                var entity = players[slot];
                // Skips extras whose native object is already gone.
                if (entity == null || entity.WasCollected)
                    continue;
                try
                {
                    // Each extra has its own try, so one failing extra still lets the later slots
                    // be processed.
                    action(entity);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[Ascension] {what} on P{slot + 1}: {e.Message}");
                }
            }
        }
        finally
        {
            // Cleared even if the loop throws, otherwise every later mirror would be skipped.
            _mirroring = false;
        }
    }

    /// <summary>
    /// Postfix: runs after P1's own StartAscension has finished.
    /// </summary>
    [HarmonyPatch(typeof(Entity), nameof(Entity.StartAscension)), HarmonyPostfix]
    private static void Started(Entity __instance)
    {
        if (!IsP1(__instance))
            return;
        // Logged only on a change, so repeated starts by P1 add no log lines.
        if (_p1 != State.Started)
            Plugin.Log.LogInfo("[Ascension] P1's unique skill started: extras too.");
        _p1 = State.Started;
        ForExtras("start", e => e.StartAscension());
    }

    /// <summary>
    /// Postfix on pause; P1's death pause is filtered out below.
    /// </summary>
    [HarmonyPatch(typeof(Entity), nameof(Entity.PauseAscension)), HarmonyPostfix]
    private static void Paused(Entity __instance)
    {
        if (!IsP1(__instance))
            return;
        // A death pauses the skill too: that pause is not copied to the extras.
        if (__instance._health != null && __instance._health.HasBeenKilled)
        {
            // _p1 keeps its value here, so a revive still restarts the skill.
            Plugin.Log.LogInfo("[Ascension] P1's unique skill paused by their death: not copied to the extras.");
            return;
        }
        if (_p1 != State.Paused)
            Plugin.Log.LogInfo("[Ascension] P1's unique skill paused: extras too.");
        _p1 = State.Paused;
        ForExtras("pause", e => e.PauseAscension());
    }

    /// <summary>
    /// Reset is replayed but does not touch _p1.
    /// </summary>
    [HarmonyPatch(typeof(Entity), nameof(Entity.ResetAscensions)), HarmonyPostfix]
    private static void Reset(Entity __instance)
    {
        if (!IsP1(__instance))
            return;
        ForExtras("reset", e => e.ResetAscensions());
    }

    /// <summary>
    /// Replayed like reset, with no state recorded.
    /// </summary>
    [HarmonyPatch(typeof(Entity), nameof(Entity.SetAscensionWithSpawnPoints)), HarmonyPostfix]
    private static void SpawnPoints(Entity __instance)
    {
        if (!IsP1(__instance))
            return;
        ForExtras("spawn points", e => e.SetAscensionWithSpawnPoints());
    }

    // A revived player gets the unique skill started again, unless P1 has it paused.
    internal static void OnRevived(Entity e, int slot)
    {
        // Skipped when P1 has the skill paused; Unknown and Started both lead to a restart.
        if (e == null || _p1 == State.Paused)
            return;
        // For an extra, the flag stops any fan-out; for P1 (slot 0) it stays false, so the Started
        // postfix also starts the extras.
        _mirroring = slot > 0;
        try
        {
            e.StartAscension();
            Plugin.Log.LogInfo($"[Ascension] P{slot + 1} got up: unique skill started again.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Ascension] P{slot + 1} restart: {ex.Message}");
        }
        finally
        {
            // Cleared in finally so a failed restart does not leave mirroring blocked.
            _mirroring = false;
        }
    }

    // A new run starts with no skill picked anywhere: the state from the last match must not
    // decide the restarts of the next one.
    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch)), HarmonyPostfix]
    private static void NewMatch()
    {
        // Until P1 starts or pauses again, revives and Sync start the skill.
        _p1 = State.Unknown;
    }

    /// <summary>
    /// Runs the panther's model setup again for an extra whose setup did not finish: restores
    /// the model reference and skin id, runs the setup with the extra's hero selected, and
    /// queues a check that CheckModelSetup runs a few seconds later.
    /// </summary>
    internal static void RetryModelSetup(Entity e, int slot, CharactersType hero, CharacterSkinData skin)
    {
        // Whatever path is taken, including the early returns and exceptions, the finally queues
        // one check due 5 seconds later, e.g. a call at unscaledTime 12.0 is checked at 17.0 or
        // after.
        try
        {
            var component = e != null ? e.GetComponent<NaturesGuardianComponent>() : null;
            // Nothing to redo when the panther already finished its setup; the check is still
            // queued.
            if (component == null || component._setUp)
                return;
            var model = e.PlayerPrefabReference;
            var hadModel = model != null;
            // Falls back to a PlayerPrefabReferences found in the entity's children.
            if (!hadModel)
                model = e.GetComponentInChildren<PlayerPrefabReferences>();
            if (model == null)
            {
                Plugin.Log.LogWarning($"[Ascension] P{slot + 1}'s panther: the hero has no model to copy.");
                return;
            }
            // The entity's reference is written only when it was missing, so an existing one is
            // never replaced.
            if (!hadModel)
                e.PlayerPrefabReference = model;
            var hadSkin = !string.IsNullOrEmpty(model.SpawnedCharacterSkinId);
            // The skin id is filled only when empty and a skin was passed; an existing id stays.
            if (!hadSkin && skin != null)
                model.SpawnedCharacterSkinId = skin.CharacterSkinID;
            component._originalModel = model;
            // The global selected character is swapped to the extra's hero only around the
            // StartCoroutine call and restored in finally, even if starting the routine throws.
            var profiles = Global.PlayerProfile.SelectedCharacter;
            var saved = profiles.CharacterIdAsEnum;
            try
            {
                profiles.CharacterIdAsEnum = hero;
                JobRunner.Instance.StartCoroutine(component.SetupAscensionModelRoutine(e));
            }
            finally
            {
                profiles.CharacterIdAsEnum = saved;
            }
            Plugin.Log.LogInfo($"[Ascension] P{slot + 1}'s panther wasn't set up; " +
                $"set up again (model {(hadModel ? "ok" : "was missing")}, skin {(hadSkin ? "ok" : "was missing")}).");
        }
        catch (Exception e2)
        {
            Plugin.Log.LogWarning($"[Ascension] P{slot + 1}'s panther setup: {e2.Message}");
        }
        finally
        {
            // again = false: a failed setup seen at this check gets one more try from
            // CheckModelSetup.
            _checks.Add((e, slot, hero, skin, Time.unscaledTime + 5f, false));
        }
    }

    // The Demonic Binding swap model, read off the ability's data.
    private static string DemonicModelPath()
    {
        // Only a non-empty path is cached; a failed search is repeated and logged on each call.
        if (!string.IsNullOrEmpty(_demonicPath))
            return _demonicPath;
        try
        {
            // The first Demonic Binding data with a non-empty prefab name wins; later ones are
            // ignored.
            foreach (var b in Resources.FindObjectsOfTypeAll<SkillTreeDemonicBindingSO>())
            {
                if (b != null && !string.IsNullOrEmpty(b.AscensionModelPrefabName))
                {
                    _demonicPath = b.AscensionModelPrefabName;
                    break;
                }
            }
        }
        catch (Exception e)
        {
            // A failure leaves the cache empty, so the result is null unless an earlier call had
            // filled it.
            Plugin.Log.LogWarning($"[Ascension] Demonic Binding model path: {e.Message}");
        }
        Plugin.Log.LogInfo($"[Ascension] Demonic Binding model path: {_demonicPath ?? "not found"}.");
        return _demonicPath;
    }

    // Setups to check once their time has come.
    private static readonly List<(Entity entity, int slot, CharactersType hero, CharacterSkinData skin, float at, bool again)> _checks = new();

    // Everything this hook does is wrapped: it must not throw into every frame of the game.
    // A setup that did not take is run a second time and checked again 5 seconds later;
    // after that second setup it is only logged.
    [HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update)), HarmonyPostfix]
    private static void CheckModelSetup()
    {
        // Cheap exit on the usual frame with nothing queued.
        if (_checks.Count == 0)
            return;
        var now = Time.unscaledTime;
        // Iterates backwards because entries are removed and appended during the loop; an appended
        // entry lands past i and is not visited this frame.
        for (var i = _checks.Count - 1; i >= 0; i--)
        {
            var t = _checks[i];
            if (now < t.at)
                continue;
            // Removed before the work, so an entry that throws is not retried every frame.
            _checks.RemoveAt(i);
            try
            {
                if (t.entity == null || t.entity.WasCollected)
                    continue;
                var redo = false;
                foreach (var a in Ascensions)
                {
                    var component = a.Get(t.entity);
                    if (component == null)
                        continue;
                    var set = a.SetUp(component);
                    var paused = a.Paused(component);
                    Plugin.Log.LogInfo($"[Ascension] P{t.slot + 1}'s {a.Name} {(set ? "is set up" : "is NOT set up")} (paused {paused}" +
                        $"{(t.again ? ", after a second setup" : "")}).");
                    // Example: not set up, not paused, again false → set up again; the same state
                    // with again true is only logged.
                    if (set || paused || t.again)
                        continue; // fine, or a third one is no use
                    if (a.Routine == null)
                    {
                        Plugin.Log.LogWarning($"[Ascension] P{t.slot + 1}'s {a.Name}: can't be set up again by the mod.");
                        continue;
                    }
                    // |= always calls SetUpAgain and turns redo true if any ascension was retried,
                    // so one re-check covers all of them.
                    redo |= SetUpAgain(t.entity, t.slot, t.hero, t.skin, a, component);
                }
                if (redo)
                    _checks.Add((t.entity, t.slot, t.hero, t.skin, now + 5f, true));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Ascension] P{t.slot + 1} check: {e.Message}");
            }
        }
    }

    // One who stayed without a finished setup: the model field restored, then the whole setup
    // again with the extra's hero selected.
    private static bool SetUpAgain(Entity e, int slot, CharactersType hero, CharacterSkinData skin, Ascension a, Component comp)
    {
        try
        {
            // The entity's reference first, else one from its children.
            var model = e.PlayerPrefabReference ?? e.GetComponentInChildren<PlayerPrefabReferences>();
            if (model == null)
            {
                Plugin.Log.LogWarning($"[Ascension] P{slot + 1}'s {a.Name}: the hero has no model to copy.");
                return false;
            }
            // Written back so the entity and the component point at the same model.
            e.PlayerPrefabReference = model;
            if (string.IsNullOrEmpty(model.SpawnedCharacterSkinId) && skin != null)
                model.SpawnedCharacterSkinId = skin.CharacterSkinID;
            // Set before the routine is built, so the routine sees the restored model.
            a.SetModel(comp, model);
            var profiles = Global.PlayerProfile.SelectedCharacter;
            var saved = profiles.CharacterIdAsEnum;
            try
            {
                profiles.CharacterIdAsEnum = hero;
                // Built and started while the extra's hero is selected; the previous selection is
                // restored in finally.
                var routine = a.Routine(comp, e);
                if (routine == null)
                {
                    Plugin.Log.LogWarning($"[Ascension] P{slot + 1}'s {a.Name}: nothing to run.");
                    return false;
                }
                JobRunner.Instance.StartCoroutine(routine);
            }
            finally
            {
                profiles.CharacterIdAsEnum = saved;
            }
            Plugin.Log.LogInfo($"[Ascension] P{slot + 1}'s {a.Name} set up again.");
            // True only when a coroutine was started, which makes CheckModelSetup queue the final
            // check.
            return true;
        }
        catch (Exception e2)
        {
            Plugin.Log.LogWarning($"[Ascension] P{slot + 1}'s {a.Name} setup: {e2.Message}");
            // A failure counts as no retry, so it does not cause another check on its own.
            return false;
        }
    }

    // Brings an extra's unique skill in line with P1's: paused if P1's is paused, started otherwise.
    internal static void Sync(Entity e, int slot)
    {
        // Intended for one player at a time, e.g. a newly present extra; _p1 decides the
        // direction.
        if (e == null)
            return;
        // Set so any patched call reached from here does not replay on the extras.
        _mirroring = true;
        try
        {
            if (_p1 == State.Paused)
                e.PauseAscension();
            else
                e.StartAscension();
            // Paused only for State.Paused; Unknown and Started both log "started".
            Plugin.Log.LogInfo($"[Ascension] P{slot + 1}'s unique skill {(_p1 == State.Paused ? "paused" : "started")} (P1's: {_p1}).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Ascension] P{slot + 1} sync: {ex.Message}");
        }
        finally
        {
            _mirroring = false;
        }
    }
}
