/*
 * Runs the plugin end to end against the stubs. Body builds a body as the game lays it out, with
 * switches to drop the locator, the controller, the skins or one renderer. StartPlugin fills the
 * static body catalog, starts the plugin and captures what it logs. The tests then check three
 * things: the skin that is added, the skin name after language loads, and, for each way the body
 * can be wrong, the log line and the untouched skins array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MadVeteran_Rex;
using RoR2;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test sets up the body as the game would, starts the plugin as the host does, and reads
/// the plugin's log from standard output. One class, because the host is static state.
/// </summary>
public class PluginTests
{
    /// <summary>
    /// Order matters: index 2, TreebotLeafletMesh, is the renderer expected on HGCloudRemap, and
    /// the last, TreebotRootMesh, is the child Body makes inactive.
    /// </summary>
    private static readonly string[] RendererNames = { "TreebotBotMesh", "TreebotFlowerMesh", "TreebotLeafletMesh", "TreebotRootMesh" };

    /// <summary>
    /// The body, its ModelLocator, the model's ModelSkinController with skinCount skins, and a
    /// child with a Renderer for each name; the last child is inactive.
    /// </summary>
    private static GameObject Body(string bodyName, bool locator, bool controller, int skinCount, IEnumerable<string> rendererNames)
    {
        GameObject body = new(bodyName);
        GameObject model = new("mdlTreebot");
        if (locator)
        {
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
        }
        if (controller)
        {
            // These are fresh instances with no name or token. A skinCount of 0 gives an empty
            // array, not null, which is the Base Skins case in the theory.
            model.AddComponent<ModelSkinController>().skins = Enumerable.Range(0, skinCount).Select(_ => ScriptableObject.CreateInstance<SkinDef>()).ToArray();
        }
        // Starting at the model means that, with no renderer names, the model itself is the object
        // set inactive below.
        GameObject part = model;
        foreach (string rendererName in rendererNames)
        {
            part = new GameObject(rendererName);
            part.transform.SetParent(model.transform);
            part.AddComponent<Renderer>();
        }
        // With all four names this hides TreebotRootMesh. GetComponentsInChildren skips inactive
        // objects unless asked, so the first test's renderer check passes only if the plugin's
        // search includes inactive parts.
        part.SetActive(false);
        return body;
    }

    /// <summary>
    /// Starts the plugin as the host does once the catalog is available, and gives back its log.
    /// </summary>
    private static string StartPlugin(GameObject body)
    {
        // BodyCatalog is static, so each test puts in its own body before the plugin looks it up.
        BodyCatalog.SetBodyPrefabs(new[] { body });
        // Only the first call in a run changes anything; after that, availability is already set
        // and callbacks run at once.
        BodyCatalog.availability.MakeAvailable();
        TextWriter stdout = Console.Out;
        StringWriter log = new();
        // The plugin's log writes to Console.Out, and AddComponent runs Start before it returns,
        // so everything logged while starting lands in this writer.
        Console.SetOut(log);
        new GameObject("BepInEx_Manager").AddComponent<MadVeteran_RexPlugin>();
        Console.SetOut(stdout);
        return log.ToString();
    }

    [Fact]
    public void AddsTheSkinLastWithTheGameShaders()
    {
        GameObject body = Body("TreebotBody", true, true, 1, RendererNames);
        ModelSkinController controller = body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>();
        SkinDef defaultSkin = controller.skins[0];

        Assert.Equal("", StartPlugin(body));

        Assert.Equal(2, controller.skins.Length);
        Assert.Same(defaultSkin, controller.skins[0]);
        SkinDef skin = controller.skins[1];
        Assert.Equal("MadVetRexSkinDef", skin.name);
        Assert.Equal("BRANELOR_SKIN_MADVETREXSKINDEF_NAME", skin.nameToken);
        Assert.Equal(@"Assets\SkinMods\MadVeteran_Rex\Icons\MadVetRexSkinDefIcon.png", skin.icon.name);
        Assert.Equal(new[] { defaultSkin }, skin.baseSkins);
        CharacterModel.RendererInfo[] infos = skin.skinDefParams.rendererInfos;
        Assert.Equal(RendererNames, infos.Select(info => info.renderer.name));
        // The stub Addressables names each asset after its key, so these strings are the keys the
        // shaders were loaded by.
        Assert.Equal(new[] { "HGStandard", "HGStandard", "HGCloudRemap", "HGStandard" }.Select(shader => $"RoR2/Base/Shaders/{shader}.shader"), infos.Select(info => info.defaultMaterial.shader.name));
        // Mesh replacements must name the same renderers, in the same order, as the renderer
        // infos.
        Assert.Equal(infos.Select(info => info.renderer), skin.skinDefParams.meshReplacements.Select(replacement => replacement.renderer));
        Assert.All(skin.skinDefParams.meshReplacements, replacement => Assert.NotNull(replacement.mesh));
    }

    [Fact]
    public void SkinNameSurvivesEveryLanguageLoad()
    {
        StartPlugin(Body("TreebotBody", true, true, 1, RendererNames));
        Language language = new(new Dictionary<string, string> { ["BRANELOR_SKIN_MADVETREXSKINDEF_NAME"] = "Other" });

        // Each load refills the table from the language's own "Other" through the registered
        // hooks, so loading twice checks that the name is set again every time.
        language.LoadStrings();
        language.LoadStrings();

        Assert.Equal("Synergized", language.GetLocalizedStringByToken("BRANELOR_SKIN_MADVETREXSKINDEF_NAME"));
    }

    [Theory]
    [InlineData("CommandoBody", true, true, 1, null, "\"TreebotBody\" doesn't exist")]
    [InlineData("TreebotBody", false, true, 1, null, "doesn't have \"ModelLocator\" component")]
    [InlineData("TreebotBody", true, false, 1, null, "doesn't have \"ModelSkinController\" component")]
    [InlineData("TreebotBody", true, true, 0, null, "Field causing issue: Base Skins, element: 0")]
    [InlineData("TreebotBody", true, true, 1, "TreebotLeafletMesh", "Field causing issue: Renderer Infos, element: 2")]
    public void SaysWhyTheSkinIsNotAdded(string bodyName, bool locator, bool controller, int skinCount, string missingRenderer, string line)
    {
        // A null missingRenderer keeps all four names. Without TreebotLeafletMesh, the expected
        // error points at element 2, where that renderer sits in RendererNames.
        GameObject body = Body(bodyName, locator, controller, skinCount, RendererNames.Where(name => name != missingRenderer));
        // This is null when the locator or controller is absent, since GetComponent gives null
        // here; Assert.Same then compares null with null.
        SkinDef[] skins = body.GetComponent<ModelLocator>()?.modelTransform.gameObject.GetComponent<ModelSkinController>()?.skins;

        Assert.Contains(line, StartPlugin(body));

        // The same array reference shows that the plugin left the skins alone when it gave up.
        Assert.Same(skins, body.GetComponent<ModelLocator>()?.modelTransform.gameObject.GetComponent<ModelSkinController>()?.skins);
    }
}
