// Stand-in for the Unity engine's UnityEngine.Networking namespace: 003 names it in a using
// directive but calls nothing in it, so it holds no public type.
namespace UnityEngine.Networking
{
    internal static class NetworkingNamespace
    {
    }
}
