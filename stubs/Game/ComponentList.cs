// Stand-in for the game's ComponentList<T> (Assembly-CSharp): the list of live components of one kind
// that a static UpdateAll walks. Elements is the backing array; Count says how many are in use.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

public class ComponentList<T> : Il2CppSystem.Object where T : Il2CppSystem.Object
{
    public ComponentList() { }
    public ComponentList(IntPtr pointer) : base(pointer) { }

    public Il2CppReferenceArray<T> Elements = new(0);
    public int Count;
    /// <summary>The element UpdateAll is at, or -1 between updates.</summary>
    public int IterationIndex = -1;

    public void Add(T item)
    {
        if (Count == Elements.Length)
        {
            var grown = new T[Math.Max(4, Count * 2)];
            for (int i = 0; i < Count; i++) grown[i] = Elements[i];
            Elements = grown;
        }
        Elements[Count++] = item;
    }

    public void Remove(T item)
    {
        for (int i = 0; i < Count; i++)
        {
            if (!ReferenceEquals(Elements[i], item)) continue;
            for (int j = i; j < Count - 1; j++) Elements[j] = Elements[j + 1];
            Elements[--Count] = null;
            return;
        }
    }
}
