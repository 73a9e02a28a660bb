/*
 * Keeps a registry of optional body meshes loaded from an AssetBundle and converts between
 * PelvitixBodyType values and integer model indices 0..11. Initialize must run first: it clears
 * the shared CustomMeshes dictionary and fills it through RegisterMesh, and every availability,
 * mesh and conversion lookup reads that dictionary, with Male and Female always counted as
 * available. EnsureAdditionalModels then grows a VisEquipment's m_models array to twelve entries
 * and fills slots 2..11 with copies of slot 0 carrying the registered meshes and a base material.
 * Canonicalize turns every value outside 0..11 into Male.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PlayerColors;

/// <summary>
/// Registry-based body manager.
///
/// Body indices are kept identical to vanilla ModelIndex for 0..1.
/// Custom meshes are exposed for 2..11 and skipped if a mesh is missing.
/// VisEquipment.m_models is extended to 12 runtime slots so existing armor/hair
/// transfer code works with the original vanilla mesh layout.
/// </summary>
public static class BodyTypeManager
{
    public const string BodyCustomDataKey = "BrivovelBodyType";
    /// <summary>
    /// Slots from this index through LastCustomModelIndex are the ones EnsureAdditionalModels fills
    /// from copies of slot 0; slots 0 and 1 are never rewritten.
    /// </summary>
    public const int FirstCustomModelIndex = 2;
    public const int LastCustomModelIndex = 11;
    /// <summary>
    /// Equals LastCustomModelIndex + 1, the array length needed before index 11 can be written.
    /// </summary>
    public const int RequiredModelCount = 12;

    /// <summary>
    /// Hashes the same text as BodyCustomDataKey, so the string key and this integer key name one
    /// setting.
    /// </summary>
    public static readonly int BodyZdoKey = BrivovelHashCompat.StableHash("BrivovelBodyType");

    /// <summary>
    /// Holds only types whose mesh was found; Male and Female are never stored here, which is why
    /// IsAvailable special-cases them.
    /// </summary>
    private static readonly Dictionary<PelvitixBodyType, Mesh> CustomMeshes = new Dictionary<PelvitixBodyType, Mesh>();
    /// <summary>
    /// Fixed selector order; GetAvailableTypes filters it without reordering, so GetByOffset steps
    /// through this sequence and skips bodies with no mesh.
    /// </summary>
    private static readonly PelvitixBodyType[] OrderedTypes =
    {
        PelvitixBodyType.Male,
        PelvitixBodyType.Female,
        PelvitixBodyType.Male2,
        PelvitixBodyType.Male3,
        PelvitixBodyType.Male4,
        PelvitixBodyType.Male5,
        PelvitixBodyType.Male6,
        PelvitixBodyType.Female2,
        PelvitixBodyType.Female3,
        PelvitixBodyType.Female4,
        PelvitixBodyType.Female5,
        PelvitixBodyType.Female6
    };

    public static Mesh SlimMesh
    {
        get { return GetMesh(PelvitixBodyType.Male2); }
    }

    /// <summary>
    /// Always null.
    /// </summary>
    public static Material SlimFallbackMaterial
    {
        get { return null; }
    }

    public static bool SlimAvailable
    {
        get { return IsAvailable(PelvitixBodyType.Male2); }
    }

    public static void Initialize(AssetBundle bundle)
    {
        // Cleared before the null check, so a repeated Initialize drops meshes from an earlier
        // bundle, and a null bundle leaves only Male and Female available.
        CustomMeshes.Clear();

        if (bundle == null)
        {
            Launch.LogWarningOnce("Appearance/BodyTypeManager.cs:1", "BralaTor: BodyTypeManager cannot initialize: AssetBundle is null.");
            return;
        }

        string[] assetNames = bundle.GetAllAssetNames();
        // Loaded once and shared by all ten RegisterMesh calls as the name-based fallback.
        Mesh[] allMeshes = bundle.LoadAllAssets<Mesh>();

        RegisterMesh(bundle, assetNames, allMeshes, PelvitixBodyType.Male2, "Male2");
        RegisterMesh(bundle, assetNames, allMeshes, PelvitixBodyType.Male3, "Male3");
        RegisterMesh(bundle, assetNames, allMeshes, PelvitixBodyType.Male4, "Male4");
        RegisterMesh(bundle, assetNames, allMeshes, PelvitixBodyType.Male5, "Male5");
        RegisterMesh(bundle, assetNames, allMeshes, PelvitixBodyType.Male6, "Male6");
        RegisterMesh(bundle, assetNames, allMeshes, PelvitixBodyType.Female2, "Female2");
        RegisterMesh(bundle, assetNames, allMeshes, PelvitixBodyType.Female3, "Female3");
        RegisterMesh(bundle, assetNames, allMeshes, PelvitixBodyType.Female4, "Female4");
        RegisterMesh(bundle, assetNames, allMeshes, PelvitixBodyType.Female5, "Female5");
        RegisterMesh(bundle, assetNames, allMeshes, PelvitixBodyType.Female6, "Female6");

        // Lists only registered types at index 2 and up, e.g. "Male2, Female4" when just those two
        // meshes were found.
        string registeredExtraBodies = string.Join(", ", OrderedTypes
            .Where(t => (int)t >= FirstCustomModelIndex && IsAvailable(t))
            .Select(GetId)
            .ToArray());

        if (Launch.DebugDiagnosticsEnabled)
            Debug.Log("BralaTor: Body mesh registry initialized. Available custom bodies: [" + registeredExtraBodies + "].");
    }

    /// <summary>
    /// Matches by file name first: a path such as "assets/bodies/male2.fbx" matches "Male2" because
    /// folder and extension are dropped and case is ignored; the first match in GetAllAssetNames
    /// order wins.
    /// </summary>
    private static void RegisterMesh(AssetBundle bundle, string[] assetNames, Mesh[] meshes, PelvitixBodyType type, string exactAssetName)
    {
        Mesh mesh = null;
        string assetPath = assetNames.FirstOrDefault(p => string.Equals(System.IO.Path.GetFileNameWithoutExtension(p), exactAssetName, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrEmpty(assetPath))
            mesh = bundle.LoadAsset<Mesh>(assetPath);

        // Falls back to a loaded mesh whose object name matches, for meshes stored inside an asset
        // with a different file name.
        if (mesh == null && meshes != null)
        {
            mesh = meshes.FirstOrDefault(m => m != null && string.Equals(m.name, exactAssetName, StringComparison.OrdinalIgnoreCase));
        }

        if (mesh == null)
        {
            // Bodies are optional. Missing optional meshes simply remove that
            // selector entry instead of preventing character creation.
            if (Launch.DebugDiagnosticsEnabled) Debug.Log("BralaTor: Optional body mesh '" + exactAssetName + "' was not found. Body type " + exactAssetName + " will not be shown.");
            return;
        }

        // Indexer assignment, so registering a type twice replaces the mesh instead of throwing.
        CustomMeshes[type] = mesh;
        if (Launch.DebugDiagnosticsEnabled) Debug.Log("BralaTor: Registered body type '" + exactAssetName + "' from mesh '" + mesh.name + "'" + (!string.IsNullOrEmpty(assetPath) ? " at '" + assetPath + "'" : string.Empty) + ".");
    }

    /// <summary>
    /// Other values are canonicalized first; an out-of-range value becomes Male, which is never in
    /// CustomMeshes, so it reports false.
    /// </summary>
    public static bool IsAvailable(PelvitixBodyType type)
    {
        if (type == PelvitixBodyType.Male || type == PelvitixBodyType.Female)
            return true;

        return CustomMeshes.ContainsKey(Canonicalize(type));
    }

    /// <summary>
    /// Returns null for Male, Female and any type without a registered mesh; EnsureAdditionalModels
    /// then uses slot 0's mesh.
    /// </summary>
    public static Mesh GetMesh(PelvitixBodyType type)
    {
        Mesh mesh;
        return CustomMeshes.TryGetValue(Canonicalize(type), out mesh) ? mesh : null;
    }

    /// <summary>
    /// The returned ids spell the enum member names, so Normalize can parse them back; Male and
    /// out-of-range values fall to the default "Male".
    /// </summary>
    public static string GetId(PelvitixBodyType type)
    {
        switch (Canonicalize(type))
        {
            case PelvitixBodyType.Female: return "Female";
            case PelvitixBodyType.Male2: return "Male2";
            case PelvitixBodyType.Male3: return "Male3";
            case PelvitixBodyType.Male4: return "Male4";
            case PelvitixBodyType.Male5: return "Male5";
            case PelvitixBodyType.Female2: return "Female2";
            case PelvitixBodyType.Female3: return "Female3";
            case PelvitixBodyType.Female4: return "Female4";
            case PelvitixBodyType.Female5: return "Female5";
            case PelvitixBodyType.Male6: return "Male6";
            case PelvitixBodyType.Female6: return "Female6";
            default: return "Male";
        }
    }

    public static string GetDisplayName(PelvitixBodyType type)
    {
        return GetId(type);
    }

    public static bool IsFemale(PelvitixBodyType type)
    {
        type = Canonicalize(type);
        return type == PelvitixBodyType.Female ||
               type == PelvitixBodyType.Female2 ||
               type == PelvitixBodyType.Female3 ||
               type == PelvitixBodyType.Female4 ||
               type == PelvitixBodyType.Female5 ||
               type == PelvitixBodyType.Female6;
    }

    /// <summary>
    /// Compares raw integers without canonicalizing, so 12 or -1 simply return false.
    /// </summary>
    public static bool IsFemaleModelIndex(int modelIndex)
    {
        return modelIndex == (int)PelvitixBodyType.Female ||
               modelIndex == (int)PelvitixBodyType.Female2 ||
               modelIndex == (int)PelvitixBodyType.Female3 ||
               modelIndex == (int)PelvitixBodyType.Female4 ||
               modelIndex == (int)PelvitixBodyType.Female5 ||
               modelIndex == (int)PelvitixBodyType.Female6;
    }

    public static PelvitixBodyType[] GetAvailableTypes()
    {
        return OrderedTypes.Where(IsAvailable).ToArray();
    }

    /// <summary>
    /// Wraps in both directions: with available [Male, Female, Male2], current Female (index 1) and
    /// offset -2, (1 - 2) % 3 is -1 in C#, corrected to 2, giving Male2. A current type not in the
    /// list starts from index 0.
    /// </summary>
    public static PelvitixBodyType GetByOffset(PelvitixBodyType current, int offset)
    {
        var available = GetAvailableTypes();
        if (available.Length == 0)
            return PelvitixBodyType.Male;

        current = Canonicalize(current);
        int index = Array.FindIndex(available, t => Canonicalize(t) == current);
        if (index < 0)
            index = 0;

        int resultIndex = (index + offset) % available.Length;
        if (resultIndex < 0)
            resultIndex += available.Length;

        return available[resultIndex];
    }

    /// <summary>
    /// Tries, in order, the legacy "Slim" text, an enum name or numeric text, a plain integer
    /// 0..11, and finally fallbackModelIndex through FromModelIndex; e.g. "female3" returns Female3
    /// only when that mesh is registered, otherwise fallback 1 gives Female.
    /// </summary>
    public static PelvitixBodyType Normalize(string value, int fallbackModelIndex = (int)PelvitixBodyType.Male)
    {
        if (!string.IsNullOrEmpty(value))
        {
            // Old builds wrote "Slim". Treat that as the first available
            // character so saved sessions do not silently become vanilla.
            if (string.Equals(value, "Slim", StringComparison.OrdinalIgnoreCase))
                return IsAvailable(PelvitixBodyType.Male2) ? PelvitixBodyType.Male2 : PelvitixBodyType.Male;

            PelvitixBodyType parsed;
            // Enum.TryParse also accepts numeric text and numbers with no member, so IsDefined is
            // what rejects input such as "99"; that value then fails the 0..11 range below too and
            // reaches the fallback.
            if (Enum.TryParse(value, true, out parsed) && Enum.IsDefined(typeof(PelvitixBodyType), parsed))
            {
                parsed = Canonicalize(parsed);
                if (IsAvailable(parsed))
                    return parsed;
            }

            int index;
            if (int.TryParse(value, out index) && index >= 0 && index <= LastCustomModelIndex)
            {
                var byIndex = Canonicalize((PelvitixBodyType)index);
                if (IsAvailable(byIndex))
                    return byIndex;
            }
        }

        return FromModelIndex(fallbackModelIndex);
    }

    /// <summary>
    /// An index outside 0..11 or whose body has no registered mesh yields Male.
    /// </summary>
    public static PelvitixBodyType FromModelIndex(int modelIndex)
    {
        if (modelIndex >= 0 && modelIndex <= LastCustomModelIndex)
        {
            var type = Canonicalize((PelvitixBodyType)modelIndex);
            if (IsAvailable(type))
                return type;
        }

        return PelvitixBodyType.Male;
    }

    /// <summary>
    /// Inverse of FromModelIndex: an unavailable type is stored as Male's index, so the result
    /// always addresses a slot that has a body.
    /// </summary>
    public static int ToModelIndex(PelvitixBodyType bodyType)
    {
        bodyType = Canonicalize(bodyType);
        return IsAvailable(bodyType) ? (int)bodyType : (int)PelvitixBodyType.Male;
    }

    /// <summary>
    /// Returns false only when the array is missing or empty or slot 0 is null; a slot whose copy
    /// fails is skipped and the call still returns true. Repeated calls recreate only null or
    /// aliased slots but always reassign mesh and material.
    /// </summary>
    public static bool EnsureAdditionalModels(VisEquipment vis, Material materialOverride = null)
    {
        if (vis == null || vis.m_models == null || vis.m_models.Length == 0)
            return false;

        bool changed = false;

        // Array.Resize swaps in a longer array whose new entries hold defaults; setting changed
        // makes this call recreate every custom slot, not just the new ones.
        if (vis.m_models.Length < RequiredModelCount)
        {
            int oldLength = vis.m_models.Length;
            Array.Resize(ref vis.m_models, RequiredModelCount);
            changed = true;
            if (Launch.DebugDiagnosticsEnabled) Debug.Log("BralaTor: Extended VisEquipment PlayerModel array " +
                $"{oldLength} -> {vis.m_models.Length} for custom body types.");
        }

        var array = vis.m_models;
        // GetValue returns object, so the null test and the reference comparison below work
        // whatever the element type is.
        var template = array.GetValue(0);
        if (template == null)
        {
            Launch.LogWarningOnce("Appearance/BodyTypeManager.cs:2", "BralaTor: PlayerModel slot 0 is null; custom body slots cannot be initialized.");
            return false;
        }

        var baseTemplateMaterial = materialOverride;
        // Precedence for male slots: materialOverride, then slot 0's base material.
        if (baseTemplateMaterial == null && vis.m_models[0].m_baseMaterial != null)
            baseTemplateMaterial = vis.m_models[0].m_baseMaterial;

        // Female slots use model 1's material as base while male extra slots use model 0.
        var femaleTemplateMaterial = vis.m_models.Length > 1 ? vis.m_models[1].m_baseMaterial : null;
        // Female slots fall back to the male material when there is no slot 1 or it has no base
        // material; materialOverride reaches them only through this fallback.
        if (femaleTemplateMaterial == null)
            femaleTemplateMaterial = baseTemplateMaterial;

        for (int i = FirstCustomModelIndex; i <= LastCustomModelIndex; i++)
        {
            var slot = array.GetValue(i);
            // A slot holding the very object in slot 0 must be replaced, otherwise the mesh and
            // material writes below would also change slot 0.
            bool slotSharesTemplate = slot != null && !slot.GetType().IsValueType && slot == template;

            if (changed || slot == null || slotSharesTemplate)
            {
                var clone = ClonePlayerModel(template);
                if (clone == null)
                {
                    Launch.LogWarningOnce("Appearance/BodyTypeManager.cs:3", string.Format("{0}: Could not initialize PlayerModel slot {1}.", "BralaTor", i));
                    continue;
                }
                array.SetValue(clone, i);
            }

            var type = Canonicalize((PelvitixBodyType)i);
            var mesh = GetMesh(type);
            // A body with no registered mesh gets slot 0's mesh, so the index still renders a
            // body.
            vis.m_models[i].m_mesh = mesh != null ? mesh : vis.m_models[0].m_mesh;

            var targetMaterial = IsFemale(type) ? femaleTemplateMaterial : baseTemplateMaterial;
            // With no material, the slot keeps the base material copied from slot 0 by the clone.
            if (targetMaterial != null)
                vis.m_models[i].m_baseMaterial = targetMaterial;
        }

        return true;
    }

    // Legacy name kept for any old call sites. It now prepares every custom slot.
    public static bool EnsureSlimModel(VisEquipment vis, Material materialOverride = null)
    {
        return EnsureAdditionalModels(vis, materialOverride);
    }

    /// <summary>
    /// MemberwiseClone is protected, so it is reached through reflection; the copy is shallow, so
    /// mesh and material fields point at the template's objects until reassigned. A value type is
    /// returned as is because storing a boxed struct into the array copies it.
    /// </summary>
    private static object ClonePlayerModel(object template)
    {
        if (template == null)
            return null;

        var type = template.GetType();
        if (type.IsValueType)
            return template;

        var method = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        return method != null ? method.Invoke(template, null) : null;
    }

    /// <summary>
    /// Examples: 12 and -1 both become Male, while 7 is returned unchanged.
    /// </summary>
    private static PelvitixBodyType Canonicalize(PelvitixBodyType type)
    {
        int value = (int)type;
        if (value < 0 || value > LastCustomModelIndex)
            return PelvitixBodyType.Male;
        return type;
    }
}
