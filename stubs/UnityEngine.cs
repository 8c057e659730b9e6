// Stand-in for the Unity engine's objects (UnityEngine): Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour with its messages and coroutines, Application, Debug, Resources and the
// inspector attributes. The player loop that runs them is in Loop.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        /// <summary>A destroyed object is false, as is null.</summary>
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a;
            bool bNull = !b;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : (other == null && !this);

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        internal Object CloneRaw() => (Object)MemberwiseClone();

        /// <summary>Removes the object (a GameObject with its children) at the end of the frame, or t seconds later.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj)
            {
                Engine.pendingDestroys.Add((obj, Time.now + t));
            }
        }

        /// <summary>Copies a GameObject (or the GameObject of a component) with its components and children, at the scene root.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Engine.CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Value is Component cc)
                {
                    Engine.Remap(cc, map);
                    cc.Attach();
                }
            }
            copy.name = source.name + "(Clone)";
            Transform t = copy.transform;
            t.parentT = null;
            t.localPosition = source.transform.position;
            t.localScale = source.transform.lossyScale;
            Engine.Awaken(copy);
            return (T)map[original];
        }

        /// <summary>Components of type T on objects active in the hierarchy.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.objects)
            {
                if (!go.destroyed && go.activeInHierarchy)
                {
                    // Only components are searched in this stub, so
                    // FindObjectsOfType<GameObject>() always returns an empty array, unlike Unity,
                    // which returns the active GameObjects.
                    foreach (Component c in go.components)
                    {
                        if (c is T t)
                        {
                            found.Add(t);
                        }
                    }
                }
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal Transform transformC;
        bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Engine.objects.Add(this);
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Transform t = rect ? new RectTransform() : new Transform();
            Add(t);
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform))
                {
                    AddComponent(type);
                }
            }
        }

        internal GameObject(bool active)
        {
            this.active = active;
            Engine.objects.Add(this);
        }

        public Transform transform => transformC;
        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transformC; t != null; t = t.parentT)
                {
                    if (!t.gameObject.active)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            bool was = activeInHierarchy;
            active = value;
            Engine.ActivationChanged(this, was);
        }

        internal void Add(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is Transform t)
            {
                transformC = t;
            }
            c.Attach();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                Engine.Awake(mb);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.components)
            {
                if (c is T t)
                {
                    found.Add(t);
                }
            }
            foreach (Transform child in go.transformC.children)
            {
                Collect(child.gameObject, found, includeInactive);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transformC;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>On this object or the nearest parent, leaving out inactive objects.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parentT)
            {
                T c = t.gameObject.activeInHierarchy ? t.gameObject.GetComponent<T>() : default;
                if (c != null)
                {
                    return c;
                }
            }
            return default;
        }

        /// <summary>Called when the component joins its object, new or copied: resets engine state and registers it.</summary>
        internal virtual void Attach()
        {
        }
    }

    /// <summary>A place in the parent hierarchy: positions and scales compose through the parents, no rotation.</summary>
    public class Transform : Component
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.position + Vector3.Scale(parentT.lossyScale, localPosition);
            set => localPosition = parentT == null ? value : Divide(value - parentT.position, parentT.lossyScale, localPosition);
        }

        /// <summary>Component-wise a / b; where b is 0 the old value stays.</summary>
        static Vector3 Divide(Vector3 a, Vector3 b, Vector3 old)
        {
            return new Vector3(b.x == 0 ? old.x : a.x / b.x, b.y == 0 ? old.y : a.y / b.y, b.z == 0 ? old.z : a.z / b.z);
        }

        /// <summary>Setting the parent keeps the world position and scale.</summary>
        public Transform parent
        {
            get => parentT;
            set => SetParent(value, true);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Vector3 worldScale = lossyScale;
            bool was = gameObject.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                localScale = newParent == null ? worldScale : Divide(worldScale, newParent.lossyScale, localScale);
            }
            Engine.ActivationChanged(gameObject, was);
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// In this stub anchoredPosition and sizeDelta are plain stored values that move and size
        /// nothing, unlike Unity, where setting anchoredPosition moves the transform within its
        /// parent and sizeDelta changes its rectangle.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
                    EnabledChanged();
                }
            }
        }

        internal virtual void EnabledChanged()
        {
        }
    }

    /// <summary>
    /// Messages (Awake, Start, Update, LateUpdate, OnTriggerEnter2D, OnTriggerExit2D) are instance methods
    /// found by name, private ones too, and cached per type.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal Messages messages;
        internal Action update;
        internal Action lateUpdate;
        internal bool awoken;
        internal bool started;
        internal List<Coroutine> coroutines;

        internal override void Attach()
        {
            messages = Messages.Of(GetType());
            coroutines = new List<Coroutine>();
            awoken = started = false;
            update = messages.update == null ? null : (Action)messages.update.CreateDelegate(typeof(Action), this);
            lateUpdate = messages.lateUpdate == null ? null : (Action)messages.lateUpdate.CreateDelegate(typeof(Action), this);
            if (messages.start != null || update != null || lateUpdate != null)
            {
                Engine.pendingStarts.Add(this);
            }
            if (update != null || lateUpdate != null)
            {
                Engine.updaters.Add(this);
            }
        }

        /// <summary>Runs the routine to its first yield at once; the rest runs in the frames that follow.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Console.Error.WriteLine("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = this, routine = routine };
            coroutines.Add(c);
            Engine.coroutines.Add(c);
            Engine.Resume(c);
            return c;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = Messages.Find(GetType(), methodName, Type.EmptyTypes);
            Coroutine c = StartCoroutine((IEnumerator)m.Invoke(this, null));
            if (c != null)
            {
                c.methodName = methodName;
            }
            return c;
        }

        /// <summary>Stops the coroutines of this behaviour that were started by that method name.</summary>
        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.methodName == methodName)
                {
                    Engine.Stop(c);
                }
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                Engine.Stop(c);
            }
        }
    }

    internal sealed class Messages
    {
        /// <summary>
        /// Of caches only these six messages, so a subclass's OnEnable, OnDisable or OnDestroy is
        /// not looked up here, unlike Unity, which also sends those.
        /// </summary>
        internal MethodInfo awake, start, update, lateUpdate, triggerEnter, triggerExit;
        static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();

        internal static Messages Of(Type type)
        {
            if (!cache.TryGetValue(type, out Messages m))
            {
                Type[] none = Type.EmptyTypes;
                Type[] collider = { typeof(Collider2D) };
                m = new Messages
                {
                    awake = Find(type, "Awake", none),
                    start = Find(type, "Start", none),
                    update = Find(type, "Update", none),
                    lateUpdate = Find(type, "LateUpdate", none),
                    triggerEnter = Find(type, "OnTriggerEnter2D", collider),
                    triggerExit = Find(type, "OnTriggerExit2D", collider),
                };
                cache[type] = m;
            }
            return m;
        }

        internal static MethodInfo Find(Type type, string name, Type[] parameters)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, parameters, null);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        }
    }

    public static class Application
    {
        /// <summary>Set by Quit; the host reads it.</summary>
        public static bool quitRequested;

        public static void Quit()
        {
            // Only the flag changes in this stub and the program keeps running, unlike a built
            // Unity player, which closes when Quit is called.
            quitRequested = true;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Out.WriteLine(message ?? "Null");
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Sprite[]> sheets = new Dictionary<string, Sprite[]>();

        /// <summary>Host: the blank sprites served under that path.</summary>
        public static void Register(string path, params Sprite[] sprites)
        {
            sheets[path] = sprites;
        }

        /// <summary>What the host registered under that path; empty for an unknown path.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            return sheets.TryGetValue(path, out Sprite[] all) ? all.OfType<T>().ToArray() : new T[0];
        }
    }

    public class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The header text is dropped in this stub, unlike Unity, which keeps it and draws it as a
        /// label above the field in the inspector.
        /// </summary>
        public HeaderAttribute(string header)
        {
        }
    }

    public class RangeAttribute : Attribute
    {
        /// <summary>
        /// min and max are dropped in this stub, unlike Unity's RangeAttribute, which keeps them to
        /// build the inspector slider.
        /// </summary>
        public RangeAttribute(float min, float max)
        {
        }
    }

    public class MultilineAttribute : Attribute
    {
    }
}
