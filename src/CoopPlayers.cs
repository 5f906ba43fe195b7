/*
 * Keeps the table of co-op player slots: slot 0 is P1, and each slot holds an input device id plus
 * an optional hero in a parallel list, so every add or remove changes both lists at the same
 * index. Device ids carry their kind by range: non-negative ids are gamepad indices, -1 is the
 * keyboard, -1000 down to -1999 are test players, and -2000 down to -2099 are online guests mapped
 * to peer ids through NetPeer. Drone slots are test devices or devices handed over by GiveDevice.
 * Online setup lifts the drones out, appends the guests, then puts drones back only while the
 * table is below Max. Also holds per-slot colors and shown numbers, which can follow room order,
 * and helpers that read the game's player entities for slot, health and standing state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SoulstoneCoop;

internal static class CoopPlayers
{
    internal const int Max = 4;
    internal const int Keyboard = -1;
    /// <summary>
    /// DeviceOf returns this for a slot that does not exist, and Describe shows it as "-".
    /// </summary>
    internal const int None = int.MinValue;
    /// <summary>
    /// Test ids count down from here, so IsTestDevice accepts -1000 through -1999.
    /// </summary>
    private const int TestDeviceBase = -1000;
    /// <summary>
    /// Online ids count down from here, and IsNetDevice accepts only -2000 through -2099.
    /// </summary>
    private const int NetDeviceBase = -2000;
    internal const bool Drone = false;

    private static string _rolesText;

    /// <summary>
    /// Device id per slot, with index 0 as P1; it always has the same length as _heroes.
    /// </summary>
    private static readonly List<int> _devices = [];
    /// <summary>
    /// Hero per slot; null means the slot plays P1's hero.
    /// </summary>
    private static readonly List<CharactersType?> _heroes = [];

    /// <summary>
    /// While this list is non-empty, OwnerOnly starts filtering colliders by owner.
    /// </summary>
    internal static readonly List<Entity> Extras = [];

    internal enum TestRole { Mirror, Own, Still, Inverse }

    private static readonly TestRole[] _roles = new TestRole[Max];

    /// <summary>
    /// Maps an online device id to that guest's peer id.
    /// </summary>
    internal static readonly Dictionary<int, ulong> NetPeer = [];

    /// <summary>
    /// Real devices given to drone slots by GiveDevice, so IsDroneSlot still counts those slots as
    /// drones after their test id is replaced.
    /// </summary>
    private static readonly HashSet<int> _droneDevices = [];

    internal static int Count => _devices.Count;
    internal static bool CoopEnabled => _devices.Count >= 2;
    internal static bool HasP1 => _devices.Count >= 1;

    internal static int DeviceOf(int slot) =>
        slot < 0 || slot >= _devices.Count ? None : _devices[slot];

    internal static Gamepad PadOf(int slot)
    {
        int d = DeviceOf(slot);
        // Negative ids (keyboard, test, online, None) have no gamepad, so these return null.
        return d < 0 ? null : CoopInput.GetPad(d);
    }

    /// <summary>
    /// For an online guest's slot after P1 this returns P1's device instead of the online id; every
    /// other slot gets its own device.
    /// </summary>
    internal static int ControlDeviceOf(int slot) =>
        slot > 0 && IsNetDevice(DeviceOf(slot))
            ? DeviceOf(0)
            : DeviceOf(slot);

    internal static int SlotOfDevice(int device) => _devices.IndexOf(device);

    internal static bool GiveDevice(int slot, int device)
    {
        // Only a test slot after P1 can take a device, and only one no other slot uses; the device
        // is also marked as a drone device so the slot stays a drone.
        if (slot <= 0 || slot >= _devices.Count || !IsTestDevice(_devices[slot]) || _devices.Contains(device))
            return false;
        _devices[slot] = device;
        _droneDevices.Add(device);
        return true;
    }

    internal static TestRole RoleOf(int slot) => TestRole.Mirror;

    internal static Gamepad ControlPadOf(int slot)
    {
        int d = ControlDeviceOf(slot);
        return d < 0 ? null : CoopInput.GetPad(d);
    }

    internal static void SetP1(int device)
    {
        // If the device already sits in a later slot, that slot and its hero are removed first so
        // the device is not listed twice. Example: devices [0, 1, -1000] and SetP1(1) remove slot
        // 1, giving [0, -1000], then set slot 0 to get [1, -1000].
        int existing = _devices.IndexOf(device);
        if (existing > 0)
        {
            _devices.RemoveAt(existing);
            _heroes.RemoveAt(existing);
        }
        // An empty table gets a new slot 0 with a null hero; otherwise only P1's device is
        // replaced.
        if (_devices.Count == 0)
        {
            _devices.Add(device);
            _heroes.Add(null);
        }
        else
            _devices[0] = device;
        Plugin.Log.LogInfo($"[Players] P1 = {Describe(device)}");
        DroneJoin();
    }

    internal static void DroneJoin() { }

    /// <summary>
    /// Counts local human slots after P1, meaning those that are neither drones nor online guests.
    /// </summary>
    internal static int RealLocals()
    {
        int n = 0;
        for (int i = 1; i < _devices.Count; i++)
            if (!IsDroneSlot(i) && !IsNetDevice(_devices[i])) n++;
        return n;
    }

    /// <summary>
    /// Gives the position a slot will show at once guests join: a non-drone slot becomes 1 plus the
    /// number of non-drone slots before it, and drones move behind the local players and the
    /// guests. Example: devices [P1, pad, test] with 1 guest: slot 2 is a drone with none before
    /// it, so 1 + 1 + 1 + 0 = 3; slot 1 gives 1 + 0 = 1.
    /// </summary>
    internal static int ShownIndex(int slot, int guests)
    {
        if (slot <= 0 || guests <= 0 || slot >= _devices.Count) return slot;
        // Once any online guest is already in the table, slots are shown as they stand.
        for (int i = 1; i < _devices.Count; i++)
            if (IsNetDevice(_devices[i])) return slot;
        int local = 0;
        int drone = 0;
        for (int i = 1; i < slot; i++)
        {
            if (IsDroneSlot(i)) drone++;
            else local++;
        }
        return IsDroneSlot(slot)
            ? 1 + RealLocals() + guests + drone
            : 1 + local;
    }

    internal static int DroneCount()
    {
        int n = 0;
        for (int i = 1; i < _devices.Count; i++)
            if (IsDroneSlot(i)) n++;
        return n;
    }

    internal static string Join(int device)
    {
        // A device already present or a full table yields only a localized message; otherwise the
        // new P number is the new count.
        if (_devices.Contains(device))
            return Loc.F("{0} has already joined", "{0} já está dentro", Describe(device));
        if (_devices.Count >= Max)
            return Loc.F("There are already {0} players", "Já há {0} jogadores", Max);
        _devices.Add(device);
        _heroes.Add(null);
        return Loc.F("{0} joined as P{1}", "{0} entrou como P{1}", Describe(device), _devices.Count);
    }

    internal static bool IsTestDevice(int device) =>
        device <= TestDeviceBase && device > NetDeviceBase;

    internal static bool IsNetDevice(int device) =>
        device <= NetDeviceBase && device > NetDeviceBase - 100;

    /// <summary>
    /// True only when there are other players and every slot after P1 is an online guest.
    /// </summary>
    internal static bool AloneOnThisPC
    {
        get
        {
            if (_devices.Count < 2) return false;
            for (int i = 1; i < _devices.Count; i++)
                if (!IsNetDevice(_devices[i])) return false;
            return true;
        }
    }

    /// <summary>
    /// How many drones would be dropped if the given guests joined: the drones kept are limited by
    /// the room left after the non-drone slots and the guests. Example: 4 slots with 2 drones and 1
    /// guest gives keep = min(2, 4 - 2 - 1) = 1, so 1 is lost.
    /// </summary>
    internal static int DronesLostToGuests(int guests)
    {
        if (guests <= 0) return 0;
        int drones = DroneCount();
        int keepDrones = Math.Max(0, Math.Min(drones, Max - (_devices.Count - drones) - guests));
        return Math.Max(0, drones - keepDrones);
    }

    /// <summary>
    /// Rebuilds the online part of the table from the full guest list: old guests are cleared, and
    /// if there is no P1 one is made from pad 0 when any gamepad is connected, else from the
    /// keyboard. Guests are appended up to Max, then drones fill the room left; a drone that does
    /// not fit loses its drone-device mark unless its id is a test id.
    /// </summary>
    internal static void SetNetworkPlayers(List<(ulong Id, CharactersType? Hero)> guests)
    {
        ClearNetworkPlayers();
        if (_devices.Count == 0)
        {
            SetP1(Gamepad.all.Count > 0 ? 0 : -1);
            Plugin.Log.LogInfo("[Players] no local P1 yet for the online match: " + Describe(DeviceOf(0)) + ".");
        }
        List<(int Dev, CharactersType? Hero)> drones = [];
        for (int i = _devices.Count - 1; i > 0; i--)
            if (IsDroneSlot(i))
            {
                // Walking backwards and inserting at the front keeps the drones in their original
                // slot order.
                drones.Insert(0, (_devices[i], _heroes[i]));
                _devices.RemoveAt(i);
                _heroes.RemoveAt(i);
            }
        foreach (var guest in guests)
        {
            if (_devices.Count >= Max) break;
            // Ids are numbered from the NetPeer count, which ClearNetworkPlayers has just reset,
            // so guests get -2000, -2001 and so on.
            int d = NetDeviceBase - NetPeer.Count;
            NetPeer[d] = guest.Id;
            _devices.Add(d);
            _heroes.Add(guest.Hero);
            Plugin.Log.LogInfo($"[Players] P{_devices.Count} = online guest {SoulstoneCoop.Online.OnlineSession.Name(guest.Id)} ({(guest.Hero?.ToString() ?? "same hero as P1")}).");
        }
        foreach (var d in drones)
        {
            if (_devices.Count >= Max)
            {
                Plugin.Log.LogInfo($"[Drone] a drone ({Describe(d.Dev)}) made room for the guests.");
                if (!IsTestDevice(d.Dev)) _droneDevices.Remove(d.Dev);
            }
            else
            {
                _devices.Add(d.Dev);
                _heroes.Add(d.Hero);
                Plugin.Log.LogInfo($"[Drone] P{_devices.Count} = drone ({Describe(d.Dev)}).");
            }
        }
    }

    /// <summary>
    /// P1 is never a drone slot.
    /// </summary>
    internal static bool IsDroneSlot(int slot) =>
        slot > 0 && slot < _devices.Count &&
        (IsTestDevice(_devices[slot]) || _droneDevices.Contains(_devices[slot]));

    /// <summary>
    /// A known peer gives back the slot holding its device. Otherwise a P1 is made if missing, -1
    /// is returned when the table is full, and the peer takes the first online id from -2000 down
    /// that is free in both the table and NetPeer; the new slot index is returned.
    /// </summary>
    internal static int AddNetPlayer(ulong id, CharactersType? hero)
    {
        foreach (var kv in NetPeer)
            if (kv.Value == id) return _devices.IndexOf(kv.Key);
        if (_devices.Count == 0)
        {
            SetP1(Gamepad.all.Count > 0 ? 0 : -1);
            Plugin.Log.LogInfo("[Players] no local P1 yet for the online player: " + Describe(DeviceOf(0)) + ".");
        }
        if (_devices.Count >= Max) return -1;
        int dev = NetDeviceBase;
        while (_devices.Contains(dev) || NetPeer.ContainsKey(dev)) dev--;
        NetPeer[dev] = id;
        _devices.Add(dev);
        _heroes.Add(hero);
        Plugin.Log.LogInfo($"[Players] P{_devices.Count} = online player {SoulstoneCoop.Online.OnlineSession.Name(id)} ({(hero?.ToString() ?? "same hero as P1")}), joining the match.");
        return _devices.Count - 1;
    }

    internal static void RemoveNetPlayer(int device)
    {
        int slot = _devices.IndexOf(device);
        // P1 is never removed here, but the peer mapping is dropped even if no slot held the
        // device.
        if (slot > 0)
        {
            _devices.RemoveAt(slot);
            _heroes.RemoveAt(slot);
        }
        NetPeer.Remove(device);
    }

    /// <summary>
    /// Removes every online slot after P1 and forgets all peer ids; local and drone slots keep
    /// their order.
    /// </summary>
    internal static void ClearNetworkPlayers()
    {
        for (int i = _devices.Count - 1; i > 0; i--)
            if (IsNetDevice(_devices[i]))
            {
                _devices.RemoveAt(i);
                _heroes.RemoveAt(i);
            }
        NetPeer.Clear();
    }

    internal static string JoinTestPlayer()
    {
        if (_devices.Count >= Max)
            return Loc.F("There are already {0} players", "Já há {0} jogadores", Max);
        // Ids step down past ones in use, so a freed test id is reused.
        int dev = TestDeviceBase;
        while (_devices.Contains(dev)) dev--;
        _devices.Add(dev);
        _heroes.Add(null);
        return Loc.F("Test player joined as P{0} (P1's controller)", "Jogador de teste entrou como P{0} (controle do P1)", _devices.Count);
    }

    /// <summary>
    /// Removes the highest drone slot, including slots holding a real device from GiveDevice, and
    /// returns null when there is none. The message uses the 1-based P number from before removal.
    /// </summary>
    internal static string LeaveLastTestPlayer()
    {
        for (int i = _devices.Count - 1; i > 0; i--)
        {
            if (IsDroneSlot(i))
            {
                int n = i + 1;
                _droneDevices.Remove(_devices[i]);
                _devices.RemoveAt(i);
                _heroes.RemoveAt(i);
                return Loc.F("Test player P{0} left", "Jogador de teste P{0} saiu", n);
            }
        }
        return null;
    }

    /// <summary>
    /// Slot 0 and slots out of range read as null.
    /// </summary>
    internal static CharactersType? HeroOf(int slot) =>
        slot <= 0 || slot >= _heroes.Count ? null : _heroes[slot];

    internal static void SetHero(int slot, CharactersType? hero)
    {
        if (slot > 0 && slot < _heroes.Count) _heroes[slot] = hero;
    }

    /// <summary>
    /// Falls back to the enum name when the lookup fails, throws or gives empty text.
    /// </summary>
    internal static string HeroName(CharactersType? hero)
    {
        if (hero is null) return Loc.T("Same hero as P1", "Mesmo herói do P1");
        try
        {
            if (LocalizationManager.TryGetLocalizedString(hero.Value, out string name) &&
                !string.IsNullOrEmpty(name))
                return name;
        }
        catch { }
        return hero.Value.ToString();
    }

    internal static string Leave(int device)
    {
        // Any slot, P1 included, can leave, and the later slots shift up by one.
        int slot = _devices.IndexOf(device);
        if (slot < 0) return null;
        _droneDevices.Remove(device);
        _devices.RemoveAt(slot);
        _heroes.RemoveAt(slot);
        // Slot 0's hero is reset to null, since slot 0 may now hold a different player.
        if (_heroes.Count > 0) _heroes[0] = null;
        return Loc.F("{0} left", "{0} saiu", Describe(device));
    }

    internal static int KeyboardSlot => _devices.IndexOf(Keyboard);


    /// <summary>
    /// Gamepads are shown 1-based, so device 0 reads as "#1".
    /// </summary>
    internal static string Describe(int device)
    {
        if (device == Keyboard)
            return Loc.T("Keyboard and mouse", "Teclado e mouse");
        if (device == None)
            return "-";
        if (IsNetDevice(device))
            return Loc.F("Online: {0}", "Online: {0}", NetPeer.TryGetValue(device, out var id) ? SoulstoneCoop.Online.OnlineSession.Name(id) : "?");
        if (IsTestDevice(device))
            return Loc.T("Test player (P1's controller)", "Jogador de teste (controle do P1)");
        var pad = CoopInput.GetPad(device);
        return pad == null
            ? Loc.F("Controller #{0} (disconnected)", "Controle #{0} (desconectado)", device + 1)
            : $"{pad.displayName} #{device + 1}";
    }

    /// <summary>
    /// Indexed by slot and rewritten by MapToRoom; _baseColors keeps the default order for
    /// restoring.
    /// </summary>
    internal static readonly Color[] Colors =
    [
        new Color(0.30f, 0.75f, 1.00f),
        new Color(1.00f, 0.32f, 0.32f),
        new Color(0.45f, 0.95f, 0.45f),
        new Color(0.95f, 0.45f, 0.90f),
    ];

    /// <summary>
    /// Copied when the type is initialized, before any remapping.
    /// </summary>
    private static readonly Color[] _baseColors = (Color[])Colors.Clone();
    /// <summary>
    /// Zero-based shown number per slot, equal to the slot index unless remapped.
    /// </summary>
    private static readonly int[] _number = [0, 1, 2, 3];


    /// <summary>
    /// Matches by native pointer against the game's player entity list; null, no match or an error
    /// give -1.
    /// </summary>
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


    internal static bool IsExtra(Entity e) =>
        e != null && Extras.Any(x => x != null && x.Pointer == e.Pointer);

    /// <summary>
    /// The double modulo keeps negative slots in range, so slot -1 gets color 3.
    /// </summary>
    internal static Color ColorOf(int slot) => Colors[((slot % Colors.Length) + Colors.Length) % Colors.Length];

    /// <summary>
    /// Slots outside 0 to 3 simply show slot + 1.
    /// </summary>
    internal static int Number(int slot) =>
        slot < 0 || slot >= _number.Length ? slot + 1 : _number[slot] + 1;

    /// <summary>
    /// For each of the four slots the callback gives a room index, where a negative value keeps the
    /// slot's own index; that index sets both the shown number and the base color. Example: a room
    /// of 2 for slot 0 makes it show as 3 in green.
    /// </summary>
    internal static void MapToRoom(Func<int, int> roomIndexOfSlot)
    {
        for (int slot = 0; slot < Colors.Length; slot++)
        {
            int room = roomIndexOfSlot(slot);
            if (room < 0) room = slot;
            _number[slot] = room;
            Colors[slot] = _baseColors[room % _baseColors.Length];
        }
    }

    internal static void UnmapRoom()
    {
        Array.Copy(_baseColors, Colors, Colors.Length);
        for (int i = 0; i < _number.Length; i++) _number[i] = i;
    }

    /// <summary>
    /// Standing means the entity is alive, not killed and not downed.
    /// </summary>
    internal static bool IsStanding(Entity e)
    {
        return e != null
            && !e.WasCollected
            && e._health != null
            && !e._health.HasBeenKilled
            && !CoopDeath.IsDowned(e);
    }

    internal static List<Entity> StandingPlayers()
    {
        var result = new List<Entity>();
        var list = GameManagerUtil.PlayerEntities;
        for (int i = 0; list != null && i < list.Count; i++)
            if (IsStanding(list[i])) result.Add(list[i]);
        return result;
    }


    /// <summary>
    /// Tries the profile's selected hero, then the power-up data, and falls back to Minotaur when
    /// both fail.
    /// </summary>
    internal static CharactersType P1Hero()
    {
        try { return Global.PlayerProfile.SelectedCharacter.CharacterIdAsEnum; } catch { }
        try { return GameManagerUtil.PowerUpData != null ? GameManagerUtil.PowerUpData.CharacterId : CharactersType.Minotaur; } catch { return CharactersType.Minotaur; }
    }

    internal static CharactersType HeroPlayedBy(int slot)
    {
        // P1 and any slot without its own hero play P1's hero.
        return slot <= 0 ? P1Hero() : (HeroOf(slot) ?? P1Hero());
    }

    internal static float MaxHealth(Entity e)
    {
        // Never below 1, so HealthFraction cannot divide by zero.
        try { return e?._stats != null ? Math.Max(1, e._stats.GetMaxHealth()) : 1; }
        catch { return 1; }
    }

    internal static float HealthFraction(Entity e)
    {
        var h = e?._health;
        if (h == null || h.HasBeenKilled) return 0;
        return Mathf.Clamp01(h.CurrentHealth / MaxHealth(e));
    }

    /// <summary>
    /// Returns true, letting the contact through, unless extras exist and the collider belongs to a
    /// player entity other than the owner; any error also lets it through.
    /// </summary>
    internal static bool OwnerOnly(UnityEngine.Collider other, Entity owner)
    {
        try
        {
            if (Extras.Count == 0 || other == null || owner == null) return true;
            var rb = other.attachedRigidbody;
            var e = rb != null ? rb.GetComponent<Entity>() : null;
            if (e == null || !e.IsPlayer()) return true;
            return e.Pointer == owner.Pointer;
        }
        catch { return true; }
    }
}
