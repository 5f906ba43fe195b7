using SoulstoneCoop.Net;

namespace SoulstoneCoop;

/// <summary>
/// Which side of a coop session this client plays. IsClientSide holds for a connected guest and
/// while a client run is latched; IsHostSide holds while this client hosts.
/// </summary>
public static class CoopRole
{
	/// <summary>
	/// A latched client run keeps this true even after the network role stops being Client.
	/// </summary>
	public static bool IsClientSide => NetworkManager.Role == NetRole.Client || Lobby.CoopSession.ClientRunLatched;
	public static bool IsHostSide => NetworkManager.Role == NetRole.Host;
}
