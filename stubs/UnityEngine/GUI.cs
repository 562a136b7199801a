// Stand-in for the Unity engine's immediate-mode GUI: it draws nothing.
namespace UnityEngine
{
    public static partial class GUI
    {
        internal static void BeginFrame() { }

        internal static void EndFrame() { }
    }
}
