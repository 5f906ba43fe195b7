/*
 * Carries four parts of online co-op between this PC and its peers. NetHeroBuild turns this save's
 * skill tree, runes and seven resource switches for a hero into a MsgBuild packet and stores the
 * builds it receives per owner id. It either swaps a stored build into the shared PlayerProfile
 * while a hero is made (Begin, then End), or rebuilds an already-made hero's skill tree when the
 * build arrives late. NetHurt lets the host forward damage on a guest's hero to that guest as
 * MsgHurt while keeping the host's copy at 1 health or more, and the guest applies that damage to
 * its own hero. NetInput packs move, look, a dash counter and position into a fixed 30-byte
 * packet, and Due allows a send every 1/30 s or at once on a dash; each sender's latest state is
 * kept with a smoothed velocity. NetInviteButton clones the pause menu's Options button into an
 * Invite button and keeps it lined up under that column on every paused frame.
 */
using BepInEx.Core.Logging.Interpolation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SoulstoneCoop.Online
{
    // Each hero's build (skill tree, runes and switches) goes to the other players, per owner; their heroes are built with it here.
    internal static class NetHeroBuild
    {
        /// <summary>
        /// Message type byte; it opens every build packet, and Receive skips it by reading from
        /// offset 1.
        /// </summary>
        internal const byte MsgBuild = 33;
        /// <summary>
        /// Last build received for each owner id (a peer's own id, or an id the host sends for one
        /// of its couch players); a newer packet overwrites it and Forget drops it.
        /// </summary>
        private static readonly Dictionary<ulong, Build> _builds = new Dictionary<ulong, Build>();
        /// <summary>
        /// Native pointers of hero entities already built with their owner's build, by End or
        /// LateApply, so LateApply never rebuilds them; NewMatch clears it because the pointers
        /// belong to the previous match's entities.
        /// </summary>
        private static readonly HashSet<nint> _builtWithOwner = new HashSet<nint>();

        /// <summary>
        /// Decoded form of a build packet; Switches holds the seven resource flags in the index
        /// order that Read and Write use.
        /// </summary>
        internal sealed class Build
        {
            public CharactersType Hero;
            public bool[] Switches = new bool[7];
            public List<(string Id, int Level)> Tree = new List<(string, int)>();
            public List<string> Runes = new List<string>();
        }

        /// <summary>
        /// What Begin took out of the shared profile so that End can put it back: the save's own
        /// skill tree and rune presets, the hero's resource-state object, and that hero's switch
        /// values from before the overwrite.
        /// </summary>
        internal sealed class Swap
        {
            public PlayerProfileSkillTree Tree;
            public PlayerProfileRunesPresets Runes;
            public PlayerResourcesStates State;
            public bool[] Switches;
        }

        private static void Info(string msg)
        {
            Plugin.Log.LogInfo("[Online] " + msg);
            OnlineLog.Write(msg);
        }

        internal static bool TryGet(ulong owner, out Build b) { return _builds.TryGetValue(owner, out b); }

        /// <summary>
        /// The profile's selected character, unless OnlineSession.MyHero holds a value that parses
        /// as a CharactersType, which then wins.
        /// </summary>
        private static CharactersType MyHero()
        {
            CharactersType hero = Global.PlayerProfile.SelectedCharacter.CharacterIdAsEnum;
            string want = OnlineSession.MyHero;
            if (want != null && System.Enum.TryParse(want, out CharactersType parsed)) hero = parsed;
            return hero;
        }

        /// <summary>
        /// Layout in write order: type byte, owner (8 bytes), hero as an int, seven switch bools, a
        /// tree item count followed by an (id string, level int) pair per item, then a rune count
        /// followed by one id string per rune. Strings use BinaryWriter's length-prefixed UTF-8,
        /// and Receive must read the fields in exactly this order.
        /// </summary>
        private static byte[] BuildOf(ulong owner, CharactersType hero)
        {
            PlayerProfile prof = Global.PlayerProfile;
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8);
            w.Write(MsgBuild);
            w.Write(owner);
            w.Write((int)hero);
            // A missing resource state, or a missing state table, sends all seven switches as
            // false.
            PlayerResourcesStates rs = prof.PlayerProfileResourcesStates?.GetPlayerResourcesState(hero);
            w.Write(rs != null && rs.DefaultSkillTreeEnabled);
            w.Write(rs != null && rs.CharactersSkillTreeEnabled);
            w.Write(rs != null && rs.AscensionEnabled);
            w.Write(rs != null && rs.CharacterStatsEnabled);
            w.Write(rs != null && rs.WeaponStatsEnabled);
            w.Write(rs != null && rs.RunesEnabled);
            w.Write(rs != null && rs.ArtifactPowerEnabled);
            // The tree comes from the profile's single skill tree whatever the hero argument is,
            // so every build sent from this PC carries the same tree items; only the hero,
            // switches and runes depend on the hero.
            var items = prof.SkillTree?.GetAllUnlockedItems();
            int itemCount = items != null ? items.Count : 0;
            w.Write(itemCount);
            for (int i = 0; i < itemCount; i++)
            {
                PlayerProfileSkillTree.PlayerProfileSkillTreeItem it = items[i];
                // Null items are still written, as an empty id with level 0, so the number of
                // entries that follow matches the count written above.
                w.Write(it?.Id ?? "");
                w.Write(it != null ? it.Level : 0);
            }
            // Runes come from that hero's active preset in this save.
            var runeIds = prof.RunesPresets?.GetOrCreateActivePresetByCharacterId(hero)?.RuneIds;
            int runeCount = runeIds != null ? runeIds.Count : 0;
            w.Write(runeCount);
            for (int i = 0; i < runeCount; i++)
            {
                w.Write(runeIds[i] ?? "");
            }
            w.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Sends this PC's builds to one lobby member: first this player's own under MyId, then, on
        /// the host only, one per couch player. Nothing is sent outside a lobby, to id 0 or to this
        /// PC's own id. Each send has its own try, so one failing build does not stop the others.
        /// </summary>
        internal static void SendTo(ulong id)
        {
            if (!OnlineSession.InLobby || id == 0 || id == OnlineSession.MyId) return;
            try
            {
                byte[] b = BuildOf(OnlineSession.MyId, MyHero());
                OnlineSession.SendTo(id, b, reliable: true);
                Info($"my hero's build sent to {OnlineSession.Name(id)} ({b.Length} bytes).");
            }
            catch (System.Exception e) { Info("my hero's build: " + e.Message); }
            // The host speaks for the players on its couch.
            if (!OnlineSession.IsHost) return;
            // Slots from 1 up whose device is not a network device are this PC's other players.
            // Each one is sent under NetSync.Fake(dev), using that slot's chosen hero, or this
            // player's hero when the slot has none.
            for (int dev = 1; dev < CoopPlayers.Count; dev++)
            {
                if (CoopPlayers.IsNetDevice(CoopPlayers.DeviceOf(dev))) continue;
                try
                {
                    CharactersType hero = CoopPlayers.HeroOf(dev) ?? MyHero();
                    OnlineSession.SendTo(id, BuildOf(NetSync.Fake(dev), hero), reliable: true);
                    Info($"P{dev + 1}'s (local, {hero}) build sent to {OnlineSession.Name(id)}.");
                }
                catch (System.Exception e) { Info($"P{dev + 1}'s build: {e.Message}"); }
            }
        }

        /// <summary>
        /// Pushes this PC's builds to every other lobby member; SendTo checks the lobby and the ids
        /// again.
        /// </summary>
        internal static void SendAll()
        {
            if (!OnlineSession.InLobby) return;
            foreach (OnlineSession.Member m in OnlineSession.Members)
            {
                if (m.Id == OnlineSession.MyId) continue;
                SendTo(m.Id);
            }
        }

        /// <summary>
        /// b is a whole MsgBuild packet. The owner must be the sender itself, unless the sender is
        /// the host and the owner's top byte is 0xA0 through 0xA3; any other packet is dropped
        /// before the rest is decoded.
        /// </summary>
        internal static void Receive(ulong from, byte[] b)
        {
            try
            {
                BinaryReader r = new BinaryReader(new MemoryStream(b, 1, b.Length - 1), Encoding.UTF8);
                ulong owner = r.ReadUInt64();
                if (owner != from && !(from == OnlineSession.HostId && owner >> 56 >= 0xA0 && owner >> 56 <= 0xA3)) return;
                var build = new Build { Hero = (CharactersType)r.ReadInt32() };
                for (int i = 0; i < 7; i++) build.Switches[i] = r.ReadBoolean();
                int treeN = r.ReadInt32();
                for (int i = 0; i < treeN; i++) build.Tree.Add((r.ReadString(), r.ReadInt32()));
                int runeN = r.ReadInt32();
                for (int i = 0; i < runeN; i++) build.Runes.Add(r.ReadString());
                // Stored only after every field is read. A short or malformed packet throws inside
                // the try, is logged, and leaves any earlier build for that owner in place.
                _builds[owner] = build;
                Info($"{OnlineSession.Name(owner)}'s hero build received: {build.Hero}, {treeN} tree item(s), {runeN} rune(s), unique skill {(build.Switches[2] ? "on" : "off")}.");
                // If that owner's hero already exists in the current match, its skill tree is
                // rebuilt now.
                LateApply(owner, build);
            }
            catch (System.Exception e) { Info("a hero build: " + e.Message); }
        }

        /// <summary>
        /// A new skill tree object with one unlocked item per (id, level) pair of the build, in
        /// received order; it is not attached to the profile here.
        /// </summary>
        private static PlayerProfileSkillTree TreeOf(Build b)
        {
            var tree = new PlayerProfileSkillTree();
            var items = new Il2CppSystem.Collections.Generic.List<PlayerProfileSkillTree.PlayerProfileSkillTreeItem>();
            foreach (var t in b.Tree)
            {
                string id = t.Id;
                int level = t.Level;
                items.Add(new PlayerProfileSkillTree.PlayerProfileSkillTreeItem { Id = id, Level = level });
            }
            tree.UnlockedItems = items;
            return tree;
        }

        /// <summary>
        /// A new rune preset container that holds only the build hero's active preset, whose rune
        /// list is replaced by the build's ids in order.
        /// </summary>
        private static PlayerProfileRunesPresets RunesOf(Build b)
        {
            var presets = new PlayerProfileRunesPresets { RunesPresets = new Il2CppSystem.Collections.Generic.List<RunePresetsByCharacterId>() };
            RunePreset preset = presets.GetOrCreateActivePresetByCharacterId(b.Hero);
            preset.RuneIds = new Il2CppSystem.Collections.Generic.List<string>();
            foreach (string r in b.Runes)
            {
                preset.RuneIds.Add(r);
            }
            return presets;
        }

        /// <summary>
        /// The seven switches in index order 0 to 6, the same order that BuildOf writes and Receive
        /// reads; Write needs an array of at least seven.
        /// </summary>
        private static bool[] Read(PlayerResourcesStates s)
        {
            return new[] { s.DefaultSkillTreeEnabled, s.CharactersSkillTreeEnabled, s.AscensionEnabled,
                           s.CharacterStatsEnabled, s.WeaponStatsEnabled, s.RunesEnabled, s.ArtifactPowerEnabled };
        }
        private static void Write(PlayerResourcesStates s, bool[] v)
        {
            s.DefaultSkillTreeEnabled = v[0]; s.CharactersSkillTreeEnabled = v[1]; s.AscensionEnabled = v[2];
            s.CharacterStatsEnabled = v[3]; s.WeaponStatsEnabled = v[4]; s.RunesEnabled = v[5]; s.ArtifactPowerEnabled = v[6];
        }

        /// <summary>
        /// Swaps the owner's build into the shared profile so that the next hero made is built from
        /// it. The profile's tree and rune presets are replaced and the hero's switches
        /// overwritten, with the originals kept in the returned Swap. Returns null when no build is
        /// stored for that owner, when the stored build is for another hero, or on an exception.
        /// Every non-null Swap must go to End once the hero is made, or this save keeps the other
        /// player's build.
        /// </summary>
        internal static Swap Begin(ulong owner, CharactersType hero)
        {
            if (!_builds.TryGetValue(owner, out Build b) || b.Hero != hero) return null;
            try
            {
                PlayerProfile prof = Global.PlayerProfile;
                Swap s = new Swap { Tree = prof.SkillTree, Runes = prof.RunesPresets };
                s.State = prof.PlayerProfileResourcesStates?.GetPlayerResourcesState(hero);
                if (s.State != null) { s.Switches = Read(s.State); Write(s.State, b.Switches); }
                prof.SkillTree = TreeOf(b);
                prof.RunesPresets = RunesOf(b);
                Info($"{OnlineSession.Name(owner)}'s hero ({hero}) built with their own skill tree ({b.Tree.Count} item(s)) and runes ({b.Runes.Count}).");
                return s;
            }
            catch (System.Exception e) { Info("building with the owner's build: " + e.Message); return null; }
        }

        /// <summary>
        /// Undoes Begin by putting back the save's tree, rune presets and switches, then records
        /// the made copy so a later build packet does not rebuild it. A null swap does nothing.
        /// </summary>
        internal static void End(Swap swap, Entity copy)
        {
            if (swap == null) return;
            try
            {
                PlayerProfile prof = Global.PlayerProfile;
                prof.SkillTree = swap.Tree;
                prof.RunesPresets = swap.Runes;
                // Switches were only saved when the hero's state existed, so both are checked
                // before restoring.
                if (swap.State != null && swap.Switches != null) Write(swap.State, swap.Switches);
                if (copy != null) _builtWithOwner.Add(copy.Pointer);
            }
            catch (System.Exception e) { Info("putting this save back after a build: " + e.Message); }
        }

        // A build that arrives after that player's hero was already made here: the hero's skill tree is taken off
        // and rebuilt from theirs; runes stay this save's.
        private static void LateApply(ulong owner, Build b)
        {
            // Acts only in a match and only for a hero entity whose device slot maps to this
            // owner; with no such hero, the build simply stays in _builds for Begin.
            if (!CoopInput.InMatch()) return;
            var lst = GameManagerUtil.PlayerEntities;
            Entity copy = null;
            // Scans player entities from index 1 and keeps the last slot whose device's peer id
            // equals the owner.
            for (int i = 1; lst != null && i < lst.Count; i++)
                if (lst[i] != null && CoopPlayers.NetPeer.TryGetValue(CoopPlayers.DeviceOf(i), out ulong o) && o == owner)
                    copy = lst[i];
            if (copy == null || _builtWithOwner.Contains(copy.Pointer)) return;
            SkillTreeCollectionBundleSO bundle = SkillTreeBundle();
            if (bundle == null) { Info("late build: no skill tree data here."); return; }
            PlayerProfile prof = Global.PlayerProfile;
            PlayerProfileSelectedCharacter pchar = prof.SelectedCharacter;
            // The profile's selected character and this hero's switches are set to the build's for
            // the remove and apply calls, then put back in finally, even if either call throws.
            CharactersType keep = pchar.CharacterIdAsEnum;
            PlayerResourcesStates state = prof.PlayerProfileResourcesStates?.GetPlayerResourcesState(b.Hero);
            bool[] keepSw = state != null ? Read(state) : null;
            try
            {
                pchar.CharacterIdAsEnum = b.Hero;
                // This save's tree items are taken off the copy first; the build's tree is then
                // applied while the build's switches are in effect.
                bundle.RemovePlayerProfileSkillTreeItems(copy, b.Hero, prof.SkillTree);
                if (state != null) Write(state, b.Switches);
                bundle.ApplyPlayerProfileSkillTreeToEntity(copy, b.Hero, TreeOf(b));
                _builtWithOwner.Add(copy.Pointer);
                Info($"{OnlineSession.Name(owner)}'s hero already made here: its skill tree swapped for theirs ({b.Tree.Count} item(s)); runes stay this save's.");
            }
            catch (System.Exception e) { Info("late build: " + e.Message); }
            finally
            {
                pchar.CharacterIdAsEnum = keep;
                if (state != null && keepSw != null) Write(state, keepSw);
            }
        }

        /// <summary>
        /// Cached skill tree bundle asset, filled by SkillTreeBundle.
        /// </summary>
        private static SkillTreeCollectionBundleSO _bundle;

        /// <summary>
        /// Reuses the cached bundle while its native object is alive; otherwise it takes the first
        /// SkillTreeCollectionBundleSO that FindObjectsOfTypeAll returns.
        /// </summary>
        private static SkillTreeCollectionBundleSO SkillTreeBundle()
        {
            if (_bundle != null && !_bundle.WasCollected) return _bundle;
            foreach (var o in Resources.FindObjectsOfTypeAll<SkillTreeCollectionBundleSO>()) { _bundle = o; break; }
            return _bundle;
        }

        /// <summary>
        /// Forget drops a peer's stored build, so Begin and LateApply no longer use it.
        /// </summary>
        internal static void Forget(ulong id) { _builds.Remove(id); }
        internal static void NewMatch() { _builtWithOwner.Clear(); }
    }

    internal static class NetHurt
    {
        /// <summary>
        /// Hurt packet: this type byte followed by the damage as a positive 4-byte float, 5 bytes
        /// in all.
        /// </summary>
        internal const byte MsgHurt = 13;
        /// <summary>
        /// True while Receive applies the host's damage, so the Hit prefix ignores that call.
        /// </summary>
        private static bool _applying;
        internal static bool Applying { get => _applying; set => _applying = value; }

        // Host: damage to a guest's hero is sent to that guest (MsgHurt); the host's copy never drops below 1 health.
        [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(UnitUtil), nameof(UnitUtil.ChangeEntityHealth))]
        private static void Hit(Entity targetEntity, ref float healthChange)
        {
            // Only losses are handled, and only on the host with at least one network peer, not
            // while Applying and not after a surrender.
            if (_applying || CoopDeath.Surrendered || healthChange >= 0f || !OnlineSession.IsHost || CoopPlayers.NetPeer.Count == 0 || targetEntity == null) return;
            try
            {
                ulong gid = GuestOf(targetEntity);
                // Damage to a hero with no network peer, to a shielded guest or to a downed hero
                // goes through unchanged and is not sent.
                if (gid == 0 || NetPause.Shielded(gid) || CoopDeath.IsDowned(targetEntity)) return;
                var p = new byte[5];
                p[0] = MsgHurt;
                // Damage is sent as a positive number: a healthChange of -12 goes out as 12.
                System.BitConverter.TryWriteBytes(p.AsSpan(1, 4), -healthChange);
                OnlineSession.SendTo(gid, p, reliable: true);
                var hp = targetEntity._health;
                if (hp != null)
                {
                    // Clamps the host's copy to at least 1 health. For example, with health 10 and
                    // a change of -15, above is 9, so the change becomes -9 and the copy ends at
                    // 1; with health 0.8, above is -0.2, so the change becomes 0.
                    float above = hp.CurrentHealth - 1f;
                    if (-healthChange > above) healthChange = -System.Math.Max(0f, above);
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps an entity to the peer id of the network device at its player slot, comparing native
        /// pointers. Returns 0 when the entity is not a player at index 1 or above, or when its
        /// slot has no peer.
        /// </summary>
        private static ulong GuestOf(Entity e)
        {
            var lst = GameManagerUtil.PlayerEntities;
            for (int i = 1; lst != null && i < lst.Count; i++)
                if (lst[i] != null && lst[i].Pointer == e.Pointer)
                    return CoopPlayers.NetPeer.TryGetValue(CoopPlayers.DeviceOf(i), out ulong id) ? id : 0;
            return 0;
        }

        // Guest: damage the host reports, applied to your own hero.
        internal static void Receive(byte[] b)
        {
            // Packets shorter than the 5 bytes that Hit sends, packets arriving outside a match,
            // and amounts of zero or less are ignored.
            if (b.Length < 5 || !CoopInput.InMatch()) return;
            float dmg = System.BitConverter.ToSingle(b, 1);
            Entity e = GameManagerUtil.PlayerEntity;
            if (e == null || dmg <= 0f) return;
            // The flag is raised around the call and cleared in finally, so the Hit prefix skips
            // this call even if it throws.
            _applying = true;
            try { UnitUtil.ChangeEntityHealth(null, e, -dmg, false, out _, out _, out _); }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[Online] hit from the host's enemies: " + ex.Message); }
            finally { _applying = false; }
        }
    }

    internal static class NetInput
    {
        /// <summary>
        /// Packet length: type byte at 0, move x and y floats at 1 and 5, look x and y at 9 and 13,
        /// dash counter byte at 17, and position x, y and z floats at 18, 22 and 26, ending at byte
        /// 30.
        /// </summary>
        internal const int Size = 30;

        /// <summary>
        /// Latest controls from one peer. Time holds the unscaledTime of the last packet; it starts
        /// at -100, so a state with no packet yet is stale and Receive can spot the first packet.
        /// </summary>
        internal sealed class State
        {
            internal Vector2 MoveRaw, LookRaw;
            internal Vector3 Pos;
            internal bool HasPos;
            internal Vector3 Vel;
            internal byte DashCount;
            private byte _dashSeen;
            private bool _hasDash;
            internal float Time = -100f;
            /// <summary>
            /// Move and Look read as zero once the last packet is 0.5 s old or more, so a stalled
            /// peer stops instead of repeating its last stick value.
            /// </summary>
            private bool Fresh => UnityEngine.Time.unscaledTime - Time < 0.5f;
            internal Vector2 Move => Fresh ? MoveRaw : Vector2.zero;
            internal Vector2 Look => Fresh ? LookRaw : Vector2.zero;

            /// <summary>
            /// Returns true once per change of the sender's dash counter, and only while the state
            /// is fresh. The first call takes the current counter as a baseline and returns false,
            /// so dashes counted before it are not replayed. The counter is a byte that wraps at
            /// 256, and only equality is compared, so wrapping matters only if exactly 256 dashes
            /// pass between calls.
            /// </summary>
            internal bool TakeDash()
            {
                if (!_hasDash)
                {
                    _hasDash = true;
                    _dashSeen = DashCount;
                    return false;
                }
                if (DashCount == _dashSeen) return false;
                _dashSeen = DashCount;
                return Fresh;
            }
        }

        private static readonly Dictionary<ulong, State> _states = new Dictionary<ulong, State>();

        /// <summary>
        /// Creates the state on first use, so any peer id asked for gets a stale, zeroed state.
        /// </summary>
        internal static State Of(ulong peer)
        {
            if (!_states.TryGetValue(peer, out State s)) _states[peer] = s = new State();
            return s;
        }

        /// <summary>
        /// Drops every peer's state; the next packet from each peer logs as a first arrival again.
        /// </summary>
        internal static void Clear() => _states.Clear();

        /// <summary>
        /// This PC's count of dash presses, sent in every packet and allowed to wrap.
        /// </summary>
        private static byte _dashCount;
        private static float _nextSend;
        /// <summary>
        /// Reused buffer: Build returns this same array on every call, so it must be sent or copied
        /// before the next Build.
        /// </summary>
        private static readonly byte[] _packet = new byte[Size];

        internal static void Receive(ulong from, byte[] b)
        {
            // Offsets are as listed at Size; shorter packets are ignored whole.
            if (b.Length < Size) return;
            State s = Of(from);
            s.MoveRaw = new Vector2(System.BitConverter.ToSingle(b, 1), System.BitConverter.ToSingle(b, 5));
            s.LookRaw = new Vector2(System.BitConverter.ToSingle(b, 9), System.BitConverter.ToSingle(b, 13));
            s.DashCount = b[17];
            Vector3 p = new Vector3(System.BitConverter.ToSingle(b, 18),
                                    System.BitConverter.ToSingle(b, 22), System.BitConverter.ToSingle(b, 26));
            float now = Time.unscaledTime;
            // Velocity is blended at 0.35 toward the latest step. For example, from 0, moving 1
            // unit in 0.1 s gives 10 raw and 3.5 stored. Gaps of 0.5 s or more, or under 1 ms,
            // reset it to zero, as does a step of more than 5 m (a move, not a run).
            if (s.HasPos && now - s.Time > 0.001f && now - s.Time < 0.5f && (p - s.Pos).sqrMagnitude <= 25f)
                s.Vel = Vector3.Lerp(s.Vel, (p - s.Pos) / (now - s.Time), 0.35f);
            else s.Vel = Vector3.zero;
            s.Pos = p; s.HasPos = true;
            // A Time below 0 means this is the first packet since the state was made.
            if (s.Time < 0f) Plugin.Log.LogInfo($"[Online] first controls from {OnlineSession.Name(from)} arrived.");
            s.Time = Time.unscaledTime;
        }

        /// <summary>
        /// Fills the shared packet, with type as its first byte. With slot 0 on the keyboard
        /// (device -1), it sends keyboard move and zero look. With one player on this PC, it takes
        /// the strongest left and right sticks across all pads, and falls back to the keyboard when
        /// the stick's squared length is under 0.04, a length of 0.2. Otherwise it reads the pad of
        /// slot 0's device.
        /// </summary>
        internal static byte[] Build(byte type)
        {
            Vector2 move = Vector2.zero, look = Vector2.zero;
            int pda = CoopPlayers.DeviceOf(0);
            if (pda == -1)
            {
                move = CoopInput.KeyboardMove();
            }
            else if (CoopPlayers.AloneOnThisPC)
            {
                foreach (Gamepad pad in Gamepad.all) if (pad != null)
                {
                    Vector2 m = pad.leftStick.ReadValue();
                    Vector2 l = pad.rightStick.ReadValue();
                    if (m.sqrMagnitude > move.sqrMagnitude) move = m;
                    if (l.sqrMagnitude > look.sqrMagnitude) look = l;
                }
                if (move.sqrMagnitude < 0.04f) { Vector2 k = CoopInput.KeyboardMove(); if (k.sqrMagnitude > 0f) move = k; }
            }
            else
            {
                Gamepad pad = CoopInput.GetPad(pda);
                if (pad != null) { move = pad.leftStick.ReadValue(); look = pad.rightStick.ReadValue(); }
            }
            try
            {
                InputAction dash = CoopInput.GetInputManager()?.DashInputAction;
                // The counter goes up on the frame that dash is pressed; errors while reading the
                // input are ignored and leave it as it was.
                if (dash != null && dash.WasPressedThisFrame()) _dashCount++;
            }
            catch { }
            _packet[0] = type;
            System.BitConverter.TryWriteBytes(_packet.AsSpan(1, 4), move.x);
            System.BitConverter.TryWriteBytes(_packet.AsSpan(5, 4), move.y);
            System.BitConverter.TryWriteBytes(_packet.AsSpan(9, 4), look.x);
            System.BitConverter.TryWriteBytes(_packet.AsSpan(13, 4), look.y);
            _packet[17] = _dashCount;
            // With no player entity, the position is sent as zero.
            Entity mine = GameManagerUtil.PlayerEntity;
            Vector3 pos = mine != null ? mine.transform.position : Vector3.zero;
            System.BitConverter.TryWriteBytes(_packet.AsSpan(18, 4), pos.x);
            System.BitConverter.TryWriteBytes(_packet.AsSpan(22, 4), pos.y);
            System.BitConverter.TryWriteBytes(_packet.AsSpan(26, 4), pos.z);
            return _packet;
        }

        /// <summary>
        /// True when a packet should go out this frame: at once on a dash press, reported through
        /// dashed, and otherwise once every 1/30 s (about 33 ms) of unscaled time. Each true result
        /// moves the next regular send 1/30 s later.
        /// </summary>
        internal static bool Due(out bool dashed)
        {
            dashed = false;
            try
            {
                InputAction dash = CoopInput.GetInputManager()?.DashInputAction;
                dashed = dash != null && dash.WasPressedThisFrame();
            }
            catch { }
            if (!dashed && Time.unscaledTime < _nextSend) return false;
            _nextSend = Time.unscaledTime + 1f / 30f;
            return true;
        }
    }
    internal static class NetInviteButton
    {
        private static GameObject _button;
        /// <summary>
        /// Native pointer of the pause panel the button was made for; a different pointer means a
        /// new panel, which gets a new button.
        /// </summary>
        private static nint _panel;
        private static bool _wasPaused;
        private static bool _logged;
        /// <summary>
        /// Vertical distance between menu rows. It is 70 until Make measures one and keeps the last
        /// measured value across panels.
        /// </summary>
        private static float _step = 70f;
        private static RectTransform _optRt, _btnRt;
        private static CanvasGroup _optGroup, _btnGroup;

        private static void Info(string msg)
        {
            Plugin.Log.LogInfo("[Online] " + msg);
            OnlineLog.Write(msg);
        }

        // The game's Esc pause menu gets an "Invite" button one row under its lowest button, made
        // from its Options button the first time the menu opens: it opens a room if there is none
        // and Steam's invite window (OnlineSession.HostAndInvite).
        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(GameLoop), "Update")]
        private static void Tick()
        {
            try
            {
                var panel = GameManagerUtil.GameplayUIManager?.PausePanel;
                bool paused = panel != null && panel.IsPaused;
                // Looked at when the menu opens or the panel is a new one (a new match scene).
                if (paused && (!_wasPaused || _panel != panel.Pointer)) Make(panel);
                _wasPaused = paused;
                if (paused) Follow(panel);
            }
            catch (Exception e)
            {
                // Only the first failure is logged, since this runs every frame.
                if (!_logged) { _logged = true; Info("invite button: " + e.Message); }
            }
        }

        private static void Make(PausePanelManager panel)
        {
            // Made once per panel; remade only if the old button was destroyed.
            if (_button != null && _panel == panel.Pointer) return;
            // The old panel's references are cleared before the search, so a failed search leaves
            // Follow with nothing to move.
            _panel = panel.Pointer;
            _button = null;
            _optRt = _btnRt = null;
            _optGroup = _btnGroup = null;
            Button options = null;
            // The Options button is the one whose click calls an ...Option... method of the menu.
            foreach (var b in panel.GetComponentsInChildren<Button>(true))
            {
                var e = b.onClick;
                for (int i = 0; e != null && i < e.GetPersistentEventCount() && options == null; i++)
                {
                    var m = e.GetPersistentMethodName(i);
                    if (m != null && m.Contains("Option")) options = b;
                }
                if (options != null) break;
            }
            if (options == null) { Info("pause menu: no Options button found, so no Invite button."); return; }
            // The copy gets the same parent, so it sits in the menu's column, and keeps its local
            // layout values.
            var go = UnityEngine.Object.Instantiate(options.gameObject, options.transform.parent, false);
            go.name = "CoopInviteButton";
            go.SetActive(true);
            // The copied "Localized" components would write the options' text back over ours.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb.GetIl2CppType().Name.Contains("Localized")) mb.enabled = false;
            foreach (var text in go.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true))
                text.text = Loc.T("Invite", "Convidar");
            var btn = go.GetComponent<Button>();
            // The copy carried over the options' listeners: replaced by the invite only.
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener((UnityEngine.Events.UnityAction)new Action(OnlineSession.HostAndInvite));
            _button = go;
            _optRt = options.GetComponent<RectTransform>();
            _btnRt = go.GetComponent<RectTransform>();
            _optGroup = options.GetComponent<CanvasGroup>();
            _btnGroup = go.GetComponent<CanvasGroup>();
            // One row is the smallest gap between the options button and another button of its
            // column; without one, the last row height stays.
            var holder = _optRt.parent;
            // For example, Options at -140 with other buttons at 0 and -70 gives gaps of 140 and
            // 70, so a row is 70; gaps of 1 or less count as the same row.
            float step = 0f;
            for (int i = 0; i < holder.childCount; i++)
            {
                var c = holder.GetChild(i)?.GetComponent<RectTransform>();
                if (c == null || c.Pointer == _btnRt.Pointer || c.Pointer == _optRt.Pointer || c.GetComponent<Button>() == null) continue;
                float d = Mathf.Abs(c.anchoredPosition.y - _optRt.anchoredPosition.y);
                if (d > 1f && (step == 0f || d < step)) step = d;
            }
            if (step > 0f) _step = step;
            Info($"pause menu: Invite button added (rows {_step:0} apart).");
        }

        /// <summary>
        /// Runs on every paused frame. The button takes the Options button's alpha and scale, so it
        /// fades and scales with the menu, and it moves only when its place has changed by more
        /// than 0.1 units (a squared distance of 0.01).
        /// </summary>
        private static void Follow(PausePanelManager panel)
        {
            if (_optRt == null || _btnRt == null) return;
            if (_optGroup != null && _btnGroup != null && Mathf.Abs(_btnGroup.alpha - _optGroup.alpha) > 0.001f)
                _btnGroup.alpha = _optGroup.alpha;
            if ((_btnRt.localScale - _optRt.localScale).sqrMagnitude > 1e-6f) _btnRt.localScale = _optRt.localScale;
            var holder = _optRt.parent;
            // The lowest button is the one with the smallest anchored y among the column's active
            // buttons, starting from Options. For example, buttons at 0, -70 and -140 with a 70
            // row put Invite at -210.
            float y = _optRt.anchoredPosition.y;
            for (int i = 0; i < holder.childCount; i++)
            {
                var c = holder.GetChild(i)?.GetComponent<RectTransform>();
                if (c == null || c.Pointer == _btnRt.Pointer || !c.gameObject.activeSelf) continue;
                if (c.GetComponent<Button>() == null) continue;
                if (c.anchoredPosition.y < y) y = c.anchoredPosition.y;
            }
            // One row below the lowest visible button.
            var want = new Vector2(_optRt.anchoredPosition.x, y - _step);
            if ((_btnRt.anchoredPosition - want).sqrMagnitude > 0.01f) _btnRt.anchoredPosition = want;
        }
    }
}
