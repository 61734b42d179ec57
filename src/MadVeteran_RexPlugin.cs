/*
 * A BepInEx plugin that adds a new skin to the game's TreebotBody character, using assets loaded
 * from a bundle embedded in this assembly. Start stores the instance, loads the bundle, hooks
 * Language.LoadStrings, switches some bundle materials to game shaders, and defers skin creation
 * until the body catalog is available. The bundle must be loaded before ReplaceShaders and the
 * catalog callback run, since both read it with the null-forgiving operator. Skin fields are
 * filled inside TryCatchThrow wrappers that tag failures with a field label, while the Throw
 * helpers tag failing array elements with an index; the skin method's catch blocks read both to
 * build warnings.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using MonoMod.RuntimeDetour.HookGen;

namespace MadVeteran_Rex
{
    /// <summary>
    /// The GUID, display name and version identify the plugin to BepInEx.
    /// </summary>
    [BepInPlugin("com.BraneLor.MadVeteran_Rex", "MadVeteran_Rex", "1.0.0")]
    public class MadVeteran_RexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Thrown by TryCatchThrow: the message is the label of the skin field being set, and the
        /// inner exception is the actual cause.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception? innerException) : base(message, innerException) { }
        }

        /// <summary>
        /// Thrown by the Throw helpers; Index is the position of the array element that failed,
        /// which the skin method's catch block prints when this is the inner exception.
        /// </summary>
        private class ElementException : Exception
        {
            public int Index {
                get;
            }

            public ElementException(int index, string message) : base(message)
            {
                Index = index;
            }
        }

        /// <summary>
        /// Keeps a reference to each bundle material whose shader was replaced.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new();

        /// <summary>
        /// Set once in Start; later code dereferences it with "!", so it relies on Start having
        /// loaded the embedded resource first.
        /// </summary>
        private static AssetBundle? assetBundle;

        internal static MadVeteran_RexPlugin? Instance {
            get;
            private set;
        }

        internal static ManualLogSource? InstanceLogger {
            get => Instance?.Logger;
        }

        /// <summary>
        /// Instance is set first so InstanceLogger works from the static methods. BodyCatalogInit
        /// is only registered here; it runs later, once the catalog reports it is available.
        /// </summary>
        private void Start()
        {
            Instance = this;

            // Initialize AssetBundle
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MadVeteran_Rex.branelormadveteran_rex"))
            {
                // GetManifestResourceStream returns null when no embedded resource has this exact
                // name.
                assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
            }

            // Add skins to survivors when they are available
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Add language

            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>) LanguageLoadStrings);

            // Switch the skin's materials to the game's own shaders

            ReplaceShaders();
        }

        /// <summary>
        /// Points the plant and steel materials at HGStandard and the glass material at
        /// HGCloudRemap, so they render with the game's shaders instead of the ones stored in the
        /// bundle.
        /// </summary>
        private static void ReplaceShaders()
        {
            string[] mats = {
                    "Assets/Skins/SkinAsset/Vanilla/MadVeteran/NeoRex/BioRexPlantMat.mat",
                    "Assets/Skins/SkinAsset/Vanilla/MadVeteran/NeoRex/BioRexSteelMat.mat",
                };

            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", mats);

            mats = new[]
                {
                    "Assets/Skins/SkinAsset/Vanilla/MadVeteran/NeoRex/BioRexGlassMat.mat"
                };

            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGCloudRemap.shader", mats);
        }
        /// <summary>
        /// WaitForCompletion blocks until the Addressables load finishes, so the shaders are
        /// assigned synchronously during Start. LoadAsset returns null for a path that is not in
        /// the bundle.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (var matPath in materialPaths)
            {
                Material mat = assetBundle!.LoadAsset<Material>(matPath);
                mat.shader = shader;
                materialsWithRoRShader.Add(mat);
            }
        }

        /// <summary>
        /// orig runs first so the game's own strings are loaded before this token is added. The
        /// token is the same nameToken the SkinDef uses.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);

            self.SetStringByToken("BRANELOR_SKIN_MADVETREXSKINDEF_NAME", "Synergized");
        }



        private static void BodyCatalogInit()
        {
            // The only work done once the body catalog is ready.
            AddTreebotBodyMadVetRexSkinDefSkin();
        }


        /// <summary>
        /// Walks body prefab, then ModelLocator, then model, then ModelSkinController, logging a
        /// warning and returning at the first missing link. The SkinDef is appended to the
        /// controller only as the last step, so an exception anywhere earlier leaves the skins
        /// array unchanged.
        /// </summary>
        private static void AddTreebotBodyMadVetRexSkinDefSkin()
        {
			const string bodyName = "TreebotBody";
			const string skinName = "MadVetRexSkinDef";

            try
            {
                GameObject bodyToAddSkin = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyToAddSkin)
                {
                    InstanceLogger!.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyToAddSkin.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger!.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                // If modelTransform is missing, this throws and the general catch below handles
                // it.
                GameObject model = modelLocator.modelTransform.gameObject;
                // "null!" only silences the nullable warning; the check below rejects both a
                // missing model and a missing controller.
                ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null!;
                if (!skinController)
                {
                    InstanceLogger!.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

				// Passing true also collects renderers on inactive objects, so renderers that are
				// switched off can still be matched by name.
				Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

				Light[] lights = model.GetComponentsInChildren<Light>(true);
				SkinDef Skin = ScriptableObject.CreateInstance<SkinDef>();
				SkinDefParams skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
				// Renderer, mesh and other replacement data go into skinParams, which is linked to
				// the skin here.
				Skin.skinDefParams = skinParams;
				TryCatchThrow("Icon", () => Skin.icon = assetBundle!.LoadAsset<Sprite>(@"Assets\SkinMods\MadVeteran_Rex\Icons\MadVetRexSkinDefIcon.png"));
				Skin.name = skinName;
				Skin.nameToken = "BRANELOR_SKIN_MADVETREXSKINDEF_NAME";
				Skin.rootObject = model;
                
                // Uses the controller's first skin as the base. An empty or null skins array
                // raises an ElementException with index 0, which is reported under "Base Skins".
                TryCatchThrow("Base Skins", () => Skin.baseSkins = new SkinDef[]
				{
					// Base Skin
					ThrowIfOutOfBounds(0, "Index 0 is out of bounds of skins array", skinController.skins, 0),
					
				});
			
				
				// Leaves the skin with no unlockable attached.
				TryCatchThrow("Unlockable Name", () => Skin.unlockableDef = null);
				TryCatchThrow("Game Object Activations", () => skinParams.gameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>());
				// Four entries, each binding a renderer found by name to a bundle material. The
				// index given to ThrowIfNull matches the entry's position, so a missing
				// "TreebotLeafletMesh" is logged as element 2 of "Renderer Infos". The plant
				// material is used twice, and only those two entries ignore overlays.
				TryCatchThrow("Renderer Infos", () => skinParams.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new()
                    {
						defaultMaterial = assetBundle!.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/MadVeteran/NeoRex/BioRexPlantMat.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = true,
						renderer = ThrowIfNull(0, "There is no renderer with the name \"TreebotBotMesh\"", renderers.FirstOrDefault((Renderer r) => r.name == "TreebotBotMesh")!),
                    },
                    new()
                    {
						defaultMaterial = assetBundle!.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/MadVeteran/NeoRex/BioRexSteelMat.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = ThrowIfNull(1, "There is no renderer with the name \"TreebotFlowerMesh\"", renderers.FirstOrDefault((Renderer r) => r.name == "TreebotFlowerMesh")!),
                    },
                    new()
                    {
						defaultMaterial = assetBundle!.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/MadVeteran/NeoRex/BioRexGlassMat.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = ThrowIfNull(2, "There is no renderer with the name \"TreebotLeafletMesh\"", renderers.FirstOrDefault((Renderer r) => r.name == "TreebotLeafletMesh")!),
                    },
                    new()
                    {
						defaultMaterial = assetBundle!.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/MadVeteran/NeoRex/BioRexPlantMat.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = true,
						renderer = ThrowIfNull(3, "There is no renderer with the name \"TreebotRootMesh\"", renderers.FirstOrDefault((Renderer r) => r.name == "TreebotRootMesh")!),
                    },
                });
				// Uses the same renderer lookups and indices as the renderer infos; each mesh is
				// bound to its renderer, not matched by name.
				TryCatchThrow("Mesh Replacements", () => skinParams.meshReplacements = new SkinDefParams.MeshReplacement[]
                {
                    new()
                    {
						mesh = assetBundle!.LoadAsset<Mesh>(@"Assets\SkinMods\MadVeteran_Rex\Meshes\BioBarklegsMesh.mesh"),
						renderer = ThrowIfNull(0, "There is no renderer with the name \"TreebotBotMesh\"", renderers.FirstOrDefault((Renderer r) => r.name == "TreebotBotMesh")!),
                    },
                    new()
                    {
						mesh = assetBundle!.LoadAsset<Mesh>(@"Assets\SkinMods\MadVeteran_Rex\Meshes\BioBotMesh.mesh"),
						renderer = ThrowIfNull(1, "There is no renderer with the name \"TreebotFlowerMesh\"", renderers.FirstOrDefault((Renderer r) => r.name == "TreebotFlowerMesh")!),
                    },
                    new()
                    {
						mesh = assetBundle!.LoadAsset<Mesh>(@"Assets\SkinMods\MadVeteran_Rex\Meshes\BioGlassBotMesh.mesh"),
						renderer = ThrowIfNull(2, "There is no renderer with the name \"TreebotLeafletMesh\"", renderers.FirstOrDefault((Renderer r) => r.name == "TreebotLeafletMesh")!),
                    },
                    new()
                    {
						mesh = assetBundle!.LoadAsset<Mesh>(@"Assets\SkinMods\MadVeteran_Rex\Meshes\BioplantMesh.mesh"),
						renderer = ThrowIfNull(3, "There is no renderer with the name \"TreebotRootMesh\"", renderers.FirstOrDefault((Renderer r) => r.name == "TreebotRootMesh")!),
                    },
                });
			    // These fields get empty arrays rather than null.
			    TryCatchThrow("Light Infos", () => skinParams.lightReplacements = new CharacterModel.LightInfo[0]);
			    TryCatchThrow("Minion Skin Replacements", () => skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>());
			    TryCatchThrow("Projectile Ghost Replacements", () => skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>());
				// Array.Resize replaces the field with a copy one slot longer, so the new skin's
				// index equals the old length; with 2 existing skins it goes into slot 2.
				Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
				skinController.skins[skinController.skins.Length - 1] = Skin;

			}
			catch (FieldException e)
			{
				// A failure in one wrapped field. When the cause came from a Throw helper, the
				// element index is logged too; a missing "TreebotRootMesh" logs "Field causing
				// issue: Renderer Infos, element: 3".
				if (e.InnerException is ElementException inner)
				{
					InstanceLogger!.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
					InstanceLogger!.LogWarning($"Field causing issue: {e.Message}, element: {inner.Index}");
					InstanceLogger!.LogWarning($"{inner.Message}");
					InstanceLogger!.LogError(e.InnerException);
				}
				else
				{
					InstanceLogger!.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
					InstanceLogger!.LogWarning($"Field causing issue: {e.Message}");
					InstanceLogger!.LogError(e.InnerException);
				}
			}
			catch (Exception e)
			{
				// Handles exceptions raised outside the wrappers, such as the modelTransform
				// access or the array resize.
				InstanceLogger!.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
				InstanceLogger!.LogError(e);
			}
        }

        /// <summary>
        /// Returns the value unchanged when it passes, so it can be used inline in an initializer;
        /// the Enum constraint limits it to enum values.
        /// </summary>
        private static T ThrowIfEquals<T>(int index, string message, T value, T expected) where T : Enum
        {
            if (value.Equals(expected))
            {
                throw new ElementException(index, message);
            }
			return value;
        }
		/// <summary>
		/// index is the element number reported in the log; elementIndex is the array slot that is
		/// read. A null array or an elementIndex at or past Length throws.
		/// </summary>
		private static T ThrowIfOutOfBounds<T>(int index, string message, T[] array, int elementIndex) where T : class
		{
			if (array == null || array.Length <= elementIndex)
			{
				throw new ElementException(index, message);
			}
			return array[elementIndex];
		}
		/// <summary>
		/// Because T is generic, == compares references here, and Unity's overloaded equality for
		/// destroyed objects is not used.
		/// </summary>
		private static T ThrowIfNull<T>(int index, string message, T value) where T : class
		{
			if (value == null)
			{
				throw new ElementException(index, message);
			}
			return value;
		}

		/// <summary>
		/// Turns any exception from the action into a FieldException labelled with message; a null
		/// action does nothing.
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
        /// Adds T only when the object exists and has no T yet, so calling it repeatedly never
        /// stacks duplicate components.
        /// </summary>
        private static void TryAddComponent<T>(GameObject obj) where T : Component
		{
			if (obj && !obj.GetComponent<T>())
			{
				obj.AddComponent<T>();
			}
        }

        /// <summary>
        /// Matches by name prefix and returns the first match in GetComponentsInChildren order,
        /// which starts with the object itself; inactive children are skipped. Returns null when
        /// nothing matches.
        /// </summary>
        private static GameObject GetChildGameObject(GameObject fromGameObject, string withName)
        {
            foreach (Transform transform in fromGameObject.GetComponentsInChildren<Transform>())
            {
                if (transform.name.StartsWith(withName))
                {
                    return transform.gameObject;
                }
            }
            return null;
        }
    }
}
