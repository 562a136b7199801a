// Stand-in for the Unity engine's clock: it moves only when Engine.Frame runs a frame.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static double realtimeSinceStartupAsDouble => time;
        public static int frameCount { get; private set; }

        internal static void Advance(float step)
        {
            deltaTime = step;
            time += step;
            frameCount++;
        }
    }
}
