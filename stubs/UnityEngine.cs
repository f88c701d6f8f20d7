// Stand-in for the Unity engine: plain objects with only the members that the plug-in and the
// example host call. Nothing is rendered; materials, shaders and sprites are named objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Lets <c>if (!obj)</c> and <c>obj ? a : b</c> test whether the object exists.
        /// </summary>
        public static implicit operator bool(Object obj) => obj is not null;

        /// <summary>
        /// Calls a method by name, private too, as the engine calls Awake and Start.
        /// </summary>
        internal static void SendMessageTo(object target, string methodName)
        {
            target.GetType()
                .GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public class MonoBehaviour : Component
    {
    }

    public class Renderer : Component
    {
    }

    public class Shader : Object
    {
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Sprite : Object
    {
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// This object's components first, then its children's in child order. Every object here
        /// is active, so includeInactive changes nothing.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        public void SendMessage(string methodName)
        {
            foreach (var behaviour in components.OfType<MonoBehaviour>())
                SendMessageTo(behaviour, methodName);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            SendMessageTo(instance, "Awake");
            return instance;
        }
    }

    /// <summary>
    /// A bundle read from a plain list of asset names, one a line. Each asset is made on its first
    /// load and the same object is returned after that.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly HashSet<string> assetNames = new HashSet<string>();
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    bundle.assetNames.Add(line);
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            if (!assetNames.Contains(name))
                return null;
            if (!assets.TryGetValue(name, out var asset))
                assets[name] = asset = new T { name = name };
            return (T)asset;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>
    /// The game's own content isn't here: each key gives an asset named by that key.
    /// </summary>
    public static class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) where TObject : Object, new()
        {
            return new AsyncOperationHandle<TObject>(new TObject { name = key.ToString() });
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public readonly struct AsyncOperationHandle<TObject>
    {
        private readonly TObject result;

        public AsyncOperationHandle(TObject result)
        {
            this.result = result;
        }

        public TObject WaitForCompletion() => result;
    }
}
