// Stand-in for the ImGui internals that the plug-in calls and ImGui.NET 1.89.1 does not bind
// (imgui_internal.h). Each member P/Invokes ImGui.NET's own native cimgui, which exports them; the
// ImGui and ImGuiNative members are C# 14 static extension members, so callers write ImGui.X.
using System.Numerics;
using System.Runtime.InteropServices;

namespace ImGuiNET
{
    /// <summary>
    /// Each wrapper passes ImRect by value as the sequential C struct of two vectors, passes ref
    /// and out arguments to cimgui as pinned references or as pointers to locals that are then
    /// copied back, turns each byte that cimgui returns as a bool into true when it is non-zero,
    /// and sends a window name as NUL-terminated UTF-8. The igItemAdd extension takes its flags as
    /// an IntPtr and narrows them to int before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ImRect
    {
        public Vector2 Min;
        public Vector2 Max;
    }

    public unsafe struct ImRectPtr
    {
        public ImRect* NativePtr { get; }
        public ImRectPtr(ImRect* nativePtr) => NativePtr = nativePtr;
    }

    [Flags]
    public enum ImGuiItemFlags
    {
        None = 0,
        NoTabStop = 1 << 0,
        ButtonRepeat = 1 << 1,
        Disabled = 1 << 2,
        NoNav = 1 << 3,
        NoNavDefaultFocus = 1 << 4,
        SelectableDontClosePopup = 1 << 5,
        MixedValue = 1 << 6,
        ReadOnly = 1 << 7,
        NoWindowHoverableCheck = 1 << 8,
        Inputable = 1 << 10,
    }

    public enum ImGuiAxis
    {
        None = -1,
        X = 0,
        Y = 1,
    }

    public static unsafe class ImGuiInternalNative
    {
        private const string Lib = "cimgui";

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern byte igItemAdd(ImRect bb, uint id, ImRect* nav_bb, int extra_flags);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void igItemSize_Rect(ImRect bb, float text_baseline_y);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void igCalcItemSize(Vector2* pOut, Vector2 size, float default_w, float default_h);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern byte igButtonBehavior(ImRect bb, uint id, byte* out_hovered, byte* out_held, ImGuiButtonFlags flags);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern uint igGetItemID();
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern byte igScrollbarEx(ImRect bb, uint id, ImGuiAxis axis, long* p_scroll_v, long avail_v, long contents_v, ImDrawFlags flags);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern uint igDockBuilderAddNode(uint node_id, ImGuiDockNodeFlags flags);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void igDockBuilderRemoveNode(uint node_id);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void igDockBuilderSetNodeSize(uint node_id, Vector2 size);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern uint igDockBuilderSplitNode(uint node_id, ImGuiDir split_dir, float size_ratio_for_node_at_dir, uint* out_id_at_dir, uint* out_id_at_opposite_dir);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void igDockBuilderDockWindow(byte* window_name, uint node_id);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern void igDockBuilderFinish(uint node_id);
    }

    public static unsafe class ImGuiInternalExtensions
    {
        extension(ImGuiNative)
        {
            public static byte igItemAdd(ImRect bb, uint id, ImRect* nav_bb, IntPtr extra_flags) =>
                ImGuiInternalNative.igItemAdd(bb, id, nav_bb, (int)extra_flags);
        }

        extension(ImGui)
        {
            public static void ItemSize(ImRect bb, float text_baseline_y = -1.0f) => ImGuiInternalNative.igItemSize_Rect(bb, text_baseline_y);

            public static Vector2 CalcItemSize(Vector2 size, float default_w, float default_h)
            {
                Vector2 result;
                ImGuiInternalNative.igCalcItemSize(&result, size, default_w, default_h);
                return result;
            }

            public static bool ButtonBehavior(ImRect bb, uint id, ref bool out_hovered, ref bool out_held, ImGuiButtonFlags flags = ImGuiButtonFlags.None)
            {
                byte hovered = 0, held = 0;
                bool pressed = ImGuiInternalNative.igButtonBehavior(bb, id, &hovered, &held, flags) != 0;
                out_hovered = hovered != 0;
                out_held = held != 0;
                return pressed;
            }

            public static uint GetItemID() => ImGuiInternalNative.igGetItemID();

            public static bool ScrollbarEx(ImRect bb, uint id, ImGuiAxis axis, ref long p_scroll_v, long avail_v, long contents_v, ImDrawFlags flags)
            {
                fixed (long* p = &p_scroll_v)
                    return ImGuiInternalNative.igScrollbarEx(bb, id, axis, p, avail_v, contents_v, flags) != 0;
            }

            public static uint DockBuilderAddNode(uint node_id = 0, ImGuiDockNodeFlags flags = ImGuiDockNodeFlags.None) => ImGuiInternalNative.igDockBuilderAddNode(node_id, flags);

            public static void DockBuilderRemoveNode(uint node_id) => ImGuiInternalNative.igDockBuilderRemoveNode(node_id);

            public static void DockBuilderSetNodeSize(uint node_id, Vector2 size) => ImGuiInternalNative.igDockBuilderSetNodeSize(node_id, size);

            public static uint DockBuilderSplitNode(uint node_id, ImGuiDir split_dir, float size_ratio_for_node_at_dir, out uint out_id_at_dir, out uint out_id_at_opposite_dir)
            {
                uint at_dir, opposite;
                uint result = ImGuiInternalNative.igDockBuilderSplitNode(node_id, split_dir, size_ratio_for_node_at_dir, &at_dir, &opposite);
                out_id_at_dir = at_dir;
                out_id_at_opposite_dir = opposite;
                return result;
            }

            public static void DockBuilderDockWindow(string window_name, uint node_id)
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(window_name + "\0");
                fixed (byte* p = bytes)
                    ImGuiInternalNative.igDockBuilderDockWindow(p, node_id);
            }

            public static void DockBuilderFinish(uint node_id) => ImGuiInternalNative.igDockBuilderFinish(node_id);
        }
    }
}
