// Stand-in for the Unity engine: only the members that src/ and the example call.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public record struct Vector2(float x, float y) {
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public record struct Vector3(float x, float y, float z) {
        public static Vector3 one => new Vector3(1, 1, 1);
    }

    public record struct Rect(float width, float height);

    public record struct Color(float r, float g, float b) {
        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
        public static Color white => new Color(1, 1, 1);
    }

    public static class Mathf {
        public static float Abs(float f) => System.Math.Abs(f);
        public static float Log(float f) => (float)System.Math.Log(f);
    }

    public static class Random {
        private static System.Random random = new System.Random();
        public static int Range(int min, int max) => random.Next(min, max);
    }

    public static class Time {
        public static float deltaTime { get; internal set; }
    }

    public enum RuntimePlatform { LinuxPlayer, Android }

    public static class Application {
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        // 是否已请求退出
        public static bool quitAsked { get; private set; }
        /// <summary>
        /// In this stub Quit only records the request, which the program loop and a test read; in
        /// Unity it closes the running player.
        /// </summary>
        public static void Quit() { quitAsked = true; }
    }

    public enum KeyCode { Escape }

    public static class Input {
        public static bool GetKeyDown(KeyCode key) => Engine.pressed.Contains(key);
    }

    public class Object {
        public static T Instantiate<T>(T original) where T : Component {
            GameObject copy = original.gameObject.copy();
            copy.name += "(Clone)";
            return (T)copy.components[original.gameObject.components.IndexOf(original)];
        }

        internal Object clone() => (Object)MemberwiseClone();
    }

    public class GameObject : Object {
        internal List<Component> components = new List<Component>();
        public string name;
        public bool activeSelf { get; private set; } = true;
        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Transform transform => (Transform)components[0];

        public GameObject(string name) {
            this.name = name;
            // Every object gets a RectTransform here, unlike Unity, where new GameObject gets a
            // plain Transform.
            AddComponent<RectTransform>();
        }

        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component, new() => (T)attach(new T());

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        private Component attach(Component c) {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour m) {
                m.started = false;
                Engine.behaviours.Add(m);
            }
            return c;
        }

        // 复制自身、组件和子物体
        internal GameObject copy() {
            GameObject g = (GameObject)clone();
            g.components = new List<Component>();
            foreach (Component c in components) {
                g.attach((Component)c.clone());
            }
            g.transform.children = new List<Transform>();
            g.transform.parent = null;
            foreach (Transform child in transform.children) {
                child.gameObject.copy().transform.SetParent(g.transform);
            }
            return g;
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component {
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; internal set; }
        public int childCount => children.Count;

        public void SetParent(Transform p) {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public Transform GetChild(int index) => children[index];

        public Transform Find(string path) {
            Transform t = this;
            foreach (string name in path.Split('/')) {
                t = t?.children.Find(c => c.gameObject.name == name);
            }
            return t;
        }

        public void Translate(float x, float y, float z) {
            localPosition = new Vector3(localPosition.x + x, localPosition.y + y, localPosition.z + z);
        }
    }

    public class RectTransform : Transform {
        public Vector2 sizeDelta { get; set; }
        public Rect rect => new Rect(sizeDelta.x, sizeDelta.y);
    }

    public class Coroutine {
        internal IEnumerator routine;
        internal double resumeAt;
    }

    public class WaitForSeconds {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Component {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) {
            Coroutine c = new Coroutine { routine = routine };
            Engine.coroutines.Add(c);
            Engine.resume(c);
            return c;
        }

        public void StopCoroutine(Coroutine c) { Engine.coroutines.Remove(c); }

        public void Invoke(string methodName, float time) {
            Engine.invokes.Add((this, methodName, Engine.now + time));
        }
    }

    // 引擎自身：逐帧调用脚本、协程和延时调用
    public static class Engine {
        internal static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static List<Coroutine> coroutines = new List<Coroutine>();
        internal static List<(MonoBehaviour target, string name, double at)> invokes = new List<(MonoBehaviour, string, double)>();
        internal static HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        internal static double now;
        // 浮点误差容忍
        private const double EPSILON = 1e-6;

        public static void PressKey(KeyCode key) { pressed.Add(key); }

        public static void Frame(float deltaTime) {
            Time.deltaTime = deltaTime;
            now += deltaTime;
            MonoBehaviour[] shown = behaviours.Where(m => m.gameObject.activeInHierarchy).ToArray();
            foreach (MonoBehaviour m in shown.Where(m => !m.started)) {
                m.started = true;
                call(m, "Start");
            }
            foreach (MonoBehaviour m in shown) {
                call(m, "Update");
            }
            // Coroutines run here whether or not their object is active, unlike Unity, which stops
            // an object's coroutines when that object is deactivated.
            foreach (Coroutine c in coroutines.ToArray()) {
                if (c.resumeAt <= now + EPSILON && coroutines.Contains(c)) {
                    resume(c);
                }
            }
            foreach (var i in invokes.Where(i => i.at <= now + EPSILON).ToArray()) {
                invokes.Remove(i);
                call(i.target, i.name);
            }
            pressed.Clear();
        }

        // 运行到下一个 yield
        internal static void resume(Coroutine c) {
            if (!c.routine.MoveNext()) {
                coroutines.Remove(c);
                return;
            }
            // Any yield other than WaitForSeconds sets resumeAt to now, so a coroutine started
            // inside Start or Update is resumed again in the same Frame, unlike Unity, which waits
            // for the next frame.
            c.resumeAt = now + (c.routine.Current is WaitForSeconds w ? w.seconds : 0);
        }

        private static void call(MonoBehaviour m, string name) {
            m.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(m, null);
        }
    }
}

namespace UnityEngine.Events {
    public delegate void UnityAction();

    public class UnityEvent {
        private UnityAction calls;
        public void AddListener(UnityAction call) { calls += call; }
        public void Invoke() { calls?.Invoke(); }
    }
}

namespace UnityEngine.UI {
    using UnityEngine.Events;

    public class Text : Component {
        public string text;
    }

    public class Image : Component {
        public Color color = Color.white;
    }

    public class Button : Component {
        public UnityEvent onClick = new UnityEvent();
    }
}

namespace UnityEngine.EventSystems {
    public class PointerEventData {
        public Vector2 pressPosition;
        public Vector2 position;
    }

    public interface IBeginDragHandler {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler {
        void OnEndDrag(PointerEventData eventData);
    }
}
