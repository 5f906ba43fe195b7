using UnityEngine;
using SoulstoneCoop.Ui;

namespace SoulstoneCoop.Lobby;

/// <summary>
/// One slot's player: their identity, where they stand, and the ghost drawn for them.
/// </summary>
public sealed class RemotePlayer
{
    public readonly byte Slot;
    public PlayerInfo Info = new();

    public LobbyPlace Place;

    public string GhostKey = "";

    public GameObject? Ghost;
    public bool GhostFromRemote;

    public Animator? ModelAnimator;

    public int GhostRebuilds;
    public int IdentityRebuilds;
    public int PositionsReceived;      // once nonzero, the ghost's position is real

    public Vector3 LastPosition;

    public RemotePlayer(byte slot)
    {
        Slot = slot;
    }

    public bool IsHost => Slot == 0;

    public bool InRun => Place == LobbyPlace.InRun;

    public bool ChangingScene => Place == LobbyPlace.Loading || Place == LobbyPlace.Transition;

    /// <summary>
    /// Falls back when the identity is unknown or its name is empty.
    /// </summary>
    public string Name => Info.Known && Info.Name.Length > 0 ? Info.Name : FallbackName(Slot);

    /// <summary>
    /// Player numbers are one-based, so slot 2 is shown as player 3; slot 0 always gets the host
    /// label.
    /// </summary>
    public static string FallbackName(byte slot) => slot == 0 ? Ui.Loc.T("name.host") : Ui.Loc.T("name.player", ("n", (int)slot + 1));

    /// <summary>
    /// The ghost's world position and facing. False while there is no ghost or no position
    /// has been received yet — see <see cref="PositionsReceived"/>.
    /// </summary>
    public bool TryGetPosition(out Vector3 pos, out Quaternion rot)
    {
        // Unity's null check also treats a destroyed ghost as missing.
        if (Ghost == null || PositionsReceived == 0) { pos = default; rot = default; return false; }
        var t = Ghost.transform; pos = t.position; rot = t.rotation; return true;
    }
}
