// Stand-in for Unity's Time: game clock advanced by Bucle.Fotograma.
namespace UnityEngine
{
    public static class Time
    {
        internal static float s_time;
        internal static float s_deltaTime;
        internal static float s_unscaledTime;
        internal static float s_unscaledDeltaTime;
        internal static float s_fixedTime;
        internal static float s_fixedDeltaTime = 0.02f;
        internal static float s_realtime;
        internal static float s_timeScale = 1f;
        internal static int s_frameCount;
        internal static bool s_enFijo;  // inside FixedUpdate: time/deltaTime are the fixed ones, as in Unity

        internal static void Avanzar(float dt)
        {
            s_unscaledDeltaTime = dt;
            s_unscaledTime += dt;
            // This advances only by dt, not by the real clock as in Unity.
            s_realtime += dt;
            // Nothing caps this value, unlike Unity's deltaTime, which maximumDeltaTime limits.
            s_deltaTime = dt * s_timeScale;
            s_time += s_deltaTime;
            s_frameCount++;
        }

        public static float time { get { return s_enFijo ? s_fixedTime : s_time; } }

        public static float deltaTime { get { return s_enFijo ? s_fixedDeltaTime : s_deltaTime; } }

        public static float unscaledTime { get { return s_unscaledTime; } }

        public static float unscaledDeltaTime { get { return s_unscaledDeltaTime; } }

        public static float fixedTime { get { return s_fixedTime; } }

        public static float fixedDeltaTime
        {
            get { return s_fixedDeltaTime; }
            set { s_fixedDeltaTime = value > 0.0001f ? value : 0.0001f; }
        }

        public static float realtimeSinceStartup { get { return s_realtime; } }

        public static int frameCount { get { return s_frameCount; } }
    }
}
