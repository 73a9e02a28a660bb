/*
 * Holds per-race model data: a mesh and material for each body type, a base visual scale, per-bone
 * scale multipliers and at most one socketed extra per slot. GetMesh and GetMaterial choose the
 * female asset only when the index equals the Female body type value, and the male asset for every
 * other index.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PlayerColors
{
    /// <summary>
    /// Describes a socketed prefab attached to a bone of a race's model.
    /// </summary>
    public sealed class RaceExtraDefinition
    {
        public RaceExtraSlot Slot;
        public GameObject Source;
        public string OwnerRaceId;
        public string SourcePath;
        public string ParentBonePath;
        public Vector3 LocalPosition;
        public Quaternion LocalRotation;
        public Vector3 LocalScale;
        public bool SyncSkinColor;
    }

    public sealed class RaceDefinition
    {
        public string Id;
        public string DisplayName;
        public GameObject SourcePrefab;
        public Mesh MaleMesh;
        public Mesh FemaleMesh;
        public Material MaleMaterial;
        public Material FemaleMaterial;
        /// <summary>
        /// Defaults to one on every axis, so a race that never sets it is drawn at unchanged size.
        /// </summary>
        public Vector3 VisualBaseScale = Vector3.one;
        /// <summary>
        /// Ordinal comparison makes bone path keys exact, case-sensitive matches.
        /// </summary>
        public readonly Dictionary<string, Vector3> BoneScaleMultipliers = new Dictionary<string, Vector3>(System.StringComparer.Ordinal);
        /// <summary>
        /// Keyed by slot, so a race can hold only one extra per slot.
        /// </summary>
        public readonly Dictionary<RaceExtraSlot, RaceExtraDefinition> Extras = new Dictionary<RaceExtraSlot, RaceExtraDefinition>();

        /// <summary>
        /// Any other index, including out-of-range values, falls back to the male mesh.
        /// </summary>
        public Mesh GetMesh(int modelIndex) { return modelIndex == (int)PelvitixBodyType.Female ? FemaleMesh : MaleMesh; }
        public Material GetMaterial(int modelIndex) { return modelIndex == (int)PelvitixBodyType.Female ? FemaleMaterial : MaleMaterial; }
    }
}
