// The host's part: the game's content, BepInEx loading the plug-in, Unity starting it, and the game's
// own calls after that, each printing what it gave.
using System.Reflection;
using AuraIvyliafinne;
using RoR2;
using UnityEngine;

// The content must exist before Start, because the plug-in's Start gives its bundle material the
// HGStandard shader registered here.
StandInContent.SetUp();
AuraIvyliafinnePlugin plugin = new GameObject("BepInEx_Manager").AddComponent<AuraIvyliafinnePlugin>();
// Start is non-public, so it is invoked through reflection, in the way Unity calls it on a new
// component.
typeof(AuraIvyliafinnePlugin).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, null);
// Making the catalog available runs the callbacks queued while Start ran, and this is what adds
// the Aura skin to MageBody.
BodyCatalog.availability.MakeAvailable();

// Each load runs through the plug-in's hook on LoadStrings, which supplies the skin's name; "es"
// gives the Spanish one.
foreach (string languageName in new[] { "en", "es" })
{
    Language language = new Language(languageName);
    language.LoadStrings();
    Console.WriteLine($"Skin name in \"{languageName}\": {language.GetLocalizedStringByToken("PELVARIA_SKIN_AURAMAGESKINDEF_NAME")}");
}

GameObject body = BodyCatalog.FindBodyPrefab("MageBody");
SkinDef[] skins = BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)];
Console.WriteLine("MageBody's skins: " + string.Join(", ", skins.Select(skin => skin.name)));

// Aura is appended after the default skin, so it is last.
SkinDef aura = skins.Last();
Console.WriteLine($"{aura.name}: material {aura.rendererInfos[0].defaultMaterial.name} with shader {aura.rendererInfos[0].defaultMaterial.shader.name}, mesh {aura.meshReplacements[0].mesh.name}");

GameObject model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
// Applying Aura and then the default skin shows the accessory bones and DynamicBones put on and
// then taken off again.
foreach (SkinDef skin in new[] { aura, skins[0] })
{
    skin.Apply(model);
    Console.WriteLine($"After {skin.name}: {model.GetComponentsInChildren<SkinnedMeshRenderer>()[7].bones.Length} bones");
    foreach (DynamicBone dynamicBone in model.GetComponentsInChildren<DynamicBone>())
        Console.WriteLine($"  {dynamicBone.name} under {dynamicBone.transform.parent.name}, with a DynamicBone");
    foreach (DynamicBoneCollider collider in model.GetComponentsInChildren<DynamicBoneCollider>())
        Console.WriteLine($"  a DynamicBoneCollider on {collider.name}");
}
