// Stand-in for the game's Direct3D 11 device that DearImGuiInjection hands the plug-in: a small
// in-process COM object that SharpDX wraps as a Device. It makes 2D textures (keeping their pixels,
// 4 bytes a pixel) and shader resource views over them; the host's renderer reads a view's pixels.
// Only the slots the plug-in calls are filled: IUnknown's Release (2), the device's CreateTexture2D
// (5) and CreateShaderResourceView (7), a texture's GetDevice (3) and GetDesc (10).
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D11;

namespace DearImGuiInjection.Backends
{
    public static unsafe class Direct3D11Device
    {
        private sealed class ComObject
        {
            public int References = 1;
            public Texture2DDescription Description;
            public byte[] Pixels;
            public IntPtr Resource;
        }

        private static readonly Dictionary<IntPtr, ComObject> Objects = new();
        private static readonly IntPtr DeviceTable = Table(8, (5, (IntPtr)(delegate* unmanaged<IntPtr, Texture2DDescription*, DataBox*, IntPtr*, int>)&CreateTexture2D),
            (7, (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, void*, IntPtr*, int>)&CreateShaderResourceView));
        private static readonly IntPtr TextureTable = Table(11, (3, (IntPtr)(delegate* unmanaged<IntPtr, IntPtr*, void>)&GetDevice),
            (10, (IntPtr)(delegate* unmanaged<IntPtr, Texture2DDescription*, void>)&GetDesc));
        private static readonly IntPtr ViewTable = Table(3);
        private static IntPtr s_device;

        /// <summary>The device; SharpDX's Device calls nothing when it is made over it.</summary>
        public static Device Create() => new(s_device = New(DeviceTable, new ComObject()));

        /// <summary>The pixels (RGBA, rows in memory order) of the texture a shader resource view shows.</summary>
        public static bool TryGetPixels(IntPtr view, out int width, out int height, out byte[] pixels)
        {
            lock (Objects)
            {
                (width, height, pixels) = (0, 0, null);
                if (!Objects.TryGetValue(view, out var state) || state.Resource == IntPtr.Zero) return false;
                var texture = Objects[state.Resource];
                (width, height, pixels) = (texture.Description.Width, texture.Description.Height, texture.Pixels);
                return true;
            }
        }

        private static IntPtr Table(int slots, params (int Slot, IntPtr Function)[] functions)
        {
            var table = (IntPtr*)NativeMemory.AllocZeroed((nuint)(slots * sizeof(IntPtr)));
            table[2] = (IntPtr)(delegate* unmanaged<IntPtr, uint>)&Release;
            foreach (var (slot, function) in functions) table[slot] = function;
            return (IntPtr)table;
        }

        /// <summary>A COM object is a pointer to its vtable; its state is kept here under its address.</summary>
        private static IntPtr New(IntPtr table, ComObject state)
        {
            var self = (IntPtr*)NativeMemory.Alloc((nuint)sizeof(IntPtr));
            *self = table;
            lock (Objects) Objects[(IntPtr)self] = state;
            return (IntPtr)self;
        }

        [UnmanagedCallersOnly]
        private static uint Release(IntPtr self) => ReleaseObject(self);

        private static uint ReleaseObject(IntPtr self)
        {
            lock (Objects)
            {
                var state = Objects[self];
                if (--state.References > 0) return (uint)state.References;
                Objects.Remove(self);
                if (state.Resource != IntPtr.Zero) ReleaseObject(state.Resource);
                NativeMemory.Free((void*)self);
                return 0;
            }
        }

        [UnmanagedCallersOnly]
        private static int CreateTexture2D(IntPtr self, Texture2DDescription* description, DataBox* data, IntPtr* texture)
        {
            var state = new ComObject { Description = *description, Pixels = new byte[description->Width * description->Height * 4] };
            int row = description->Width * 4;
            if (data != null)
                for (int y = 0; y < description->Height; y++)
                    Marshal.Copy(data->DataPointer + y * data->RowPitch, state.Pixels, y * row, row);
            *texture = New(TextureTable, state);
            return 0;
        }

        [UnmanagedCallersOnly]
        private static int CreateShaderResourceView(IntPtr self, IntPtr resource, void* description, IntPtr* view)
        {
            lock (Objects) Objects[resource].References++;
            *view = New(ViewTable, new ComObject { Resource = resource });
            return 0;
        }

        [UnmanagedCallersOnly]
        private static void GetDevice(IntPtr self, IntPtr* device)
        {
            lock (Objects) Objects[s_device].References++;
            *device = s_device;
        }

        [UnmanagedCallersOnly]
        private static void GetDesc(IntPtr self, Texture2DDescription* description)
        {
            lock (Objects) *description = Objects[self].Description;
        }
    }
}
