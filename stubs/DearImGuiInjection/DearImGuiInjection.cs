// Stand-in for the DearImGuiInjection plug-in: it owns the ImGui context, raises Render once a
// frame inside NewFrame/Render, shows or hides the cursor, and names the assets folder. Its
// Direct3D 11 backend hands on the device stand-in (Direct3D11Device.cs).
namespace DearImGuiInjection
{
    public static class DearImGuiInjection
    {
        public static event Action Render;
        public static bool IsCursorVisible { get; set; }
        public static string AssetsFolderPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "assets");

        /// <summary>Raises Render as the injected renderer does each frame.</summary>
        public static void InvokeRender() => Render?.Invoke();
    }

    /// <summary>Unity's main-thread queue: the host runs it once a frame before drawing.</summary>
    public static class UnityMainThreadDispatcher
    {
        private static readonly Queue<Action> Queue = new();
        public static Action<Exception> ExceptionLogger { get; set; } = e => Console.Error.WriteLine(e);

        public static void Enqueue(Action action)
        {
            lock (Queue) Queue.Enqueue(action);
        }

        public static void RunQueued()
        {
            while (true)
            {
                Action action;
                lock (Queue)
                {
                    if (Queue.Count == 0) return;
                    action = Queue.Dequeue();
                }
                // As Unity does, an exception in one callback is logged and the queue goes on.
                try { action(); }
                catch (Exception e) { ExceptionLogger(e); }
            }
        }
    }
}

namespace DearImGuiInjection.Backends
{
    public static class ImGuiDX11Impl
    {
        public static SharpDX.Direct3D11.Device _device = Direct3D11Device.Create();
    }
}
