// Stand-in for the game: the parts of RoR2 (and of its DynamicBone classes) that the plug-in uses, and
// SetUp, which gives them the content that the plug-in reads. The game itself is not rebuilt: skins
// neither bake nor change renderers, and no bone moves.
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace RoR2
{
    public class ResourceAvailability
    {
        private bool available;
        private Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else onAvailable += callback;
        }

        public void MakeAvailable()
        {
            if (available) return;
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        public static readonly ResourceAvailability availability = new ResourceAvailability();
        public static SkinDef[][] skins = new SkinDef[0][];
        private static GameObject[] bodyPrefabs = new GameObject[0];

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = bodyPrefabs.Select(body => body.GetComponent<ModelLocator>()?.modelTransform.GetComponent<ModelSkinController>()?.skins ?? new SkinDef[0]).ToArray();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(body => body.name == bodyName);
        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public class Language
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public string name { get; }

        public Language(string name) { this.name = name; }

        // The language files are not here: the load itself adds nothing.
        public void LoadStrings() => HookEndpointManager.Call(typeof(Language).GetMethod(nameof(LoadStrings)), this, self => { });
        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;
        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out string value) ? value : token;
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

        public struct GameObjectActivation { }
        public struct MeshReplacement { public Mesh mesh; public Renderer renderer; }
        public struct MinionSkinReplacement { }
        public struct ProjectileGhostReplacement { }

        private void Awake() => HookEndpointManager.Call(typeof(SkinDef).GetMethod(nameof(Awake), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance), this, self => { });
        /// <summary>
        /// Here Apply only runs the hooks and then an empty body, unlike the game's, which sets
        /// renderers and meshes from the skin.
        /// </summary>
        public void Apply(GameObject modelObject) => HookEndpointManager.Call(typeof(SkinDef).GetMethod(nameof(Apply)), this, modelObject, (self, model) => { });
    }

    public class UnlockableDef : ScriptableObject { public string cachedName; }
    public class ModelLocator : MonoBehaviour { public Transform modelTransform; }
    public class ModelSkinController : MonoBehaviour { public SkinDef[] skins; }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public Renderer renderer;
        }
    }

    public static class StandInContent
    {
        /// <summary>Puts the game's content that the plug-in reads in place: the HGStandard shader, and MageBody
        /// with a model that holds one default skin, eight renderers and an armature of seventy bones.</summary>
        public static void SetUp()
        {
            Addressables.assets["RoR2/Base/Shaders/HGStandard.shader"] = new Shader { name = "HGStandard" };

            GameObject body = new GameObject("MageBody");
            GameObject model = new GameObject("mdlMage");
            model.transform.SetParent(body.transform);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;

            SkinDef defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = "skinMageDefault";
            defaultSkin.rootObject = model;
            model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };

            GameObject armature = new GameObject("MageArmature");
            string[] named = { "ROOT", "base", "pelvis", "stomach", "chest", "neck", "head", "jaw", "thigh.l", "calf.l", "foot.l", "thigh.r", "calf.r", "foot.r",
                "clavicle.l", "upper_arm.l", "forearm.l", "hand.l", "clavicle.r", "upper_arm.r", "forearm.r", "hand.r" };
            Transform[] bones = named.Concat(Enumerable.Range(named.Length, 70 - named.Length).Select(i => "bone." + i))
                .Select(boneName => new GameObject(boneName).transform).ToArray();
            foreach (Transform bone in bones) bone.SetParent(armature.transform);

            for (int i = 0; i < 8; i++)
            {
                GameObject mesh = new GameObject("MageMesh" + i);
                mesh.transform.SetParent(model.transform);
                mesh.AddComponent<SkinnedMeshRenderer>().bones = bones.ToArray();
            }
            armature.transform.SetParent(model.transform);

            BodyCatalog.SetBodyPrefabs(new[] { body });
        }
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public static UnlockableDef[] unlockableDefs = new UnlockableDef[0];
    }
}

public class DynamicBoneCollider : MonoBehaviour
{
    public enum Direction { X, Y, Z }
    public enum Bound { Outside, Inside }

    public Vector3 m_Center;
    public float m_Radius;
    public float m_Height;
    public Direction m_Direction;
    public Bound m_Bound;
}

public class DynamicBone : MonoBehaviour
{
    public enum FreezeAxis { None, X, Y, Z }

    public Transform m_Root;
    public float m_Damping;
    public AnimationCurve m_DampingDistrib;
    public float m_Elasticity;
    public AnimationCurve m_ElasticityDistrib;
    public float m_Stiffness;
    public AnimationCurve m_StiffnessDistrib;
    public float m_Inert;
    public AnimationCurve m_InertDistrib;
    public float m_Radius;
    public AnimationCurve m_RadiusDistrib;
    public float m_EndLength;
    public Vector3 m_EndOffset;
    public Vector3 m_Gravity;
    public Vector3 m_Force;
    public List<DynamicBoneCollider> m_Colliders = new List<DynamicBoneCollider>();
    public List<Transform> m_Exclusions = new List<Transform>();
    public FreezeAxis m_FreezeAxis;
}
