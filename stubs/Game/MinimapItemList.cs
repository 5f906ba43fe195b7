// Stand-in for the game's list of minimap icons (Assembly-CSharp): _elements is the backing array,
// Count says how many are in use.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

public class MinimapItemList : Il2CppSystem.Object
{
    public MinimapItemList() { }
    public MinimapItemList(IntPtr pointer) : base(pointer) { }

    public Il2CppReferenceArray<MinimapItem> _elements = new(0);
    public int Count;

    public void Add(MinimapItem item)
    {
        if (Count == _elements.Length)
        {
            var grown = new MinimapItem[Math.Max(4, Count * 2)];
            for (int i = 0; i < Count; i++) grown[i] = _elements[i];
            _elements = grown;
        }
        _elements[Count++] = item;
    }

    public void RemoveAt(int index)
    {
        for (int j = index; j < Count - 1; j++) _elements[j] = _elements[j + 1];
        _elements[--Count] = null;
    }
}
