// CoopMarkers: a ring on the ground around each hero in his player's colour: a recoloured copy of the
// game's targeting decal where the hero has one, else a ring built from meshes; hidden while down.
using Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopMarkersTests
    {
        [Fact]
        public void EachHeroGetsACopyOfTheGamesDecalAsARingInHisColourHiddenWhileDown()
        {
            // The decal goes under the hero prefab before Host.Match, and the finally destroys it
            // so later tests find no decal there.
            var decal = Decal(StandInGame.HeroPrefab);
            try
            {
                var p1 = Host.Match(2);
                var p2 = Host.Player(2);

                // The ring hangs under the hero as CoopHighlight_P followed by the 1-based player
                // number, and it is active while the hero is up.
                var ring = p2.transform.Find("CoopHighlight_P2");
                Assert.NotNull(ring);
                Assert.True(ring.gameObject.activeSelf);
                Assert.NotNull(p1.transform.Find("CoopHighlight_P1"));
                var tex = (Texture2D)ring.GetComponent<MeshRenderer>().material.GetTexture("_MainTex");
                // The ring's texture is not the decal's shared one, so the recolouring works on a
                // copy and the game's own material keeps its texture.
                Assert.NotSame(decal.sharedMaterial.GetTexture("_MainTex"), tex);
                // The sample sits right of centre at 90% of the half width, inside the coloured
                // band; player 2's colour is ColorOf(1), so ColorOf takes a 0-based index.
                var band = tex.GetPixel(tex.width / 2 + (int)(tex.width / 2 * 0.9f), tex.height / 2);   // on the ring's coloured band
                Assert.Equal(CoopPlayers.ColorOf(1).r, band.r, 2);
                Assert.Equal(CoopPlayers.ColorOf(1).g, band.g, 2);
                Assert.True(Host.Logged("[Markers] P2: highlight ring copied from the game's 'Area-Skill-Targeting'"));

                // A 1000 hit from a fresh enemy downs p2, and two frames later the ring is hidden.
                StandInGame.Hit(StandInGame.SpawnEnemy(new Vector3(0f, 0f, 10f)), p2, 1000f);
                Host.Frames(2);
                Assert.False(ring.gameObject.activeSelf);
            }
            finally { Object.Destroy(decal.gameObject); }
        }

        [Fact]
        public void WithoutTheGamesDecalTheRingIsBuiltOnTheFloorUnderTheHero()
        {
            var p1 = Host.Match(2);
            var floor = new GameObject("Floor");
            // The box is 1 high and centred at y -0.7, so its top is at -0.2; the ring must land
            // at -0.15, 0.05 above that, under the hero's x 3 and z 4.
            floor.transform.position = new Vector3(0f, -0.7f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
            p1.transform.position = new Vector3(3f, 0f, 4f);
            Host.Frames(1);

            var ring = GameObject.Find("CoopPlayerRing_P1");
            Assert.NotNull(ring);
            // Without the decal, the ring is an object named CoopPlayerRing_P1 built from three
            // child meshes, and player 2 gets one of his own.
            Assert.Equal(3, ring.transform.childCount);
            Assert.True(new Vector3(3f, -0.15f, 4f) == ring.transform.position);
            Assert.NotNull(GameObject.Find("CoopPlayerRing_P2"));
        }

        [Fact]
        public void WithPlayerRingsOffNoRingIsMade()
        {
            bool was = Plugin.PlayerRings.Value;
            // PlayerRings is shared by all tests, so its old value is kept and restored in
            // finally; with it off, no highlight is made even though a decal is there.
            Plugin.PlayerRings.Value = false;
            var decal = Decal(StandInGame.HeroPrefab);
            try
            {
                var p1 = Host.Match(2);
                Assert.Null(p1.transform.Find("CoopHighlight_P1"));
            }
            finally { Plugin.PlayerRings.Value = was; Object.Destroy(decal.gameObject); }
        }

        /// <summary>The game's skill-targeting decal under the hero (its prefab): a renderer with a decal shader and its texture.</summary>
        private static MeshRenderer Decal(Entity hero)
        {
            var shader = new Shader { name = "Game/Decal" };
            shader.AddProperty("_MainTex", ShaderPropertyType.Texture);
            var go = new GameObject("Area-Skill-Targeting");
            go.transform.SetParent(hero.transform, false);
            // The decal is left inactive, and the ring is still copied from it.
            go.SetActive(false);
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(shader);
            renderer.sharedMaterial.SetTexture("_MainTex", new Texture2D(8, 8));
            return renderer;
        }
    }
}
