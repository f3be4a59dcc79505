// Stand-in for the Unity engine, which is not on these machines. It holds only the UnityEngine
// members that the project's scripts call, each doing the plain thing Unity does. It renders
// nothing: the GUI calls are recorded so that the scene player can print what they drew.
// The frame loop itself is in ScenePlayer.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = string.Empty;
        internal bool mDestroyed;

        public static void Destroy(Object obj)
        {
            if ((object)obj != null && !Scene.pendingDestroys.Contains(obj))
                Scene.pendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if ((object)obj != null)
                obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            mDestroyed = true;
        }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.mDestroyed;
            bool bNull = (object)b == null || b.mDestroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return obj != null;
        }

        /// <summary>
        /// Equals is plain reference equality here, so a destroyed object does not Equals null;
        /// Unity's Equals goes through the same destroyed check as ==.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.objects.Add(this);
        }

        public static GameObject Find(string name)
        {
            // Matches only an exact name among live objects; Unity also skips inactive objects and
            // treats a name with slashes as a path.
            return Scene.objects.FirstOrDefault(o => !o.mDestroyed && o.name == name);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            // The name is copied once, so renaming the GameObject later leaves its components'
            // names as they were; in Unity a component's name is always its GameObject's.
            component.name = name;
            components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                Scene.behaviours.Add(behaviour);
                Scene.pendingStarts.Add(behaviour);
                // Only Awake is sent here; Unity sends OnEnable right after it.
                behaviour.SendMessage("Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault(c => !c.mDestroyed);
        }

        public T[] GetComponents<T>() where T : Component
        {
            return components.OfType<T>().Where(c => !c.mDestroyed).ToArray();
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.DestroyNow();
            foreach (Component component in components.ToArray())
                component.DestroyNow();
            base.DestroyNow();
            Scene.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>() where T : Component
        {
            return gameObject.GetComponents<T>();
        }

        internal override void DestroyNow()
        {
            if (mDestroyed)
                return;
            MonoBehaviour behaviour = this as MonoBehaviour;
            if (behaviour != null)
            {
                behaviour.SendMessage("OnDestroy");
                Scene.behaviours.Remove(behaviour);
                Scene.invokes.RemoveAll(i => i.target == behaviour);
            }
            base.DestroyNow();
            gameObject.components.Remove(this);
        }
    }

    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> mMessages = new Dictionary<(Type, string), MethodInfo>();

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            Scene.invokes.Add(new Scene.Invoke { target = this, method = methodName, next = Time.time + time, rate = repeatRate });
        }

        // Calls a message method such as Start or OnGUI by name, private or inherited, as Unity does.
        internal void SendMessage(string methodName)
        {
            MethodInfo method;
            if (!mMessages.TryGetValue((GetType(), methodName), out method))
            {
                for (Type t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                mMessages[(GetType(), methodName)] = method;
            }
            // The method is called on this one behaviour only, whereas Unity's SendMessage reaches
            // every behaviour on the GameObject; an exception it throws is printed to standard
            // output and the frame goes on.
            if (method != null)
            {
                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.Log(GetType().Name + "." + methodName + ": " + e.InnerException);
                }
            }
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 forward = new Vector3(0, 0, 1);
        public Vector3 right = new Vector3(1, 0, 0);
        private Transform mParent;
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Position is not relative to the parent, so children do not move with it as they do in
        /// Unity.
        /// </summary>
        public Transform parent
        {
            get { return mParent; }
            set
            {
                if ((object)mParent != null)
                    mParent.children.Remove(this);
                mParent = value;
                if ((object)mParent != null)
                    mParent.children.Add(this);
            }
        }

        public void LookAt(Vector3 target)
        {
            Vector3 direction = target - position;
            if (direction.magnitude == 0)
                return;
            forward = direction.normalized;
            right = Vector3.Cross(new Vector3(0, 1, 0), forward).normalized;
            if (right.magnitude == 0)
                right = new Vector3(1, 0, 0);
        }
    }

    public class Camera : Component
    {
        internal static readonly List<Camera> all = new List<Camera>();

        public float orthographicSize = 5;
        public bool isOrthoGraphic;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f);
        public RenderTexture targetTexture;

        public Camera()
        {
            all.Add(this);
        }

        public static Camera main
        {
            // Found by the GameObject's name, not by the MainCamera tag as in Unity.
            get { return all.FirstOrDefault(c => !c.mDestroyed && c.gameObject.name == "Main Camera"); }
        }

        /// <summary>
        /// Draws nothing, so a target texture is never filled.
        /// </summary>
        public void Render()
        {
        }
    }

    public class TextMesh : Component
    {
        public string text = string.Empty;
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Component
    {
        public AudioClip clip;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true until Stop, not only until the clip ends as in Unity.
        /// </summary>
        public void Play()
        {
            if (clip != null)
                isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }

    public class Texture : Object
    {
        public int width;
        public int height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
        }

        public void Apply()
        {
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class Resources
    {
        // Gives a blank clip named after the resource when a file of that name, with any extension,
        // is in Assets/Resources of the app folder; else null, as Unity does.
        public static Object Load(string path)
        {
            string folder = Path.Combine(Application.dataPath, "Resources");
            if (!Directory.Exists(folder) || Directory.GetFiles(folder, path + ".*").Length == 0)
                return null;
            return new AudioClip { name = path };
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public void Normalize()
        {
            float length = (float)Math.Sqrt(x * x + y * y);
            // A zero vector is left as it is; Unity sets a vector too short to normalize to zero.
            if (length > 0)
            {
                x /= length;
                y /= length;
            }
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        internal float magnitude
        {
            get { return (float)Math.Sqrt(x * x + y * y + z * z); }
        }

        internal Vector3 normalized
        {
            get { float m = magnitude; return m > 0 ? this / m : this; }
        }

        internal static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator /(Vector3 a, float d)
        {
            return new Vector3(a.x / d, a.y / d, a.z / d);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "(x:{0}, y:{1}, width:{2}, height:{3})", x, y, width, height);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1, 1, 1); } }
        public static Color green { get { return new Color(0, 1, 0); } }
        public static Color blue { get { return new Color(0, 0, 1); } }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)Math.PI / 180f;

        public static float Sin(float f)
        {
            return (float)Math.Sin(f);
        }

        public static float Cos(float f)
        {
            return (float)Math.Cos(f);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        /// <summary>
        /// Only these keys exist, and their numbers differ from Unity's, where Tab is 9.
        /// </summary>
        None, Tab, LeftShift, UpArrow, DownArrow, I, O, P
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        internal static readonly bool[] buttonHeld = new bool[3];
        internal static readonly bool[] buttonDown = new bool[3];
        internal static float scroll;

        public static Vector3 mousePosition { get; internal set; }

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return up.Contains(key); }
        public static bool GetMouseButton(int button) { return buttonHeld[button]; }
        public static bool GetMouseButtonDown(int button) { return buttonDown[button]; }

        public static float GetAxis(string axisName)
        {
            // Every other axis reads 0; Unity throws ArgumentException for an axis that is not set
            // up.
            return axisName == "Mouse ScrollWheel" ? scroll : 0;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1024 by 768 screen, whatever the window, where Unity reports the real size.
        /// </summary>
        public static int width { get { return 1024; } }
        public static int height { get { return 768; } }
    }

    public enum EventType
    {
        MouseDown, MouseUp, Repaint
    }

    public class Event
    {
        public static Event current = new Event();

        public EventType type = EventType.Repaint;
        public Vector2 mousePosition;
    }

    public static class Application
    {
        public static string dataPath = string.Empty;
        public static bool isEditor;
        public static int targetFrameRate = -1;
        public static bool runInBackground;
        public static string absoluteURL = string.Empty;
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    // Kept in PlayerPrefs.txt in the working folder, one key=value a line.
    public static class PlayerPrefs
    {
        /// <summary>
        /// All types share one string table, so GetInt of a key set with SetFloat fails to parse
        /// and gives the default, and GetString of any set key gives its text; Unity keeps types
        /// apart and gives the default for another type.
        /// </summary>
        private static readonly Dictionary<string, string> mValues = new Dictionary<string, string>();

        internal static void Load(string path)
        {
            mValues.Clear();
            if (!File.Exists(path))
                return;
            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                if (split > 0)
                    mValues[line.Substring(0, split)] = line.Substring(split + 1);
            }
        }

        internal static void Save(string path)
        {
            File.WriteAllLines(path, mValues.Select(v => v.Key + "=" + v.Value));
        }

        public static string GetString(string key, string defaultValue = "")
        {
            string value;
            return mValues.TryGetValue(key, out value) ? value : defaultValue;
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            int value;
            return int.TryParse(GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue = 0)
        {
            float value;
            return float.TryParse(GetString(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static void SetString(string key, string value) { mValues[key] = value; }
        public static void SetInt(string key, int value) { mValues[key] = value.ToString(CultureInfo.InvariantCulture); }
        public static void SetFloat(string key, float value) { mValues[key] = value.ToString("R", CultureInfo.InvariantCulture); }
        public static void DeleteKey(string key) { mValues.Remove(key); }
    }

    public class GUIStyle
    {
    }

    public class GUISkin
    {
        public GUIStyle window = new GUIStyle();
    }

    public class GUILayoutOption
    {
    }

    public static class GUI
    {
        public static int depth;
        public static Color contentColor = Color.white;
        public static GUISkin skin = new GUISkin();

        public static bool Button(Rect position, string text)
        {
            return Scene.Clicked("button", text, position);
        }

        public static void Box(Rect position, string text)
        {
            Scene.Draw("box \"" + text + "\" " + position);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            Scene.Draw("texture " + position);
        }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect)
        {
            Scene.indent++;
        }

        public static void BeginArea(Rect screenRect, string text, GUIStyle style)
        {
            Scene.Draw("window \"" + text + "\" " + screenRect);
            Scene.indent++;
        }

        public static void EndArea()
        {
            Scene.indent--;
        }

        public static void BeginVertical() { }
        public static void EndVertical() { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            Scene.Draw("label \"" + text + "\"" + (GUI.contentColor.Equals(Color.white) ? string.Empty : " " + GUI.contentColor));
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return Scene.Clicked("button", text, null);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            bool clicked = Scene.Clicked("toggle", text + (value ? " [on]" : " [off]"), null, text);
            return clicked ? !value : value;
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            int number = ++Scene.fieldCount;
            if (Scene.pendingFieldNumber == number)
            {
                text = Scene.pendingFieldText;
                Scene.pendingFieldNumber = 0;
            }
            Scene.Draw("field " + number + " \"" + text + "\"");
            return text;
        }
    }

    // The scene's objects and the state of the current frame, shared by the stand-in and the
    // scene player.
    internal static class Scene
    {
        internal class Invoke
        {
            public MonoBehaviour target;
            public string method;
            public float next;
            public float rate;
        }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> pendingStarts = new List<MonoBehaviour>();
        internal static readonly List<Invoke> invokes = new List<Invoke>();
        internal static readonly List<Object> pendingDestroys = new List<Object>();

        internal static List<string> drawn = new List<string>();
        internal static int indent;
        internal static int fieldCount;
        internal static string pendingClickText;
        internal static int pendingClickNumber;
        internal static int clickCount;
        internal static int pendingFieldNumber;
        internal static string pendingFieldText;

        internal static void Draw(string line)
        {
            drawn.Add(new string(' ', 2 * Math.Max(indent, 0)) + line);
        }

        // Draws a button or toggle, and fires it when it is the (Nth) one with the clicked text.
        internal static bool Clicked(string kind, string shown, Rect? position, string text = null)
        {
            text = text ?? shown;
            Draw(kind + " \"" + shown + "\"" + (position.HasValue ? " " + position.Value : string.Empty));
            // Buttons fire by text, not mouse position: only buttons whose text matches count, so
            // for click OK 2 the first OK counts 1, the second counts 2 and returns true once.
            if (pendingClickText != text || ++clickCount != pendingClickNumber)
                return false;
            pendingClickText = null;
            return true;
        }
    }
}
