using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SoulstoneCoop;

// Local co-op roster for 1-4 players:
//   - the device of each player (keyboard+mouse or a controller) and the hero each one plays
//   - joining/leaving, plus test players (extra slots with no real device behind them)
//   - slot lookups, per-slot colours and health helpers
//
// A "player" = one Entity (the same class used by enemies).
internal static class CoopPlayers
{
    /// <summary>Maximum number of players in the real co-op.</summary>
    internal const int Max = 4;

    /// <summary>"Device" convention for keyboard+mouse (others use the controller index; test players use negative numbers).</summary>
    internal const int Keyboard = -1;

    /// <summary>No device assigned.</summary>
    internal const int None = int.MinValue;

    /// <summary>
    /// LEGACY "drone" switch - off: the game deals with 2, 3 or 4 real players.
    /// </summary>
        internal const bool Drone = false;

    private static string _rolesText;
    private const int DronePlayers = 2;

    // P1 joins with whatever device it is using (controller, keyboard, etc.) - see SetP1(device).
    private static readonly List<int> _devices = new List<int>(); // index 0 = P1, 1 = P2, 2 = P3, 3 = P4
    /// <summary>
    /// Parallel to _devices. Every add or remove must touch both lists at the same index. Slot 0 is
    /// never read, because P1's hero comes from P1Hero().
    /// </summary>
    private static readonly List<CharactersType?> _heroes = new List<CharactersType?>();   // hero of each player (null = same as P1)
    internal static readonly List<Entity> Extras = new List<Entity>(); // entities created by the mod
    private static readonly TestRole[] _roles = new TestRole[Max];

    internal enum TestRole
    {
        /// <summary>Same thing P1 does, with a small delay.</summary>
        Mirror = 0,
        /// <summary>Same thing P1 does - but rolling the dice itself (independent random seeds).</summary>
        Own = 1,
        /// <summary>Holds still (forces zero) - simulates "stuck"/"not pressing anything".</summary>
        Still = 2,
        /// <summary>Opposite of mirroring (hit left when P1 hits right, etc.) - validates cross-referencing.</summary>
        Inverse = 3,
    }

    /// <summary>How many devices are in (the real co-op needs 2+; alone, the single-player game has no P2).</summary>
    internal static int Count => _devices.Count;
    internal static bool CoopEnabled => _devices.Count >= 2;
    internal static bool HasP1 => _devices.Count >= 1;

    /// <summary>Device of the given slot (0 = P1, 1 = P2...), or None.</summary>
    internal static int DeviceOf(int slot) => slot >= 0 && slot < _devices.Count ? _devices[slot] : None;

    /// <summary>
    /// The device's gamepad, or null if it isn't one (keyboard, or a test player - whose
    /// device isn't a valid controller index).
    /// </summary>
    internal static Gamepad PadOf(int slot)
    {
        int d = DeviceOf(slot);
        // A negative device means keyboard, a test player or None, and none of these has a gamepad
        // to look up.
        return d < 0 ? null : CoopInput.GetPad(d);
    }

    /// <summary>Same as DeviceOf.</summary>
    internal static int ControlDeviceOf(int slot) => DeviceOf(slot);

    // Every test player uses the Mirror role.
    internal static TestRole RoleOf(int slot) => TestRole.Mirror;

    internal static Gamepad ControlPadOf(int slot)
    {
        int d = ControlDeviceOf(slot);
        return d < 0 ? null : CoopInput.GetPad(d);
    }

    /// <summary>Assigns the device of P1.</summary>
    internal static void SetP1(int device)
    {
        // Slot 0 is left alone here because it is overwritten below. A match in any later slot is
        // removed from both lists so that the same device never holds two slots.
        int existing = _devices.IndexOf(device);
        if (existing > 0)
        {
            // That device was already in another slot: take it off the roster.
            _devices.RemoveAt(existing);
            _heroes.RemoveAt(existing);
        }
        // With an empty roster, add a device and hero entry together so that _devices and _heroes
        // keep the same length and indexes.
        if (_devices.Count == 0) { _devices.Add(device); _heroes.Add(null); }
        else _devices[0] = device;
        Plugin.Log.LogInfo($"[Players] P1 = {Describe(device)}");
        DroneJoin();
    }

    // Legacy adjustment of the "drone": does nothing.
    internal static void DroneJoin() { }

    /// <summary>Adds a player over the given device. Returns the message.</summary>
    internal static string Join(int device)
    {
        // The same device can't take two slots. Max caps the roster at 4, so a fifth join only
        // returns a message.
        if (_devices.Contains(device)) return Loc.F("{0} has already joined", "{0} já está dentro", Describe(device));
        if (_devices.Count >= Max) return Loc.F("There are already {0} players", "Já há {0} jogadores", Max);
        _devices.Add(device);
        _heroes.Add(null);
        // The slot number is 1-based, so the new count is its P#. Joining as the second device
        // shows "P2".
        return Loc.F("{0} joined as P{1}", "{0} entrou como P{1}", new object[] { Describe(device), _devices.Count });
    }

    /// <summary>Test player: an extra "player" that is NOT a real device.</summary>
    internal static bool IsTestDevice(int device) => device <= TestDeviceBase;

    /// <summary>
    /// Test devices start at -1000, well below Keyboard (-1) and controller indexes (0 and up), so
    /// they never clash with a real device. None (int.MinValue) also falls in this range, so
    /// callers must check None first.
    /// </summary>
    private const int TestDeviceBase = -1000; // first test player -> -1000, then -1001, -1002...

    internal static string JoinTestPlayer()
    {
        if (_devices.Count >= Max) return Loc.F("There are already {0} players", "Já há {0} jogadores", Max);
        int d = TestDeviceBase;
        while (_devices.Contains(d)) d--; // first free test device: -1000, -1001, -1002...
        _devices.Add(d);
        _heroes.Add(null);
        return Loc.F("Test player joined as P{0} (P1's controller)", "Jogador de teste entrou como P{0} (controle do P1)", _devices.Count);
    }

    /// <summary>Removes the last test player (the highest P#). Returns the message, or null if there were none.</summary>
    internal static string LeaveLastTestPlayer()
    {
        // Stops before index 0, so P1 is never removed here, even if P1 is a test device.
        for (int i = _devices.Count - 1; i > 0; i--)
        {
            if (!IsTestDevice(_devices[i])) continue;
            // The 1-based P# is captured before the removal shifts the later slots down.
            int slot = i + 1;
            _devices.RemoveAt(i);
            _heroes.RemoveAt(i);
            return Loc.F("Test player P{0} left", "Jogador de teste P{0} saiu", slot);
        }
        return null;
    }

    /// <summary>Hero of the player in that slot (null = P1's).</summary>
    internal static CharactersType? HeroOf(int slot) => slot > 0 && slot < _heroes.Count ? _heroes[slot] : null;

    /// <summary>Sets the hero of the player in that slot (works even with no one in-game).</summary>
    internal static void SetHero(int slot, CharactersType? hero)
    {
        // Slot 0 and out-of-range slots are ignored. P1's hero always comes from the profile.
        if (slot > 0 && slot < _heroes.Count) _heroes[slot] = hero;
    }

    /// <summary>Readable name of a hero ("Same hero as P1" when unset).</summary>
    internal static string HeroName(CharactersType? hero)
    {
        if (!hero.HasValue) return Loc.T("Same hero as P1", "Mesmo herói do P1");
        // Any failure in the localisation lookup falls back to the enum name.
        try { if (LocalizationManager.TryGetLocalizedString(hero.Value, out string s) && !string.IsNullOrEmpty(s)) return s; } catch { }
        return hero.Value.ToString();
    }

    /// <summary>Removes a device. Returns the message (or null if it hadn't joined).</summary>
    internal static string Leave(int device)
    {
        int i = _devices.IndexOf(device);
        if (i < 0) return null;
        _devices.RemoveAt(i);
        _heroes.RemoveAt(i);
        // When P1 leaves, the next device moves into slot 0 and becomes P1. Its stored pick is
        // cleared so that it plays the profile hero.
        if (_heroes.Count > 0) _heroes[0] = null; // P1's hero doesn't depend on anyone's last choice
        return Loc.F("{0} left", "{0} saiu", Describe(device));
    }

    /// <summary>KEYBOARD SLOT: the slot that holds the keyboard (-1 = keyboard not in co-op).</summary>
    internal static int KeyboardSlot => _devices.IndexOf(Keyboard);

    internal static string Describe(int device)
    {
        // None has to be tested before IsTestDevice, because int.MinValue would otherwise be
        // described as a test player.
        if (device == Keyboard) return Loc.T("Keyboard and mouse", "Teclado e mouse");
        if (device == None) return "-";
        if (IsTestDevice(device)) return Loc.T("Test player (P1's controller)", "Jogador de teste (controle do P1)");
        var pad = CoopInput.GetPad(device);
        // Controller indexes are 0-based but shown 1-based, so index 0 displays as "#1".
        return pad == null ? Loc.F("Controller #{0} (disconnected)", "Controle #{0} (desconectado)", device + 1) : $"{pad.displayName} #{device + 1}";
    }

    /// <summary>Index of the entity in PlayerEntities, or -1 if it isn't a player/there isn't one.</summary>
    internal static int SlotOf(Entity e)
    {
        if (e == null) return -1;
        try
        {
            var list = GameManagerUtil.PlayerEntities;
            for (int i = 0; list != null && i < list.Count; i++)
                if (list[i] != null && list[i].Pointer == e.Pointer) return i;
        }
        catch { }
        return -1;
    }

    /// <summary>Is it an entity created by the mod?</summary>
    internal static bool IsExtra(Entity e) => e != null && Extras.Any(x => x != null && x.Pointer == e.Pointer);

    /// <summary>Colour for each slot (blue/red/green/purple).</summary>
    internal static readonly Color[] Colors = { new Color(0.30f, 0.75f, 1.0f), new Color(1.0f, 0.32f, 0.32f), new Color(0.45f, 0.95f, 0.45f), new Color(0.95f, 0.45f, 0.9f) };

    /// <summary>
    /// The double modulo keeps negative slots in range. For slot -1: (-1 % 4 + 4) % 4 = 3, which
    /// gives purple. Slot 5 wraps to 1, which gives red.
    /// </summary>
    internal static Color ColorOf(int slot) => Colors[((slot % Colors.Length) + Colors.Length) % Colors.Length];

    /// <summary>Is the entity alive, not killed and not downed?</summary>
    internal static bool IsStanding(Entity e) => e != null && !e.WasCollected
        && e._health != null && !e._health.HasBeenKilled && !CoopDeath.IsDowned(e);

    /// <summary>Players currently standing (not downed, not dead).</summary>
    internal static List<Entity> StandingPlayers()
    {
        var l = new List<Entity>();
        var list = GameManagerUtil.PlayerEntities;
        for (int i = 0; list != null && i < list.Count; i++)
            if (IsStanding(list[i])) l.Add(list[i]);
        return l;
    }

    /// <summary>Hero P1 is playing.</summary>
    internal static CharactersType P1Hero()
    {
        try { return Global.PlayerProfile.SelectedCharacter.CharacterIdAsEnum; } catch { }
        return GameManagerUtil.PowerUpData != null ? GameManagerUtil.PowerUpData.CharacterId : default(CharactersType);
    }

    /// <summary>Hero the given slot is playing: index 0 = P1, 1..3 = the others (own pick; same as P1 if unset).</summary>
    internal static CharactersType HeroPlayedBy(int slot)
    {
        if (slot <= 0) return P1Hero();
        var h = HeroOf(slot);
        return h.HasValue ? h.Value : P1Hero();
    }

    /// <summary>Max HP of the entity (at least 1).</summary>
    internal static float MaxHealth(Entity e)
    {
        // The floor of 1 keeps HealthFraction from dividing by zero. Any failure also reads as 1.
        try { return e?._stats != null ? Math.Max(1f, e._stats.GetMaxHealth()) : 1f; } catch { return 1f; }
    }

    /// <summary>Fraction of the entity's own HP (0..1; dead = 0).</summary>
    internal static float HealthFraction(Entity e)
    {
        HealthComponent hp = e?._health;
        if (hp == null || hp.HasBeenKilled) return 0f;
        // HP above max still gives 1. For example, 120 / 100 clamps to 1.
        return Mathf.Clamp01(hp.CurrentHealth / MaxHealth(e));
    }

    /// <summary>
    /// Does the hit (other) belong to the player "owner"? (true if the hit body isn't a player, or if it is the owner.)
    /// </summary>
    internal static bool OwnerOnly(Collider other, Entity owner)
    {
        try
        {
            // With no mod-created entities, and for null input, every hit counts as the owner's.
            if (Extras.Count == 0 || other == null || owner == null) return true;
            var rb = other.attachedRigidbody;
            Entity hitter = rb != null ? rb.GetComponent<Entity>() : null;
            // Bodies that aren't players are never filtered. Only player-to-player hits are
            // restricted to the owner.
            if (hitter == null || !hitter.IsPlayer()) return true;
            return hitter.Pointer == owner.Pointer;
        }
        catch { return true; }
    }
}
