using System;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;

namespace SoulstoneCoop.Online;

/// <summary>
/// Crusade mode in a shared match. The host sends its own crusade state to the guests:
///
///  - the sigil: its difficulty tier and its endless level, once per match (KindSigil);
///  - the key fragment count of P1, whenever it changes (KindFragments);
///  - the boss gate opening (KindDoor) and the boss room being entered (KindRoom).
///
/// On a guest, CrusadeGameManager.UpdateAll sees the host's key count in P1's inventory
/// while it runs, and this PC's own count is put back afterwards and before saves.
/// A guest's own boss is switched off, because the host's copy is the one shown; the
/// two are paired by timing.
/// </summary>
internal static partial class NetCrusade
{
    internal const byte MsgCrusade = 36;
    private const byte KindFragments = 0;
    private const byte KindDoor = 1;
    private const byte KindRoom = 2;
    private const byte KindSigil = 3;

    // the sigil. The host sends its tier and its endless level; a guest keeps its own
    // values to put back when the match ends.
    private static int _matchNo;
    private static int _sentSigilMatch = -1;
    private static int _hostTier = -1, _hostLevel = -1;
    private static int _ownTier = -1, _ownLevel = -1;
    private static CrusadeData _sigilData;            // the run data this PC's own sigil belongs to
    private static bool _hudDone;
    private static float _hudRetry;
    private static bool _sentDoor, _sentRoom;
    private static int _ownFragments;              // this PC's own count while the host's is lent
    private static InventoryData _lent;            // the inventory that holds the host's count during an update
    private static Entity _own;             // the boss this PC made
    private static Entity _pairedCopy;      // the host's copy it was paired with
    private static bool _ownBarLogged;
    private static Entity _lastCopy;        // the last copy the host's sigil made
    /// When the sigil was last applied on this screen; -1: not yet.
    internal static float SigilUsedAt = -1f;
    private static float _ownTime = -100f;       // when this PC's own boss was set up
    private static float _lastCopyTime = -100f;
    /// Until when a titan blood collectable made on this PC is moved to _bloodPos, where the
    /// host's titan died; -1: off.
    private static float _bloodUntil = -1f;
    private static Vector3 _bloodPos;

    private static CrusadeData RunData()
    {
        try {
            return GameManagerUtil.GameData?.CrusadeManager?.CrusadeData;
        } catch {
            return null;
        }
    }

    private static void HostSendSigil()
    {
        if (_sentSigilMatch == _matchNo) return;
        CrusadeData d = RunData();
        if (d == null) return;
        // Marked sent only once run data exists, so each update retries until it does.
        _sentSigilMatch = _matchNo;
        var msg = new byte[10] { MsgCrusade, KindSigil, 0, 0, 0, 0, 0, 0, 0, 0 };
        // Layout: [0] message id, [1] kind, [2..5] tier as int32, [6..9] endless level as int32.
        // The tier goes through byte so Receive's (byte) cast gets the same value back.
        BitConverter.TryWriteBytes(new System.Span<byte>(msg, 2, 4), (int)(byte)d.DifficultyTier);
        BitConverter.TryWriteBytes(new System.Span<byte>(msg, 6, 4), d.DynamicEndlessLevel);
        OnlineSession.SendGuests(msg, true); // reliable
        Plugin.Log.LogInfo($"[Crusade] sigil {d.DifficultyTier} +{d.DynamicEndlessLevel}: sent to the guests.");
    }

    // The sigil's mark beside the floor's counter (TimeAlivePanel): the plain icon while the
    // level is 0, the icon with a value and the "+N" label above it. The sprite is the tier's
    // "Rank_Outline". Tried at most once a second until the panel is there and switched on.
    private static void Hud(int tier, int level)
    {
        int oldT = (byte)Global.CrusadeDifficultyTier;
        if (oldT == tier && Global.CrusadeDynamicLevel == level && _hudDone) return;
        // Throttled on unscaled time, so retries keep running while game time is paused or slowed.
        if (Time.unscaledTime < _hudRetry) return;
        _hudRetry = Time.unscaledTime + 1f;
        int oldLevel = Global.CrusadeDynamicLevel;
        // The globals are set before the panel checks, so they already carry the new values while
        // the mark itself is retried.
        Global.CrusadeDifficultyTier = (SigilDifficultyTierType)(byte)tier;
        Global.CrusadeDynamicLevel = level;
        var gpm = UnityEngine.Object.FindObjectOfType<GameplayPanelManager>();
        TimeAlivePanelReferences tap = gpm ? gpm.TimeAlivePanel : null;
        if (tap == null || tap.CrusadersIntensityIcon == null
            || tap.CrusadersIntensityIconWithValue == null || tap.CrusadersIntensityLabel == null)
        { _hudDone = false; return; }
        // Drawing is put off while none of the mark's parts are showing.
        bool on = tap.CrusadersIntensityHolder.activeInHierarchy
            || tap.CrusadersIntensityIcon.gameObject.activeSelf
            || tap.CrusadersIntensityIconWithValue.gameObject.activeSelf;
        if (!on) { _hudDone = false; return; }
        string path = $"Game-Modes/Crusade-Rank-Icons/{(SigilDifficultyTierType)(byte)tier}_Rank_Outline";
        bool run = level > 0;
        tap.CrusadersIntensityIcon.gameObject.SetActive(!run);
        tap.CrusadersIntensityIconWithValue.gameObject.SetActive(run);
        tap.CrusadersIntensityLabel.gameObject.SetActive(run);
        if (run) ((TMP_Text)tap.CrusadersIntensityLabel).text = "+" + level.ToString();
        AsyncUtil.LoadSpriteAndSetImageAsync(run ? tap.CrusadersIntensityIconWithValue : tap.CrusadersIntensityIcon, path,
            SpritePlaceholderType.UIFeedback, false);
        _hudDone = true;
        Plugin.Log.LogInfo($"[Crusade] sigil on this PC's screen: was {(SigilDifficultyTierType)(byte)oldT} +{oldLevel}, now {(SigilDifficultyTierType)(byte)tier} +{level} ('{path}').");
    }

    /// <summary>Guest only: once the host's sigil is known, it goes into this PC's run data and
    /// on its HUD. This PC's own sigil is kept the first time, for RestoreSigil to put back.</summary>
    private static void GuestUseHostSigil()
    {
        if (_hostTier < 0 || !OnlineSession.IsGuest) return;
        CrusadeData d = RunData();
        if (d == null) return;
        if (_ownTier < 0)
        {
            _ownTier = (byte)d.DifficultyTier;
            _ownLevel = d.DynamicEndlessLevel;
            _sigilData = d;
        }
        // Written only on a change, so calling this on every update costs nothing more.
        if ((byte)d.DifficultyTier != _hostTier || d.DynamicEndlessLevel != _hostLevel)
        {
            d.DifficultyTier = (SigilDifficultyTierType)(byte)_hostTier;
            d.DynamicEndlessLevel = _hostLevel;
            SigilUsedAt = Time.unscaledTime;
            Plugin.Log.LogInfo($"[Crusade] host's sigil {d.DifficultyTier} +{d.DynamicEndlessLevel} used here (mine, {(SigilDifficultyTierType)(byte)_ownTier} +{_ownLevel}, is kept).");
        }
        Hud(_hostTier, _hostLevel);
    }

    /// <summary>Put this PC's own sigil back into the run data and on the HUD, and forget
    /// the host's.</summary>
    internal static void RestoreSigil()
    {
        // The host's sigil is forgotten even when no own sigil was kept.
        _hostTier = _hostLevel = -1;
        if (_ownTier < 0) return;
        try {
            // Falls back to the run data the own sigil was taken from when none is current.
            CrusadeData d = RunData() ?? _sigilData;
            if (d != null && !d.WasCollected) {
                d.DifficultyTier = (SigilDifficultyTierType)(byte)_ownTier;
                d.DynamicEndlessLevel = _ownLevel;
                Plugin.Log.LogInfo($"[Crusade] sigil restored here: {d.DifficultyTier} +{d.DynamicEndlessLevel}.");
            }
            _hudDone = false; _hudRetry = 0;
            // With tier 0 Hud is not called, so only the globals are set back and the mark is not
            // redrawn.
            if (_ownTier > 0) Hud(_ownTier, _ownLevel);   // put the old mark back in
            else { Global.CrusadeDifficultyTier = (SigilDifficultyTierType)(byte)_ownTier; Global.CrusadeDynamicLevel = _ownLevel; }
            // Left false so the next Hud call redraws instead of returning early.
            _hudDone = false;
        } catch { }
        _ownTier = _ownLevel = -1;
        _sigilData = null;
    }


    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameManagerUtil), "StartMatch")]
    private static void NewMatch() // every run, ours or someone else's
    {
        _matchNo++;
        _hudDone = false;
        _hudRetry = 0;
        // A lent count left in from the last match is put back before the counters below are
        // reset.
        GiveBack(); // in case the last match was left with the host's count in
        // With -1 the host's first count in the new match always differs, so it is sent even when
        // it equals the last match's.
        _sentFragments = -1;   // the new match starts from its own inventory
        _hostFragments = -1;
        _sentDoor = _sentRoom = false;
        _door = null;
        _lastCopy = null;
        _pairedCopy = null; // the new match's own boss: pairing starts again
        _own = null;
    }

    private static CrusadeDoorObject _door;
    private static float _nextDoorLook;
    private static CrusadeDoorObject Door()
    {
        // FindObjectOfType is costly, so a missing or destroyed gate is looked for at most once a
        // second.
        if (_door == null || _door.WasCollected) {
            if (Time.unscaledTime >= _nextDoorLook) {
                _nextDoorLook = Time.unscaledTime + 1f;
                _door = UnityEngine.Object.FindObjectOfType<CrusadeDoorObject>();
            }
        }
        return _door != null && !_door.WasCollected ? _door : null;
    }

    /// <summary>Crusade map-fragment count from an Entity's inventory reference.</summary>
    private static int Fragments(Entity e)
    {
        try {
            // -1 when there is no entity or inventory. HostWatch sends nothing then.
            var inv = e != null && e.Inventory.HasReference ? e.Inventory.Reference.InventoryData : null;
            return inv != null ? inv.CrusadeMapKeyFragments : -1;
        } catch {
            return -1;
        }
    }

    private static void Send(byte kind, int value)
    {
        // Layout: [0] message id, [1] kind, [2..5] value as int32. Gate and room send 0.
        var msg = new byte[6] { MsgCrusade, kind, 0, 0, 0, 0 };
        BitConverter.TryWriteBytes(new System.Span<byte>(msg, 2, 4), value);
        OnlineSession.SendGuests(msg, true);
    }

    private static Entity P1()
    {
        var players = GameManagerUtil.GameData?.Players;
        return players != null && players.Count > 0 ? players[0] : null;
    }

    /// <summary>A key fragment orb aimed at another hero of a coop slot goes to P1 instead:
    /// the party's count is kept in P1's inventory.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(KeyFragmentProjectile), "FireProjectile")]
    private static void OrbsToP1(ref Entity targetEntity)
    {
        try {
            var p1 = P1();
            // Only heroes in coop slots 1 and up are redirected. P1 and entities without a slot
            // keep their target.
            if (p1 == null || targetEntity == null || targetEntity.Pointer == p1.Pointer
                || CoopPlayers.SlotOf(targetEntity) <= 0) return;
            Plugin.Log.LogInfo($"[Crusade] black orb meant for P{CoopPlayers.SlotOf(targetEntity) + 1} (whose card turn it was): given to P1.");
            targetEntity = p1;
        } catch { }
    }

    /// <summary>On a guest in an online match, an orb's amount is taken off the inventory of the
    /// hero it follows again: the count is the host's.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(KeyFragmentProjectile), "Setup")]
    private static void NoOwnOrbsOnGuest(Entity transformToFollow, int amount)
    {
        // An orb with amount 0 would change nothing, so it is skipped.
        if (!OnlineSession.IsGuest || !OnlineSession.InLobby || !CoopInput.InMatch() || amount == 0) return;
        try {
            if (GameManagerUtil.GameData?.CrusadeManager == null) return;
            var inv = transformToFollow != null && transformToFollow.Inventory.HasReference
                ? transformToFollow.Inventory.Reference.InventoryData : null;
            if (inv == null) return;
            // Takes back the amount so this PC's own inventory does not grow from its own orbs.
            // The count shown comes from the host.
            inv.CrusadeMapKeyFragments -= amount;
            Plugin.Log.LogInfo($"[Crusade] black orb here: not counted (the host's count {_hostFragments} is shown).");
        } catch { }
    }

    private static int _sentFragments = -1;  // the count the host sent last
    private static int _savedIndex = -1;     // the PlayerIndex set aside during UpdateAll

    /// <summary>The host's key count this match (MsgCrusade KindFragments). While it is known,
    /// a guest's CrusadeGameManager.UpdateAll sees it in P1's inventory (LendHostCount).
    /// -1: not known.</summary>
    private static int _hostFragments = -1;

    private static string BaseName(string n)
    {
        if (n == null) n = "";
        // Unity appends "(Clone)" to instantiated objects, so "Boss(Clone)" gives "Boss". Null
        // gives "".
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? n.Substring(0, i) : n).Trim();
    }

    private static Entity OwnTitan()
    {
        try {
            var cgm = GameManagerUtil.GameData?.CrusadeManager;
            return cgm != null ? cgm._spawnedBoss : null;
        } catch {
            return null;
        }
    }

    /// <summary>Guest only: remember the host's copy, and switch off this PC's own boss when it
    /// was set up within 20 seconds and is not paired yet.</summary>
    internal static void HideOwnTitan(Entity copy)
    {
        if (!OnlineSession.IsGuest || copy == null) return;
        _lastCopy = copy;
        _lastCopyTime = Time.unscaledTime;
        // The copy is paired only with an own boss set up in the last 20 seconds, only once per
        // own boss, and never with itself.
        var own = _own != null && !_own.WasCollected ? _own : null;
        if (own == null || own.Pointer == copy.Pointer || _pairedCopy != null
            || Time.unscaledTime - _ownTime > 20.0f) return;
        _pairedCopy = copy;
        if (own.gameObject.activeSelf) own.gameObject.SetActive(false);
        Plugin.Log.LogInfo($"[Crusade] my own '{own.name}' switched off: the host's '{copy.name}' takes its place.");
    }

    /// <summary>Guest only: the host's boss copy died. The own boss it was paired with, kept
    /// switched off, dies too, so this PC gets its own titan's end; its blood (BloodWhereHostsDied)
    /// is moved to where the host's titan died, for the next 10 seconds.</summary>
    internal static void KillOwnTitan(Entity copy)
    {
        if (!OnlineSession.IsGuest || copy == null) return;
        var own = _own != null && !_own.WasCollected ? _own : null;
        // Only the copy that took the own boss's place ends it.
        if (own == null || _pairedCopy == null || _pairedCopy.Pointer != copy.Pointer) return;
        _own = null;
        _pairedCopy = null;
        try {
            if (own._health == null || own._health.HasBeenKilled) return;
            _bloodPos = copy.transform.position;
            _bloodUntil = Time.unscaledTime + 10f;
            float max = Math.Max(1f, own._stats != null ? own._stats.GetMaxHealth() : 1f);
            // With invulnerability off, a hit of 100 times max life is certain to kill in one go.
            own._health.InvulnerabilityTime = 0f;
            UnitUtil.ChangeEntityHealth(null, own, -max * 100f, true, out _, out _, out _);
            Plugin.Log.LogInfo($"[Crusade] the host's '{copy.name}' died: my own '{own.name}' dies with it.");
        } catch (Exception ex) { Plugin.Log.LogWarning($"[Crusade] my own titan's end: {ex.Message}"); }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CrusadeGameManager), "SetupBoss")]
    private static void AfterOwnSetup(Entity bossInstance)
    {
        _ownBarLogged = false;
        // Bosses made as puppets of the host's are left alone. Only this PC's own boss is tracked.
        if (!OnlineSession.IsGuest || bossInstance == null || NetEnemies.MakingPuppet || !CoopInput.InMatch()) return;
        _own = bossInstance;
        _ownTime = Time.unscaledTime;
        _pairedCopy = null;
        // The own boss is switched off at once, even when the host's copy has not come yet.
        if (bossInstance.gameObject.activeSelf)
            bossInstance.gameObject.SetActive(false);
        // A copy that came up to 20 seconds before this boss was set up is paired now. A later
        // copy is paired in HideOwnTitan.
        if (_lastCopy != null && !_lastCopy.WasCollected && Time.unscaledTime - _lastCopyTime <= 20.0f)
            _pairedCopy = _lastCopy;
        Plugin.Log.LogInfo($"[Crusade] my own '{bossInstance.name}' switched off (the host's boss is the one shown)"
            + (_pairedCopy != null ? $": paired with the host's '{_pairedCopy.name}'" : "; waiting for the host's") + ".");
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CollectableObject), "BaseSetup")]
    private static void BloodWhereHostsDied(CollectableObject __instance)
    {
        if (_bloodUntil < 0 || Time.unscaledTime > _bloodUntil || !OnlineSession.IsGuest) return;
        try {
            if (__instance == null || __instance.TryCast<CollectableTitanBlood>() == null) return;
            Vector3 at = __instance.transform.position;
            Vector3 d = at - _bloodPos;
            // The blood is moved only when it is more than 2 units away (4 = 2²). Height stays
            // where it was made. For example, made at (10,0,10) with _bloodPos (11,0,11): d² = 2,
            // so it stays put.
            if (d.sqrMagnitude > 4f)
                __instance.transform.position = new Vector3(_bloodPos.x, at.y, _bloodPos.z);
            // One-shot. Only the first titan blood in the window is handled.
            _bloodUntil = -1f;
            Plugin.Log.LogInfo($"[Crusade] my titan's blood (its card) at {_bloodPos.x:0},{_bloodPos.z:0}, where the host's titan died (made at {at.x:0},{at.z:0}).");
        } catch { }
    }

    /// <summary>
    /// Runs first among the UpdateAll prefixes so every later patch and the update itself see
    /// PlayerIndex 0. The index is set aside only when it differs, and _savedIndex is cleared first
    /// so a value left from an earlier update is never restored.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(CrusadeGameManager), "UpdateAll")]
    private static void P1DuringUpdate()
    {
        _savedIndex = -1;
        try {
            var d = GameManagerUtil.GameData;
            if (d != null && d.PlayerIndex != 0) { _savedIndex = d.PlayerIndex; d.PlayerIndex = 0; }
        } catch { }
    }

    /// <summary>
    /// Runs last so HostWatch, GiveBackAfterUpdate and other postfixes still see PlayerIndex 0.
    /// Nothing is restored when the prefix set nothing aside (-1).
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(CrusadeGameManager), "UpdateAll")]
    private static void TurnBackAfterUpdate()
    {
        if (_savedIndex < 0) return;
        try {
            var d = GameManagerUtil.GameData;
            if (d != null) d.PlayerIndex = _savedIndex;
        } catch { }
        _savedIndex = -1;
    }

    /// <summary>The host sends its sigil once per match, P1's key fragment count on a change,
    /// and the boss gate and boss room triggers once each when they are done.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(CrusadeGameManager), "UpdateAll")]
    private static void HostWatch()
    {
        // Sent only with at least one guest in the session.
        if (!OnlineSession.IsHost || OnlineSession.Members.Count < 2 || !CoopInput.InMatch()) return;
        try {
            HostSendSigil();
            int n = Fragments(P1());
            if (n >= 0 && n != _sentFragments) {
                _sentFragments = n;
                Send(KindFragments, n);
                Plugin.Log.LogInfo($"[Crusade] key fragments {n}: sent to the guests.");
            }
            var door = Door();
            if (door == null) return;
            // NotInteractable means the trigger is done. Each is sent once per match (reset in
            // NewMatch).
            if (!_sentDoor && door.DoorTrigger != null
                && door.DoorTrigger.State == InteractableTriggerState.NotInteractable) { _sentDoor = true; Send(KindDoor, 0); Plugin.Log.LogInfo("[Crusade] boss gate opened: sent to the guests."); }
            if (!_sentRoom && door.BossRoomTrigger != null
                && door.BossRoomTrigger.State == InteractableTriggerState.NotInteractable) { _sentRoom = true; Send(KindRoom, 0); Plugin.Log.LogInfo("[Crusade] boss room entered: sent to the guests."); }
        } catch { }
    }

    /// <summary>Put this PC's own count back. Cheap; called at the end of
    /// CrusadeGameManager.UpdateAll, at match start and before the game's progress is saved.</summary>
    private static void GiveBack()
    {
        if (_lent == null) return;
        try { _lent.CrusadeMapKeyFragments = _ownFragments; } catch { }
        _lent = null;
    }

    /// <summary>Guest only, before CrusadeGameManager.UpdateAll: applies the host's sigil, and
    /// while the host's key count is known, puts it in P1's inventory for the update, keeping
    /// this PC's own count to put back (GiveBack).</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CrusadeGameManager), "UpdateAll")]
    private static void LendHostCount()
    {
        // Cleared first so GiveBack only restores a count lent by this update.
        _lent = null;
        if (OnlineSession.IsGuest && OnlineSession.InLobby) {
            try { GuestUseHostSigil(); } catch { } // the host's sigil on this PC
        }
        // -1 means the host's count is not known yet, and the own count stays.
        if (_hostFragments < 0 || !OnlineSession.IsGuest || !CoopInput.InMatch()) return;
        try {
            var p1 = P1(); // the inventory the floor counter and the gate read off
            var inv = p1 != null && p1.Inventory.HasReference ? p1.Inventory.Reference.InventoryData : null;
            // Nothing is lent when the counts already match. _lent stays null, so GiveBack does
            // nothing.
            if (inv == null || inv.CrusadeMapKeyFragments == _hostFragments) return;
            _ownFragments = inv.CrusadeMapKeyFragments;
            _lent = inv;
            inv.CrusadeMapKeyFragments = _hostFragments;
        } catch { }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CrusadeGameManager), "UpdateAll")]
    private static void GiveBackAfterUpdate() => GiveBack();

    /// <summary>The saves write this PC's inventory into this PC's own save file: with the
    /// host's count in, a guest's own save would carry the host's numbers.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CrusadeGameManager), "SaveCrusadeGameData")]
    private static void GiveBackBeforeSave() => GiveBack();

    /// <summary>
    /// The second save path also has to see this PC's own count.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GameManagerUtil), "SaveGameModeProgressData")]
    private static void GiveBackBeforeSave2() => GiveBack();

    internal static void Receive(byte[] b)
    {
        // Shorter messages are dropped. A sigil also needs 10 bytes, or it falls through to the
        // other kinds.
        if (!OnlineSession.IsGuest || b.Length < 6) return;
        int v = BitConverter.ToInt32(b, 2);
        // The sigil is taken before the in-match check, so it is kept even when it arrives outside
        // a match.
        if (b[1] == KindSigil && b.Length >= 10)
        {
            _hostTier = v;
            _hostLevel = BitConverter.ToInt32(b, 6);
            Plugin.Log.LogInfo($"[Crusade] host's sigil {((SigilDifficultyTierType)(byte)_hostTier)} +{_hostLevel} received.");
            try { GuestUseHostSigil(); } catch { } // apply it at once
            return;
        }
        if (!CoopInput.InMatch()) return;
        try
        {
            if (b[1] == KindFragments)
            { _hostFragments = v; Plugin.Log.LogInfo($"[Crusade] host's key fragments {v}: my gate follows that count (my own inventory isn't changed)."); return; }
            var door = Door();
            if (door == null) { Plugin.Log.LogInfo("[Crusade] host's gate/room: no gate on this map here."); return; }
            var t = b[1] == KindDoor ? door.DoorTrigger : door.BossRoomTrigger;
            if (t == null) return;
            // Heroes are moved only when this PC has not entered the room already.
            if (b[1] == KindRoom && t.State != InteractableTriggerState.NotInteractable)
            {
                // The host entered the boss room: this PC's local heroes are moved to the
                // room's trigger, so they are in the arena as well.
                Vector3 dpos = t.transform.position;
                var ents = GameManagerUtil.PlayerEntities;
                int moved = 0;
                for (int i = 0; ents != null && i < ents.Count; i++)
                {
                    var e = ents[i];
                    // Heroes driven from another PC are skipped. Their own PC moves them.
                    if (e == null || CoopPlayers.IsNetDevice(CoopPlayers.DeviceOf(i))) continue;
                    // side by side along x: hero 1 at the point, the others 1.5 apart on alternate sides
                    var off = new Vector3((i % 2 == 0 ? 1 : -1) * 1.5f * ((i + 1) / 2), 0, 0);
                    var c = e.Character.HasReference ? e.Character.Reference : null;
                    // Without a Character reference, only the transform is moved.
                    if (c != null) c.Teleport(dpos + off); else e.transform.position = dpos + off;
                    moved++;
                }
                if (moved > 0) NetSync.MovedHere();
                Plugin.Log.LogInfo($"[Crusade] host's boss room: {moved} hero(es) of this PC moved into the arena ({dpos.x:0},{dpos.z:0}).");
            }
            var e2 = GameManagerUtil.PlayerEntity;
            if (t.State != InteractableTriggerState.NotInteractable)
            {
                // With an active collider and a hero here, the trigger is completed through the
                // hero as the interacting entity; otherwise only its state is set.
                if (t.ColliderHolder != null && t.ColliderHolder.activeInHierarchy
                    && e2 != null)
                { t.InteractingEntity = e2; t.InteractingEntityTargetTransform = e2.transform; t.TimeInteracting = t.InteractionTime; }
                else t.State = InteractableTriggerState.NotInteractable;
            }
            Plugin.Log.LogInfo(b[1] == KindDoor ? "[Crusade] host's boss gate opened: opened here." : "[Crusade] host's boss room entered: entered here (the entrance plays with my heroes).");
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Crusade] {ex.Message}"); }
    }
}
