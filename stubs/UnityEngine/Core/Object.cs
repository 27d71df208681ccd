// Stand-in for Unity's UnityEngine.Object, ScriptableObject and Resources (engine core): instance ids, a
// registry of live objects, Unity's "destroyed object == null" semantics, Destroy deferred to the end of the frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int s_NextId;
        private readonly int _instanceId;
        private string _name = "";
        internal bool Alive = true;
        internal bool DestroyPending;
        internal bool KeepOnLoad;

        public Object()
        {
            _instanceId = ++s_NextId;
            Live.Add(this);
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        public override string ToString() => Alive ? $"{name} ({GetType().FullName})" : "null";
        public override int GetHashCode() => _instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive;

        public static bool operator ==(Object x, Object y)
        {
            if (x is null)
            {
                return y is null || !y.Alive;
            }
            return y is null ? !x.Alive : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !(exists is null) && exists.Alive;

        public static void Destroy(Object obj)
        {
            if (!(obj is null) && obj.Alive)
            {
                obj.MarkForDestroy();
            }
        }

        internal virtual void MarkForDestroy()
        {
            if (!DestroyPending)
            {
                DestroyPending = true;
                EngineHost.PendingDestroys.Add(this);
            }
        }

        /// <summary>Removes the object now (the end-of-frame step of a Destroy).</summary>
        internal virtual void DestroyNow()
        {
            Alive = false;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null && go.transform.parent != null)
            {
                // Unity sends this warning to its log; this stub writes it to standard error
                // instead.
                Console.Error.WriteLine("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            (go ?? target).KeepOnLoad = true;
        }

        // Find*: live objects on active game objects (optionally inactive ones too), in creation order.
        internal static IEnumerable<Object> Scan(Type type, bool includeInactive) =>
            Live.ToArray().Where(o => o.Alive && type.IsInstanceOfType(o) && (includeInactive || o.InActiveScene()));

        internal virtual bool InActiveScene() => true;

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Scan(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Scan(type, false).ToArray();
        public static Object FindObjectOfType(Type type) => Scan(type, false).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity's CreateInstance also calls Awake and OnEnable on the new object; this stub only
        /// runs the constructor, private ones allowed.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Scan(typeof(T), true).Cast<T>().ToArray();
    }
}
