// Stand-in for the Unity engine: only what the plug-in and its host call. RunFrame is the
// stand-in's own, in place of the engine's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave }

    public class Object
    {
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// OnDestroy runs at once here, and again on a second call, unlike Unity, which destroys an
        /// object once, after the current Update loop.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            foreach (var behaviour in obj.components)
            {
                behaviour.Call("OnDestroy");
                MonoBehaviour.live.Remove(behaviour);
                behaviour.routines.Clear();
            }
        }
    }

    public class Transform
    {
        public Transform parent { get; set; }
    }

    public class GameObject : Object
    {
        internal readonly List<MonoBehaviour> components = new();
        public Transform transform { get; } = new();

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var behaviour = new T { gameObject = this };
            components.Add(behaviour);
            MonoBehaviour.live.Add(behaviour);
            behaviour.Call("Awake");
            return behaviour;
        }
    }

    public class MonoBehaviour : Object
    {
        internal static readonly List<MonoBehaviour> live = new();
        internal readonly List<IEnumerator> routines = new();
        public GameObject gameObject { get; internal set; }

        // Runs the routine to its first yield now; RunFrame steps it once a frame after that.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) routines.Add(routine);
            return new Coroutine { routine = routine };
        }

        public void StopCoroutine(Coroutine coroutine) => routines.Remove(coroutine.routine);

        internal void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);

        // One frame: every live behaviour's Update, then one step of each running coroutine.
        public static void RunFrame(float unscaledDeltaTime)
        {
            Time.unscaledDeltaTime = unscaledDeltaTime;
            foreach (var behaviour in live.ToArray()) behaviour.Call("Update");
            // Any yield here waits exactly one frame, whatever was yielded, unlike Unity, which
            // honours WaitForSeconds and other yield instructions.
            foreach (var behaviour in live.ToArray()) behaviour.routines.RemoveAll(r => !r.MoveNext());
        }
    }

    public class Coroutine
    {
        internal IEnumerator routine;
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    }

    public record struct Color(float r, float g, float b)
    {
        public static Color magenta => new(1, 0, 1);
        public static Color cyan => new(0, 1, 1);
        public static Color white => new(1, 1, 1);
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        /// <summary>
        /// The load finishes within this call, unlike Unity, where it completes on the next frame.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName)) throw new ArgumentException("Scene can't be loaded: no name.");
            active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
