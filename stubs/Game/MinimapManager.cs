// Stand-in for the game's MinimapManager (Assembly-CSharp): the minimap's icons and the world area it
// shows; only the members the plug-in uses.
using UnityEngine;

public static class MinimapManager
{
    public static MinimapItemList _items = new MinimapItemList();
    public static MinimapPanelReferences _activeMinimap;
    public static Vector3 _minWorldPosition;
    public static Vector3 _maxWorldPosition;

    private static int _nextItemId;

    // Adds an icon following the transform; its id is what RequestRemoveIcon takes.
    public static int RequestIcon(MinimapIconType iconType, Transform transformToFollow, Vector3 position)
    {
        var item = new MinimapItem { ItemId = _nextItemId++, Type = iconType, TransformToFollow = transformToFollow };
        _items.Add(item);
        return item.ItemId;
    }

    public static void RequestRemoveIcon(int itemId)
    {
        for (int i = 0; i < _items.Count; i++)
            if (_items._elements[i] != null && _items._elements[i].ItemId == itemId) { _items.RemoveAt(i); return; }
    }

    public static void ShowOnPreferedPosition() { }

    public static void OnUpdate() { }
}
