// A partner's ghost in line B's runs: its body built from the partner's hero (VisualGhostFactory, with
// the ghost lifecycle of CoopBehaviour), its name tag, health bar and minimap icon (GhostOverhead)
// and its dash afterimages (GhostDashTrail). The plug-in hosts a match in this process; a raw
// LiteNetLib guest (LineBWire, an Elementalist named "Wire") is the partner.
using System;
using System.Linq;
using Example;
using LiteNetLib.Utils;
using SoulstoneCoop.Lobby;
using SoulstoneCoop.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class LineBGhostTests : LineBWireTests
    {
        /// <summary>
        /// The restore action from HeroModels.Keep; each test may take heroes out of the game's
        /// skin collection, and Dispose runs this action to put them back.
        /// </summary>
        private readonly Action _heroes;

        public LineBGhostTests()
        {
            // The snapshot is taken here, before the test body runs, so heroes that a test removes
            // or adds are undone afterwards.
            _heroes = HeroModels.Keep();
        }

        public override void Dispose()
        {
            // The base teardown runs first; the skin collection is put back only after it.
            base.Dispose();
            // Clears the skin dictionary and refills it with the entries noted in the constructor.
            _heroes();
        }

        /// <summary>
        /// The ghost of the partner in slot 1. It is null while that session does not exist or has
        /// no ghost yet.
        /// </summary>
        private static GameObject Ghost() => CoopSession.Get(1)?.Ghost;

        /// <summary>The plug-in hosts a match and the partner is in it, with a ghost.</summary>
        private Entity HostWithGhost()
        {
            var p1 = HostWithGuest();
            // Polls through Wire.Until until the host has built the ghost. The test fails with "no
            // ghost" if that never happens.
            Assert.True(Wire.Until(() => Ghost() != null), "no ghost");
            return p1;
        }

        // ---- The ghost's body ------------------------------------------------------------------

        [Fact]
        public void APartnerInTheRunGetsAGhostOfTheirHeroBesideUs()
        {
            // Registers Elementalist hero data so the partner's hero can be built. The fallback
            // test below removes that hero's skins instead.
            StandInGame.AddHeroData(CharactersType.Elementalist);
            var p1 = HostWithGhost();
            var ghost = Ghost();
            Assert.Equal("SoulstoneCoop_RemoteGhost1", ghost.name);
            // The ghost sits two units along the host's right vector. For example, a host at the
            // origin with right = (1,0,0) puts the ghost at (2,0,0).
            Assert.Equal(p1.transform.position + p1.transform.right * 2f, ghost.transform.position);
            Assert.True(CoopSession.Get(1).GhostFromRemote);
            // The hero's default skin model sits somewhere under the ghost. Inactive children are
            // searched too.
            Assert.Contains(ghost.GetComponentsInChildren<Transform>(true), t => t.name.StartsWith("ElementalistDefault"));
            // The ghost is only a visual body: it has no Entity and no Collider, but it does have
            // a skinned mesh.
            Assert.Null(ghost.GetComponentInChildren<Entity>(true));
            Assert.Null(ghost.GetComponentInChildren<Collider>(true));
            Assert.NotNull(ghost.GetComponentInChildren<SkinnedMeshRenderer>(true));
            Assert.True(Host.Logged("VisualGhostFactory: 'SoulstoneCoop_RemoteGhost1' built as slot 1: Elementalist skin 'ElementalistDefault'"));
        }

        [Fact]
        public void AHeroThisGameCantBuildIsShownAsTheLocalHero()
        {
            // With the Elementalist's skins gone, the factory cannot build the partner's hero.
            // GhostFromRemote turns false and the log names the local fallback.
            HeroModels.Remove(CharactersType.Elementalist);
            HostWithGhost();
            Assert.False(CoopSession.Get(1).GhostFromRemote);
            Assert.Null(Ghost().GetComponentInChildren<Entity>(true));
            Assert.True(Host.Logged("uses the LOCAL character as fallback (no default skin for Elementalist)"));
        }

        [Fact]
        public void ASkinOfAnotherHeroFallsBackToTheHerosDefaultSkin()
        {
            StandInGame.AddHeroData(CharactersType.Elementalist);
            HostWithGuest();
            // A second hello gives a skin name that belongs to Minotaur. The ghost is still built
            // from the Elementalist's default skin.
            Wire.HelloAs("Wire", CharactersType.Elementalist, skin: "MinotaurDefault");
            Assert.True(Wire.Until(() => Host.Logged("(skin 'MinotaurDefault' belongs to Minotaur, using the default)")), "not built from the default skin");
            Assert.Contains(Ghost().GetComponentsInChildren<Transform>(true), t => t.name.StartsWith("ElementalistDefault"));
        }

        [Fact]
        public void TheGhostGoesWhenThePartnerLeavesTheRun()
        {
            StandInGame.AddHeroData(CharactersType.Elementalist);
            HostWithGhost();
            var ghost = Ghost();
            Wire.Place(LobbyPlace.Menu);
            // The check uses Unity's overloaded equality, so the held reference compares equal to
            // null once the object is destroyed.
            Assert.True(Wire.Until(() => ghost == null), "the ghost stayed");
            Assert.Null(CoopSession.Get(1).Ghost);
            Assert.True(Host.Logged("Ghost of slot 1 removed."));
        }

        [Fact]
        public void ANewHeroOfThePartnerRebuildsTheGhost()
        {
            StandInGame.AddHeroData(CharactersType.Elementalist);
            HostWithGhost();
            var first = Ghost();
            // The same partner reports a different hero and skin. The old ghost must be destroyed
            // and a new one built.
            Wire.HelloAs("Wire", CharactersType.Minotaur, skin: "MinotaurDefault");
            Assert.True(Wire.Until(() => first == null && Ghost() != null), "no rebuild");
            Assert.True(Host.Logged("rebuilding the ghost (#1)"));
            // After the rebuild, the stored key reflects the new skin.
            Assert.Equal("1|MinotaurDefault|", CoopSession.Get(1).GhostKey);
        }

        // ---- Name tag, health bar, minimap icon -----------------------------------------------

        private static Transform Tag(byte slot) => GameObject.Find("SoulstoneCoop_Overhead")?.transform.Find($"Panel{slot}");

        [Fact]
        public void TheGhostCarriesItsPartnersNameAndHealthOverItsHead()
        {
            StandInGame.AddHeroData(CharactersType.Elementalist);
            HostWithGhost();
            // The PartnerHealth payload is two floats, 30 and 120, then a byte 0. That gives a
            // fraction of 30/120 = 0.25.
            Wire.Packet(PacketType.PartnerHealth, w => { w.Put(30f); w.Put(120f); w.Put((byte)0); });
            Assert.True(Wire.Until(() => Tag(1) is { } t && t.gameObject.activeSelf && t.Find("HealthBar").gameObject.activeSelf), "no name tag with a bar");
            var tag = Tag(1);
            Assert.Equal("Wire", tag.Find("Name").GetComponent<TextMeshProUGUI>().text);
            // By this assertion, the fill width is 126 times the health fraction: 126 × 0.25 =
            // 31.5, compared to two decimal places.
            Assert.Equal(126f * 0.25f, ((RectTransform)tag.Find("HealthBar/Fill")).sizeDelta.x, 2);
            // Over the head (the body is 2 m tall, the tag goes 0.4 m above it), as the game's camera sees it.
            Assert.True(Host.Logged("[hpbar] Overhead follows ghost 1 2.4 above its root"));
            var head = GameManagerUtil.PlayerCamera.Camera.WorldToScreenPoint(Ghost().transform.position + Vector3.up * 2.4f);
            // The tag's position is the head point in screen space, rounded to whole pixels, with
            // z set to 0.
            Assert.Equal(new Vector3(Mathf.Round(head.x), Mathf.Round(head.y), 0f), tag.position);
        }

        [Fact]
        public void ALongNameIsCutOnTheTag()
        {
            StandInGame.AddHeroData(CharactersType.Elementalist);
            HostWithGhost();
            // A 30-character name. The tag keeps its first 21 characters and appends "...".
            Wire.HelloAs("Abcdefghijklmnopqrstuvwxyz0123", CharactersType.Elementalist);
            // The check waits for a name starting with "Abc" because the earlier name "Wire" may
            // still be shown.
            Assert.True(Wire.Until(() => Tag(1)?.Find("Name").GetComponent<TextMeshProUGUI>().text.StartsWith("Abc") == true));
            Assert.Equal("Abcdefghijklmnopqrstu...", Tag(1).Find("Name").GetComponent<TextMeshProUGUI>().text);
        }

        [Fact]
        public void TheTagHidesWhenTheGhostIsBehindTheCamera()
        {
            StandInGame.AddHeroData(CharactersType.Elementalist);
            HostWithGhost();
            var camera = GameManagerUtil.PlayerCamera;
            Assert.True(Wire.Until(() => Tag(1) is { } t && t.gameObject.activeSelf), "no name tag");
            // The camera is rotated 180° about the vertical axis. Two frames then let the overhead
            // see that the ghost is behind it.
            camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);   // the camera turns away from the ghost
            Host.Frames(2);
            Assert.False(Tag(1).gameObject.activeSelf);
        }

        [Fact]
        public void TheGhostGetsAMinimapIconInItsPlayersColour()
        {
            StandInGame.AddHeroData(CharactersType.Elementalist);
            HostWithGhost();
            MinimapItem item = null;
            // The lambda assigns item while it tests, so the found icon stays in hand after the
            // wait.
            Assert.True(Wire.Until(() => (item = MinimapItems().FirstOrDefault(i => i.TransformToFollow == Ghost().transform)) != null), "no icon");
            // The minimap draws the icon.
            var drawn = new GameObject("MinimapIcon");
            // An "Icon" child with an Image stands in for what the minimap draws. The tint is
            // expected on that Image.
            var image = new GameObject("Icon").AddComponent<Image>();
            image.transform.SetParent(drawn.transform, false);
            item.References = drawn.AddComponent<MinimapItemReferences>();
            // Only after References is set and the state is Enabled does the test wait for the
            // tint.
            item.State = MinimapItemState.Enabled;
            Assert.True(Wire.Until(() => image.color == GhostOverhead.ColorFor(1)), "icon never tinted");
            Assert.True(Host.Logged($"Minimap icon {item.ItemId} of slot 1 tinted (1 images)."));

            // The partner leaves the run: the icon goes with the ghost.
            Wire.Place(LobbyPlace.Menu);
            // The icon is matched by ItemId, because the ghost it followed is gone.
            Assert.True(Wire.Until(() => MinimapItems().All(i => i.ItemId != item.ItemId)), "icon stayed");
            // Removing the icon leaves its image back at white.
            Assert.Equal(Color.white, image.color);
        }

        /// <summary>
        /// The minimap's item buffer is read only up to Count, and empty slots are skipped.
        /// </summary>
        private static MinimapItem[] MinimapItems() =>
            MinimapManager._items._elements.Take(MinimapManager._items.Count).Where(i => i != null).ToArray();

        // ---- Dash afterimages -------------------------------------------------------------------

        [Fact]
        public void APartnersDashLeavesAfterimagesBehindTheirGhost()
        {
            StandInGame.AddHeroData(CharactersType.Elementalist);
            var p1 = HostWithGhost();
            // The host's own DashEffect supplies the pool size that the ghost's trail is checked
            // against.
            var effect = p1.GetComponent<DashEffect>();
            int before = GhostDashTrail.ImagesShown;
            // The raw DashState packet sets the partner's dash on, sent reliable and ordered.
            Wire.Send(LiteNetLib.DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.DashState); w.Put(true); });
            for (int i = 0; i < 20; i++)
            {
                // Twenty positions half a unit apart along x, from 0 to 9.5 at z = 3, each
                // followed by 0.03 s of running. That is 0.6 s of movement in all.
                Wire.Position(new Vector3(i * 0.5f, 0f, 3f));
                Wire.Run(0.03f);
            }
            Assert.True(Wire.Until(() => GhostDashTrail.ImagesShown > before), "no afterimage");
            var holder = GameObject.Find("SoulstoneCoop_DashTrail1");
            Assert.NotNull(holder);
            // The trail holder's child count equals the pool size of the local DashEffect.
            Assert.Equal(effect.PoolSize, holder.transform.childCount);
            Assert.True(Host.Logged("[dash] Ghost 1 dash trail: 1 skinned + 0 mesh renderer(s)"));
        }

        [Fact]
        public void WithoutTheLocalDashEffectAGhostDashLeavesNoAfterimages()
        {
            StandInGame.AddHeroData(CharactersType.Elementalist);
            var p1 = HostWithGhost();
            // DestroyImmediate removes the component at once rather than at the end of the frame.
            UnityEngine.Object.DestroyImmediate(p1.GetComponent<DashEffect>());
            // The look the trails took from an earlier match's hero goes too.
            typeof(GhostDashTrail).GetField("_template", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            int before = GhostDashTrail.ImagesShown;
            Wire.Send(LiteNetLib.DeliveryMethod.ReliableOrdered, w => { w.Put((byte)PacketType.DashState); w.Put(true); });
            for (int i = 0; i < 20; i++)
            {
                Wire.Position(new Vector3(i * 0.5f, 0f, 3f));
                Wire.Run(0.03f);
            }
            // No afterimage is counted, and no trail holder is created.
            Assert.Equal(before, GhostDashTrail.ImagesShown);
            Assert.Null(GameObject.Find("SoulstoneCoop_DashTrail1"));
        }
    }

    /// <summary>The game's skin collection for the ghost tests: its heroes kept and put back, or one taken out.</summary>
    internal static class HeroModels
    {
        /// <summary>Takes note of the skin collection's heroes; the action puts them back.</summary>
        public static Action Keep()
        {
            // The dictionary itself is kept, so the restore writes into the same collection the
            // game reads.
            var skins = Global.CharacterSkinCollection.SkinsByCharacter;
            // The entries are listed now; later changes to the dictionary do not touch this list.
            var kept = skins.ToList();
            return () =>
            {
                skins.Clear();
                foreach (var kv in kept) skins[kv.Key] = kv.Value;
            };
        }

        /// <summary>
        /// Takes the hero out of the skin collection until the restore action from Keep runs.
        /// </summary>
        public static void Remove(CharactersType hero) => Global.CharacterSkinCollection.SkinsByCharacter.Remove(hero);
    }
}
