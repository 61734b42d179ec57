// Does the game's part, on the stand-ins in stubs/: builds TreebotBody, loads the plugin as
// BepInEx does, makes the body catalog available and loads a language, then prints the body's
// skins. What the plugin logs shows on the same output.
using System;
using System.Collections.Generic;
using MadVeteran_Rex;
using RoR2;
using UnityEngine;

GameObject body = new("TreebotBody");
GameObject model = new("mdlTreebot");
body.AddComponent<ModelLocator>().modelTransform = model.transform;
ModelSkinController skinController = model.AddComponent<ModelSkinController>();
SkinDef defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
defaultSkin.name = "skinTreebotDefault";
defaultSkin.nameToken = "TREEBOT_DEFAULT_SKIN_NAME";
skinController.skins = new[] { defaultSkin };
foreach (string rendererName in new[] { "TreebotBotMesh", "TreebotFlowerMesh", "TreebotLeafletMesh", "TreebotRootMesh" })
{
    GameObject part = new(rendererName);
    part.transform.SetParent(model.transform);
    part.AddComponent<Renderer>();
}
BodyCatalog.SetBodyPrefabs(new[] { body });

new GameObject("BepInEx_Manager").AddComponent<MadVeteran_RexPlugin>();

BodyCatalog.availability.MakeAvailable();

Language language = new(new Dictionary<string, string> { ["TREEBOT_DEFAULT_SKIN_NAME"] = "Default" });
language.LoadStrings();

foreach (SkinDef skin in skinController.skins)
{
    Console.WriteLine($"{skin.name}: \"{language.GetLocalizedStringByToken(skin.nameToken)}\", icon: {skin.icon?.name}");
    foreach (CharacterModel.RendererInfo info in skin.skinDefParams?.rendererInfos ?? Array.Empty<CharacterModel.RendererInfo>())
    {
        Console.WriteLine($"  renderer {info.renderer.name}: {info.defaultMaterial.name}, shader {info.defaultMaterial.shader.name}");
    }
    foreach (SkinDefParams.MeshReplacement replacement in skin.skinDefParams?.meshReplacements ?? Array.Empty<SkinDefParams.MeshReplacement>())
    {
        Console.WriteLine($"  mesh on {replacement.renderer.name}: {replacement.mesh.name}");
    }
}
