/*
 * Adds a skin named "AuraMageSkinDef" to the body named "MageBody" and attaches bone-driven prefab
 * modifications through the DynamicSkins library. Start loads an embedded asset bundle, waits for
 * the body catalog before building the skin, hooks Language.LoadStrings to supply the skin's
 * display name, and gives a bundle material the game's HGStandard shader. Four static delegate
 * lists act as before/after hook points: each wrapper method first subscribes the matching
 * DynamicSkinExtension handler and then invokes the list. When the skin is built, an event passes
 * the new SkinDef to the shared DynamicSkinManager, whose SkinDefApply is hooked onto
 * SkinDef.Apply at startup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine.Rendering;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RuneFoxMods.DynamicSkins;

namespace AuraIvyliafinne
{
    /// <summary>
    /// The GUID, name and version identify this plugin to the BepInEx chainloader.
    /// </summary>
    [BepInPlugin("com.Pelvaria.AuraIvyliafinne", "AuraIvyliafinne", "1.0.0")]

    public class AuraIvyliafinnePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Filled once in Start; shader replacement, skin building and the Modification
        /// constructors all read it, so each of them must run after the load in Start.
        /// </summary>
        private static AssetBundle assetBundle;
        /// <summary>
        /// Holds every material whose shader LoadMaterialsWithReplacedShader swapped; it is only
        /// added to here.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        /// <summary>
        /// Single shared instances reached statically from the nested DynamicSkinExtension class as
        /// well as from the plugin.
        /// </summary>
        private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();
        private static DynamicSkinManager _DynamicSkinManager = new DynamicSkinManager();

        /// <summary>
        /// Set at the top of Start; until then InstanceLogger yields null, so nothing that logs may
        /// run earlier.
        /// </summary>
        internal static AuraIvyliafinnePlugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// Instance is set first because BeforeStart's handler reads Instance.Logger. The bundle is
        /// loaded before ReplaceShaders and AfterStart, which both read assetBundle.
        /// </summary>
        private void Start()
        {
            Instance = this;
            
            BeforeStart();

            // The resource name must match the embedded resource's manifest name. The stream is
            // disposed after the bundle has been loaded from it.
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AuraIvyliafinne.aiursauraivyliafinne"))
            {
                assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
            }

            // Add skin and modifications and other stuff
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // The hook receives the original LoadStrings as its first argument, so
            // LanguageLoadStrings decides when the game's own strings are loaded.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));
            ReplaceShaders();
            AfterStart();
        }

        #region Events

            #region BeforeStart

                /// <summary>
                /// Start calls this once, so the handler is subscribed once; a second call would
                /// add it again and run it twice.
                /// </summary>
                private void BeforeStart()
                {
                    BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;
                    BeforeStartDelegate?.Invoke();
                }
    
            #endregion

            #region AfterStart
    
                private void AfterStart()
                {
                    AfterStartDelegate += _DynamicSkinExtension.AfterStart;
                    AfterStartDelegate?.Invoke();
                }

            #endregion
            
            #region BeforeBodyCatalogInit

                /// <summary>
                /// Runs at the start of BodyCatalogInit, before the skin is built. The skin-added
                /// event is raised without a null check, so onSkinAdded has to be subscribed here
                /// before AddMageBodyAuraMageSkinDefSkin raises it.
                /// </summary>
                private static void BeforeBodyCatalogInit()
                {
                    BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;
                    BeforeBodyCatalogDelegate?.Invoke();
                }
    
            #endregion       

            #region AfterBodyCatalogInit

                /// <summary>
                /// Runs after SkinDef.Awake has been restored; the subscribed handler currently
                /// does nothing.
                /// </summary>
                private static void AfterBodyCatalogInit()
                {
                    AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;
                    AfterBodyCatalogDelegate?.Invoke();
                }

            #endregion

        #endregion      

        #region Replace Shaders

            /// <summary>
            /// Only the one bundle material used as the skin's default material is given the game
            /// shader.
            /// </summary>
            private static void ReplaceShaders()
            {
                // Replace Everything
                LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/AuraMod/Resources/AuraAllOne.mat");
            }
            /// <summary>
            /// WaitForCompletion blocks until the addressable shader has loaded, and then the same
            /// shader object is assigned to each listed bundle material. A path missing from the
            /// bundle yields null, and the shader assignment then throws.
            /// </summary>
            private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
            {
                Shader shaderObject = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

                foreach (string materialPath in materialPaths)
                {
                    Material materialObject = assetBundle.LoadAsset<Material>(materialPath);
                    materialObject.shader = shaderObject;
                    materialsWithRoRShader.Add(materialObject);
                }
            }

        #endregion

        #region Add Skin

            /// <summary>
            /// Raised only through MageBodyAuraMageSkinDefSkinAdded, with the plugin instance as
            /// sender.
            /// </summary>
            private static event EventHandler<SkinAddedArgs> MageBodyAuraMageSkinDefSkinAddedEvent;
            /// <summary>
            /// orig runs first so the game's strings exist. Then the token is set to "Aura" for
            /// every language and overwritten for Spanish. The name is lower-cased first, so both
            /// "ES" and "es" match.
            /// </summary>
            private static void LanguageLoadStrings(Action<Language> orig, Language self)
            {
                orig(self);
                self.SetStringByToken("PELVARIA_SKIN_AURAMAGESKINDEF_NAME", "Aura");

                // Language specific names
                switch (self.name.ToLower())
                {
                    // Spanish
                    case "es":
                        self.SetStringByToken("PELVARIA_SKIN_AURAMAGESKINDEF_NAME", "Aurora Ivyliafinne");
                        break;
                }
            }
            private static void Nothing(Action<SkinDef> orig, SkinDef self) { } // Do Nothing
            /// <summary>
            /// Called through BodyCatalog.availability once the catalog is ready, so FindBodyPrefab
            /// and FindBodyIndex can resolve "MageBody". ScriptableObject.CreateInstance runs Awake
            /// at once, before any of the skin's fields are set; the hook around skin building
            /// keeps that early Awake from acting on an empty SkinDef.
            /// </summary>
            private static void BodyCatalogInit()
            {
                BeforeBodyCatalogInit();
                
                MethodInfo hook = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
                HookEndpointManager.Add(hook, new Action<Action<SkinDef>, SkinDef>(Nothing));
                // Skip SkinDef.Awake while the skin is being built

                AddMageBodyAuraMageSkinDefSkin();

                // A fresh delegate to the same static method compares equal to the one added, so
                // this removes the earlier hook.
                HookEndpointManager.Remove(hook, new Action<Action<SkinDef>, SkinDef>(Nothing));

                // Restore SkinDef.Awake after skin has been added

                AfterBodyCatalogInit();
            }
            /// <summary>
            /// Wraps the new SkinDef and body prefab in SkinAddedArgs and raises the event.
            /// </summary>
            private static void MageBodyAuraMageSkinDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab) => MageBodyAuraMageSkinDefSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
            public class SkinAddedArgs : EventArgs 
            {
                public SkinDef skinDef { get; }
                public GameObject bodyPrefab { get; }
                public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
                {
                    skinDef = newSkinDef;
                    bodyPrefab = newGameObject;
                }
            }
            /// <summary>
            /// Carries the label of the failing step as its Message and the real error as
            /// InnerException, so the catch block can name the step.
            /// </summary>
            private class FieldException : Exception
            {
                public FieldException(string message, Exception innerException) : base(message, innerException) { }
            }

            /// <summary>
            /// Each guard logs a warning and returns, leaving the body unchanged. Every field step
            /// runs inside TryCatchThrow, so a failure names its step, and any exception aborts the
            /// skin without stopping the caller. The renderer indices 7 and 6 depend on the model's
            /// renderer order; an out-of-range index surfaces as a FieldException labelled
            /// "Renderer Infos" or "Mesh Replacements".
            /// </summary>
            private static void AddMageBodyAuraMageSkinDefSkin()
            {
                // Important stuff before skin is even added
                string bodyName = "MageBody";
                string skinName = "AuraMageSkinDef";

                // Try-Catch to continue skins being added even if failed to load this skin (DynamicBone for example)
                try
                {
                    // Get Body Prefab
                    GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                    // Unity's overloaded bool conversion treats destroyed objects as missing, not
                    // only null references.
                    if (!bodyPrefab)
                    {
                        InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                        return;
                    }

                    // Get Model Locator
                    ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                    if (!modelLocator)
                    {
                        InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                        return;
                    }
                    
                    // Get Model Root
                    GameObject modelRoot = modelLocator.modelTransform.gameObject;

                    // Get Skin Controller
                    ModelSkinController skinController = modelRoot ? modelRoot.GetComponent<ModelSkinController>() : null;
                    if (!skinController)
                    {
                        InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                        return;
                    }

                    // Get Renderers
                    Renderer[] renderers = modelRoot.GetComponentsInChildren<Renderer>(true);

                    // Create SkinDef
                    SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                    // Icon
                    TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\AuraIvyliafinne\\Icons\\AuraMageSkinDefIcon.png"));

                    // Basic settings (Nothing much Important)
                    skin.name = skinName;
                    // Must match the token that LanguageLoadStrings sets and that the
                    // Modifications and AddModification calls use.
                    skin.nameToken = "PELVARIA_SKIN_AURAMAGESKINDEF_NAME";
                    // rootObject is the model's root GameObject, the same object that
                    // skinController sits on.
                    skin.rootObject = modelRoot;

                    // Base skins (Use default)
                    TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[] { skinController.skins[0] });

                    // Unlockable Name
                    TryCatchThrow("Unlockable Name", () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Aura"));

                    // Game Object Activations
                    TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>()); // Don't get game object activations from other skins
                    
                    // Renderer Info
                    TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        // Main Body
                        new CharacterModel.RendererInfo
                        {
                            // This is the same path that ReplaceShaders gives the HGStandard
                            // shader.
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/AuraMod/Resources/AuraAllOne.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.TwoSided,
                            ignoreOverlays = false,
                            renderer = renderers[7]
                        }
                    });

                    // Mesh Replacements
                    TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            // Renderer 7 gets the custom body mesh. Renderer 6 gets a null mesh in
                            // the next entry.
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\AuraIvyliafinne\\Meshes\\mdlAuraBody.mesh"),
                            renderer = renderers[7]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = null,
                            renderer = renderers[6]
                        },
                    });

                    // Minion Skin Replacements
                    // Note: Mainly for Beetle Queen and other minion-spawning bodies
                    TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());

                    // Projectile Ghost Replacements
                    TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                    // *** Add skin to body prefab ***
                    // Get Skins
                    Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                    // Array.Resize allocates a new array, so the new skin goes in the last slot: a
                    // controller with n skins ends with this one at index n.
                    skinController.skins[skinController.skins.Length - 1] = skin;
                    // The catalog still holds the old array after the resize, so this entry is
                    // overwritten with the controller's new array; otherwise the catalog would not
                    // list the skin.
                    BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;

                    // Invoke skin added event
                    MageBodyAuraMageSkinDefSkinAdded(skin, bodyPrefab);
                }
                catch (FieldException exception)  // Display line inside of try-catch block, that causes error
                {
                    // Step-specific failure: the log shows the step label, then the original
                    // exception from InnerException.
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {exception.Message}");
                    InstanceLogger.LogError(exception.InnerException);
                }
                catch (Exception exception)
                {
                    // Failures outside TryCatchThrow, such as a null modelTransform, arrive here
                    // without a step label.
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogError(exception);
                }
            }
            /// <summary>
            /// The null-conditional invoke makes a null action a no-op. Any exception is rethrown
            /// as a FieldException carrying the step label.
            /// </summary>
            private static void TryCatchThrow(string message, Action action)
            { try { action?.Invoke(); } catch (Exception exception) { throw new FieldException(message, exception); } }

        #endregion
        #region Delegates to hold functions

            /// <summary>
            /// Parameterless signature shared by the four hook-point lists below.
            /// </summary>
            public delegate void VoidDelegate();

            private static VoidDelegate BeforeStartDelegate;
            private static VoidDelegate AfterStartDelegate;

            private static VoidDelegate BeforeBodyCatalogDelegate;
            private static VoidDelegate AfterBodyCatalogDelegate;

        #endregion
        #region Dynamic Skin Extension
        
            /// <summary>
            /// Supplies the handlers that the four hook points subscribe, and keeps the three
            /// Modification objects between AfterStart and registration.
            /// </summary>
            public class DynamicSkinExtension
            {
                private Modification AuraMageSkinDefEarBaseModification;
                private Modification AuraMageSkinDefHairRootModification;
                private Modification AuraMageSkinDefskirtRootModification;

                /// <summary>
                /// The logger is handed to the manager before the hook is applied. The Hook routes
                /// every SkinDef.Apply call through the manager's SkinDefApply.
                /// </summary>
                internal void BeforeStart()
                {
                    _DynamicSkinManager.InstanceLogger = AuraIvyliafinnePlugin.Instance.Logger;
                    new Hook(typeof(SkinDef).GetMethod("Apply"), new Action<Action<SkinDef, GameObject>, SkinDef, GameObject>(_DynamicSkinManager.SkinDefApply)).Apply();
                }
                /// <summary>
                /// The order matters: InitializeDynamicBones writes onto the Modification objects
                /// created by InitializeModifications, and AddModificationsToList registers them
                /// only once they are complete.
                /// </summary>
                internal void AfterStart()
                {
                    InitializeModifications();
                    InitializeDynamicBones();
                    AddModificationsToList();
                }
                /// <summary>
                /// Called from the plugin's BeforeBodyCatalogInit, so the subscription exists
                /// before the event is raised.
                /// </summary>
                internal void BeforeBodyCatalogInit()
                {
                    MageBodyAuraMageSkinDefSkinAddedEvent += onSkinAdded;
                }
                internal void AfterBodyCatalogInit()
                {
                }

                /// <summary>
                /// Each Modification names a prefab in the bundle, the bone it attaches to, the
                /// body, the skin's name token and a number. The same numbers, 30, 37 and 68, are
                /// passed again in AddModificationsToList for the matching modification.
                /// </summary>
                private void InitializeModifications()
                {
                    // Ear Base
                    AuraMageSkinDefEarBaseModification = new Modification("EarBase.prefab", "head", "MageBody", "PELVARIA_SKIN_AURAMAGESKINDEF_NAME", 30, true, assetBundle);

                    // Hair Root
                    AuraMageSkinDefHairRootModification = new Modification("HairRoot.prefab", "head", "MageBody", "PELVARIA_SKIN_AURAMAGESKINDEF_NAME", 37, true, assetBundle);

                    // Skirt Root
                    AuraMageSkinDefskirtRootModification = new Modification("skirtRoot.prefab", "stomach", "MageBody", "PELVARIA_SKIN_AURAMAGESKINDEF_NAME", 68, true, assetBundle); 
                }

                /// <summary>
                /// Each DynamicBoneData is named after its prefab without the ".prefab" suffix.
                /// Only the skirt gets colliders: two on bones "thigh.l" and "thigh.r" with
                /// identical offsets and sizes.
                /// </summary>
                private void InitializeDynamicBones()
                {
                    // Ear Base
                    AuraMageSkinDefEarBaseModification.dynamicBoneData = new DynamicBoneData("EarBase", 0.8f, null, 0.6f, null, 0.2f, null, 0.202f, null, 0, null, 0, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                    
                    // Hair Root
                    AuraMageSkinDefHairRootModification.dynamicBoneData = new DynamicBoneData("HairRoot", 0.2f, null, 0.05f, null, 0.8f, null, 0, null, 0, null, 0, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);

                    // Skirt Root
                    AuraMageSkinDefskirtRootModification.dynamicBoneData = new DynamicBoneData
                    (
                        "skirtRoot",
                        0.559f, null,
                        0.405f, null,
                        0f, null,
                        0f, null,
                        0.1f, null,
                        2.19f,
                        new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f),
                        new List<DynamicBoneColliderData>
                        {
                            new DynamicBoneColliderData("thigh.l", DynamicBoneCollider.Direction.Y, new Vector3(0, 0.23f, 0.06f), DynamicBoneCollider.Bound.Outside, 0.1f, 0.4f),
                            new DynamicBoneColliderData("thigh.r", DynamicBoneCollider.Direction.Y, new Vector3(0, 0.23f, 0.06f), DynamicBoneCollider.Bound.Outside, 0.1f, 0.4f)
                        },
                        new List<string>(),
                        DynamicBone.FreezeAxis.None
                    );
                }

                /// <summary>
                /// All three are registered under the skin's name token, each with the number used
                /// when it was created.
                /// </summary>
                private void AddModificationsToList()
                {
                    // Add more modification as you want
                    _DynamicSkinManager.AddModification("PELVARIA_SKIN_AURAMAGESKINDEF_NAME", 30, AuraMageSkinDefEarBaseModification);
                    _DynamicSkinManager.AddModification("PELVARIA_SKIN_AURAMAGESKINDEF_NAME", 37, AuraMageSkinDefHairRootModification);
                    _DynamicSkinManager.AddModification("PELVARIA_SKIN_AURAMAGESKINDEF_NAME", 68, AuraMageSkinDefskirtRootModification);
                }

                /// <summary>
                /// Passes the newly built SkinDef to the manager so it can be matched when
                /// SkinDef.Apply runs.
                /// </summary>
                private static void onSkinAdded(object sender, SkinAddedArgs e)
                {
                    _DynamicSkinManager.AddSkinDef(e.skinDef);
                }
            }

        #endregion
    }
}
