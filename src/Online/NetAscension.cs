/*
 * Mirrors each hero's unique-skill state from the PC that plays it onto the copy of that hero
 * shown on every other PC in the room. Harmony postfixes on the local hero's skill components turn
 * transformations on and off, bar changes, orbs, summons, rogue contracts and rituals into small
 * packets. Each packet starts with MsgAscension, then a kind or on/off byte, then the sender's
 * 8-byte id. A guest sends only to the host, and the host rewrites the id and relays to everyone
 * else. Receive then finds the sender's copy through CopyOf and replays the same game calls on it.
 * The _applying flag is raised around those replayed calls, so the patches that fire inside them
 * send nothing back.
 */
using System;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SoulstoneCoop.Online;

/// <summary>
/// The heroes that turn into something while they fight - Mechatron castles into a robot, the Panther runs
/// wild, metals and inspirations spin up, and so on. On a controller the toggle reads his own keys, so on
/// the host they did nothing and a guest's hero stayed put while his other hero turned. The toggle goes out
/// the moment the host's toggle takes, and lands the same calls on the copy of that hero here, and the game
/// shows it the way it was shown on their PC.
/// </summary>
internal static class NetAscension
{
    /// <summary>
    /// First byte of every packet this class builds and the marker Receive expects in b[0].
    /// </summary>
    internal const byte MsgAscension = 32;

    /// <summary>
    /// Last transformation state this PC announced; Send compares against it so a repeated ON or
    /// OFF goes out only once, and ResendTo reads it for a player who rejoins.
    /// </summary>
    private static bool _on;
    // Set while the copy is being turned - its own toggle would announce it straight back.
    private static bool _applying;
    /// <summary>
    /// Kind values travel in byte 1, where 0 and 1 already mean the plain transformation OFF and
    /// ON, so the other kinds use 2 and up.
    /// </summary>
    private const byte KindYinYangOrb = 9;
    private const byte KindWildSummon = 10;
    private const byte KindBar = 2;
    /// <summary>
    /// Unscaled time before which throttled bar updates are dropped; one timestamp is shared by
    /// every throttled bar, whatever component it comes from.
    /// </summary>
    private static float _nextBar;
    /// <summary>
    /// Count of bar packets sent, used only to thin the log to one line in every 25.
    /// </summary>
    private static int _barsSent;
    private const byte KindRogueDone = 3;
    private const byte KindRogueNpc = 4;
    private const byte KindRitualOn = 5;
    private const byte KindRitualOff = 6;
    private const byte KindPyreShow = 7;
    private const byte KindPyreHide = 8;
    /// <summary>
    /// Count of bar packets applied to copies here, thinned in the log the same way as _barsSent.
    /// </summary>
    private static int _barsLogged;

    /// <summary>
    /// Passes only for this PC's own hero, outside a replay, during a match in an online lobby with
    /// at least one remote peer. Entities are compared by their IL2CPP Pointer rather than by
    /// managed reference.
    /// </summary>
    private static bool Mine(Entity e) => !_applying && e != null && OnlineSession.InLobby &&
                                          CoopPlayers.NetPeer.Count > 0 && CoopInput.InMatch() &&
                                          GameManagerUtil.PlayerEntity != null &&
                                          GameManagerUtil.PlayerEntity.Pointer == e.Pointer;

    /// <summary>
    /// Announces this hero's transformation going on or off. It sends nothing when the state has
    /// not changed since the last call, so several hooks may report the same ON without flooding
    /// the room.
    /// </summary>
    private static void Send(bool on)
    {
        if (on == _on) return;
        _on = on;
        // Layout: [0] message type, [1] 1 for ON or 0 for OFF, [2..9] this PC's id as a ulong in
        // BitConverter byte order.
        byte[] msg = new byte[10];
        msg[0] = MsgAscension;
        msg[1] = (byte)(on ? 1 : 0);
        BitConverter.TryWriteBytes(new Span<byte>(msg, 2, 8), OnlineSession.MyId);
        // The host reaches every guest directly; a guest can reach only the host, which relays the
        // packet onward in Receive.
        if (OnlineSession.IsHost) OnlineSession.SendGuests(msg, reliable: true);
        else OnlineSession.SendTo(OnlineSession.HostId, msg, reliable: true);
        Plugin.Log.LogInfo($"[Online] my hero's unique skill transformation {(on ? "ON" : "OFF")}: sent.");
    }

    // The model swap is the cleanest place to hang this - it happens after Setup, so the entity is
    // dressed and ready, and every transformation ends by setting one of these models.
    private static PlayerPrefabReferences ModelOf(Entity e)
    {
        // The first of these components found on the entity decides the model, so a hero is
        // matched by its first transforming skill in this order; null means it has none.
        var mech = e.GetComponent<MechatronComponent>();
        if (mech != null) return mech._robotModel;
        var arcane = e.GetComponent<ArcanePowerComponent>();
        if (arcane != null) return arcane._arcanePowerModel;
        var conc = e.GetComponent<ConcentrationComponent>();
        if (conc != null) return conc._concentrationModel;
        var divine = e.GetComponent<DivineInspirationComponent>();
        if (divine != null) return divine._ascensionModel;
        var favor = e.GetComponent<MyrmidonFavorComponent>();
        if (favor != null) return favor.ModelWithWeapon;
        return null;
    }

    /// <summary>
    /// Postfix on model setup: the transformation counts as ON only when the model just set up is
    /// the very instance ModelOf names for this hero, compared by Pointer.
    /// </summary>
    [HarmonyPatch(typeof(PlayerPrefabReferences), nameof(PlayerPrefabReferences.Setup),
        new Type[] { typeof(Entity), typeof(WeaponDefinition) })]
    [HarmonyPostfix]
    private static void ModelOn(PlayerPrefabReferences __instance, Entity playerEntity)
    {
        if (!Mine(playerEntity)) return;
        try
        {
            var model = ModelOf(playerEntity);
            // Every Setup of other models, such as the normal one, falls through without sending.
            if (model != null && model.Pointer == __instance.Pointer) Send(true);
        }
        catch { }
    }

    // And each one's way of finishing.
    private static void Off(Component c)
    {
        try
        {
            // Shared by the finish hooks below: it looks up the Entity on the component's object
            // and sends OFF only for this PC's own hero.
            if (c != null && Mine(c.GetComponent<Entity>())) Send(false);
        }
        catch { }
    }

    /// <summary>
    /// Each transforming component's FinishOrClearAscension is hooked so any way the transformation
    /// ends on this PC is reported as OFF.
    /// </summary>
    [HarmonyPatch(typeof(MechatronComponent), nameof(MechatronComponent.FinishOrClearAscension))]
    [HarmonyPostfix]
    private static void MechatronOff(MechatronComponent __instance) => Off(__instance);

    [HarmonyPatch(typeof(ArcanePowerComponent), nameof(ArcanePowerComponent.FinishOrClearAscension))]
    [HarmonyPostfix]
    private static void ArcaneOff(ArcanePowerComponent __instance) => Off(__instance);

    [HarmonyPatch(typeof(ConcentrationComponent), nameof(ConcentrationComponent.FinishOrClearAscension))]
    [HarmonyPostfix]
    private static void ConcentrationOff(ConcentrationComponent __instance) => Off(__instance);

    [HarmonyPatch(typeof(DivineInspirationComponent), nameof(DivineInspirationComponent.FinishOrClearAscension))]
    [HarmonyPostfix]
    private static void DivineOff(DivineInspirationComponent __instance) => Off(__instance);

    [HarmonyPatch(typeof(MyrmidonFavorComponent), nameof(MyrmidonFavorComponent.FinishOrClearAscension))]
    [HarmonyPostfix]
    private static void MyrmidonOff(MyrmidonFavorComponent __instance) => Off(__instance);

    /// <summary>
    /// Siege Expert is reported ON when it activates rather than through the model swap, since
    /// ModelOf has no case for it.
    /// </summary>
    [HarmonyPatch(typeof(SiegeExpertComponent), nameof(SiegeExpertComponent.Activate))]
    [HarmonyPostfix]
    private static void SiegeOn(SiegeExpertComponent __instance)
    {
        try { if (Mine(__instance.GetComponent<Entity>())) Send(true); } catch { }
    }

    [HarmonyPatch(typeof(SiegeExpertComponent), nameof(SiegeExpertComponent.FinishOrClearAscension))]
    [HarmonyPostfix]
    private static void SiegeOff(SiegeExpertComponent __instance) => Off(__instance);

    /// <summary>
    /// Cursed Shrine likewise counts as ON when its summoning skill is cast.
    /// </summary>
    [HarmonyPatch(typeof(CursedShrineComponent), nameof(CursedShrineComponent.CastSummoningSkill))]
    [HarmonyPostfix]
    private static void ShrineOn(CursedShrineComponent __instance)
    {
        try { if (Mine(__instance.GetComponent<Entity>())) Send(true); } catch { }
    }

    [HarmonyPatch(typeof(CursedShrineComponent), nameof(CursedShrineComponent.FinishOrClearAscension))]
    [HarmonyPostfix]
    private static void ShrineOff(CursedShrineComponent __instance) => Off(__instance);

    // The Panther is the same shape - he is ridden on, and dismounting ends it.
    [HarmonyPatch(typeof(NaturesGuardianComponent), nameof(NaturesGuardianComponent.Ride))]
    [HarmonyPostfix]
    private static void PantherOn(NaturesGuardianComponent __instance)
    {
        // Riding the panther counts as ON and Unride below counts as OFF; Apply mirrors this pair
        // on the copy.
        try { if (Mine(__instance.GetComponent<Entity>())) Send(true); } catch { }
    }

    [HarmonyPatch(typeof(NaturesGuardianComponent), nameof(NaturesGuardianComponent.Unride))]
    [HarmonyPostfix]
    private static void PantherOff(NaturesGuardianComponent __instance) => Off(__instance);

    // Tracks are spawned only for a hero on its own PC, never for a copy of a friend's hero here.
    [HarmonyPatch(typeof(CallOfTheWildComponent), nameof(CallOfTheWildComponent.SpawnFootprints))]
    [HarmonyPrefix]
    private static bool TracksOnOwnPcOnly(CallOfTheWildComponent __instance)
    {
        // A prefix returning false skips the game's method. Footprints run normally when no remote
        // peer is connected or the entity is not a copy, and also if the check throws.
        try { return CoopPlayers.NetPeer.Count == 0 || !NetCopies.IsCopy(__instance.GetComponent<Entity>()); }
        catch { return true; }
    }

    private static void Send(YinYangComponent c, bool isWhiteOrb)
    {
        try
        {
            if (c == null || !Mine(c.GetComponent<Entity>())) return;
            // Layout: the usual 10-byte header with KindYinYangOrb, then [10] 1 for a white orb
            // and 0 otherwise; Receive drops this kind when shorter than 11 bytes.
            byte[] msg = new byte[11];
            msg[0] = MsgAscension;
            msg[1] = KindYinYangOrb;
            BitConverter.TryWriteBytes(new Span<byte>(msg, 2, 8), OnlineSession.MyId);
            msg[10] = (byte)(isWhiteOrb ? 1 : 0);
            if (OnlineSession.IsHost) OnlineSession.SendGuests(msg, reliable: true);
            else OnlineSession.SendTo(OnlineSession.HostId, msg, reliable: true);
        }
        catch { }
    }

    /// <summary>
    /// Postfix on orb collection; Send filters to this PC's own hero, so orbs collected by a copy
    /// here are never sent.
    /// </summary>
    [HarmonyPatch(typeof(YinYangComponent), nameof(YinYangComponent.CollectOrb))]
    [HarmonyPostfix]
    private static void YinYangOrb(YinYangComponent __instance, bool isWhiteOrb)
    {
        Send(__instance, isWhiteOrb);
    }

    private static void Send(CallOfTheWildComponent c)
    {
        try
        {
            if (c == null || !Mine(c.GetComponent<Entity>())) return;
            // Header-only packet: on receipt the copy casts the same summoning skill itself.
            byte[] msg = new byte[10];
            msg[0] = MsgAscension;
            msg[1] = KindWildSummon;
            BitConverter.TryWriteBytes(new Span<byte>(msg, 2, 8), OnlineSession.MyId);
            if (OnlineSession.IsHost) OnlineSession.SendGuests(msg, reliable: true);
            else OnlineSession.SendTo(OnlineSession.HostId, msg, reliable: true);
            Plugin.Log.LogInfo("[Online] my hero's Call of the Wild summon (raptors): sent.");
        }
        catch { }
    }

    [HarmonyPatch(typeof(CallOfTheWildComponent), nameof(CallOfTheWildComponent.CastSummoningSkill))]
    [HarmonyPostfix]
    private static void WildSummon(CallOfTheWildComponent __instance)
    {
        Send(__instance);
    }

    /// <summary>
    /// A Yin-Yang orb someone collected on their PC, re-collected on the matching copy here.
    /// </summary>
    private static void ApplyYinYangOrb(ulong from, Entity copy, bool white)
    {
        // CollectOrb on the copy runs the YinYangOrb postfix again; _applying makes Mine refuse
        // it, and finally clears the flag even when the call throws.
        var y = copy.GetComponent<YinYangComponent>();
        if (y == null) return;
        _applying = true;
        try
        {
            y.CollectOrb(white);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Online] {OnlineSession.Name(from)}'s Yin-Yang orb: {ex.Message}"); }
        finally { _applying = false; }
    }

    /// <summary>
    /// A player who came back: the unique skill of their hero's copy here starts over.
    /// </summary>
    internal static void ResetCopy(Entity copy, ulong id)
    {
        // Runs under _applying so any hooks inside the reset or start treat the copy as not this
        // PC's own hero.
        if (copy == null) return;
        _applying = true;
        try
        {
            // The reset comes first so StartAscension begins from an empty state rather than from
            // what the copy had built up.
            copy.ResetAscensions();
            copy.StartAscension();
            Plugin.Log.LogInfo($"[Online] {OnlineSession.Name(id)} came back: their hero's unique skill starts over here too (like on their PC).");
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Online] {OnlineSession.Name(id)}'s unique skill reset: {ex.Message}"); }
        finally { _applying = false; }
    }

    /// <summary>
    /// Tells a player who came back that this hero's transformation is on - only to them.
    /// </summary>
    internal static void ResendTo(ulong id)
    {
        // Only an ON state is resent; when _on is false nothing goes out.
        if (!_on) return;
        byte[] msg = new byte[10];
        msg[0] = MsgAscension;
        // Same packet as Send(true), but addressed to the one returning player and not passing
        // through _on, so the stored state is left as it is.
        msg[1] = 1;
        BitConverter.TryWriteBytes(new Span<byte>(msg, 2, 8), OnlineSession.MyId);
        OnlineSession.SendTo(id, msg, reliable: true);
    }

    /// <summary>
    /// A unique skill's bar value, sent to the copies of this hero; the often-firing ones at most four
    /// times a second.
    /// </summary>
    private static void SendBar(Component c, float value, int level = 0, bool often = false)
    {
        try
        {
            // Non-throttled calls neither check nor move _nextBar, so a one-off update such as a
            // concentration loss still goes out inside a throttle window.
            if (c == null || !Mine(c.GetComponent<Entity>())) return;
            if (often)
            {
                // Example: a send at 10.00 s sets _nextBar to 10.25; a call at 10.10 is dropped
                // and the next one at 10.26 goes out. The clock is unscaled time, so pausing or
                // slowing the game does not stretch the window.
                if (Time.unscaledTime < _nextBar) return;
                _nextBar = Time.unscaledTime + 0.25f;
            }
            // Layout: the 10-byte header with KindBar, [10..13] the bar value as a float, [14..17]
            // a level int; Receive needs all 18 bytes before applying it.
            byte[] msg = new byte[18];
            msg[0] = MsgAscension;
            msg[1] = KindBar;
            BitConverter.TryWriteBytes(new Span<byte>(msg, 2, 8), OnlineSession.MyId);
            BitConverter.TryWriteBytes(new Span<byte>(msg, 10, 4), value);
            BitConverter.TryWriteBytes(new Span<byte>(msg, 14, 4), level);
            if (OnlineSession.IsHost) OnlineSession.SendGuests(msg, reliable: true);
            else OnlineSession.SendTo(OnlineSession.HostId, msg, reliable: true);
            // The post-increment logs on the 1st, 26th, 51st send and so on, and prints the count
            // after the increment: 1, 26, 51.
            if (_barsSent++ % 25 == 0) Plugin.Log.LogInfo($"[Online] my hero's unique skill bar ({c.GetIl2CppType().Name} {value:0.##}) sent: {_barsSent} so far.");
        }
        catch { }
    }

    [HarmonyPatch(typeof(MechatronComponent), nameof(MechatronComponent.CollectRobotPart))]
    [HarmonyPostfix]
    private static void MechatronBar(MechatronComponent __instance)
    {
        // Collection-driven bars like this fire once per pickup and are sent without throttling.
        SendBar(__instance, __instance._currentEnergy);
    }

    [HarmonyPatch(typeof(ReanimationComponent), nameof(ReanimationComponent.CollectBodyPart))]
    [HarmonyPostfix]
    private static void ReanimationBar(ReanimationComponent __instance)
    {
        SendBar(__instance, __instance._collectedBodyParts);
    }

    [HarmonyPatch(typeof(CompanionHungerComponent), nameof(CompanionHungerComponent.CollectFood))]
    [HarmonyPostfix]
    private static void HungerBar(CompanionHungerComponent __instance)
    {
        // Hunger is the one bar that also sends a level, which ApplyBar writes back to
        // _currentHungerLevel on the copy.
        SendBar(__instance, __instance._currentFoodAmount, __instance._currentHungerLevel);
    }
    [HarmonyPatch(typeof(ChaosEnergyComponent), nameof(ChaosEnergyComponent.IncreaseChaosEnergyOnCollect))]
    [HarmonyPostfix]
    private static void ChaosBar(ChaosEnergyComponent __instance)
    {
        SendBar(__instance, __instance._currentChaosEnergy);
    }

    [HarmonyPatch(typeof(SoulHarvestComponent), nameof(SoulHarvestComponent.IncreaseSoulOnCollect))]
    [HarmonyPostfix]
    private static void SoulBar(SoulHarvestComponent __instance)
    {
        SendBar(__instance, __instance.SoulCollected);
    }

    [HarmonyPatch(typeof(ManaComponent), nameof(ManaComponent.IncreaseManaOnCollect))]
    [HarmonyPostfix]
    private static void ManaBar(ManaComponent __instance)
    {
        SendBar(__instance, __instance.ManaCollected);
    }
    // These fill almost every frame - sent at most every quarter second.
    [HarmonyPatch(typeof(DivineInspirationComponent), nameof(DivineInspirationComponent.AddInspiration))]
    [HarmonyPostfix]
    private static void InspirationBar(DivineInspirationComponent __instance)
    {
        // Throttled: passing true for often makes SendBar keep to the shared quarter-second
        // window.
        SendBar(__instance, __instance.InspirationAmount, 0, true);
    }

    [HarmonyPatch(typeof(DivineInspirationComponent), nameof(DivineInspirationComponent.AddInspirationByLifetime))]
    [HarmonyPostfix]
    private static void InspirationBar2(DivineInspirationComponent __instance)
    {
        // The lifetime-driven fill shares the same throttle window as AddInspiration above.
        SendBar(__instance, __instance.InspirationAmount, 0, true);
    }

    [HarmonyPatch(typeof(ArcanePowerComponent), nameof(ArcanePowerComponent.ChargeArcanePower))]
    [HarmonyPostfix]
    private static void ArcaneBar(ArcanePowerComponent __instance)
    {
        SendBar(__instance, __instance.ArcanePowerAmount, 0, true);
    }

    [HarmonyPatch(typeof(RageComponent), nameof(RageComponent.GenerateRage))]
    [HarmonyPostfix]
    private static void RageBar(RageComponent __instance)
    {
        SendBar(__instance, __instance.RageAmount, 0, true);
    }

    [HarmonyPatch(typeof(ConcentrationComponent), nameof(ConcentrationComponent.GenerateConcentration))]
    [HarmonyPostfix]
    private static void ConcentrationBar(ConcentrationComponent __instance)
    {
        SendBar(__instance, __instance._currentConcentration, 0, true);
    }

    [HarmonyPatch(typeof(ConcentrationComponent), nameof(ConcentrationComponent.OnTakeDamage))]
    [HarmonyPostfix]
    private static void ConcentrationLost(ConcentrationComponent __instance)
    {
        // Not throttled, so the drop from taking damage is sent even when a GenerateConcentration
        // update went out a moment before.
        SendBar(__instance, __instance._currentConcentration);
    }

    [HarmonyPatch(typeof(MyrmidonFavorComponent), nameof(MyrmidonFavorComponent.GenerateFavor))]
    [HarmonyPostfix]
    private static void FavorBar(MyrmidonFavorComponent __instance)
    {
        SendBar(__instance, __instance.CurrentFavorAmount, 0, true);
    }

    [HarmonyPatch(typeof(NaturesGuardianComponent), nameof(NaturesGuardianComponent.Tame))]
    [HarmonyPostfix]
    private static void TameBar(NaturesGuardianComponent __instance)
    {
        // The taming timer is sent as the bar value and written straight back to the copy's
        // _tameTimer.
        SendBar(__instance, __instance._tameTimer, 0, true);
    }

    [HarmonyPatch(typeof(CallOfTheWildComponent), nameof(CallOfTheWildComponent.SetNextFootprintTarget))]
    [HarmonyPostfix]
    private static void TrackBar(CallOfTheWildComponent __instance)
    {
        // The footprint index is sent as a float and cast back to int on the copy.
        SendBar(__instance, __instance.NextFootprintIndex);
    }

    [HarmonyPatch(typeof(MachineSpiritComponent), nameof(MachineSpiritComponent.OnCollectMineral))]
    [HarmonyPostfix]
    private static void MiningBar(MachineSpiritComponent __instance)
    {
        // Progress plus pending minerals, capped at the stage count. Example: progress 4, pending
        // 3, 5 stages sends 5.
        SendBar(__instance, Math.Min(__instance.CurrentMiningProgress + __instance._mineralsPendingProcessing,
            __instance.MiningStages));
    }

    [HarmonyPatch(typeof(SiegeExpertComponent), nameof(SiegeExpertComponent.OnRescue))]
    [HarmonyPostfix]
    private static void RescueBar(SiegeExpertComponent __instance)
    {
        SendBar(__instance, __instance._rescuedCount);
    }

    // The Shadow haunts a copy of a friend's hero - so the copy has none of its own, and an NPC floating
    // in mid-air would be there. The quests the NPC spawns are credited and taken on each one's own PC.
    [HarmonyPatch(typeof(RoguePowerComponent), nameof(RoguePowerComponent.SpawnQuestNpc))]
    [HarmonyPrefix]
    private static bool RogueNpcOnOwnPcOnly(RoguePowerComponent __instance)
    {
        try
        {
            // Outside online play, or for this PC's own hero, the NPC spawns as usual.
            if (CoopPlayers.NetPeer.Count == 0 || !NetCopies.IsCopy(__instance.GetComponent<Entity>())) return true;
            // A copy has no Shadow of its own, so its meter is told to sit waiting - or it would
            // keep trying.
            __instance._elapsedTimeWaitingForQuest = 0f;
            // The spawn is skipped for a copy. Harmony still runs the RogueNpcCame postfix
            // afterwards, but Mine rejects a copy there, so nothing is sent.
            return false;
        }
        catch { return true; }
    }

    private static void SendRogue(RoguePowerComponent c, byte kind)
    {
        try
        {
            if (c == null || !Mine(c.GetComponent<Entity>())) return;
            byte[] msg = new byte[10];
            msg[0] = MsgAscension;
            msg[1] = kind;
            BitConverter.TryWriteBytes(new Span<byte>(msg, 2, 8), OnlineSession.MyId);
            if (OnlineSession.IsHost) OnlineSession.SendGuests(msg, reliable: true);
            else OnlineSession.SendTo(OnlineSession.HostId, msg, reliable: true);
        }
        catch { }
    }

    [HarmonyPatch(typeof(RoguePowerComponent), nameof(RoguePowerComponent.SpawnQuestNpc))]
    [HarmonyPostfix]
    private static void RogueNpcCame(RoguePowerComponent __instance)
    {
        // Reported only for this PC's own hero; on the copy, ApplyRogue resets the wait timer
        // rather than spawning an NPC.
        SendRogue(__instance, KindRogueNpc);
    }

    [HarmonyPatch(typeof(RoguePowerComponent), nameof(RoguePowerComponent.FulfillContract))]
    [HarmonyPostfix]
    private static void RogueContractDone(RoguePowerComponent __instance)
    {
        // Fulfilling a contract here makes the copy on each other PC call FulfillContract too.
        SendRogue(__instance, KindRogueDone);
    }

    // The ritual of this PC's own hero is remembered; a copy's ritual stays paused.
    private static AncestralRitualComponent _myRitual;

    [HarmonyPatch(typeof(AncestralRitualComponent), nameof(AncestralRitualComponent.StartAscension))]
    [HarmonyPostfix]
    private static void RitualCopyStaysPaused(AncestralRitualComponent __instance)
    {
        try
        {
            // Runs for every hero that starts the ritual: its own hero is remembered in _myRitual,
            // and a copy is paused when remote peers are connected.
            var e = __instance.GetComponent<Entity>();
            var mine = GameManagerUtil.PlayerEntity;
            if (mine != null && e != null && mine.Pointer == e.Pointer) _myRitual = __instance;
            // A paused copy makes no progress of its own; ApplyRitual keeps it paused after each
            // replayed switch.
            if (CoopPlayers.NetPeer.Count > 0 && NetCopies.IsCopy(e)) __instance._isPaused = true;
        }
        catch { }
    }

    /// <summary>
    /// Returns this PC's own ritual component only when the given pyre is that ritual's own pyre
    /// instance, compared by Pointer, and Mine passes; otherwise null.
    /// </summary>
    private static AncestralRitualComponent MineOf(AncestralRitualPyreReferences pyre)
    {
        var mine = GameManagerUtil.PlayerEntity?.GetComponent<AncestralRitualComponent>();
        return mine != null && mine._pyreInstance != null && mine._pyreInstance.Pointer == pyre.Pointer
               && Mine(mine.GetComponent<Entity>()) ? mine : null;
    }

    [HarmonyPatch(typeof(AncestralRitualPyreReferences), nameof(AncestralRitualPyreReferences.Appear))]
    [HarmonyPostfix]
    private static void PyreShown(AncestralRitualPyreReferences __instance)
    {
        try
        {
            var mine = MineOf(__instance);
            if (mine == null) return;
            // A pyre shown for a copy's ritual leaves _myRitual unchanged.
            _myRitual = mine;
        }
        catch { }
    }

    /// <summary>
    /// The ritual's switch on and its finish go out as their own kinds, so Receive sends them to
    /// ApplyRitual and not to Apply.
    /// </summary>
    [HarmonyPatch(typeof(AncestralRitualComponent), nameof(AncestralRitualComponent.ActivateAscension))]
    [HarmonyPostfix]
    private static void RitualOn(AncestralRitualComponent __instance) => SendRitual(__instance, KindRitualOn);

    [HarmonyPatch(typeof(AncestralRitualComponent), nameof(AncestralRitualComponent.FinishOrClearAscension))]
    [HarmonyPostfix]
    private static void RitualOff(AncestralRitualComponent __instance) => SendRitual(__instance, KindRitualOff);

    private static void SendRitual(AncestralRitualComponent c, byte kind)
    {
        try
        {
            // The same own-hero gate as every other sender, so a replayed switch on a copy is not
            // echoed.
            if (c == null || !Mine(c.GetComponent<Entity>())) return;
            byte[] msg = new byte[10];
            msg[0] = MsgAscension;
            msg[1] = kind;
            BitConverter.TryWriteBytes(new Span<byte>(msg, 2, 8), OnlineSession.MyId);
            if (OnlineSession.IsHost) OnlineSession.SendGuests(msg, reliable: true);
            else OnlineSession.SendTo(OnlineSession.HostId, msg, reliable: true);
        }
        catch { }
    }

    /// <summary>
    /// Writes a received bar value into the first matching component on the copy and returns a
    /// label for the log, or null when the copy has none of these components. Order matters: a hero
    /// carrying two of them takes the value into the first one checked.
    /// </summary>
    private static string ApplyBar(Entity e, float v, int level)
    {
        var ritual = e.GetComponent<AncestralRitualComponent>();
        if (ritual != null)
        {
            // For the ritual, the float carries the evolution count and the level int carries the
            // total flames collected.
            ritual._currentAmountOfEvolutions = (int)v;
            ritual._totalFlamesCollected = level;
            return "ritual flames";
        }
        var mining = e.GetComponent<MachineSpiritComponent>();
        if (mining != null)
        {
            // Mineral collection bumps the pending counter, and the digging ticks only while it is wanted
            // ("nothing to do" otherwise) - the copy is never here to collect one. So the copy is fed the
            // number the original has banked: the bar's top is a count of stages REACHED, the rock belongs
            // to the dig, and a stage's mine is counted the moment its rock goes in.
            var shown = (int)v;
            // Example: sent 3, copy at progress 1 with 1 pending gives owed 1, so pending becomes
            // 2 and the dig catches up. Sent 1 against progress 2 gives owed below 0, and progress
            // drops to 1. When owed is 0 or less and the value is not below progress, nothing
            // changes.
            var owed = shown - mining.CurrentMiningProgress - mining._mineralsPendingProcessing;
            if (owed > 0) mining._mineralsPendingProcessing += owed;
            else if (shown < mining.CurrentMiningProgress) mining.CurrentMiningProgress = shown;
            return "mining";
        }
        var siege = e.GetComponent<SiegeExpertComponent>();
        if (siege != null)
        {
            siege._rescuedCount = (int)v;
            return "rescued legionnaires";
        }
        var rage = e.GetComponent<RageComponent>();
        if (rage != null)
        {
            rage.RageAmount = v;
            return "rage";
        }
        var conc = e.GetComponent<ConcentrationComponent>();
        if (conc != null)
        {
            conc._currentConcentration = v;
            return "concentration";
        }
        var fav = e.GetComponent<MyrmidonFavorComponent>();
        if (fav != null)
        {
            fav.CurrentFavorAmount = v;
            return "favor";
        }
        var nat = e.GetComponent<NaturesGuardianComponent>();
        if (nat != null)
        {
            nat._tameTimer = v;
            return "taming";
        }
        var cow = e.GetComponent<CallOfTheWildComponent>();
        if (cow != null)
        {
            // Integer bars travel as floats and are cast back, so counts like this stay exact only
            // while the float can hold them.
            cow.NextFootprintIndex = (int)v;
            return "track";
        }
        var mech = e.GetComponent<MechatronComponent>();
        if (mech != null)
        {
            mech._currentEnergy = v;
            return "Mechatron";
        }
        var rea = e.GetComponent<ReanimationComponent>();
        if (rea != null)
        {
            rea._collectedBodyParts = (int)v;
            return "body parts";
        }
        var hunger = e.GetComponent<CompanionHungerComponent>();
        if (hunger != null)
        {
            hunger._currentFoodAmount = v;
            // Hunger is the only branch besides the ritual that uses the level int.
            hunger._currentHungerLevel = level;
            return "food";
        }
        var chaos = e.GetComponent<ChaosEnergyComponent>();
        if (chaos != null)
        {
            chaos._currentChaosEnergy = v;
            return "chaos energy";
        }
        var soul = e.GetComponent<SoulHarvestComponent>();
        if (soul != null)
        {
            soul.SoulCollected = v;
            return "souls";
        }
        var mana = e.GetComponent<ManaComponent>();
        if (mana != null)
        {
            mana.ManaCollected = v;
            return "mana";
        }
        var di = e.GetComponent<DivineInspirationComponent>();
        if (di != null)
        {
            di.InspirationAmount = v;
            return "inspiration";
        }
        var arcane = e.GetComponent<ArcanePowerComponent>();
        if (arcane != null)
        {
            arcane.ArcanePowerAmount = v;
            return "arcane power";
        }
        // Null tells Receive not to log the update.
        return null;
    }
    
    /// <summary>A new match starts with no transformation on.</summary>
    [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
    [HarmonyPostfix]
    private static void NewMatch() => _on = false;

    /// <summary>
    /// Entry for every MsgAscension packet from another PC. On the host it first relays the packet,
    /// then each PC applies it to its local copy of the sender's hero by kind. Anything that is not
    /// a special kind falls through to the transformation toggle at the end.
    /// </summary>
    internal static void Receive(ulong from, byte[] b)
    {
        // Packets shorter than the 10-byte header, or arriving outside a match, are dropped;
        // longer kinds check their own length below.
        if (b.Length < 10 || !CoopInput.InMatch()) return;
        // Read before the kind is known; it matters only for the plain toggle, where byte 1 of 1
        // means ON and any other value not claimed by a kind means OFF.
        bool on = b[1] == 1;
        ulong id = BitConverter.ToUInt64(b, 2);
        if (OnlineSession.IsHost)
        {
            // A guest cannot name someone else - the packet is made to whoever sends it, and relayed to
            // the rest of the room underneath that name.
            id = from;
            // The id is rewritten in the buffer itself before relaying, so every other guest
            // receives the sender's true id.
            BitConverter.TryWriteBytes(new Span<byte>(b, 2, 8), from);
            // The host and the original sender are skipped; the host applies the packet itself
            // below.
            foreach (var m in OnlineSession.Members)
                if (m.Id != OnlineSession.MyId && m.Id != from) OnlineSession.SendTo(m.Id, b, reliable: true);
        }
        if (b[1] == KindPyreShow || b[1] == KindPyreHide) return;
        if (b[1] == KindRogueNpc || b[1] == KindRogueDone) { ApplyRogue(id, b); return; }
        if (b[1] == KindRitualOn || b[1] == KindRitualOff) { ApplyRitual(id, b); return; }
        if (b[1] == KindYinYangOrb)
        {
            var copy = CopyOf(id);
            // The orb colour lives in the 11th byte, so shorter packets are ignored.
            if (copy == null || b.Length < 11) return;
            ApplyYinYangOrb(id, copy, b[10] == 1);
            return;
        }
        if (b[1] == KindWildSummon)
        {
            var copy = CopyOf(id);
            var cow = copy?.GetComponent<CallOfTheWildComponent>();
            if (cow == null) { Plugin.Log.LogInfo($"[Online] {OnlineSession.Name(id)}'s raptors: no Call of the Wild on their hero here."); return; }
            // Raised so the WildSummon postfix fired by the cast sends nothing back; finally
            // lowers it even on failure.
            _applying = true;
            try
            {
                cow.CastSummoningSkill();
                Plugin.Log.LogInfo($"[Online] {OnlineSession.Name(id)}'s Call of the Wild summon (raptors): cast by their hero here.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Online] {OnlineSession.Name(id)}'s raptors: {ex.Message}"); }
            finally { _applying = false; }
            return;
        }
        if (b[1] == KindBar)
        {
            // A bar needs the float at 10..13 and the int at 14..17.
            if (b.Length < 18) return;
            var copy = CopyOf(id);
            if (copy == null) return;
            try
            {
                string left = ApplyBar(copy, BitConverter.ToSingle(b, 10), BitConverter.ToInt32(b, 14));
                if (left != null && _barsLogged++ % 25 == 0)
                    Plugin.Log.LogInfo($"[Online] {OnlineSession.Name(id)}'s unique skill bar ({left}) shown here: {_barsLogged} update(s) so far.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Online] {OnlineSession.Name(id)}'s bar: {ex.Message}"); }
            return;
        }
        // Plain toggle: every kind not handled above ends up here.
        var destination = CopyOf(id);
        if (destination == null)
        {
            Plugin.Log.LogInfo($"[Online] {OnlineSession.Name(id)}'s transformation {(on ? "ON" : "OFF")}: no copy of their hero here.");
            return;
        }
        _applying = true;
        try
        {
            // Apply runs the copy's own start or finish calls, whose hooks would otherwise report
            // back; _applying makes Mine refuse them.
            string left = Apply(destination, on);
            Plugin.Log.LogInfo($"[Online] {OnlineSession.Name(id)}'s transformation {(on ? "ON" : "OFF")}: {left}.");
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Online] {OnlineSession.Name(id)}'s transformation: {ex.Message}"); }
        finally { _applying = false; }
    }

    /// <summary>The copy of that player's hero on this PC - players 2 and up are dressed as copies here.</summary>
    private static Entity CopyOf(ulong owner)
    {
        // PlayerEntities holds the real hero at 0 and a copy from 1 on, in the order of the player
        // numbers still in the match - mapping back is by that same order, never by count.
        var list = GameManagerUtil.PlayerEntities;
        // Index 0 is skipped, since it is this PC's own hero. Each slot from 1 is mapped to its
        // device with CoopPlayers.DeviceOf and then to a remote id through NetPeer; the first slot
        // whose id equals owner wins.
        for (int i = 1; list != null && i < list.Count; i++)
            if (list[i] != null && CoopPlayers.NetPeer.TryGetValue(CoopPlayers.DeviceOf(i), out var id) && id == owner)
            {
                // PanelFor is called for the found copy before it is returned, so every packet
                // applied to a copy passes through it.
                CoopBottomBars.PanelFor(list[i]);
                return list[i];
            }
        return null;
    }

    /// <summary>
    /// Replays a transformation switch on a copy through the component's own calls and returns a
    /// label for the log. The first matching component wins, in this order.
    /// </summary>
    private static string Apply(Entity e, bool on)
    {
        var mech = e.GetComponent<MechatronComponent>();
        if (mech != null)
        {
            // ON is forced rather than built up, since the copy's bar may not be full here; OFF
            // uses the same finish call that Off hooks on the sending PC.
            if (on) mech.ForceAscensionToActivate();
            else mech.FinishOrClearAscension();
            return "Mechatron";
        }
        var panther = e.GetComponent<NaturesGuardianComponent>();
        if (panther != null)
        {
            // The panther's OFF is Unride, matching the pair PantherOn and PantherOff hook on the
            // sending PC.
            if (on) panther.ForceAscensionToActivate();
            else panther.Unride();
            return "panther";
        }
        var arcane = e.GetComponent<ArcanePowerComponent>();
        if (arcane != null)
        {
            if (on) arcane.ForceAscensionToActivate();
            else arcane.FinishOrClearAscension();
            return "Arcane Power";
        }
        var conc = e.GetComponent<ConcentrationComponent>();
        if (conc != null)
        {
            if (on) conc.ForceAscensionToActivate();
            else conc.FinishOrClearAscension();
            return "Concentration";
        }
        var div = e.GetComponent<DivineInspirationComponent>();
        if (div != null)
        {
            if (on) div.ForceAscensionToActivate();
            else div.FinishOrClearAscension();
            return "Divine Inspiration";
        }
        var fav = e.GetComponent<MyrmidonFavorComponent>();
        if (fav != null)
        {
            // Myrmidon's Favor is switched on through the trident-collect handler with a null
            // argument rather than ForceAscensionToActivate.
            if (on) fav.OnCollectTridentHandler(null);
            else fav.FinishOrClearAscension();
            return "Myrmidon's Favor";
        }
        var siege = e.GetComponent<SiegeExpertComponent>();
        if (siege != null)
        {
            if (on) siege.ForceAscensionToActivate();
            else siege.FinishOrClearAscension();
            return "Siege Expert";
        }
        var shrine = e.GetComponent<CursedShrineComponent>();
        if (shrine != null)
        {
            if (on) shrine.ForceAscensionToActivate();
            else shrine.FinishOrClearAscension();
            return "Cursed Shrine";
        }
        // Not an error: the text only fills the log line in Receive.
        return "no transforming unique skill on the copy";
    }

    /// <summary>
    /// The Shadow's quest NPC or fulfilled contract, shown on the copy of that friend's hero here.
    /// </summary>
    private static void ApplyRogue(ulong from, byte[] b)
    {
        // A sender with no copy here, or a copy without the Shadow's component, is ignored
        // silently.
        var copy = CopyOf(from);
        var rogue = copy?.GetComponent<RoguePowerComponent>();
        if (rogue == null) return;
        _applying = true;
        try
        {
            // The NPC itself stays on its owner's PC; the copy only resets its waiting time.
            if (b[1] == KindRogueNpc)
            {
                // The copy's meter sits waiting for the quest its own player is handling.
                rogue._elapsedTimeWaitingForQuest = 0f;
            }
            else
            {
                // Run under _applying so the RogueContractDone postfix inside it does not send a
                // contract back.
                rogue.FulfillContract();
                Plugin.Log.LogInfo($"[Online] {OnlineSession.Name(from)}'s contract fulfilled: shown on their hero here.");
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Online] {OnlineSession.Name(from)}'s contract: {ex.Message}"); }
        finally { _applying = false; }
    }

    /// <summary>
    /// The ritual on the copy of that player's hero here, switched on or off and kept paused.
    /// </summary>
    private static void ApplyRitual(ulong from, byte[] b)
    {
        var copy = CopyOf(from);
        var ritual = copy?.GetComponent<AncestralRitualComponent>();
        if (ritual == null) return;
        _applying = true;
        try
        {
            // Switched through the component's own calls so the copy shows the same state as on
            // its owner's PC.
            if (b[1] == KindRitualOn) ritual.ActivateAscension();
            else ritual.FinishOrClearAscension();
            // Set after the switch, since activating or finishing may leave the ritual unpaused,
            // and the copy must not advance it on its own.
            ritual._isPaused = true;
            Plugin.Log.LogInfo($"[Online] {OnlineSession.Name(from)}'s ritual {(b[1] == KindRitualOn ? "ON" : "OFF")}: shown on their hero here.");
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Online] {OnlineSession.Name(from)}'s ritual: {ex.Message}"); }
        finally { _applying = false; }
    }
}
