// Stand-in for the game's AsyncUtil (Assembly-CSharp): loading sprites onto images; only the members
// the plug-in uses. Sprites are found among the loaded ones by the last part of their path.
using UnityEngine;
using UnityEngine.UI;

public static class AsyncUtil
{
    public static void LoadSpriteAndSetImageAsync(Image image, string path, SpritePlaceholderType placeholderType, bool setNativeSize)
    {
        if (image == null || string.IsNullOrEmpty(path)) return;
        var name = path.Substring(path.LastIndexOf('/') + 1);
        foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            if (sprite != null && sprite.name == name) { image.sprite = sprite; return; }
    }
}
