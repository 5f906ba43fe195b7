using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SoulstoneCoop.Online
{
    internal static class NetDrop
    {
        static void Info(string msg) { Plugin.Log.LogInfo("[Online] " + msg); OnlineLog.Write(msg); }

        /// <summary>
        /// ownerBefore is the room owner as it stood before `who` left.
        /// </summary>
        internal static void MemberGone(ulong who, ulong ownerBefore)
        {
            // Forgotten in every case, even outside a match.
            NetStart.Forget(who);
            if (!CoopInput.InMatch() || who == OnlineSession.MyId) return;
            try
            {
                if (ownerBefore == OnlineSession.MyId)
                {
                    RemoveHero(who, "left the match"); // someone left my match: their hero leaves with them
                    return;
                }
                // From here on, only the case where the host itself left goes on.
                if (who != ownerBefore) return; // a guest of someone else's match: I did not know them

                int left = 0;
                foreach (var m in OnlineSession.Members)
                    if (m.Id != OnlineSession.MyId && m.Id != who) left++;
                if (left == 0) TakeOver(who); else GoSolo("the host left");
            }
            catch (System.Exception e) { Info("someone left: " + e.Message); }
        }

        static void TakeOver(ulong oldHost)
        {
            NetCrusade.RestoreSigil(); // the match is over: the memory goes back into its socket
            RemoveHero(oldHost, "left (I take over as host)", true);
            // true keeps the enemies for the next guest; GoSolo passes false instead.
            int n = NetEnemies.WakeAll(true); // keep the camp: whoever comes in next puts a hero back in
            // TakeOverTick waits up to 5 s for the room to report me as host.
            _takeOverSince = Time.unscaledTime; // until the room says I am the host
            Info($"the host left: taking over ({n} enemies woken up and kept for whoever comes in).");
        }

        // When the host vanishes and I was the only one left with it, I take the room over.
        // Nobody passing the room on means stand-alone again.
        static float _takeOverSince = -1f;

        // =========================================================================================
        // A guest gone for good: after they left the room, or when the host stops hearing them
        // (a crash, a network cut: Steam P2P rides UDP, the socket never notices the other end).

        static readonly HashSet<ulong> _locks = new();
        // The character locked on the room for each host-parked hero, so the others cannot redo it.
        static readonly Dictionary<ulong, string> _locked = new();

        /// <summary>
        /// One room key per peer, holding that peer's locked character.
        /// </summary>
        internal static string LockKey(ulong peer) => "lock" + peer;

        // Only the host publishes the locks to the room.
        static void PublishLocks()
        {
            if (!OnlineSession.IsHost) return;
            // Every lock is written again, so a host that just took over republishes the locks
            // parked on this PC.
            foreach (var kv in _locked) OnlineSession.SetLobby(LockKey(kv.Key), kv.Value);
        }

        static void TakeOverTick()
        {
            if (_takeOverSince < 0f) return;
            // Runs once, on the first tick where the room reports me as host.
            if (OnlineSession.IsHost)
            {
                _takeOverSince = -1f;
                PublishLocks();
                NetEnemies.RecountUnitLimit();
                try { GameManagerUtil.ResumeSpawning(); } catch { } // without this every future spawn on this PC is skipped
                OnlineFlow.TakeOverLive(SceneManager.GetActiveScene().name);
                NetNotice.Toast(Loc.T("The host left: you are the host now (F5 invites)", "O host saiu: agora você é o host (F5 convida)"));
                Info("I am the host now: own spawning back on, the room says the match is on.");
            }
            else if (Time.unscaledTime - _takeOverSince > 5f || !OnlineSession.InLobby)
            {
                _takeOverSince = -1f; // nobody passed me the room in time: alone
                GoSolo("the room was not passed on to me");
            }
        }

        static float _nextCheck;

        // A member silent for a minute is gone: the host drops their hero, a guest that lost the
        // host plays on alone.
        internal static void Tick()
        {
            // Runs every frame, before the match and one-second gates below.
            TakeOverTick();
            if (!NetStart.Started || !CoopInput.InMatch() || Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 1f;
            float now = Time.unscaledTime;
            // Iterates over a snapshot, because RemoveHero and GoSolo change session state.
            foreach (var m in OnlineSession.Members.ToArray())
            {
                // A member never heard (LastHeard 0 or less) never times out.
                if (m.Id == OnlineSession.MyId || m.LastHeard <= 0) continue;
                if (now - m.LastHeard < 60f) continue;
                if (OnlineSession.IsHost && HasHero(m.Id)) RemoveHero(m.Id, "silent for 60 s");
                else if (OnlineSession.IsGuest && m.Id == OnlineSession.HostId)
                {
                    // The host vanished without closing the room: we fight on alone.
                    GoSolo("nothing from the host for 60 s");
                    // GoSolo left the room, so the rest of the list no longer matters.
                    return;
                }
            }
        }

        /// <summary>
        /// True only while GoSolo runs; blocks a nested GoSolo, including the one from BeforeLeave.
        /// </summary>
        static bool _solo;

        static bool HasHero(ulong peer)
        {
            foreach (var kv in CoopPlayers.NetPeer) if (kv.Value == peer) return true;
            return false;
        }

        // Heroes parked for a rejoin, kept only for the current scene.
        static readonly Dictionary<ulong, (Entity, CharactersType?)> _parked = new();
        /// <summary>
        /// Scene handle the parked heroes belong to; -1 means none yet.
        /// </summary>
        static int _parkedScene = -1;

        internal static void RemoveHero(ulong peer, string why, bool park = false)
        {
            // The host always parks; a guest parks only when asked, as in TakeOver.
            park |= OnlineSession.IsHost; // the host keeps the hero parked for a rejoin
            NetStart.Forget(peer);
            // int.MinValue marks "no device", because -1 is the keyboard. A peer with no device
            // returns before any toast.
            int dev = int.MinValue; foreach (var kv in CoopPlayers.NetPeer) if (kv.Value == peer) dev = kv.Key;
            if (dev == int.MinValue) return;
            // A slot of -1 or 0 leaves the hero null, so the first player is never removed here.
            int slot = -1; for (int i = 0; i < CoopPlayers.Count; i++) if (CoopPlayers.DeviceOf(i) == dev) slot = i;
            var list = GameManagerUtil.PlayerEntities;
            var hero = slot > 0 && list != null && slot < list.Count ? list[slot] : null;
            var heroOf = CoopPlayers.HeroOf(slot); // captured BEFORE the fact: the guest's device is gone right after
            CoopPlayers.RemoveNetPlayer(dev);
            if (hero != null)
            {
                var p = hero.Pointer;
                // Matched by native pointer, so any wrapper of the same object is found.
                CoopPlayers.Extras.RemoveAll(x => x == null || x.Pointer == p); // no stale entry over a destroyed instance
                try { EntityRegistry.UnregisterEntity(hero); } catch { } // no phantom receiver left in the registry list
                // A monster still after the hero would keep chasing it after it is gone.
                int cut = 0;
                Entity tgt = null;
                try
                {
                    foreach (var ai in Object.FindObjectsOfType<BasicAIComponent>())
                    {
                        if (!ai.TryGetCurrentTarget(ref tgt) || tgt == null || tgt.Pointer != p) continue;
                        ai.RemoveTarget();
                        cut++;
                    }
                }
                catch { }
                if (cut > 0) Info($"{cut} enemies were after that hero: target dropped.");
                // The hero leaves PlayerEntities before the count check below.
                try { list.RemoveAt(slot); } catch { }
                CoopHud.DropBarOf(hero);
                try { hero.gameObject.SetActive(false); } catch { } // this hero is not dead, just out of the match
                if (park)
                {
                    var sc = SceneManager.GetActiveScene();
                    // Heroes parked in an earlier scene are dropped.
                    if (sc.handle != _parkedScene) { _parked.Clear(); _parkedScene = sc.handle; }
                    _parked[peer] = (hero, heroOf); // the same Entity comes back on the guest's rejoin
                    if (heroOf != null) { _locked[peer] = heroOf.ToString(); _locks.Add(peer); PublishLocks(); } // locked on the room: whoever comes in does not redo it
                }
            }
            // Only one hero left: the match is single-player again.
            if (list != null && list.Count == 1 && list[0] != null)
            {
                // With one hero left, its co-op bar goes as well.
                CoopHud.DropBarOf(list[0]);
                CoopBosses.CoopEnded(); // re-enables the local boss shield
                NetNotice.Status(null);
                CoopDeath.AloneNow();
            }
            NetNotice.Toast(Loc.F("{0} left the match", "{0} saiu da partida", OnlineSession.Name(peer)));
            Info($"{OnlineSession.Name(peer)} {why}: their hero is out of the match; {list?.Count ?? 0} hero(es) left.");
            // A fake peer shares the low 56 bits with its owner's id. Removing a real peer removes
            // every fake with the same low bits, and the fakes park.
            if (!NetSync.IsFake(peer))
            {
                ulong acc = peer & 0x00FFFFFFFFFFFFFFUL;
                // Copied, because RemoveHero changes NetPeer.
                foreach (var fake in new List<ulong>(CoopPlayers.NetPeer.Values))
                    if (NetSync.IsFake(fake) && (fake & 0x00FFFFFFFFFFFFFFUL) == acc)
                        RemoveHero(fake, "left with " + OnlineSession.Name(peer), true); // their local extra players go with them
            }
        }

        internal static void ClearLocks()
        {
            // Only the host clears room data; everyone else just forgets the locks locally.
            foreach (var k in _locks) if (OnlineSession.IsHost) OnlineSession.SetLobby(LockKey(k), "");
            _locks.Clear(); _locked.Clear();
        }
        internal static void Unlock(ulong peer) { _locked.Remove(peer); if (_locks.Remove(peer) && OnlineSession.IsHost) OnlineSession.SetLobby(LockKey(peer), ""); }

        /// <summary>
        /// One use only: the entry is removed even when its hero is gone. A scene change empties
        /// the table first.
        /// </summary>
        internal static bool TakeParked(ulong peer, out Entity e, out CharactersType? hero)
        {
            e = null; hero = null;
            int sc = SceneManager.GetActiveScene().handle;
            if (sc != _parkedScene) { _parked.Clear(); _parkedScene = sc; }
            if (!_parked.TryGetValue(peer, out var v)) return false;
            _parked.Remove(peer);
            // WasCollected means the native object no longer exists.
            if (v.Item1 == null || v.Item1.WasCollected) return false;
            (e, hero) = v;
            return true;
        }

        // The host is gone: every networked hero goes, the enemies wake up, the room is left and
        // the run goes on alone.
        internal static void GoSolo(string why)
        {
            // Nothing to do when already going solo, or when neither a guest nor in a room.
            if (_solo || (!OnlineSession.IsGuest && !OnlineSession.InLobby)) return;
            _solo = true;
            NetCrusade.RestoreSigil(); // the host's memory went with him: mine back into its socket
            try
            {
                // Copied, because RemoveHero changes NetPeer. Not being host, these heroes are
                // dropped, not parked.
                foreach (var fake in new List<ulong>(CoopPlayers.NetPeer.Values)) RemoveHero(fake, "is gone");
                int n = NetEnemies.WakeAll(false); // the host's camp does not fight on under my name
                // Heroes go and enemies wake before leaving the room; the limits are recounted
                // after, for one player.
                OnlineSession.Leave();
                NetEnemies.RecountUnitLimit(); // alone, the caps are the single-player ones again
                try { GameManagerUtil.ResumeSpawning(); } catch { }
                Info($"{why}: playing on alone ({n} enemies woken up, own spawning back on).");
                NetNotice.Toast(Loc.T("The host left: you play on alone", "O host saiu: você continua sozinho"));
            }
            catch (System.Exception e) { Info("going on alone: " + e.Message); }
            finally { _solo = false; }
        }

        /// <summary>
        /// A guest leaving goes solo. A host removes every networked hero, parking them.
        /// </summary>
        internal static void BeforeLeave()
        {
            if (!CoopInput.InMatch() || CoopPlayers.NetPeer.Count == 0) return;
            if (OnlineSession.IsGuest && !_solo) { GoSolo("I left the room"); return; }
            foreach (var fake in new List<ulong>(CoopPlayers.NetPeer.Values)) RemoveHero(fake, "is out (I left the room)");
        }
    }
}
