// Stand-in for the Unity engine's player loop (UnityEngine, UnityEngine.SceneManagement): Host.Step, through
// which the host drives frames, Time, Input, coroutines' yield instructions, and SceneManager.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The host's handle on the player loop.</summary>
    public static class Host
    {
        /// <summary>Runs one whole frame of the given seconds; Time.deltaTime is that times Time.timeScale.</summary>
        public static void Step(float seconds)
        {
            Engine.Step(seconds);
        }
    }

    /// <summary>The scene's objects and the player loop.</summary>
    internal static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> pendingStarts = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> updaters = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, double when)> pendingDestroys = new List<(Object, double)>();
        internal static int sceneToLoad = -1;
        static bool anyDestroyed;
        const double Epsilon = 1e-6;

        internal static void Step(float seconds)
        {
            // Unity caps deltaTime at Time.maximumDeltaTime, but no cap applies here, so a long
            // step passes its whole length, times timeScale, to updates, coroutines and tweens.
            Time.deltaTime = seconds * Time.timeScale;
            Time.now += Time.deltaTime;
            Time.unscaledNow += seconds;
            Time.frameCount++;
            Input.NextFrame();
            RunStarts();
            // Only Update and LateUpdate run each frame; no FixedUpdate step runs here, unlike
            // Unity.
            Physics2D.Step();
            RunUpdates(false);
            for (int i = 0, n = coroutines.Count; i < n; i++)
            {
                Coroutine c = coroutines[i];
                if (!c.done && Time.frameCount > c.sinceFrame && Time.now >= c.until - Epsilon)
                {
                    Resume(c);
                }
            }
            coroutines.RemoveAll(c => c.done);
            DG.Tweening.DOTween.Step(Time.deltaTime);
            RunUpdates(true);
            RunDestroys();
            if (sceneToLoad >= 0)
            {
                int index = sceneToLoad;
                sceneToLoad = -1;
                foreach (GameObject go in objects.ToArray())
                {
                    if (!go.destroyed && go.transformC.parentT == null)
                    {
                        DestroyTree(go, false);
                    }
                }
                pendingDestroys.Clear();
                Physics2D.contacts.Clear();
                Cleanup();
                // An index with no registered builder throws KeyNotFoundException here, after the
                // whole scene has already been destroyed, whereas Unity logs an error and keeps
                // the current scene.
                SceneManagement.SceneManager.builders[index]();
            }
        }

        static void RunStarts()
        {
            for (int i = 0; i < pendingStarts.Count; i++)
            {
                MonoBehaviour b = pendingStarts[i];
                if (!b.destroyed && b.awoken && !b.started && b.enabled && b.gameObject.activeInHierarchy)
                {
                    b.started = true;
                    if (b.messages.start != null)
                    {
                        Invoke(b.messages.start, b, null);
                    }
                }
            }
            pendingStarts.RemoveAll(b => b.started || b.destroyed);
        }

        /// <summary>Update or LateUpdate of the started, enabled behaviours on active objects.</summary>
        static void RunUpdates(bool late)
        {
            for (int i = 0, n = updaters.Count; i < n; i++)
            {
                MonoBehaviour b = updaters[i];
                Action message = late ? b.lateUpdate : b.update;
                if (message != null && b.started && !b.destroyed && b.enabled && b.gameObject.activeInHierarchy)
                {
                    Call(message);
                }
            }
        }

        internal static void Resume(Coroutine c)
        {
            bool more;
            try
            {
                more = c.routine.MoveNext();
            }
            catch (Exception e)
            {
                Report(e);
                more = false;
            }
            if (!more || c.done)
            {
                Stop(c);
                return;
            }
            // null (or anything else) waits a frame; WaitForSeconds waits scaled time.
            c.sinceFrame = Time.frameCount;
            // A yielded Coroutine also waits just one frame here, whereas Unity resumes only once
            // that coroutine has finished.
            c.until = c.routine.Current is WaitForSeconds w ? Time.now + w.seconds : 0;
        }

        internal static void Stop(Coroutine c)
        {
            c.done = true;
            c.owner.coroutines.Remove(c);
        }

        static void RunDestroys()
        {
            for (int i = 0; i < pendingDestroys.Count; i++)
            {
                (Object obj, double when) = pendingDestroys[i];
                if (when <= Time.now + Epsilon)
                {
                    pendingDestroys.RemoveAt(i--);
                    DestroyNow(obj);
                }
            }
            if (anyDestroyed)
            {
                Cleanup();
            }
        }

        static void DestroyNow(Object obj)
        {
            if (obj is GameObject go && go)
            {
                go.transformC.parentT?.children.Remove(go.transformC);
                DestroyTree(go, true);
            }
            else if (obj && !(obj is Transform))
            {
                obj.destroyed = anyDestroyed = true;
                if (obj is Component c)
                {
                    c.gameObject.components.Remove(c);
                    Release(c, true);
                }
            }
        }

        static void DestroyTree(GameObject root, bool sendExits)
        {
            Walk(root, c => c.destroyed = c.gameObject.destroyed = true);
            Walk(root, c => Release(c, sendExits));
            anyDestroyed = true;
        }

        /// <summary>What leaves the running scene ends its contacts (with exit messages, unless unloading) and its coroutines.</summary>
        static void Release(Component c, bool sendExits)
        {
            if (c is Collider2D col && sendExits)
            {
                Physics2D.Drop(col);
            }
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
            }
        }

        static void Walk(GameObject go, Action<Component> action)
        {
            foreach (Component c in go.components.ToArray())
            {
                action(c);
            }
            foreach (Transform child in go.transformC.children.ToArray())
            {
                Walk(child.gameObject, action);
            }
        }

        static void Cleanup()
        {
            anyDestroyed = false;
            objects.RemoveAll(o => o.destroyed);
            updaters.RemoveAll(b => b.destroyed);
            pendingStarts.RemoveAll(b => b.destroyed);
            Physics2D.colliders.RemoveAll(c => c.destroyed);
            Camera.cameras.RemoveAll(c => c.destroyed);
        }

        /// <summary>After an object's activeSelf or parent changed: Awake what became active, release what went inactive.</summary>
        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            bool isActive = go.activeInHierarchy;
            if (!wasActive && isActive)
            {
                Awaken(go);
            }
            else if (wasActive && !isActive)
            {
                Walk(go, c => Release(c, true));
            }
        }

        internal static void Awaken(GameObject go)
        {
            Walk(go, c =>
            {
                if (c is MonoBehaviour mb && !mb.awoken && !mb.destroyed && c.gameObject.activeInHierarchy)
                {
                    Awake(mb);
                }
            });
        }

        internal static void Awake(MonoBehaviour mb)
        {
            mb.awoken = true;
            if (mb.messages.awake != null)
            {
                Invoke(mb.messages.awake, mb, null);
            }
        }

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.activeSelf) { name = source.name };
            map[source] = copy;
            foreach (Component c in source.components)
            {
                var cc = (Component)c.CloneRaw();
                cc.gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
                if (cc is Transform t)
                {
                    copy.transformC = t;
                }
            }
            foreach (Transform child in source.transformC.children)
            {
                CloneTree(child.gameObject, map);
            }
            return copy;
        }

        static readonly Dictionary<Type, FieldInfo[]> referenceFields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>Points the copy's fields at the copies of what they referred to inside the copied hierarchy.</summary>
        internal static void Remap(Component c, Dictionary<Object, Object> map)
        {
            Type type = c.GetType();
            if (!referenceFields.TryGetValue(type, out FieldInfo[] fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = type; t != typeof(Object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        Type ft = f.FieldType;
                        if (typeof(Object).IsAssignableFrom(ft) || ft.IsArray || (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)))
                        {
                            list.Add(f);
                        }
                    }
                }
                fields = list.ToArray();
                referenceFields[type] = fields;
            }
            foreach (FieldInfo f in fields)
            {
                object value = f.GetValue(c);
                if (value is Object o)
                {
                    if (map.TryGetValue(o, out Object copy))
                    {
                        f.SetValue(c, copy);
                    }
                }
                else if (value is Array array)
                {
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++)
                    {
                        if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object ec))
                        {
                            copy.SetValue(ec, i);
                        }
                    }
                    f.SetValue(c, copy);
                }
                else if (value is IList list)
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object e in list)
                    {
                        copy.Add(e is Object eo && map.TryGetValue(eo, out Object ec) ? ec : e);
                    }
                    f.SetValue(c, copy);
                }
            }
        }

        internal static void Call(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        internal static object Invoke(MethodInfo method, object target, object[] args)
        {
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Report(e.InnerException);
                return null;
            }
        }

        /// <summary>As in Unity, an exception in game code is logged and the frame goes on.</summary>
        internal static void Report(Exception e)
        {
            Console.Error.WriteLine(e);
        }
    }

    public static class Time
    {
        internal static double now;
        internal static double unscaledNow;

        public static float deltaTime { get; internal set; }
        public static float time => (float)now;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// These members count up from zero, so their int values differ from Unity's KeyCode numbers.
    /// </summary>
    public enum KeyCode
    {
        None,
        Return,
        Escape,
        R,
        JoystickButton0,
        JoystickButton1,
        JoystickButton2,
        JoystickButton7,
    }

    /// <summary>The host sets what is held (buttons by name, keys by KeyCode); an edge shows in the first frame after it.</summary>
    public static class Input
    {
        static readonly HashSet<object> held = new HashSet<object>();
        static readonly HashSet<object> down = new HashSet<object>();
        static readonly Dictionary<object, int> changed = new Dictionary<object, int>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static void SetButton(string name, bool isHeld) => Set(name, isHeld);
        public static void SetKey(KeyCode key, bool isHeld) => Set(key, isHeld);
        public static void SetAxis(string name, float value) => axes[name] = value;

        static void Set(object control, bool isHeld)
        {
            if (isHeld)
            {
                held.Add(control);
            }
            else
            {
                held.Remove(control);
            }
        }

        internal static void NextFrame()
        {
            foreach (object c in new List<object>(down))
            {
                if (!held.Contains(c))
                {
                    down.Remove(c);
                    changed[c] = Time.frameCount;
                }
            }
            foreach (object c in held)
            {
                if (down.Add(c))
                {
                    changed[c] = Time.frameCount;
                }
            }
        }

        static bool Edge(object control, bool isDown) => down.Contains(control) == isDown && changed.TryGetValue(control, out int f) && f == Time.frameCount;

        /// <summary>
        /// A button or axis name the host never set reads as false or 0 here, whereas Unity throws
        /// an ArgumentException for names not defined in its input settings.
        /// </summary>
        public static bool GetButton(string name) => down.Contains(name);
        public static bool GetButtonDown(string name) => Edge(name, true);
        public static bool GetButtonUp(string name) => Edge(name, false);
        public static bool GetKeyDown(KeyCode key) => Edge(key, true);
        /// <summary>
        /// The value comes back exactly as the host set it; Unity would also apply the axis' dead
        /// zone and sensitivity.
        /// </summary>
        public static float GetAxis(string name) => axes.TryGetValue(name, out float v) ? v : 0f;
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal string methodName;
        internal bool done;
        internal int sinceFrame;
        internal double until;
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        internal static readonly Dictionary<int, Action> builders = new Dictionary<int, Action>();

        /// <summary>Host: the builder that makes scene buildIndex.</summary>
        public static void Register(int buildIndex, Action build)
        {
            builders[buildIndex] = build;
        }

        /// <summary>At the end of the frame every object is destroyed and the scene's builder runs; statics stay.</summary>
        public static void LoadScene(int sceneBuildIndex)
        {
            Engine.sceneToLoad = sceneBuildIndex;
        }
    }
}
