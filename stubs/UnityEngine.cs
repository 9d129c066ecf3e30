// Stand-in for the UnityEngine engine, which can't be had here: only the members the mod and the
// example host call. The host's frame loop sets Time and steps the coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);

        public string ToString(string format)
        {
            return "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture)
                + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
        }
    }

    public static class Time
    {
        /// <summary>Seconds since the start, advanced by the host each frame.</summary>
        public static float time;
        public static float deltaTime;
    }

    public class Object
    {
        public string name;
    }

    public class GameObject : Object
    {
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class Component : Object
    {
        public Transform transform = new Transform();
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal float resumeAt;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        /// <summary>Runs the routine up to its first yield; StepCoroutines resumes it.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine };
            if (Resume(coroutine)) running.Add(coroutine);
            return coroutine;
        }

        /// <summary>Called once a frame: resumes each routine whose wait has passed.</summary>
        public static void StepCoroutines()
        {
            foreach (Coroutine coroutine in running.ToArray())
            {
                if (Time.time >= coroutine.resumeAt && !Resume(coroutine)) running.Remove(coroutine);
            }
        }

        private static bool Resume(Coroutine coroutine)
        {
            if (!coroutine.routine.MoveNext()) return false;
            coroutine.resumeAt = coroutine.routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : Time.time;
            return true;
        }
    }
}
