// Stand-in for the Unity engine's runtime services: Random, Time, Input and Gizmos, with only the
// members that Test2Coral calls, and the few that the host, which does the engine's part (frame
// loop, input, editor), needs to feed or read them.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random generator = new System.Random();

        public static void InitState(int seed)
        {
            generator = new System.Random(seed);
        }

        /// <summary>
        /// A whole number from minInclusive up to, but not including, maxExclusive.
        /// </summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            return generator.Next(minInclusive, maxExclusive);
        }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (float)generator.NextDouble() * (maxInclusive - minInclusive);
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        /// <summary>
        /// The host runs one fixed step in each frame, so a frame lasts one fixed step.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
    }

    public enum KeyCode
    {
        P = 112
    }

    public enum TouchPhase
    {
        Began = 0
    }

    public struct Touch
    {
        public TouchPhase phase;
        public Vector2 position;
    }

    public static class Input
    {
        static int mouseButtonDown = -1;
        static KeyCode? keyDown;
        static Touch[] touches = new Touch[0];

        public static Vector3 mousePosition { get; private set; }

        public static int touchCount => touches.Length;

        public static Touch GetTouch(int index)
        {
            return touches[index];
        }

        public static bool GetMouseButtonDown(int button)
        {
            return button == mouseButtonDown;
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return key == keyDown;
        }

        // The host's part: what happens in the next frame, held until it calls EndFrame.

        public static void PressMouseButton(int button, Vector3 position)
        {
            mouseButtonDown = button;
            mousePosition = position;
        }

        public static void BeginTouch(Vector2 position)
        {
            touches = new Touch[] { new Touch { phase = TouchPhase.Began, position = position } };
        }

        public static void PressKey(KeyCode key)
        {
            keyDown = key;
        }

        public static void EndFrame()
        {
            mouseButtonDown = -1;
            keyDown = null;
            touches = new Touch[0];
        }
    }

    public static class Gizmos
    {
        public static Color color;

        /// <summary>
        /// The last cube drawn, where the editor's stand-in, the host, reads it.
        /// </summary>
        public static (Vector3 center, Vector3 size, Color color) lastWireCube;

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
            lastWireCube = (center, size, color);
        }
    }
}
