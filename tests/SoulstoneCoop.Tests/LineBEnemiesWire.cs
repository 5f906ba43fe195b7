// The other PC of a line-B session, as a raw LiteNetLib party in the test process that speaks the
// packets (PacketType, NetworkManager's handshake): as a guest it connects to the plug-in's host on
// UDP 7777; as a host it listens on 7777 for the plug-in's client. It stores what arrives and sends
// what a test gives it; the plug-in in this process is the one PC under test.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using LiteNetLib;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public sealed class LineBWire : IDisposable
    {
        private const string ConnectionKey = "soulstonecoop-v2";
        private readonly EventBasedNetListener _listener = new();
        private readonly NetManager _net;
        private NetPeer _peer;

        /// <summary>Every packet that arrived, in order, from its type byte on.</summary>
        public readonly List<byte[]> Received = new();

        public bool Connected => _peer != null;

        private LineBWire()
        {
            _net = new NetManager(_listener) { DisconnectTimeout = 30000 };
            _listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                Received.Add(reader.GetRemainingBytes());
                reader.Recycle();
            };
            _listener.PeerDisconnectedEvent += (peer, info) => { if (peer == _peer) _peer = null; };
        }

        /// <summary>A guest PC: connects to the plug-in's host with the mod's key and version.</summary>
        public static LineBWire Guest()
        {
            var w = new LineBWire();
            w._listener.PeerConnectedEvent += peer => w._peer = peer;
            w._net.Start();
            var data = new NetDataWriter();
            data.Put(ConnectionKey);
            data.Put(Plugin.HandshakeVersion);
            w._net.Connect("127.0.0.1", NetworkManager.Port, data);
            return w;
        }

        /// <summary>
        /// A host PC: listens on 7777, lets the mod's client in and welcomes it as slot 1 of 2 (the
        /// layout NetworkManager.SendWelcome writes).
        /// </summary>
        public static LineBWire Hosting()
        {
            var w = new LineBWire();
            w._listener.ConnectionRequestEvent += request => request.AcceptIfKey(ConnectionKey);
            w._listener.PeerConnectedEvent += peer =>
            {
                w._peer = peer;
                w.Send(DeliveryMethod.ReliableOrdered, x => { x.Put((byte)PacketType.Welcome); x.Put((byte)1); x.Put((byte)2); x.Put((byte)0); });
            };
            if (!w._net.Start(NetworkManager.Port)) throw new InvalidOperationException("port 7777 is taken");
            return w;
        }

        public void Poll() => _net.PollEvents();

        public void Send(DeliveryMethod method, Action<NetDataWriter> write)
        {
            var x = new NetDataWriter();
            write(x);
            _peer?.Send(x, method);
        }

        /// <summary>The packets of a type that arrived (the type byte first).</summary>
        public List<NetDataReader> Of(PacketType type) =>
            Received.Where(p => p.Length > 0 && p[0] == (byte)type).Select(p => new NetDataReader(p, 1, p.Length)).ToList();

        /// <summary>A Hello with this PC's player info (CoopSession.OnHello reads it).</summary>
        public void Hello(string name = "Wire")
        {
            var info = new PlayerInfo { Known = true, Name = name, CharacterId = (byte)CharactersType.Elementalist, CharacterName = "Wire", ModVersion = Plugin.HandshakeVersion };
            Send(DeliveryMethod.ReliableOrdered, x => { x.Put((byte)PacketType.Hello); info.Write(x); });
        }

        /// <summary>This PC's place (CoopSession.OnLobbyState).</summary>
        public void Place(LobbyPlace place) =>
            Send(DeliveryMethod.ReliableOrdered, x => { x.Put((byte)PacketType.LobbyState); x.Put((byte)place); });

        /// <summary>A guest's own position (PlayerSync.OnPlayerStateReceived).</summary>
        public void Position(Vector3 at) =>
            Send(DeliveryMethod.ReliableOrdered, x =>
            {
                x.Put((byte)PacketType.PlayerState);
                new PlayerTransformState { Position = at, RotationY = 0f, SentMs = RemoteClock.NowMs() }.Serialize(x);
            });

        public void Dispose()
        {
            try { _net.Stop(); } catch { }
        }

        /// <summary>
        /// Runs the game frame by frame (the plug-in polls its side in CoopBehaviour.Update) while
        /// this party polls its own, until the condition holds or the real seconds run out.
        /// </summary>
        public bool Until(Func<bool> done, float seconds = 10f)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                Poll();
                if (done()) return true;
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Host.Frames(1);
                Thread.Sleep(1);
            }
        }

        /// <summary>Frames and polls for about this many real seconds.</summary>
        public void Run(float seconds) => Until(() => false, seconds);
    }

    /// <summary>
    /// A line-B session of this process with a LineBWire for the other PC: the plug-in hosts and the
    /// wire is its guest (slot 1), or the wire hosts and the plug-in is its client (slot 1). Each test
    /// ends with the session stopped, a fresh main menu and the map's lists put back.
    /// </summary>
    public abstract class LineBWireTests : IDisposable
    {
        protected LineBWire Wire;
        private readonly Action _restore;

        protected LineBWireTests()
        {
            Host.Load();
            _restore = OnlineGame.Keep();
        }

        public virtual void Dispose()
        {
            // The match goes first, while the session still runs, so the plug-in drops what it
            // tracked in it; then the session.
            Host.MainMenu();
            Wire?.Run(0.1f);
            Wire?.Dispose();
            Reconnect.Cancel("test ended");
            NetworkManager.Stop();
            Host.MainMenu();
            _restore();
        }

        /// <summary>
        /// A fresh main menu with the game's menu manager, whose Awake makes the plug-in's co-op
        /// behaviour (which polls the session) if no match has made it yet.
        /// </summary>
        protected static void Menu()
        {
            Host.MainMenu();
            new GameObject("MenuManager").AddComponent<MenuManager>();
            Host.Frames(1);
        }

        /// <summary>The plug-in hosts a match (the map's lists loaded) and the wire joins it as a guest in the run.</summary>
        protected Entity HostWithGuest(bool inRun = true)
        {
            OnlineGame.MapData();
            Menu();
            NetworkManager.StartHost();
            Wire = LineBWire.Guest();
            Assert.True(Wire.Until(() => Wire.Connected && Players.IsPresent(1)), "the guest never connected");
            Wire.Hello();
            Host.JoinPlayers(1);
            var p1 = StandInGame.StartMatch();
            Wire.Place(inRun ? LobbyPlace.InRun : LobbyPlace.Menu);
            Assert.True(Wire.Until(() => CoopSession.Get(1)?.Info.Known == true && CoopSession.InRun(1) == inRun), "the host never saw the guest's place");
            return p1;
        }

        /// <summary>The guest stands at this point: the host gets its position, and with it a ghost and a stand-in.</summary>
        protected void GuestAt(Vector3 at)
        {
            // A guest streams its position; every few frames here.
            int frame = 0;
            Assert.True(Wire.Until(() =>
            {
                if (frame++ % 5 == 0) Wire.Position(at);
                return Enemies.RemoteProxy.TryGetPosition(1, out var p, out _) && (p - at).sqrMagnitude < 0.01f;
            }), "the host never placed the guest");
        }

        /// <summary>The wire hosts; the plug-in joins it as slot 1, then its match starts (the map's lists loaded).</summary>
        protected Entity ClientOfWire()
        {
            OnlineGame.MapData();
            Menu();
            Wire = LineBWire.Hosting();
            NetworkManager.StartClient("127.0.0.1");
            Assert.True(Wire.Until(() => Wire.Connected && NetworkManager.HasPeer && Players.MySlot == 1), "the client never got in");
            Wire.Hello("Hoster");
            Wire.Place(LobbyPlace.InRun);
            Assert.True(Wire.Until(() => CoopSession.HostInRun), "the client never saw the host in the run");
            Host.JoinPlayers(1);
            var p1 = StandInGame.StartMatch();
            Assert.True(Wire.Until(() => Enemies.ClientPuppets.MatchStarted && GameState.LocalPlayerEntity != null), "the client's match never started");
            return p1;
        }
    }

    /// <summary>The game's assets the line-B tests need: prefabs under an inactive holder, some put in Resources.</summary>
    internal static class LineBAssets
    {
        private static GameObject _holder;

        private static Transform Holder
        {
            get
            {
                if (_holder == null)
                {
                    _holder = new GameObject("LineBAssets");
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                    _holder.SetActive(false);
                }
                return _holder.transform;
            }
        }

        /// <summary>A unit prefab: entity, team, stats, health, statuses, stun, a skill caster and any extra components.</summary>
        public static Entity Unit(string name, Team team, float health, params Type[] extra)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Holder, false);
            var e = go.AddComponent<Entity>();
            e.EntityName = name;
            go.AddComponent<TeamComponent>().Team = team;
            var stats = go.AddComponent<StatsComponent>();
            stats.Stats = new Stats { MaxHealth = health };
            stats.MultiplicativeStats = new Stats { MaxHealth = 1f };
            var h = go.AddComponent<HealthComponent>();
            h.Entity = e;
            h.CurrentHealth = health;
            go.AddComponent<AbnormalStatusComponent>();
            go.AddComponent<StunnableComponent>();
            go.AddComponent<SkillCasterComponent>().Entity = e;
            foreach (var t in extra) go.AddComponent(t);
            e.CacheReferences();
            return e;
        }

        /// <summary>A skill object under a unit (the game's skills hang under their caster).</summary>
        public static Skill Skill(Component owner, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(owner.transform, false);
            return go.AddComponent<Skill>();
        }
    }
}
