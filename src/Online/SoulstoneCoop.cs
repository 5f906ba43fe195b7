using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace SoulstoneCoop.Online
{
    /// <summary>
    /// Join, catch-up and state sync, seen from both ends.
    ///
    /// The host makes the newcomer their own hero at once; what cannot wait is knowing what
    /// that hero is owed.  A player joining from level thirty must not start at progression
    /// what P1 made in half an hour, so the host sends the level and the newcomer levels up
    /// the difference, with the normal card choice: the game's level-up is all is there.
    /// This is not the order they are back in the middle of a fight, it is only the
    /// experience they are here with.
    /// </summary>
    internal static class NetJoin
    {
        internal const byte MsgJoin = 17;      // host → all: <u8><name>  ("this hero is already made there")
        internal const byte MsgCatchUp = 18;   // host → newcomer: <u32 level>
        internal const byte MsgState = 19;     // everyone → host: level, xp, xp needed, health
        internal const byte MsgRestore = 20;   // host → returning player: their own level, xp and health

        static float _nextState;

        static void Info(string msg) { Plugin.Log.LogInfo("[Online] " + msg); OnlineLog.Write(msg); }

        /// <summary>Host, at the door: make the player who arrived their hero.</summary>
        internal static void HostLateJoin(ulong id)
        {
            if (!OnlineSession.IsHost || !CoopInput.InMatch()) return;

            // A peer already bound to a slot has been handled; a second call for the same id must
            // not add another hero.
            foreach (var kv in CoopPlayers.NetPeer) if (kv.Value == id) return;  // the lobby handshake came later
            try
            {
                var m = OnlineSession.Members.Find(x => x.Id == id);
                CharactersType? me = null;
                if (m != null && System.Enum.TryParse(m.Hero, out CharactersType mh)) me = mh;

                /// someone who left a match in progress and is coming back: their own hero is
                /// still there, dimmed.  Make that one the player again and send their state back.
                bool came = NetDrop.TakeParked(id, out Entity old, out CharactersType? oldHero);
                // A returning player gets the hero they left with, not the one chosen in the
                // lobby.
                if (came) me = oldHero;

                // A negative slot means no free slot, so nothing is spawned or announced.
                if (CoopPlayers.AddNetPlayer(id, me) < 0)
                {
                    Info(OnlineSession.Name(id) + " came in, but the match is full.");
                    return;
                }
                NetStart.MapRoom();

                if (came)
                {
                    Reactivate(old);
                    /// un-fade them on every copy, before NetAscension reprints them: a card of
                    /// the copy they went away from would be missing from their own list here
                    NetDrop.Unlock(id);
                    NetAscension.ResetCopy(old, id);     // and from the box this time
                }
                else PlayerSpawner.SpawnMissingSoon();

                /// everyone gets this run's ascension again: someone who left part-way through
                /// the choose-your-hero screen, or who is coming back to a run, would have gone
                /// without it.
                NetAscension.ResendTo(id);

                CharactersType? hero = me;
                byte[] name = System.Text.Encoding.UTF8.GetBytes(hero?.ToString() ?? "");
                // Layout: tag at 0, the joining id as eight bytes at 1..8, and the hero name in
                // UTF-8 from 9 on. Receive reads the same offsets, and a name that does not parse
                // as a hero arrives there as null.
                var relay = new byte[9 + name.Length];
                relay[0] = MsgJoin;
                System.BitConverter.TryWriteBytes(new System.Span<byte>(relay, 1, 8), id);
                System.Array.Copy(name, 0, relay, 9, name.Length);
                // Everyone but the host itself and the newcomer; the newcomer gets catch-up or
                // restore below instead.
                foreach (var other in OnlineSession.Members)
                    if (other.Id != OnlineSession.MyId && other.Id != id) OnlineSession.SendTo(other.Id, relay, true);

                /// the cards taken so far: a card of theirs chosen a moment ago is already in the list
                NetPicks.SendHistoryTo(id);

                /// only come back for the same run: a later one begins empty, and their state is
                /// of the previous copy.  A returning player's own level, xp and health follow.
                bool same = _states.TryGetValue(id, out State st) && st.Run == OnlineSession.GetLobby("run");
                // A returning hero takes the restore path even when the kept state is from another
                // run. A fresh join takes it only when the run matches. Either way the catch-up
                // below is skipped by the return.
                if ((came || same) && _states.TryGetValue(id, out State s))
                {
                    if (!came) NetDrop.Unlock(id);
                    // Same 17-byte layout as MsgState: tag, level as int32 at 1, xp at 5, xp
                    // needed at 9, health fraction at 13. Restore reads these offsets, so they
                    // must stay in step.
                    var back = new byte[17];
                    back[0] = MsgRestore;
                    System.BitConverter.TryWriteBytes(new System.Span<byte>(back, 1, 4), s.Level);
                    System.BitConverter.TryWriteBytes(new System.Span<byte>(back, 5, 4), s.Xp);
                    System.BitConverter.TryWriteBytes(new System.Span<byte>(back, 9, 4), s.Required);
                    System.BitConverter.TryWriteBytes(new System.Span<byte>(back, 13, 4), s.Health);
                    OnlineSession.SendTo(id, back, true);
                    /// and what they had taken before this back door: everyone has an empty page
                    /// of them by now, and the host's pages do not travel.
                    NetPicks.SendOwnHistoryTo(id);
                    Info($"{OnlineSession.Name(id)} came back: their hero is back in the match (level {s.Level}, {NetPicks.HistoryOf(id).Count} pick(s)).");
                    NetNotice.Toast(Loc.F("{0} is back in the match", "{0} voltou à partida", OnlineSession.Name(id)));
                    return;
                }

                // If the host's experience cannot be read, level 1 is sent, which makes the
                // newcomer's catch-up do nothing.
                int level = 1;
                try { level = GameManagerUtil.PlayerEntity?._experience?.Level ?? 1; } catch { }
                var cu = new byte[5];
                cu[0] = MsgCatchUp;
                System.BitConverter.TryWriteBytes(new System.Span<byte>(cu, 1, 4), level);
                OnlineSession.SendTo(id, cu, true);
                Info($"{OnlineSession.Name(id)} joined the match ({hero?.ToString() ?? "same hero as P1"})" +
                     (came ? " (came back, but their state was not known)" : "") + $"; host's level {level} sent.");
                NetNotice.Toast(Loc.F("{0} joined the match", "{0} entrou na partida", OnlineSession.Name(id)));
            }
            catch (System.Exception e) { Info("someone joining: " + e.Message); }
        }

        /// <summary>
        /// The player was left disabled rather than destroyed: their weapons, their stats and
        /// the animator that drives ECM2 still point at them, so what the host's game does to
        /// "the player" (earning an ability, deciding damage, working out who is near) finds
        /// what it is used to - and a second entity in the list of players would be a player it
        /// has to support everywhere.
        /// </summary>
        internal static void Reactivate(Entity e)
        {
            var host = GameManagerUtil.PlayerEntity;

            e.gameObject.SetActive(true);
            if (host != null)
            {
                // Three units to the host's right, so the returning hero does not appear inside
                // the host.
                Vector3 at = host.transform.position + host.transform.right * 3f;
                /// a character controller moves through Teleport(): assigning the position alone
                /// leaves it where it was stepping out of - and where what happened to it was.
                var pc = e.GetComponent<ECM2.Characters.PlayerCharacter>();
                // If Teleport throws, the transform is moved directly so the hero still ends up
                // beside the host.
                try { if (pc != null) pc.Teleport(at); else e.transform.position = at; } catch { e.transform.position = at; }
            }

            /// so the reset can find it, and so right-click stops spending its stock - and
            /// so it keeps its own quiver: without this it would be dealt another player's
            CoopPlayers.Extras.Add(e);

            /// anything looked up by what it is used to be a player out of
            try { EntityRegistry.RegisterEntity(e); } catch { }
            foreach (var c in e.GetComponentsInChildren<Collider>(true))
                try { EntityRegistry.RegisterEntityByColliderInstanceId(c.GetInstanceID(), e); } catch { }

            var list = GameManagerUtil.PlayerEntities;
            // Added only when it has no slot yet, so the same entity is never listed twice.
            if (list != null && CoopPlayers.SlotOf(e) < 0) list.Add(e);
            CoopHud.RestoreBarOf(e);
            /// RestoreBarOf remembers whichever player is asking, and that was the host
            /// before - so the next thing that asked (someone taking a point from inside
            /// the shop above) put the host's bar back on THIS hero
            if (list != null && list.Count > 0) CoopHud.RestoreBarOf(list[0]);
        }
        static bool _downOnReturn;
        /// <summary>
        /// Someone who left while down is still down when they are back: the guard the game
        /// may have started for them is taken off, so their own going down settles it and the
        /// revive timer runs again.
        /// </summary>
        static void DownOnReturn(Entity e)
        {
            // Cleared before anything can throw, so a failed attempt is logged once and not
            // repeated on every tick.
            _downOnReturn = false;
            try
            {
                var host = GameManagerUtil.PlayerEntity;
                var inv = host?._inventory?.InventoryData;
                // The death guards are saved and set to zero for this one hit, so it cannot be
                // absorbed. The finally block puts the same count back even if the damage call
                // throws.
                int guards = inv?.DeathGuards ?? 0;
                if (inv != null) inv.DeathGuards = 0;
                // Applying stays true only while this damage call runs; the finally block clears
                // it again on success or failure.
                NetHurt.Applying = true;
                // Health plus a million is taken off, so the hit always lands below zero whatever
                // the current health is: 80 health takes -1000080. The null source and false flag
                // are passed as they stand.
                try { UnitUtil.ChangeEntityHealth(null, host, -host._health.CurrentHealth - 1e6f, false, out _, out _, out _); }
                finally { NetHurt.Applying = false; if (inv != null) inv.DeathGuards = guards; }
                Info("I left this match while down: down again, with the revive timer.");
            }
            catch (System.Exception ex) { Info("down on return: " + ex.Message); }
        }

        /// <summary>
        /// Host, a few times over the run: level, experience and how hurt they are.
        /// Both boards: someone joins the host AND everyone the host is with.
        /// </summary>
        internal static void StateTick()
        {
            /// a returning player who left while down is put down again once the extra
            /// heroes are back in place
            if (_downOnReturn && CoopPlayers.Extras.Count > 0) DownOnReturn(GameManagerUtil.PlayerEntity);

            // Unscaled time, so the two-second cadence keeps running while the game is paused or
            // slowed.
            if (Time.unscaledTime < _nextState) return;
            _nextState = Time.unscaledTime + 2f;
            try
            {
                var host = GameManagerUtil.PlayerEntity;
                var exp = host?._experience;
                if (exp == null) return;
                // Max health is clamped to at least 1 so the division cannot be by zero. Health
                // travels as a fraction: 45 of 150 is sent as 0.3.
                float maxHp = Mathf.Max(1f, host._stats != null ? host._stats.GetMaxHealth() : 1f);
                float hp = host._health != null ? host._health.CurrentHealth / maxHp : 1f;

                var b = new byte[17];
                b[0] = MsgState;
                System.BitConverter.TryWriteBytes(new System.Span<byte>(b, 1, 4), exp.Level);
                System.BitConverter.TryWriteBytes(new System.Span<byte>(b, 5, 4), exp._experience);
                System.BitConverter.TryWriteBytes(new System.Span<byte>(b, 9, 4), exp._requiredExperience);
                System.BitConverter.TryWriteBytes(new System.Span<byte>(b, 13, 4), hp);
                /// so what comes next for a player who returns is THIS state, not the one at
                /// the moment they left
                if (OnlineSession.IsHost) OnlineSession.SendGuests(b, false);
                else OnlineSession.SendTo(OnlineSession.HostId, b, false);
            }
            catch { /* the next tick will do */ }
        }

        /// <summary>The host sent the same run's state: what came before it is kept.</summary>
        internal static void HostState(ulong from, byte[] b)
        {
            // Shorter messages would make the float reads at 5, 9 and 13 go past the end.
            if (b.Length < 17) return;
            /// a peer only keeps P1's own and their own (the RELAY line): someone else's
            /// level and health are neither of the host's to deal with nor of anyone's
            if (!OnlineSession.IsHost && from != OnlineSession.HostId) return;
            // Each message replaces the last state kept for that sender. It is stamped with the
            // run current at arrival, which HostLateJoin compares against.
            _states[from] = new State
            {
                Level = System.BitConverter.ToInt32(b, 1),
                Xp = System.BitConverter.ToSingle(b, 5),
                Required = System.BitConverter.ToSingle(b, 9),
                Health = System.BitConverter.ToSingle(b, 13),
                Run = OnlineSession.GetLobby("run"),
            };
        }

        struct State { public int Level; public float Xp, Required, Health; public string Run; }
        static readonly Dictionary<ulong, State> _states = new Dictionary<ulong, State>();

        /// <summary>
        /// Someone coming back to their hero: their own level, xp and health as the host
        /// last knew them, put back.
        /// </summary>
        static void Restore(byte[] b)
        {
            var host = GameManagerUtil.PlayerEntity;
            var exp = host?._experience;
            if (exp == null || b.Length < 17) return;
            int level = System.BitConverter.ToInt32(b, 1);
            // The level is written straight into the field, with no level-up and no cards. Only
            // the catch-up path deals cards.
            exp._level = level;
            exp._experience = System.BitConverter.ToSingle(b, 5);
            exp._requiredExperience = System.BitConverter.ToSingle(b, 9);
            float hp = System.BitConverter.ToSingle(b, 13);
            // Health is put back only for a positive fraction, and never below 1: max 200 at 0.3
            // gives 60. A very small fraction still leaves them at 1, not down.
            try { float max = Mathf.Max(1f, host._stats.GetMaxHealth()); if (hp > 0f) host._health.CurrentHealth = Mathf.Max(1f, max * hp); }
            catch { }
            /// zero or below means they left while down: they are put down again on the next state tick
            _downOnReturn = hp <= 0f;
            Info($"back in the match: my level {level} and health {hp:P0} restored.");
        }

        /// <summary>Forgets the kept states, so nothing is carried across runs.</summary>
        internal static void Clear() { _states.Clear(); }

        /// <summary>
        /// The host made a match they can be played on (a boss until now): take the
        /// stage over, then bring the hunters they open with: HostLateJoin is what
        /// runs for someone coming in through the lobby.  If someone was already in
        /// that lobby it is them, and there is nothing more to do.
        /// </summary>
        internal static void HostOpenedDuringMatch()
        {
            try
            {
                OnlineFlow.TakeOverLive(SceneManager.GetActiveScene().name);     // carries the wait for the other players
                /// the host stepping out and back in kept the hero they had been: anyone who
                /// comes in now would go to the wrong one (the quantum mine in a match for
                /// the knight did exactly this).  One host, one hero.
                OnlineSession.SetHero(CoopPlayers.P1Hero().ToString());
                // The count is only logged; the living enemies are kept ready for whoever joins
                // later.
                int tracked = NetEnemies.TrackExisting();
                /// this runs BEFORE the first gather: there are no guests to count AND no
                /// hunters to send, so nothing happened for whoever came in through here
                Info($"room made during the match: {tracked} living enemies ready to be sent to whoever comes in.");
            }
            catch (System.Exception e) { Info("room during the match: " + e.Message); }
        }

        internal static void Receive(ulong from, byte[] b)
        {
            // Any other sender is ignored, so only the host can add heroes or set levels on a
            // guest.
            if (from != OnlineSession.HostId) return;   // only the host marks up here, on every board alike
            if (!CoopInput.InMatch()) return;   // the boss, the hero choice
            try
            {
                // The length check guards the id read at 1..8; Restore checks its own length.
                if (b[0] == MsgJoin && b.Length >= 9)
                {
                    ulong who = System.BitConverter.ToUInt64(b, 1);
                    // The newcomer hears its own join relayed and ignores it.
                    if (who == OnlineSession.MyId) return;   // already shown when the lobby hello arrived
                    CharactersType? hero = System.Enum.TryParse(System.Text.Encoding.UTF8.GetString(b, 9, b.Length - 9), out CharactersType h) ? h : (CharactersType?)null;
                    if (CoopPlayers.AddNetPlayer(who, hero) < 0) return;
                    NetStart.MapRoom();
                    PlayerSpawner.SpawnMissingSoon();
                    Info(OnlineSession.Name(who) + " joined the match: their hero is made here too.");
                    NetNotice.Toast(Loc.F("{0} joined the match", "{0} entrou na partida", OnlineSession.Name(who)));
                }
                else if (b[0] == MsgRestore)
                {
                    Restore(b);
                }
                else if (b[0] == MsgCatchUp && b.Length >= 5)
                {
                    int level = System.BitConverter.ToInt32(b, 1);
                    var exp = GameManagerUtil.PlayerEntity?._experience;
                    if (exp == null) return;
                    // Example: host at 12, newcomer at 1 gives 11 level-ups with a card each. A
                    // newcomer already at or above the host's level is left as is.
                    int hops = level - exp.Level;
                    if (hops > 0)
                    {
                        /// one card per level
                        exp.LevelUpMultipleTimes(hops);
                        Info($"catching up with the host: {hops} level(s), one card each.");
                    }
                }
            }
            catch (System.Exception e) { Info("join message: " + e.Message); }
        }
    }

    /// <summary>
    /// Whether the host's hero is down, seen by everyone else.
    ///
    /// The host has one hero here and keeps it all run: if the host's can go down, the guests'
    /// must as well, or the host is trying to play a match whose other players are not in it.
    /// The game raises this itself only for P1 (CanBeKilled is false on P2, which also decides
    /// who is shown going down), so for a hero the host added - or that a guest added on ITS
    /// own board - it has to be raised, and named, here.
    ///
    /// A change only: the numbers travel whenever they are asked for, and what is happening to
    /// a hero now happens there as well - the game heals a player who goes down at the same
    /// instant it is healing another.
    ///
    /// Both boards: a guest is sent the host's hero going down, the host the guest's, on the
    /// one room either of them runs.  A peer is not sent what the host's hero of here is
    /// doing (IsHost reaches none); the host's board has no guest, so it never is.
    /// </summary>
    internal static class NetLife
    {
        internal const byte MsgLife = 22;   // <who u64><0 up | 1 down>

        static void Info(string msg) { Plugin.Log.LogInfo("[Online] " + msg); OnlineLog.Write(msg); }

        static float _nextSend;

        internal static void Tick()
        {
            var host = GameManagerUtil.PlayerEntity;
            var health = host != null ? host._health : null;
            if (health == null) return;
            byte now = health.HasBeenKilled ? (byte)1 : (byte)0;
            float t = Time.unscaledTime;
            /// a change is sent at once; otherwise every two seconds, so a message dropped
            /// while the stage is chaotic is put right within that
            bool changed = now != _sent;
            // Sends on any change, or every two seconds otherwise. _sent starts at byte.MaxValue,
            // so the first tick of a run always counts as a change.
            if (!changed && t < _nextSend) return;
            _nextSend = t + 2f;
            _sent = now;

            byte[] b = Build(OnlineSession.MyId, now);
            // Only a change is sent reliably; the periodic repeat can be dropped because another
            // follows two seconds later.
            if (OnlineSession.IsHost) OnlineSession.SendGuests(b, reliable: changed);
            else OnlineSession.SendTo(OnlineSession.HostId, b, reliable: changed);
        }

        static byte[] Build(ulong who, byte state)
        {
            // Layout: tag at 0, the hero's owner id as eight bytes at 1..8, and 0 for up or 1 for
            // down at 9.
            var b = new byte[10];
            b[0] = MsgLife;
            System.BitConverter.TryWriteBytes(new System.Span<byte>(b, 1, 8), who);
            b[9] = state;
            return b;
        }

        /// <summary>
        /// Host: a guest's own state, put to the other guests as well - so what one of them
        /// sees about the other is what the other is doing, not three seconds ago.
        /// A guest takes the host's state.
        /// </summary>
        internal static void Receive(ulong from, byte[] b)
        {
            if (b.Length < 10 || !CoopInput.InMatch()) return;
            ulong who = System.BitConverter.ToUInt64(b, 1);
            /// a peer is only sent P1's own state and its own (see Tick)
            if (OnlineSession.IsHost ? who != from : from != OnlineSession.HostId) return;

            // Relayed unreliably to the other guests who are up, never back to the sender or to
            // the host itself.
            if (OnlineSession.IsHost)
                foreach (var g in OnlineSession.Members)
                    if (g.Id != OnlineSession.MyId && g.Id != from && NetStart.IsUp(g.Id))
                        OnlineSession.SendTo(g.Id, b, false);

            // Our own state, echoed back, is never applied to our own hero.
            if (who == OnlineSession.MyId) return;

            int slot = -1;
            // Slot 0 is never searched. If two slots mapped to the same peer, the later one would
            // win.
            for (int i = 1; i < CoopPlayers.Count; i++)
            {
                if (CoopPlayers.NetPeer.TryGetValue(CoopPlayers.DeviceOf(i), out var id) && id == who) slot = i;
            }
            var list = GameManagerUtil.PlayerEntities;
            // No slot found, or a list that does not reach it, means there is no hero here to
            // update.
            if (slot < 0 || list == null || slot >= list.Count || list[slot] == null) return;

            var h = list[slot]._health;
            if (h == null) return;
            bool down = b[9] == 1;
            /// only a difference, and never the final say: the numbers the sender uses to
            /// decide go through the same patches this is applying them with
            try
            {
                // Acts only when the received state differs from the local one, so repeats of the
                // same state do nothing.
                if (down && !h.HasBeenKilled) { Info(OnlineSession.Name(who) + " is down: their hero falls here too."); CoopDeath.RemoteDown(list[slot]); }
                else if (!down && h.HasBeenKilled) { Info(OnlineSession.Name(who) + " got up: their hero too."); CoopDeath.RemoteUp(list[slot], slot); }
            }
            catch (System.Exception e) { Info("hero down/up: " + e.Message); }
        }

        /// <summary>Forgets what was last sent: a new run begins with every hero up.</summary>
        internal static void Clear() => _sent = byte.MaxValue;
        static byte _sent = byte.MaxValue;
    }

    /// <summary>
    /// The black screen between matches, once it is known the other reached it: heroes can be
    /// born on maps already loaded elsewhere, which shows up for a moment (see SpawnMissing).
    ///
    /// Its own canvas on top of everything, so no menu's out-animation or overlay covers it:
    /// the loading overlay underneath is its own affair.
    /// </summary>
    internal static class NetLoading
    {
        static GameObject _canvas;
        static TextMeshProUGUI _title, _count;
        static bool _shown;
        static string _lastCount;

        /// <summary><paramref name="ready"/> of <paramref name="total"/> players are in the match.</summary>
        internal static void Show(int ready, int total)
        {
            Ensure();
            // The canvas is switched on only once per showing, not every call.
            if (!_shown) { _canvas.SetActive(true); _shown = true; }
            // A total of zero or less shows no count line.
            string c = total <= 0 ? "" : Loc.F("{0} of {1} players in", "{0} de {1} jogadores prontos", ready, total);
            // The text is rewritten only when it changes, so repeated calls with the same counts
            // cost nothing.
            if (c != _lastCount) { _lastCount = c; _count.text = c; }
        }

        internal static void Hide()
        {
            if (!_shown) return;
            _shown = false;
            if (_canvas != null) _canvas.SetActive(false);
        }

        static void Ensure()
        {
            if (_canvas != null) return;
            _canvas = new GameObject("CoopOnlineLoading");
            // Kept across scene loads, so one canvas serves every match.
            Object.DontDestroyOnLoad(_canvas);
            var c = _canvas.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // The waiting screen sorts above the notice canvas, so a toast never shows over the
            // black screen.
            c.sortingOrder = 31000;   // above the notice canvas (30500)
            var cs = _canvas.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920, 1080);
            // Half way between matching width and height, so the layout scales evenly at other
            // aspect ratios.
            cs.matchWidthOrHeight = 0.5f;

            var bg = new GameObject("Black");
            var brt = bg.AddComponent<RectTransform>();
            brt.SetParent(_canvas.transform, false);
            brt.anchorMin = Vector2.zero; brt.anchorMax = Vector2.one;
            brt.offsetMin = brt.offsetMax = Vector2.zero;
            var img = bg.AddComponent<Image>();
            img.color = Color.black;
            // Raycasts are off, so the black screen never blocks clicks underneath.
            img.raycastTarget = false;

            _title = Label(Loc.T("Waiting for the other players", "Aguardando os outros jogadores"), new Vector2(0, 30), 48, new Color(1f, 0.85f, 0.4f));
            _count = Label("", new Vector2(0, -40), 30, new Color(1f, 1f, 1f, 0.85f));
            // Built hidden; only Show turns it on.
            _canvas.SetActive(false);
        }

        static TextMeshProUGUI Label(string text, Vector2 pos, float size, Color color)
        {
            var go = new GameObject("Label");
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(_canvas.transform, false);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(1400, 70);
            var t = go.AddComponent<TextMeshProUGUI>();
            Loc.ApplyGameFont(t, FontType.UIBold);
            t.text = text; t.fontSize = size; t.color = color;
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = false;
            t.raycastTarget = false;
            return t;
        }
    }

    /// <summary>
    /// Line above the box when taking a locked map on.  The host alone has the run's
    /// statistics: a guest would report the column was wrong, which it is not.
    /// </summary>
    internal static class NetMapLock
    {
        static GameStats _stats;
        static int _bosses;

        /// <summary>The game's own question: is this map's key quest finished, on this profile?</summary>
        static bool Locked(string map, out string needs)
        {
            var achievements = Global.AchievementCollection;
            var def = achievements?.GetAchievementByRewardId(AchievementRewardType.ReplayMap, map);
            needs = def != null ? def.Id : "no achievement";
            // A map with no matching achievement is never treated as locked.
            return def != null && !achievements.GetIsAchievementCompleted(def.Id);
        }

        /// <summary>
        /// There is no progress to save on a locked map: the game would file it under the
        /// map's name even though nothing there counts anywhere.  The materials taken are
        /// kept: those are the point of the trip.
        /// </summary>
        [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.SaveSurvivorsMapProgressToPlayerProfile))]
        [HarmonyPrefix]
        static bool NoProgressOnLockedMap()
        {
            try
            {
                string map = SceneManager.GetActiveScene().name;
                bool locked = Locked(map, out string needs);
                Plugin.Log.LogInfo($"[Online] map progress on '{map}': needs {needs}, {(locked ? "locked: not saved (materials and experience are)" : "open")} in this save.");
                /// clamps the selections the overlay put on the profile, where the game is asked;
                /// the menu's own five copies go back now, through what actually read them first
                if (!locked) NetDifficulty.BeforeMapProgress();
                // Returning false skips the game's save; the difficulty step runs only when the
                // save goes ahead.
                return !locked;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Online] locked map check: " + e.Message); return true; }
        }

        /// <summary>
        /// The boss killed on a locked map counts in the run's totals, which is the column
        /// whose only other use is the Holder: with it in, activating that quest would turn
        /// it pink at once, or stay pink afterwards.  The materials collected are untouched
        /// (the game takes them over whole anyway); only the bosses are taken back out until
        /// the finalizer - that field is the game's.
        /// </summary>
        [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.SaveFinalGameStats))]
        [HarmonyPrefix]
        static void BeforeFinalStats(GameStats finalGameStats)
        {
            // Reset on every call, so the finalizer never writes into stats left over from an
            // earlier save.
            _stats = null;
            try
            {
                string map = SceneManager.GetActiveScene().name;
                if (!Locked(map, out string needs)) return;
                var gs = finalGameStats;
                if (gs == null) return;
                // The count is kept here and zeroed only for the length of the save; the finalizer
                // writes it back.
                _stats = gs; _bosses = gs.BossesKilled; gs.BossesKilled = 0;
                Plugin.Log.LogInfo($"[Online] '{map}' is locked in this save ({needs}): its {_bosses} boss kill(s) don't count for achievements.");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Online] locked map check: " + e.Message); }
        }

        [HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.SaveFinalGameStats))]
        [HarmonyFinalizer]
        static System.Exception AfterFinalStats(System.Exception __exception)   // null if it completed; null = let that method's own path go on
        {
            // The finalizer runs whether or not the save threw, so the boss count is always put
            // back.
            try { if (_stats != null) _stats.BossesKilled = _bosses; } catch { }
            _stats = null;
            // The exception is handed back unchanged, so a failing save still fails as before;
            // null means there was none.
            return __exception;
        }
    }

    /// <summary>
    /// A line at the top of the screen while waiting on the others, plus brief toasts.
    /// Its own canvas on top of the game's UI: the notice strip is part of a screen and
    /// leaves again to animate out.  Raycast off - the waiting screen's cancel stays on P1.
    /// </summary>
    internal static class NetNotice
    {
        static GameObject _canvas;
        static TextMeshProUGUI _status, _toast;
        static string _statusText;
        static float _toastUntil;

        internal static void Toast(string text)
        {
            Ensure();
            _toast.text = text;
            _toast.gameObject.SetActive(true);
            // A toast stays for four seconds of real time, even during a pause.
            _toastUntil = Time.unscaledTime + 4f;
            _canvas.SetActive(true);
        }

        /// <summary>The waiting note (ready / waiting for the other players); null to clear it.</summary>
        internal static void Status(string text)
        {
            // Repeating the same text does nothing, so callers can set it every frame.
            if (text == _statusText) return;
            _statusText = text;
            // Clearing before anything was ever shown does not build the canvas.
            if (text == null && _canvas == null) return;   // nothing was ever shown
            Ensure();
            _status.text = text ?? "";
            _status.gameObject.SetActive(text != null);
            // The canvas stays on while a toast is still showing, even after the status is
            // cleared.
            _canvas.SetActive(text != null || _toast.gameObject.activeSelf);
        }

        /// <summary>Called each frame: hides a toast whose time is up; clears the wait when the match is left.</summary>
        internal static void Tick(bool inMatch)
        {
            if (_canvas == null) return;
            // Leaving the match clears the waiting line.
            if (!inMatch) Status(null);
            if (_toast.gameObject.activeSelf && Time.unscaledTime >= _toastUntil)
            {
                _toast.gameObject.SetActive(false);
                // The canvas goes off with the toast only when there is no status line to keep.
                if (_statusText == null) _canvas.SetActive(false);
            }
        }

        static void Ensure()
        {
            if (_canvas != null) return;
            _canvas = new GameObject("CoopOnlineNotice");
            Object.DontDestroyOnLoad(_canvas);
            var c = _canvas.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Below the waiting screen's 31000, so the black screen covers these lines.
            c.sortingOrder = 30500;   // above the in-game menu canvases, below the loading screen
            var cs = _canvas.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920, 1080);
            cs.matchWidthOrHeight = 0.5f;
            _status = Label(-170, 32, new Color(1f, 0.85f, 0.4f));
            _toast = Label(-215, 28, Color.white);
            _status.gameObject.SetActive(false);
            _toast.gameObject.SetActive(false);
            _canvas.SetActive(false);
        }

        static TextMeshProUGUI Label(float y, float size, Color color)
        {
            var go = new GameObject("Line");
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(_canvas.transform, false);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0, y);
            rt.sizeDelta = new Vector2(1400, 50);
            var t = go.AddComponent<TextMeshProUGUI>();
            Loc.ApplyGameFont(t, FontType.UIBold);
            t.fontSize = size;
            t.color = color;
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = false;
            t.raycastTarget = false;
            t.outlineWidth = 0.15f;
            t.outlineColor = new Color32(0, 0, 0, 220);
            return t;
        }
    }
}
