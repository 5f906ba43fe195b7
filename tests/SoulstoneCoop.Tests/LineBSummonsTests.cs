// Line B's summon mirror (src/Summons): the local player's summons go to the partner, the partner's
// are shown here as visual-only copies. The plug-in hosts in this process; a raw LiteNetLib guest
// (LineBWire) stands for the other PC.
using System.Linq;
using Example;
using LiteNetLib;
using SoulstoneCoop.Net;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Exercises both directions of the summon mirror against the raw guest. A summon set up for
    /// the local player must be announced with SummonSpawn, followed with SummonStates as it moves,
    /// and ended with SummonDespawn under the same id. Spawn, state and despawn packets sent by the
    /// guest must show, move and then remove a copy that has no Entity component.
    /// </summary>
    public class LineBSummonsTests : LineBWireTests
    {
        // ---- summons, companions and the panther mirrored -------------------------------------

        [Fact]
        public void TheLocalPlayersSummonGoesToThePartnerMovesAndGoes()
        {
            var p1 = HostWithGuest();
            var prefab = LineBAssets.Unit("Imp", Team.Player, 10f);
            var imp = Object.Instantiate(prefab, new Vector3(2f, 0f, 1f), Quaternion.identity);
            // Setting up summon stats for the player's new unit registers it as an own summon, as
            // the log line checked next shows.
            UnitUtil.SetupSummonStats(p1, imp, prefab);
            Assert.True(Host.Logged("[SoulstoneCoop][summons] Own summon #"));

            Assert.True(Wire.Until(() => Wire.Of(PacketType.SummonSpawn).Count > 0), "the summon was never sent");
            var r = Wire.Of(PacketType.SummonSpawn).First();
            // Readers from Wire.Of begin after the type byte. The fields come in the same order
            // the second test writes them: id, kind, a byte, three strings around the unit name, a
            // float, then the position.
            ushort id = r.GetUShort();
            Assert.Equal(0, r.GetByte());               // an entity summon
            r.GetByte(); r.GetString();
            Assert.Equal("Imp", r.GetString());
            r.GetString(); r.GetFloat();
            Assert.Equal(new Vector3(2f, 0f, 1f), new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat()));

            imp.transform.position = new Vector3(5f, 0f, 1f);
            // Each state reader is read from the start: a count of 1, then the spawn's id, then
            // the new x of 5.
            Assert.True(Wire.Until(() => Wire.Of(PacketType.SummonStates).Any(s => s.GetByte() == 1 && s.GetUShort() == id && s.GetFloat() == 5f)),
                "the summon's move was never sent");

            // The hit must end the summon with a despawn that carries the id taken from the spawn.
            StandInGame.Hit(null, imp, 50f);
            Assert.True(Wire.Until(() => Wire.Of(PacketType.SummonDespawn).Any(d => d.GetUShort() == id)), "the summon's end was never sent");
        }

        [Fact]
        public void ThePartnersSummonIsShownHereVisualOnlyFollowsAndGoes()
        {
            HostWithGuest();
            // Registers a prefab under Creeps/Imp before the spawn arrives, so the unit name "Imp"
            // in the packet has something to load.
            Resources.Add("Creeps/Imp", LineBAssets.Unit("Imp", Team.Player, 10f).gameObject);

            Wire.Send(DeliveryMethod.ReliableOrdered, w =>
            {
                w.Put((byte)PacketType.SummonSpawn); w.Put((ushort)3); w.Put((byte)0); w.Put((byte)0);
                w.Put(""); w.Put("Imp"); w.Put(""); w.Put(1f);
                w.Put(2f); w.Put(0f); w.Put(1f); w.Put(0f);
            });
            // The copy's name joins id 3 and the unit name, and this is how the test finds it.
            Assert.True(Wire.Until(() => GameObject.Find("SoulstoneCoop_PartnerSummon_3_Imp") != null), "the summon was never shown");
            var copy = GameObject.Find("SoulstoneCoop_PartnerSummon_3_Imp");
            Assert.Equal(new Vector3(2f, 0f, 1f), copy.transform.position);
            Assert.Null(copy.GetComponent<Entity>());

            // One state entry: id 3 at (4, 0, 1) plus a trailing float, sent Sequenced like other
            // moves.
            Wire.Send(DeliveryMethod.Sequenced, w =>
            {
                w.Put((byte)PacketType.SummonStates); w.Put((byte)1);
                w.Put((ushort)3); w.Put(4f); w.Put(0f); w.Put(1f); w.Put(0f);
            });
            Assert.True(Wire.Until(() => copy.transform.position == new Vector3(4f, 0f, 1f)), $"the summon never followed: {copy.transform.position}");

            Wire.Send(DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.SummonDespawn); w.Put((ushort)3); });
            // Unity's overloaded == reports a destroyed object as null, so this waits until the
            // despawn has destroyed the copy.
            Assert.True(Wire.Until(() => copy == null), "the summon never went");
        }
    }
}
