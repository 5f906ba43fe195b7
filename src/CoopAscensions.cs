/*
 * Harmony postfixes on Entity's unique-skill methods copy each call made on P1 to every other slot
 * in GameManagerUtil.PlayerEntities. The field _p1 keeps P1's last start or pause so that
 * OnRevived and Sync can follow it, and a new match sets it back to Unknown. The shared _mirroring
 * flag makes ForExtras do nothing while a copied call, a revive restart or a Sync is running.
 * RetryModelSetup and SetUpAgain briefly set the profile's selected hero to the extra's hero while
 * they start a setup coroutine, and they queue entries in _checks, which a GameLoop.Update postfix
 * handles once their unscaled time has passed. Finalizers on each skill's setup coroutine swallow
 * its exceptions and hide the model it left behind.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop;

/// Unique skills of the extra players.
///
/// When P1's unique skill is started, paused, reset or given its spawn points, the same is done
/// for every extra player. P1's death pauses his skill, but that pause is not copied to the
/// extras. A hero who gets up has his skill started again unless P1's is paused, and Sync brings
/// an extra in line with P1's last known state.
///
/// The mod also looks at an extra's skill components five seconds after his model setup was
/// retried, and runs the setup routine again for each component that is neither set up nor
/// paused. A setup routine that throws gets its leftover model hidden.
internal static partial class CoopAscensions
{
    /// <summary>
    /// Unknown lasts from the start of a match until P1's first mirrored start or pause. Sync
    /// treats it like Started, and OnRevived blocks only Paused.
    /// </summary>
    private enum State { Unknown, Started, Paused }
    /// <summary>
    /// A pause caused by P1's death never changes this value, so it still holds the state from
    /// before the death.
    /// </summary>
    private static State _p1 = State.Unknown;

    /// <summary>
    /// Adapts one skill component type to shared delegates, so CheckModelSetup and SetUpAgain can
    /// handle all eight skills in one loop.
    /// </summary>
    private sealed class Ascension
    {
        public string Name;
        public Func<Entity, UnityEngine.Component> Get;                       // the component on the playable entity, or null
        /// <summary>
        /// Reads the component's setup-finished flag, which has a different member name on
        /// different types (_setUp, _isSetup, HasCompletedSetup).
        /// </summary>
        public Func<UnityEngine.Component, bool> SetUp;
        public Func<UnityEngine.Component, bool> Paused;
        public Action<UnityEngine.Component, PlayerPrefabReferences> SetModel; // sets the component's original model
        /// <summary>
        /// Only the Demonic Binding entry can return null here, when DemonicModelPath finds no
        /// prefab name. SetUpAgain then logs "nothing to run" and reports failure.
        /// </summary>
        public Func<UnityEngine.Component, Entity, Il2CppSystem.Collections.IEnumerator> Routine;  // may return null if the setup can't run
        public Func<UnityEngine.Component, PlayerPrefabReferences> Leftover;  // the setup's leftover model (per component)
    }

    /// <summary>
    /// The order of entries sets the order of the per-skill log lines in each check. The type in
    /// each entry's Cast calls must be the same as the type its Get looks up.
    /// </summary>
    private static readonly Ascension[] Ascensions = new[]
    {
        new Ascension
        {
            // Name is used only in log messages.
            Name = "panther",
            Get = e => e.GetComponent<NaturesGuardianComponent>(),
            SetUp = c => c.Cast<NaturesGuardianComponent>()._setUp,
            Paused = c => c.Cast<NaturesGuardianComponent>()._isPaused,
            SetModel = (c, m) => c.Cast<NaturesGuardianComponent>()._originalModel = m,
            Routine = (c, e) => c.Cast<NaturesGuardianComponent>().SetupAscensionModelRoutine(e),
            Leftover = c => c.Cast<NaturesGuardianComponent>()._ridingModel,
        },
        new Ascension
        {
            Name = "Arcane Power",
            Get = e => e.GetComponent<ArcanePowerComponent>(),
            SetUp = c => c.Cast<ArcanePowerComponent>()._setUp,
            Paused = c => c.Cast<ArcanePowerComponent>()._isPaused,
            SetModel = (c, m) => c.Cast<ArcanePowerComponent>()._originalModel = m,
            Routine = (c, e) => c.Cast<ArcanePowerComponent>().SetupAscensionModelRoutine(e),
            Leftover = c => c.Cast<ArcanePowerComponent>()._arcanePowerModel,
        },
        new Ascension
        {
            Name = "Concentration",
            Get = e => e.GetComponent<ConcentrationComponent>(),
            SetUp = c => c.Cast<ConcentrationComponent>()._setUp,
            Paused = c => c.Cast<ConcentrationComponent>()._isPaused,
            SetModel = (c, m) => c.Cast<ConcentrationComponent>()._originalModel = m,
            Routine = (c, e) => c.Cast<ConcentrationComponent>().SetupAscensionModelRoutine(e),
            Leftover = c => c.Cast<ConcentrationComponent>()._concentrationModel,
        },
        new Ascension
        {
            Name = "Demonic Binding",
            Get = e => e.GetComponent<DemonicBindingComponent>(),
            SetUp = c => c.Cast<DemonicBindingComponent>()._isSetup,
            Paused = c => c.Cast<DemonicBindingComponent>()._isPaused,
            SetModel = (c, m) => c.Cast<DemonicBindingComponent>()._originalModel = m,
            Routine = (c, e) => DemonicModelPath() is { } p ? c.Cast<DemonicBindingComponent>().SetupAscensionModelRoutine(e, p) : null,
            Leftover = c => c.Cast<DemonicBindingComponent>()._ascensionModel,
        },
        new Ascension
        {
            Name = "Divine Inspiration",
            Get = e => e.GetComponent<DivineInspirationComponent>(),
            SetUp = c => c.Cast<DivineInspirationComponent>()._setUp,
            Paused = c => c.Cast<DivineInspirationComponent>()._isPaused,
            SetModel = (c, m) => c.Cast<DivineInspirationComponent>()._originalModel = m,
            Routine = (c, e) => c.Cast<DivineInspirationComponent>().SetupAscensionModelRoutine(e),
            Leftover = c => c.Cast<DivineInspirationComponent>()._ascensionModel,
        },
        new Ascension
        {
            Name = "Mechatron",
            Get = e => e.GetComponent<MechatronComponent>(),
            SetUp = c => c.Cast<MechatronComponent>()._setUp,
            Paused = c => c.Cast<MechatronComponent>()._isPaused,
            SetModel = (c, m) => c.Cast<MechatronComponent>()._originalModel = m,
            Routine = (c, e) => c.Cast<MechatronComponent>().SetupAscensionModelRoutine(e),
            Leftover = c => c.Cast<MechatronComponent>()._robotModel,
        },
        new Ascension
        {
            Name = "Myrmidon's Favor",
            Get = e => e.GetComponent<MyrmidonFavorComponent>(),
            SetUp = c => c.Cast<MyrmidonFavorComponent>().HasCompletedSetup,
            Paused = c => c.Cast<MyrmidonFavorComponent>()._isPaused,
            SetModel = (c, m) => c.Cast<MyrmidonFavorComponent>().OriginalModel = m,
            Routine = (c, e) => c.Cast<MyrmidonFavorComponent>().SetupAscensionModelRoutine(e),
            Leftover = c => c.Cast<MyrmidonFavorComponent>().ModelWithWeapon,
        },
        new Ascension
        {
            Name = "Siege Expert",
            Get = e => e.GetComponent<SiegeExpertComponent>(),
            SetUp = c => c.Cast<SiegeExpertComponent>()._isSetup,
            Paused = c => c.Cast<SiegeExpertComponent>()._isPaused,
            SetModel = (c, m) => c.Cast<SiegeExpertComponent>()._originalModel = m,
            Routine = (c, e) => c.Cast<SiegeExpertComponent>().SetupAscensionModelRoutine(e),
            Leftover = c => c.Cast<SiegeExpertComponent>()._ascensionModel,
        },
    };

    /// <summary>
    /// Returns true only when at least two players exist and e is the same native object as slot 0.
    /// In solo play it is always false, so nothing is mirrored.
    /// </summary>
    private static bool IsP1(Entity e)
    {
        // Any exception while reading the player list counts as "not P1", so the postfixes simply
        // do nothing.
        try
        {
            // The comparison uses the Il2Cpp Pointer values, not the references of the managed
            // wrappers.
            var pl = GameManagerUtil.PlayerEntities;
            return e != null && pl != null && pl.Count > 1 && pl[0] != null &&
                   pl[0].Pointer == e.Pointer;
        }
        catch { return false; }
    }

    /// <summary>
    /// Set while mirrored calls, a revive restart or a Sync run on an entity. ForExtras checks it
    /// so those calls are not spread to the extras again.
    /// </summary>
    private static bool _mirroring;

    /// <summary>
    /// Visits slots 1 and up, and skips null or collected entities. When the action throws for one
    /// extra, the error is logged with the 1-based player number (slot 1 is "P2") and the loop goes
    /// on to the next extra.
    /// </summary>
    private static void ForExtras(string what, Action<Entity> action)
    {
        if (_mirroring) return;
        // The flag is cleared in finally, so an exception from the player list cannot leave
        // mirroring blocked for good.
        _mirroring = true;
        try
        {
            var pl = GameManagerUtil.PlayerEntities;
            for (int slot = 1; pl != null && slot < pl.Count; slot++)
            {
                var e = pl[slot];
                if (e == null || e.WasCollected) continue;
                try { action(e); }
                catch (Exception ex) { Plugin.Log.LogWarning($"[Ascension] {what} on P{slot + 1}: {ex.Message}"); }
            }
        }
        finally { _mirroring = false; }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Entity), nameof(Entity.StartAscension))]
    private static void Started(Entity __instance)
    {
        // As a postfix this runs after P1's own start has finished, and only then are the extras
        // started.
        if (!IsP1(__instance)) return;
        // Logs only when the state changes. For example, Unknown to Started logs once, and a
        // second start while already Started logs nothing.
        if (_p1 != State.Started) Plugin.Log.LogInfo("[Ascension] P1's unique skill started: extras too.");
        _p1 = State.Started;
        ForExtras("start", e => e.StartAscension());
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Entity), nameof(Entity.PauseAscension))]
    private static void Paused(Entity __instance)
    {
        if (!IsP1(__instance)) return;
        // A death pause leaves _p1 unchanged. Because of that, when P1 gets up, OnRevived still
        // sees Started (or Unknown) and restarts the skill.
        if (__instance._health != null && __instance._health.HasBeenKilled)
        {
            // P1's death paused the skill: the extras stay as they are.
            Plugin.Log.LogInfo("[Ascension] P1's unique skill paused by their death: not copied to the extras.");
            return;
        }
        if (_p1 != State.Paused) Plugin.Log.LogInfo("[Ascension] P1's unique skill paused: extras too.");
        _p1 = State.Paused;
        ForExtras("pause", e => e.PauseAscension());
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Entity), nameof(Entity.ResetAscensions))]
    private static void Reset(Entity __instance)
    {
        // A reset does not touch _p1, so a later Sync still follows the last start or pause.
        if (!IsP1(__instance)) return;
        ForExtras("reset", e => e.ResetAscensions());
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Entity), nameof(Entity.SetAscensionWithSpawnPoints))]
    private static void SpawnPoints(Entity __instance)
    {
        if (!IsP1(__instance)) return;
        ForExtras("spawn points", e => e.SetAscensionWithSpawnPoints());
    }

    /// A hero who got up gets his unique skill started again, unless P1's skill is paused.
    /// Only an extra's restart is kept from being copied to the others.
    internal static void OnRevived(Entity e, int slot)
    {
        // For slot 0 the flag stays false, so the Started postfix will also start every extra. For
        // an extra, the flag is set until the restart returns.
        if (e == null || _p1 == State.Paused) return;
        _mirroring = slot > 0;
        try
        {
            e.StartAscension();
            Plugin.Log.LogInfo($"[Ascension] P{slot + 1} got up: unique skill started again.");
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Ascension] P{slot + 1} restart: {ex.Message}"); }
        finally { _mirroring = false; }
    }

    /// <summary>
    /// Clearing the state makes Sync and OnRevived in a new match start skills instead of keeping a
    /// pause from the last match.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
    private static void NewMatch() { _p1 = State.Unknown; }

    /// Sets an extra's Nature's Guardian up again when it isn't set up: the component gets the
    /// hero's model (and the skin, if the model has none) and its setup routine runs with the
    /// slot's hero selected. The extra's skills are checked again five seconds later.
    internal static void RetryModelSetup(Entity e, int slot, CharactersType hero, CharacterSkinData skin)
    {
        // Handles Nature's Guardian only. The check is queued in finally, so it is scheduled even
        // after an early return or an exception, and CheckModelSetup can then retry any of the
        // extra's skills once.
        try
        {
            var p = e != null ? e.GetComponent<NaturesGuardianComponent>() : null;
            if (p == null || p._setUp) return;
            var model = e.PlayerPrefabReference;
            bool hadModel = model != null;
            // The model found on a child is also stored on the entity further down. The log then
            // reports the model as "was missing".
            if (model == null) model = e.GetComponentInChildren<PlayerPrefabReferences>();
            if (model == null)
            {
                Plugin.Log.LogWarning($"[Ascension] P{slot + 1}'s panther: the hero has no model to copy.");
                return;
            }
            if (!hadModel) e.PlayerPrefabReference = model;
            // A skin id that is already set is kept. Only an empty id is filled from the skin
            // given by the caller.
            bool hadSkin = !string.IsNullOrEmpty(model.SpawnedCharacterSkinId);
            if (!hadSkin && skin != null) model.SpawnedCharacterSkinId = skin.CharacterSkinID;
            p._originalModel = model;
            // The profile's selected hero is shared state. It is restored in finally even if
            // starting the coroutine throws.
            var sel = Global.PlayerProfile.SelectedCharacter;
            var ownHero = sel.CharacterIdAsEnum;
            try
            {
                // The original hero is set back as soon as StartCoroutine returns, so only what
                // the routine reads before then sees the extra's hero.
                sel.CharacterIdAsEnum = hero;                    // the routine reads the selected hero
                JobRunner.Instance.StartCoroutine(p.SetupAscensionModelRoutine(e));
            }
            finally { sel.CharacterIdAsEnum = ownHero; }
            Plugin.Log.LogInfo($"[Ascension] P{slot + 1}'s panther wasn't set up; set up again (model {(hadModel ? "ok" : "was missing")}, skin {(hadSkin ? "ok" : "was missing")}).");
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Ascension] P{slot + 1}'s panther setup: {ex.Message}"); }
        finally
        {
            // Unscaled time is used so that a time scale of zero does not delay the check. An
            // entry created at 12.0 s is due at 17.0 s.
            _checks.Add((e, slot, hero, skin, Time.unscaledTime + 5f, false));
        }
    }

    /// When a skill's setup routine throws, the model it was setting up can stay visible: hide
    /// that leftover, log the first line of the error and swallow the exception.
    private static System.Exception Failed(System.Exception ex, PlayerPrefabReferences model, string name)
    {
        // A Harmony finalizer that returns null swallows the exception. This method returns null
        // on every path, so no setup failure reaches the game.
        if (ex == null) return null;
        // The model is deactivated only if it is active itself. An exception while hiding it is
        // ignored so that the log line still follows.
        try { if (model != null && model.gameObject.activeSelf) model.gameObject.SetActive(false); }
        catch { }
        // Keeps only the first line of the message; for example, "Bad index\n  at ..." becomes
        // "Bad index". A newline at index 0 keeps the whole message.
        string what = ex.Message ?? ""; var nl = what.IndexOf('\n'); if (nl > 0) what = what.Substring(0, nl);
        Plugin.Log.LogWarning($"[Ascension] {name}'s model setup failed ({what.Trim()}); that model hidden, the mod sets it up again.");
        return null;
    }

    /// <summary>
    /// The leftover field is read only when an exception occurred, so normal MoveNext steps just
    /// pass through. The ?. covers a coroutine whose owner reference is null.
    /// </summary>
    [HarmonyFinalizer, HarmonyPatch(typeof(NaturesGuardianComponent._SetupAscensionModelRoutine_d__31), nameof(NaturesGuardianComponent._SetupAscensionModelRoutine_d__31.MoveNext))]
    private static System.Exception PantherFailed(System.Exception __exception, NaturesGuardianComponent._SetupAscensionModelRoutine_d__31 __instance)
    { return Failed(__exception, __exception == null ? null : __instance.__4__this?._ridingModel, "panther"); }

    [HarmonyFinalizer, HarmonyPatch(typeof(ArcanePowerComponent._SetupAscensionModelRoutine_d__24), nameof(ArcanePowerComponent._SetupAscensionModelRoutine_d__24.MoveNext))]
    private static System.Exception ArcaneFailed(System.Exception __exception, ArcanePowerComponent._SetupAscensionModelRoutine_d__24 __instance)
    { return Failed(__exception, __exception == null ? null : __instance.__4__this?._arcanePowerModel, "Arcane Power"); }

    [HarmonyFinalizer, HarmonyPatch(typeof(ConcentrationComponent._SetupAscensionModelRoutine_d__22), nameof(ConcentrationComponent._SetupAscensionModelRoutine_d__22.MoveNext))]
    private static System.Exception ConcentrationFailed(System.Exception __exception, ConcentrationComponent._SetupAscensionModelRoutine_d__22 __instance)
    { return Failed(__exception, __exception == null ? null : __instance.__4__this?._concentrationModel, "Concentration"); }

    [HarmonyFinalizer, HarmonyPatch(typeof(DemonicBindingComponent._SetupAscensionModelRoutine_d__32), nameof(DemonicBindingComponent._SetupAscensionModelRoutine_d__32.MoveNext))]
    private static System.Exception DemonicFailed(System.Exception __exception, DemonicBindingComponent._SetupAscensionModelRoutine_d__32 __instance)
    { return Failed(__exception, __exception == null ? null : __instance.__4__this?._ascensionModel, "Demonic Binding"); }

    [HarmonyFinalizer, HarmonyPatch(typeof(DivineInspirationComponent._SetupAscensionModelRoutine_d__23), nameof(DivineInspirationComponent._SetupAscensionModelRoutine_d__23.MoveNext))]
    private static System.Exception DivineFailed(System.Exception __exception, DivineInspirationComponent._SetupAscensionModelRoutine_d__23 __instance)
    { return Failed(__exception, __exception == null ? null : __instance.__4__this?._ascensionModel, "Divine Inspiration"); }

    [HarmonyFinalizer, HarmonyPatch(typeof(MechatronComponent._SetupAscensionModelRoutine_d__24), nameof(MechatronComponent._SetupAscensionModelRoutine_d__24.MoveNext))]
    private static System.Exception MechatronFailed(System.Exception __exception, MechatronComponent._SetupAscensionModelRoutine_d__24 __instance)
    { return Failed(__exception, __exception == null ? null : __instance.__4__this?._robotModel, "Mechatron"); }

    [HarmonyFinalizer, HarmonyPatch(typeof(MyrmidonFavorComponent._SetupAscensionModelRoutine_d__31), nameof(MyrmidonFavorComponent._SetupAscensionModelRoutine_d__31.MoveNext))]
    private static System.Exception MyrmidonFailed(System.Exception __exception, MyrmidonFavorComponent._SetupAscensionModelRoutine_d__31 __instance)
    { return Failed(__exception, __exception == null ? null : __instance.__4__this?.ModelWithWeapon, "Myrmidon's Favor"); }

    [HarmonyFinalizer, HarmonyPatch(typeof(SiegeExpertComponent._SetupAscensionModelRoutine_d__27), nameof(SiegeExpertComponent._SetupAscensionModelRoutine_d__27.MoveNext))]
    private static System.Exception SiegeFailed(System.Exception __exception, SiegeExpertComponent._SetupAscensionModelRoutine_d__27 __instance)
    { return Failed(__exception, __exception == null ? null : __instance.__4__this?._ascensionModel, "Siege Expert"); }

    /// <summary>
    /// Holds the first non-empty prefab name found. While it stays null or empty, every call
    /// searches again and logs again.
    /// </summary>
    private static string _demonicPath;

    private static string DemonicModelPath()
    {
        // After a name has been found, each later call returns it at once without logging.
        if (!string.IsNullOrEmpty(_demonicPath)) return _demonicPath;
        try
        {
            // FindObjectsOfTypeAll also returns loaded assets that are not in a scene, so the
            // skill-tree data can be found without a live object.
            var objs = Resources.FindObjectsOfTypeAll<SkillTreeDemonicBindingSO>();
            foreach (var o in objs)
                if (o != null && !string.IsNullOrEmpty(o.AscensionModelPrefabName)) { _demonicPath = o.AscensionModelPrefabName; break; }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[Ascension] Demonic Binding model path: {e.Message}"); }
        Plugin.Log.LogInfo($"[Ascension] Demonic Binding model path: {_demonicPath ?? "not found"}.");
        return _demonicPath;
    }

    /// <summary>
    /// Each entry holds the extra, its slot, hero and skin, the unscaled time when it is due, and
    /// whether it is the follow-up after a retry.
    /// </summary>
    private static readonly List<(Entity e, int slot, CharactersType hero, CharacterSkinData skin, float check, bool again)> _checks = new();

    /// Runs the scheduled checks whose time has come: for each skill component of the extra,
    /// logs whether it is set up and paused. A component that is neither gets its setup routine
    /// run again (only once), and the extra is checked once more five seconds later.
    [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
    private static void CheckModelSetup()
    {
        if (_checks.Count == 0) return;
        float now = Time.unscaledTime;
        // Walking backwards lets RemoveAt(i) leave the unvisited lower indexes in place. An entry
        // appended during the loop lands past i, so it is not handled this frame.
        for (int i = _checks.Count - 1; i >= 0; i--)
        {
            var (e, slot, hero, skin, at, again) = _checks[i];
            if (now < at) continue;
            // The entry is removed before it is handled, so a check that throws is not repeated
            // every frame.
            _checks.RemoveAt(i);
            try
            {
                // continue inside the try skips a collected entity; its entry has already been
                // removed.
                if (e == null || e.WasCollected) continue;
                bool started = false;
                foreach (var a in Ascensions)
                {
                    var c = a.Get(e);
                    if (c == null) continue;
                    bool setup = a.SetUp(c), paused = a.Paused(c);
                    Plugin.Log.LogInfo($"[Ascension] P{slot + 1}'s {a.Name} {(setup ? "is set up" : "is NOT set up")} (paused {paused}{(again ? ", after a second setup" : "")}).");
                    // Follow-up entries (again is true) only log. This keeps each extra to at most
                    // one retry per chain of checks.
                    if (setup || paused || again) continue;            // nothing to set up, or already retried
                    if (a.Routine == null)
                    {
                        Plugin.Log.LogWarning($"[Ascension] P{slot + 1}'s {a.Name}: can't be set up again by the mod.");
                        continue;
                    }
                    // Several skills can be restarted in one pass, but they share one follow-up
                    // entry for the extra.
                    started |= SetUpAgain(e, slot, hero, skin, a, c);
                }
                // The follow-up time is based on the now captured for this pass, so it is five
                // seconds after this pass.
                if (started) _checks.Add((e, slot, hero, skin, now + 5f, true)); // look at the result five seconds later
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Ascension] P{slot + 1} check: {ex.Message}"); }
        }
    }

    // One who stayed without a finished setup: the model field restored, then the whole setup
    // again with the extra's hero selected.
    private static bool SetUpAgain(Entity e, int slot, CharactersType hero, CharacterSkinData skin, Ascension a, Component comp)
    {
        try
        {
            // Unlike RetryModelSetup, this always writes the model back to the entity, even if it
            // was already there.
            var model = e.PlayerPrefabReference ?? e.GetComponentInChildren<PlayerPrefabReferences>();
            if (model == null)
            {
                Plugin.Log.LogWarning($"[Ascension] P{slot + 1}'s {a.Name}: the hero has no model to copy.");
                return false;
            }
            e.PlayerPrefabReference = model;
            if (string.IsNullOrEmpty(model.SpawnedCharacterSkinId) && skin != null)
                model.SpawnedCharacterSkinId = skin.CharacterSkinID;
            // The component's original-model field is set before the routine is created, so the
            // routine starts from the hero's model.
            a.SetModel(comp, model);
            var profiles = Global.PlayerProfile.SelectedCharacter;
            var saved = profiles.CharacterIdAsEnum;
            try
            {
                profiles.CharacterIdAsEnum = hero;
                // The routine is created inside the swapped-hero block, so building the enumerator
                // also sees the extra's hero. A null routine returns false after the finally
                // restores the hero.
                var routine = a.Routine(comp, e);
                if (routine == null)
                {
                    Plugin.Log.LogWarning($"[Ascension] P{slot + 1}'s {a.Name}: nothing to run.");
                    return false;
                }
                // Returning true here means only that the coroutine was started. Whether the setup
                // finished is shown by the follow-up check five seconds later.
                JobRunner.Instance.StartCoroutine(routine);
            }
            finally
            {
                profiles.CharacterIdAsEnum = saved;
            }
            Plugin.Log.LogInfo($"[Ascension] P{slot + 1}'s {a.Name} set up again.");
            return true;
        }
        catch (Exception e2)
        {
            Plugin.Log.LogWarning($"[Ascension] P{slot + 1}'s {a.Name} setup: {e2.Message}");
            return false;
        }
    }

    /// <summary>
    /// Only Paused leads to a pause; Unknown and Started both start the skill. The flag stops
    /// ForExtras, so if this entity is P1, its postfix does not spread the call to the others.
    /// </summary>
    internal static void Sync(Entity e, int slot)
    {
        if (e == null) return;
        _mirroring = true;
        try
        {
            if (_p1 == State.Paused) e.PauseAscension(); else e.StartAscension();
            Plugin.Log.LogInfo($"[Ascension] P{slot + 1}'s unique skill {(_p1 == State.Paused ? "paused" : "started")} (P1's: {_p1}).");
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Ascension] P{slot + 1} sync: {ex.Message}"); }
        finally { _mirroring = false; }
    }
}
