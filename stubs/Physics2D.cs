// Stand-in for the Unity engine's 2D triggers (UnityEngine): Collider2D and BoxCollider2D as boxes
// without rotation, and the per-frame step that sends OnTriggerEnter2D and OnTriggerExit2D.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        internal int id;
        static int lastId;

        public bool isTrigger { get; set; }

        internal override void Attach()
        {
            id = ++lastId;
            Physics2D.colliders.Add(this);
        }

        /// <summary>Disabling a collider is an exit for what it touched.</summary>
        internal override void EnabledChanged()
        {
            if (!enabled)
            {
                Physics2D.Drop(this);
            }
        }

        internal virtual Bounds WorldBox => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 offset { get; set; }
        public Vector2 size { get; set; } = Vector2.one;

        internal override Bounds WorldBox
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                Vector3 center = transform.position + Vector3.Scale(offset, scale);
                return new Bounds(center, new Vector3(Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y), 0));
            }
        }
    }

    /// <summary>Each frame: enabled colliders of active objects that overlap, at least one a trigger, are in contact.</summary>
    internal static class Physics2D
    {
        internal static readonly List<Collider2D> colliders = new List<Collider2D>();
        internal static Dictionary<long, (Collider2D a, Collider2D b)> contacts = new Dictionary<long, (Collider2D, Collider2D)>();
        static Dictionary<long, (Collider2D a, Collider2D b)> touching = new Dictionary<long, (Collider2D, Collider2D)>();
        static readonly List<(Collider2D c, Bounds box)> live = new List<(Collider2D, Bounds)>();

        static long Key(Collider2D a, Collider2D b) => a.id < b.id ? ((long)a.id << 32) | (uint)b.id : ((long)b.id << 32) | (uint)a.id;

        /// <summary>
        /// Runs once per Host.Step, before Update, rather than on Unity's fixed physics timestep.
        /// Only enter and exit messages are produced, never OnTriggerStay2D.
        /// </summary>
        internal static void Step()
        {
            live.Clear();
            foreach (Collider2D c in colliders)
            {
                if (!c.destroyed && c.enabled && c.gameObject.activeInHierarchy)
                {
                    live.Add((c, c.WorldBox));
                }
            }
            touching.Clear();
            for (int i = 0; i < live.Count; i++)
            {
                for (int j = i + 1; j < live.Count; j++)
                {
                    (Collider2D a, Bounds p) = live[i];
                    (Collider2D b, Bounds q) = live[j];
                    // Unity sends trigger messages only when at least one side has a Rigidbody2D;
                    // here any two overlapping colliders qualify, and no layer check is made.
                    if ((a.isTrigger || b.isTrigger) && !ReferenceEquals(a.gameObject, b.gameObject)
                        && p.min.x < q.max.x && q.min.x < p.max.x && p.min.y < q.max.y && q.min.y < p.max.y)
                    {
                        touching[Key(a, b)] = (a, b);
                    }
                }
            }
            var entered = new List<(Collider2D, Collider2D)>();
            foreach (KeyValuePair<long, (Collider2D a, Collider2D b)> pair in touching)
            {
                if (!contacts.Remove(pair.Key))
                {
                    entered.Add(pair.Value);
                }
            }
            (contacts, touching) = (touching, contacts);
            Send(new List<(Collider2D, Collider2D)>(touching.Values), false);
            Send(entered, true);
        }

        /// <summary>Ends the contacts of a collider that was disabled, deactivated or destroyed, with exit messages.</summary>
        internal static void Drop(Collider2D c)
        {
            var ended = new List<(Collider2D, Collider2D)>();
            foreach (KeyValuePair<long, (Collider2D a, Collider2D b)> pair in contacts)
            {
                if (ReferenceEquals(pair.Value.a, c) || ReferenceEquals(pair.Value.b, c))
                {
                    ended.Add(pair.Value);
                }
            }
            foreach ((Collider2D a, Collider2D b) in ended)
            {
                contacts.Remove(Key(a, b));
            }
            Send(ended, false);
        }

        /// <summary>Each side's message goes to every MonoBehaviour on its object, disabled ones too.</summary>
        static void Send(List<(Collider2D, Collider2D)> pairs, bool enter)
        {
            foreach ((Collider2D a, Collider2D b) in pairs)
            {
                Send(a, b, enter);
                Send(b, a, enter);
            }
        }

        static void Send(Collider2D receiver, Collider2D other, bool enter)
        {
            if (receiver.destroyed)
            {
                return;
            }
            var args = new object[] { other };
            foreach (Component c in receiver.gameObject.components.ToArray())
            {
                MethodInfo m = c is MonoBehaviour mb ? (enter ? mb.messages.triggerEnter : mb.messages.triggerExit) : null;
                if (m != null && !c.destroyed)
                {
                    Engine.Invoke(m, c, args);
                }
            }
        }
    }
}
