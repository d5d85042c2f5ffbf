// Stand-in for the Unity engine's core: objects, components, transforms, behaviours and the frame loop.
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

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>
        /// Destruction happens immediately here, whereas Unity waits until the end of the current
        /// frame. The object tests false as soon as this returns.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o)
                return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray())
                    Destroy(child.gameObject);
                // As in Unity, an object's components are all still there while their OnDestroy messages run.
                foreach (Component c in go.components.ToArray())
                    Time.Send(c, "OnDestroy");
                foreach (Component c in go.components)
                    c.destroyed = true;
                go.components.Clear();
                go.destroyed = true;
                go.transform.parent = null;
                GameObject.all.Remove(go);
            }
            else if (o is Component c)
            {
                c.destroyed = true;
                c.gameObject.components.Remove(c);
                Time.Send(c, "OnDestroy");
            }
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject clone = Instantiate(original);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            return clone;
        }

        /// <summary>
        /// Unity copies every serialized field and runs Awake on an active clone at once. This stub
        /// copies only public or SerializeField fields holding objects, strings or value types, so
        /// lists are not copied, and Awake waits for the next Time.Frame.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = Copy(original, null, map);
            clone.name = original.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.Where(p => p.Key is Component && !(p.Key is Transform)).ToArray())
                for (Type t = pair.Key.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value = f.GetValue(pair.Key);
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && (value is Object || value is string || value is ValueType))
                            f.SetValue(pair.Value, value is Object o && map.TryGetValue(o, out Object mapped) ? mapped : value);
                    }
            return clone;
        }

        static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(original.name) { tag = original.tag, activeSelf = original.activeSelf };
            Transform from = original.transform, to = go.transform;
            (to.parent, to.localPosition, to.localRotation, to.localScale) = (parent, from.localPosition, from.localRotation, from.localScale);
            map[original] = go;
            map[from] = to;
            foreach (Component c in original.components.Where(c => !(c is Transform)))
                map[c] = go.Attach((Component)Activator.CreateInstance(c.GetType()));
            foreach (Transform child in from.children)
                Copy(child.gameObject, to, map);
            return go;
        }
    }

    public class GameObject : Object
    {
        public static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string tag = "Untagged";
        public bool activeSelf { get; internal set; } = true;
        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            all.Add(this);
        }

        /// <summary>
        /// Only the flag changes. Unity would also send OnEnable or OnDisable, which this stub
        /// never does.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public static GameObject Find(string name) => all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        internal static T[] Live<T>() => all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>) && f.GetValue(c) == null)
                    f.SetValue(c, Activator.CreateInstance(f.FieldType));
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Transform parent
        {
            get => parentTransform;
            // The local values are kept, so the world position can shift. Unity's parent setter
            // keeps the world position instead.
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public void LookAt(Vector3 target) => forward = target - position;
        public void Rotate(float x, float y, float z) => rotation *= Quaternion.Euler(x, y, z);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
        internal readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        public void StartCoroutine(IEnumerator routine)
        {
            if (Step(routine))
                coroutines.Add(routine);
        }

        // As in Unity, a coroutine that throws is logged and stopped.
        internal static bool Step(IEnumerator routine)
        {
            try
            {
                return routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                return false;
            }
        }
    }

    public static class Time
    {
        public static float deltaTime, unscaledDeltaTime;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // One frame of the engine's loop; the start calls it with the frame's seconds.
        public static void Frame(float seconds)
        {
            deltaTime = unscaledDeltaTime = seconds;
            foreach (MonoBehaviour b in Live(false).Where(b => !b.awake))
            {
                b.awake = true;
                Send(b, "Awake");
            }
            foreach (MonoBehaviour b in Live(true).Where(b => !b.started))
            {
                b.started = true;
                Send(b, "Start");
            }
            Each("FixedUpdate");
            Physics.Step(seconds);
            Each("Update");
            // The value a coroutine yields is ignored, so one that yields WaitForSeconds resumes
            // on the next frame, unlike in Unity.
            foreach (MonoBehaviour b in Live(false))
                foreach (IEnumerator routine in b.coroutines.ToArray())
                    if (!MonoBehaviour.Step(routine))
                        b.coroutines.Remove(routine);
            Each("LateUpdate");
            Input.EndFrame();
        }

        static IEnumerable<MonoBehaviour> Live(bool enabledOnly) => GameObject.Live<MonoBehaviour>().Where(b => !enabledOnly || b.enabled);

        static void Each(string message)
        {
            foreach (MonoBehaviour b in Live(true).Where(b => b.started))
                if (b && b.enabled && b.gameObject.activeInHierarchy)
                    Send(b, message);
        }

        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public class RequireComponent : Attribute
    {
        public RequireComponent(Type type) { }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Application
    {
        public static bool hasQuit;
        public static string version => typeof(Application).Assembly.GetName().Version.ToString(3);
        /// <summary>
        /// Unity closes the player, but this stub only sets hasQuit.
        /// </summary>
        public static void Quit() => hasQuit = true;
    }
}
