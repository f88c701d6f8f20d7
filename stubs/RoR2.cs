// Stand-in for the game's own classes (RoR2): the body catalog, skins and the language table,
// with only the members that the plug-in and the example host call.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    /// <summary>
    /// Runs callbacks once a resource is ready: at once when it already is.
    /// </summary>
    public class ResourceAvailability
    {
        private Action onAvailable;
        private bool available;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
                callback();
            else
                onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public enum BodyIndex
    {
        None = -1
    }

    public static class BodyCatalog
    {
        public static ResourceAvailability availability = new ResourceAvailability();

        /// <summary>
        /// Each body's skins, by body index.
        /// </summary>
        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();

        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        /// <summary>
        /// Called by the host as the game fills its catalog: each body's entry in skins is its
        /// model's ModelSkinController.skins.
        /// </summary>
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = Array.ConvertAll(bodyPrefabs, prefab =>
            {
                var model = prefab.GetComponent<ModelLocator>()?.modelTransform?.gameObject;
                return model?.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>();
            });
        }

        public static GameObject FindBodyPrefab(string bodyName) => Array.Find(bodyPrefabs, prefab => prefab.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        /// <summary>
        /// Works on the skin's fields, as the game's does, so it throws on a skin whose fields
        /// are not set yet. Private, as the game's is.
        /// </summary>
        private void Awake()
        {
            rendererInfos = (CharacterModel.RendererInfo[])rendererInfos.Clone();
        }

        public struct GameObjectActivation
        {
        }

        public struct MeshReplacement
        {
        }

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }
    }

    public class Language
    {
        private readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        /// <summary>
        /// Starts the string table afresh. Not inlined, so that a hook on it holds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings()
        {
            stringsByToken.Clear();
        }

        public void SetStringByToken(string token, string localizedString) => stringsByToken[token] = localizedString;

        public string GetLocalizedStringByToken(string token) => stringsByToken.TryGetValue(token, out var text) ? text : token;
    }
}
