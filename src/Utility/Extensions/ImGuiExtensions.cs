using System.Numerics;
using System.Runtime.CompilerServices;

using ImGuiNET;

namespace PrincessStudio.Utility.Extensions;

public static class ImGuiExtensions
{
    /// <summary>
    /// Wrappers over ImGui's internal ItemAdd; omitted arguments become a null nav rect and zero
    /// extra flags, and any non-zero result counts as true.
    /// </summary>
    public static unsafe bool ItemAdd(ImRect bb, uint id)
    {
        ImRect* nav_bb = null;
        IntPtr extra_flags = IntPtr.Zero;

        return ImGuiNative.igItemAdd(bb, id, nav_bb, extra_flags) != 0;
    }

    public static unsafe bool ItemAdd(ImRect bb, uint id, ImRectPtr nav_bb)
    {
        IntPtr extra_flags = IntPtr.Zero;

        return ImGuiNative.igItemAdd(bb, id, nav_bb.NativePtr, extra_flags) != 0;
    }

    public static unsafe bool ItemAdd(ImRect bb, uint id, ImRectPtr nav_bb, ImGuiItemFlags extra_flags)
    {
        return ImGuiNative.igItemAdd(bb, id, nav_bb.NativePtr, (IntPtr)extra_flags) != 0;
    }

    /// <summary>
    /// BeginTooltip in the form that returns whether the tooltip is open; in ImGui 1.89.1 it always
    /// opens.
    /// </summary>
    public static bool BeginTooltip()
    {
        ImGui.BeginTooltip();
        return true;
    }
}

/// <summary>
/// Bool access to native ImGuiStorage.
/// </summary>
public static class ImGuiStorageExtensions
{
    /// <summary>
    /// <paramref name="bool"/> version: returns false by default if non-existent.
    /// </summary>
    public static unsafe bool GetBool(ImGuiStorage* storage, uint key, bool defaultVal = false)
    {
        // Convert.ToByte turns the default into 1 or 0 for the native call.
        return ImGuiNative.ImGuiStorage_GetBool(storage, key, Convert.ToByte(defaultVal)) != 0;
    }

    /// <summary>
    /// Set bool value for a key. Calling this also marks the node as modified.
    /// </summary>
    public static unsafe void SetBool(ImGuiStorage* storage, uint key, ref bool value) => 
        ImGuiNative.ImGuiStorage_SetBool(storage, key, value ? (byte)1 : (byte)0);
}
