// Stand-in for the game's own types: the body catalog, the skin types and the language table,
// with only the members that the plugin, the example and the tests use.
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    /// <summary>
    /// Callbacks given before MakeAvailable wait for it; later ones run at once.
    /// </summary>
    public class ResourceAvailability
    {
        private bool available;

        private Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
                return;
            }
            onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            Action callbacks = onAvailable;
            onAvailable = null;
            callbacks?.Invoke();
        }
    }

    public static class BodyCatalog
    {
        public static readonly ResourceAvailability availability = new();

        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs) => bodyPrefabs = newBodyPrefabs;

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(body => body.name == bodyName);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class SkinDef : ScriptableObject
    {
        public SkinDefParams skinDefParams;
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
    }

    public class SkinDefParams : ScriptableObject
    {
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public CharacterModel.LightInfo[] lightReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        /// <summary>
        /// Empty here, unlike the game, where these activation and replacement structs carry fields
        /// such as the object or prefab they apply to.
        /// </summary>
        public struct GameObjectActivation { }

        public struct MeshReplacement
        {
            public Mesh mesh;
            public Renderer renderer;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public Renderer renderer;
        }

        public struct LightInfo { }
    }

    public class UnlockableDef : ScriptableObject { }

    public class Language
    {
        private readonly Dictionary<string, string> ownStrings;

        private readonly Dictionary<string, string> strings = new();

        /// <summary>
        /// Unlike the game, which reads a language's strings from its files, this stub takes them
        /// as a dictionary given here.
        /// </summary>
        public Language(Dictionary<string, string> ownStrings) => this.ownStrings = ownStrings;

        /// <summary>
        /// Fills the table afresh from the language's own strings, through the hooks added for
        /// this method, so a token set before is lost.
        /// </summary>
        public void LoadStrings() => HookEndpointManager.Hooked<Language>(typeof(Language).GetMethod(nameof(LoadStrings)), FillStrings)(this);

        private static void FillStrings(Language self)
        {
            self.strings.Clear();
            foreach (KeyValuePair<string, string> pair in self.ownStrings)
            {
                self.strings[pair.Key] = pair.Value;
            }
        }

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out string localizedString) ? localizedString : token;
    }
}
