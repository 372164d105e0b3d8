// Stand-in for Unity's engine core (an engine that can't be had here): objects, game objects,
// components and a transform hierarchy with real state, nothing drawn. Engine is the stand-in's
// own: Step runs one frame and Reset clears the scene, for the example and the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        private string ownName;

        public virtual string name { get => ownName; set => ownName = value; }
        public HideFlags hideFlags { get; set; }

        /// <summary>As in Unity, the object goes at the end of the frame.</summary>
        public static void Destroy(Object o)
        {
            if (!ReferenceEquals(o, null)) Engine.Doomed.Add(o);
        }

        /// <summary>
        /// This does nothing here, because there are no scenes to unload. In Unity it moves the
        /// object into the DontDestroyOnLoad scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b) => Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public int layer;
        public Transform transform { get; }
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = Attach(new Transform());
            Engine.Objects.Add(this);
        }

        private T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = Attach(new T());
            if (c is Behaviour b && activeInHierarchy)
            {
                b.Call("Awake");
                if (b.enabled) b.Call("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            !includeInactive && !activeInHierarchy ? new T[0]
            : components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        /// <summary>
        /// This only sets the flag. Unity also calls OnEnable or OnDisable on the object's
        /// behaviours here, and Awake on the first activation; this stub calls none of them.
        /// </summary>
        public void SetActive(bool value) => active = value;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (gameObject.activeInHierarchy) Call(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => on && !destroyed && gameObject.activeInHierarchy;

        /// <summary>Calls a message method such as Update, public or not, as Unity does; an
        /// exception is logged and the frame goes on.</summary>
        internal void Call(string message)
        {
            try
            {
                GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("[Error  :  Unity] " + e.InnerException);
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }

        /// <summary>Keeps the local values, as every caller here asks (worldPositionStays false).</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            // worldPositionStays is ignored, so the local values always stay as they are. In
            // Unity, true recomputes the local position, rotation and scale so the world ones stay
            // the same.
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var own = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? own : parent.localToWorldMatrix * own;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> Doomed = new List<Object>();

        /// <summary>Every live component of a type, on any object.</summary>
        public static IEnumerable<T> Live<T>() => Objects.SelectMany(o => o.components).OfType<T>().ToList();

        /// <summary>One frame: input, Update, LateUpdate, rendering of the enabled cameras,
        /// OnGUI, then the objects destroyed during it go.</summary>
        public static void Step(float deltaTime = 1f / 60)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            InputSystem.Keyboard.current.NextFrame();
            // Start and FixedUpdate are never sent. Unity calls Start once on each enabled
            // behaviour before its first Update.
            Send("Update");
            Send("LateUpdate");
            Rendering.RenderPipelineManager.Render(Live<Camera>().Where(c => c.isActiveAndEnabled).ToList());
            GUI.Drawn.Clear();
            Send("OnGUI");
            Flush();
        }

        /// <summary>Destroys every object, clears the render events and restarts the clock.</summary>
        public static void Reset()
        {
            Doomed.AddRange(Objects);
            Flush();
            Rendering.RenderPipelineManager.Clear();
            GUI.Drawn.Clear();
            Time.time = 0;
        }

        private static void Send(string message)
        {
            foreach (var b in Live<Behaviour>())
                if (b.isActiveAndEnabled) b.Call(message);
        }

        private static void Flush()
        {
            while (Doomed.Count > 0)
            {
                var o = Doomed[0];
                Doomed.RemoveAt(0);
                if (o.destroyed) continue;
                if (o is GameObject go)
                {
                    Doomed.InsertRange(0, go.components.Where(c => !(c is Transform)));
                    Doomed.InsertRange(0, go.transform.children.Select(t => t.gameObject));
                    go.transform.SetParent(null, false);
                    Objects.Remove(go);
                }
                else if (o is Component c)
                {
                    if (c is Behaviour b)
                    {
                        if (b.isActiveAndEnabled) b.Call("OnDisable");
                        b.Call("OnDestroy");
                    }
                    c.gameObject.components.Remove(c);
                }
                o.destroyed = true;
            }
        }
    }
}
