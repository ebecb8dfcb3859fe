// Stand-in for Unity's UnityEngine: only the members that src/ and example/ call, written from
// those callers. Nothing is drawn; example/ prints a text view instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        public string name;
        internal bool isDestroyed, hasStarted;

        /// <summary>
        /// Unlike Unity, which destroys objects at the end of the frame, this stub removes the
        /// object and calls OnDestroy at once.
        /// </summary>
        public static void Destroy(Object obj) {
            if (obj == null || obj.isDestroyed) {
                return;
            }
            obj.isDestroyed = true;
            if (obj is Component c) {
                c.gameObject.components.Remove(c);
                Loop.Call(c, "OnDestroy");
                return;
            }
            GameObject go = (GameObject)obj;
            (go.parent == null ? Loop.roots : go.parent.children).Remove(go);
            foreach (GameObject g in go.Tree()) {
                g.isDestroyed = true;
                foreach (MonoBehaviour m in g.components.OfType<MonoBehaviour>().Where(m => !m.isDestroyed).ToList()) {
                    Destroy(m);
                }
            }
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) {
            GameObject go = Instantiate(original);
            go.transform.position = position;
            go.transform.rotation = rotation;
            return go;
        }

        /// <summary>
        /// Copies the object with its children and components. Fields and button listeners that
        /// point inside the original are pointed at the copy's counterparts.
        /// </summary>
        public static GameObject Instantiate(GameObject original) {
            // Unlike Unity, which copies only serialized fields and calls Awake on the copy, this
            // stub copies every instance field by reflection and calls no method on the copy.
            Dictionary<object, object> map = new Dictionary<object, object>();
            GameObject copy = Clone(original, null, map);
            copy.name = original.name + "(Clone)";
            foreach (KeyValuePair<object, object> p in map.Where(p => p.Key is Component)) {
                for (Type t = p.Key.GetType(); t != typeof(Component); t = t.BaseType) {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        object v = f.GetValue(p.Key);
                        if (v is UnityEngine.UI.Button.ButtonClickedEvent e) {
                            UnityEngine.UI.Button.ButtonClickedEvent n = new UnityEngine.UI.Button.ButtonClickedEvent();
                            foreach (Action a in e.listeners) {
                                n.AddListener(a.Target != null && map.TryGetValue(a.Target, out object o) ? (Action)Delegate.CreateDelegate(typeof(Action), o, a.Method) : a);
                            }
                            v = n;
                        }
                        f.SetValue(p.Value, v != null && map.TryGetValue(v, out object m) ? m : v);
                    }
                }
            }
            return copy;
        }

        private static GameObject Clone(GameObject original, GameObject parent, Dictionary<object, object> map) {
            GameObject go = new GameObject(original.name);
            map[original] = go;
            if (parent != null) {
                go.transform.SetParent(parent.transform);
            }
            go.activeSelf = original.activeSelf;
            foreach (Component c in original.components) {
                map[c] = c is Transform ? go.transform : go.AddComponent(c.GetType());
            }
            foreach (GameObject child in original.children) {
                Clone(child, go, map);
            }
            return go;
        }
    }

    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        public readonly List<GameObject> children = new List<GameObject>();
        internal GameObject parent;
        public bool activeSelf = true;

        public GameObject(string name, params Type[] components) {
            this.name = name;
            Loop.roots.Add(this);
            // Every object gets a RectTransform here, while a plain GameObject in Unity gets a
            // Transform.
            AddComponent(typeof(RectTransform));
            foreach (Type t in components) {
                AddComponent(t);
            }
        }

        public Transform transform => (Transform)components[0];
        public bool activeInHierarchy => activeSelf && (parent == null || parent.activeInHierarchy);

        /// <summary>
        /// Unlike Unity, setting the flag calls no OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component {
            return (T)AddComponent(typeof(T));
        }

        internal Component AddComponent(Type type) {
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>() {
            return GetComponentsInChildren<T>().FirstOrDefault();
        }

        /// <summary>
        /// This object's components first, then those of its active children, depth first.
        /// </summary>
        public T[] GetComponentsInChildren<T>() {
            return components.OfType<T>().Concat(children.Where(c => c.activeSelf).SelectMany(c => c.GetComponentsInChildren<T>())).ToArray();
        }

        /// <summary>
        /// This object and everything below it, in hierarchy order.
        /// </summary>
        public IEnumerable<GameObject> Tree() {
            return new[] { this }.Concat(children.ToList().SelectMany(c => c.Tree()));
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>() {
            return gameObject.GetComponentInChildren<T>();
        }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class Camera : Behaviour {
        public static Camera main;
    }
    public class Canvas : Behaviour { }
    public class SphereCollider : Component { }
    public class Sprite : Object { }

    public class TextAsset : Object {
        public string text;
    }

    public enum Space { World, Self }

    public class Transform : Component {
        /// <summary>
        /// position and localPosition are separate fields that nothing keeps in step, unlike Unity,
        /// where each is derived from the other and the parent.
        /// </summary>
        public Vector3 position, localPosition, localScale = new Vector3(1, 1, 1);
        public Quaternion rotation;

        /// <summary>
        /// A null parent throws here, while Unity takes null as a move to the root. Unlike Unity,
        /// no position is adjusted.
        /// </summary>
        public void SetParent(Transform parent) {
            (gameObject.parent == null ? Loop.roots : gameObject.parent.children).Remove(gameObject);
            gameObject.parent = parent.gameObject;
            parent.gameObject.children.Add(gameObject);
        }

        public void Rotate(Vector3 eulers, Space space) {
            // The space argument is ignored and the angles simply add, while Unity composes the
            // rotation in the given space.
            rotation.eulerAngles += eulers;
        }

        public void Rotate(float x, float y, float z) {
            rotation.eulerAngles += new Vector3(x, y, z);
        }
    }

    public class RectTransform : Transform {
        public enum Edge { Left, Right, Top, Bottom }
        public Vector2 offsetMin, offsetMax, sizeDelta, anchoredPosition;

        /// <summary>
        /// The body is empty, so the rectangle never changes, unlike Unity.
        /// </summary>
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size) { }
    }

    public struct Vector2 {
        public float x, y;
        public static readonly Vector2 left = new Vector2(-1, 0), up = new Vector2(0, 1), right = new Vector2(1, 0), down = new Vector2(0, -1);

        public Vector2(float x, float y) {
            this.x = x;
            this.y = y;
        }

        public float magnitude => ((Vector3)this).magnitude;

        public static float Angle(Vector2 from, Vector2 to) {
            return Vector3.Angle(from, to);
        }

        public static implicit operator Vector3(Vector2 v) {
            return new Vector3(v.x, v.y, 0);
        }
    }

    public struct Vector3 {
        public float x, y, z;
        public static readonly Vector3 up = new Vector3(0, 1, 0), down = new Vector3(0, -1, 0), left = new Vector3(-1, 0, 0), right = new Vector3(1, 0, 0), forward = new Vector3(0, 0, 1), back = new Vector3(0, 0, -1);

        public Vector3(float x, float y, float z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float k) => new Vector3(a.x * k, a.y * k, a.z * k);
        public static Vector3 operator *(float k, Vector3 a) => a * k;
        public static Vector3 operator /(Vector3 a, float k) => new Vector3(a.x / k, a.y / k, a.z / k);

        public static Vector3 Cross(Vector3 a, Vector3 b) {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        /// <summary>
        /// The angle between two vectors in degrees; 0 when either has no length.
        /// </summary>
        public static float Angle(Vector3 a, Vector3 b) {
            float m = a.magnitude * b.magnitude;
            return m == 0 ? 0 : MathF.Acos(Math.Clamp((a.x * b.x + a.y * b.y + a.z * b.z) / m, -1, 1)) * 180 / MathF.PI;
        }
    }

    public struct Quaternion {
        public Vector3 eulerAngles;
        public static readonly Quaternion identity = new Quaternion();

        public static Quaternion Euler(float x, float y, float z) {
            return new Quaternion { eulerAngles = new Vector3(x, y, z) };
        }
    }

    public struct Color {
        public float a;
        public static readonly Color white = new Color { a = 1 }, clear = new Color();
    }

    public static class Mathf {
        public const float PI = MathF.PI;
    }

    public static class Time {
        /// <summary>
        /// The frame time is fixed at 1/60 of a second, while Unity measures it from each real
        /// frame.
        /// </summary>
        public static float deltaTime = 1 / 60f;
    }

    public static class Input {
        /// <summary>
        /// The mouse movement of the drag under way, set by the host.
        /// </summary>
        public static Vector2 mouse;

        public static float GetAxis(string axis) {
            return axis == "Mouse X" ? mouse.x : axis == "Mouse Y" ? mouse.y : 0;
        }
    }

    public static class Application {
        public static bool quitting;

        /// <summary>
        /// Only sets a flag that the host loop checks, while Unity closes the player.
        /// </summary>
        public static void Quit() {
            quitting = true;
        }
    }

    public static class Resources {
        public static T Load<T>(string name) where T : TextAsset, new() {
            // A missing file throws here, while Unity's Resources.Load returns null.
            return new T { name = name, text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", name + ".txt")) };
        }
    }

    /// <summary>
    /// Ints kept in a file, written by Save and read back by Open.
    /// </summary>
    public static class PlayerPrefs {
        private static Dictionary<string, int> values = new Dictionary<string, int>();
        private static string file;

        public static void Open(string path) {
            file = path;
            values = File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Split(' ')).ToDictionary(l => l[0], l => int.Parse(l[1])) : new Dictionary<string, int>();
        }

        public static int GetInt(string key, int defaultValue = 0) {
            return values.TryGetValue(key, out int v) ? v : defaultValue;
        }

        public static void SetInt(string key, int value) {
            values[key] = value;
        }

        public static bool HasKey(string key) {
            return values.ContainsKey(key);
        }

        public static void DeleteAll() {
            values.Clear();
        }

        public static void Save() {
            File.WriteAllLines(file, values.Select(p => p.Key + " " + p.Value));
        }
    }

    /// <summary>
    /// The host's player loop: the scene's root objects, and one frame of Start, Update and OnGUI
    /// for the MonoBehaviours on objects active in the hierarchy.
    /// </summary>
    public static class Loop {
        public static readonly List<GameObject> roots = new List<GameObject>();

        /// <summary>
        /// Unlike Unity's player loop, this calls no Awake, OnEnable or LateUpdate, and calls OnGUI
        /// once per frame.
        /// </summary>
        public static void Frame() {
            List<MonoBehaviour> all = roots.SelectMany(r => r.Tree()).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (string method in new[] { "Start", "Update", "OnGUI" }) {
                foreach (MonoBehaviour m in all) {
                    if (!m.isDestroyed && m.gameObject.activeInHierarchy && m.hasStarted == (method != "Start")) {
                        m.hasStarted = true;
                        Call(m, method);
                    }
                }
            }
        }

        public static void Call(object target, string method) {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
}
