/*
 * Manages a player's race, body type, height, eye color and tattoo appearance. Start reads the
 * stored values and applies them to the skeleton, body model slots, eyes and extras. It then
 * registers with RuntimeAppearanceScheduler, which drives ScheduledMaintenance. The local owner
 * writes each value into the player's m_customData and, through a dirty flag, into ZDO strings
 * guarded by a revision counter; remote copies poll that revision and re-read the values only when
 * it changes. When CompatibilityManager.YieldStructuralAppearance is set, mesh, material, eyes and
 * extras are left to the other race owner, and only a height overlay and a bone-scale overlay are
 * layered onto its scales. Otherwise race bone scales are guarded each frame, equipment sockets
 * sit under a scale-cancelling isolation root, and head attachments get a per-item scale policy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PlayerColors
{
    /// <summary>
    /// There is one instance per player object. Its fields fall into groups: persisted appearance
    /// values, the Human baseline captured at Start, race bone guards, isolated equipment sockets,
    /// external-race overlays, headgear wrapper state, and bookkeeping for the mounted pose and
    /// bow-pose hooks.
    /// </summary>
    public class BrivovelPlayerCustomization : MonoBehaviour
    {
        /// <summary>
        /// These are keys into Player.m_customData. Height and each eye color component are stored
        /// as separate float strings written with the invariant culture, so they parse the same in
        /// any locale.
        /// </summary>
        private const string HeightCustomDataKey = "BrivovelHeight";
        private const string EyeXCustomDataKey = "BrivovelEyesX";
        private const string EyeYCustomDataKey = "BrivovelEyesY";
        private const string EyeZCustomDataKey = "BrivovelEyesZ";
        /// <summary>
        /// These two names are only used hashed into ZDO keys below. On the network the eye color
        /// travels as a single "x|y|z" string rather than the three custom-data fields.
        /// </summary>
        private const string EyeNetworkKey = "BrivovelEyeColor";
        private const string AppearanceRevisionNetworkKey = "BrivovelAppearanceRevision";

        /// <summary>
        /// The public appearance fields mirror the persisted values. The setters and the network
        /// reconciliation keep them in step, and isFemale is always recomputed from bodyType
        /// through BodyTypeManager.IsFemale rather than set on its own.
        /// </summary>
        public string raceId = "Human";
        public PelvitixBodyType bodyType = PelvitixBodyType.Male;
        public string tattooId = "None";
        public bool isFemale = false;

        /// <summary>
        /// eyeColor and eyeColorVector hold the same RGB. Every writer in this class sets both
        /// together, with alpha fixed at 1.
        /// </summary>
        public Color eyeColor;
        public Vector3 eyeColorVector;
        /// <summary>
        /// Height is an offset from normal size. ApplyHeight multiplies the visual's Y scale by
        /// max(0.01, 1 + height), so 0 leaves the body unchanged and 0.1 makes it 10% taller.
        /// </summary>
        public float height;
        public GameObject eyesObject;
        /// <summary>
        /// This is the eyes attachment created by EnsureEyes under the helmet socket.
        /// RefreshEyesBinding rebinds its skinned renderer to the current body mesh and bones.
        /// </summary>
        public GameObject _eyesInstanced;
        public int eyesItemHash;

        /// <summary>
        /// This is set once Start has loaded the stored values. It stays false when Player or
        /// VisEquipment is missing, because Start returns before reaching it.
        /// </summary>
        internal bool AppearanceStateReady { get; private set; }

        private ZNetView netView;
        private Player _player;
        private VisEquipment _visEquipment;
        private SkinnedMeshRenderer _meshRenderer;
        /// <summary>
        /// This is the "Visual" child, or the player root when that child is missing. Its local
        /// scale carries the race and height scale and is the reference for socket isolation.
        /// </summary>
        private Transform _visual;
        private Transform _skeletonRoot;
        /// <summary>
        /// CaptureAndIsolateAttachmentSockets creates this root as a child of _visual. Its local
        /// scale is the reciprocal of the visual's world scale, so sockets parented under it keep a
        /// world scale that race and height do not change.
        /// </summary>
        private Transform _attachmentIsolationRoot;
        private GameObject _raceEarsInstance;
        /// <summary>
        /// This maps skeleton paths to live bones, captured in the Human pose at Start. The next
        /// two dictionaries hold each bone's Human local position and scale, which
        /// RestoreHumanBonePose writes back before every race application.
        /// </summary>
        private readonly Dictionary<string, Transform> _liveBones = new Dictionary<string, Transform>(StringComparer.Ordinal);
        private readonly Dictionary<string, Vector3> _humanBonePositions = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        private readonly Dictionary<string, Vector3> _humanBoneScales = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        /// <summary>
        /// _attachmentSockets holds every isolated socket. _activeAttachmentSockets is the subset
        /// re-posed each frame. The lookup lets bone passes skip transforms that were moved out of
        /// the skeleton.
        /// </summary>
        private readonly List<AttachmentSocketState> _attachmentSockets = new List<AttachmentSocketState>();
        private readonly List<AttachmentSocketState> _activeAttachmentSockets = new List<AttachmentSocketState>();
        private readonly Dictionary<Transform, AttachmentSocketState> _attachmentSocketLookup = new Dictionary<Transform, AttachmentSocketState>();
        /// <summary>
        /// Ears are tracked apart from the other race extras because they get skin recoloring and,
        /// for one race, replacement materials owned by this component.
        /// </summary>
        private readonly Dictionary<RaceExtraSlot, GameObject> _raceExtraInstances = new Dictionary<RaceExtraSlot, GameObject>();
        private string _activeRaceExtrasRaceId = "Human";
        private readonly List<Material> _fulingEarMaterials = new List<Material>();
        private Renderer[] _raceEarsRenderers = new Renderer[0];
        private string _raceEarsRaceId = "Human";
        /// <summary>
        /// Both property blocks are reused for every write to their renderers. _skinBlock tints the
        /// ears and _tattooBlock overrides the body texture.
        /// </summary>
        private readonly MaterialPropertyBlock _skinBlock = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock _tattooBlock = new MaterialPropertyBlock();
        /// <summary>
        /// This is the tattoo cache. The composite is rebuilt only when the base texture instance
        /// or the normalized tattoo id changes, and the key string is handed back to
        /// TattooManager.ReleaseComposite to end the reference.
        /// </summary>
        private string _tattooCompositeKey;
        private Texture _tattooAppliedTexture;
        private int _tattooBaseTextureInstanceId;
        private string _tattooAppliedId = "None";
        /// <summary>
        /// This is the visual's local scale at Start. ApplyHeight always scales from it, so
        /// repeated calls never compound.
        /// </summary>
        private Vector3 _humanVisualScale = Vector3.one;
        /// <summary>
        /// These are snapshots of each model slot's Human mesh and base material, taken by
        /// CaptureHumanBaseline and written back by RestoreHumanModels before a race is applied.
        /// </summary>
        private Mesh[] _humanModelMeshes;
        private Material[] _humanModelMaterials;
        /// <summary>
        /// This is the external height overlay bookkeeping: the race and height factors last
        /// multiplied in, and the exact scale written. The written scale is NaN until the first
        /// write, so ApplyExternalRaceHeightOverlay can tell its own value from another owner's.
        /// </summary>
        private bool _externalHeightOverlayInitialized;
        private float _externalHeightOverlayFactor = 1f;
        private float _externalRaceScaleOverlayFactor = 1f;
        private Vector3 _externalHeightOverlayAppliedScale =
            new Vector3(float.NaN, float.NaN, float.NaN);
        /// <summary>
        /// These are the bones scaled by the external morphology overlay, keyed by skeleton path,
        /// together with the root they were resolved from. A different root discards them.
        /// </summary>
        private Transform _externalMorphSkeletonRoot;
        private readonly Dictionary<string, ExternalMorphBoneState> _externalMorphBones =
            new Dictionary<string, ExternalMorphBoneState>(StringComparer.Ordinal);
        private string _externalMorphRaceId = "Human";
        /// <summary>
        /// A pending morphology pass runs in LateUpdate once Time.frameCount reaches the earliest
        /// frame, one frame after the request.
        /// </summary>
        private bool _externalMorphRefreshPending;
        private int _externalMorphRefreshEarliestFrame;
        /// <summary>
        /// This remembers the last rejected race/root/match combination, so a rejected morphology
        /// logs only when that combination changes.
        /// </summary>
        private string _externalMorphLastRejectedKey;
        /// <summary>
        /// This is the model index recorded after the last ApplyRaceVisuals. Remote polling
        /// compares it with the player's current model to detect a rebuild done elsewhere.
        /// </summary>
        private int _lastModelIndex = -1;
        /// <summary>
        /// The NaN start values never compare equal, through Approximately or ApproximatelyScale,
        /// so the first real value is always applied.
        /// </summary>
        private Vector3 _lastExtraSkinColor = new Vector3(float.NaN, float.NaN, float.NaN);
        /// <summary>
        /// int.MinValue differs from 0, which NormalizeHeadAttachmentInstance records for an empty
        /// slot. The first pass therefore always runs, even with nothing equipped.
        /// </summary>
        private int _lastHelmetInstanceId = int.MinValue;
        private int _lastHelmetNormalizationItemHash = int.MinValue;
        private int _helmetProbeInstanceId = int.MinValue;
        private int _helmetProbeMeshId = int.MinValue;
        private int _lastHairInstanceId = int.MinValue;
        private int _lastBeardInstanceId = int.MinValue;
        /// <summary>
        /// These are throttle timestamps: the remote poll runs at most once per second, and the
        /// scale-drift warning logs at most once every five seconds.
        /// </summary>
        private float _nextNetworkRefresh;
        private float _nextScaleGuardLogTime;
        /// <summary>
        /// This is the tolerance for every scale comparison here. SanitizeSocketAxis also uses it
        /// as the near-zero threshold.
        /// </summary>
        private const float BoneScaleEpsilon = 0.0001f;
        private string _lastHelmetNormalizationRaceId;
        private string _helmetProbeRace;
        /// <summary>
        /// This holds every bone scaled by the active race and the exact scale it must hold. Bones
        /// seen drifting are promoted into _hotGuardedBones and checked every frame until they stay
        /// stable.
        /// </summary>
        private GuardedBoneState[] _guardedRaceBones = new GuardedBoneState[0];
        private readonly List<GuardedBoneState> _hotGuardedBones = new List<GuardedBoneState>();
        /// <summary>
        /// When set, the next LateUpdate sweeps all guarded bones regardless of the 12-frame
        /// schedule. Race changes and the dismount resync set it.
        /// </summary>
        private bool _forceBoneGuardSweep = true;
        private bool _wasRaceRendererVisible = true;
        private string _cachedHeldTwoHandedMeleeSocketField;
        private Vector3 _cachedIsolationVisualScale = new Vector3(float.NaN, float.NaN, float.NaN);
        private Vector3 _cachedIsolationWorldScale = Vector3.one;
        /// <summary>
        /// This offset spreads each player's periodic bone sweep over a different frame of the
        /// 12-frame cycle.
        /// </summary>
        private int _boneGuardFramePhase;
        /// <summary>
        /// These fields hold network publishing state. The local revision counter is bumped per
        /// flush, the dirty flag requests a flush, the seed check compares the ZDO once per
        /// ownership period, and remotes remember the last revision they consumed.
        /// </summary>
        private int _localAppearanceRevision;
        private bool _appearanceNetworkDirty;
        private bool _networkAppearanceSeedChecked;
        private int _lastRemoteAppearanceRevision = int.MinValue;
        /// <summary>
        /// This is the state for the Windstrides bow-pose bracket. It covers whether a pose is
        /// open, the frame a pose ended in, the hand sockets handed back to their bones, and the
        /// captured spine reference.
        /// </summary>
        private bool _windstridesPoseInProgress;
        private int _windstridesPostPoseFrame = -1;
        /// <summary>
        /// The capacity of two matches the two hand socket fields, m_leftHand and m_rightHand.
        /// </summary>
        private readonly List<AttachmentSocketState> _windstridesBorrowedHandSockets =
            new List<AttachmentSocketState>(2);
        private Transform _windstridesSpineBone;
        private float _windstridesReferenceSpineY;
        private Vector3 _windstridesVisualToOwnerScale = Vector3.one;
        private bool _windstridesReferenceReady;
        private bool _windstridesRetargetLogged;
        /// <summary>
        /// These fields track the mount state across late passes, an equipment refresh deferred
        /// while riding, and a per-frame memo of IsMountedOnOdinHorse.
        /// </summary>
        private bool _odinHorseWasMounted;
        private bool _odinHorseEquipmentRefreshPending;
        private bool _mountedWindstridesSuppressionLogged;
        private int _odinHorseMountedCheckFrame = -1;
        private bool _odinHorseMountedCheckValue;
        /// <summary>
        /// This is the state of the single headgear wrapper. It records what the wrapper contains,
        /// where the item came from so it can be put back, whether the wrapper lives under the
        /// isolation root and follows a socket, and the uniform and authored scales re-applied each
        /// frame.
        /// </summary>
        private Transform _clothHelmetScaleRoot;
        private int _clothHelmetWrappedInstanceId;
        private Transform _clothHelmetOriginalParent;
        private Vector3 _clothHelmetOriginalLocalPosition;
        private Quaternion _clothHelmetOriginalLocalRotation = Quaternion.identity;
        private Vector3 _clothHelmetOriginalLocalScale = Vector3.one;
        private bool _clothHelmetUsesDetachedIsolation;
        private Transform _clothHelmetFollowSocket;
        private float _clothHelmetUniformScale = 1f;
        private Vector3 _clothHelmetAuthoredScale = Vector3.one;
        /// <summary>
        /// Helmets named here take the known-exception rule in ApplyKnownRuntimeScaleHeadgearRule
        /// instead of the cloth wrapper. Names are matched against the prefab name ignoring case.
        /// </summary>
        private static readonly HashSet<string> RuntimeScaleHeadItemExceptions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "HelmetPointyHat"
            };
        private float _nextValheimEnforcerCustomDataRefresh;
        /// <summary>
        /// These are shader property ids resolved once. _MainTex and _BaseMap are both tried, so
        /// body and ear materials work with either texture naming.
        /// </summary>
        private static readonly int EarColorId = Shader.PropertyToID("_Color");
        private static readonly int SkinColorId = Shader.PropertyToID("_SkinColor");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        /// <summary>
        /// ZDO keys are stable hashes of the names above, so every client computes the same integer
        /// key.
        /// </summary>
        private static readonly int HeightZdoKey = BrivovelHashCompat.StableHash(HeightCustomDataKey);
        private static readonly int EyeZdoKey = BrivovelHashCompat.StableHash(EyeNetworkKey);
        private static readonly int AppearanceRevisionZdoKey =
            BrivovelHashCompat.StableHash(AppearanceRevisionNetworkKey);
        /// <summary>
        /// These are the VisEquipment socket fields moved under the isolation root, in capture
        /// order. TryGetVisEquipmentSocket maps each name to its field.
        /// </summary>
        private static readonly string[] EquipmentSocketFieldNames =
        {
            "m_leftHand",
            "m_rightHand",
            "m_backMelee",
            "m_backTwohandedMelee",
            "m_backBow",
            "m_backShield",
            "m_backAtgeir",
            "m_backTool"
        };
        /// <summary>
        /// This is the ratio of the helmet socket's world scale to the visual's world scale,
        /// captured in the Human pose at each race application.
        /// </summary>
        private Vector3 _humanHelmetSocketToVisualScale = Vector3.one;

        /// <summary>
        /// The order matters here. Additional body slots must exist before the Human baseline is
        /// captured, the baseline must be captured before any race is applied, and stored values
        /// are read before being saved back, so a save never overwrites data with field defaults.
        /// </summary>
        private void Start()
        {
            netView = GetComponent<ZNetView>();
            _player = GetComponent<Player>();
            _visEquipment = GetComponent<VisEquipment>();

            // Without Player or VisEquipment the component stays inert: AppearanceStateReady
            // remains false and the scheduler is never registered.
            if (_player == null || _visEquipment == null) return;

            // Deterministic compatibility precedence. Payload mods remain
            // compatible, but a structure-owning race manager prevents forcing
            // PELVITIX's eyes/skeleton/mesh/material onto the same body.
            bool yieldStructuralAppearance = CompatibilityManager.YieldStructuralAppearance;

            if (!yieldStructuralAppearance)
            {
                // Ensure additional body slots before selecting/capturing the model.
                BodyTypeManager.EnsureAdditionalModels(_visEquipment, null);
            }

            // RefreshBaseModel refreshes _meshRenderer again whenever the body model is rebuilt.
            _meshRenderer = _visEquipment.m_bodyModel;
            _visual = _player.transform.Find("Visual");

            // Without a "Visual" child, the player root itself carries the race and height scale.
            if (_visual == null)
            {
                _visual = _player.transform;
            }

            // The baseline snapshot and eyes exist only while this class owns structure. In yield
            // mode no bone, mesh or material snapshot is ever taken.
            if (!yieldStructuralAppearance)
            {
                CaptureHumanBaseline();
                EnsureEyes();
            }

            // For the local owner these reads come from m_customData. Remote copies prefer the ZDO
            // strings and fall back to m_customData.
            bodyType = GetBodyTypeFromPlayerData();
            raceId = GetRaceFromPlayerData();
            eyeColorVector = GetEyeColorFromPlayerData();
            eyeColor = new Color(eyeColorVector.x, eyeColorVector.y, eyeColorVector.z, 1f);
            height = GetHeightFromPlayerData();
            tattooId = GetTattooFromPlayerData();
            isFemale = BodyTypeManager.IsFemale(bodyType);
            AppearanceStateReady = true;

            // In yield mode the body type is applied only when the external owner allows Body Type
            // editing. Otherwise the stored value is tracked but never written to the player
            // model.
            if (!yieldStructuralAppearance || CompatibilityManager.AllowExternalRaceBodyTypeEditing)
            {
                ApplyBodyTypeToPlayer();
            }

            // The local owner re-saves every value, so m_customData holds normalized ids and the
            // network dirty flag is raised. Race is saved only while custom races are enabled.
            if (IsLocalAuthority())
            {
                SaveBodyTypeToPlayerData();
                if (Launch.CustomRacesEnabled) SaveRaceToPlayerData();
                SaveHeightToCustomData();
                SaveEyeColorToCustomData();
                SaveTattooToPlayerData();
            }

            if (!yieldStructuralAppearance)
            {
                ApplyRaceVisuals(rebuildExtras: true);
                // save is false because the color was just read from storage and already saved
                // above.
                SetEyeColorInternal(eyeColor, save: false);
                ApplyHeight(height);
                RefreshEyesBinding();
                RefreshRaceExtraSkinColor(force: true);
                RefreshTattoo(force: true);
            }
            else
            {
                // PELVITIX still owns the Body Type and persistence payloads, while
                // another race mod owns skeleton/model/material/extras.
                if (CompatibilityManager.UseExternalRaceHeightOverlay)
                {
                    ApplyExternalRaceHeightOverlay(force: true);
                }

                if (CompatibilityManager.UseExternalRaceMorphologyOverlay)
                {
                    // With applyImmediately false, only the deferred next-frame pass is scheduled.
                    RequestExternalRaceMorphologyRefresh(applyImmediately: false);
                }
            }

            // From here ScheduledMaintenance is driven by the scheduler. OnDestroy unregisters.
            RuntimeAppearanceScheduler.Register(this);

            // An existing late-pass component is reused rather than adding a second one, and is
            // bound to this instance.
            if (CompatibilityManager.RequiresAnimationSafeRacePass)
            {
                RaceAnimationCompatibilityLatePass latePass =
                    GetComponent<RaceAnimationCompatibilityLatePass>();

                if (latePass == null)
                {
                    latePass = gameObject.AddComponent<RaceAnimationCompatibilityLatePass>();
                }

                latePass.Bind(this);
            }
        }

        /// <summary>
        /// This runs one of two paths. The local owner reconciles with the server-side custom data
        /// at most every 0.5 s, seeds and flushes the ZDO appearance strings, and refreshes the
        /// socket isolation scale. Remote copies poll at most once a second, update ear color, and
        /// re-read all appearance values only when the published revision string changes.
        /// </summary>
        internal void ScheduledMaintenance(float now)
        {
            using (RaceCustomizationProfiler.Maintenance.Auto())
            {
                if (_player == null || _visEquipment == null) return;

                // Everything above the return below is owner work; everything after it is
                // remote-copy work.
                bool localAuthority = IsLocalAuthority();

                if (localAuthority)
                {
                    // Reconciliation is throttled to 0.5 s intervals of the scheduler clock, and
                    // only while that compatibility mode is loaded.
                    if (CompatibilityManager.ValheimEnforcerLoaded &&
                        now >= _nextValheimEnforcerCustomDataRefresh)
                    {
                        _nextValheimEnforcerCustomDataRefresh = now + 0.5f;
                        ReconcileValheimEnforcerCustomData();
                    }

                    // The initial-publish check runs once per ownership period. Losing the ZDO or
                    // ownership resets the flag, so regaining it compares the ZDO with local
                    // values again.
                    if (netView != null &&
                        netView.IsOwner() &&
                        netView.GetZDO() != null)
                    {
                        if (!_networkAppearanceSeedChecked)
                        {
                            _networkAppearanceSeedChecked = true;

                            if (NeedsInitialAppearancePublish())
                            {
                                _appearanceNetworkDirty = true;
                            }
                        }
                    }
                    else
                    {
                        _networkAppearanceSeedChecked = false;
                    }

                    // Flushing here rather than in each Save call batches several saves made
                    // within one tick into a single set of ZDO writes and one revision bump.
                    if (_appearanceNetworkDirty)
                    {
                        FlushAppearanceNetworkState();
                    }

                    // Without force, this returns early when the visual's world scale matches the
                    // cached one, so running it every tick costs little.
                    if (!CompatibilityManager.YieldStructuralAppearance &&
                        Launch.CustomRacesEnabled &&
                        !string.Equals(raceId, "Human", StringComparison.OrdinalIgnoreCase))
                    {
                        RecalculateAttachmentIsolationScale();
                    }

                    return;
                }

                // The remote path is throttled to once per second.
                if (now < _nextNetworkRefresh) return;
                _nextNetworkRefresh = now + 1f;

                if (!CompatibilityManager.YieldStructuralAppearance &&
                    Launch.CustomRacesEnabled)
                {
                    // This runs on every poll, before the revision check, so skin color changes
                    // reach the ears even when the appearance revision is unchanged. force is
                    // false, so an unchanged color is skipped.
                    RefreshRaceExtraSkinColor(force: false);
                }

                // revisionChanged starts true, so an empty or unparsable revision string triggers
                // a full re-read on every poll. For example, a stored "7" seen after 7 returns
                // early, while "8" proceeds.
                bool revisionChanged = true;
                string networkRevision = GetZdoString(AppearanceRevisionZdoKey);

                if (!string.IsNullOrEmpty(networkRevision))
                {
                    int parsedRevision;

                    if (int.TryParse(networkRevision, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedRevision))
                    {
                        revisionChanged = parsedRevision != _lastRemoteAppearanceRevision;
                        _lastRemoteAppearanceRevision = parsedRevision;
                    }
                }

                if (!revisionChanged) return;

                // All five values are read together. Each getter prefers the ZDO string and falls
                // back to m_customData when it is empty.
                PelvitixBodyType networkedBodyType = GetBodyTypeFromPlayerData();
                string networkedRaceId = GetRaceFromPlayerData();
                string networkedTattooId = GetTattooFromPlayerData();
                Vector3 networkedEyeColor = GetEyeColorFromPlayerData();
                float networkedHeight = GetHeightFromPlayerData();

                // In yield mode every value is adopted, but only the body type (if editing is
                // allowed) and the two overlays are applied. Mesh, eyes and tattoo stay with the
                // other owner.
                if (CompatibilityManager.YieldStructuralAppearance)
                {
                    bool networkBodyTypeChanged = networkedBodyType != bodyType;
                    bodyType = networkedBodyType;
                    isFemale = BodyTypeManager.IsFemale(bodyType);

                    if (networkBodyTypeChanged &&
                        CompatibilityManager.AllowExternalRaceBodyTypeEditing)
                    {
                        ApplyBodyTypeToPlayer();
                    }

                    string networkedReportedRaceId = Launch.CustomRacesEnabled
                        ? RaceManager.NormalizeRaceId(networkedRaceId)
                        : "Human";

                    bool networkRaceChanged = !string.Equals(
                        networkedReportedRaceId,
                        raceId,
                        StringComparison.OrdinalIgnoreCase);

                    bool networkHeightChanged = !Mathf.Approximately(networkedHeight, height);

                    raceId = networkedReportedRaceId;
                    tattooId = TattooManager.NormalizeId(networkedTattooId);
                    eyeColorVector = networkedEyeColor;
                    eyeColor = new Color(networkedEyeColor.x, networkedEyeColor.y, networkedEyeColor.z, 1f);
                    height = networkedHeight;

                    // This parses as (heightChanged | raceChanged) && overlay enabled, because &&
                    // binds looser than |. A race change also reapplies height because the
                    // overlay's Y factor can include the race's VisualBaseScale.y.
                    if (networkHeightChanged | networkRaceChanged &&
                        CompatibilityManager.UseExternalRaceHeightOverlay)
                    {
                        ApplyExternalRaceHeightOverlay(force: true);
                    }

                    if (networkRaceChanged && CompatibilityManager.UseExternalRaceMorphologyOverlay)
                    {
                        RequestExternalRaceMorphologyRefresh(applyImmediately: true);
                    }

                    return;
                }

                // On the full path each changed value runs its own application step. Body type,
                // race and model changes share a single ApplyRaceVisuals rebuild.
                bool rebuildModel = false;

                if (networkedBodyType != bodyType)
                {
                    bodyType = networkedBodyType;
                    isFemale = BodyTypeManager.IsFemale(bodyType);
                    ApplyBodyTypeToPlayer();
                    rebuildModel = true;
                }

                string networkRaceId = Launch.CustomRacesEnabled ? RaceManager.NormalizeRaceId(networkedRaceId) : "Human";

                if (!string.Equals(networkRaceId, raceId, StringComparison.OrdinalIgnoreCase))
                {
                    raceId = networkRaceId;
                    rebuildModel = true;
                }

                int currentModel = _player.GetPlayerModel();
                int networkModel = BodyTypeManager.ToModelIndex(bodyType);

                if (currentModel != networkModel)
                {
                    // Another mod may have restored its own model between network
                    // updates. Re-affirm the active Body Type.
                    ApplyBodyTypeToPlayer();
                    rebuildModel = true;
                }
                else if (currentModel != _lastModelIndex)
                {
                    rebuildModel = true;
                }

                if (rebuildModel)
                {
                    ApplyRaceVisuals(rebuildExtras: true);
                }

                // A height change rescales the visual first, then forces the isolation root and
                // sockets to the new world scale.
                if (!Mathf.Approximately(networkedHeight, height))
                {
                    height = networkedHeight;
                    ApplyHeight(height);
                    RecalculateAttachmentIsolationScale(true);
                }

                // An eye color change only recolors the existing eyes; no rebinding is needed.
                if (!Approximately(networkedEyeColor, eyeColorVector))
                {
                    eyeColorVector = networkedEyeColor;
                    eyeColor = new Color(networkedEyeColor.x, networkedEyeColor.y, networkedEyeColor.z, 1f);
                    ApplyColorToInstancedEyes(eyeColor);
                }

                // The raw network id is compared, and it is normalized only when stored.
                if (!string.Equals(networkedTattooId, tattooId, StringComparison.OrdinalIgnoreCase))
                {
                    tattooId = TattooManager.NormalizeId(networkedTattooId);
                    RefreshTattoo(force: true);
                }

                // After a rebuild the ears are new and their cached color is NaN, so this
                // non-forced call still applies.
                RefreshRaceExtraSkinColor(force: false);
            }
        }

        /// <summary>
        /// This runs for the local owner only. It re-reads every appearance value from m_customData
        /// and makes the live state match it. In yield mode every field is adopted, only the body
        /// type and overlays are reapplied, and the state is always marked dirty. Otherwise each
        /// changed field triggers its own application step, and any change marks the ZDO state
        /// dirty so the next flush republishes it.
        /// </summary>
        private void ReconcileValheimEnforcerCustomData()
        {
            if (_player == null || _player.m_customData == null || !IsLocalAuthority()) return;

            PelvitixBodyType serverBodyType = GetBodyTypeFromPlayerCustomData(_player);
            string serverRaceId = Launch.CustomRacesEnabled
                ? RaceManager.NormalizeRaceId(GetRaceFromPlayerCustomData(_player))
                : "Human";
            string serverTattooId = GetTattooFromPlayerCustomData(_player);
            float serverHeight = GetHeightFromPlayerCustomData(_player);
            // Missing keys give defaults: Human race, a body type derived from the current model,
            // tattoo "None", height 0 and white eyes.
            Vector3 serverEyeColor = GetEyeColorFromPlayerCustomData(_player);

            // ValheimEnforcer is the trusted character-data authority. Converge PELVITIX
            // state to its validated payload.
            if (CompatibilityManager.YieldStructuralAppearance)
            {
                bool bodyTypeChanged = serverBodyType != bodyType;
                bool raceChanged = !string.Equals(
                    serverRaceId,
                    raceId,
                    StringComparison.OrdinalIgnoreCase);
                bool heightChanged = !Mathf.Approximately(serverHeight, height);

                bodyType = serverBodyType;
                isFemale = BodyTypeManager.IsFemale(bodyType);

                if (bodyTypeChanged && CompatibilityManager.AllowExternalRaceBodyTypeEditing)
                {
                    ApplyBodyTypeToPlayer();
                }

                raceId = serverRaceId;
                tattooId = TattooManager.NormalizeId(serverTattooId);
                height = serverHeight;
                eyeColorVector = serverEyeColor;
                eyeColor = new Color(serverEyeColor.x, serverEyeColor.y, serverEyeColor.z, 1f);

                if (heightChanged | raceChanged &&
                    CompatibilityManager.UseExternalRaceHeightOverlay)
                {
                    ApplyExternalRaceHeightOverlay(force: true);
                }

                if (raceChanged &&
                    CompatibilityManager.UseExternalRaceMorphologyOverlay)
                {
                    RequestExternalRaceMorphologyRefresh(applyImmediately: true);
                }

                // This is marked dirty on every tick in this mode. FlushAppearanceNetworkState
                // writes only ZDO keys whose strings differ, but it bumps the revision on each
                // flush, so remotes re-read each time.
                MarkAppearanceNetworkDirty();

                return;
            }

            bool modelChanged = false;
            bool changed = false;

            if (serverBodyType != bodyType)
            {
                bodyType = serverBodyType;
                isFemale = BodyTypeManager.IsFemale(bodyType);
                ApplyBodyTypeToPlayer();
                modelChanged = true;
                changed = true;
            }

            if (!string.Equals(serverRaceId, raceId, StringComparison.OrdinalIgnoreCase))
            {
                raceId = serverRaceId;
                modelChanged = true;
                changed = true;
            }

            // ApplyRaceVisuals applies the height still stored in the field. The height block
            // below then applies the server height if it differs.
            if (modelChanged)
            {
                ApplyRaceVisuals(rebuildExtras: true);
            }

            if (!Mathf.Approximately(serverHeight, height))
            {
                height = serverHeight;
                ApplyHeight(height);
                // force is needed because the visual scale just changed, so the isolation cache
                // must not short-circuit.
                RecalculateAttachmentIsolationScale(true);
                // Head attachments are renormalized against the rescaled skeleton.
                RefreshHeadAttachmentScales();
                changed = true;
            }

            if (!Approximately(serverEyeColor, eyeColorVector))
            {
                eyeColorVector = serverEyeColor;
                eyeColor = new Color(serverEyeColor.x, serverEyeColor.y, serverEyeColor.z, 1f);
                ApplyColorToInstancedEyes(eyeColor);
                changed = true;
            }

            if (!string.Equals(serverTattooId, tattooId, StringComparison.OrdinalIgnoreCase))
            {
                tattooId = TattooManager.NormalizeId(serverTattooId);
                RefreshTattoo(force: true);
                changed = true;
            }

            // With nothing changed there is no dirty flag and no log; this path runs every 0.5 s.
            if (!changed) return;

            MarkAppearanceNetworkDirty();
            RefreshRaceExtraSkinColor(force: true);

            if (Launch.DebugDiagnosticsEnabled)
            {
                if (Launch.DebugDiagnosticsEnabled) Debug.Log(
                    "BralaTor: ValheimEnforcer custom-data reconciliation applied " +
                    $"race={raceId}, body={bodyType}, height={height:F3}, tattoo={tattooId}. " +
                    "PELVITIX followed the server-owned character data without bypassing Enforcer validation.");
            }
        }

        /// <summary>
        /// This enforces scales each frame after animation. In yield mode only the deferred
        /// morphology pass and the non-forced height overlay run. Otherwise, for a custom race
        /// whose body is visible or locally owned, drifted race bone scales are written back, then
        /// isolated sockets and detached headgear are re-posed. Mounted bodies are skipped when the
        /// animation-safe pass is required.
        /// </summary>
        private void LateUpdate()
        {
            using (RaceCustomizationProfiler.Model.Auto())
            {
                if (CompatibilityManager.YieldStructuralAppearance)
                {
                    // The deferred morphology pass runs once, no earlier than the frame after its
                    // request.
                    if (_externalMorphRefreshPending &&
                        Time.frameCount >= _externalMorphRefreshEarliestFrame)
                    {
                        _externalMorphRefreshPending = false;
                        ApplyExternalRaceMorphologyOverlay();
                    }

                    // Because this call is not forced, it returns early unless another owner
                    // changed the visual scale or the factors changed.
                    ApplyExternalRaceHeightOverlay(false);
                    return;
                }

                if (_player == null || _visEquipment == null) return;
                if (!Launch.CustomRacesEnabled || string.Equals(raceId, "Human", StringComparison.OrdinalIgnoreCase)) return;

                // A null renderer counts as visible, so guarding still runs.
                bool rendererVisible = _meshRenderer == null || _meshRenderer.isVisible;

                // Off-screen remote bodies skip all work. The flag is cleared so that becoming
                // visible again forces a full sweep.
                if (!IsLocalAuthority() && !rendererVisible)
                {
                    _wasRaceRendererVisible = false;
                    return;
                }

                bool rendererBecameVisible = !_wasRaceRendererVisible && rendererVisible;
                _wasRaceRendererVisible = rendererVisible;

                if (CompatibilityManager.RequiresAnimationSafeRacePass && IsMountedOnOdinHorse())
                {
                    // The mounted pose is handled by the animation-safe late pass.
                    return;
                }

                // A full sweep happens on a forced request, on becoming visible, or once every 12
                // frames. For example, with phase 5 it happens when frameCount is 7, 19, 31 and so
                // on.
                bool sweepAllBones = _forceBoneGuardSweep ||
                                     rendererBecameVisible ||
                                     ((Time.frameCount + _boneGuardFramePhase) % 12 == 0);

                if (sweepAllBones)
                {
                    _forceBoneGuardSweep = false;

                    for (int i = 0; i < _guardedRaceBones.Length; i++)
                    {
                        GuardedBoneState state = _guardedRaceBones[i];
                        // Hot bones are skipped here because the loop below checks them every
                        // frame.
                        if (state == null || state.Hot || state.Transform == null) continue;

                        Vector3 currentScale = state.Transform.localScale;
                        if (ApproximatelyScale(currentScale, state.ExpectedScale)) continue;

                        // A drifted bone is written back at once and promoted, so it is checked
                        // every frame from now on.
                        state.Transform.localScale = state.ExpectedScale;
                        state.Hot = true;
                        state.StableFrames = 0;
                        _hotGuardedBones.Add(state);

                        if (Launch.DebugDiagnosticsEnabled && Time.unscaledTime >= _nextScaleGuardLogTime)
                        {
                            _nextScaleGuardLogTime = Time.unscaledTime + 5f;
                            Launch.LogWarningOnce(
                                "Runtime/BrivovelPlayerCustomization.cs:1",
                                $"BralaTor: Race bone '{state.Path}' " +
                                $"drifted from {currentScale} to expected {state.ExpectedScale}; promoted to hot guard.");
                        }
                    }
                }

                // The loop runs backwards so RemoveAt does not skip the element after a removed
                // one.
                for (int i = _hotGuardedBones.Count - 1; i >= 0; i--)
                {
                    GuardedBoneState state = _hotGuardedBones[i];
                    if (state == null || state.Transform == null)
                    {
                        _hotGuardedBones.RemoveAt(i);
                        continue;
                    }

                    Vector3 currentScale = state.Transform.localScale;
                    // Another drift resets the stability count, so the bone stays hot.
                    if (!ApproximatelyScale(currentScale, state.ExpectedScale))
                    {
                        state.Transform.localScale = state.ExpectedScale;
                        state.StableFrames = 0;
                        continue;
                    }

                    state.StableFrames++;
                    // After 120 consecutive frames at the expected scale, the bone returns to the
                    // periodic sweep.
                    if (state.StableFrames >= 120)
                    {
                        state.Hot = false;
                        state.StableFrames = 0;
                        _hotGuardedBones.RemoveAt(i);
                    }
                }
                if (_activeAttachmentSockets.Count > 0) UpdateAttachmentSockets();
                SynchronizeRuntimeScaleHeadgearIsolation();
            }
        }

        /// <summary>
        /// Each axis uses an absolute tolerance of 0.0001. NaN on either side fails every
        /// comparison, so the NaN start values never match.
        /// </summary>
        private static bool ApproximatelyScale(Vector3 a, Vector3 b)
        {
            return Mathf.Abs(a.x - b.x) <= BoneScaleEpsilon &&
                   Mathf.Abs(a.y - b.y) <= BoneScaleEpsilon &&
                   Mathf.Abs(a.z - b.z) <= BoneScaleEpsilon;
        }

        /// <summary>
        /// Unlike the LateUpdate sweep, this checks every guarded bone, hot or not, and reports
        /// whether any write happened. With promoteToHotGuard set, drifted bones also join the hot
        /// list without duplicates.
        /// </summary>
        private bool RestoreRaceOwnedBoneScales(bool promoteToHotGuard)
        {
            bool restored = false;

            for (int i = 0; i < _guardedRaceBones.Length; i++)
            {
                GuardedBoneState state = _guardedRaceBones[i];
                if (state == null || state.Transform == null) continue;

                Vector3 currentScale = state.Transform.localScale;
                if (ApproximatelyScale(currentScale, state.ExpectedScale)) continue;

                state.Transform.localScale = state.ExpectedScale;
                restored = true;

                if (promoteToHotGuard)
                {
                    state.Hot = true;
                    state.StableFrames = 0;
                    if (!_hotGuardedBones.Contains(state)) _hotGuardedBones.Add(state);
                }
            }

            return restored;
        }

        /// <summary>
        /// This handles the mounted case that LateUpdate skips. While riding, it writes race bone
        /// scales back after the external mounted pose and keeps sockets and detached headgear
        /// synchronized. The first call after dismounting does a one-time full resync.
        /// </summary>
        internal void AnimationCompatibilityLatePass()
        {
            if (!CompatibilityManager.RequiresAnimationSafeRacePass ||
                _player == null ||
                _visEquipment == null ||
                !Launch.CustomRacesEnabled ||
                string.Equals(raceId, "Human", StringComparison.OrdinalIgnoreCase))
            {
                // Resetting here means a later mount, or a switch back to a custom race, starts
                // from a clean state.
                _odinHorseWasMounted = false;
                _odinHorseEquipmentRefreshPending = false;
                return;
            }

            bool rendererVisible = _meshRenderer == null || _meshRenderer.isVisible;

            // Hidden remote bodies are skipped, as in LateUpdate.
            if (!IsLocalAuthority() && !rendererVisible) return;
            bool mounted = IsMountedOnOdinHorse();

            if (!mounted)
            {
                // This is the dismount boundary. Bone scales, isolation and socket activity are
                // rebuilt once, and the next LateUpdate does a full sweep.
                if (_odinHorseWasMounted)
                {
                    _odinHorseWasMounted = false;
                    _odinHorseEquipmentRefreshPending = false;
                    RestoreRaceOwnedBoneScales(false);
                    RecalculateAttachmentIsolationScale(true);
                    RefreshActiveAttachmentSockets();
                    if (_activeAttachmentSockets.Count > 0) UpdateAttachmentSockets();
                    _forceBoneGuardSweep = true;

                    if (Launch.DebugDiagnosticsEnabled)
                    {
                        if (Launch.DebugDiagnosticsEnabled) Debug.Log("BralaTor: OdinHorse dismount boundary resynchronized PELVITIX race/socket state.");
                    }
                }

                return;
            }

            _odinHorseWasMounted = true;

            // Clamp only the race-scale payload back to its baseline; the mounted
            // pose keeps bone position/rotation.
            bool restoredDuringMount = RestoreRaceOwnedBoneScales(false);

            // This is not forced; it only updates when the visual's world scale moved during the
            // mounted pose.
            RecalculateAttachmentIsolationScale();

            // An equipment change seen while mounted was deferred to here by
            // OnEquipmentVisualsChanged.
            if (_odinHorseEquipmentRefreshPending)
            {
                RefreshActiveAttachmentSockets();
                _odinHorseEquipmentRefreshPending = false;
            }

            if (_activeAttachmentSockets.Count > 0)
            {
                UpdateAttachmentSockets();
            }

            SynchronizeRuntimeScaleHeadgearIsolation();

            if (restoredDuringMount &&
                Launch.DebugDiagnosticsEnabled &&
                Time.unscaledTime >= _nextScaleGuardLogTime)
            {
                _nextScaleGuardLogTime = Time.unscaledTime + 5f;
                Launch.LogWarningOnce(
                    "Runtime/BrivovelPlayerCustomization.cs:2",
                    "BralaTor: OdinHorse mounted pass restored race-owned bone scale " +
                    "after the external mounted pose. Bone position/rotation and OdinHorse equipment " +
                    "variants were left untouched.");
            }
        }

        /// <summary>
        /// The result is memoized per frame, so repeated calls in one frame return the first
        /// answer. The bridge is asked first; if it reports not mounted, the attach point and its
        /// ancestors are scanned by name.
        /// </summary>
        private bool IsMountedOnOdinHorse()
        {
            if (!CompatibilityManager.OdinHorseLoaded || _player == null) return false;
            if (_odinHorseMountedCheckFrame == Time.frameCount)
            {
                return _odinHorseMountedCheckValue;
            }

            _odinHorseMountedCheckFrame = Time.frameCount;
            bool mounted = false;

            if (OdinHorseCompatibilityBridge.TryIsMounted(_player, out bool bridgedState) &&
                bridgedState)
            {
                mounted = true;
            }

            // Fallback: look for an OdinHorse object above the attach point.
            if (!mounted)
            {
                Transform cursor = _player.m_attachPoint;

                // depth++ < 20 tests before incrementing, so at most 20 transforms are examined,
                // starting with the attach point itself.
                for (int depth = 0; cursor != null && depth++ < 20; cursor = cursor.parent)
                {
                    if (IsOdinHorseHierarchyName(cursor.name))
                    {
                        mounted = true;
                        break;
                    }
                }
            }

            _odinHorseMountedCheckValue = mounted;
            return mounted;
        }

        /// <summary>
        /// This is a case-insensitive substring match on the object name.
        /// </summary>
        private static bool IsOdinHorseHierarchyName(string objectName)
        {
            if (string.IsNullOrEmpty(objectName)) return false;

            return objectName.IndexOf("OdinHorse", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   objectName.IndexOf("rae_OdinHorse", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// This exposes the memoized mount check to other classes.
        /// </summary>
        internal bool IsMountedOnOdinHorseForCompatibility()
        {
            return IsMountedOnOdinHorse();
        }

        /// <summary>
        /// This cancels any open bow-pose state and returns borrowed hand sockets to the isolation
        /// root. The explanatory log appears at most once per instance.
        /// </summary>
        internal void OnMountedWindstridesPoseSuppressed()
        {
            _windstridesReferenceReady = false;
            _windstridesPoseInProgress = false;
            _windstridesPostPoseFrame = -1;
            ReturnWindstridesHandSockets();

            if (Launch.DebugDiagnosticsEnabled && !_mountedWindstridesSuppressionLogged)
            {
                _mountedWindstridesSuppressionLogged = true;
                if (Launch.DebugDiagnosticsEnabled) Debug.Log(
                    "BralaTor: OdinHorse + Windstrides mounted bow arbitration " +
                    $"active for '{raceId}'. Windstrides ApplyPose is suppressed while riding " +
                    "(including its BeforeClothSimulation entry); OdinHorse owns the mounted pose " +
                    "and PELVITIX keeps only race-scale/socket ownership.");
            }
        }

        /// <summary>
        /// Begin and End bracket an external bow pose. Begin writes race bone scales back,
        /// refreshes isolation, records the live spine height, and reparents the hand sockets under
        /// their follow bones. It returns false when the bridge cannot run or a pose is already
        /// open. On any exception it undoes its own steps and returns false.
        /// </summary>
        internal bool WindstridesBeginBowPose()
        {
            if (!CanRunWindstridesRaceBridge() || _windstridesPoseInProgress)
            {
                return false;
            }

            // The flags are set before the try, so the catch can reset them whatever step failed.
            _windstridesPoseInProgress = true;
            _windstridesReferenceReady = false;

            try
            {
                RestoreRaceOwnedBoneScales(false);
                RecalculateAttachmentIsolationScale();
                CaptureWindstridesReferenceSpine();
                BorrowWindstridesHandSockets();
                return true;
            }
            catch (Exception exception)
            {
                ReturnWindstridesHandSockets();
                _windstridesReferenceReady = false;
                _windstridesPoseInProgress = false;
                Launch.LogWarningOnce(
                    "Runtime/BrivovelPlayerCustomization.cs:3",
                    "BralaTor: Windstrides race bridge could not prepare this bow pose; " +
                    "Windstrides will continue without PELVITIX retargeting for this call. " +
                    $"{exception.GetType().Name}: {exception.Message}");
                return false;
            }
        }

        /// <summary>
        /// Outside a prepared pose the input is returned unchanged. For example, humanReference
        /// (0.1, 1.2, 0.05) with a visual-to-owner scale of (1.2, 1.1, 1.2) and a captured spine Y
        /// of 1.35 returns (0.12, 1.35, 0.06).
        /// </summary>
        internal Vector3 WindstridesGetReferenceSpine(Vector3 humanReference)
        {
            if (!_windstridesPoseInProgress || !_windstridesReferenceReady)
            {
                return humanReference;
            }

            // The horizontal reference follows the visual-to-owner scale; the
            // vertical reference is the captured live spine height.
            return new Vector3(
                humanReference.x * _windstridesVisualToOwnerScale.x,
                _windstridesReferenceSpineY,
                humanReference.z * _windstridesVisualToOwnerScale.z);
        }

        /// <summary>
        /// Each cleanup step has its own try, so a failure in one still lets the other run, and the
        /// finally always closes the pose. Recording the end frame keeps UpdateAttachmentSockets
        /// off the hand sockets for the rest of this frame.
        /// </summary>
        internal void WindstridesEndBowPose()
        {
            if (!_windstridesPoseInProgress) return;

            try
            {
                try
                {
                    RestoreRaceOwnedBoneScales(false);
                }
                catch (Exception exception)
                {
                    Launch.LogWarningOnce(
                        "Runtime/BrivovelPlayerCustomization.cs:4",
                        "BralaTor: failed to restore race bone scale after Windstrides pose: " +
                        exception.Message);
                }

                try
                {
                    ReturnWindstridesHandSockets();
                }
                catch (Exception exception)
                {
                    Launch.LogWarningOnce(
                        "Runtime/BrivovelPlayerCustomization.cs:5",
                        "BralaTor: failed to return Windstrides hand sockets to the " +
                        "isolation root: " + exception.Message);
                }

                _windstridesPostPoseFrame = Time.frameCount;
            }
            finally
            {
                _windstridesReferenceReady = false;
                _windstridesPoseInProgress = false;
            }
        }

        /// <summary>
        /// The bridge runs for a custom race or for any non-zero height. For example, Human with
        /// height 0.05 qualifies and Human with height 0 does not. It is blocked while mounted when
        /// both compatibility modes are combined.
        /// </summary>
        private bool CanRunWindstridesRaceBridge()
        {
            bool customRace = Launch.CustomRacesEnabled &&
                              !string.Equals(raceId, "Human", StringComparison.OrdinalIgnoreCase);

            // Height alone also scales the visual, so the bridge runs without a race too.
            bool visualHeight = Mathf.Abs(height) > BoneScaleEpsilon;

            if (CompatibilityManager.OdinHorseWindstridesCombined && IsMountedOnOdinHorse())
            {
                return false;
            }

            return CompatibilityManager.WindstridesLoaded &&
                   _player != null &&
                   _visEquipment != null &&
                   _visual != null &&
                   (customRace || visualHeight);
        }

        /// <summary>
        /// The spine reference is the spine's world offset from the player, rotated into player
        /// space and divided by the player's world Y scale. For example, a spine 1.5 above a player
        /// at scale 1 gives 1.5. The visual-to-owner scale is the visual's current local scale over
        /// the Human baseline.
        /// </summary>
        private void CaptureWindstridesReferenceSpine()
        {
            Transform spine = ResolveWindstridesSpineBone();
            if (spine == null || _player == null || _visual == null)
            {
                _windstridesReferenceReady = false;
                return;
            }

            Transform owner = _player.transform;
            Vector3 ownerScale = SanitizeSocketScale(owner.lossyScale);

            // Owner-local height of the live spine, divided by the owner's scale.
            Vector3 localOffset = Quaternion.Inverse(owner.rotation) *
                                  (spine.position - owner.position);
            _windstridesReferenceSpineY = localOffset.y / ownerScale.y;

            Vector3 visualScale = SanitizeSocketScale(_visual.localScale);
            Vector3 baselineScale = SanitizeSocketScale(_humanVisualScale);
            _windstridesVisualToOwnerScale = DivideScale(visualScale, baselineScale);
            _windstridesReferenceReady = true;

            if (Launch.DebugDiagnosticsEnabled && !_windstridesRetargetLogged)
            {
                _windstridesRetargetLogged = true;
                if (Launch.DebugDiagnosticsEnabled) Debug.Log(
                    $"BralaTor: Windstrides race retarget active for '{raceId}': " +
                    $"live Spine reference Y={_windstridesReferenceSpineY:F5}, " +
                    $"Visual/Player scale={_windstridesVisualToOwnerScale}.");
            }
        }

        /// <summary>
        /// The result is cached until CaptureHumanBaseline clears it. The first bone named "Spine"
        /// found in either source wins, ignoring case.
        /// </summary>
        private Transform ResolveWindstridesSpineBone()
        {
            if (_windstridesSpineBone != null) return _windstridesSpineBone;

            // Prefer the captured skeleton map, then the body renderer's bones.
            foreach (KeyValuePair<string, Transform> pair in _liveBones)
            {
                Transform bone = pair.Value;
                if (bone != null && string.Equals(bone.name, "Spine", StringComparison.OrdinalIgnoreCase))
                {
                    _windstridesSpineBone = bone;
                    return bone;
                }
            }

            if (_meshRenderer != null && _meshRenderer.bones != null)
            {
                foreach (Transform bone in _meshRenderer.bones)
                {
                    if (bone != null && string.Equals(bone.name, "Spine", StringComparison.OrdinalIgnoreCase))
                    {
                        _windstridesSpineBone = bone;
                        return bone;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The list is cleared first, so only sockets borrowed by this call are returned later.
        /// Each hand socket is synchronized to its follow bone before reparenting, so its world
        /// pose at the switch equals the isolated pose.
        /// </summary>
        private void BorrowWindstridesHandSockets()
        {
            _windstridesBorrowedHandSockets.Clear();
            if (_attachmentIsolationRoot == null) return;

            for (int i = 0; i < _attachmentSockets.Count; i++)
            {
                AttachmentSocketState state = _attachmentSockets[i];
                if (!IsHandAttachmentSocket(state) || state.Socket == null || state.FollowParent == null) continue;

                SynchronizeAttachmentSocket(state);

                // Correct the follow parent only; the socket's world pose survives.
                state.Socket.SetParent(state.FollowParent, true);
                _windstridesBorrowedHandSockets.Add(state);
            }
        }

        /// <summary>
        /// Reparenting with world position kept adjusts local scale to preserve the world scale
        /// under the bone, so the isolated local scale is written back explicitly. Without an
        /// isolation root, sockets go to their original parent instead.
        /// </summary>
        private void ReturnWindstridesHandSockets()
        {
            if (_windstridesBorrowedHandSockets.Count == 0) return;

            for (int i = _windstridesBorrowedHandSockets.Count - 1; i >= 0; i--)
            {
                AttachmentSocketState state = _windstridesBorrowedHandSockets[i];
                if (state == null || state.Socket == null) continue;

                if (_attachmentIsolationRoot != null)
                {
                    state.Socket.SetParent(_attachmentIsolationRoot, true);
                    state.Socket.localScale = state.IsolatedLocalScale;
                }
                else if (state.OriginalParent != null)
                {
                    state.Socket.SetParent(state.OriginalParent, true);
                }
            }

            _windstridesBorrowedHandSockets.Clear();
        }

        /// <summary>
        /// The headgear wrapper is unwrapped before the isolation root is destroyed, because the
        /// detached wrapper lives under that root and would otherwise be destroyed with the helmet
        /// inside. The tattoo composite reference is released last.
        /// </summary>
        private void OnDestroy()
        {
            RuntimeAppearanceScheduler.Unregister(this);
            _externalMorphRefreshPending = false;
            _externalMorphBones.Clear();
            _externalMorphSkeletonRoot = null;

            ClearClothHelmetScaleRoot();
            RestoreAttachmentHierarchy();
            ClearRaceExtras();
            ReleaseTattooComposite();
        }

        /// <summary>
        /// The public entry point persists the color. Start uses the internal variant with save
        /// false.
        /// </summary>
        public void SetEyeColor(Color color) => SetEyeColorInternal(color, save: true);

        /// <summary>
        /// In yield mode only the fields and stored data change; the eyes belong to the other
        /// owner.
        /// </summary>
        private void SetEyeColorInternal(Color color, bool save)
        {
            eyeColor = color;
            eyeColorVector = Utils.ColorToVec3(color);
            if (save) SaveEyeColorToCustomData();
            if (!CompatibilityManager.YieldStructuralAppearance)
            {
                ApplyColorToInstancedEyes(color);
            }
        }

        /// <summary>
        /// Height is saved first. In yield mode only the overlay follows; otherwise the visual is
        /// rescaled and the sockets are forced to the new world scale.
        /// </summary>
        public void SetHeight(float value)
        {
            height = value;
            SaveHeightToCustomData();

            if (CompatibilityManager.YieldStructuralAppearance)
            {
                if (CompatibilityManager.UseExternalRaceHeightOverlay)
                {
                    ApplyExternalRaceHeightOverlay(force: true);
                }
                return;
            }

            ApplyHeight(value);
            RecalculateAttachmentIsolationScale(force: true);
        }

        public void SetRace(string id) => SetRace(id, true);

        /// <summary>
        /// The id is normalized, stored and optionally saved. Visuals are rebuilt only when the id
        /// changed or a save was requested, so SetRace(id, false) with the current id does nothing.
        /// In yield mode the overlay is applied now and again on the next frame.
        /// </summary>
        public void SetRace(string id, bool save)
        {
            string normalized = Launch.CustomRacesEnabled ? RaceManager.NormalizeRaceId(id) : "Human";
            bool changed = !string.Equals(raceId, normalized, StringComparison.OrdinalIgnoreCase);
            raceId = normalized;
            if (save) SaveRaceToPlayerData();

            if (CompatibilityManager.YieldStructuralAppearance)
            {
                if (CompatibilityManager.UseExternalRaceMorphologyOverlay &&
                    (changed || save))
                {
                    ApplyExternalRaceMorphologyOverlay();
                    RequestExternalRaceMorphologyRefresh(applyImmediately: false);

                    if (CompatibilityManager.UseExternalRaceHeightOverlay)
                    {
                        ApplyExternalRaceHeightOverlay(force: true);
                    }
                }
            }
            else if (changed || save)
            {
                ApplyRaceVisuals(rebuildExtras: true);
            }
        }

        public void SetBodyType(PelvitixBodyType type) => SetBodyType(type, true);

        /// <summary>
        /// An unavailable type becomes Male. ApplyBodyTypeToPlayer runs even when the type is
        /// unchanged; it returns early when the player already uses the right model.
        /// </summary>
        public void SetBodyType(PelvitixBodyType type, bool save)
        {
            if (!BodyTypeManager.IsAvailable(type)) type = PelvitixBodyType.Male;
            bool changed = bodyType != type;
            bodyType = type;
            isFemale = BodyTypeManager.IsFemale(bodyType);
            if (save) SaveBodyTypeToPlayerData();

            if (CompatibilityManager.YieldStructuralAppearance)
            {
                if (CompatibilityManager.AllowExternalRaceBodyTypeEditing)
                {
                    ApplyBodyTypeToPlayer();
                }
                return;
            }

            ApplyBodyTypeToPlayer();
            if (changed || save) ApplyRaceVisuals(rebuildExtras: true);
        }

        public void SetTattoo(string id) => SetTattoo(id, true);

        /// <summary>
        /// The tattoo is redrawn only when the id changed or a save was requested, and never in
        /// yield mode.
        /// </summary>
        public void SetTattoo(string id, bool save)
        {
            string normalized = TattooManager.NormalizeId(id);
            bool changed = !string.Equals(tattooId, normalized, StringComparison.OrdinalIgnoreCase);
            tattooId = normalized;
            if (save) SaveTattooToPlayerData();
            if (!CompatibilityManager.YieldStructuralAppearance && (changed || save))
            {
                RefreshTattoo(force: true);
            }
        }

        /// <summary>
        /// This re-evaluates the race after a settings change. With custom races disabled the race
        /// becomes Human, and visuals are rebuilt even when raceId was already Human, so race
        /// leftovers are cleared.
        /// </summary>
        public void RefreshRacePolicy()
        {
            string storedRaceId = GetRaceFromPlayerData();
            string normalized = Launch.CustomRacesEnabled ? RaceManager.NormalizeRaceId(storedRaceId) : "Human";
            bool changed = !string.Equals(raceId, normalized, StringComparison.OrdinalIgnoreCase);
            raceId = normalized;

            if (CompatibilityManager.YieldStructuralAppearance)
            {
                if (CompatibilityManager.UseExternalRaceMorphologyOverlay &&
                    _player != null &&
                    _visEquipment != null &&
                    (changed || !Launch.CustomRacesEnabled))
                {
                    ApplyExternalRaceMorphologyOverlay();
                    RequestExternalRaceMorphologyRefresh(applyImmediately: false);

                    if (CompatibilityManager.UseExternalRaceHeightOverlay)
                    {
                        ApplyExternalRaceHeightOverlay(force: true);
                    }
                }
            }
            else if (_player != null && _visEquipment != null && (changed || !Launch.CustomRacesEnabled))
            {
                // Custom Races can be disabled or adjusted at runtime. Re-run the
                // normal lifecycle instead of requiring a reload.
                ApplyRaceVisuals(rebuildExtras: true);
            }
        }

        /// <summary>
        /// The optional player argument defaults to this component's player. A missing dictionary
        /// or key gives "Human"; a stored id is normalized.
        /// </summary>
        public string GetRaceFromPlayerCustomData(Player player = null)
        {
            Player target = player != null ? player : _player;
            if (target == null || target.m_customData == null) return "Human";
            string race;
            return target.m_customData.TryGetValue("BrivovelRace", out race) ? RaceManager.NormalizeRaceId(race) : "Human";
        }

        /// <summary>
        /// A missing key is normalized from null, using the target's current model index as the
        /// default.
        /// </summary>
        public PelvitixBodyType GetBodyTypeFromPlayerCustomData(Player player = null)
        {
            Player target = player != null ? player : _player;
            int defaultModel = target != null ? target.GetPlayerModel() : 0;
            if (target == null || target.m_customData == null) return BodyTypeManager.Normalize(null, defaultModel);
            target.m_customData.TryGetValue("BrivovelBodyType", out string body);
            return BodyTypeManager.Normalize(body, defaultModel);
        }

        /// <summary>
        /// A missing player, dictionary or key gives "None".
        /// </summary>
        public string GetTattooFromPlayerCustomData(Player player = null)
        {
            Player target = player != null ? player : _player;
            if (target == null || target.m_customData == null) return "None";
            return target.m_customData.TryGetValue("BrivovelTattoo", out string tattoo) ? TattooManager.NormalizeId(tattoo) : "None";
        }

        /// <summary>
        /// Only the local authority marks state for publishing; remote copies never write the ZDO.
        /// </summary>
        private void MarkAppearanceNetworkDirty()
        {
            if (IsLocalAuthority()) _appearanceNetworkDirty = true;
        }

        /// <summary>
        /// On the first bump in a session the counter is seeded from the ZDO, so it continues past
        /// an earlier value instead of restarting. For example, a stored "41" gives 42. An
        /// increment that wraps past int.MaxValue is reset to 1.
        /// </summary>
        private void BumpAppearanceRevision()
        {
            if (!IsLocalAuthority()) return;

            if (_localAppearanceRevision <= 0)
            {
                string existing = GetZdoString(AppearanceRevisionZdoKey);
                int parsed;

                if (int.TryParse(existing, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed > 0)
                {
                    _localAppearanceRevision = parsed;
                }
            }

            _localAppearanceRevision++;
            if (_localAppearanceRevision <= 0) _localAppearanceRevision = 1;
            SetOwnedZdoStringIfChanged(AppearanceRevisionZdoKey, _localAppearanceRevision.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Each ZDO string is compared with the exact string a flush would write, using the same
        /// invariant float formatting, so identical values compare equal. Any mismatch, or a
        /// missing revision, requests a publish.
        /// </summary>
        private bool NeedsInitialAppearancePublish()
        {
            return string.IsNullOrEmpty(GetZdoString(AppearanceRevisionZdoKey)) ||
                   !string.Equals(GetZdoString(RaceManager.RaceZdoKey), raceId, StringComparison.Ordinal) ||
                   !string.Equals(GetZdoString(BodyTypeManager.BodyZdoKey),
                                  BodyTypeManager.GetId(bodyType),
                                  StringComparison.Ordinal) ||
                   !string.Equals(GetZdoString(TattooManager.TattooZdoKey),
                                  TattooManager.NormalizeId(tattooId),
                                  StringComparison.Ordinal) ||
                   !string.Equals(GetZdoString(HeightZdoKey),
                                  height.ToString(CultureInfo.InvariantCulture),
                                  StringComparison.Ordinal) ||
                   !string.Equals(GetZdoString(EyeZdoKey),
                                  SerializeVector3(eyeColorVector),
                                  StringComparison.Ordinal);
        }

        /// <summary>
        /// Only the owner with a live ZDO writes. Otherwise the dirty flag stays set and the flush
        /// is retried on the next tick. The values are written before the revision is bumped in the
        /// same call.
        /// </summary>
        private void FlushAppearanceNetworkState()
        {
            if (!_appearanceNetworkDirty || !IsLocalAuthority()) return;
            if (netView == null || !netView.IsOwner()) return;

            ZDO zdo = netView.GetZDO();
            if (zdo == null) return;

            SetOwnedZdoStringIfChanged(RaceManager.RaceZdoKey, raceId);
            SetOwnedZdoStringIfChanged(BodyTypeManager.BodyZdoKey,
                                       BodyTypeManager.GetId(bodyType));
            SetOwnedZdoStringIfChanged(TattooManager.TattooZdoKey,
                                       TattooManager.NormalizeId(tattooId));
            SetOwnedZdoStringIfChanged(HeightZdoKey,
                                       height.ToString(CultureInfo.InvariantCulture));
            SetOwnedZdoStringIfChanged(EyeZdoKey,
                                       SerializeVector3(eyeColorVector));
            BumpAppearanceRevision();
            _appearanceNetworkDirty = false;
        }

        /// <summary>
        /// This writes to m_customData only for the local authority and only while custom races are
        /// enabled. The ZDO copy follows at the next flush.
        /// </summary>
        public void SaveRaceToPlayerData()
        {
            if (!Launch.CustomRacesEnabled || !IsLocalAuthority()) return;

            if (_player != null && _player.m_customData != null)
            {
                _player.m_customData["BrivovelRace"] = raceId;
            }
            MarkAppearanceNetworkDirty();
        }

        public void SaveBodyTypeToPlayerData()
        {
            if (!IsLocalAuthority()) return;

            if (_player != null && _player.m_customData != null)
            {
                _player.m_customData["BrivovelBodyType"] = BodyTypeManager.GetId(bodyType);
            }
            MarkAppearanceNetworkDirty();
        }

        /// <summary>
        /// The field itself is normalized before storing, so the live value and stored value match.
        /// </summary>
        public void SaveTattooToPlayerData()
        {
            if (!IsLocalAuthority()) return;

            tattooId = TattooManager.NormalizeId(tattooId);
            if (_player != null && _player.m_customData != null)
            {
                _player.m_customData["BrivovelTattoo"] = tattooId;
            }
            MarkAppearanceNetworkDirty();
        }

        public void SaveHeightToCustomData()
        {
            if (!IsLocalAuthority()) return;

            if (_player != null && _player.m_customData != null)
            {
                _player.m_customData[HeightCustomDataKey] = height.ToString(CultureInfo.InvariantCulture);
            }
            MarkAppearanceNetworkDirty();
        }

        /// <summary>
        /// Each component is stored under its own key with the invariant culture.
        /// </summary>
        public void SaveEyeColorToCustomData()
        {
            if (!IsLocalAuthority()) return;

            if (_player != null && _player.m_customData != null)
            {
                _player.m_customData[EyeXCustomDataKey] = eyeColorVector.x.ToString(CultureInfo.InvariantCulture);
                _player.m_customData[EyeYCustomDataKey] = eyeColorVector.y.ToString(CultureInfo.InvariantCulture);
                _player.m_customData[EyeZCustomDataKey] = eyeColorVector.z.ToString(CultureInfo.InvariantCulture);
            }
            MarkAppearanceNetworkDirty();
        }

        /// <summary>
        /// A missing or unparsable height gives 0, which means normal size.
        /// </summary>
        public float GetHeightFromPlayerCustomData(Player player = null)
        {
            Player target = player != null ? player : _player;
            if (target == null || target.m_customData == null) return 0f;
            string raw;
            if (!target.m_customData.TryGetValue(HeightCustomDataKey, out raw)) return 0f;
            return ParseFloat(raw, 0f);
        }

        /// <summary>
        /// Each missing or unparsable component defaults to 1. For example, only X stored as "0.5"
        /// gives (0.5, 1, 1).
        /// </summary>
        public Vector3 GetEyeColorFromPlayerCustomData(Player player = null)
        {
            Player target = player != null ? player : _player;
            if (target == null || target.m_customData == null) return Vector3.one;

            target.m_customData.TryGetValue(EyeXCustomDataKey, out string xRaw);
            target.m_customData.TryGetValue(EyeYCustomDataKey, out string yRaw);
            target.m_customData.TryGetValue(EyeZCustomDataKey, out string zRaw);
            return new Vector3(ParseFloat(xRaw, 1f), ParseFloat(yRaw, 1f), ParseFloat(zRaw, 1f));
        }

        public void OnPlayerModelChanged()
        {
            if (CompatibilityManager.YieldStructuralAppearance || _player == null) return;
            OnPlayerModelChanged(_player.GetPlayerModel());
        }

        /// <summary>
        /// This derives the body type from a model index set elsewhere and always rebuilds race
        /// visuals, even when the body type is unchanged.
        /// </summary>
        public void OnPlayerModelChanged(int index)
        {
            if (CompatibilityManager.YieldStructuralAppearance) return;
            PelvitixBodyType remapped = BodyTypeManager.FromModelIndex(index);
            if (remapped != bodyType)
            {
                bodyType = remapped;
                isFemale = BodyTypeManager.IsFemale(bodyType);
                if (IsLocalAuthority()) SaveBodyTypeToPlayerData();
            }
            ApplyRaceVisuals(rebuildExtras: true);
        }

        /// <summary>
        /// A child named "body" is preferred; otherwise the first skinned renderer anywhere under
        /// the eyes is used, inactive ones included. Binding copies the body's mesh, root bone and
        /// bone array, so the eyes deform with the current body model.
        /// </summary>
        public void RefreshEyesBinding()
        {
            if (CompatibilityManager.YieldStructuralAppearance) return;
            if (_eyesInstanced == null || _visEquipment == null || _visEquipment.m_bodyModel == null) return;

            Transform body = _eyesInstanced.transform.Find("body");
            if (body == null)
            {
                SkinnedMeshRenderer fallback = _eyesInstanced.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (fallback == null) return;
                BindEyesRenderer(fallback);
                return;
            }

            SkinnedMeshRenderer eyesRenderer = body.GetComponent<SkinnedMeshRenderer>();
            if (eyesRenderer != null) BindEyesRenderer(eyesRenderer);
        }

        public void RefreshRaceExtraSkinColor(bool force)
        {
            if (CompatibilityManager.YieldStructuralAppearance) return;
            if (_visEquipment == null) return;
            RefreshRaceEarsSkinColor(_visEquipment.m_skinColor, force);
        }

        public void RefreshRaceExtraSkinColor(Vector3 skinColor, bool force)
        {
            if (CompatibilityManager.YieldStructuralAppearance) return;
            RefreshRaceEarsSkinColor(skinColor, force);
        }

        /// <summary>
        /// Unless forced, nothing happens when the color matches the last one applied. The color is
        /// recorded before the renderers are checked, so renderers without the property never cause
        /// repeated work.
        /// </summary>
        private void RefreshRaceEarsSkinColor(Vector3 skin, bool force)
        {
            if (_raceEarsInstance == null || _raceEarsRenderers == null || _raceEarsRenderers.Length == 0) return;
            if (!force && Approximately(skin, _lastExtraSkinColor)) return;
            _lastExtraSkinColor = skin;

            Color colorValue = new Color(skin.x, skin.y, skin.z, 1f);
            for (int i = 0; i < _raceEarsRenderers.Length; i++)
            {
                Renderer renderer = _raceEarsRenderers[i];
                if (renderer == null) continue;

                // Only write a property block to renderers whose materials expose the
                // color slot; otherwise the shared authored material would be overridden.
                int propertyId = _fulingEarMaterials.Count > 0 ? EarColorId : SkinColorId;
                bool supportsEarRecolor = false;
                Material[] materials = renderer.sharedMaterials;
                for (int j = 0; j < materials.Length; j++)
                {
                    if (materials[j] != null && materials[j].HasProperty(propertyId))
                    {
                        supportsEarRecolor = true;
                        break;
                    }
                }
                if (!supportsEarRecolor) continue;

                // The block is cleared, then refilled from the renderer, so the renderer's
                // existing properties are kept and only the color is added.
                _skinBlock.Clear();
                renderer.GetPropertyBlock(_skinBlock);
                _skinBlock.SetColor(propertyId, colorValue);
                renderer.SetPropertyBlock(_skinBlock);
            }
        }

        /// <summary>
        /// The tattoo composite is set through a property block, leaving the shared material
        /// untouched. The base texture is looked up through _MainTex, then _BaseMap, then
        /// mainTexture. A missing material falls back to the current model slot's base material.
        /// With tattoos disabled, the id "None" is requested.
        /// </summary>
        public void RefreshTattoo(bool force = false)
        {
            if (CompatibilityManager.YieldStructuralAppearance) return;
            // Batch mode has nothing to render, and the body model must exist to receive the
            // block.
            if (Application.isBatchMode || _visEquipment == null || _visEquipment.m_bodyModel == null) return;

            SkinnedMeshRenderer renderer = _visEquipment.m_bodyModel;
            Material material = renderer.sharedMaterial;
            if (material == null)
            {
                int model = _player != null ? _player.GetPlayerModel() : 0;
                if (_visEquipment.m_models != null && model >= 0 && model < _visEquipment.m_models.Length)
                {
                    material = _visEquipment.m_models[model].m_baseMaterial;
                }
            }
            if (material == null) return;

            Texture baseTexture = null;
            if (material.HasProperty(MainTexId)) baseTexture = material.GetTexture(MainTexId);
            if (baseTexture == null && material.HasProperty(BaseMapId)) baseTexture = material.GetTexture(BaseMapId);
            if (baseTexture == null) baseTexture = material.mainTexture;
            if (baseTexture == null) return;

            string normalized = Launch.TattoosEnabled
                ? TattooManager.NormalizeId(tattooId)
                : "None";

            int baseInstanceId = baseTexture.GetInstanceID();
            bool cacheMiss = _tattooAppliedTexture == null ||
                             _tattooBaseTextureInstanceId != baseInstanceId ||
                             !string.Equals(_tattooAppliedId, normalized, StringComparison.OrdinalIgnoreCase);

            // The old composite reference is released before the new one is acquired, so each
            // acquire is paired with one ReleaseComposite through the stored key.
            if (cacheMiss)
            {
                ReleaseTattooComposite();
                _tattooAppliedTexture = TattooManager.AcquireComposite(baseTexture, normalized, out string compositeKey);
                _tattooCompositeKey = compositeKey;
                _tattooBaseTextureInstanceId = baseInstanceId;
                _tattooAppliedId = normalized;
            }

            // A null composite falls back to the plain base texture.
            Texture appliedTexture = _tattooAppliedTexture != null ? _tattooAppliedTexture : baseTexture;

            renderer.GetPropertyBlock(_tattooBlock);
            if (material.HasProperty(MainTexId)) _tattooBlock.SetTexture(MainTexId, appliedTexture);
            if (material.HasProperty(BaseMapId)) _tattooBlock.SetTexture(BaseMapId, appliedTexture);
            renderer.SetPropertyBlock(_tattooBlock);
        }

        /// <summary>
        /// This resets the cache, so the next RefreshTattoo always misses and acquires again.
        /// </summary>
        private void ReleaseTattooComposite()
        {
            if (!string.IsNullOrEmpty(_tattooCompositeKey)) TattooManager.ReleaseComposite(_tattooCompositeKey);
            _tattooCompositeKey = null;
            _tattooAppliedTexture = null;
            _tattooBaseTextureInstanceId = 0;
            _tattooAppliedId = "None";
        }

        /// <summary>
        /// This is a snapshot of the Human state that every race application starts from: the
        /// visual scale, each bone's local position and scale by path, and each model slot's mesh
        /// and base material. It must run before any race is applied; taken later, it would record
        /// race scales as Human.
        /// </summary>
        private void CaptureHumanBaseline()
        {
            _humanVisualScale = _visual != null ? _visual.localScale : Vector3.one;
            _skeletonRoot = RaceManager.FindSkeletonRoot(_visual);
            _liveBones.Clear();
            _humanBonePositions.Clear();
            _humanBoneScales.Clear();
            _windstridesSpineBone = null;
            _windstridesReferenceReady = false;

            Dictionary<string, Transform> transforms = RaceManager.BuildTransformMap(_skeletonRoot);
            foreach (KeyValuePair<string, Transform> pair in transforms)
            {
                _liveBones[pair.Key] = pair.Value;
                _humanBonePositions[pair.Key] = pair.Value.localPosition;
                _humanBoneScales[pair.Key] = pair.Value.localScale;
            }

            if (_visEquipment.m_models != null)
            {
                // Capture every current Human model slot, including any already
                // appended extra body slots.
                _humanModelMeshes = new Mesh[_visEquipment.m_models.Length];
                _humanModelMaterials = new Material[_visEquipment.m_models.Length];
                for (int i = 0; i < _visEquipment.m_models.Length; i++)
                {
                    _humanModelMeshes[i] = _visEquipment.m_models[i].m_mesh;
                    _humanModelMaterials[i] = _visEquipment.m_models[i].m_baseMaterial;
                }
            }
        }

        /// <summary>
        /// This always rebuilds from the Human baseline. It restores bone pose and models, captures
        /// sockets before race bones are scaled so their baselines are Human values, then applies
        /// race bones, meshes, height and the base model rebuild. Sockets, extras, eyes, skin color
        /// and tattoo follow, and head attachments are normalized last against the final skeleton.
        /// </summary>
        private void ApplyRaceVisuals(bool rebuildExtras)
        {
            if (CompatibilityManager.YieldStructuralAppearance) return;
            if (_player == null || _visEquipment == null) return;

            RaceDefinition race = null;
            bool customRace = Launch.CustomRacesEnabled && RaceManager.TryGetRace(raceId, out race);

            if (rebuildExtras) ClearRaceExtras();

            // Unwrapping the helmet and clearing the normalization keys makes
            // RefreshHeadAttachmentScales at the end process every head attachment again.
            ClearClothHelmetScaleRoot();
            InvalidateHeadAttachmentNormalizationState();
            RestoreHumanBonePose();

            // After returning to vanilla Human scale, capture the helmet socket baseline.
            CaptureHumanHelmetSocketScaleBaseline();
            RestoreHumanModels();

            if (customRace)
            {
                // Sockets are captured only once; later race changes keep the existing isolation
                // root and baselines.
                if (_attachmentSockets.Count == 0) CaptureAndIsolateAttachmentSockets();
                ApplyRaceBoneMorphs(race);
                ApplyRaceModels(race);
            }
            else
            {
                // On the Human path the guards are cleared and every socket goes back to its
                // original parent.
                _guardedRaceBones = new GuardedBoneState[0];
                _hotGuardedBones.Clear();
                _forceBoneGuardSweep = true;
                if (_attachmentSockets.Count > 0 || _attachmentIsolationRoot != null)
                {
                    RestoreAttachmentHierarchy();
                }
                Material baseMaterial = _humanModelMaterials != null && _humanModelMaterials.Length > 0
                    ? _humanModelMaterials[0]
                    : null;
                BodyTypeManager.EnsureAdditionalModels(_visEquipment, baseMaterial);
            }

            // Height is applied after the models, so the race's VisualBaseScale.y comes from the
            // race that was just set.
            ApplyHeight(height);
            // This rebuilds the body with the new slot meshes and materials, and picks up the
            // possibly new body renderer.
            RefreshBaseModel();

            if (customRace)
            {
                // The visual scale has just changed, so the isolation scale is forced.
                RecalculateAttachmentIsolationScale(force: true);
                RefreshActiveAttachmentSockets();
                UpdateAttachmentSockets();
            }

            // Extras are created after the skeleton is final, and only when rebuilding for a
            // custom race.
            if (rebuildExtras && customRace) CreateRaceExtras(race);
            _lastModelIndex = _player.GetPlayerModel();
            RefreshEyesBinding();
            ApplyColorToInstancedEyes(eyeColor);
            RefreshRaceExtraSkinColor(force: true);
            RefreshTattoo(force: true);

            RefreshHeadAttachmentScales();
        }

        /// <summary>
        /// Isolated sockets are skipped: their local transform is now relative to the isolation
        /// root, so Human values would misplace them.
        /// </summary>
        private void RestoreHumanBonePose()
        {
            foreach (KeyValuePair<string, Transform> pair in _liveBones)
            {
                Transform bone = pair.Value;
                if (bone == null || _attachmentSocketLookup.ContainsKey(bone)) continue;
                Vector3 position;
                if (_humanBonePositions.TryGetValue(pair.Key, out position)) bone.localPosition = position;
                Vector3 scale;
                if (_humanBoneScales.TryGetValue(pair.Key, out scale)) bone.localScale = scale;
            }
        }

        /// <summary>
        /// Multipliers are written as absolute local scales, not multiplied onto the Human scale.
        /// For example, (1.1, 1.2, 1.1) on a bone sets exactly that local scale. Each written bone
        /// becomes a guard entry.
        /// </summary>
        private void ApplyRaceBoneMorphs(RaceDefinition race)
        {
            if (race == null)
            {
                _guardedRaceBones = new GuardedBoneState[0];
                return;
            }

            List<GuardedBoneState> guards = new List<GuardedBoneState>(race.BoneScaleMultipliers.Count);
            foreach (KeyValuePair<string, Vector3> multiplier in race.BoneScaleMultipliers)
            {
                Transform bone;
                if (!_liveBones.TryGetValue(multiplier.Key, out bone) || bone == null) continue;

                // Isolated equipment sockets never receive a body multiplier.
                if (_attachmentSocketLookup.ContainsKey(bone)) continue;

                bone.localScale = multiplier.Value;
                guards.Add(new GuardedBoneState
                {
                    Transform = bone,
                    ExpectedScale = multiplier.Value,
                    Path = multiplier.Key
                });
            }

            _guardedRaceBones = guards.ToArray();
            _hotGuardedBones.Clear();
            _forceBoneGuardSweep = true;
            // Spread the stable sweep across the 12-frame window.
            _boneGuardFramePhase = Mathf.Abs(GetInstanceID()) % 12;
        }

        /// <summary>
        /// This applies the overlay now and again on the next frame, after re-resolving the visual
        /// root in case the other owner replaced it.
        /// </summary>
        internal void OnExternalRaceVisualsChanged()
        {
            if (!CompatibilityManager.UseExternalRaceMorphologyOverlay || _player == null)
            {
                return;
            }

            RefreshExternalVisualRootReference();
            if (_visual == null) return;
            ApplyExternalRaceMorphologyOverlay();
            RequestExternalRaceMorphologyRefresh(applyImmediately: false);
        }

        /// <summary>
        /// When the root is replaced, the recorded bone states belong to the old hierarchy and are
        /// dropped without restoring any values.
        /// </summary>
        private void RefreshExternalVisualRootReference()
        {
            if (_player == null) return;

            Transform freshVisual = _player.transform.Find("Visual");
            if (freshVisual == null) freshVisual = _player.transform;
            if (freshVisual == _visual) return;

            _visual = freshVisual;

            // The external-height cache is keyed to a transform instance; reset it
            // when the visual root is replaced.
            _externalHeightOverlayInitialized = false;
            _externalHeightOverlayFactor = 1f;
            _externalRaceScaleOverlayFactor = 1f;
            _externalHeightOverlayAppliedScale =
                new Vector3(float.NaN, float.NaN, float.NaN);
            _externalMorphBones.Clear();
            _externalMorphSkeletonRoot = null;
            _externalMorphRaceId = "Human";
        }

        /// <summary>
        /// Requests only set the earliest frame to the next frame, so several requests in one frame
        /// collapse into one deferred pass.
        /// </summary>
        private void RequestExternalRaceMorphologyRefresh(bool applyImmediately)
        {
            if (!CompatibilityManager.UseExternalRaceMorphologyOverlay) return;

            if (applyImmediately)
            {
                ApplyExternalRaceMorphologyOverlay();
            }

            // A delayed pass lets other mods finish their local scale writes first.
            _externalMorphRefreshPending = true;
            _externalMorphRefreshEarliestFrame = Time.frameCount + 1;
        }

        /// <summary>
        /// This layers race bone multipliers onto another owner's rig, relative to whatever scale
        /// that owner set. It applies only if enough authored paths resolve; otherwise it restores
        /// what it wrote and logs once per mismatch. Each bone keeps its previous base only while
        /// it still shows the last written scale; any other value becomes the new base, so the
        /// multiplier never compounds.
        /// </summary>
        private void ApplyExternalRaceMorphologyOverlay()
        {
            if (!CompatibilityManager.UseExternalRaceMorphologyOverlay) return;

            RefreshExternalVisualRootReference();
            if (_visual == null) return;

            Transform skeletonRoot = RaceManager.FindSkeletonRoot(_visual);
            if (skeletonRoot == null) return;

            bool skeletonRootChanged = _externalMorphSkeletonRoot != null && _externalMorphSkeletonRoot != skeletonRoot;
            if (skeletonRootChanged)
            {
                // Paths from the previous hierarchy must never be applied to the
                // replacement root.
                _externalMorphBones.Clear();
                _externalMorphRaceId = "Human";
            }

            _externalMorphSkeletonRoot = skeletonRoot;

            RaceDefinition race = null;
            bool activeRaceKnown =
                Launch.CustomRacesEnabled &&
                RaceManager.TryGetRace(raceId, out race) &&
                race != null &&
                race.BoneScaleMultipliers.Count > 0;

            if (!activeRaceKnown)
            {
                ClearExternalRaceMorphologyOverlay(restoreOwnedBones: true);
                _externalMorphRaceId = "Human";
                _externalMorphLastRejectedKey = null;
                return;
            }

            Dictionary<string, Transform> transforms = RaceManager.BuildTransformMap(skeletonRoot);

            int morphologyBoneCount = race.BoneScaleMultipliers.Count;
            int matchedMorphologyBoneCount = 0;
            foreach (KeyValuePair<string, Vector3> authoredBone in race.BoneScaleMultipliers)
            {
                Transform authoredBoneTransform;

                if (transforms.TryGetValue(authoredBone.Key, out authoredBoneTransform) &&
                    authoredBoneTransform != null)
                {
                    matchedMorphologyBoneCount++;
                }
            }

            // Require a majority (60%) of the authored bone paths before any bone write.
            int minimumMorphologyMatches =
                Math.Max(1, Mathf.CeilToInt(morphologyBoneCount * 0.6f));

            // Required matches for the 60% majority: 10 authored bones need 6, 3 need 2 (ceil
            // 1.8), and Max keeps the minimum at 1.
            if (matchedMorphologyBoneCount < minimumMorphologyMatches)
            {
                ClearExternalRaceMorphologyOverlay(restoreOwnedBones: true);

                // The key combines race id, root instance id and match counts, so a new root or a
                // different count logs again.
                string rejectedKey =
                    race.Id + "|" +
                    skeletonRoot.GetInstanceID().ToString(CultureInfo.InvariantCulture) + "|" +
                    matchedMorphologyBoneCount.ToString(CultureInfo.InvariantCulture) + "/" +
                    morphologyBoneCount.ToString(CultureInfo.InvariantCulture);

                if (!string.Equals(
                        _externalMorphLastRejectedKey,
                        rejectedKey,
                        StringComparison.Ordinal))
                {
                    _externalMorphLastRejectedKey = rejectedKey;
                    Launch.LogWarningOnce(
                        "Runtime/BrivovelPlayerCustomization.cs:6",
                        $"BralaTor: skipped PELVITIX morphology '{race.Id}' on external race rig from " +
                        $"{CompatibilityManager.ExternalRaceOwnerDescription}: only {matchedMorphologyBoneCount}/" +
                        $"{morphologyBoneCount} authored bone paths matched (minimum {minimumMorphologyMatches}). " +
                        "External race visual remains untouched.");
                }

                return;
            }

            _externalMorphLastRejectedKey = null;

            // Entries whose path left the race, or whose path now resolves to a different
            // transform, are restored and dropped. Removal happens after the loop because the
            // dictionary cannot change during enumeration.
            List<string> stalePaths = null;
            foreach (KeyValuePair<string, ExternalMorphBoneState> pair in _externalMorphBones)
            {
                Transform candidate;
                bool stillPresent = race.BoneScaleMultipliers.ContainsKey(pair.Key) &&
                                    transforms.TryGetValue(pair.Key, out candidate) &&
                                    candidate == pair.Value.Transform;

                if (stillPresent) continue;

                RestoreExternalMorphBoneIfStillOwned(pair.Value);
                if (stalePaths == null) stalePaths = new List<string>();
                stalePaths.Add(pair.Key);
            }

            if (stalePaths != null)
            {
                for (int i = 0; i < stalePaths.Count; i++) _externalMorphBones.Remove(stalePaths[i]);
            }

            foreach (KeyValuePair<string, Vector3> authoredBone in race.BoneScaleMultipliers)
            {
                Transform bone;
                if (!transforms.TryGetValue(authoredBone.Key, out bone) || bone == null) continue;

                ExternalMorphBoneState state;
                Vector3 currentScale = bone.localScale;
                Vector3 baseScale;

                if (_externalMorphBones.TryGetValue(authoredBone.Key, out state) &&
                    state != null &&
                    state.Transform == bone)
                {
                    // For example, a bone at base 1.0 with multiplier 1.2 is written as 1.2. The
                    // next pass sees 1.2 equal to the applied value, keeps base 1.0 and writes 1.2
                    // again. If another owner sets 0.9, that becomes the base and 1.08 is written.
                    baseScale = ApproximatelyScale(currentScale, state.AppliedScale)
                        ? state.BaseScale
                        : currentScale;
                }
                else
                {
                    // The same path now resolves to a different transform, so the old bone gets
                    // its base back before tracking starts on the new one.
                    if (state != null) RestoreExternalMorphBoneIfStillOwned(state);
                    state = new ExternalMorphBoneState
                    {
                        Path = authoredBone.Key,
                        Transform = bone
                    };
                    baseScale = currentScale;
                    _externalMorphBones[authoredBone.Key] = state;
                }

                Vector3 targetScale = MultiplyScale(baseScale, authoredBone.Value);

                if (!ApproximatelyScale(currentScale, targetScale))
                {
                    bone.localScale = targetScale;
                }

                state.BaseScale = baseScale;
                state.AppliedScale = targetScale;
            }

            // The log fires only when the race or the skeleton root changes, not on every
            // reapplication.
            bool raceChanged = !string.Equals(
                _externalMorphRaceId,
                race.Id,
                StringComparison.OrdinalIgnoreCase);
            _externalMorphRaceId = race.Id;

            if (Launch.DebugDiagnosticsEnabled &&
                (raceChanged || skeletonRootChanged))
            {
                if (Launch.DebugDiagnosticsEnabled) Debug.Log(
                    $"BralaTor: external-race morphology overlay '{race.Id}' applied to " +
                    $"{matchedMorphologyBoneCount}/{morphologyBoneCount} authored bones. " +
                    $"{CompatibilityManager.ExternalRaceOwnerDescription} retains mesh/material/extras ownership.");
            }
        }

        /// <summary>
        /// With restoreOwnedBones false the states are dropped and no bone is written.
        /// </summary>
        private void ClearExternalRaceMorphologyOverlay(bool restoreOwnedBones)
        {
            if (restoreOwnedBones)
            {
                foreach (KeyValuePair<string, ExternalMorphBoneState> pair in _externalMorphBones)
                {
                    RestoreExternalMorphBoneIfStillOwned(pair.Value);
                }
            }

            _externalMorphBones.Clear();
        }

        /// <summary>
        /// The base scale is written back only while the bone still holds the value this overlay
        /// last wrote.
        /// </summary>
        private static void RestoreExternalMorphBoneIfStillOwned(ExternalMorphBoneState state)
        {
            if (state == null || state.Transform == null) return;

            // If another owner changed the scale after our write, leave it untouched.
            if (ApproximatelyScale(state.Transform.localScale, state.AppliedScale))
            {
                state.Transform.localScale = state.BaseScale;
            }
        }

        private static Vector3 MultiplyScale(Vector3 value, Vector3 factor)
        {
            return new Vector3(value.x * factor.x, value.y * factor.y, value.z * factor.z);
        }

        /// <summary>
        /// This moves VisEquipment's hand and back sockets out of the scaled skeleton under a new
        /// isolation root, keeping their world pose. For each it records the original parent and
        /// local transform for restore, plus offset, rotation and world scale relative to the
        /// parent. Skinned body bones, duplicates, parentless transforms, and the visual or
        /// skeleton root stay in place.
        /// </summary>
        private void CaptureAndIsolateAttachmentSockets()
        {
            _attachmentSockets.Clear();
            _attachmentSocketLookup.Clear();
            _cachedIsolationVisualScale = new Vector3(float.NaN, float.NaN, float.NaN);
            _cachedIsolationWorldScale = Vector3.one;
            if (_visual == null || _visEquipment == null) return;
            if (_attachmentIsolationRoot != null) Destroy(_attachmentIsolationRoot.gameObject);

            GameObject root = new GameObject("PELVITIX_AttachmentIsolationRoot");
            // DontSave keeps the generated root out of saved scenes.
            root.hideFlags = HideFlags.DontSave;
            _attachmentIsolationRoot = root.transform;
            _attachmentIsolationRoot.SetParent(_visual, false);
            _attachmentIsolationRoot.localPosition = Vector3.zero;
            _attachmentIsolationRoot.localRotation = Quaternion.identity;
            _attachmentIsolationRoot.localScale = Vector3.one;

            // Any socket that the body mesh skins to is excluded, because moving it would drag
            // body vertices with it.
            HashSet<Transform> bodyBones = new HashSet<Transform>();
            if (_visEquipment.m_bodyModel != null && _visEquipment.m_bodyModel.bones != null)
            {
                foreach (Transform bone in _visEquipment.m_bodyModel.bones)
                {
                    if (bone != null) bodyBones.Add(bone);
                }
            }

            HashSet<Transform> captured = new HashSet<Transform>();
            for (int i = 0; i < EquipmentSocketFieldNames.Length; i++)
            {
                string fieldName = EquipmentSocketFieldNames[i];
                Transform socket = TryGetVisEquipmentSocket(fieldName);
                // Add returns false for a transform already captured through an earlier field, so
                // it is isolated only once.
                if (socket == null || !captured.Add(socket)) continue;

                if (bodyBones.Contains(socket))
                {
                    Launch.LogWarningOnce(
                        "Runtime/BrivovelPlayerCustomization.cs:7",
                        $"BralaTor: Equipment field '{fieldName}' points to skinned bone " +
                        $"'{socket.name}'; scale isolation skipped for safety.");
                    continue;
                }

                Transform originalParent = socket.parent;
                if (originalParent == null || socket == _visual || socket == _skeletonRoot) continue;

                Vector3 baselineWorldScale = SanitizeSocketScale(socket.lossyScale);
                // The offset is stored in parent space by rotation only, without dividing by the
                // parent's scale. Later race scaling of the parent bone therefore keeps this
                // distance in world units.
                Vector3 baselineWorldOffset = socket.position - originalParent.position;
                AttachmentSocketState state = new AttachmentSocketState
                {
                    FieldName = fieldName,
                    Socket = socket,
                    FollowParent = originalParent,
                    OriginalParent = originalParent,
                    SkeletonPath = RaceManager.GetRelativePath(_skeletonRoot, socket),
                    OriginalLocalPosition = socket.localPosition,
                    OriginalLocalRotation = socket.localRotation,
                    OriginalLocalScale = socket.localScale,
                    BaselinePhysicalOffset =
                        Quaternion.Inverse(originalParent.rotation) * baselineWorldOffset,
                    BaselineRelativeRotation =
                        Quaternion.Inverse(originalParent.rotation) * socket.rotation,
                    BaselineWorldScale = baselineWorldScale
                };
                _attachmentSockets.Add(state);
                _attachmentSocketLookup[socket] = state;
                // Reparenting keeps the world pose, so nothing visibly moves at capture time.
                socket.SetParent(_attachmentIsolationRoot, true);
            }

            // Capture ends by sizing, selecting and posing the sockets, so they are correct in
            // this same frame.
            RecalculateAttachmentIsolationScale(true);
            RefreshActiveAttachmentSockets();
            UpdateAttachmentSockets();
            if (Launch.DebugDiagnosticsEnabled && _attachmentSockets.Count > 0)
            {
                if (Launch.DebugDiagnosticsEnabled) Debug.Log($"BralaTor: Isolated {_attachmentSockets.Count} equipment attachment socket(s) from race bone scaling.");
            }
        }

        private Transform TryGetVisEquipmentSocket(string fieldName)
        {
            if (_visEquipment == null || string.IsNullOrEmpty(fieldName)) return null;

            switch (fieldName)
            {
                case "m_leftHand": return _visEquipment.m_leftHand;
                case "m_rightHand": return _visEquipment.m_rightHand;
                case "m_backMelee": return _visEquipment.m_backMelee;
                case "m_backTwohandedMelee": return _visEquipment.m_backTwohandedMelee;
                case "m_backBow": return _visEquipment.m_backBow;
                case "m_backShield": return _visEquipment.m_backShield;
                case "m_backAtgeir": return _visEquipment.m_backAtgeir;
                case "m_backTool": return _visEquipment.m_backTool;
                default: return null;
            }
        }

        /// <summary>
        /// The root's local scale is set to 1 over the visual's world scale, which leaves the root
        /// near unit world scale. Each socket then gets BaselineWorldScale divided by the root's
        /// measured world scale. For example, a visual world scale of (1.1, 1.32, 1.1) gives a root
        /// local scale of about (0.909, 0.758, 0.909). A non-forced call returns early if the
        /// visual's world scale is unchanged.
        /// </summary>
        private void RecalculateAttachmentIsolationScale(bool force = false)
        {
            if (CompatibilityManager.YieldStructuralAppearance) return;
            if (_attachmentIsolationRoot == null || _visual == null) return;
            Vector3 visualScale = SanitizeSocketScale(_visual.lossyScale);
            if (!force && ApproximatelyScale(visualScale, _cachedIsolationVisualScale)) return;

            _cachedIsolationVisualScale = visualScale;

            _attachmentIsolationRoot.localPosition = Vector3.zero;
            _attachmentIsolationRoot.localRotation = Quaternion.identity;
            _attachmentIsolationRoot.localScale = ReciprocalScale(visualScale);
            _cachedIsolationWorldScale =
                SanitizeSocketScale(_attachmentIsolationRoot.lossyScale);

            for (int i = 0; i < _attachmentSockets.Count; i++)
            {
                AttachmentSocketState state = _attachmentSockets[i];
                if (state == null) continue;

                state.IsolatedLocalScale = DivideScale(
                    state.BaselineWorldScale,
                    _cachedIsolationWorldScale);

                if (state.Socket != null)
                {
                    state.Socket.localScale = state.IsolatedLocalScale;
                }
            }
        }

        /// <summary>
        /// Only sockets holding something, or the socket of a held two-handed melee weapon, are
        /// re-posed each frame. childCount is sampled here, so this must run again after equipment
        /// changes.
        /// </summary>
        private void RefreshActiveAttachmentSockets()
        {
            _cachedHeldTwoHandedMeleeSocketField = GetHeldTwoHandedMeleeSocketField();
            _activeAttachmentSockets.Clear();
            for (int i = 0; i < _attachmentSockets.Count; i++)
            {
                AttachmentSocketState state = _attachmentSockets[i];
                if (state == null || state.Socket == null) continue;

                state.UseScaledHandOffset = !string.IsNullOrEmpty(_cachedHeldTwoHandedMeleeSocketField) &&
                                            string.Equals(state.FieldName, _cachedHeldTwoHandedMeleeSocketField, StringComparison.Ordinal);

                if (state.UseScaledHandOffset || state.Socket.childCount > 0)
                {
                    _activeAttachmentSockets.Add(state);
                }
            }
        }

        /// <summary>
        /// Head attachment scales are refreshed for every race, Human included; socket activity is
        /// refreshed only for a custom race.
        /// </summary>
        internal void OnEquipmentVisualsChanged()
        {
            if (CompatibilityManager.YieldStructuralAppearance ||
                _visEquipment == null)
            {
                return;
            }

            RefreshHeadAttachmentScales();

            if (!Launch.CustomRacesEnabled ||
                string.Equals(raceId, "Human", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            RefreshActiveAttachmentSockets();

            // While mounted, socket synchronization is deferred to the late pass.
            if (CompatibilityManager.OdinHorseLoaded && IsMountedOnOdinHorse())
            {
                _odinHorseEquipmentRefreshPending = true;
            }
            else UpdateAttachmentSockets();
        }

        /// <summary>
        /// During a bow pose, and for the rest of the frame in which it ended, hand sockets are
        /// left to that pose unless forceWindstridesHandSockets is set.
        /// </summary>
        private void UpdateAttachmentSockets(bool forceWindstridesHandSockets = false)
        {
            using (RaceCustomizationProfiler.Sockets.Auto())
            {
            if (_attachmentIsolationRoot == null ||
                _activeAttachmentSockets.Count == 0) return;

            bool windstridesOwnsHandSockets =
                !forceWindstridesHandSockets &&
                CompatibilityManager.WindstridesLoaded &&
                (_windstridesPoseInProgress ||
                 _windstridesPostPoseFrame == Time.frameCount);

            for (int i = 0; i < _activeAttachmentSockets.Count; i++)
            {
                AttachmentSocketState state = _activeAttachmentSockets[i];
                if (state == null || state.Socket == null || state.FollowParent == null) continue;

                // During a Windstrides bow pose the hand sockets belong to it.
                if (windstridesOwnsHandSockets && IsHandAttachmentSocket(state))
                {
                    continue;
                }

                SynchronizeAttachmentSocket(state);
            }
            }
        }

        /// <summary>
        /// Two position modes. The scaled hand offset uses TransformPoint on the original local
        /// position, so the offset grows with the bone's scale. The physical offset rotates the
        /// baseline offset with the parent but keeps its length. For example, a 0.1 offset under a
        /// parent scaled 1.5 stays 0.1 in physical mode and becomes 0.15 in scaled mode. Scale is
        /// not written here.
        /// </summary>
        private static void SynchronizeAttachmentSocket(AttachmentSocketState state)
        {
            if (state == null || state.Socket == null || state.FollowParent == null)
            {
                return;
            }

            Transform followParent = state.FollowParent;
            Transform socket = state.Socket;

            // A held two-handed melee socket keeps the scaled local offset; all
            // others keep their baseline physical offset.
            Vector3 position = state.UseScaledHandOffset
                ? followParent.TransformPoint(state.OriginalLocalPosition)
                : followParent.position +
                  followParent.rotation * state.BaselinePhysicalOffset;

            Quaternion rotation =
                followParent.rotation * state.BaselineRelativeRotation;

            AppearanceWriteGuard.SetPose(socket, position, rotation);
        }

        private static bool IsHandAttachmentSocket(AttachmentSocketState state)
        {
            return state != null &&
                   (string.Equals(state.FieldName, "m_leftHand", StringComparison.Ordinal) ||
                    string.Equals(state.FieldName, "m_rightHand", StringComparison.Ordinal));
        }

        /// <summary>
        /// The right hand is checked first, so a two-handed melee item reported in both hands uses
        /// the right socket.
        /// </summary>
        private string GetHeldTwoHandedMeleeSocketField()
        {
            if (_player == null) return null;

            ItemDrop.ItemData rightItem = ((Humanoid)_player).GetRightItem();
            if (IsTwoHandedMeleeItem(rightItem)) return "m_rightHand";

            ItemDrop.ItemData leftItem = ((Humanoid)_player).GetLeftItem();
            if (IsTwoHandedMeleeItem(leftItem)) return "m_leftHand";

            return null;
        }

        /// <summary>
        /// This matches on the item type's enum name, which must contain "TwoHanded" and neither
        /// "Bow" nor "Crossbow", ignoring case. For example, a name such as TwoHandedWeapon passes
        /// and one such as TwoHandedBow does not.
        /// </summary>
        private static bool IsTwoHandedMeleeItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;

            string itemType = item.m_shared.m_itemType.ToString();
            if (string.IsNullOrEmpty(itemType) ||
                itemType.IndexOf("TwoHanded", StringComparison.OrdinalIgnoreCase) < 0) return false;

            // Bows and crossbows keep the normal weapon offset.
            if (itemType.IndexOf("Bow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                itemType.IndexOf("Crossbow", StringComparison.OrdinalIgnoreCase) >= 0) return false;

            return true;
        }

        /// <summary>
        /// This undoes isolation completely. It returns borrowed hand sockets, clears pose and
        /// mount flags, reparents each socket without keeping world pose, and rewrites its original
        /// local transform. It then clears all socket state and destroys the root. Any detached
        /// headgear wrapper must be unwrapped first, since it is a child of this root.
        /// </summary>
        private void RestoreAttachmentHierarchy()
        {
            ReturnWindstridesHandSockets();
            _windstridesReferenceReady = false;
            _windstridesPoseInProgress = false;
            _odinHorseWasMounted = false;
            _odinHorseEquipmentRefreshPending = false;

            for (int i = 0; i < _attachmentSockets.Count; i++)
            {
                AttachmentSocketState state = _attachmentSockets[i];
                if (state == null || state.Socket == null || state.OriginalParent == null) continue;
                state.Socket.SetParent(state.OriginalParent, false);
                state.Socket.localPosition = state.OriginalLocalPosition;
                state.Socket.localRotation = state.OriginalLocalRotation;
                state.Socket.localScale = state.OriginalLocalScale;
            }
            _attachmentSockets.Clear();
            _activeAttachmentSockets.Clear();
            _attachmentSocketLookup.Clear();
            _cachedHeldTwoHandedMeleeSocketField = null;
            _cachedIsolationVisualScale =
                new Vector3(float.NaN, float.NaN, float.NaN);
            _cachedIsolationWorldScale = Vector3.one;
            if (_attachmentIsolationRoot != null) Destroy(_attachmentIsolationRoot.gameObject);
            _attachmentIsolationRoot = null;
        }

        /// <summary>
        /// Each axis is sanitized first, so there is never a division by zero. For example, -2
        /// gives 0.5 and 0 gives 1.
        /// </summary>
        private static Vector3 ReciprocalScale(Vector3 value)
        {
            value = SanitizeSocketScale(value);
            return new Vector3(1f / value.x, 1f / value.y, 1f / value.z);
        }

        private static Vector3 DivideScale(Vector3 numerator, Vector3 denominator)
        {
            denominator = SanitizeSocketScale(denominator);
            return new Vector3(numerator.x / denominator.x, numerator.y / denominator.y, numerator.z / denominator.z);
        }

        private static Vector3 SanitizeSocketScale(Vector3 value)
        {
            return new Vector3(SanitizeSocketAxis(value.x), SanitizeSocketAxis(value.y), SanitizeSocketAxis(value.z));
        }

        /// <summary>
        /// NaN, infinity and magnitudes under 0.0001 become 1, and negative values lose their sign.
        /// For example, -1.2 gives 1.2 and 0.00005 gives 1.
        /// </summary>
        private static float SanitizeSocketAxis(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || Mathf.Abs(value) < BoneScaleEpsilon) return 1f;
            return Mathf.Abs(value);
        }

        /// <summary>
        /// Resetting to the start values makes the next RefreshHeadAttachmentScales treat helmet,
        /// hair and beard as newly equipped.
        /// </summary>
        private void InvalidateHeadAttachmentNormalizationState()
        {
            _lastHelmetInstanceId = int.MinValue;
            _lastHelmetNormalizationItemHash = int.MinValue;
            _lastHelmetNormalizationRaceId = null;
            _lastHairInstanceId = int.MinValue;
            _lastBeardInstanceId = int.MinValue;
        }

        /// <summary>
        /// This is the public hook for reapplying head rules, such as after the uniform headgear
        /// setting changes.
        /// </summary>
        public void RefreshHeadAttachmentRules()
        {
            if (CompatibilityManager.YieldStructuralAppearance) return;
            if (_visEquipment == null) return;
            InvalidateHeadAttachmentNormalizationState();
            RefreshHeadAttachmentScales();
        }

        /// <summary>
        /// The diagnostic report runs first, so it sees the helmet before normalization changes its
        /// scale.
        /// </summary>
        private void RefreshHeadAttachmentScales()
        {
            if (CompatibilityManager.YieldStructuralAppearance || _visEquipment == null) return;

            ReportHelmetBindingIfChanged();
            NormalizeHeadAttachmentInstance(_visEquipment.m_helmetItemInstance, _visEquipment.m_currentHelmetItemHash, true,   ref _lastHelmetInstanceId);
            NormalizeHeadAttachmentInstance(_visEquipment.m_hairItemInstance,   _visEquipment.m_currentHairItemHash,   false,  ref _lastHairInstanceId);
            NormalizeHeadAttachmentInstance(_visEquipment.m_beardItemInstance,  _visEquipment.m_currentBeardItemHash,  false,  ref _lastBeardInstanceId);
        }

        /// <summary>
        /// This is diagnostic only. It dumps helmet, socket, prefab and bone details once per
        /// combination of helmet instance, body mesh and race.
        /// </summary>
        private void ReportHelmetBindingIfChanged()
        {
            if (!Launch.DebugDiagnosticsEnabled) return;

            if (_visEquipment == null || _visEquipment.m_bodyModel == null) return;
            GameObject instance = _visEquipment.m_helmetItemInstance;
            Mesh bodyMesh = _visEquipment.m_bodyModel.sharedMesh;
            int instanceId = instance != null ? instance.GetInstanceID() : 0;
            int meshId = bodyMesh != null ? bodyMesh.GetInstanceID() : 0;
            if (_helmetProbeInstanceId == instanceId &&
                _helmetProbeMeshId == meshId &&
                string.Equals(_helmetProbeRace, raceId, StringComparison.Ordinal))
                return;

            _helmetProbeInstanceId = instanceId;
            _helmetProbeMeshId = meshId;
            _helmetProbeRace = raceId;

            if (instance == null)
            {
                if (Launch.DebugDiagnosticsEnabled) Debug.Log($"[PELVITIX HelmetDiag] race={raceId}: no active helmet instance.");
                return;
            }

            int itemHash = _visEquipment.m_currentHelmetItemHash;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
            string itemName = prefab != null ? prefab.name : itemHash.ToString();
            if (Launch.DebugDiagnosticsEnabled) Debug.Log($"[PELVITIX HelmetDiag] ===== BEGIN item={itemName} race={raceId} body={(bodyMesh != null ? bodyMesh.name : "null")} =====");
            if (Launch.DebugDiagnosticsEnabled) Debug.Log($"[PELVITIX HelmetDiag] runtimeAttach={DescribeHelmetTransform(instance.transform)}");
            if (Launch.DebugDiagnosticsEnabled) Debug.Log($"[PELVITIX HelmetDiag] helmetSocket={DescribeHelmetTransform(_visEquipment.m_helmet)}");
            if (Launch.DebugDiagnosticsEnabled) Debug.Log($"[PELVITIX HelmetDiag] bodyTransform={DescribeHelmetTransform(_visEquipment.m_bodyModel.transform)}");
            LogTransformChain("[PELVITIX HelmetDiag] socketChain", _visEquipment.m_helmet, 8);

            if (prefab != null)
            {
                if (Launch.DebugDiagnosticsEnabled) Debug.Log($"[PELVITIX HelmetDiag] prefab={DescribeHelmetTransform(prefab.transform)} children={prefab.transform.childCount}");
                for (int i = 0; i < prefab.transform.childCount; i++)
                {
                    Transform child = prefab.transform.GetChild(i);
                    if (child == null) continue;
                    bool isAttach = string.Equals(child.name, "attach", StringComparison.Ordinal) ||
                                    string.Equals(child.name, "attach_skin", StringComparison.Ordinal);
                    if (Launch.DebugDiagnosticsEnabled) Debug.Log($"[PELVITIX HelmetDiag] donorChild[{i}] attachCandidate={isAttach} {DescribeHelmetTransform(child)}");
                    if (isAttach) LogObjectDetails("[PELVITIX HelmetDiag] donorAttach", child.gameObject);
                }
            }

            LogObjectDetails("[PELVITIX HelmetDiag] runtimeObject", instance);

            Transform[] bodyBones = _visEquipment.m_bodyModel.bones;
            for (int i = 0; i < bodyBones.Length; i++)
            {
                Transform bone = bodyBones[i];
                if (bone == null) continue;
                string boneName = bone.name;
                bool relevant = boneName == "Head" || boneName == "Neck" || boneName == "Spine2" || boneName == "Spine1";
                if (!relevant) continue;
                if (Launch.DebugDiagnosticsEnabled) Debug.Log($"[PELVITIX HelmetDiag] bodyBone[{i}]={DescribeHelmetTransform(bone)}");
            }

            Vector3 ownLocal = instance.transform.localScale;
            Vector3 ownAuthored;
            bool hasAuthored = TryGetHeadAttachmentAuthoredScale(itemHash, out ownAuthored);
            if (Launch.DebugDiagnosticsEnabled) Debug.Log($"[PELVITIX HelmetDiag] normalizePreview item={itemName} runtimeLocalScaleBefore={ownLocal.ToString("F6")} " +
                             $"authoredFound={hasAuthored} authoredScale={ownAuthored.ToString("F6")} " +
                             $"isAttachSkin={IsAttachSkinInstance(instance)} " +
                             $"hasSkinnedRenderer={instance.GetComponentInChildren<SkinnedMeshRenderer>(true) != null} " +
                             $"hasClothLikeComponent={HasClothLikeComponent(instance)}");
            if (Launch.DebugDiagnosticsEnabled) Debug.Log($"[PELVITIX HelmetDiag] ===== END item={itemName} =====");
        }

        private static bool IsAttachSkinInstance(GameObject instance)
        {
            if (instance == null) return false;
            return string.Equals(instance.name, "attach_skin", StringComparison.Ordinal) ||
                   string.Equals(instance.name, "attach_skin(Clone)", StringComparison.Ordinal);
        }

        /// <summary>
        /// Any component in the hierarchy, inactive ones included, counts when its type's full name
        /// contains "Cloth" in any case; UnityEngine.Cloth is one such type.
        /// </summary>
        private static bool HasClothLikeComponent(GameObject root)
        {
            if (root == null) return false;
            Component[] components = root.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component == null) continue;
                Type type = component.GetType();
                string name = type != null ? type.FullName : null;
                if (!string.IsNullOrEmpty(name) && name.IndexOf("Cloth", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Three checks run in order, each setting a reason string: the prefab name is in the
        /// exception set, the spawned instance has a cloth-like component, or the prefab does. The
        /// "known-exception:" prefix is what NormalizeHeadAttachmentInstance uses to choose the
        /// wrapper mode.
        /// </summary>
        private bool ShouldPreserveRuntimeHeadScale(GameObject runtimeInstance, int itemHash, out string reason)
        {
            reason = null;

            GameObject prefab = ObjectDB.instance != null && itemHash != 0
                ? ObjectDB.instance.GetItemPrefab(itemHash)
                : null;
            string prefabName = prefab != null ? prefab.name : null;

            if (!string.IsNullOrEmpty(prefabName) &&
                RuntimeScaleHeadItemExceptions.Contains(prefabName))
            {
                reason = "known-exception:" + prefabName;
                return true;
            }

            if (HasClothLikeComponent(runtimeInstance))
            {
                reason = "runtime-cloth-component";
                return true;
            }

            if (prefab == null) return false;
            if (HasClothLikeComponent(prefab))
            {
                reason = "prefab-cloth-component:" + prefabName;
                return true;
            }

            return false;
        }

        /// <summary>
        /// This logs the transform and up to maxDepth - 1 of its ancestors, one line each.
        /// </summary>
        private static void LogTransformChain(string prefix, Transform start, int maxDepth)
        {
            Transform current = start;
            for (int depth = 0; current != null && depth < maxDepth; depth++)
            {
                if (Launch.DebugDiagnosticsEnabled) Debug.Log($"{prefix}[{depth}] {DescribeHelmetTransform(current)}");
                current = current.parent;
            }
        }

        /// <summary>
        /// This is diagnostic only. It dumps every component, mesh filter, mesh renderer and
        /// skinned renderer under root, with paths relative to root.
        /// </summary>
        private static void LogObjectDetails(string prefix, GameObject root)
        {
            if (root == null)
            {
                if (Launch.DebugDiagnosticsEnabled) Debug.Log(prefix + ": null");
                return;
            }

            Component[] components = root.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component == null) continue;
                Type type = component.GetType();
                if (Launch.DebugDiagnosticsEnabled)
                    Debug.Log(prefix + " component[" + i + "] path=" +
                              GetRelativeObjectPath(root.transform, component.transform) +
                              " type=" + (type != null ? type.FullName : "null"));
            }

            MeshFilter[] meshFilters = root.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < meshFilters.Length; i++)
            {
                MeshFilter mf = meshFilters[i];
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                if (Launch.DebugDiagnosticsEnabled)
                    Debug.Log(prefix + " MeshFilter[" + i + "] path=" +
                              GetRelativeObjectPath(root.transform, mf.transform) +
                              " mesh=" + (mesh != null ? mesh.name : "null") +
                              " bounds=" + (mesh != null ? DescribeBounds(mesh.bounds) : "null") +
                              " transform=" + DescribeHelmetTransform(mf.transform));
            }

            MeshRenderer[] meshRenderers = root.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < meshRenderers.Length; i++)
            {
                MeshRenderer mr = meshRenderers[i];
                if (Launch.DebugDiagnosticsEnabled)
                    Debug.Log(prefix + " MeshRenderer[" + i + "] path=" +
                              GetRelativeObjectPath(root.transform, mr.transform) +
                              " worldBounds=" + DescribeBounds(mr.bounds) +
                              " materials=" + DescribeMaterials(mr.sharedMaterials) +
                              " transform=" + DescribeHelmetTransform(mr.transform));
            }

            SkinnedMeshRenderer[] skinnedRenderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < skinnedRenderers.Length; i++)
            {
                SkinnedMeshRenderer smr = skinnedRenderers[i];
                Mesh mesh = smr.sharedMesh;
                Transform[] bones = smr.bones;
                if (Launch.DebugDiagnosticsEnabled)
                    Debug.Log(prefix + " SkinnedMeshRenderer[" + i + "] path=" +
                              GetRelativeObjectPath(root.transform, smr.transform) +
                              " mesh=" + (mesh != null ? mesh.name : "null") +
                              " meshBounds=" + (mesh != null ? DescribeBounds(mesh.bounds) : "null") +
                              " worldBounds=" + DescribeBounds(smr.bounds) +
                              " bones=" + bones.Length +
                              " bindPoses=" + (mesh != null ? mesh.bindposes.Length : 0) +
                              " rootBone=" + DescribeHelmetTransform(smr.rootBone) +
                              " materials=" + DescribeMaterials(smr.sharedMaterials) +
                              " transform=" + DescribeHelmetTransform(smr.transform));
            }
        }

        /// <summary>
        /// The walk goes up from value collecting names, then reverses them, so root's own name is
        /// the first segment. For example, root "Helmet" with a child "mesh" gives "Helmet/mesh".
        /// If root is not an ancestor, the path runs to the scene root.
        /// </summary>
        private static string GetRelativeObjectPath(Transform root, Transform value)
        {
            if (value == null) return "null";
            if (root == null) return value.name;

            List<string> segments = new List<string>();
            Transform cursor = value;
            while (cursor != null)
            {
                segments.Add(cursor.name);
                if (cursor == root) break;
                cursor = cursor.parent;
            }
            segments.Reverse();
            return string.Join("/", segments.ToArray());
        }

        private static string DescribeBounds(Bounds bounds)
        {
            return "center=" + bounds.center.ToString("F6") +
                   " size=" + bounds.size.ToString("F6") +
                   " extents=" + bounds.extents.ToString("F6");
        }

        /// <summary>
        /// Each entry reads "index:material@shader", with "null" standing in for a missing material
        /// or shader.
        /// </summary>
        private static string DescribeMaterials(Material[] materials)
        {
            if (materials == null || materials.Length == 0) return "[]";
            List<string> parts = new List<string>();
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null)
                {
                    parts.Add(i + ":null");
                    continue;
                }
                parts.Add(i + ":" + material.name + "@" + (material.shader != null ? material.shader.name : "null"));
            }
            return "[" + string.Join(", ", parts.ToArray()) + "]";
        }

        /// <summary>
        /// Local and world scale appear side by side, so parent scaling shows up as their
        /// difference.
        /// </summary>
        private static string DescribeHelmetTransform(Transform value)
        {
            if (value == null) return "null";
            return value.name +
                   " parent=" + (value.parent != null ? value.parent.name : "null") +
                   " localPosition=" + value.localPosition.ToString("F6") +
                   " localRotation=" + value.localRotation.ToString("F6") +
                   " localScale=" + value.localScale.ToString("F6") +
                   " worldScale=" + value.lossyScale.ToString("F6");
        }

        /// <summary>
        /// Each new head attachment instance gets one scale policy. Skinned or attach_skin items
        /// are left alone. Items flagged by ShouldPreserveRuntimeHeadScale go to a wrapper rule.
        /// All others have their local scale reset to the prefab's authored attach scale, or to 1.
        /// lastInstanceId is updated before the null check, so removing an item records 0 and a
        /// later re-equip is treated as new.
        /// </summary>
        private void NormalizeHeadAttachmentInstance(GameObject instance, int itemHash, bool isHelmet, ref int lastInstanceId)
        {
            int instanceId = instance != null ? instance.GetInstanceID() : 0;

            // Reapplying to an already normalized instance must be a no-op. Helmets
            // are keyed by instance, item and race so a race change re-enters the policy.
            if (isHelmet)
            {
                bool sameHelmetIdentity =
                    instanceId == lastInstanceId &&
                    itemHash == _lastHelmetNormalizationItemHash &&
                    string.Equals(_lastHelmetNormalizationRaceId, raceId, StringComparison.Ordinal);

                if (sameHelmetIdentity) return;

                // A different helmet, item or race first unwraps any previous wrapper, so at most
                // one wrapper exists.
                ClearClothHelmetScaleRoot();
                _lastHelmetNormalizationItemHash = itemHash;
                _lastHelmetNormalizationRaceId = raceId;
            }
            else if (instanceId == lastInstanceId)
            {
                return;
            }

            lastInstanceId = instanceId;
            if (instance == null) return;

            // attach_skin and skinned siblings of the body are left untouched.
            if (string.Equals(instance.name, "attach_skin", StringComparison.Ordinal) ||
                string.Equals(instance.name, "attach_skin(Clone)", StringComparison.Ordinal) ||
                (_visEquipment.m_bodyModel != null && instance.transform.parent == _visEquipment.m_bodyModel.transform.parent && instance.GetComponentInChildren<SkinnedMeshRenderer>(true) != null))
            {
                return;
            }

            string runtimeScalePolicyReason;
            if (isHelmet && ShouldPreserveRuntimeHeadScale(instance, itemHash, out runtimeScalePolicyReason))
            {
                float clothHelmetUniformScale = 1f;
                bool customRaceActive = !string.Equals(raceId, "Human", StringComparison.OrdinalIgnoreCase);
                // The user scale applies only to custom races and is clamped to 0.75–1.5; for
                // example, a setting of 2 becomes 1.5. Human always uses 1.
                if (customRaceActive && Launch.Settings != null &&
                    Launch.Settings.ClothHelmetUniformScale != null)
                {
                    clothHelmetUniformScale = Mathf.Clamp(
                        Launch.Settings.ClothHelmetUniformScale.Value,
                        0.75f,
                        1.5f);
                }

                bool knownException = !string.IsNullOrEmpty(runtimeScalePolicyReason) &&
                                      runtimeScalePolicyReason.StartsWith(
                                          "known-exception:",
                                          StringComparison.Ordinal);

                if (Launch.DebugDiagnosticsEnabled)
                {
                    Debug.Log($"[PELVITIX HelmetDiag] runtimeScalePolicy item={GetHelmetItemName(itemHash)} " +
                              $"reason={runtimeScalePolicyReason} race={raceId} uniformScale={clothHelmetUniformScale:F4} " +
                              $"knownException={knownException}");
                }

                if (knownException)
                    ApplyKnownRuntimeScaleHeadgearRule(instance, customRaceActive,
                                                       clothHelmetUniformScale, itemHash);
                else
                    ApplyClothHelmetSpecialRule(instance, clothHelmetUniformScale, itemHash);
                return;
            }

            Vector3 authoredScale;
            if (!TryGetHeadAttachmentAuthoredScale(itemHash, out authoredScale))
            {
                authoredScale = Vector3.one;
            }

            Vector3 beforeLocal = instance.transform.localScale;
            Vector3 beforeLossy = instance.transform.lossyScale;
            // The authored scale replaces whatever scale the item was spawned with, so race
            // scaling of the head bone is the only size change left.
            instance.transform.localScale = authoredScale;

            if (Launch.DebugDiagnosticsEnabled && isHelmet)
            {
                GameObject prefab = ObjectDB.instance != null && itemHash != 0 ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
                Debug.Log($"[PELVITIX HelmetDiag] normalizeApplied item={(prefab != null ? prefab.name : itemHash.ToString())} " +
                          $"beforeLocal={beforeLocal.ToString("F6")} beforeWorld={beforeLossy.ToString("F6")} " +
                          $"afterLocal={instance.transform.localScale.ToString("F6")} afterWorld={instance.transform.lossyScale.ToString("F6")}");
            }
        }

        /// <summary>
        /// This is measured after the Human pose is restored. For example, a socket world scale of
        /// (0.5, 0.5, 0.5) on a visual at (1, 1, 1) stores (0.5, 0.5, 0.5).
        /// </summary>
        private void CaptureHumanHelmetSocketScaleBaseline()
        {
            if (_visual == null || _visEquipment == null || _visEquipment.m_helmet == null) return;

            Vector3 visualScale = SanitizeSocketScale(_visual.lossyScale);
            Vector3 socketScale = SanitizeSocketScale(_visEquipment.m_helmet.lossyScale);

            _humanHelmetSocketToVisualScale =
                DivideScale(socketScale, visualScale);

            if (Launch.DebugDiagnosticsEnabled)
            {
                Debug.Log(
                    "[PELVITIX HelmetDiag] capturedHumanSocketBaseline " +
                    $"socketToVisual={_humanHelmetSocketToVisualScale.ToString("F6")} " +
                    $"visual={visualScale.ToString("F6")} socket={socketScale.ToString("F6")}");
            }
        }

        /// <summary>
        /// For Human the helmet keeps its authored scale under the original socket. For a custom
        /// race it moves into a wrapper under the isolation root, which
        /// SynchronizeRuntimeScaleHeadgearIsolation re-poses every frame to follow the original
        /// socket. If no isolation root can be created, the authored scale is set in place instead.
        /// </summary>
        private void ApplyKnownRuntimeScaleHeadgearRule(
            GameObject instance,
            bool customRace,
            float uniformScale,
            int itemHash)
        {
            if (instance == null) return;

            // Human keeps the authored helmet scale. A custom race moves the helmet
            // under a wrapper in the isolation root that follows the helmet socket.
            Vector3 authoredScale;
            if (!TryGetHeadAttachmentAuthoredScale(itemHash, out authoredScale))
                authoredScale = Vector3.one;

            if (!customRace)
            {
                ClearClothHelmetScaleRoot();
                instance.transform.localScale = authoredScale;

                if (Launch.DebugDiagnosticsEnabled)
                {
                    Debug.Log(
                        "[PELVITIX HelmetDiag] knownException " +
                        $"item={GetHelmetItemName(itemHash)} mode=human-authored-scale " +
                        $"localScale={authoredScale.ToString("F6")}");
                }

                return;
            }

            Transform item = instance.transform;
            Transform parent = item.parent;
            if (parent == null || _visual == null) return;

            // The isolation root is created on demand when no socket capture has happened yet.
            if (_attachmentIsolationRoot == null) CaptureAndIsolateAttachmentSockets();

            if (_attachmentIsolationRoot == null)
            {
                item.localScale = authoredScale;
                return;
            }

            // The item's transform under the socket is saved, so ClearClothHelmetScaleRoot can put
            // it back exactly.
            Vector3 originalLocalPosition = item.localPosition;
            Quaternion originalLocalRotation = item.localRotation;
            Vector3 originalLocalScale = item.localScale;

            GameObject wrapper = new GameObject("PELVITIX_RuntimeScaleHeadgearIsolation");
            wrapper.hideFlags = HideFlags.DontSave;
            Transform wrapperTransform = wrapper.transform;
            wrapperTransform.SetParent(_attachmentIsolationRoot, false);

            // Remember the original socket and item transform so the wrapper can be undone.
            _clothHelmetOriginalParent = parent;
            _clothHelmetOriginalLocalPosition = originalLocalPosition;
            _clothHelmetOriginalLocalRotation = originalLocalRotation;
            _clothHelmetOriginalLocalScale = originalLocalScale;
            _clothHelmetScaleRoot = wrapperTransform;
            _clothHelmetWrappedInstanceId = instance.GetInstanceID();
            _clothHelmetUsesDetachedIsolation = true;
            _clothHelmetFollowSocket = parent;
            _clothHelmetUniformScale = Mathf.Clamp(uniformScale, 0.75f, 1.5f);
            _clothHelmetAuthoredScale = authoredScale;

            // The item is reparented without keeping world pose, then zeroed, so it sits at the
            // wrapper's origin with only its authored scale.
            item.SetParent(wrapperTransform, false);
            item.localPosition = Vector3.zero;
            item.localRotation = Quaternion.identity;
            item.localScale = authoredScale;

            SynchronizeRuntimeScaleHeadgearIsolation();

            if (Launch.DebugDiagnosticsEnabled)
            {
                Debug.Log(
                    "[PELVITIX HelmetDiag] knownException " +
                    $"item={GetHelmetItemName(itemHash)} " +
                    $"mode=detached-world-isolation race={raceId} " +
                    $"userUniform={_clothHelmetUniformScale:F4} " +
                    $"socket={DescribeHelmetTransform(parent)} " +
                    $"wrapper={DescribeHelmetTransform(wrapperTransform)} " +
                    $"itemLocal={item.localScale.ToString("F6")}");
            }
        }

        /// <summary>
        /// The wrapper takes the helmet's original local pose under the socket, converted to world
        /// space. Its scale is the cube root of the socket's world-scale product times the user
        /// factor, clamped to 0.05–10, divided by the isolation root's world scale. For example, a
        /// socket world scale of (1.2, 1.5, 1.2) with user factor 1 gives the cube root of 2.16,
        /// about 1.293.
        /// </summary>
        private void SynchronizeRuntimeScaleHeadgearIsolation()
        {
            if (!_clothHelmetUsesDetachedIsolation ||
                _clothHelmetScaleRoot == null ||
                _clothHelmetFollowSocket == null ||
                _attachmentIsolationRoot == null)
            {
                return;
            }

            Transform followSocket = _clothHelmetFollowSocket;
            Transform wrapper = _clothHelmetScaleRoot;

            Vector3 position = followSocket.TransformPoint(_clothHelmetOriginalLocalPosition);
            Quaternion rotation = followSocket.rotation * _clothHelmetOriginalLocalRotation;
            AppearanceWriteGuard.SetPose(wrapper, position, rotation);

            // Use one uniform factor (geometric mean of the socket's world scale)
            // so the helmet keeps its proportions on a non-uniform race.
            Vector3 followWorldScale = SanitizeSocketScale(followSocket.lossyScale);
            float absX = Mathf.Max(BoneScaleEpsilon, Mathf.Abs(followWorldScale.x));
            float absY = Mathf.Max(BoneScaleEpsilon, Mathf.Abs(followWorldScale.y));
            float absZ = Mathf.Max(BoneScaleEpsilon, Mathf.Abs(followWorldScale.z));
            float geometricMean = Mathf.Pow(absX * absY * absZ, 1f / 3f);
            float uniform = Mathf.Clamp(geometricMean * _clothHelmetUniformScale,
                                        0.05f,
                                        10f);

            Vector3 isolationRootScale = SanitizeSocketScale(_attachmentIsolationRoot.lossyScale);
            Vector3 desiredWrapperScale = DivideScale(
                new Vector3(uniform, uniform, uniform),
                isolationRootScale);

            AppearanceWriteGuard.SetLocalScale(wrapper, desiredWrapperScale);

            // The wrapped item is the wrapper's first child. It is pinned back to zero, identity
            // and authored scale on every call.
            if (wrapper.childCount > 0)
            {
                Transform item = wrapper.GetChild(0);
                if (item != null)
                {
                    if (!item.localPosition.Equals(Vector3.zero)) item.localPosition = Vector3.zero;
                    if (!item.localRotation.Equals(Quaternion.identity)) item.localRotation = Quaternion.identity;
                    AppearanceWriteGuard.SetLocalScale(item, _clothHelmetAuthoredScale);
                }
            }
        }

        /// <summary>
        /// This wraps a cloth-like helmet in a uniformly scaled wrapper at the helmet's own local
        /// pose under the socket. The helmet's runtime scale is kept and multiplied by the factor.
        /// A factor within 0.0001 of 1 leaves it untouched. Unlike the known-exception rule, the
        /// wrapper stays under the original socket and is not re-posed each frame.
        /// </summary>
        private void ApplyClothHelmetSpecialRule(GameObject instance, float uniformScale, int itemHash)
        {
            if (instance == null) return;

            Transform item = instance.transform;
            Transform parent = item.parent;
            if (parent == null) return;

            Vector3 originalLocalPosition = item.localPosition;
            Quaternion originalLocalRotation = item.localRotation;
            Vector3 originalLocalScale = item.localScale;

            // A factor of 1 needs no wrapper.
            if (Mathf.Abs(uniformScale - 1f) <= BoneScaleEpsilon)
            {
                if (Launch.DebugDiagnosticsEnabled)
                {
                    Debug.Log($"[PELVITIX HelmetDiag] clothSpecial item={GetHelmetItemName(itemHash)} " +
                              $"mode=preserve-runtime-transform position={originalLocalPosition.ToString("F6")} " +
                              $"rotation={originalLocalRotation.ToString("F6")} localScale={originalLocalScale.ToString("F6")} " +
                              $"worldScale={item.lossyScale.ToString("F6")}");
                }
                return;
            }

            GameObject wrapper = new GameObject("PELVITIX_ClothHelmetUniformScale");
            wrapper.hideFlags = HideFlags.DontSave;
            Transform wrapperTransform = wrapper.transform;
            wrapperTransform.SetParent(parent, false);
            wrapperTransform.localPosition = originalLocalPosition;
            wrapperTransform.localRotation = originalLocalRotation;
            wrapperTransform.localScale = new Vector3(uniformScale, uniformScale, uniformScale);

            item.SetParent(wrapperTransform, false);
            item.localPosition = Vector3.zero;
            item.localRotation = Quaternion.identity;
            item.localScale = originalLocalScale;

            _clothHelmetOriginalParent = parent;
            _clothHelmetOriginalLocalPosition = originalLocalPosition;
            _clothHelmetOriginalLocalRotation = originalLocalRotation;
            _clothHelmetOriginalLocalScale = originalLocalScale;
            _clothHelmetScaleRoot = wrapperTransform;
            _clothHelmetWrappedInstanceId = instance.GetInstanceID();

            if (Launch.DebugDiagnosticsEnabled)
            {
                Debug.Log($"[PELVITIX HelmetDiag] clothSpecial item={GetHelmetItemName(itemHash)} " +
                          $"mode=uniform-wrapper factor={uniformScale:F4} " +
                          $"socket={DescribeHelmetTransform(parent)} wrapper={DescribeHelmetTransform(wrapperTransform)} " +
                          $"item={DescribeHelmetTransform(item)}");
            }
        }

        /// <summary>
        /// This puts the wrapped helmet back under its original parent with its saved local
        /// transform, then destroys the wrapper. If the original parent is gone, the wrapper's
        /// parent is used instead. With no wrapper, only the fields are reset.
        /// </summary>
        private void ClearClothHelmetScaleRoot()
        {
            if (_clothHelmetScaleRoot == null)
            {
                // The wrapper may already be destroyed; clear the state anyway.
                _clothHelmetWrappedInstanceId = 0;
                _clothHelmetOriginalParent = null;
                _clothHelmetUsesDetachedIsolation = false;
                _clothHelmetFollowSocket = null;
                _clothHelmetUniformScale = 1f;
                _clothHelmetAuthoredScale = Vector3.one;
                return;
            }

            if (_clothHelmetScaleRoot.childCount > 0)
            {
                Transform child = _clothHelmetScaleRoot.GetChild(0);
                if (child != null)
                {
                    Transform parent = _clothHelmetOriginalParent != null ? _clothHelmetOriginalParent : _clothHelmetScaleRoot.parent;
                    if (parent != null)
                    {
                        child.SetParent(parent, false);
                        child.localPosition = _clothHelmetOriginalLocalPosition;
                        child.localRotation = _clothHelmetOriginalLocalRotation;
                        child.localScale = _clothHelmetOriginalLocalScale;
                    }
                }
            }

            Destroy(_clothHelmetScaleRoot.gameObject);
            _clothHelmetScaleRoot = null;
            _clothHelmetWrappedInstanceId = 0;
            _clothHelmetOriginalParent = null;
            _clothHelmetOriginalLocalPosition = Vector3.zero;
            _clothHelmetOriginalLocalRotation = Quaternion.identity;
            _clothHelmetOriginalLocalScale = Vector3.one;
            _clothHelmetUsesDetachedIsolation = false;
            _clothHelmetFollowSocket = null;
            _clothHelmetUniformScale = 1f;
            _clothHelmetAuthoredScale = Vector3.one;
        }

        private static string GetHelmetItemName(int itemHash)
        {
            if (itemHash == 0 || ObjectDB.instance == null) return itemHash.ToString();
            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
            return prefab != null ? prefab.name : itemHash.ToString();
        }

        /// <summary>
        /// Only direct children named exactly "attach" or "attach_skin" are checked; grandchildren
        /// are not. It returns false, with scale one, when the hash is 0, ObjectDB is missing, the
        /// prefab is missing, or no such child exists.
        /// </summary>
        private static bool TryGetHeadAttachmentAuthoredScale(int itemHash, out Vector3 scale)
        {
            scale = Vector3.one;
            if (itemHash == 0 || ObjectDB.instance == null) return false;

            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
            if (prefab == null) return false;

            // Head attachment prefabs carry their authored scale on an "attach"
            // or "attach_skin" child.
            int childCount = prefab.transform.childCount;
            for (int i = 0; i < childCount; i++)
            {
                Transform child = prefab.transform.GetChild(i);
                if (child == null) continue;

                if (string.Equals(child.name, "attach", StringComparison.Ordinal) ||
                    string.Equals(child.name, "attach_skin", StringComparison.Ordinal))
                {
                    scale = child.localScale;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Captured Human meshes and materials are written back slot by slot, up to the shorter of
        /// the snapshot and current arrays. Null snapshot entries and later slots keep their
        /// current values. Additional body slots are then ensured again with the Human slot-0
        /// material.
        /// </summary>
        private void RestoreHumanModels()
        {
            if (_visEquipment.m_models == null) return;
            int meshSlots = _humanModelMeshes != null ? Math.Min(_humanModelMeshes.Length, _visEquipment.m_models.Length) : 0;
            int materialSlots = _humanModelMaterials != null ? Math.Min(_humanModelMaterials.Length, _visEquipment.m_models.Length) : 0;

            for (int i = 0; i < _visEquipment.m_models.Length; i++)
            {
                if (i < meshSlots && _humanModelMeshes[i] != null)
                    _visEquipment.m_models[i].m_mesh = _humanModelMeshes[i];
                if (i < materialSlots && _humanModelMaterials[i] != null)
                    _visEquipment.m_models[i].m_baseMaterial = _humanModelMaterials[i];
            }

            // Preserve the additional body slots if the array was normalized back.
            Material baseMaterial = _humanModelMaterials != null && _humanModelMaterials.Length > 0
                ? _humanModelMaterials[0]
                : null;
            BodyTypeManager.EnsureAdditionalModels(_visEquipment, baseMaterial);
        }

        /// <summary>
        /// In the standard slots below FirstCustomModelIndex, the mesh and material are replaced
        /// wherever the race supplies one. The race's material for the first custom slot is handed
        /// to EnsureAdditionalModels for the extra slots.
        /// </summary>
        private void ApplyRaceModels(RaceDefinition race)
        {
            if (_visEquipment.m_models == null || race == null) return;

            int standardSlots = Math.Min(BodyTypeManager.FirstCustomModelIndex, _visEquipment.m_models.Length);
            for (int slot = 0; slot < standardSlots; slot++)
            {
                Mesh customMesh = race.GetMesh(slot);
                Material customMaterial = race.GetMaterial(slot);
                if (customMesh != null) _visEquipment.m_models[slot].m_mesh = customMesh;
                if (customMaterial != null) _visEquipment.m_models[slot].m_baseMaterial = customMaterial;
            }

            Material secondaryBase = race.GetMaterial(BodyTypeManager.FirstCustomModelIndex);
            BodyTypeManager.EnsureAdditionalModels(_visEquipment, secondaryBase);
        }

        /// <summary>
        /// The race scale comes from VisualBaseScale.y only and applies to all three axes. For
        /// example, a Human baseline of (1, 1, 1) with race Y 0.9 and height 0.1 gives X = Z = 0.9
        /// and Y = 0.9 × 1.1 = 0.99. A height of -1 or below clamps the factor to 0.01. In yield
        /// mode this delegates to the overlay.
        /// </summary>
        private void ApplyHeight(float value)
        {
            if (_visual == null) return;
            if (CompatibilityManager.YieldStructuralAppearance)
            {
                ApplyExternalRaceHeightOverlay(force: true);
                return;
            }
            float raceYScale = 1f;
            RaceDefinition race;
            if (Launch.CustomRacesEnabled && RaceManager.TryGetRace(raceId, out race) && race != null)
            {
                raceYScale = race.VisualBaseScale.y;
            }

            float clamped = Mathf.Max(0.01f, 1f + value);
            _visual.localScale = new Vector3(_humanVisualScale.x * raceYScale, _humanVisualScale.y * raceYScale * clamped, _humanVisualScale.z * raceYScale);
        }

        /// <summary>
        /// The overlay is multiplied onto whatever scale the other owner set, axis by axis. On an
        /// axis still holding the last written value, the previous overlay is divided out first;
        /// any other value becomes a fresh base. For example, base Y 1.0 with height 0.1 is written
        /// as 1.1. When height becomes 0.2, the base is 1.1 / 1.1 = 1.0 and 1.2 is written.
        /// </summary>
        private void ApplyExternalRaceHeightOverlay(bool force)
        {
            if (!CompatibilityManager.UseExternalRaceHeightOverlay) return;

            if (_visual == null) RefreshExternalVisualRootReference();
            if (_visual == null) return;

            float heightFactor = Mathf.Max(0.01f, 1f + height);

            // Without a morphology overlay only height changes Y.
            float raceYScale = 1f;
            RaceDefinition race = null;
            if (CompatibilityManager.UseExternalRaceMorphologyOverlay &&
                Launch.CustomRacesEnabled &&
                RaceManager.TryGetRace(raceId, out race) &&
                race != null)
            {
                raceYScale = Mathf.Max(0.01f, race.VisualBaseScale.y);
            }

            Vector3 targetRaceOverlayScale =
                new Vector3(raceYScale, raceYScale * heightFactor, raceYScale);

            // Divide out the previous overlay on axes that still hold our last write;
            // an axis changed by another owner becomes the new base.
            Vector3 owner = _visual.localScale;
            Vector3 currentRaceOverlayScale = new Vector3(
                Mathf.Max(0.01f, _externalRaceScaleOverlayFactor),
                Mathf.Max(0.01f, _externalRaceScaleOverlayFactor * _externalHeightOverlayFactor),
                Mathf.Max(0.01f, _externalRaceScaleOverlayFactor));

            bool ownerUnchangedX = _externalHeightOverlayInitialized &&
                                  Mathf.Abs(owner.x - _externalHeightOverlayAppliedScale.x) <= BoneScaleEpsilon;
            bool ownerUnchangedY = _externalHeightOverlayInitialized &&
                                  Mathf.Abs(owner.y - _externalHeightOverlayAppliedScale.y) <= BoneScaleEpsilon;
            bool ownerUnchangedZ = _externalHeightOverlayInitialized &&
                                  Mathf.Abs(owner.z - _externalHeightOverlayAppliedScale.z) <= BoneScaleEpsilon;

            bool overlayUnchanged =
                Mathf.Abs(raceYScale - _externalRaceScaleOverlayFactor) <= BoneScaleEpsilon &&
                Mathf.Abs(heightFactor - _externalHeightOverlayFactor) <= BoneScaleEpsilon;

            // Without force, nothing is written while all three axes still hold the last write and
            // both factors are unchanged.
            if (!force && ownerUnchangedX && ownerUnchangedY && ownerUnchangedZ && overlayUnchanged) return;

            Vector3 ownerScaleBase = owner;
            if (ownerUnchangedX) ownerScaleBase.x = owner.x / currentRaceOverlayScale.x;
            if (ownerUnchangedY) ownerScaleBase.y = owner.y / currentRaceOverlayScale.y;
            if (ownerUnchangedZ) ownerScaleBase.z = owner.z / currentRaceOverlayScale.z;
            Vector3 targetScale = MultiplyScale(ownerScaleBase, targetRaceOverlayScale);

            // The scale is written only on a real difference, but the record below is always
            // updated, so the next call compares against this target.
            if (!ApproximatelyScale(owner, targetScale)) _visual.localScale = targetScale;

            _externalHeightOverlayInitialized = true;
            _externalHeightOverlayFactor = heightFactor;
            _externalRaceScaleOverlayFactor = raceYScale;
            _externalHeightOverlayAppliedScale = targetScale;
        }

        /// <summary>
        /// Setting m_currentModelIndex to -1 makes the stored index differ from every valid slot
        /// before UpdateBaseModel runs. The body renderer is then re-read, since the rebuild may
        /// have replaced it.
        /// </summary>
        private void RefreshBaseModel()
        {
            if (_visEquipment == null) return;
            _visEquipment.m_currentModelIndex = -1;
            _visEquipment.UpdateBaseModel();
            _visEquipment.UpdateColors();
            _meshRenderer = _visEquipment.m_bodyModel;
        }

        /// <summary>
        /// The body type is mapped to a model index, which is set on the player only when it
        /// differs. In yield mode a custom slot is used only if EnsureAdditionalModels succeeds and
        /// the slot has a mesh; otherwise the vanilla Male or Female index is used. The same
        /// fallback applies if SetPlayerModel throws for a custom slot; any other exception is
        /// rethrown.
        /// </summary>
        private void ApplyBodyTypeToPlayer()
        {
            if (_player == null || _visEquipment == null) return;

            bool yieldStructuralAppearance = CompatibilityManager.YieldStructuralAppearance;

            // In structure-yield mode the Body Type is only written when editing is allowed.
            if (yieldStructuralAppearance &&
                !CompatibilityManager.AllowExternalRaceBodyTypeEditing)
            {
                return;
            }

            if (!BodyTypeManager.IsAvailable(bodyType))
            {
                bodyType = PelvitixBodyType.Male;
            }

            int modelIndex = BodyTypeManager.ToModelIndex(bodyType);
            int fallbackModel = BodyTypeManager.IsFemale(bodyType) ? (int)PelvitixBodyType.Female : (int)PelvitixBodyType.Male;

            if (!yieldStructuralAppearance)
            {
                BodyTypeManager.EnsureAdditionalModels(_visEquipment, null);
            }
            else if (modelIndex >= BodyTypeManager.FirstCustomModelIndex)
            {
                // Use an additional body slot only if it can be prepared;
                // otherwise fall back to the vanilla slot.
                bool hasPreservedBodyIndex = false;

                try
                {
                    BodyTypeManager.EnsureAdditionalModels(_visEquipment, null);
                    hasPreservedBodyIndex = _visEquipment.m_models != null &&
                                            modelIndex < _visEquipment.m_models.Length &&
                                            _visEquipment.m_models[modelIndex].m_mesh != null;
                }
                catch (Exception exception)
                {
                    if (Launch.DebugDiagnosticsEnabled)
                    {
                        Launch.LogWarningOnce(
                            "Runtime/BrivovelPlayerCustomization.cs:8",
                            $"BralaTor: external-race Body Type slot preparation failed for {bodyType}; " +
                            $"falling back to vanilla {(fallbackModel == 1 ? "Female" : "Male")}. " +
                            $"{exception.GetType().Name}: {exception.Message}");
                    }
                }

                if (!hasPreservedBodyIndex) modelIndex = fallbackModel;
            }

            if (_player.GetPlayerModel() == modelIndex) return;

            try
            {
                _player.SetPlayerModel(modelIndex);

                if (yieldStructuralAppearance && CompatibilityManager.UseExternalRaceMorphologyOverlay)
                {
                    RequestExternalRaceMorphologyRefresh(applyImmediately: false);
                }
            }
            catch (Exception exception)
            {
                if (yieldStructuralAppearance && modelIndex >= BodyTypeManager.FirstCustomModelIndex)
                {
                    if (Launch.DebugDiagnosticsEnabled)
                    {
                        Launch.LogWarningOnce(
                            "Runtime/BrivovelPlayerCustomization.cs:9",
                            $"BralaTor: external race mod rejected PELVITIX Body Type {bodyType} " +
                            $"(model {modelIndex}); falling back once to vanilla {(fallbackModel == 1 ? "Female" : "Male")}. " +
                            $"{exception.GetType().Name}: {exception.Message}");
                    }

                    if (_player.GetPlayerModel() != fallbackModel) _player.SetPlayerModel(fallbackModel);

                    if (CompatibilityManager.UseExternalRaceMorphologyOverlay)
                    {
                        RequestExternalRaceMorphologyRefresh(applyImmediately: false);
                    }
                    return;
                }

                // Failures outside the yield-mode custom-slot case propagate unchanged.
                throw;
            }
        }

        /// <summary>
        /// Extras are built only for the race currently selected. Ears are built by CreateRaceEars.
        /// Every other extra is instantiated under its live parent bone, found by path, with its
        /// authored local transform, and skipped when the source or bone is missing.
        /// </summary>
        private void CreateRaceExtras(RaceDefinition race)
        {
            if (race == null || !string.Equals(race.Id, raceId, StringComparison.OrdinalIgnoreCase)) return;
            _activeRaceExtrasRaceId = race.Id;

            CreateRaceEars(race);

            foreach (KeyValuePair<RaceExtraSlot, RaceExtraDefinition> extraPair in race.Extras)
            {
                if (extraPair.Key == RaceExtraSlot.Ears) continue; // Handled above.

                RaceExtraDefinition extra = extraPair.Value;
                if (extra == null || extra.Source == null) continue;
                Transform parent;
                if (!_liveBones.TryGetValue(extra.ParentBonePath ?? string.Empty, out parent) || parent == null) continue;
                GameObject instance = UnityEngine.Object.Instantiate(extra.Source);
                instance.name = string.Format("PELVITIX_{0}_{1}", race.Id, extra.Slot);
                instance.transform.SetParent(parent, false);
                instance.transform.localPosition = extra.LocalPosition;
                instance.transform.localRotation = extra.LocalRotation;
                instance.transform.localScale = extra.LocalScale;
                instance.SetActive(true);
                _raceExtraInstances[extra.Slot] = instance;
            }
        }

        /// <summary>
        /// Previous ears are destroyed first. A missing parent bone logs once and builds nothing.
        /// The renderer array is cached for recoloring, and the NaN reset makes the next recolor
        /// apply.
        /// </summary>
        private void CreateRaceEars(RaceDefinition race)
        {
            DestroyRaceEars();
            if (race == null) return;

            RaceExtraDefinition ears;
            if (!race.Extras.TryGetValue(RaceExtraSlot.Ears, out ears) || ears == null ||
                ears.Source == null)
            {
                return;
            }

            Transform parent;
            if (!_liveBones.TryGetValue(ears.ParentBonePath ?? string.Empty, out parent) ||
                parent == null)
            {
                Launch.LogWarningOnce(
                    "Runtime/BrivovelPlayerCustomization.cs:10",
                    $"BralaTor: Race '{race.Id}' ears could not find live parent bone '{ears.ParentBonePath}'.");
                return;
            }

            GameObject instance = UnityEngine.Object.Instantiate(ears.Source);
            instance.name = "PELVITIX_" + race.Id + "_Ears";
            instance.transform.SetParent(parent, false);
            instance.transform.localPosition = ears.LocalPosition;
            instance.transform.localRotation = ears.LocalRotation;
            instance.transform.localScale = ears.LocalScale;
            instance.SetActive(true);

            _raceEarsInstance = instance;
            _raceEarsRenderers = instance.GetComponentsInChildren<Renderer>(true) ?? new Renderer[0];
            _raceEarsRaceId = race.Id;
            _lastExtraSkinColor = new Vector3(float.NaN, float.NaN, float.NaN);

            // Fuling ears are rendered with the Custom/Creature shader.
            if (string.Equals(race.Id, "Fuling", StringComparison.OrdinalIgnoreCase))
            {
                PrepareFulingEarMaterials();
            }

            RefreshRaceExtraSkinColor(force: true);
        }

        /// <summary>
        /// Each ear material is replaced with a new Custom/Creature material, one per distinct
        /// source material. The main texture is copied with its tiling, _SkinBumpMap goes into
        /// _BumpMap along with bump scale and glossiness, and cutoff, metallic and emission are
        /// zeroed. These materials belong to this component and DestroyRaceEars destroys them.
        /// </summary>
        private void PrepareFulingEarMaterials()
        {
            Shader shader = ShaderReplacment.GetShaderByName("Custom/Creature");
            if (shader == null) shader = Shader.Find("Custom/Creature");
            if (shader == null)
            {
                Launch.LogWarningOnce(
                    "Runtime/BrivovelPlayerCustomization.cs:11",
                    "BralaTor: Fuling ear fix could not find Custom/Creature.");
                return;
            }

            var replacements = new Dictionary<Material, Material>();
            for (int i = 0; i < _raceEarsRenderers.Length; i++)
            {
                Renderer renderer = _raceEarsRenderers[i];
                if (renderer == null) continue;
                Material[] materials = renderer.sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    Material source = materials[m];
                    if (source == null) continue;

                    Material fixedMaterial;
                    if (!replacements.TryGetValue(source, out fixedMaterial))
                    {
                        fixedMaterial = new Material(shader);
                        fixedMaterial.name = source.name + "_PELVITIX_FulingEars";
                        fixedMaterial.enableInstancing = false;

                        if (source.HasProperty(MainTexId))
                        {
                            fixedMaterial.SetTexture(MainTexId, source.GetTexture(MainTexId));
                            fixedMaterial.SetTextureScale("_MainTex", source.GetTextureScale("_MainTex"));
                            fixedMaterial.SetTextureOffset("_MainTex", source.GetTextureOffset("_MainTex"));
                        }
                        if (source.HasProperty("_SkinBumpMap") && fixedMaterial.HasProperty("_BumpMap"))
                        {
                            fixedMaterial.SetTexture("_BumpMap", source.GetTexture("_SkinBumpMap"));
                            fixedMaterial.SetTextureScale("_BumpMap", source.GetTextureScale("_SkinBumpMap"));
                            fixedMaterial.SetTextureOffset("_BumpMap", source.GetTextureOffset("_SkinBumpMap"));
                        }
                        if (source.HasProperty("_BumpScale") && fixedMaterial.HasProperty("_BumpScale"))
                        {
                            fixedMaterial.SetFloat("_BumpScale", source.GetFloat("_BumpScale"));
                        }
                        if (source.HasProperty("_Glossiness") && fixedMaterial.HasProperty("_Glossiness"))
                        {
                            fixedMaterial.SetFloat("_Glossiness", source.GetFloat("_Glossiness"));
                        }
                        if (fixedMaterial.HasProperty("_Cutoff")) fixedMaterial.SetFloat("_Cutoff", 0f);
                        if (fixedMaterial.HasProperty("_Metallic")) fixedMaterial.SetFloat("_Metallic", 0f);
                        if (fixedMaterial.HasProperty("_EmissionColor")) fixedMaterial.SetColor("_EmissionColor", Color.black);

                        // Seed the color slot with white before the skin color is applied.
                        fixedMaterial.SetColor(EarColorId, Color.white);
                        replacements.Add(source, fixedMaterial);
                        _fulingEarMaterials.Add(fixedMaterial);
                    }
                    materials[m] = fixedMaterial;
                }
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back.
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// This also destroys the replacement ear materials created by PrepareFulingEarMaterials
        /// and resets the cached ear color.
        /// </summary>
        private void DestroyRaceEars()
        {
            if (_raceEarsInstance != null)
            {
                // Detach immediately; Destroy is deferred to the end of the frame.
                _raceEarsInstance.SetActive(false);
                _raceEarsInstance.transform.SetParent(null, false);
                Destroy(_raceEarsInstance);
            }
            for (int i = 0; i < _fulingEarMaterials.Count; i++)
            {
                if (_fulingEarMaterials[i] != null) Destroy(_fulingEarMaterials[i]);
            }
            _fulingEarMaterials.Clear();
            _raceEarsInstance = null;
            _raceEarsRenderers = new Renderer[0];
            _raceEarsRaceId = "Human";
            _lastExtraSkinColor = new Vector3(float.NaN, float.NaN, float.NaN);
        }

        /// <summary>
        /// Extras are deactivated and detached before the deferred Destroy, so they vanish from the
        /// skeleton at once.
        /// </summary>
        private void ClearRaceExtras()
        {
            DestroyRaceEars();

            foreach (KeyValuePair<RaceExtraSlot, GameObject> extraPair in _raceExtraInstances)
            {
                if (extraPair.Value == null) continue;
                extraPair.Value.SetActive(false);
                extraPair.Value.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(extraPair.Value);
            }
            _raceExtraInstances.Clear();
            _activeRaceExtrasRaceId = "Human";
        }

        /// <summary>
        /// "eyes_bal" is looked up in ObjectDB the first time; Launch.eyesObject is preferred
        /// whenever it is set. A new instance is attached to the helmet socket only when none
        /// exists yet.
        /// </summary>
        private void EnsureEyes()
        {
            if (CompatibilityManager.YieldStructuralAppearance) return;
            if (eyesItemHash == 0 && ObjectDB.instance != null)
            {
                eyesObject = ObjectDB.instance.GetItemPrefab("eyes_bal");
                eyesItemHash = eyesObject != null ? eyesObject.GetHashCode() : 0;
            }

            if (Launch.eyesObject != null) eyesObject = Launch.eyesObject;
            if (_eyesInstanced == null && eyesObject != null)
            {
                _eyesInstanced = Launch.AttachItem(eyesObject, -1, _visEquipment.m_helmet, _visEquipment, true, false);
            }
        }

        private void BindEyesRenderer(SkinnedMeshRenderer eyesRenderer)
        {
            SkinnedMeshRenderer body = _visEquipment.m_bodyModel;
            if (body == null || eyesRenderer == null) return;
            eyesRenderer.sharedMesh = body.sharedMesh;
            eyesRenderer.rootBone = body.rootBone;
            eyesRenderer.bones = body.bones;
        }

        /// <summary>
        /// In Unity, Renderer.material returns this renderer's own material instance, so only these
        /// eyes change color. Base and emission color both take the eye color.
        /// </summary>
        private void ApplyColorToInstancedEyes(Color color)
        {
            if (CompatibilityManager.YieldStructuralAppearance) return;
            if (_eyesInstanced == null) return;
            Renderer[] renderers = _eyesInstanced.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Material material = renderers[i].material;
                if (material.HasProperty("_Color")) material.SetColor("_Color", color);
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", color);
            }
        }

        /// <summary>
        /// The local authority reads m_customData. Remote copies prefer the ZDO string and fall
        /// back to m_customData when it is empty.
        /// </summary>
        private string GetRaceFromPlayerData()
        {
            if (!Launch.CustomRacesEnabled || _player == null) return "Human";
            if (IsLocalAuthority()) return GetRaceFromPlayerCustomData(_player);
            string remote = GetZdoString(RaceManager.RaceZdoKey);
            return !string.IsNullOrEmpty(remote) ? RaceManager.NormalizeRaceId(remote) : GetRaceFromPlayerCustomData(_player);
        }

        private PelvitixBodyType GetBodyTypeFromPlayerData()
        {
            if (_player == null) return PelvitixBodyType.Male;
            if (IsLocalAuthority()) return GetBodyTypeFromPlayerCustomData(_player);
            string remote = GetZdoString(BodyTypeManager.BodyZdoKey);
            return !string.IsNullOrEmpty(remote)
                ? BodyTypeManager.Normalize(remote, _player.GetPlayerModel())
                : GetBodyTypeFromPlayerCustomData(_player);
        }

        private string GetTattooFromPlayerData()
        {
            if (_player == null) return "None";
            if (IsLocalAuthority()) return GetTattooFromPlayerCustomData(_player);
            string remote = GetZdoString(TattooManager.TattooZdoKey);
            return !string.IsNullOrEmpty(remote) ? TattooManager.NormalizeId(remote) : GetTattooFromPlayerCustomData(_player);
        }

        /// <summary>
        /// An unparsable ZDO height also falls back to the custom-data height.
        /// </summary>
        private float GetHeightFromPlayerData()
        {
            if (_player == null) return 0f;
            if (IsLocalAuthority()) return GetHeightFromPlayerCustomData(_player);
            string remote = GetZdoString(HeightZdoKey);
            return !string.IsNullOrEmpty(remote) ? ParseFloat(remote, GetHeightFromPlayerCustomData(_player)) : GetHeightFromPlayerCustomData(_player);
        }

        /// <summary>
        /// An empty or malformed ZDO eye string falls back to the three custom-data fields.
        /// </summary>
        private Vector3 GetEyeColorFromPlayerData()
        {
            if (_player == null) return Vector3.one;
            if (IsLocalAuthority()) return GetEyeColorFromPlayerCustomData(_player);
            string remote = GetZdoString(EyeZdoKey);
            Vector3 parsed;
            return TryParseVector3(remote, out parsed) ? parsed : GetEyeColorFromPlayerCustomData(_player);
        }

        /// <summary>
        /// This is true when there is no ZNetView, when this client owns it, or when this is the
        /// local player, even if ownership lies elsewhere.
        /// </summary>
        private bool IsLocalAuthority()
        {
            return _player != null && ((netView == null || netView.IsOwner()) || _player == Player.m_localPlayer);
        }

        /// <summary>
        /// An empty string stands for a missing view, missing ZDO or missing key, and every caller
        /// treats empty as absent.
        /// </summary>
        private string GetZdoString(int key)
        {
            if (netView == null) return string.Empty;
            ZDO zdo = netView.GetZDO();
            return zdo != null ? zdo.GetString(key, string.Empty) : string.Empty;
        }

        /// <summary>
        /// A null value is stored as empty. It returns true only when a write actually happened; an
        /// equal string is not rewritten.
        /// </summary>
        private bool SetOwnedZdoStringIfChanged(int key, string value)
        {
            if (netView == null || !netView.IsOwner()) return false;
            ZDO zdo = netView.GetZDO();
            if (zdo == null) return false;

            string stored = value ?? string.Empty;
            string current = zdo.GetString(key, string.Empty);

            // No change means no write.
            if (string.Equals(current, stored, StringComparison.Ordinal)) return false;

            zdo.Set(key, stored);
            return true;
        }

        private void SetOwnedZdoString(int key, string value)
        {
            SetOwnedZdoStringIfChanged(key, value);
        }

        /// <summary>
        /// Values use the invariant culture; for example, (1, 0.5, 0.25) gives "1|0.5|0.25".
        /// TryParseVector3 reads this format back.
        /// </summary>
        private static string SerializeVector3(Vector3 value)
        {
            return value.x.ToString(CultureInfo.InvariantCulture) + "|" +
                   value.y.ToString(CultureInfo.InvariantCulture) + "|" +
                   value.z.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Exactly three parts are required, each parsed with the invariant culture. On any failure
        /// the output is Vector3.one and the result is false.
        /// </summary>
        private static bool TryParseVector3(string value, out Vector3 result)
        {
            result = Vector3.one;
            if (string.IsNullOrEmpty(value)) return false;
            string[] parts = value.Split('|');
            if (parts.Length != 3) return false;
            float x;
            float y;
            float z;
            if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                return false;
            }
            result = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// The invariant culture is tried first, then the current culture. For example, "1,5" fails
        /// the invariant parse and parses as 1.5 on the second attempt under a culture that uses a
        /// decimal comma.
        /// </summary>
        private static float ParseFloat(string value, float fallback)
        {
            if (string.IsNullOrEmpty(value)) return fallback;
            float parsed;
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return parsed;
            if (float.TryParse(value, out parsed)) return parsed;
            return fallback;
        }

        /// <summary>
        /// Each axis uses Mathf.Approximately, so NaN on either side never counts as equal.
        /// </summary>
        private static bool Approximately(Vector3 a, Vector3 b)
        {
            return Mathf.Approximately(a.x, b.x) &&
                   Mathf.Approximately(a.y, b.y) &&
                   Mathf.Approximately(a.z, b.z);
        }

        /// <summary>
        /// FollowParent is the bone the socket tracks, the same as OriginalParent at capture. The
        /// Original fields restore the socket. The Baseline fields are the Human-time offset,
        /// rotation and world scale relative to that bone. IsolatedLocalScale is the last scale
        /// computed under the isolation root.
        /// </summary>
        private sealed class AttachmentSocketState
        {
            public string FieldName;
            public Transform Socket;
            public Transform FollowParent;
            public Transform OriginalParent;
            public Vector3 OriginalLocalPosition;
            public Quaternion OriginalLocalRotation;
            public Vector3 OriginalLocalScale;
            public string SkeletonPath;
            public Vector3 BaselinePhysicalOffset;
            public Quaternion BaselineRelativeRotation;
            public Vector3 BaselineWorldScale;
            public Vector3 IsolatedLocalScale;
            public bool UseScaledHandOffset;
        }

        /// <summary>
        /// Hot marks a bone checked every frame. StableFrames counts consecutive matching frames up
        /// to the 120 that demote it.
        /// </summary>
        private sealed class GuardedBoneState
        {
            public Transform Transform;
            public Vector3 ExpectedScale;
            public string Path;
            public bool Hot;
            public int StableFrames;
        }

        /// <summary>
        /// BaseScale is the bone's scale without the overlay, and AppliedScale is the exact value
        /// written, so a foreign change can be detected.
        /// </summary>
        private sealed class ExternalMorphBoneState
        {
            public string Path;
            public Transform Transform;
            public Vector3 BaseScale;
            public Vector3 AppliedScale;
        }
    }
}
