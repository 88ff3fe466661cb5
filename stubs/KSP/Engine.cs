// Stand-in of the Unity engine's own part, so that the plug-in runs outside the game: the frame loop
// (Start, coroutines, LateUpdate, Camera.onPreCull), behaviour callbacks, scenes, the real-time
// clock, key presses and the log.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        // Each frame advances the real-time clock by this step, so waits take frames, not seconds. A
        // power of two keeps the sums exact.
        public const float FrameStep = 0.125f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<SceneData> scenes = new List<SceneData>();
        internal static SceneData active, persistent;
        static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> routines = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        public static float RealTime { get; private set; }

        internal static SceneData ActiveScene
        {
            get
            {
                if (active == null || !active.loaded) active = NewScene("Untitled");
                return active;
            }
        }

        internal static SceneData Persistent { get { return persistent != null && persistent.loaded ? persistent : persistent = NewScene("DontDestroyOnLoad"); } }

        static SceneData NewScene(string name)
        {
            SceneData scene = new SceneData { name = name, loaded = true };
            scenes.Add(scene);
            return scene;
        }

        internal static IEnumerable<T> AllObjects<T>()
        {
            foreach (GameObject gameObject in objects.ToArray()) {
                if (gameObject is T found) yield return found;
                foreach (T component in gameObject.components.OfType<T>().ToArray()) yield return component;
            }
        }

        // Loads a named scene: fill lays out its objects, then sceneLoaded is raised. A single load
        // first unloads every scene but the DontDestroyOnLoad one.
        public static Scene LoadScene(string name, LoadSceneMode mode, Action fill)
        {
            if (mode == LoadSceneMode.Single)
                foreach (SceneData old in scenes.ToArray())
                    if (old != persistent) Unload(old);
            SceneData previous = active;
            SceneData scene = active = NewScene(name);
            fill?.Invoke();
            if (mode == LoadSceneMode.Additive && previous != null && previous.loaded) active = previous;
            SceneManager.RaiseLoaded(new Scene(scene), mode);
            return new Scene(scene);
        }

        internal static GameObject[] Roots(SceneData scene)
        {
            return objects.Where(o => o.sceneData == scene && o.transform.parent == null).ToArray();
        }

        static void Unload(SceneData scene)
        {
            foreach (GameObject root in Roots(scene)) Object.Destroy(root);
            scene.loaded = false;
            scenes.Remove(scene);
        }

        // Destroys every object, prefabs included, and every scene, and starts the clock anew.
        public static void Reset()
        {
            foreach (GameObject gameObject in objects.Where(o => o.transform.parent == null).ToArray())
                Object.Destroy(gameObject);
            foreach (SceneData scene in scenes) scene.loaded = false;
            scenes.Clear();
            active = persistent = null;
            routines.Clear();
            pressed.Clear();
            RealTime = 0f;
        }

        // The key counts as pressed down during the next frame.
        public static void PressKey(KeyCode key) { pressed.Add(key); }

        internal static bool KeyDown(KeyCode key) { return pressed.Contains(key); }

        public static void Frame()
        {
            foreach (MonoBehaviour behaviour in AllObjects<MonoBehaviour>().ToList())
                if (behaviour.live && !behaviour.started && behaviour.isActiveAndEnabled) {
                    behaviour.started = true;
                    if (Call(behaviour, "Start") is IEnumerator routine) StartCoroutine(behaviour, routine);
                }
            foreach (KeyValuePair<MonoBehaviour, IEnumerator> routine in routines.ToArray())
                if (!Step(routine.Key, routine.Value)) routines.Remove(routine);
            // Only LateUpdate is sent each frame in this stub. Update and FixedUpdate, which Unity
            // also sends, never are, so code placed there does not run here.
            foreach (MonoBehaviour behaviour in AllObjects<MonoBehaviour>().ToList())
                if (behaviour.started && behaviour.isActiveAndEnabled) Call(behaviour, "LateUpdate");
            foreach (Camera camera in AllObjects<Camera>().ToList())
                if (camera.isActiveAndEnabled && Camera.onPreCull != null) Camera.onPreCull(camera);
            pressed.Clear();
            RealTime += FrameStep;
        }

        // A coroutine runs to its first yield at once, as in Unity.
        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (Step(owner, routine)) routines.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(owner, routine));
        }

        // False once the coroutine has ended, failed, or its object is gone or inactive.
        static bool Step(MonoBehaviour owner, IEnumerator routine)
        {
            if (owner == null || !owner.gameObject.activeInHierarchy) return false;
            // Only a WaitForSecondsRealtime is waited on here. Any other yielded value resumes the
            // routine on the next frame, including a nested coroutine or a WaitForSeconds that
            // Unity would wait for.
            if (routine.Current is WaitForSecondsRealtime wait && RealTime < wait.until) return true;
            try { return routine.MoveNext(); }
            catch (Exception exception) {
                Debug.LogError(exception.ToString());
                return false;
            }
        }

        // Sends Awake, OnEnable and OnDisable to the behaviours under root whose state has changed.
        internal static void Sync(GameObject root)
        {
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true)) {
                if (behaviour.destroyed || behaviour.gameObject.sceneData == null) continue;
                bool activeNow = behaviour.gameObject.activeInHierarchy;
                if (activeNow && !behaviour.awoken) {
                    behaviour.awoken = true;
                    Call(behaviour, "Awake");
                }
                bool live = activeNow && behaviour.enabled;
                if (live == behaviour.live) continue;
                behaviour.live = live;
                Call(behaviour, live ? "OnEnable" : "OnDisable");
            }
        }

        internal static void MoveTree(GameObject gameObject, SceneData scene)
        {
            gameObject.sceneData = scene;
            foreach (Transform child in gameObject.transform.children) MoveTree(child.gameObject, scene);
        }

        // Calls a message method by name, as the engine does; an exception is logged, not thrown.
        internal static object Call(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method == null) return null;
            try { return method.Invoke(behaviour, null); }
            catch (TargetInvocationException exception) {
                Debug.LogError(exception.InnerException.ToString());
                return null;
            }
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float until;
        /// <summary>
        /// The end time comes from the frame clock, which moves only in Frame. A one-second wait
        /// therefore lasts eight frames here (1 / 0.125), where Unity counts wall-clock seconds.
        /// </summary>
        public WaitForSecondsRealtime(float time) { until = Engine.RealTime + time; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        internal static void Write(object message, LogType type)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.WriteLine((type == LogType.Log ? "[LOG] " : type == LogType.Warning ? "[WRN] " : "[ERR] ") + text);
            // Listeners get an empty stack trace in this stub, where Unity can pass the trace of
            // the logged message.
            logMessageReceived?.Invoke(text, "", type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Application.Write(message, LogType.Log); }
        public static void LogWarning(object message) { Application.Write(message, LogType.Warning); }
        public static void LogError(object message) { Application.Write(message, LogType.Error); }
    }

    public static class Resources
    {
        // Prefabs, which belong to no scene, are found too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Engine.AllObjects<T>().ToArray(); }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) { return Engine.KeyDown(key); }
    }

    public enum KeyCode { None = 0, Backspace = 8 }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        internal string name;
        internal bool loaded;
    }

    public struct Scene
    {
        internal readonly SceneData data;

        internal Scene(SceneData data) { this.data = data; }

        public string name { get { return data == null ? null : data.name; } }
        public bool isLoaded { get { return data != null && data.loaded; } }
        public bool IsValid() { return data != null && data.loaded; }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(Engine.Roots(data));
        }

        public static bool operator ==(Scene a, Scene b) { return a.data == b.data; }
        public static bool operator !=(Scene a, Scene b) { return a.data != b.data; }
        public override bool Equals(object other) { return other is Scene scene && scene == this; }
        public override int GetHashCode() { return data == null ? 0 : data.GetHashCode(); }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode) { sceneLoaded?.Invoke(scene, mode); }

        public static Scene GetSceneByName(string name)
        {
            return new Scene(Engine.scenes.FirstOrDefault(scene => scene.loaded && scene.name == name));
        }

        public static void MoveGameObjectToScene(GameObject gameObject, Scene scene)
        {
            if (gameObject.transform.parent != null || !scene.IsValid())
                throw new ArgumentException("Only a root GameObject moves, and only to a loaded scene.");
            Engine.MoveTree(gameObject, scene.data);
        }
    }
}
