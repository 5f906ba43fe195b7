using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using UnityEngine;

namespace SoulstoneCoop.Life;

// SPEC §9.3 — orbes de curación con TODOS los jugadores (el host).
//
// El host reenvía cada disparo a los clientes; cada cliente lo reproduce sobre su
// propio jugador, y solo si está en la run.

[HarmonyPatch(typeof(HealthProjectile), nameof(HealthProjectile.FireProjectileToAllEnemies))]
public static class HealOrbsFireToAllPatch
{
    [HarmonyPostfix]
    public static void Postfix(Vector3 originPosition, float healthAmount)
    {
        try
        {
            HealOrbs.AfterFireToAll(originPosition, healthAmount);
        }
        catch (System.Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][healorbs] {e}");
        }
    }
}

public static class HealOrbs
{
    private static bool _replaying;
    private static int _sent, _recv, _played, _localCalls, _errors;
    private static float _telemetryTimer;

    // Telemetría cada 10 s mientras haya sesión.
    internal static void Tick(float dt)
    {
        if (NetworkManager.Role == NetRole.None) return;
        _telemetryTimer += dt;
        if (_telemetryTimer < 10f) return;
        _telemetryTimer = 0f;
        if (_sent + _recv + _localCalls + _errors > 0)
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][healorbs] sent={_sent} recv={_recv} played={_played} localCalls={_localCalls} errors={_errors}");
        _sent = _recv = _played = _localCalls = _errors = 0;
    }

    // ===============================================================
    // El host manda origen y cantidad de cada disparo a los clientes (SPEC §9.3).

    internal static void AfterFireToAll(Vector3 origin, float amount)
    {
        // While OnHealOrb replays a shot, this flag stops the replay from being forwarded again if
        // it reaches this postfix.
        if (_replaying) return;            // recepción
        // Clients only count their own shots. Only the host forwards them, and only while
        // connected.
        if (NetworkManager.Role == NetRole.Client) { _localCalls++; return; }
        if (NetworkManager.Role != NetRole.Host || !CoopSession.Connected) return;

        var w = new NetDataWriter();
        // Wire layout: type byte, then origin x, y, z and amount as floats. OnHealOrb must read
        // them in this same order.
        w.Put((byte)PacketType.HealOrb);
        w.Put(origin.x); w.Put(origin.y); w.Put(origin.z); w.Put(amount);
        NetworkManager.Send(w, DeliveryMethod.ReliableUnordered);          // Reliable (§9.3)
        _sent++;
    }

    public static void OnHealOrb(NetDataReader r)
    {
        // All fields are read before the role check, so _recv counts every packet, even ignored
        // ones.
        var origin = new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat());
        var amount = r.GetFloat();
        _recv++;
        if (NetworkManager.Role != NetRole.Client) return;
        var local = GameState.LocalPlayerEntity;
        if (local == null || !CoopSession.LocalInRun || CoopLife.LocalOut) return;  // §15.8: si no está en run local no sucede nada
        // The shot is aimed at the local player only, so each client heals itself.
        try { _replaying = true; HealthProjectile.FireProjectile(origin, local, amount); _played++; }   // a sí mismo
        catch (System.Exception e) { if (++_errors <= 3) Plugin.StaticLog.LogError($"[SoulstoneCoop][healorbs] replay: {e}"); }
        finally { _replaying = false; }
    }

    // TEST: /scl healorbs [cantidad]
    internal static string TestFire(string[] args)
    {
        var e = GameState.LocalPlayerEntity;
        if (e == null) return "no local player";
        // Defaults to 25 when no argument is given or it does not parse.
        float amount = args.Length > 0 && float.TryParse(args[0], out var a) ? a : 25f;
        HealthProjectile.FireProjectileToAllEnemies(e.transform.position, amount);
        return $"fired {amount} (sent={_sent})";
    }
}
