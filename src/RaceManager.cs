/*
 * Discovers race donor prefabs in a loaded AssetBundle and turns each one into a RaceDefinition,
 * which it keeps in a static registry whose keys ignore case. Initialize must run first. It clears
 * the registry, filters the asset paths in the race folder and derives an id for each prefab.
 * BuildDefinition then captures the visual scale, the non-unit bone scales, race-specific bone
 * tuning, the body meshes and materials, and optional ear, tusk and horn extras. Bone data is
 * keyed by slash-separated paths relative to the skeleton root; BuildTransformMap and
 * GetRelativePath build these keys and are public, so other code can build the same keys.
 * TryGetRace and NormalizeRaceId read the registry and treat Human, blank or unknown ids as the
 * plain human default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PlayerColors
{
    public static class RaceManager
    {
        public const string HumanRaceId = "Human";
        public const string AlfirRaceId = "Alfir";
        public const string DvergerRaceId = "Dverger";
        public const string FulingRaceId = "Fuling";
        public const string RaceCustomDataKey = "BrivovelRace";

        /// <summary>
        /// Hashed once when the type initializes, from the same string as the custom-data key, so
        /// every reader and writer of the race value shares one int key.
        /// </summary>
        public static readonly int RaceZdoKey = BrivovelHashCompat.StableHash(RaceCustomDataKey);

        /// <summary>
        /// Keys ignore case, so "alfir" and "Alfir" name the same entry, and a later prefab that
        /// yields the same id overwrites the earlier one in Initialize.
        /// </summary>
        private static readonly Dictionary<string, RaceDefinition> RacesInternal = new Dictionary<string, RaceDefinition>(StringComparer.OrdinalIgnoreCase);
        public static IReadOnlyDictionary<string, RaceDefinition> Races => RacesInternal;
        /// <summary>
        /// False until Initialize has scanned a non-null bundle. It stays false after a call with a
        /// null bundle, because the registry was already cleared by then.
        /// </summary>
        public static bool Initialized { get; private set; }

        /// <summary>
        /// Rebuilds the registry from scratch on each call. A prefab is registered only if its path
        /// is in the race folder and ends in .prefab, it is not SlimBody, its id is non-empty and
        /// not Human, its object or file name starts with Race, and a definition can be built.
        /// Example: RaceFuling_bal.prefab whose object is named RaceFuling_bal gives the id Fuling.
        /// </summary>
        public static void Initialize(AssetBundle bundle)
        {
            // Clearing before the null check means a failed call leaves no stale races behind.
            RacesInternal.Clear();
            Initialized = false;
            if (bundle == null)
            {
                Debug.LogError("BralaTor: RaceManager cannot initialize: AssetBundle is null.");
                return;
            }

            // All three filters compare without regard to case, so the result does not depend on
            // how the returned asset names are cased.
            string[] racePaths = bundle.GetAllAssetNames()
                .Where(path => path.StartsWith("assets/custom/brivovelcharacteredit/race/", StringComparison.OrdinalIgnoreCase))
                .Where(path => path.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                .Where(path => !string.Equals(Path.GetFileNameWithoutExtension(path), "SlimBody", StringComparison.OrdinalIgnoreCase)) // SlimBody.prefab is not loaded as a race.
                .ToArray();

            foreach (string path in racePaths)
            {
                // A path that fails to load as a GameObject is logged and skipped, and the
                // remaining races still load.
                GameObject source = bundle.LoadAsset<GameObject>(path);
                if (source == null)
                {
                    Launch.LogWarningOnce("Appearance/RaceManager.cs:1", $"BralaTor: Could not load race donor '{path}'.");
                    continue;
                }

                // The object name is tried first; the file name is used only when stripping Race
                // and _bal from the object name leaves nothing.
                string id = GetRaceIdFromName(source.name);
                if (string.IsNullOrWhiteSpace(id))
                    id = GetRaceIdFromAssetPath(path);

                // Human is never stored; it is the default that TryGetRace and NormalizeRaceId
                // fall back to for ids that are absent.
                if (string.IsNullOrWhiteSpace(id) || string.Equals(id, HumanRaceId, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Only load actual race donors and skip unrelated prefabs in the race folder.
                // The GameObject name OR the file name must start with "Race".
                if (!source.name.StartsWith("Race", StringComparison.OrdinalIgnoreCase) &&
                    !Path.GetFileNameWithoutExtension(path).StartsWith("Race", StringComparison.OrdinalIgnoreCase))
                    continue;

                // A null definition means no usable visual or skeleton root was found, so nothing
                // is registered for this prefab.
                RaceDefinition race = BuildDefinition(bundle, source, id);
                if (race == null)
                    continue;

                // Indexer assignment rather than Add, so a duplicate id replaces the earlier
                // definition instead of throwing.
                RacesInternal[id] = race;
                if (Launch.DebugDiagnosticsEnabled)
                    Debug.Log($"BralaTor: Registered race '{id}' from '{path}' " +
                              $"({race.BoneScaleMultipliers.Count} authored scaled bones, {race.Extras.Count} extras).");
            }

            // Set before the warnings, so a missing race still leaves the manager usable with
            // whatever races were found.
            Initialized = true;
            // Warn for every expected race that was not found.
            WarnIfExpectedRaceMissing(AlfirRaceId);
            WarnIfExpectedRaceMissing(DvergerRaceId);
            WarnIfExpectedRaceMissing(FulingRaceId);
        }

        /// <summary>
        /// Returns false for Human, blank or unregistered ids, and race is null in each of those
        /// cases.
        /// </summary>
        public static bool TryGetRace(string id, out RaceDefinition race)
        {
            race = null;
            if (string.IsNullOrWhiteSpace(id) || string.Equals(id, HumanRaceId, StringComparison.OrdinalIgnoreCase))
                return false;
            return RacesInternal.TryGetValue(id, out race);
        }

        /// <summary>
        /// Maps any input to a registered id in its stored casing, or else to Human. Example:
        /// "alfir" returns "Alfir" when Alfir is registered, and an id with no entry returns
        /// "Human".
        /// </summary>
        public static string NormalizeRaceId(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || string.Equals(id, HumanRaceId, StringComparison.OrdinalIgnoreCase))
                return HumanRaceId;
            return RacesInternal.TryGetValue(id, out RaceDefinition race) ? race.Id : HumanRaceId;
        }

        /// <summary>
        /// Searches the whole hierarchy, the root included, for the first object named Visual in
        /// any case; if there is none, the root itself serves as the visual root.
        /// </summary>
        public static Transform FindVisualRoot(GameObject root)
        {
            if (root == null) return null;
            Transform visual = FindDescendantByName(root.transform, "Visual");
            return visual != null ? visual : root.transform;
        }

        /// <summary>
        /// Order of preference: a descendant named Armature, then the parent of a Hips bone, then
        /// the visual root itself. The result is therefore null only when the input is null.
        /// </summary>
        public static Transform FindSkeletonRoot(Transform visualRoot)
        {
            if (visualRoot == null) return null;
            Transform armature = FindDescendantByName(visualRoot, "Armature");
            if (armature != null) return armature;
            Transform hips = FindDescendantByName(visualRoot, "Hips");
            if (hips != null && hips.parent != null) return hips.parent;
            return visualRoot;
        }

        /// <summary>
        /// Keys come from GetRelativePath, so the root itself is stored under the empty string, and
        /// inactive objects are included. When two siblings share a name their paths collide, and
        /// only the first transform returned by GetComponentsInChildren is kept.
        /// </summary>
        public static Dictionary<string, Transform> BuildTransformMap(Transform root)
        {
            var map = new Dictionary<string, Transform>(StringComparer.Ordinal);
            if (root == null) return map;
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform transform = transforms[i];
                string path = GetRelativePath(root, transform);
                if (!map.ContainsKey(path)) map.Add(path, transform);
            }
            return map;
        }

        /// <summary>
        /// Builds the path by walking up the parents from the target and reversing the names
        /// through the stack. Example: with root Armature, a Hips child gives "Hips" and a Spine
        /// under it gives "Hips/Spine". An empty result means either that target is the root or
        /// that it lies outside root, and callers must tell these two cases apart.
        /// </summary>
        public static string GetRelativePath(Transform root, Transform target)
        {
            if (root == null || target == null) return string.Empty;
            if (target == root) return string.Empty;
            var reversed = new Stack<string>();
            Transform current = target;
            while (current != null && current != root)
            {
                reversed.Push(current.name);
                current = current.parent;
            }
            // The walk reached the top of the hierarchy without meeting root, so target is not
            // under it.
            if (current != root) return string.Empty;
            return string.Join("/", reversed.ToArray());
        }

        /// <summary>
        /// Example: "Hips/Spine/Spine1" gives "Hips/Spine", and a single-segment path gives the
        /// empty string, which is the root's key.
        /// </summary>
        public static string GetParentPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            int index = path.LastIndexOf('/');
            return index < 0 ? string.Empty : path.Substring(0, index);
        }

        /// <summary>
        /// Returns null only when no visual or skeleton root is found. Missing materials, meshes or
        /// extras are logged or tolerated, and the definition is still returned.
        /// </summary>
        private static RaceDefinition BuildDefinition(AssetBundle bundle, GameObject source, string id)
        {
            // Runs on the loaded source prefab before any data is read from it.
            ShaderReplacment.Replace(source); // replace standard shader;

            Transform visualRoot = FindVisualRoot(source);
            Transform skeletonRoot = FindSkeletonRoot(visualRoot);
            if (visualRoot == null || skeletonRoot == null)
            {
                Debug.LogError($"BralaTor: Race '{id}' has no usable visual/skeleton root.");
                return null;
            }

            // Visual scale is transferred to VisualBaseScale instead of bone/root scale.
            float visualScale = ResolveRuntimeVisualScale(id, visualRoot.localScale);
            // The single scalar is applied to all three axes, so a non-uniform authored visual
            // scale becomes uniform.
            RaceDefinition race = new RaceDefinition
            {
                Id = id,
                DisplayName = id,
                SourcePrefab = source,
                VisualBaseScale = new Vector3(visualScale, visualScale, visualScale)
            };

            // Capture authored bone scales from the race donor prefab.
            BuildAuthoredMorphProfile(race, skeletonRoot);
            // Must follow BuildAuthoredMorphProfile, because the Fuling tuning multiplies onto the
            // scales captured there; the Dverger tuning instead starts again from each bone's own
            // local scale.
            ApplyRaceSpecificTuning(race, skeletonRoot);

            // Writes straight into the definition's four fields through out parameters, and any of
            // them can stay null.
            FindRaceModels(bundle, source, id, out race.MaleMesh, out race.MaleMaterial, out race.FemaleMesh, out race.FemaleMaterial);

            // Extras: add or replace helper names here; absence is not an error.
            AddExtraIfPresent(race, skeletonRoot, source.transform, RaceExtraSlot.Ears, syncSkinColor: true, "ears_bal", "ears");
            AddExtraIfPresent(race, skeletonRoot, source.transform, RaceExtraSlot.Tusks, syncSkinColor: false, "tusks_bal", "tusk_bal", "fangs_bal", "fang_bal", "tusks", "fangs");
            AddExtraIfPresent(race, skeletonRoot, source.transform, RaceExtraSlot.Horns, syncSkinColor: false, "horns_bal", "horn_bal", "horns", "horn");

            // Runs after the extras are added because it checks for the Ears slot.
            ValidateRaceContract(race);

            if (race.MaleMaterial == null)
                Launch.LogWarningOnce("Appearance/RaceManager.cs:2", $"BralaTor: Race '{id}' male body material was not resolved. Vanilla material will be retained.");
            if (race.FemaleMaterial == null)
                Launch.LogWarningOnce("Appearance/RaceManager.cs:3", $"BralaTor: Race '{id}' female body material was not resolved. Vanilla material will be retained.");

            return race;
        }

        /// <summary>
        /// Records only bones whose sanitized local scale differs from (1,1,1) by more than 0.0001
        /// on some axis, keyed by their skeleton-relative path. The skeleton root (empty key) and
        /// any bone whose name contains attach in any case are skipped. Example: a local scale of
        /// (1, 1.2, 1) is stored as is, while (0, 0, 0) sanitizes to (1,1,1) and is dropped.
        /// </summary>
        private static void BuildAuthoredMorphProfile(RaceDefinition race, Transform skeletonRoot)
        {
            Dictionary<string, Transform> map = BuildTransformMap(skeletonRoot);
            foreach (KeyValuePair<string, Transform> pair in map)
            {
                if (string.IsNullOrEmpty(pair.Key) || pair.Value == null)
                    continue;

                string safeBoneName = pair.Value.name ?? string.Empty;
                if (safeBoneName.IndexOf("attach", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                Vector3 scale = SanitizeBoneScale(pair.Value.localScale);
                if (Approximately(scale, Vector3.one))
                    continue;
                race.BoneScaleMultipliers[pair.Key] = scale;
            }
            if (Launch.DebugDiagnosticsEnabled)
                Debug.Log($"BralaTor: Race '{race.Id}' captured " +
                          $"{race.BoneScaleMultipliers.Count} authored non-unit bone scale(s).");
        }

        /// <summary>
        /// Worked values: Alfir with an authored y of 0.95 gives 1.03, and with 1.10 gives 1.10.
        /// Dverger with 1.20 gives 1.0 × 0.90 = 0.90, and with 0.95 gives 0.855. Fuling ignores the
        /// prefab and always gets 0.79. Any other race keeps the sanitized y.
        /// </summary>
        private static float ResolveRuntimeVisualScale(string raceId, Vector3 authoredVisualScale)
        {
            // Race visual scale is taken from the Y axis of the donor prefab and applied uniformly.
            float y = SanitizeScaleAxis(authoredVisualScale.y);
            if (string.Equals(raceId, AlfirRaceId, StringComparison.OrdinalIgnoreCase))
                return Mathf.Max(y, 1.03f);
            if (string.Equals(raceId, DvergerRaceId, StringComparison.OrdinalIgnoreCase))
                return Mathf.Min(y, 1.0f) * 0.90f;
            if (string.Equals(raceId, FulingRaceId, StringComparison.OrdinalIgnoreCase))
                return 0.79f;
            return y;
        }

        /// <summary>
        /// Only Dverger and Fuling receive bone tuning; Alfir and any other id are left with their
        /// captured profile.
        /// </summary>
        private static void ApplyRaceSpecificTuning(RaceDefinition race, Transform skeletonRoot)
        {
            if (race == null || skeletonRoot == null)
                return;

            if (string.Equals(race.Id, DvergerRaceId, StringComparison.OrdinalIgnoreCase))
            {
                ApplyDvergerTuning(race, skeletonRoot);
            }
            else if (string.Equals(race.Id, FulingRaceId, StringComparison.OrdinalIgnoreCase))
            {
                ApplyFulingTuning(race, skeletonRoot);
            }
        }

        /// <summary>
        /// Uses MultiplyBoneScaleByName, which starts from each bone's local scale rather than any
        /// captured multiplier. Example: a Spine2 at (1,1,1) is stored as (1.12, 1, 1.12).
        /// </summary>
        private static void ApplyDvergerTuning(RaceDefinition race, Transform skeletonRoot)
        {
            MultiplyBoneScaleByName(race, skeletonRoot, "Spine2", new Vector3(1.12f, 1.0f, 1.12f));
            MultiplyBoneScaleByName(race, skeletonRoot, "Neck", new Vector3(0.89285714f, 1.0f, 0.89285714f));
        }

        /// <summary>
        /// Each call composes with the multiplier a bone already has. Example: an unscaled Spine1
        /// is absent from the captured profile, so it starts at (1,1,1) and is stored as (1.16, 1,
        /// 1.14). Had the prefab authored it at (1.1, 1, 1), the result would be (1.276, 1, 1.14).
        /// </summary>
        private static void ApplyFulingTuning(RaceDefinition race, Transform skeletonRoot)
        {
            // Stocky silhouette: wider torso, shoulders and arms, short sturdy legs and a larger head.
            MultiplyBoneScaleByNames(race, skeletonRoot, new Vector3(1.10f, 1.00f, 1.0f), "Spine");
            MultiplyBoneScaleByNames(race, skeletonRoot, new Vector3(1.16f, 1.00f, 1.14f), "Spine1");
            MultiplyBoneScaleByNames(race, skeletonRoot, new Vector3(0.86990595f, 0.965f, 0.93859655f), "Spine2", "Chest");
            MultiplyBoneScaleByNames(race, skeletonRoot, new Vector3(0.9009009f, 0.97f, 0.93457944f), "Neck");
            MultiplyBoneScaleByNames(race, skeletonRoot, new Vector3(1.04f, 1.035f, 1.04f), "Head");
            // Several naming styles are listed for each bone so the tuning applies whatever naming
            // the donor rig uses; names that are absent simply match nothing.
            MultiplyBoneScaleByNames(race, skeletonRoot, new Vector3(1.075f, 1.0f, 1.055f), "LeftShoulder", "RightShoulder", "Shoulder.L", "Shoulder.R", "Shoulder_L", "Shoulder_R");
            MultiplyBoneScaleByNames(race, skeletonRoot, new Vector3(1.06f, 1.065f, 1.06f), "LeftArm", "RightArm", "LeftUpperArm", "RightUpperArm", "UpperArm.L", "UpperArm.R", "UpperArm_L", "UpperArm_R");
            MultiplyBoneScaleByNames(race, skeletonRoot, new Vector3(1.03f, 1.055f, 1.03f), "LeftForeArm", "RightForeArm", "LeftLowerArm", "RightLowerArm", "ForeArm.L", "ForeArm.R", "ForeArm_L", "ForeArm_R", "LowerArm.L", "LowerArm.R", "LowerArm_L", "LowerArm_R");
            MultiplyBoneScaleByNames(race, skeletonRoot, new Vector3(0.99092199f, 1.035f, 0.99092199f), "LeftHand", "RightHand", "Hand.L", "Hand.R", "Hand_L", "Hand_R");
            MultiplyBoneScaleByNames(race, skeletonRoot, new Vector3(1.055f, 0.960f, 1.040f), "Hips", "Pelvis");
            MultiplyBoneScaleByNames(race, skeletonRoot, new Vector3(1.085f, 0.945f, 1.085f), "LeftUpLeg", "RightUpLeg", "LeftUpperLeg", "RightUpperLeg", "UpperLeg.L", "UpperLeg.R", "UpperLeg_L", "UpperLeg_R");
            MultiplyBoneScaleByNames(race, skeletonRoot, new Vector3(1.060f, 0.955f, 1.060f), "LeftLeg", "RightLeg", "LeftLowerLeg", "RightLowerLeg", "LowerLeg.L", "LowerLeg.R", "LowerLeg_L", "LowerLeg_R");
            MultiplyBoneScaleByNames(race, skeletonRoot, new Vector3(1.055f, 0.980f, 1.075f), "LeftFoot", "RightFoot", "Foot.L", "Foot.R", "Foot_L", "Foot_R");
        }

        /// <summary>
        /// Warning only: an Alfir or Fuling race without an Ears extra still loads and stays
        /// registered.
        /// </summary>
        private static void ValidateRaceContract(RaceDefinition race)
        {
            if (race == null)
                return;

            if ((string.Equals(race.Id, AlfirRaceId, StringComparison.OrdinalIgnoreCase) || string.Equals(race.Id, FulingRaceId, StringComparison.OrdinalIgnoreCase)) &&
                !race.Extras.ContainsKey(RaceExtraSlot.Ears))
            {
                Launch.LogWarningOnce("Appearance/RaceManager.cs:4", $"BralaTor: Race '{race.Id}' is missing required ears_bal/ears extra. The race will still load, but its authored ear geometry cannot be attached.");
            }
        }

        // Warning-only check for a race that should be present.
        private static void WarnIfExpectedRaceMissing(string raceId)
        {
            if (string.IsNullOrWhiteSpace(raceId))
                return;

            // The lookup uses the registry's comparer, so it ignores case.
            if (RacesInternal.ContainsKey(raceId))
                return;

            Launch.LogWarningOnce("Appearance/RaceManager.cs:5", $"BralaTor: Race{raceId}_bal was not discovered in the race folder.");
        }

        /// <summary>
        /// Rebuilds the transform map on every call and scales every bone whose name equals any of
        /// the entries, ignoring case, so bones with the same name at different paths are all
        /// tuned. The starting value is the captured multiplier if one exists, else the sanitized
        /// local scale. The product is sanitized again, so each axis ends in the range 0.15 to 3.5.
        /// </summary>
        private static void MultiplyBoneScaleByNames(RaceDefinition race, Transform skeletonRoot, Vector3 multiplier, params string[] boneNames)
        {
            if (race == null || skeletonRoot == null || boneNames == null || boneNames.Length == 0) return;

            Dictionary<string, Transform> map = BuildTransformMap(skeletonRoot);
            foreach (KeyValuePair<string, Transform> pair in map)
            {
                if (pair.Value == null || string.IsNullOrEmpty(pair.Key)) continue;

                bool matches = false;
                for (int i = 0; i < boneNames.Length; i++)
                {
                    if (!string.IsNullOrEmpty(boneNames[i]) &&
                        string.Equals(pair.Value.name, boneNames[i], StringComparison.OrdinalIgnoreCase))
                    {
                        matches = true;
                        break;
                    }
                }

                if (!matches) continue;

                Vector3 current;
                if (!race.BoneScaleMultipliers.TryGetValue(pair.Key, out current))
                    current = SanitizeBoneScale(pair.Value.localScale);

                Vector3 composed = new Vector3(
                    current.x * multiplier.x,
                    current.y * multiplier.y,
                    current.z * multiplier.z);
                race.BoneScaleMultipliers[pair.Key] = SanitizeBoneScale(composed);
            }
        }

        /// <summary>
        /// Ignores any existing entry for the path and overwrites it with local scale times
        /// multiplier, so calling it twice on one bone does not compound. It relies on
        /// ApplyRaceSpecificTuning having checked race and skeletonRoot for null.
        /// </summary>
        private static void MultiplyBoneScaleByName(RaceDefinition race, Transform skeletonRoot, string boneName, Vector3 multiplier)
        {
            Dictionary<string, Transform> map = BuildTransformMap(skeletonRoot);
            foreach (KeyValuePair<string, Transform> pair in map)
            {
                if (pair.Value == null || string.IsNullOrEmpty(pair.Key) ||
                    !string.Equals(pair.Value.name, boneName, StringComparison.OrdinalIgnoreCase))
                    continue;

                Vector3 current = SanitizeBoneScale(pair.Value.localScale);
                Vector3 composed = new Vector3(
                    current.x * multiplier.x,
                    current.y * multiplier.y,
                    current.z * multiplier.z);
                race.BoneScaleMultipliers[pair.Key] = SanitizeBoneScale(composed);
            }
        }

        /// <summary>
        /// Searches the whole prefab, not only the skeleton, for the first transform that matches
        /// any alias. The extra is kept only if its parent is the skeleton root or lies under it.
        /// ParentBonePath is relative to the skeleton and is empty when the parent is the skeleton
        /// root, while SourcePath is relative to the prefab root. A second call for the same slot
        /// replaces the first.
        /// </summary>
        private static void AddExtraIfPresent(RaceDefinition race, Transform skeletonRoot, Transform sourceRoot, RaceExtraSlot slot, bool syncSkinColor, params string[] aliases)
        {
            Transform source = FindDescendantByNames(sourceRoot, aliases);
            if (source == null)
                return;

            Transform parent = source.parent;
            string parentPath = GetRelativePath(skeletonRoot, parent);
            // GetRelativePath also returns empty for the root itself, so the parent !=
            // skeletonRoot test is what separates a parent at the root from one outside the
            // skeleton.
            if (parent == null || (parent != skeletonRoot && string.IsNullOrEmpty(parentPath)))
            {
                Launch.LogWarningOnce("Appearance/RaceManager.cs:6", $"BralaTor: Race '{race.Id}' extra '{source.name}' is outside the detected skeleton; slot {slot} skipped.");
                return;
            }

            race.Extras[slot] = new RaceExtraDefinition
            {
                Slot = slot,
                Source = source.gameObject,
                OwnerRaceId = race.Id,
                SourcePath = GetRelativePath(sourceRoot, source),
                ParentBonePath = parentPath,
                LocalPosition = source.localPosition,
                LocalRotation = source.localRotation,
                LocalScale = source.localScale,
                SyncSkinColor = syncSkinColor
            };
        }

        /// <summary>
        /// Entry 0 of the VisEquipment model list is read as male and entry 1 as female. If both
        /// materials come from there, nothing else runs, even when a mesh is null. Otherwise
        /// materials are searched first on the prefab's own renderers and then across every
        /// material in the bundle. Finally, a side that is still missing copies the other side's
        /// material or mesh.
        /// </summary>
        private static void FindRaceModels(AssetBundle bundle, GameObject source, string raceId, out Mesh maleMesh, out Material maleMaterial, out Mesh femaleMesh, out Material femaleMaterial)
        {
            maleMesh = null;
            femaleMesh = null;
            maleMaterial = null;
            femaleMaterial = null;

            // Prefer the authored PlayerModel visual definition.
            VisEquipment visEquipment = source.GetComponentInChildren<VisEquipment>(true);
            if (visEquipment != null && visEquipment.m_models != null)
            {
                if (visEquipment.m_models.Length > 0)
                {
                    maleMesh = visEquipment.m_models[0].m_mesh;
                    maleMaterial = visEquipment.m_models[0].m_baseMaterial;
                }
                if (visEquipment.m_models.Length > 1)
                {
                    femaleMesh = visEquipment.m_models[1].m_mesh;
                    femaleMaterial = visEquipment.m_models[1].m_baseMaterial;
                }
            }

            if (maleMaterial != null && femaleMaterial != null)
            {
                if (Launch.DebugDiagnosticsEnabled)
                    Debug.Log($"BralaTor: Race '{raceId}' PlayerModel refs: male mesh='{(maleMesh != null ? maleMesh.name : "null")}', mat='{maleMaterial.name}'; female mesh='{(femaleMesh != null ? femaleMesh.name : "null")}', mat='{femaleMaterial.name}'.");
            }
            else
            {
                // Fallback for malformed or edited prefabs: search materials on this same race donor first.
                var renderableMaterials = new List<Material>();
                // Shared materials are read, so no per-renderer copies are created. The list keeps
                // each material once, in the order first seen, and that order decides ties in
                // FindMaterialCandidate.
                Renderer[] renderers = source.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Material[] mats = renderers[i].sharedMaterials;
                    for (int j = 0; j < mats.Length; j++)
                    {
                        Material mat = mats[j];
                        if (mat != null && !renderableMaterials.Contains(mat))
                            renderableMaterials.Add(mat);
                    }
                }

                if (maleMaterial == null) maleMaterial = FindMaterialCandidate(renderableMaterials, raceId, female: false);
                if (femaleMaterial == null) femaleMaterial = FindMaterialCandidate(renderableMaterials, raceId, female: true);

                // Bundle-wide fallback, scored by race name and sex markers.
                if (maleMaterial == null || femaleMaterial == null)
                {
                    // Loads every material in the bundle; this is reached only when the prefab's
                    // own renderers left a side unresolved.
                    Material[] bundleMaterials = bundle.LoadAllAssets<Material>();
                    if (maleMaterial == null) maleMaterial = FindMaterialCandidate(bundleMaterials, raceId, female: false);
                    if (femaleMaterial == null) femaleMaterial = FindMaterialCandidate(bundleMaterials, raceId, female: true);
                }
                // Mirroring happens after both searches, so one side is copied from the other only
                // when no candidate scored high enough anywhere.
                if (maleMaterial == null && femaleMaterial != null) maleMaterial = femaleMaterial;
                if (femaleMaterial == null && maleMaterial != null) femaleMaterial = maleMaterial;
                if (maleMesh == null && femaleMesh != null) maleMesh = femaleMesh;
                if (femaleMesh == null && maleMesh != null) femaleMesh = maleMesh;
            }
        }

        /// <summary>
        /// Scores each lower-cased material name: +20 for containing the race id, +10 for each sex
        /// marker found, +3 for body, player or skin, and −30 for ear, horn, tusk or fang. A
        /// material needs at least 13 to qualify, and on equal scores the first one seen is kept.
        /// Example for Fuling: fuling_female_body scores 20 + 10 (female) + 10 (_f) + 3 = 43 in the
        /// female search, and 20 + 10 (male, a substring of female) + 3 = 33 in the male search.
        /// fuling_ears scores −10 and is never chosen.
        /// </summary>
        private static Material FindMaterialCandidate(IEnumerable<Material> materials, string raceId, bool female)
        {
            if (materials == null) return null;
            string lowerId = raceId.ToLowerInvariant();
            string[] sexMarkers = female
                ? new[] { "female", "woman", "girl", "_f", " f " }
                : new[] { "male", "man", "boy", "_m", " m " };

            Material best = null;
            int bestScore = int.MinValue;
            foreach (Material mat in materials)
            {
                if (mat == null || string.IsNullOrEmpty(mat.name)) continue;
                string name = mat.name.ToLowerInvariant();
                int score = 0;
                if (name.Contains(lowerId)) score += 20;
                for (int i = 0; i < sexMarkers.Length; i++) if (name.Contains(sexMarkers[i])) score += 10;
                if (name.Contains("body") || name.Contains("player") || name.Contains("skin")) score += 3;
                if (name.Contains("ear") || name.Contains("horn") || name.Contains("tusk") || name.Contains("fang")) score -= 30;
                if (score > bestScore && score >= 13)
                {
                    best = mat;
                    bestScore = score;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns every path whose final transform has the given name, ignoring case, in the map's
        /// enumeration order.
        /// </summary>
        private static List<string> FindPathsByName(Dictionary<string, Transform> map, string name)
        {
            var paths = new List<string>();
            foreach (KeyValuePair<string, Transform> pair in map)
            {
                if (pair.Value != null && string.Equals(pair.Value.name, name, StringComparison.OrdinalIgnoreCase))
                    paths.Add(pair.Key);
            }
            return paths;
        }

        /// <summary>
        /// Restricts matches to paths under parentPath, and the added slash keeps a parent like
        /// Spine from matching a sibling such as Spine1. Among the matches the shallowest path
        /// wins, with the first one seen kept on ties, and null means none was found. An empty
        /// parentPath searches the whole map.
        /// </summary>
        private static string FindDescendantPathByName(Dictionary<string, Transform> map, string parentPath, string name)
        {
            string prefix = string.IsNullOrEmpty(parentPath) ? string.Empty : parentPath + "/";
            string best = null;
            int bestDepth = int.MaxValue;
            foreach (KeyValuePair<string, Transform> pair in map)
            {
                if (pair.Value == null || !string.Equals(pair.Value.name, name, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!pair.Key.StartsWith(prefix, StringComparison.Ordinal))
                    continue;
                int depth = PathDepth(pair.Key);
                if (depth < bestDepth)
                {
                    best = pair.Key;
                    bestDepth = depth;
                }
            }
            return best;
        }

        /// <summary>
        /// Counts path segments: "Hips/Spine/Spine1" is 3, "Hips" is 1, and the empty root path is
        /// 0.
        /// </summary>
        private static int PathDepth(string path)
        {
            if (string.IsNullOrEmpty(path)) return 0;
            int depth = 1;
            for (int i = 0; i < path.Length; i++) if (path[i] == '/') depth++;
            return depth;
        }

        /// <summary>
        /// Each axis is first made positive and finite, then clamped to the range 0.15 to 3.5.
        /// Example: (-2, 0, 5) becomes (2, 1, 3.5).
        /// </summary>
        private static Vector3 SanitizeBoneScale(Vector3 scale)
        {
            return new Vector3(
                Mathf.Clamp(SanitizeScaleAxis(scale.x), 0.15f, 3.5f),
                Mathf.Clamp(SanitizeScaleAxis(scale.y), 0.15f, 3.5f),
                Mathf.Clamp(SanitizeScaleAxis(scale.z), 0.15f, 3.5f));
        }

        /// <summary>
        /// NaN, infinities and magnitudes under 0.0001 are treated as unscaled and become 1. A
        /// negative value keeps only its magnitude, so mirroring through negative scale is dropped.
        /// </summary>
        private static float SanitizeScaleAxis(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || Mathf.Abs(value) < 0.0001f)
                return 1f;
            return Mathf.Abs(value);
        }

        /// <summary>
        /// Divides each axis by the magnitude of b, floored at 0.0001. The result therefore takes
        /// only a's sign, and a zero divisor gives a × 10000 instead of infinity.
        /// </summary>
        private static Vector3 SafeDivide(Vector3 a, Vector3 b)
        {
            return new Vector3(
                a.x / Mathf.Max(0.0001f, Mathf.Abs(b.x)),
                a.y / Mathf.Max(0.0001f, Mathf.Abs(b.y)),
                a.z / Mathf.Max(0.0001f, Mathf.Abs(b.z)));
        }

        /// <summary>
        /// Uses an absolute tolerance of 0.0001 on each axis.
        /// </summary>
        private static bool Approximately(Vector3 a, Vector3 b)
        {
            return Mathf.Abs(a.x - b.x) <= 0.0001f && Mathf.Abs(a.y - b.y) <= 0.0001f && Mathf.Abs(a.z - b.z) <= 0.0001f;
        }

        /// <summary>
        /// Trims the name, then strips a leading Race and a trailing _bal in any case. Example: "
        /// RaceAlfir_bal " gives "Alfir". A name that is exactly Race gives the empty string, which
        /// makes Initialize fall back to the file name.
        /// </summary>
        private static string GetRaceIdFromName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            string id = name.Trim();
            if (id.StartsWith("Race", StringComparison.OrdinalIgnoreCase)) id = id.Substring(4);
            if (id.EndsWith("_bal", StringComparison.OrdinalIgnoreCase)) id = id.Substring(0, id.Length - 4);
            return id.Trim();
        }

        /// <summary>
        /// Applies the same stripping as GetRaceIdFromName to the file name without its extension,
        /// but does not trim the input before checking the prefix.
        /// </summary>
        private static string GetRaceIdFromAssetPath(string path)
        {
            string id = Path.GetFileNameWithoutExtension(path);
            if (id.StartsWith("Race", StringComparison.OrdinalIgnoreCase)) id = id.Substring(4);
            if (id.EndsWith("_bal", StringComparison.OrdinalIgnoreCase)) id = id.Substring(0, id.Length - 4);
            return id.Trim();
        }

        /// <summary>
        /// Walks the transforms in the order GetComponentsInChildren returns them, the root
        /// included, and returns the first one whose name equals any of the names, ignoring case.
        /// Hierarchy order therefore decides between two matches, not the order of names: among the
        /// tusk aliases, a fangs object met before tusks_bal wins.
        /// </summary>
        private static Transform FindDescendantByNames(Transform root, params string[] names)
        {
            if (root == null || names == null) return null;
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                string name = transforms[i].name;
                for (int j = 0; j < names.Length; j++)
                {
                    if (string.Equals(name, names[j], StringComparison.OrdinalIgnoreCase))
                        return transforms[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Single-name form, used for the Visual, Armature and Hips lookups.
        /// </summary>
        private static Transform FindDescendantByName(Transform root, string name)
        {
            return FindDescendantByNames(root, name);
        }
    }
}
