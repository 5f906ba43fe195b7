// CoopMapOpacity: the expanded map gets extra opacity (HUD.ExpandedMapExtraOpacity) on top
// of the game's, and the game's own opacity comes back when the map collapses.
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class CoopMapOpacityTests
    {
        [Fact]
        public void TheExpandedMapIsMoreOpaqueAndTheCornerMapAsTheGameMadeIt()
        {
            Host.Match(2);
            var map = Minimap(0.6f);
            try
            {
                Expand(map, true);
                MinimapManager.OnUpdate();
                Assert.Equal(0.7f, map.CanvasGroup.alpha, 4);
                Assert.True(Host.Logged("[Map] expanded map opacity 0.60->0.70"));

                Expand(map, false);
                MinimapManager.OnUpdate();
                Assert.Equal(0.6f, map.CanvasGroup.alpha, 4);
            }
            finally { MinimapManager._activeMinimap = null; }
        }

        [Fact]
        public void TheExtraIsCappedAtFullOpacityAndZeroTurnsItOff()
        {
            Host.Match(2);
            var map = Minimap(0.6f);
            float was = Plugin.ExpandedMapExtraOpacity.Value;
            try
            {
                Expand(map, true);
                Plugin.ExpandedMapExtraOpacity.Value = 0.5f;
                MinimapManager.OnUpdate();
                Assert.Equal(1f, map.CanvasGroup.alpha, 4);

                Expand(map, false);
                MinimapManager.OnUpdate();
                Plugin.ExpandedMapExtraOpacity.Value = 0f;
                Expand(map, true);
                MinimapManager.OnUpdate();
                Assert.Equal(0.6f, map.CanvasGroup.alpha, 4);
            }
            finally { Plugin.ExpandedMapExtraOpacity.Value = was; MinimapManager._activeMinimap = null; }
        }

        /// <summary>The game's minimap panel at its opacity, the map image in its corner holder.</summary>
        internal static MinimapPanelReferences Minimap(float alpha)
        {
            var go = new GameObject("Minimap");
            go.AddComponent<RectTransform>();
            var map = go.AddComponent<MinimapPanelReferences>();
            map.CanvasGroup = go.AddComponent<CanvasGroup>();
            map.CanvasGroup.alpha = alpha;
            map.CornerHolder = Holder(go, "Corner");
            map.CenterHolder = Holder(go, "Center");
            map.CenterHolder.gameObject.SetActive(false);
            map.MinimapImage = new GameObject("MapImage").AddComponent<Image>();
            map.MinimapImage.rectTransform.SetParent(map.CornerHolder, false);
            MinimapManager._activeMinimap = map;
            return map;
        }

        /// <summary>The game moves the map image to the centre holder to expand it, back to the corner to collapse it.</summary>
        internal static void Expand(MinimapPanelReferences map, bool expanded)
        {
            map.CenterHolder.gameObject.SetActive(expanded);
            map.MinimapImage.rectTransform.SetParent(expanded ? map.CenterHolder : map.CornerHolder, false);
        }

        private static RectTransform Holder(GameObject parent, string name)
        {
            var rt = new GameObject(name).AddComponent<RectTransform>();
            rt.SetParent(parent.transform, false);
            return rt;
        }
    }
}
