/*
 * Enums for this instance's network role and connection status.
 */
using LiteNetLib;
using LiteNetLib.Utils;

namespace SoulstoneCoop.Net;

public enum NetRole { None, Host, Client }

public enum NetStatus { Idle, Hosting, Connecting, Connected, Rejected }
