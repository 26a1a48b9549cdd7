using System.Reflection;
using AuraIvyliafinne;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Xunit;

/// <summary>The plug-in's state is static, as in the game: the host starts it once per process, as the example does.</summary>
public class StartedPlugin
{
    /// <summary>
    /// The field initializer runs before the constructor. The unlockable's cachedName, set below,
    /// is what the Aura skin's unlockableDef is expected to match.
    /// </summary>
    public readonly UnlockableDef Unlockable = ScriptableObject.CreateInstance<UnlockableDef>();
    public readonly GameObject Body;
    public readonly GameObject Model;

    public StartedPlugin()
    {
        // The steps run in the example's order. The unlockable list is set before Start and before
        // availability, because the skin looks its unlockable up there.
        StandInContent.SetUp();
        Unlockable.cachedName = "Aura";
        ContentManager.unlockableDefs = new[] { Unlockable };
        AuraIvyliafinnePlugin plugin = new GameObject("BepInEx_Manager").AddComponent<AuraIvyliafinnePlugin>();
        Private("Start").Invoke(plugin, null);
        BodyCatalog.availability.MakeAvailable();
        Body = BodyCatalog.FindBodyPrefab("MageBody");
        Model = Body.GetComponent<ModelLocator>().modelTransform.gameObject;
    }

    /// <summary>
    /// Single throws unless exactly one non-public member has this name, so an overloaded name
    /// fails here.
    /// </summary>
    public static MemberInfo PrivateMember(string name) =>
        typeof(AuraIvyliafinnePlugin).GetMember(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Single();
    public static MethodInfo Private(string name) => (MethodInfo)PrivateMember(name);

    public static string Log(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }
}

[CollectionDefinition("Plugin")]
public class PluginCollection : ICollectionFixture<StartedPlugin> { }

[Collection("Plugin")]
public class PluginTests
{
    private readonly StartedPlugin started;
    public PluginTests(StartedPlugin started) { this.started = started; }

    private SkinDef[] Skins => started.Model.GetComponent<ModelSkinController>().skins;
    /// <summary>
    /// Single also checks that exactly one transform with that name exists under the model.
    /// </summary>
    private Transform Bone(string name) => started.Model.GetComponentsInChildren<Transform>().Single(bone => bone.name == name);

    [Fact]
    public void Start_LoadsTheBundleAndGivesItsMaterialTheGameShader()
    {
        // assetBundle is a static field, so it is read with a null instance.
        AssetBundle bundle = (AssetBundle)((FieldInfo)StartedPlugin.PrivateMember("assetBundle")).GetValue(null);
        Shader shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
        // The same shader instance shows that the material's shader was replaced by the
        // addressable one.
        Assert.Same(shader, bundle.LoadAsset<Material>("Assets/AuraMod/Resources/AuraAllOne.mat").shader);
    }

    [Fact]
    public void EveryLanguageLoad_NamesTheSkin_AndSpanishInAnyCase()
    {
        // "ES" is upper case, so the check covers language names in any case.
        foreach ((string name, string skinName) in new[] { ("en", "Aura"), ("ES", "Aurora Ivyliafinne") })
        {
            Language language = new Language(name);
            language.LoadStrings();
            Assert.Equal(skinName, language.GetLocalizedStringByToken("PELVARIA_SKIN_AURAMAGESKINDEF_NAME"));
        }
    }

    [Fact]
    public void BodyCatalogAvailable_AddsTheAuraSkinToMageBody()
    {
        Renderer[] renderers = started.Model.GetComponentsInChildren<Renderer>(true);
        SkinDef skin = Skins.Last();
        // Two skins are expected: the default one plus Aura, added once.
        Assert.Equal(2, Skins.Length);
        Assert.Same(Skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(started.Body)]);
        Assert.Equal(("AuraMageSkinDef", "PELVARIA_SKIN_AURAMAGESKINDEF_NAME", "AuraMageSkinDefIcon"), (skin.name, skin.nameToken, skin.icon.name));
        Assert.Same(started.Model, skin.rootObject);
        Assert.Same(Skins[0], Assert.Single(skin.baseSkins));
        Assert.Same(started.Unlockable, skin.unlockableDef);
        CharacterModel.RendererInfo info = Assert.Single(skin.rendererInfos);
        Assert.Equal(("AuraAllOne", "HGStandard", ShadowCastingMode.TwoSided), (info.defaultMaterial.name, info.defaultMaterial.shader.name, info.defaultShadowCastingMode));
        Assert.Same(renderers[7], info.renderer);
        Assert.Equal("mdlAuraBody", skin.meshReplacements[0].mesh.name);
        Assert.Same(renderers[7], skin.meshReplacements[0].renderer);
        // The second replacement carries no mesh, for renderer 6.
        Assert.Null(skin.meshReplacements[1].mesh);
        Assert.Same(renderers[6], skin.meshReplacements[1].renderer);
    }

    [Fact]
    public void SkinBuild_WithoutMageBodyOrWithAFailingField_LogsWhyAndAddsNoSkin()
    {
        SkinDef[] skins = Skins;
        // With no prefabs, FindBodyPrefab gives null, so the init reports that MageBody is
        // missing. The prefabs go back before any assert can fail.
        BodyCatalog.SetBodyPrefabs(new GameObject[0]);
        string log = StartedPlugin.Log(() => StartedPlugin.Private("BodyCatalogInit").Invoke(null, null));
        BodyCatalog.SetBodyPrefabs(new[] { started.Body });
        Assert.Contains("Failed to add \"AuraMageSkinDef\" skin because \"MageBody\" doesn't exist", log);

        // With no default skin, filling Base Skins indexes an empty array. The log should show the
        // field and the IndexOutOfRangeException, and no skin should be added.
        started.Model.GetComponent<ModelSkinController>().skins = new SkinDef[0];
        log = StartedPlugin.Log(() => StartedPlugin.Private("BodyCatalogInit").Invoke(null, null));
        Assert.Empty(Skins);
        started.Model.GetComponent<ModelSkinController>().skins = skins;
        Assert.Contains("Failed to add \"AuraMageSkinDef\" skin to \"MageBody\"", log);
        Assert.Contains("Field causing issue: Base Skins", log);
        Assert.Contains("IndexOutOfRangeException", log);
    }

    [Fact]
    public void ApplyingAuraThenTheDefaultSkin_PutsTheAccessoriesOnAndTakesThemOff()
    {
        SkinnedMeshRenderer[] renderers = started.Model.GetComponentsInChildren<SkinnedMeshRenderer>();
        // These are the original arrays. TakeOff and PutOn assign new arrays and do not edit the
        // old ones, so the originals stay untouched for the element-wise comparison below.
        Transform[][] bonesBefore = renderers.Select(renderer => renderer.bones).ToArray();

        Skins.Last().Apply(started.Model);
        Transform ears = Bone("EarBase"), hair = Bone("HairRoot"), skirt = Bone("skirtRoot");
        // The ears and hair copies hang under head, and the skirt copy under stomach.
        Assert.Equal((Bone("head"), Bone("head"), Bone("stomach")), (ears.parent, hair.parent, skirt.parent));
        // The 70 bones plus three one-transform copies inserted at 30, 37 and 68 make 73, in every
        // renderer.
        Assert.All(renderers, renderer => Assert.Equal((73, ears, hair, skirt), (renderer.bones.Length, renderer.bones[30], renderer.bones[37], renderer.bones[68])));
        DynamicBone earBone = ears.GetComponent<DynamicBone>(), skirtBone = skirt.GetComponent<DynamicBone>();
        Assert.Equal((ears, 0.8f, 0.6f, 0.2f, 0.202f), (earBone.m_Root, earBone.m_Damping, earBone.m_Elasticity, earBone.m_Stiffness, earBone.m_Inert));
        Assert.Equal((hair, 0.2f), (hair.GetComponent<DynamicBone>().m_Root, hair.GetComponent<DynamicBone>().m_Damping));
        Assert.Equal((skirt, 0.559f, 0.1f, 2.19f), (skirtBone.m_Root, skirtBone.m_Damping, skirtBone.m_Radius, skirtBone.m_EndLength));
        Assert.Equal(new[] { Bone("thigh.l"), Bone("thigh.r") }, skirtBone.m_Colliders.Select(collider => collider.transform));
        Assert.All(skirtBone.m_Colliders, collider => Assert.Equal((DynamicBoneCollider.Direction.Y, 0.1f, 0.4f, 0.23f), (collider.m_Direction, collider.m_Radius, collider.m_Height, collider.m_Center.y)));

        Skins[0].Apply(started.Model);
        Assert.False(ears || hair || skirt);
        // The colliders sat on the model's own thigh bones, so this checks that they were
        // destroyed separately from the copies.
        Assert.Empty(started.Model.GetComponentsInChildren<DynamicBoneCollider>());
        Assert.Equal(bonesBefore, renderers.Select(renderer => renderer.bones));
    }

    [Fact]
    public void ApplyingAuraToAModelWithoutItsBones_LogsTheFailureAndReturns()
    {
        // mdlBare has no bones, so the first modification, at the lowest index under "head", makes
        // FindBone throw. SkinDefApply logs that instead of throwing.
        string log = StartedPlugin.Log(() => Skins.Last().Apply(new GameObject("mdlBare")));
        Assert.Contains("[Warning:AuraIvyliafinne] Failed to apply the modifications of \"AuraMageSkinDef\" to \"mdlBare\"", log);
        Assert.Contains("has no bone named \"head\"", log);
    }
}
