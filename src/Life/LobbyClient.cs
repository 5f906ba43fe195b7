using SoulstoneCoop.Lobby;
using UnityEngine;

namespace SoulstoneCoop.Life;

/// <summary>
/// A remote player's look on this side: their ghost shows the character, skin and weapon that
/// their Hello names.
/// </summary>
public static class LobbyClient
{
    /// <summary>
    /// Rebuilds the slot's ghost where it stands when it was built for another look than the one
    /// the player's info names now (for example a Hello that came while the ghost lay down). A
    /// ghost that already shows that look is left as it is.
    /// </summary>
    internal static void ApplyLook(byte slot)
    {
        var r = CoopSession.Get(slot);
        var local = GameState.LocalPlayerEntity;
        // The local player is the template the ghost is built from.
        if (r == null || r.Ghost == null || local == null) return;
        string wanted = VisualGhostFactory.KeyFor(r.Info);
        if (wanted == r.GhostKey) return;

        string was = r.GhostKey;
        var t = r.Ghost.transform;
        Vector3 pos = t.position;
        Quaternion rot = t.rotation;
        UnityEngine.Object.Destroy(r.Ghost);
        r.Ghost = VisualGhostFactory.Create(local, r, pos, rot, $"SoulstoneCoop_RemoteGhost{slot}");
        Plugin.StaticLog.LogInfo($"[SoulstoneCoop][lobby] Slot {slot} looks like {wanted} now (ghost built for {was}) - ghost rebuilt.");
    }
}
