/*
 * Builds a catalogue of tattoo textures from one AssetBundle folder and blends a chosen tattoo
 * over a body texture into a shared RenderTexture. Initialize resets all state, seeds OrderedIds
 * with the "None" sentinel at index 0, and adds one id per loadable texture in sorted path order;
 * the lookup and cycling methods read Tattoos and OrderedIds. AcquireComposite and
 * ReleaseComposite must be paired through the returned cache key: composites are cached per base
 * and tattoo texture pair with a reference count and destroyed when it reaches zero. Dispose and a
 * repeated Initialize destroy every cached composite at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PlayerColors;

/// <summary>
/// Loads optional full-body tattoo textures from the shared AssetBundle.
/// Expected runtime asset root: assets/custom/brivovelcharacteredit/tattoo/
/// Each PNG/TGA/JPG/asset Texture2D becomes one tattoo ID, using the file name.
/// </summary>
public static class TattooManager
{
    public const string NoneId = "None";
    public const string TattooCustomDataKey = "BrivovelTattoo";
    /// <summary>
    /// Hashes the same text as TattooCustomDataKey, so both keys name one setting.
    /// </summary>
    public static readonly int TattooZdoKey = BrivovelHashCompat.StableHash(TattooCustomDataKey);

    private const string TattooAssetRoot = "assets/custom/brivovelcharacteredit/tattoo/";

    /// <summary>
    /// Case-insensitive, so "rose" and "Rose" resolve to the same tattoo.
    /// </summary>
    private static readonly Dictionary<string, TattooDefinition> Tattoos = new Dictionary<string, TattooDefinition>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// "None" first, then ids in registration order; positions in this list are the selector
    /// indices.
    /// </summary>
    private static readonly List<string> OrderedIds = new List<string>();
    private static readonly Dictionary<string, CompositeEntry> CompositeCache = new Dictionary<string, CompositeEntry>(StringComparer.Ordinal);

    /// <summary>
    /// Counts outstanding acquires of one blended texture.
    /// </summary>
    private sealed class CompositeEntry
    {
        public RenderTexture Texture;
        public int RefCount;
    }

    private static Material _alphaBlendMaterial;
    /// <summary>
    /// Keeps the missing-shader warning to one report; Dispose does not reset it.
    /// </summary>
    private static bool _blendShaderWarningLogged;

    public static IReadOnlyList<string> Ids
    {
        get { return OrderedIds; }
    }

    /// <summary>
    /// True only when at least one real tattoo exists beyond the "None" entry.
    /// </summary>
    public static bool HasTattoos
    {
        get { return OrderedIds.Count > 1; }
    }

    public static void Initialize(AssetBundle bundle)
    {
        // Composites are destroyed before the registry is rebuilt; keys handed out earlier then
        // find no entry and their release does nothing.
        DisposeComposites();
        Tattoos.Clear();
        OrderedIds.Clear();
        OrderedIds.Add(NoneId);

        if (bundle == null)
        {
            Launch.LogWarningOnce("Appearance/TattooManager.cs:1", "BralaTor: TattooManager cannot initialize: AssetBundle is null.");
            return;
        }

        // Keeps texture paths under the root and sorts them case-insensitively, so ids and
        // duplicate suffixes come out the same on every run.
        var assetNames = bundle.GetAllAssetNames()
            .Where(path => path.StartsWith(TattooAssetRoot, StringComparison.OrdinalIgnoreCase))
            .Where(IsTextureAssetPath)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        for (int i = 0; i < assetNames.Length; i++)
        {
            var texture = bundle.LoadAsset<Texture2D>(assetNames[i]);
            if (texture == null)
            {
                Launch.LogWarningOnce("Appearance/TattooManager.cs:2", "BralaTor: Tattoo texture '" + assetNames[i] + "' could not be loaded as Texture2D.");
                continue;
            }

            string id = NormalizeAssetId(Path.GetFileNameWithoutExtension(assetNames[i]));
            // Names that normalize to empty, such as "Tattoo", or to "None" are skipped so the
            // sentinel stays unique.
            if (string.IsNullOrEmpty(id) || string.Equals(id, NoneId, StringComparison.OrdinalIgnoreCase))
                continue;

            // Keep first entries deterministic if two files normalize to the same id.
            string key = id;
            // Two files both normalizing to "rose" register as "rose" and "rose_2"; a third
            // becomes "rose_3", and the loop also steps past a suffix that is already taken.
            int duplicateIndex = 2;
            while (Tattoos.ContainsKey(key))
                key = id + "_" + duplicateIndex++;

            var definition = new TattooDefinition
            {
                Id = key,
                DisplayName = MakeDisplayName(key),
                AssetPath = assetNames[i],
                Texture = texture
            };

            Tattoos[key] = definition;
            OrderedIds.Add(key);
        }

        if (Launch.DebugDiagnosticsEnabled) Debug.Log(string.Format(
            "{0}: TattooManager registered {1} tattoo texture(s) from '{2}'.",
            "BralaTor", Tattoos.Count, TattooAssetRoot));
    }

    /// <summary>
    /// Trims before lookup and returns the registered spelling, e.g. " ROSE " gives "rose" when
    /// registered that way; unknown ids become "None".
    /// </summary>
    public static string NormalizeId(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || string.Equals(id, NoneId, StringComparison.OrdinalIgnoreCase))
            return NoneId;

        TattooDefinition definition;
        return Tattoos.TryGetValue(id.Trim(), out definition) ? definition.Id : NoneId;
    }

    /// <summary>
    /// Unlike NormalizeId, the id is not trimmed, and "None" or empty reports false.
    /// </summary>
    public static bool TryGet(string id, out TattooDefinition definition)
    {
        definition = null;
        if (string.IsNullOrEmpty(id) || string.Equals(id, NoneId, StringComparison.OrdinalIgnoreCase))
            return false;

        return Tattoos.TryGetValue(id, out definition);
    }

    /// <summary>
    /// An unregistered id is returned unchanged rather than mapped to "None".
    /// </summary>
    public static string GetDisplayName(string id)
    {
        if (string.IsNullOrEmpty(id) || string.Equals(id, NoneId, StringComparison.OrdinalIgnoreCase))
            return NoneId;

        TattooDefinition definition;
        return Tattoos.TryGetValue(id, out definition) ? definition.DisplayName : id;
    }

    /// <summary>
    /// Unknown ids return 0, the "None" position.
    /// </summary>
    public static int GetIndex(string id)
    {
        string normalized = NormalizeId(id);
        for (int i = 0; i < OrderedIds.Count; i++)
        {
            if (string.Equals(OrderedIds[i], normalized, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return 0;
    }

    /// <summary>
    /// Wraps like the body selector: with [None, a, b], "b" plus 1 gives None and None minus 1
    /// gives "b". The empty case arises only after Dispose.
    /// </summary>
    public static string GetByOffset(string currentId, int offset)
    {
        if (OrderedIds.Count == 0)
            return NoneId;

        int index = GetIndex(currentId);
        index = (index + offset) % OrderedIds.Count;
        if (index < 0)
            index += OrderedIds.Count;
        return OrderedIds[index];
    }

    /// <summary>
    /// Returns the base texture with a null key when there is no base texture, no registered
    /// tattoo, or no blend shader; otherwise returns the composite and a key that must be passed to
    /// ReleaseComposite once per call.
    /// </summary>
    public static Texture AcquireComposite(Texture baseTexture, string tattooId, out string cacheKey)
    {
        cacheKey = null;
        TattooDefinition definition;
        if (baseTexture == null || !TryGet(tattooId, out definition) || definition.Texture == null)
            return baseTexture;

        string key = BuildCompositeKey(baseTexture, definition.Texture);
        CompositeEntry entry;
        // A cached entry whose texture was destroyed falls through and is rebuilt, replacing the
        // entry with a fresh count of 1.
        if (CompositeCache.TryGetValue(key, out entry) && entry != null && entry.Texture != null)
        {
            entry.RefCount++;
            cacheKey = key;
            return entry.Texture;
        }

        Material blendMaterial = GetBlendMaterial();
        if (blendMaterial == null)
            return baseTexture;

        // The composite matches the base texture's size; Max keeps it at least 1 by 1.
        int width = Mathf.Max(1, baseTexture.width);
        int height = Mathf.Max(1, baseTexture.height);
        // No depth buffer is needed for a flat blit; HideAndDontSave keeps the texture out of the
        // hierarchy and scene saves, so only ReleaseComposite or Dispose frees it.
        var target = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
        {
            name = "PELVITIX_Tattoo_" + definition.Id + "_" + baseTexture.GetInstanceID(),
            hideFlags = HideFlags.HideAndDontSave,
            filterMode = baseTexture.filterMode,
            wrapMode = baseTexture.wrapMode,
            useMipMap = false,
            autoGenerateMips = false
        };

        target.Create();
        // The first blit copies the base texture; the second stretches the tattoo over it through
        // the alpha-blend material, so transparent tattoo pixels leave the base visible.
        Graphics.Blit(baseTexture, target);
        Graphics.Blit(definition.Texture, target, blendMaterial);

        CompositeCache[key] = new CompositeEntry { Texture = target, RefCount = 1 };
        cacheKey = key;
        return target;
    }

    /// <summary>
    /// Two acquires of one pair give a count of 2; the first release leaves the texture alive at 1,
    /// and the second destroys it and removes the entry.
    /// </summary>
    public static void ReleaseComposite(string cacheKey)
    {
        if (string.IsNullOrEmpty(cacheKey))
            return;

        CompositeEntry entry;
        if (!CompositeCache.TryGetValue(cacheKey, out entry) || entry == null)
            return;

        // Clamped at zero, so an extra release cannot push the count negative.
        entry.RefCount = Mathf.Max(0, entry.RefCount - 1);
        if (entry.RefCount > 0)
            return;

        if (entry.Texture != null)
        {
            entry.Texture.Release();
            UnityEngine.Object.Destroy(entry.Texture);
        }

        CompositeCache.Remove(cacheKey);
    }

    /// <summary>
    /// Built from instance ids, so every caller combining the same two textures shares one
    /// composite.
    /// </summary>
    private static string BuildCompositeKey(Texture baseTexture, Texture tattooTexture)
    {
        return baseTexture.GetInstanceID() + ":" + tattooTexture.GetInstanceID();
    }

    /// <summary>
    /// Leaves OrderedIds fully empty, without "None", until the next Initialize; the blend material
    /// is recreated on next use.
    /// </summary>
    public static void Dispose()
    {
        DisposeComposites();
        Tattoos.Clear();
        OrderedIds.Clear();
        if (_alphaBlendMaterial != null)
        {
            UnityEngine.Object.Destroy(_alphaBlendMaterial);
            _alphaBlendMaterial = null;
        }
    }

    private static void DisposeComposites()
    {
        foreach (var entry in CompositeCache.Values)
        {
            if (entry == null || entry.Texture == null)
                continue;

            entry.Texture.Release();
            UnityEngine.Object.Destroy(entry.Texture);
        }

        CompositeCache.Clear();
    }

    /// <summary>
    /// Created lazily and reused; tries "Unlit/Transparent", then "UI/Default", and returns null if
    /// neither exists, which disables compositing.
    /// </summary>
    private static Material GetBlendMaterial()
    {
        if (_alphaBlendMaterial != null)
            return _alphaBlendMaterial;

        var shader = Shader.Find("Unlit/Transparent");
        if (shader == null) shader = Shader.Find("UI/Default");
        if (shader == null)
        {
            if (!_blendShaderWarningLogged)
            {
                _blendShaderWarningLogged = true;
                Launch.LogWarningOnce("Appearance/TattooManager.cs:3", "BralaTor: No alpha-blend shader was found for tattoo composition; tattoos will remain disabled.");
            }
            return null;
        }

        _alphaBlendMaterial = new Material(shader)
        {
            name = "PELVITIX_TattooBlend",
            hideFlags = HideFlags.HideAndDontSave
        };

        // White makes any _Color tint in the shader leave tattoo colors unchanged.
        if (_alphaBlendMaterial.HasProperty("_Color"))
            _alphaBlendMaterial.SetColor("_Color", Color.white);

        return _alphaBlendMaterial;
    }

    /// <summary>
    /// Accepts .png, .tga, .jpg, .jpeg, .psd and .asset, case-insensitively.
    /// </summary>
    private static bool IsTextureAssetPath(string path)
    {
        string extension = Path.GetExtension(path);
        return extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".tga", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".psd", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".asset", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "Tattoo_Rose" and "Tattoo-Rose" both give "Rose", "TattooRose" gives "Rose", and "Rose"
    /// stays as is.
    /// </summary>
    private static string NormalizeAssetId(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;

        string value = name.Trim();
        if (value.StartsWith("Tattoo_", StringComparison.OrdinalIgnoreCase))
            value = value.Substring("Tattoo_".Length);
        else if (value.StartsWith("Tattoo", StringComparison.OrdinalIgnoreCase))
            value = value.Substring("Tattoo".Length).TrimStart('_', '-', ' ');

        return value.Trim();
    }

    /// <summary>
    /// "Dragon_Back-Left" becomes "Dragon Back Left".
    /// </summary>
    private static string MakeDisplayName(string id)
    {
        if (string.IsNullOrEmpty(id))
            return string.Empty;
        return id.Replace('_', ' ').Replace('-', ' ');
    }
}

/// <summary>
/// Id is the unique registry key, possibly with a numeric suffix, and AssetPath is the bundle path
/// the texture was loaded from.
/// </summary>
public sealed class TattooDefinition
{
    public string Id;
    public string DisplayName;
    public string AssetPath;
    public Texture2D Texture;
}
