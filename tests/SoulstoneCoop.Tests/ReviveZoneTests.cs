// ReviveZone, as CoopDeath uses it: when a player goes down, the zone (disc, border and progress arc)
// is built around the body in the configured colour, follows the body, its arc closes as the revive
// gets paid for, and it goes when the player gets up. The shaders are the game's (Unity's built-in
// ones); the test of the case with none takes them away for its run.
using Example;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class ReviveZoneTests
    {
        [Fact]
        public void ADownedPlayerGetsAZoneThatFillsAndGoesWhenTheyGetUp()
        {
            var p1 = Host.Match(2);
            var p2 = Host.Player(2);
            p1.transform.position = p2.transform.position + new Vector3(1f, 0f, 0f);   // an ally in the zone
            StandInGame.Hit(null, p2, 1000f);
            Host.Frames(1);

            var zone = GameObject.Find("CoopReviveZone");
            Assert.NotNull(zone);
            Assert.Equal(p2.transform.position, zone.transform.position);
            var disc = MeshOf(zone, "Disc");
            var border = MeshOf(zone, "Border");
            var progress = MeshOf(zone, "Progress");
            Assert.Equal((72 + 1) * 2, disc.vertices.Length);
            Assert.Equal((72 + 1) * 2, border.vertices.Length);
            AssertColor(new Color(0x33 / 255f, 1f, 0x59 / 255f, 0.25f), disc.colors[0]);   // ReviveZoneColor #33FF59
            Assert.Equal(0.25f, MeshObject(zone, "Disc").transform.localPosition.y);   // ReviveZoneHeight

            // The body moves before it settles: the zone follows it.
            p2.transform.position += new Vector3(0.5f, 0f, 0f);
            Host.Frames(1);
            Assert.Equal(p2.transform.position, zone.transform.position);

            int arc = progress.vertices.Length;
            Host.Seconds(1f);
            Assert.True(progress.vertices.Length > arc, "the arc grows while the ally stands in the zone");

            for (int i = 0; i < 60 * 30 && p2._health.HasBeenKilled; i++) Host.Frames(1);
            Assert.False(p2._health.HasBeenKilled);
            Host.Frames(1);
            Assert.Null(GameObject.Find("CoopReviveZone"));
            Assert.True(disc == null, "the zone's meshes are destroyed with it");
        }

        [Fact]
        public void WithNoShaderThePlayerGoesDownWithoutAZone()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            var shaders = new[] { Shader.Find("UI/Default"), Shader.Find("Sprites/Default") };
            foreach (var shader in shaders) shader.name = "";       // taken away for this run
            try
            {
                StandInGame.Hit(null, p2, 1000f);
                Host.Frames(1);
            }
            finally { (shaders[0].name, shaders[1].name) = ("UI/Default", "Sprites/Default"); }

            Assert.True(Host.Logged("[Zone] No shader available for the zone."));
            Assert.True(Host.Logged("[Death] P2 is down"));
            Assert.Null(GameObject.Find("CoopReviveZone"));
        }

        [Fact]
        public void AColourThatCantBeReadGivesTheDefaultGreen()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            try
            {
                Plugin.ReviveZoneColor.Value = "#33FF";
                StandInGame.Hit(null, p2, 1000f);
                Host.Frames(1);

                var zone = GameObject.Find("CoopReviveZone");
                Assert.NotNull(zone);
                AssertColor(new Color(0.2f, 1f, 0.35f, 0.25f), MeshOf(zone, "Disc").colors[0]);
            }
            finally { Plugin.ReviveZoneColor.Value = "#33FF59"; }
        }

        // ---- helpers -------------------------------------------------------------------------

        private static GameObject MeshObject(GameObject zone, string part) => zone.transform.Find(part).gameObject;

        private static Mesh MeshOf(GameObject zone, string part) => MeshObject(zone, part).GetComponent<MeshFilter>().sharedMesh;

        private static void AssertColor(Color expected, Color actual)
        {
            Assert.Equal(expected.r, actual.r, 3);
            Assert.Equal(expected.g, actual.g, 3);
            Assert.Equal(expected.b, actual.b, 3);
            Assert.Equal(expected.a, actual.a, 3);
        }
    }
}
