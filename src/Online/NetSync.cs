using System.Collections.Generic;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP.Utils;
using ECM2.Characters;
using UnityEngine;

namespace SoulstoneCoop.Online
{
    internal static class NetSync
    {
        private struct Target
        {
            internal Vector3 Pos, Vel;
            internal float Yaw, Time;
        }

        private static readonly Dictionary<ulong, Target> _targets = new Dictionary<ulong, Target>();

        internal static void Clear() => _targets.Clear();

        private static float _nextSend;
        /// <summary>
        /// Bytes per hero: 8 for the id, then four floats (x, y, z, yaw) of 4 bytes each. A message
        /// is 2 header bytes (type, count) followed by these entries.
        /// </summary>
        private const int Entry = 24;

        /// <summary>
        /// Beim Gastgeber: Kennung, Position und Drehung aller Spielerfiguren, höchstens zwanzigmal
        /// in der Sekunde.
        /// </summary>
        internal static byte[] HostSnapshot(byte type)
        {
            if (Time.unscaledTime < _nextSend) return null;
            // Uses unscaled time so sending keeps its rate when the game's time scale changes.
            _nextSend = Time.unscaledTime + 0.05f; // 20 Hz

            Il2CppSystem.Collections.Generic.List<Entity> ps = GameManagerUtil.PlayerEntities;
            if (ps == null || ps.Count == 0) return null;

            List<byte> b = new List<byte>(2 + ps.Count * Entry) { type, 0 };
            int n = 0;
            for (int i = 0; i < ps.Count; i++)
            {
                Entity p = ps[i];
                if (p == null || p.WasCollected) continue;
                ulong id;
                // Index 0 is the host's own hero. Every other index is a remote peer or a
                // host-local player.
                if (i == 0) id = OnlineSession.MyId; // die eigene
                else if (!CoopPlayers.NetPeer.TryGetValue(CoopPlayers.DeviceOf(i), out id))
                    id = Fake(i);                    // ein lokaler Mitspieler des Gastgebers

                if (id == 0) continue;
                Transform t = p.transform;
                Vector3 pos = t.position;
                b.AddRange(System.BitConverter.GetBytes(id));
                b.AddRange(System.BitConverter.GetBytes(pos.x));
                b.AddRange(System.BitConverter.GetBytes(pos.y));
                b.AddRange(System.BitConverter.GetBytes(pos.z));
                b.AddRange(System.BitConverter.GetBytes(t.eulerAngles.y));
                n++;
            }
            if (n == 0) return null;
            // The count is written only after the loop, because skipped heroes leave no entry. It
            // must match the number of entries written, since Receive reads exactly that many.
            b[1] = (byte)n;
            return b.ToArray();
        }

        /// <summary>Die Kennung eines lokalen Mitspielers: die eigene, mit 0xA0 + Platz im obersten Byte.</summary>
        internal static ulong Fake(int slot) =>
            (OnlineSession.MyId & 0x00FFFFFFFFFFFFFFul) | (ulong)(0xA0 + slot) << 56;

        /// <summary>
        /// Top byte 0xA0 to 0xA3 marks ids built by Fake for slots 0 to 3.
        /// </summary>
        internal static bool IsFake(ulong id) => (int)(id >> 56) is >= 0xA0 and <= 0xA3;

        private static void MakeFake(ulong id)
        {
            // A fake id that already has a slot is not added a second time.
            if (CoopPlayers.NetPeer.ContainsValue(id)) return;
            if (!CoopInput.InMatch() || !NetStart.Started) return;
            // Held: der des Gastgebers, außer der Aufbau dieser Kennung ist bekannt oder eine
            // geparkte Figur kommt zurück.
            CharactersType? hero = null;
            OnlineSession.Member m = OnlineSession.Members.Find(m2 => m2.Id == OnlineSession.HostId);
            if (m != null && System.Enum.TryParse(m.Hero, out CharactersType h0)) hero = h0;
            if (NetHeroBuild.TryGet(id, out NetHeroBuild.Build hb)) hero = hb.Hero;
            Entity dk;
            CharactersType? dh;
            bool back = NetDrop.TakeParked(id, out dk, out dh); // eine geparkte Figur kommt zurück
            // A parked hero's type overrides the build's, which overrides the host's hero.
            if (back) hero = dh;
            int slot = CoopPlayers.AddNetPlayer(id, hero);
            if (slot < 0) return;
            NetStart.MapRoom();
            if (back)
            {
                NetJoin.Reactivate(dk); // dieselbe Figur wieder, keine neue
                Plugin.Log.LogInfo($"[Online] the host's local player ({id >> 56:X}) is back: their hero as they left it.");
                return;
            }
            // sonst eine neue Figur für ihn
            PlayerSpawner.SpawnMissingSoon();
            Plugin.Log.LogInfo($"[Online] the host has another local player ({id >> 56:X}): a copy of their hero is made here.");
        }

        internal static void Receive(byte[] b)
        {
            if (b.Length < 2) return;
            int n = b[1];
            // Reads nothing unless all n announced entries are present.
            if (b.Length < 2 + n * Entry) return;
            float now = Time.unscaledTime;
            for (int i = 0; i < n; i++)
            {
                int o = 2 + i * Entry;
                ulong id = System.BitConverter.ToUInt64(b, o);
                if (IsFake(id)) MakeFake(id); // lokaler Mitspieler des Gastgebers: Figur anlegen
                Vector3 pos = new Vector3(
                    System.BitConverter.ToSingle(b, o + 8),
                    System.BitConverter.ToSingle(b, o + 12),
                    System.BitConverter.ToSingle(b, o + 16));
                float yaw = System.BitConverter.ToSingle(b, o + 20);

                Vector3 vel = Vector3.zero;
                if (_targets.TryGetValue(id, out Target old))
                {
                    float dt = now - old.Time;
                    // Gaps of 0.5 s or more, or near zero, give a velocity of zero. Otherwise 35%
                    // of the new speed is blended in. Example: old speed 0, a 1 m move in 0.05 s
                    // is 20 m/s raw, so 7 m/s is stored.
                    if (dt > 0.001f && dt < 0.5f) vel = Vector3.Lerp(old.Vel, (pos - old.Pos) / dt, 0.35f);
                }
                if (!_targets.ContainsKey(id))
                    Plugin.Log.LogInfo($"[Online] first position of {OnlineSession.Name(id)}'s hero from the host.");
                // Time is this machine's receive time, not the host's send time.
                _targets[id] = new Target { Pos = pos, Vel = vel, Yaw = yaw, Time = now };
            }
            PlaceMeOnce();
            // Sobald die eigene Eingabe beim Gastgeber ankommt (Placed), folgt die eigene Figur
            // dem Platz, den er meldet.
            if (Placed) CorrectMine();
        }

        // ob die eigene Figur schon neben den Gastgeber gesetzt ist (spätestens nach drei Sekunden)
        internal static bool Placed => _placed || Time.unscaledTime - _placeSince > 3f;
        internal static void NewMatch() { _placed = false; _placeSince = Time.unscaledTime; }
        private static bool _placed;
        private static float _placeSince;

        // Einmal pro Spiel: liegt die eigene Figur weit weg vom Gastgeber, wird sie neben ihn gesetzt.
        private static void PlaceMeOnce()
        {
            if (_placed || !NetStart.Started) return;
            if (!_targets.TryGetValue(OnlineSession.HostId, out Target t)) return;
            // Set before the distance check, so there is only one try per match, even if the hero
            // is near or missing.
            _placed = true;
            Entity me = GameManagerUtil.PlayerEntity;
            if (me == null || (t.Pos - me.transform.position).sqrMagnitude < 10f * 10f) return;
            Vector3 goal = t.Pos + Vector3.right * 3f;
            PlayerCharacter ch = me.GetComponent<PlayerCharacter>();
            if (ch != null) ch.Teleport(goal); else me.transform.position = goal;
            Plugin.Log.LogInfo("[Online] my hero placed next to the host's.");
        }

        // Beim Gast: die eigene Figur auf den vom Gastgeber gemeldeten Platz zurücksetzen, wenn sie
        // zu weit davon weg ist.
        private static Vector3 _pull;
        private static int _snaps;

        /// <summary>
        /// Beim Gast: this PC moved its own hero itself (into the boss room). For a second the host's
        /// places of it, sent before the host saw the move, don't put it back, and the pull still
        /// owed to the old place is dropped.
        /// </summary>
        internal static void MovedHere()
        {
            _heldUntil = Time.unscaledTime + 1f;
            _pull = Vector3.zero;
        }
        private static float _heldUntil;

        private static void CorrectMine()
        {
            if (Time.unscaledTime < _heldUntil) return;
            if (!_targets.TryGetValue(OnlineSession.MyId, out Target t)) return;
            Entity me = GameManagerUtil.PlayerEntity;
            if (me == null) return;
            // The host's place as sent, not looked ahead: the host's copy already runs ahead of this
            // hero's own reports, and a lead on both sides would feed itself.
            Vector3 want = t.Pos - me.transform.position;
            want.y = 0f;
            PlayerCharacter ch = me.GetComponent<PlayerCharacter>();
            if (want.sqrMagnitude > 5f * 5f)
            {
                // zu weit: rübersetzen
                if (ch != null) ch.Teleport(t.Pos); else me.transform.position = t.Pos;
                // Only the first five snaps are logged.
                if (_snaps++ < 5) Plugin.Log.LogInfo($"[Online] my hero was {want.magnitude:0.0} m from the host's place: put back.");
                _pull = Vector3.zero;
                return;
            }
            // nah genug: GuestTick zieht sie den Rest langsam hin, only while the host's copy stands
            // (under 0.5 m/s): a walking hero's copy trails it, and is not pulled back to.
            _pull = t.Vel.sqrMagnitude < 0.25f ? want : Vector3.zero;
        }

        /// <summary>
        /// Beim Gast, in jedem Bild: schiebt die eigene Figur um den ausstehenden Zug weiter,
        /// höchstens zwei Meter in der Sekunde.
        /// </summary>
        internal static void GuestTick()
        {
            if (_pull.sqrMagnitude < 1e-4f) return;
            Entity me = GameManagerUtil.PlayerEntity;
            if (me == null) { _pull = Vector3.zero; return; }
            // Example: at 60 fps, a step is at most about 0.033 m.
            Vector3 step = Vector3.ClampMagnitude(_pull, 2f * Time.deltaTime);
            _pull -= step;
            PlayerCharacter ch = me.GetComponent<PlayerCharacter>();
            if (ch != null) ch.Teleport(me.transform.position + step);
            else me.transform.position += step;
        }

        /// <summary>
        /// Bewegt die Figur eines anderen Spielers auf den gemeldeten Platz, setzt ihre Laufrichtung
        /// und gibt ihre Blickrichtung bezogen auf fwd/right zurück.
        /// </summary>
        internal static bool DrivePuppet(Entity p, PlayerCharacter ch, ulong peer, Vector3 fwd, Vector3 right, out Vector2 look)
        {
            look = Vector2.zero;
            // Without a known position, the puppet stands still.
            if (!_targets.TryGetValue(peer, out Target t)) { ch.MovementDirection = Vector3.zero; return true; }
            // voraus rechnen, höchstens eine Viertelsekunde
            float ahead = Mathf.Min(Time.unscaledTime - t.Time + 0.05f, 0.25f);
            Vector3 want = t.Pos + t.Vel * ahead;
            Vector3 cur = p.transform.position;
            Vector3 step = want - cur;
            // zu weit hinterher: hinspringen, sonst weich nachziehen
            if (step.sqrMagnitude > 5f * 5f) ch.Teleport(want);
            else ch.Teleport(Vector3.Lerp(cur, want, 1f - Mathf.Exp(-15f * Time.unscaledDeltaTime)));
            // Laufrichtung aus der geschätzten Geschwindigkeit
            Vector3 v = t.Vel;
            v.y = 0f;
            // Speeds under 0.5 m/s count as standing. 6 m/s or more gives full input.
            ch.MovementDirection = v.sqrMagnitude < 0.25f ? Vector3.zero : Vector3.ClampMagnitude(v / 6f, 1f);
            Vector3 dir = Quaternion.Euler(0f, t.Yaw, 0f) * Vector3.forward;
            // Host yaw as (right, forward) components. Yaw 0 means straight along world forward.
            look = new Vector2(Vector3.Dot(dir, right), Vector3.Dot(dir, fwd));
            return true;
        }
    }
}
