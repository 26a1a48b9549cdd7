/*
 * Attaches accessory prefabs to a model when a recorded skin is applied, and removes them when
 * another skin replaces it. The plug-in records accessories with AddModification, keyed by skin
 * name token, and their skins with AddSkinDef. SkinDefApply has the shape of a hook on
 * SkinDef.Apply: it runs orig, then takes off what another skin had put on that model and puts on
 * the new skin's accessories. Putting on copies each prefab under a bone of the model, optionally
 * splices the copy's transforms into every skinned renderer's bone list, and builds a DynamicBone
 * with colliders. Each model's additions are remembered so that taking off undoes exactly those.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RoR2;

namespace RuneFoxMods.DynamicSkins
{
    /// <summary>
    /// Puts the modifications of a recorded skin on the model it is applied to, and takes them off when
    /// another skin is applied to that model.
    /// </summary>
    public class DynamicSkinManager
    {
        /// <summary>
        /// This must be set before a skin is applied, because the catch in SkinDefApply logs
        /// through it.
        /// </summary>
        public BepInEx.Logging.ManualLogSource InstanceLogger { get; set; }

        /// <summary>
        /// For each token the list is ordered by bone index, and SortedList.Add throws if a token
        /// already has a modification at that index.
        /// </summary>
        private readonly Dictionary<string, SortedList<int, Modification>> modifications = new Dictionary<string, SortedList<int, Modification>>();
        /// <summary>
        /// Skins are matched by reference, and only these get modifications put on.
        /// </summary>
        private readonly List<SkinDef> skinDefs = new List<SkinDef>();
        /// <summary>
        /// Maps each model to what it wears now. A recorded skin with no modifications still gets
        /// an entry, so switching away from it is still noticed.
        /// </summary>
        private readonly Dictionary<GameObject, WornModifications> wornModifications = new Dictionary<GameObject, WornModifications>();

        /// <summary>
        /// What PutOn added to one model: the inserted transforms to strip from its renderers, and
        /// the copies and colliders to destroy.
        /// </summary>
        private class WornModifications
        {
            public SkinDef skinDef;
            public readonly List<Transform> insertedBones = new List<Transform>();
            public readonly List<UnityEngine.Object> parts = new List<UnityEngine.Object>();
        }

        /// <summary>
        /// The token's list is created on first use. A skin whose token has no entries gets nothing
        /// put on, even when it is recorded.
        /// </summary>
        public void AddModification(string skinNameToken, int boneIndex, Modification modification)
        {
            if (!modifications.TryGetValue(skinNameToken, out SortedList<int, Modification> skinModifications))
                modifications[skinNameToken] = skinModifications = new SortedList<int, Modification>();
            skinModifications.Add(boneIndex, modification);
        }

        public void AddSkinDef(SkinDef skinDef) => skinDefs.Add(skinDef);

        /// <summary>
        /// Reapplying the skin already worn keeps what it wears, because no take-off runs and the
        /// entry blocks a second put-on. For example, after Aura then the default skin, Aura's
        /// additions are taken off and nothing is put on, because the default skin is not recorded.
        /// </summary>
        public void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            // orig runs outside the try, so its exceptions reach the caller, and the accessories
            // go onto the model as the game's Apply left it.
            orig(self, modelObject);
            // Failures are logged and not rethrown. If PutOn fails partway, its entry and the
            // parts added so far stay recorded, so the next skin change still takes them off.
            try
            {
                if (wornModifications.TryGetValue(modelObject, out WornModifications worn) && worn.skinDef != self)
                    TakeOff(modelObject, worn);
                if (skinDefs.Contains(self) && !wornModifications.ContainsKey(modelObject))
                    PutOn(self, modelObject);
            }
            catch (Exception exception)
            {
                InstanceLogger.LogWarning($"Failed to apply the modifications of \"{self.name}\" to \"{modelObject.name}\"");
                InstanceLogger.LogError(exception);
            }
        }

        private void PutOn(SkinDef skinDef, GameObject modelObject)
        {
            WornModifications worn = new WornModifications { skinDef = skinDef };
            // The entry is stored before any lookup, so a recorded skin with no modifications
            // still counts as worn.
            wornModifications[modelObject] = worn;
            if (!modifications.TryGetValue(skinDef.nameToken, out SortedList<int, Modification> skinModifications))
                return;

            // Copies are made in ascending bone index order, which the SortedList guarantees.
            foreach (Modification modification in skinModifications.Values)
            {
                // FindBone throws if the model lacks the parent bone, for example "head" on a bare
                // model. Passing false keeps the prefab's local pose relative to that bone.
                GameObject copy = UnityEngine.Object.Instantiate(modification.prefab, FindBone(modelObject.transform, modification.parentBoneName), false);
                worn.parts.Add(copy);

                // The skin's mesh is bound to the copy's bones at boneIndex
                if (modification.affectsBaseModel)
                {
                    // This includes the copy's root and its inactive transforms, root first, in
                    // depth-first order.
                    Transform[] copyBones = copy.GetComponentsInChildren<Transform>(true);
                    foreach (SkinnedMeshRenderer renderer in modelObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        List<Transform> bones = renderer.bones.ToList();
                        // Every skinned renderer of the model gets the same insertion. Because
                        // indices are applied in ascending order, each one counts the bones
                        // inserted before it. In the tests, three one-transform copies at 30, 37
                        // and 68 turn 70 bones into 73. An index past the list's end makes
                        // InsertRange throw.
                        bones.InsertRange(modification.boneIndex, copyBones);
                        renderer.bones = bones.ToArray();
                    }
                    // TakeOff removes these transforms by reference.
                    worn.insertedBones.AddRange(copyBones);
                }

                // Without data, the copy gets no DynamicBone.
                if (modification.dynamicBoneData != null)
                    AddDynamicBone(modelObject, copy, modification.dynamicBoneData, worn);
            }
        }

        /// <summary>
        /// The DynamicBone goes on the copy's root, and its root and exclusions are looked up by
        /// name inside the copy. The colliders go on bones of the model itself, looked up by name
        /// there.
        /// </summary>
        private static void AddDynamicBone(GameObject modelObject, GameObject copy, DynamicBoneData data, WornModifications worn)
        {
            DynamicBone dynamicBone = copy.AddComponent<DynamicBone>();
            dynamicBone.m_Root = FindBone(copy.transform, data.root);
            dynamicBone.m_Damping = data.damping;
            dynamicBone.m_DampingDistrib = data.dampingDistrib;
            dynamicBone.m_Elasticity = data.elasticity;
            dynamicBone.m_ElasticityDistrib = data.elasticityDistrib;
            dynamicBone.m_Stiffness = data.stiffness;
            dynamicBone.m_StiffnessDistrib = data.stiffnessDistrib;
            dynamicBone.m_Inert = data.inert;
            dynamicBone.m_InertDistrib = data.inertDistrib;
            dynamicBone.m_Radius = data.radius;
            dynamicBone.m_RadiusDistrib = data.radiusDistrib;
            dynamicBone.m_EndLength = data.endLength;
            dynamicBone.m_EndOffset = data.endOffset;
            dynamicBone.m_Gravity = data.gravity;
            dynamicBone.m_Force = data.force;
            dynamicBone.m_FreezeAxis = data.freezeAxis;
            // Each excluded name must exist within the copy, or FindBone throws. A null list
            // throws as well.
            dynamicBone.m_Exclusions = data.exclusions.Select(boneName => FindBone(copy.transform, boneName)).ToList();

            foreach (DynamicBoneColliderData colliderData in data.colliders)
            {
                // The model's bones outlive the copy, so each collider is listed in parts in order
                // to be destroyed on take-off.
                DynamicBoneCollider collider = FindBone(modelObject.transform, colliderData.boneName).gameObject.AddComponent<DynamicBoneCollider>();
                worn.parts.Add(collider);
                collider.m_Direction = colliderData.direction;
                collider.m_Center = colliderData.center;
                collider.m_Bound = colliderData.bound;
                collider.m_Radius = colliderData.radius;
                collider.m_Height = colliderData.height;
                dynamicBone.m_Colliders.Add(collider);
            }
        }

        /// <summary>
        /// The entry is removed first, so PutOn can run for the new skin in the same SkinDefApply
        /// call. Each renderer gets a new array without the inserted transforms, and parts are
        /// destroyed in reverse order of adding.
        /// </summary>
        private void TakeOff(GameObject modelObject, WornModifications worn)
        {
            wornModifications.Remove(modelObject);
            foreach (SkinnedMeshRenderer renderer in modelObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                renderer.bones = renderer.bones.Where(bone => !worn.insertedBones.Contains(bone)).ToArray();
            foreach (UnityEngine.Object part in Enumerable.Reverse(worn.parts))
                UnityEngine.Object.Destroy(part);
        }

        /// <summary>
        /// The search covers the whole subtree, including root and inactive transforms, and returns
        /// the first name match in depth-first order. If none matches, it throws an
        /// ArgumentException naming the root and the bone.
        /// </summary>
        private static Transform FindBone(Transform root, string boneName) =>
            root.GetComponentsInChildren<Transform>(true).FirstOrDefault(bone => bone.name == boneName)
            ?? throw new ArgumentException($"\"{root.name}\" has no bone named \"{boneName}\"");
    }

    /// <summary>
    /// One accessory. The constructor stores neither bodyName nor skinNameToken, and leaves
    /// dynamicBoneData null until it is assigned.
    /// </summary>
    public class Modification
    {
        public GameObject prefab;
        public string parentBoneName;
        /// <summary>
        /// This is the position in each renderer's bone list where the copy's transforms go,
        /// counted after the skin's lower indices are inserted.
        /// </summary>
        public int boneIndex;
        public bool affectsBaseModel;
        public DynamicBoneData dynamicBoneData;

        public Modification(string prefabName, string parentBoneName, string bodyName, string skinNameToken, int boneIndex, bool affectsBaseModel, AssetBundle assetBundle)
        {
            // This gives null if the bundle has no asset with that name.
            prefab = assetBundle.LoadAsset<GameObject>(prefabName);
            this.parentBoneName = parentBoneName;
            this.boneIndex = boneIndex;
            this.affectsBaseModel = affectsBaseModel;
        }
    }

    /// <summary>
    /// AddDynamicBone copies these field by field onto a DynamicBone. root and exclusions name
    /// transforms within the copied prefab, and each collider names a bone of the model.
    /// </summary>
    public class DynamicBoneData
    {
        public string root;
        public float damping;
        public AnimationCurve dampingDistrib;
        public float elasticity;
        public AnimationCurve elasticityDistrib;
        public float stiffness;
        public AnimationCurve stiffnessDistrib;
        public float inert;
        public AnimationCurve inertDistrib;
        public float radius;
        public AnimationCurve radiusDistrib;
        public float endLength;
        public Vector3 endOffset;
        public Vector3 gravity;
        public Vector3 force;
        public List<DynamicBoneColliderData> colliders;
        public List<string> exclusions;
        public DynamicBone.FreezeAxis freezeAxis;

        public DynamicBoneData(string root, float damping, AnimationCurve dampingDistrib, float elasticity, AnimationCurve elasticityDistrib,
            float stiffness, AnimationCurve stiffnessDistrib, float inert, AnimationCurve inertDistrib, float radius, AnimationCurve radiusDistrib,
            float endLength, Vector3 endOffset, Vector3 gravity, Vector3 force, List<DynamicBoneColliderData> colliders, List<string> exclusions,
            DynamicBone.FreezeAxis freezeAxis)
        {
            this.root = root;
            this.damping = damping;
            this.dampingDistrib = dampingDistrib;
            this.elasticity = elasticity;
            this.elasticityDistrib = elasticityDistrib;
            this.stiffness = stiffness;
            this.stiffnessDistrib = stiffnessDistrib;
            this.inert = inert;
            this.inertDistrib = inertDistrib;
            this.radius = radius;
            this.radiusDistrib = radiusDistrib;
            this.endLength = endLength;
            this.endOffset = endOffset;
            this.gravity = gravity;
            this.force = force;
            this.colliders = colliders;
            this.exclusions = exclusions;
            this.freezeAxis = freezeAxis;
        }
    }

    public class DynamicBoneColliderData
    {
        public string boneName;
        public DynamicBoneCollider.Direction direction;
        public Vector3 center;
        public DynamicBoneCollider.Bound bound;
        public float radius;
        public float height;

        public DynamicBoneColliderData(string boneName, DynamicBoneCollider.Direction direction, Vector3 center, DynamicBoneCollider.Bound bound, float radius, float height)
        {
            this.boneName = boneName;
            this.direction = direction;
            this.center = center;
            this.bound = bound;
            this.radius = radius;
            this.height = height;
        }
    }
}
