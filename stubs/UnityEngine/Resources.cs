// Stand-in for the Unity engine's resources: the objects the engine holds, including inactive ones.
namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<T>(Object.Find(typeof(T), true)));
    }
}
