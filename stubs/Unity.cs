// Stand-in for the Unity engine: only the members that the plug-in and its DynamicSkins classes call.
// It keeps objects and their parent/child tree; nothing is rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        /// <summary>
        /// Unlike Unity, which destroys at the end of the frame and takes the children along, this
        /// stub marks the object at once, detaches it, and marks only its own components.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null);
                gameObject.components.ForEach(part => part.destroyed = true);
            }
            if (obj is Component component) component.gameObject.components.Remove(component);
        }

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            // This copies only names and the child tree, with no components, and keeps the root's
            // name. Unity clones every component and adds a (Clone) suffix to the root's name.
            GameObject copy = new GameObject(original.name);
            copy.transform.SetParent(parent, worldPositionStays);
            foreach (Transform child in original.transform.children) Instantiate(child.gameObject, copy.transform, worldPositionStays);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component
        {
            T component = Activator.CreateInstance<T>();
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored here because nothing is ever inactive; Unity skips inactive
        /// children unless the flag is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T instance = Activator.CreateInstance<T>();
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(instance, null);
            return instance;
        }
    }

    public class Shader : Object { }
    public class Material : Object { public Shader shader; }
    public class Sprite : Object { }
    public class Mesh : Object { }
    public class AnimationCurve { }
    public class Renderer : Component { }
    public class SkinnedMeshRenderer : Renderer { public Transform[] bones { get; set; } = new Transform[0]; }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    /// <summary>Reads the placeholder bundle: a text file listing one asset path a line. The art is missing, so
    /// each listed asset is a blank object, created on its first load and the same object on every later one.</summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromStream(Stream stream)
        {
            AssetBundle bundle = new AssetBundle();
            foreach (string line in new StreamReader(stream).ReadToEnd().Split('\n').Select(line => line.Trim()).Where(line => line != ""))
                bundle.assets[line] = null;
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            name = name.Replace('\\', '/');
            string path = assets.Keys.FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileName(key), name, StringComparison.OrdinalIgnoreCase));
            if (path == null) return null;
            if (assets[path] == null)
            {
                assets[path] = Activator.CreateInstance<T>();
                assets[path].name = Path.GetFileNameWithoutExtension(path);
            }
            return (T)assets[path];
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>The game's addressable assets by key; the stand-in's content set-up fills them.</summary>
    public static class Addressables
    {
        internal static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        /// <summary>
        /// This completes at once in the stub, while Addressables loads asynchronously and
        /// WaitForCompletion blocks until the load is done.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
            new AsyncOperationHandle<T>(assets.TryGetValue(key, out Object asset) ? asset as T : null);
    }

    public struct AsyncOperationHandle<T>
    {
        public T Result { get; }
        public AsyncOperationHandle(T result) { Result = result; }
        public T WaitForCompletion() => Result;
    }
}
