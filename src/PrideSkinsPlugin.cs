/*
 * Adds four extra character skins at load time, using materials and icons from an asset bundle
 * embedded in the assembly. Start loads the bundle into a shared static field and hooks the game's
 * string loading so the skins' name tokens resolve. It then swaps the shader on the bundle
 * materials for one loaded through Addressables, and defers skin creation until the body catalog
 * is available. When the catalog is ready, BodyCatalogInit stubs out SkinDef.Awake, runs one
 * builder per skin, and removes the stub again. Each builder checks its own config switch, walks
 * from body prefab to model to skin controller, fills in a new SkinDef and appends it to both the
 * controller and the catalog's skin table, logging and giving up on any failure.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using Object = System.Object;

namespace PrideSkins
{
    /// <summary>
    /// BepInEx loads this MonoBehaviour as the plugin, and Unity calls its Start once; all setup
    /// happens there.
    /// </summary>
    [BepInPlugin("com.Lannoria.PrideSkins", "Pride Skins", "2.0.0")]
    public class PrideSkinsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Start and null before that. Static helpers reach Config and Logger through
        /// it, so they must run after Start.
        /// </summary>
        internal static PrideSkinsPlugin Instance { get; private set; }
        /// <summary>
        /// The null-conditional access returns null instead of throwing while Instance is unset.
        /// The builders only use it from the catalog callback that Start registers.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;
        
        /// <summary>
        /// Records every bundle material whose shader LoadMaterialsWithReplacedShader swapped.
        /// Entries are only ever added here, never removed.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Shared by the shader swap and all four builders. Start assigns it before registering the
        /// catalog callback, so it is loaded by the time a builder reads from it.
        /// </summary>
        private static AssetBundle assetBundle;

        /// <summary>
        /// Order matters here: Instance and assetBundle are set first, because the catalog callback
        /// and the shader swap both read them.
        /// </summary>
        private void Start()
        {
            Instance = this;

            // Reads the bundle out of the assembly's embedded resources by its manifest name, so
            // no separate bundle file has to sit next to the plugin.
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PrideSkins.lannoriaprideskins"))
                assetBundle = AssetBundle.LoadFromStream(assetStream);

            // Skin creation needs body prefabs and the catalog's per-body skin table, so it is
            // deferred to the catalog's availability callback instead of running in Start.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);            

            // Wraps Language.LoadStrings with LanguageLoadStrings, so the skin name tokens are set
            // every time a language's strings are loaded.
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)), new Action<Action<Language>, Language>(LanguageLoadStrings));

            ReplaceShaders();
        }
        
        /// <summary>
        /// All six materials are bound to the same game shader. The paths are the same ones the
        /// builders later load for their rendererInfos, including both Bandit coat and weapon
        /// materials.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Artificer/Pride arti skin.mat", "Assets/Commando/New Material.mat", "Assets/bandit/Banditmain.mat", "Assets/bandit/BanditCoat.mat", "Assets/bandit/BanditWeapon.mat", "Assets/Mult/Materials/texTrimSheetConstruction2 (3) 1.mat");
        }
        
        /// <summary>
        /// Loads the shader once, blocking until the Addressables operation completes. It then
        /// assigns that shader to each named bundle material and records the material. If a path is
        /// not in the bundle, LoadAsset returns null and the shader assignment throws, which ends
        /// the loop and propagates out of Start.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            var replacementShader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (var path in materialPaths)
            {
                var material = assetBundle.LoadAsset<Material>(path);
                material.shader = replacementShader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// Calls the original first so the loaded strings already exist, then sets four tokens,
        /// overriding any value the loader gave them. Each token matches the nameToken of one
        /// builder.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);

            self.SetStringByToken("LANNORIA_SKIN_PRIDEARTI_NAME", "Trans Artificer");

            self.SetStringByToken("LANNORIA_SKIN_PRIDEMANDO_NAME", "Trans Commando");

            self.SetStringByToken("LANNORIA_SKIN_BANDITPRIDE_NAME", "Trans Bandit");

            self.SetStringByToken("LANNORIA_SKIN_MULTPRIDEOLD_NAME", "Trans Flag Mul-T");

            
        }        

        /// <summary>
        /// Hook body that never calls orig, so while this hook is installed SkinDef.Awake does
        /// nothing at all.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {

        }

        /// <summary>
        /// Runs once the body catalog is available. ScriptableObject.CreateInstance triggers Awake
        /// on each new SkinDef before any of its fields are filled in; with the stub installed
        /// first, the game's own Awake logic is skipped for the four skins built here.
        /// </summary>
        private static void BodyCatalogInit()
        {
            // Awake is looked up as an instance method, public or not: the game's is private.
            var mi = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            // Installed just before the four builders and removed right after them, so only
            // SkinDefs created in between are affected.
            HookEndpointManager.Add(mi, new Action<Action<SkinDef>, SkinDef>(Nothing));            

            AddMageBodyPrideArtiSkin();            
            
            AddCommandoBodyPridemandoSkin();            
            
            AddBandit2BodyBanditPrideSkin();            
            
            AddToolbotBodyMultPrideOldSkin();            

            // This is a fresh delegate to the same static method. Delegates to the same static
            // method compare equal, which is how it identifies the hook added above. A failure
            // inside a builder's try block is logged there and does not skip this removal.
            HookEndpointManager.Remove(mi, new Action<Action<SkinDef>, SkinDef>(Nothing));
        }
        /// <summary>
        /// The four builders share one shape and differ only in body name, config section, icon,
        /// token and renderer table. Config.Bind creates the PrideArti/Enabled entry, defaulting to
        /// true, the first time it runs. A false value returns before any lookup is made.
        /// </summary>
        private static void AddMageBodyPrideArtiSkin()
        {
            if (!Instance.Config.Bind("PrideArti", "Enabled", true).Value)
                return;
            var characterBodyName = "MageBody";
            var skinName = "PrideArti";

            try
            {
                var characterBodyPrefab = BodyCatalog.FindBodyPrefab(characterBodyName);

                // Unity's overloaded bool conversion treats both a null and a destroyed prefab as
                // false, so either case logs a warning and adds nothing.
                if (!characterBodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{characterBodyName}\" doesn't exist");
                    return;
                }

                var modelLocator = characterBodyPrefab.GetComponent<ModelLocator>();

                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterBodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                // If modelTransform is null this line throws. The general catch below then logs
                // the exception instead of one of the specific warnings.
                var model = modelLocator.modelTransform.gameObject;
                // The model check prevents calling GetComponent on a missing object. A missing
                // controller makes the method return with a warning and build nothing.
                var modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;

                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterBodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Passing true includes inactive renderers, so the indices used below count over
                // the whole model hierarchy in Unity's traversal order. An index past the end
                // throws inside the Renderer Infos lambda and surfaces as a FieldException naming
                // that field.
                var renderers = model.GetComponentsInChildren<Renderer>(true);

                // CreateInstance runs SkinDef's Awake immediately, which the stub installed by
                // BodyCatalogInit turns into a no-op.
                var skin = ScriptableObject.CreateInstance<SkinDef>();

                // Each TryCatchThrow label names its field in the log if the assignment throws. An
                // icon path absent from the bundle gives a null icon rather than an exception.
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\PrideSkins\\Icons\\PrideArtiIcon.png"));
                skin.name = skinName;
                skin.nameToken = "LANNORIA_SKIN_PRIDEARTI_NAME";
                // Points the skin at the prefab's model object, the same object whose renderers
                // are indexed below.
                skin.rootObject = model;

                // Every list other than rendererInfos is set to empty and no unlockable is
                // assigned, so this skin differs only in the materials it sets.
                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
                // Two entries give renderers 7 and 6 the same bundle material, with shadows on and
                // overlays allowed.
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                new CharacterModel.RendererInfo
                {
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Artificer/Pride arti skin.mat"),
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers[7]
                },
                new CharacterModel.RendererInfo
                {
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Artificer/Pride arti skin.mat"),
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers[6]
                }
                });
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = Array.Empty<SkinDef.MeshReplacement>());
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Resize allocates a new array one longer than the old and copies the old entries;
                // a controller with 3 skins gets the new one at index 3. This step comes only
                // after every field is set, so a failure earlier leaves the controller's skins
                // unchanged.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                // Resize replaced the array object, so the catalog's entry for this body is
                // pointed at the new array. Otherwise that entry would keep the old array, which
                // lacks the new skin.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(characterBodyPrefab)] = modelSkinController.skins;
            }
            catch (FieldException e)
            {
                // Logs the label passed to TryCatchThrow, then the original exception it wrapped.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterBodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");

                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                // Any other failure, such as a null modelTransform, is logged in full. Neither
                // catch rethrows, so BodyCatalogInit goes on to the next builder.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterBodyName}\"");

                InstanceLogger.LogError(e);
            }
        }


        /// <summary>
        /// Same steps as the Artificer builder, with the Pridemando config section, token and icon.
        /// </summary>
        private static void AddCommandoBodyPridemandoSkin()
        {
            if (!Instance.Config.Bind("Pridemando", "Enabled", true).Value)
                return;
            var characterBodyName = "CommandoBody";
            var skinName = "Pridemando";

            try
            {
                var characterBodyPrefab = BodyCatalog.FindBodyPrefab(characterBodyName);

                if (!characterBodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{characterBodyName}\" doesn't exist");
                    return;
                }

                var modelLocator = characterBodyPrefab.GetComponent<ModelLocator>();

                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterBodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                var model = modelLocator.modelTransform.gameObject;
                var modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;

                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterBodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                var renderers = model.GetComponentsInChildren<Renderer>(true);

                var skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\PrideSkins\\Icons\\PridemandoIcon.png"));
                skin.name = skinName;
                skin.nameToken = "LANNORIA_SKIN_PRIDEMANDO_NAME";
                skin.rootObject = model;

                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                new CharacterModel.RendererInfo
                {
                    // Three entries, for renderers 6, 3 and 0, share one bundle material, so the
                    // model needs at least seven renderers.
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Commando/New Material.mat"),
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers[6]
                },
                new CharacterModel.RendererInfo
                {
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Commando/New Material.mat"),
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers[3]
                },
                new CharacterModel.RendererInfo
                {
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Commando/New Material.mat"),
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers[0]
                }
                });
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = Array.Empty<SkinDef.MeshReplacement>());
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(characterBodyPrefab)] = modelSkinController.skins;
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterBodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");

                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterBodyName}\"");

                InstanceLogger.LogError(e);
            }
        }


        /// <summary>
        /// Same steps as the other builders, but its renderer table uses three different bundle
        /// materials.
        /// </summary>
        private static void AddBandit2BodyBanditPrideSkin()
        {
            if (!Instance.Config.Bind("BanditPride", "Enabled", true).Value)
                return;
            var characterBodyName = "Bandit2Body";
            var skinName = "BanditPride";

            try
            {
                var characterBodyPrefab = BodyCatalog.FindBodyPrefab(characterBodyName);

                if (!characterBodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{characterBodyName}\" doesn't exist");
                    return;
                }

                var modelLocator = characterBodyPrefab.GetComponent<ModelLocator>();

                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterBodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                var model = modelLocator.modelTransform.gameObject;
                var modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;

                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterBodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                var renderers = model.GetComponentsInChildren<Renderer>(true);

                var skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\PrideSkins\\Icons\\BanditPrideIcon.png"));
                skin.name = skinName;
                skin.nameToken = "LANNORIA_SKIN_BANDITPRIDE_NAME";
                skin.rootObject = model;

                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                new CharacterModel.RendererInfo
                {
                    // Seven entries: the main material on renderers 0, 2 and 1, the coat material
                    // on 3 and 6, and the weapon material on 4 and 7. Index 7 requires at least
                    // eight renderers.
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/bandit/Banditmain.mat"),
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers[0]
                },
                new CharacterModel.RendererInfo
                {
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/bandit/Banditmain.mat"),
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers[2]
                },
                new CharacterModel.RendererInfo
                {
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/bandit/Banditmain.mat"),
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers[1]
                },
                new CharacterModel.RendererInfo
                {
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/bandit/BanditCoat.mat"),
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers[3]
                },
                new CharacterModel.RendererInfo
                {
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/bandit/BanditCoat.mat"),
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers[6]
                },
                new CharacterModel.RendererInfo
                {
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/bandit/BanditWeapon.mat"),
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers[4]
                },
                new CharacterModel.RendererInfo
                {
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/bandit/BanditWeapon.mat"),
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers[7]
                }
                });
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = Array.Empty<SkinDef.MeshReplacement>());
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(characterBodyPrefab)] = modelSkinController.skins;
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterBodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");

                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterBodyName}\"");

                InstanceLogger.LogError(e);
            }
        }


        /// <summary>
        /// Same steps as the other builders, with the MultPrideOld config section, token and icon.
        /// </summary>
        private static void AddToolbotBodyMultPrideOldSkin()
        {
            if (!Instance.Config.Bind("MultPrideOld", "Enabled", true).Value)
                return;
            var characterBodyName = "ToolbotBody";
            var skinName = "MultPrideOld";

            try
            {
                var characterBodyPrefab = BodyCatalog.FindBodyPrefab(characterBodyName);

                if (!characterBodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{characterBodyName}\" doesn't exist");
                    return;
                }

                var modelLocator = characterBodyPrefab.GetComponent<ModelLocator>();

                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterBodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                var model = modelLocator.modelTransform.gameObject;
                var modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;

                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterBodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                var renderers = model.GetComponentsInChildren<Renderer>(true);

                var skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\PrideSkins\\Icons\\MultPrideOldIcon.png"));
                skin.name = skinName;
                skin.nameToken = "LANNORIA_SKIN_MULTPRIDEOLD_NAME";
                skin.rootObject = model;

                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                new CharacterModel.RendererInfo
                {
                    // Only renderer 5 gets a material, so the model must have at least six
                    // renderers or this lambda throws.
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Mult/Materials/texTrimSheetConstruction2 (3) 1.mat"),
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers[5]
                }
                });
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = Array.Empty<SkinDef.MeshReplacement>());
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(characterBodyPrefab)] = modelSkinController.skins;
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterBodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");

                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterBodyName}\"");

                InstanceLogger.LogError(e);
            }
        }


        /// <summary>
        /// Runs the action and, if it throws, rethrows the exception wrapped in a FieldException.
        /// The label becomes the message and the original stays as InnerException for the builders'
        /// catch blocks. A null action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new FieldException(message, e);
            }
        }

        /// <summary>
        /// Marks a failure in one labeled field assignment, so the builders can log which field
        /// broke separately from other errors.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {

            }
        }
    }
}
