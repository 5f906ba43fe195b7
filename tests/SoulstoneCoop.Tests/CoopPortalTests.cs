// CoopPortal: the other players go with P1 through the portal, through the game's portal entry.
using ECM2.Characters;
using UnityEngine;
using Xunit;

namespace SoulstoneCoop.Tests
{
    /// <summary>
    /// Both tests call the game's portal entry directly. Setting PortalEntryAccepted to true lets
    /// the entry go through, and the finally puts it back to false. The second test relies on that
    /// false value for its refused entry.
    /// </summary>
    public class CoopPortalTests
    {
        [Fact]
        public void TheOtherPlayersVanishWhenP1TakesThePortal()
        {
            Host.Match(2);
            var p2 = Host.Player(2);
            // The model renderer is added before the portal call, so its enabled flag can be
            // checked afterward.
            var body = Body(p2);
            GameManagerUtil.PortalEntryAccepted = true;
            try { GameManagerUtil.ProcessOnPlayerEnterPortal(); }
            finally { GameManagerUtil.PortalEntryAccepted = false; }

            Assert.True(CoopPortal.Entered);
            // A MovementMode of None leaves P2 unable to move after it followed P1 through.
            Assert.Equal(MovementMode.None, p2.GetComponent<ModifiedCharacter>()._movementMode);
            Assert.False(body.enabled);
            Assert.True(Host.Logged("[Portal] P1 went through the portal; 1 other player(s) went with them."));
        }

        [Fact]
        public void ARefusedEntryLeavesThemAndANewMatchStartsWithNobodyThrough()
        {
            Host.Match(2);
            GameManagerUtil.PortalEntryAccepted = true;
            try { GameManagerUtil.ProcessOnPlayerEnterPortal(); }
            finally { GameManagerUtil.PortalEntryAccepted = false; }
            Assert.True(CoopPortal.Entered);

            // Starting a new match has to clear the Entered flag left over from the first match's
            // entry.
            Host.Match(2);
            Assert.False(CoopPortal.Entered);
            var p2 = Host.Player(2);
            var body = Body(p2);
            // PortalEntryAccepted is false here, so the game refuses the entry. P2 must stay
            // movable and visible, and nothing may be logged under "[Portal]".
            GameManagerUtil.ProcessOnPlayerEnterPortal();

            Assert.False(CoopPortal.Entered);
            Assert.NotEqual(MovementMode.None, p2.GetComponent<ModifiedCharacter>()._movementMode);
            Assert.True(body.enabled);
            Assert.False(Host.Logged("[Portal]"));
        }

        // The hero's model: a renderer under its object.
        private static Renderer Body(Entity hero)
        {
            // A child object named "Model" with a MeshRenderer gives the hero a body whose enabled
            // flag the portal code can turn off.
            var go = new GameObject("Model");
            go.transform.SetParent(hero.transform, false);
            return go.AddComponent<MeshRenderer>();
        }
    }
}
