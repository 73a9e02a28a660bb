/*
 * Collects the materials of mod prefabs and later points their shaders at shaders already loaded
 * in the game. Replace registers a prefab and gathers the shared materials of all its renderers,
 * except on a dedicated server. runMaterialFix first caches the shaders of every loaded asset
 * bundle. Then, for each collected material whose shader name contains "Brivovel", it builds a new
 * name through setProperShader and checkNaming and assigns the shader that GetShaderByName finds.
 * All state is kept in static collections shared across calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PlayerColors {
public class ShaderReplacment {

    public static List<GameObject> prefabsToReplaceShader = new List<GameObject>();
    public static List<Material> materialsInPrefabs = new List<Material>();
    public static List<Shader> shaders = new List<Shader>();
    /// <summary>
    /// The set keeps each shader once, but runMaterialFix appends the whole set to the shaders list
    /// on every call, so that list can hold repeats.
    /// </summary>
    static readonly HashSet<Shader> CachedShaders = new HashSet<Shader>();
    public static bool debug = true;

    public static Shader GetShaderByName(string name)
    {
        // Null or blank names return null before either cache is touched.
        if (string.IsNullOrWhiteSpace(name))
            return null;

        string target = name.Trim();

        // Destroyed Unity objects compare equal to null, so shaders unloaded since they were
        // cached are purged here.
        shaders.RemoveAll(item => item == null);
        CachedShaders.RemoveWhere(item => item == null);

        // The lookup order is the cached list, then Shader.Find, then a scan of every shader
        // object currently loaded, which also reaches shaders that come from asset bundles.
        Shader shader = shaders.Find(item => item != null && item.name == target);
        if (shader != null)
            return shader;

        shader = Shader.Find(target);

        if (shader == null) {
            Shader[] loadedShaders = Resources.FindObjectsOfTypeAll<Shader>();
            for (int i = 0; i < loadedShaders.Length; i++) {
                Shader loadedShader = loadedShaders[i];
                if (loadedShader != null && loadedShader.name == target) {
                    shader = loadedShader;
                    break;
                }
            }
        }

        // A found shader is cached in both collections, so the next lookup for the same name stops
        // at the list search.
        if (shader != null) {
            shaders.Add(shader);
            CachedShaders.Add(shader);
        }

        return shader;
    }

    public static void Replace(GameObject gameObject)
    {
        // On a dedicated server nothing is recorded, so runMaterialFix has no materials to change
        // there.
        if (new ZNet().IsDedicated())
            return;

        prefabsToReplaceShader.Add(gameObject);

        ShaderReplacment.GetMaterialsInPrefab(gameObject);
    }

    public static void GetMaterialsInPrefab(GameObject gameObject)
    {
        // Passing true includes renderers on inactive children. Materials shared by several
        // renderers or prefabs are stored once, checked by a linear Contains.
        Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++) {
            Renderer renderer = renderers[i];
            Material[] materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0) {
                continue;
            }

            for (int j = 0; j < materials.Length; j++) {
                Material material = materials[j];
                if (material != null) {
                    if (!materialsInPrefabs.Contains(material)) {
                        materialsInPrefabs.Add(material);
                    }
                }
            }


        }
    }

    public static void getMeShaders()
    {
        AssetBundle[] bundles = Resources.FindObjectsOfTypeAll<AssetBundle>();
        foreach (AssetBundle bundle in bundles) {
            IEnumerable<Shader> bundleShaders;
            try {
                // Streamed scene bundles cannot use LoadAllAssets, so each asset name is loaded
                // one at a time as a Shader and nulls are dropped. The "&& bundle" part uses
                // Unity's bool conversion, which is false for a destroyed bundle.
                bundleShaders = bundle.isStreamedSceneAssetBundle && bundle
                    ? bundle.GetAllAssetNames().Select(bundle.LoadAsset<Shader>).Where(shader => shader != null)
                    : bundle.LoadAllAssets<Shader>();
            } catch (IOException) {
                // A bundle that throws an IOException while loading is skipped, and the remaining
                // bundles are still scanned.
                continue;
            }
            if (bundleShaders == null) {
                continue;
            }
            foreach (Shader shader in bundleShaders) {
                if (shader != null)
                    CachedShaders.Add(shader);
            }
        }
    }

    /// <summary>
    /// Only materials whose shader name contains "Brivovel" are swapped. "Standard" and names
    /// containing "ScrollingTex" keep their shader.
    /// </summary>
    public static void runMaterialFix()
    {
        // The shaders have to be cached before the loop, since setProperShader resolves names
        // through GetShaderByName.
        getMeShaders();
        shaders.AddRange(CachedShaders);
        foreach(Material material in materialsInPrefabs) {
            if (material == null) {
                continue;
            }

            var shader = material.shader;
            if (shader == null) {
                continue;
            }

            string shaderName = shader.name;
            if (shaderName == "Standard") {
                continue;
            }
            if (shaderName.Contains("ScrollingTex")) {
                continue ;
            }
            if (!(shaderName.Contains("Brivovel"))) {
                continue ;
            }
            setProperShader(material, shaderName); 
        }
    }

    static void setProperShader(Material material, string shaderName) {

        // Brivovel -> Custom
        string newShaderName = shaderName.Replace("Brivovel", "Custom");
        // Example: "Brivovel/Standard Unlit" becomes "Custom/Standard Unlit", which checkNaming
        // turns into "Particles/Standard Unlit2".
        newShaderName = checkNaming(newShaderName);
        Shader shader = GetShaderByName(newShaderName);
        if (shader == null) {
            Launch.LogWarningOnce("Infrastructure/Resources/ShaderReplacment.cs:1", "Shader not found "+newShaderName);
            return;
        }
        material.shader = shader;
    }
      /// <summary>
      /// Every test checks the original name, so a later match overwrites an earlier result, and a
      /// name that matches no test comes back unchanged. For example, "Custom/Standard Surface2"
      /// becomes "Particles/Standard Surface2" and then "Particles/Standard Surface".
      /// "Custom/Standard Unlit2" becomes "Particles/Standard Unlit2", then "Particles/Standard
      /// Unlit22", and finally "Particles/Standard Unlit2" again.
      /// </summary>
      static string checkNaming(string name) {
        string result = name;
        if (name.Contains("Bumped")) {
            result = name.Replace("Custom", "Lux Lit Particles");
        }
        if (name.Contains("Tess Bumped")) {
            result = name.Replace("Custom", "Lux Lit Particles");
        }
        if (name.Contains("Standard Surface")) {
            result = name.Replace("Custom", "Particles");
            result = result.Replace("Standard Surface2", "Standard Surface");
        }
        if (name.Contains("Standard Unlit")) {
            result = name.Replace("Custom", "Particles");
            result = result.Replace("Standard Unlit", "Standard Unlit2");
            result = result.Replace("Standard Unlit22", "Standard Unlit2");
        }

        return result;
    }

        
}
}
