// Stand-in for the Unity engine's game clock (UnityEngine.Time): scaled, unscaled, fixed-step and
// scene time, all read from the real clock.
using System;

namespace UnityEngine
{
    public static partial class Time
    {
        private const double FixedStep = 0.02;
        private static float scale = 1f;
        private static double scaledBefore, scaledFrom, levelLoaded;

        static Time()
        {
            SceneManagement.SceneManager.activeSceneChanged += (previous, next) => levelLoaded = timeAsDouble;
        }

        /// <summary>
        /// Scaled time runs at the current scale from the moment the scale was last set.
        /// </summary>
        public static float timeScale
        {
            get => scale;
            set
            {
                scaledBefore = timeAsDouble;
                scaledFrom = realtimeSinceStartupAsDouble;
                scale = value;
            }
        }

        public static double timeAsDouble => scaledBefore + (realtimeSinceStartupAsDouble - scaledFrom) * scale;
        public static float time => (float)timeAsDouble;
        public static double fixedTimeAsDouble => Math.Floor(timeAsDouble / FixedStep) * FixedStep;
        public static float fixedTime => (float)fixedTimeAsDouble;
        public static double unscaledTimeAsDouble => realtimeSinceStartupAsDouble;
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double fixedUnscaledTimeAsDouble => Math.Floor(unscaledTimeAsDouble / FixedStep) * FixedStep;
        public static float fixedUnscaledTime => (float)fixedUnscaledTimeAsDouble;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double timeSinceLevelLoadAsDouble => timeAsDouble - levelLoaded;
        public static float timeSinceLevelLoad => (float)timeSinceLevelLoadAsDouble;
    }
}
