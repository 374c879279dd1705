// Stand-in for the Unity engine (with TextMeshPro and Localization) as the plug-in sees it: objects that compare
// equal to null once destroyed, the clock, positions, the asset search and animators. No physics or rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> Live = new();
        private static int _lastId;
        private readonly int _id = ++_lastId;
        private bool _destroyed;

        public Object() => Live.Add(this);
        public Object(string name) : this() => this.name = name;
        public string name { get; set; } = "";
        public int GetInstanceID() => _id;

        public static void Destroy(Object obj)
        {
            obj._destroyed = true;
            Live.Remove(obj);
        }
        internal static IEnumerable<Object> All => Live;

        public static bool operator ==(Object a, Object b)
        {
            var aNull = a is null || a._destroyed;
            var bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override string ToString() => name;
    }

    public class Transform : Object
    {
        public Vector3 position { get; set; }
    }

    public class Component : Object
    {
        public Transform transform { get; } = new();
    }

    public class MonoBehaviour : Component { }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public static class Time
    {
        // Seconds since the game started, and since the current game was loaded; the host moves both.
        public static float time { get; set; }
        public static float timeSinceLevelLoad { get; set; }
        public static float deltaTime { get; set; }
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
            => new(Object.All.Where(type.Managed.IsInstanceOfType).ToArray());
    }

    // Imported by the plug-in under the name Debug; it writes nothing through it.
    public static class Debug { }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
    }

    // An animator's layers, each in one state (by full path hash) or in a transition to another; its playback speed.
    public class Animator : Component
    {
        private readonly string[] _layers;
        private readonly int[] _current, _next;

        public Animator(params string[] layers)
        {
            _layers = layers;
            _current = new int[layers.Length];
            _next = new int[layers.Length];
        }
        public float speed { get; set; } = 1f;

        // A stable hash of the name (FNV-1a over its UTF-8 bytes).
        public static int StringToHash(string name)
        {
            var hash = 2166136261u;
            foreach (var b in Encoding.UTF8.GetBytes(name)) hash = (hash ^ b) * 16777619u;
            return (int)hash;
        }
        public int GetLayerIndex(string layerName) => Array.IndexOf(_layers, layerName);
        public bool IsInTransition(int layer) => _next[layer] != 0;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new() { fullPathHash = _current[layer] };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => new() { fullPathHash = _next[layer] };

        // Switches the layer to the state at once.
        public void Play(string fullPath, int layer)
        {
            _current[layer] = StringToHash(fullPath);
            _next[layer] = 0;
        }
        // Starts a transition to the state; it ends with the next Play.
        public void CrossFade(string fullPath, int layer) => _next[layer] = StringToHash(fullPath);
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Component
    {
        public string text { get; set; } = "";
    }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public string Code;
    }

    public class Locale
    {
        public Locale(string code) => Identifier = new LocaleIdentifier { Code = code };
        public LocaleIdentifier Identifier { get; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        // The game's language, as the player picked it.
        public static Locale SelectedLocale { get; set; }
    }
}
