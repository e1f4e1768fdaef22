// Stand-in for Il2CppInterop and the Il2Cpp-wrapped System types the plug-in calls. There is no
// IL2CPP runtime here: a managed delegate converts to the wrapper that simply invokes it.
namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate @delegate) where T : class
        {
            if (typeof(T) == typeof(Il2CppSystem.Action)) return new Il2CppSystem.Action(() => @delegate.DynamicInvoke()) as T;
            throw new NotSupportedException(typeof(T).FullName);
        }
    }
}

namespace Il2CppSystem
{
    public class Action
    {
        private readonly System.Action _action;
        public Action(System.Action action) { _action = action; }
        public void Invoke() => _action();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}

namespace UnityEngine
{
    // Stand-in for UnityEngine.Mathf: Unity rounds half to even.
    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    // Stand-in for UnityEngine.Texture2D: a texture of the game's Direct3D 11 device.
    public class Texture2D
    {
        private readonly IntPtr _native;
        public Texture2D(IntPtr native) { _native = native; }
        public IntPtr GetNativeTexturePtr() => _native;
    }
}
