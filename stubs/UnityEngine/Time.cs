// Stand-in for UnityEngine.Time: game time that moves only when the host advances it.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float unscaledTime { get; set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
        public static float fixedTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static float timeSinceLevelLoad { get; set; }

        /// <summary>
        /// Unity has no Advance; its engine moves these values each frame and keeps most read-only.
        /// </summary>
        public static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            deltaTime = seconds * timeScale;
            unscaledTime += seconds;
            realtimeSinceStartup += seconds;
            time += deltaTime;
            timeSinceLevelLoad += deltaTime;
            fixedTime = time;
            frameCount++;
        }
    }
}
