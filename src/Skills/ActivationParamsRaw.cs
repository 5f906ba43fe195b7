using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SoulstoneCoop.Skills;

/// Raw access to the unboxed SkillActivationParameters: each optional vector is a flag
/// byte at its offset, followed four bytes later by the Vector3 value.
internal static class ActivationParamsRaw
{
    public const int SourcePositionOverride = 0;
    public const int TargetGroundPosition = 16;
    public const int TargetFrontPosition = 32;
    public const int TargetDirection = 48;
    public const int IsBeingChanneled = 80;
    public const int GetTargetFrontPosition = 88;
    public const int GetTargetFrontPositionGround = 96;

    /// <summary>
    /// Unboxing skips the object header, so the offset constants are relative to the struct's own
    /// fields.
    /// </summary>
    private static unsafe byte* Data(SkillActivationParameters p)
    {
        return (byte*)(void*)IL2CPP.il2cpp_object_unbox(p.Pointer);
    }

    /// <summary>
    /// A zero flag byte means the optional vector is unset. In that case v is zeroed and the stored
    /// bytes are ignored.
    /// </summary>
    public static unsafe bool TryGetVector(SkillActivationParameters p, int offset, out Vector3 v)
    {
        var d = Data(p);
        if (d == null || d[offset] == 0)
        {
            v = default;
            return false;
        }

        v = Marshal.PtrToStructure<Vector3>((IntPtr)(d + offset + 4));
        return true;
    }

    /// <summary>
    /// The delegate fields (80, 88, 96) hold an object reference rather than a flag and a value:
    /// a non-zero pointer in that slot means the delegate is set.
    /// </summary>
    public static unsafe bool HasReference(SkillActivationParameters p, int offset)
    {
        var d = Data(p);
        return d != null && *(IntPtr*)(d + offset) != IntPtr.Zero;
    }

    public static unsafe void SetVector(SkillActivationParameters p, int offset, Vector3 v)
    {
        var d = Data(p);
        if (d == null)
            return;
        Marshal.StructureToPtr(v, (IntPtr)(d + offset + 4), false);
        // Setting the flag is what makes TryGetVector report the vector as present.
        d[offset] = 1;
    }
}
