/*
 * Swaps the vanilla health-upgrade decal on a cloned prefab for a PNG embedded in this assembly.
 * Apply loads the PNG once into a cached Texture2D. It then gives each renderer material whose
 * main texture name contains the vanilla texture name a new material copy that uses this texture.
 * It returns false when nothing was replaced, in which case the prefab keeps its original look.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace EvnoFen
{
    internal static class UpgradeDecal
    {
        private const string ResourceName =
            "EvnoFen.Assets.EvnoFen_Albedo.png";
        private const string VanillaTextureName = "Upgrade_Health_Albedo";
        private static Texture2D _texture;

        internal static bool Apply(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }

            var texture = LoadTexture();
            if (texture == null)
            {
                return false;
            }

            int replaced = 0;
            // The true argument includes inactive children, so decals on disabled parts are
            // replaced too.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, which is why the edited array is
                // written back below whenever something changed.
                var materials = renderer.sharedMaterials;
                var changed = false;
                for (var index = 0; index < materials.Length; index++)
                {
                    var material = materials[index];
                    if (!UsesVanillaHealthTexture(material))
                    {
                        continue;
                    }
                    if (material.mainTexture != null)
                    {
                        // The one cached texture takes the sampling settings of each matched
                        // material in turn, so with several matches the last one's settings
                        // remain.
                        texture.filterMode = material.mainTexture.filterMode;
                        texture.wrapMode = material.mainTexture.wrapMode;
                        texture.anisoLevel = material.mainTexture.anisoLevel;
                    }
                    // Never assign the embedded PNG to the source prefab's shared material in place.
                    var materialCopy = new Material(material)
                    {
                        name = $"{material.name} - EvnoFen"
                    };
                    materialCopy.mainTexture = texture;
                    materials[index] = materialCopy;
                    changed = true;
                    replaced++;
                }
                if (changed)
                {
                    renderer.sharedMaterials = materials;
                }
            }

            if (replaced == 0)
            {
                // Report that clearly, but keep the gameplay upgrade on the vanilla visual and physics prefab.
                Plugin.Log.LogWarning(
                    $"Could not find a prefab material using '{VanillaTextureName}'. The vanilla health decal will remain visible.");
                return false;
            }

            Plugin.Log.LogInfo($"Applied the embedded inventory-slot decal to {replaced} prefab material(s).");
            return true;
        }

        private static bool UsesVanillaHealthTexture(Material material)
        {
            // Case-insensitive substring match on the texture name, so a name with extra text
            // around the vanilla name also matches.
            return material != null
                && material.mainTexture != null
                && material.mainTexture.name.IndexOf(
                    VanillaTextureName,
                    StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static Texture2D LoadTexture()
        {
            // Only a successful decode is cached. A missing resource or a failed decode returns
            // null and is tried again on the next call.
            if (_texture != null)
            {
                return _texture;
            }
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            if (stream == null)
            {
                Plugin.Log.LogError(
                    $"Embedded decal resource '{ResourceName}' was not found.");
                return null;
            }
            using var output = new MemoryStream();
            stream.CopyTo(output);
            // The 2x2 size is a placeholder, because LoadImage replaces the size and pixels with
            // the PNG's. Passing false to LoadImage keeps the pixel data readable.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = "EvnoFen_Albedo"
            };
            if (!texture.LoadImage(output.ToArray(), false))
            {
                // Destroys the unused texture so a failed decode leaves no object behind.
                UnityEngine.Object.Destroy(texture);
                Plugin.Log.LogError("Unity could not decode the embedded inventory-slot decal PNG.");
                return null;
            }
            _texture = texture;
            return _texture;
        }
    }
}
