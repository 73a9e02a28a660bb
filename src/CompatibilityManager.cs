/*
 * Detects which of a fixed set of other plug-ins are loaded, caches the result in static flags,
 * and logs version and Harmony patch-overlap findings at startup. Initialize does the detection
 * once, starts the mounted and bow bridges only while no external race GUID is loaded, and then
 * walks KnownMods to compare each loaded version with its minimum. After that it audits which
 * Harmony owners patch the appearance methods. Other code reads the cached flags and the
 * properties built from them, so all of them stay false until Initialize has run. Patch owners are
 * gathered from the prefixes, postfixes, transpilers and finalizers of each resolved method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PlayerColors
{
    /// <summary>
    /// Central compatibility registry and audit layer for known popular animation/combat/skill/race stacks.
    /// PELVITIX remains appearance/customization oriented. Animation, arrow and combat systems remain owned by their own mods.
    /// </summary>
    internal static class CompatibilityManager
    {
        /// <summary>
        /// Each GUID is used both as a key into Chainloader.PluginInfos and as a Harmony owner id
        /// in KnownHarmonyOwners.
        /// </summary>
        internal const string SkillsReworkedGuid = "M2Valheim.SkillsReworked";
        internal const string DualMasteryGuid = "brivovel.beldevio.BrivovelDualMastery";
        internal const string OdinHorseGuid = "Raelaziel.OdinHorse";
        internal const string BetterArcheryGuid = "ishid4.mods.betterarchery";
        internal const string WindstridesGuid = "windstride.bowanimations";
        internal const string ExtraSkillsGuid = "brivovel.beldevio.BrivovelExtraSkills";
        internal const string ValheimEnforcerGuid = "MidnightsFX.ValheimEnforcer";
        internal const string RacesOfValheimGuid = "com.nandor.racesofvalheim";
        internal const string LinejaeserasRaceGuid = "Azathoth.LinejaeserasRace";

        /// <summary>
        /// Each entry pairs a GUID with a display name, a minimum version parsed into
        /// System.Version, and a flag saying whether it counts toward the animation-related total
        /// in Initialize. Four entries are marked true.
        /// </summary>
        private static readonly KnownMod[] KnownMods = new KnownMod[]
        {
            new KnownMod(SkillsReworkedGuid, "SkillsReworked", "2.0.2", false),
            new KnownMod(DualMasteryGuid, "BrivovelDualMastery", "0.2.9", true),
            new KnownMod(OdinHorseGuid, "OdinHorse", "1.7.9", true),
            new KnownMod(BetterArcheryGuid, "BetterArchery", "2.0.2", true),
            new KnownMod(WindstridesGuid, "WindstridesBowAnimations", "1.1.1", true),
            new KnownMod(ExtraSkillsGuid, "BrivovelExtraSkills", "0.3.0", false),
            new KnownMod(ValheimEnforcerGuid, "ValheimEnforcer", "0.33.0", false),
            new KnownMod(RacesOfValheimGuid, "RacesOfValheim", "1.5.5", false),
            new KnownMod(LinejaeserasRaceGuid, "LinejaeserasRace", "1.0.6", false)
        };

        /// <summary>
        /// Guards Initialize so detection and bridge setup run once per process. Nothing here
        /// clears it, so a plug-in registered after the first call is never picked up.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// True only when the OdinHorse GUID is loaded and neither external race GUID is. It is set
        /// once in Initialize.
        /// </summary>
        private static bool _requiresAnimationSafeRacePass;
        private static bool _windstridesLoaded;
        private static bool _odinHorseLoaded;
        private static bool _valheimEnforcerLoaded;
        private static bool _racesOfValheimLoaded;
        private static bool _linejaeserasRaceLoaded;

        internal static bool RequiresAnimationSafeRacePass { get { return _requiresAnimationSafeRacePass; } }
        internal static bool WindstridesLoaded { get { return _windstridesLoaded; } }
        internal static bool OdinHorseLoaded { get { return _odinHorseLoaded; } }
        internal static bool ValheimEnforcerLoaded { get { return _valheimEnforcerLoaded; } }
        internal static bool RacesOfValheimLoaded { get { return _racesOfValheimLoaded; } }
        internal static bool LinejaeserasRaceLoaded { get { return _linejaeserasRaceLoaded; } }
        /// <summary>
        /// These four properties all reduce to the same test: is either external race GUID loaded.
        /// When it is true, Initialize skips both bridges and the animation-boundary message.
        /// </summary>
        internal static bool YieldStructuralAppearance { get { return _racesOfValheimLoaded || _linejaeserasRaceLoaded; } }
        internal static bool UseExternalRaceMorphologyOverlay { get { return _racesOfValheimLoaded || _linejaeserasRaceLoaded; } }
        internal static bool UseExternalRaceHeightOverlay { get { return _racesOfValheimLoaded || _linejaeserasRaceLoaded; } }
        internal static bool AllowExternalRaceBodyTypeEditing { get { return _racesOfValheimLoaded || _linejaeserasRaceLoaded; } }
        internal static string ExternalRaceOwnerDescription
        {
            get
            {
                // The combined case is tested first so that two loaded race owners are reported
                // together instead of only the first match.
                if (_racesOfValheimLoaded && _linejaeserasRaceLoaded)
                    return "RacesOfValheim + LinejaeserasRace";
                if (_racesOfValheimLoaded)
                    return "RacesOfValheim";
                if (_linejaeserasRaceLoaded)
                    return "LinejaeserasRace";
                return "none";
            }
        }
        internal static bool OdinHorseWindstridesCombined { get { return _odinHorseLoaded && _windstridesLoaded; } }

        /// <summary>
        /// A null or empty GUID returns false before the dictionary lookup, which would throw on a
        /// null key.
        /// </summary>
        internal static bool IsLoaded(string pluginGuid)
        {
            return !string.IsNullOrEmpty(pluginGuid) && Chainloader.PluginInfos.ContainsKey(pluginGuid);
        }

        /// <summary>
        /// The named type in a loaded plug-in's own assembly, or null when the plug-in has no
        /// instance or no such type.
        /// </summary>
        internal static Type FindPluginType(string pluginGuid, string typeName)
        {
            // The type is looked up in the assembly of the running plug-in instance, so the search
            // is limited to that plug-in. GetType with throwOnError false returns null for an
            // unknown name instead of throwing.
            PluginInfo info;
            return Chainloader.PluginInfos.TryGetValue(pluginGuid, out info) && info != null && info.Instance != null
                ? info.Instance.GetType().Assembly.GetType(typeName, false) : null;
        }

        internal static void Initialize()
        {
            // The flag is set before any work is done, so a second call returns at once even if
            // the first call threw partway through.
            if (_initialized)
                return;
            _initialized = true;

            // Only these five GUIDs are cached as flags. The other known mods are queried directly
            // where they are needed.
            _windstridesLoaded = IsLoaded(WindstridesGuid);
            _odinHorseLoaded = IsLoaded(OdinHorseGuid);
            _valheimEnforcerLoaded = IsLoaded(ValheimEnforcerGuid);
            _racesOfValheimLoaded = IsLoaded(RacesOfValheimGuid);
            _linejaeserasRaceLoaded = IsLoaded(LinejaeserasRaceGuid);

            // Worked case: with OdinHorse loaded and neither race GUID loaded, this is true. Add
            // either race GUID and it becomes false, so the mounted pass and its bridge stay off.
            _requiresAnimationSafeRacePass = _odinHorseLoaded && !YieldStructuralAppearance;

            // This must follow the flag assignments above, because YieldStructuralAppearance reads
            // them.
            if (_odinHorseLoaded && !YieldStructuralAppearance)
                OdinHorseCompatibilityBridge.Initialize();

            if (_windstridesLoaded && !YieldStructuralAppearance)
                WindstridesCompatibilityBridge.Install();

            int detectedCount = 0;
            int animationRelatedCount = 0;

            // The loop queries PluginInfos directly rather than the cached flags, so all nine
            // entries are checked, including those that have no flag.
            for (int i = 0; i < KnownMods.Length; i++)
            {
                KnownMod mod = KnownMods[i];
                if (!Chainloader.PluginInfos.ContainsKey(mod.Guid))
                    continue;

                detectedCount++;
                if (mod.AnimationRelated)
                    animationRelatedCount++;

                Version loaded;
                // A mod whose version cannot be read has already been counted as detected and, if
                // marked so, as animation-related. It then gets a warning and skips the baseline
                // comparison.
                if (!TryGetLoadedVersion(mod.Guid, out loaded))
                {
                    // The key combines a fixed prefix with the GUID, so each mod gets its own
                    // one-time warning.
                    Launch.LogWarningOnce("Compatibility/CompatibilityManager.cs:1" + mod.Guid,
                        "BralaTor: " + mod.Name + " is installed but its version could not be read. " +
                        string.Format("Minimum compatibility baseline is {0}; continuing without blocking load.", mod.MinimumVersion));
                    continue;
                }

                // Version.CompareTo treats a missing component as lower. For example, a loaded 1.7
                // against a 1.7.9 minimum compares negative and gets the below-baseline warning.
                if (loaded.CompareTo(mod.MinimumVersion) < 0)
                {
                    Launch.LogWarningOnce("Compatibility/CompatibilityManager.cs:2" + mod.Guid,
                        string.Format("{0}: {1} {2} is below the supported compatibility baseline ",
                        "BralaTor", mod.Name, loaded) +
                        string.Format("{0}. PELVITIX will not block loading, but this combination is not covered by the compatibility layer.", mod.MinimumVersion));
                    continue;
                }

                if (Launch.DebugDiagnosticsEnabled)
                    Debug.Log(string.Format("{0}: compatibility detected {1} {2} (minimum {3}, OK).", "BralaTor", mod.Name, loaded, mod.MinimumVersion));

                // Only versions strictly above the minimum reach this branch. An exact match logs
                // just the OK line above.
                if (Launch.DebugDiagnosticsEnabled && loaded.CompareTo(mod.MinimumVersion) > 0)
                {
                    if (Launch.DebugDiagnosticsEnabled)
                        Debug.Log(string.Format("{0}: {1} {2} is newer than the minimum compatibility baseline {3}; ", "BralaTor", mod.Name, loaded, mod.MinimumVersion) +
                            "runtime Harmony/animation diagnostics remain enabled, but the newer version is accepted.");
                }
            }

            // animationRelatedCount also includes mods whose version was unreadable or below the
            // baseline, because the count is taken before those checks.
            if (animationRelatedCount > 0 && !YieldStructuralAppearance)
            {
                if (Launch.DebugDiagnosticsEnabled)
                    Debug.Log(string.Format("{0}: animation compatibility boundary active for {1} known animation/equipment mod(s). ", "BralaTor", animationRelatedCount) +
                        "PELVITIX does not replace RuntimeAnimatorController; it only applies race/body visuals and post-refreshes its own attachments.");
            }

            if (_requiresAnimationSafeRacePass)
            {
                if (Launch.DebugDiagnosticsEnabled)
                    Debug.Log("BralaTor: OdinHorse mounted compatibility pass enabled. OdinHorse keeps animator/pose/equipment-variant ownership; while actually mounted, PELVITIX suppresses its ordinary visual writer and performs race-scale/socket maintenance once at the end of the frame.");

                // The check is against Version(1, 8, 0). A loaded version written as 1.8, with no
                // build part, compares lower and logs nothing here, while 1.8.0 or later logs.
                // Only logging depends on this.
                if (IsAtLeast(OdinHorseGuid, new Version(1, 8, 0)))
                {
                    if (Launch.DebugDiagnosticsEnabled)
                        Debug.Log("BralaTor: OdinHorse " + GetLoadedVersion(OdinHorseGuid) +
                            " uses the 1.8+ mounted equipment-visual path; PELVITIX defers socket refreshes from VisEquipment.UpdateEquipmentVisuals until the very-late mounted pass.");
                }
            }

            if (_windstridesLoaded && !YieldStructuralAppearance)
            {
                if (Launch.DebugDiagnosticsEnabled)
                    Debug.Log("BralaTor: Windstrides bow compatibility bridge enabled. PELVITIX brackets " +
                        "BowDrawDriver.ApplyPose, retargets Windstrides' Human spine reference to the live race rig, " +
                        "and temporarily restores vanilla hand-socket parenting while the external solver owns the pose.");
            }

            if (OdinHorseWindstridesCombined && !YieldStructuralAppearance)
            {
                if (Launch.DebugDiagnosticsEnabled)
                    Debug.Log("BralaTor: OdinHorse + Windstrides combined compatibility active. While actually mounted on an Odin Horse, PELVITIX suppresses Windstrides BowDrawDriver.ApplyPose at the solver boundary (including BeforeClothSimulation) so OdinHorse keeps exclusive mounted-bow ownership. After dismount, the normal PELVITIX Windstrides race-retarget bridge resumes automatically.");
            }

            if (_valheimEnforcerLoaded)
            {
                if (Launch.DebugDiagnosticsEnabled)
                    Debug.Log("BralaTor: ValheimEnforcer compatibility active. PELVITIX keeps using standard Player.m_customData, follows server-restored/cleared PELVITIX appearance keys on the local player, and republishes only the resulting visual ZDO state. Enforcer validation and server authority are not bypassed.");
            }

            if (YieldStructuralAppearance)
            {
                if (Launch.DebugDiagnosticsEnabled)
                    Debug.Log("BralaTor: coexistence mode active for " + ExternalRaceOwnerDescription + ". PELVITIX remains loaded and keeps Character Creation/Barber UI plus saved PELVITIX selections. The external mod owns race meshes/materials, eyes/tattoos/race extras, equipment adaptation and helmet rules. PELVITIX Race is reduced to an event-driven morphology-only bone overlay when the live rig is compatible; it does not create PELVITIX race extras or run a permanent bone guard. Hair/Skin RGB remain editable through PELVITIX with guards scoped only to the open customization UI; PELVITIX race stature + Height are multiplicative overlays over the live external scale, and Body Type is allowed as a one-shot best-effort PlayerModel change without a maintenance writer.");
            }

            // The stack check and the critical-method audit run whatever the diagnostics setting
            // is, because they can emit warnings. The full owner listing below runs only with
            // diagnostics on.
            ValidateKnownStacks();
            AuditPelvitixCriticalHarmonyOverlaps();

            if (Launch.DebugDiagnosticsEnabled)
            {
                Debug.Log(string.Format("{0}: compatibility audit complete; {1}/{2} known mod(s) detected.", "BralaTor", detectedCount, KnownMods.Length));
                AuditKnownAnimationPatchOwners();
            }
        }

        private static string GetLoadedVersion(string guid)
        {
            Version version;
            // Returns the text "unknown" for use in log messages when the version cannot be read.
            return TryGetLoadedVersion(guid, out version) ? version.ToString() : "unknown";
        }

        private static bool TryGetLoadedVersion(string guid, out Version version)
        {
            version = null;
            // Any exception during the lookup is caught and reported as false, so an unreadable
            // plug-in entry does not stop Initialize.
            try
            {
                if (!Chainloader.PluginInfos.ContainsKey(guid))
                    return false;

                PluginInfo info = Chainloader.PluginInfos[guid];
                if (info == null || info.Metadata == null || info.Metadata.Version == null)
                    return false;

                version = info.Metadata.Version;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An unreadable version returns false, so callers treat an unknown version the same as one
        /// below the minimum.
        /// </summary>
        private static bool IsAtLeast(string guid, Version minimum)
        {
            Version loaded;
            return TryGetLoadedVersion(guid, out loaded) && loaded.CompareTo(minimum) >= 0;
        }

        private static void ValidateKnownStacks()
        {
            bool hasDual = IsLoaded(DualMasteryGuid);
            bool hasBow = IsLoaded(BetterArcheryGuid) || IsLoaded(WindstridesGuid);
            bool hasOdin = IsLoaded(OdinHorseGuid);

            // Warns only when DualMastery is loaded together with a bow mod or the OdinHorse GUID,
            // and its version is below 0.2.9 or unreadable. For example, 0.2.8 with BetterArchery
            // warns, but 0.2.8 on its own does not.
            if (hasDual && (hasBow || hasOdin) && !IsAtLeast(DualMasteryGuid, new Version(0, 2, 9)))
            {
                Launch.LogWarningOnce("Compatibility/CompatibilityManager.cs:3",
                    "BralaTor: animation stack contains BrivovelDualMastery " + GetLoadedVersion(DualMasteryGuid) +
                    " below minimum 0.2.9. PELVITIX will still avoid animator ownership, but this older arbitration layer is outside the supported stack.");
            }

            // Skills stacks are intentionally passive; PELVITIX has no appearance-time skill write.
            if (Launch.DebugDiagnosticsEnabled && IsLoaded(SkillsReworkedGuid) && IsLoaded(ExtraSkillsGuid))
            {
                if (Launch.DebugDiagnosticsEnabled)
                    Debug.Log("BralaTor: SkillsReworked + BrivovelExtraSkills detected. No PELVITIX compatibility shim is required because PELVITIX does not patch Skills.RaiseSkill or skill persistence.");
            }
        }

        /// <summary>
        /// Unlike the list in AuditKnownAnimationPatchOwners, these methods produce warnings for
        /// unlisted patch owners even when diagnostics are off.
        /// </summary>
        private static void AuditPelvitixCriticalHarmonyOverlaps()
        {
            AuditCriticalMethod(typeof(VisEquipment), "UpdateBaseModel");
            AuditCriticalMethod(typeof(VisEquipment), "UpdateColors");
            AuditCriticalMethod(typeof(VisEquipment), "UpdateEquipmentVisuals");
            AuditCriticalMethod(typeof(PlayerCustomizaton), "SetPlayerModel");
            AuditCriticalMethod(typeof(PlayerCustomizaton), "OnEnable");
        }

        /// <summary>
        /// Called only with diagnostics on. It logs every owner, whether listed or not, and stays
        /// silent for methods that are unpatched or cannot be resolved.
        /// </summary>
        private static void AuditKnownAnimationPatchOwners()
        {
            AuditMethodForDiagnostics(typeof(VisEquipment), "AttachItem");
            AuditMethodForDiagnostics(typeof(VisEquipment), "SetWeaponTrails");
            AuditMethodForDiagnostics(typeof(Player), "Awake");
            AuditMethodForDiagnostics(typeof(Player), "Update");
            AuditMethodForDiagnostics(typeof(Player), "LateUpdate");
            AuditMethodForDiagnostics(typeof(Humanoid), "EquipItem");
            AuditMethodForDiagnostics(typeof(Humanoid), "UnequipItem");
            // Passing the argument types selects the overload that takes two bools instead of
            // matching by name alone.
            AuditMethodForDiagnostics(typeof(Humanoid), "HideHandItems", new Type[] { typeof(bool), typeof(bool) });
            AuditMethodForDiagnostics(typeof(Humanoid), "ShowHandItems", new Type[] { typeof(bool), typeof(bool) });
            AuditMethodForDiagnostics(typeof(Humanoid), "StartAttack");
            AuditMethodForDiagnostics(typeof(ZSyncAnimation), "SetTrigger");
            AuditMethodForDiagnostics(typeof(ZSyncAnimation), "RPC_SetTrigger");
        }

        private static void AuditCriticalMethod(Type type, string methodName, Type[] argumentTypes = null)
        {
            MethodBase method = ResolveMethod(type, methodName, argumentTypes);
            if (method == null)
            {
                // A method that cannot be resolved is warned about and skipped instead of
                // throwing.
                Launch.LogWarningOnce("Compatibility/CompatibilityManager.cs:4",
                    "BralaTor: compatibility audit could not resolve " + type.Name + "." + methodName + ".");
                return;
            }

            HashSet<string> owners = GetPatchOwners(method);
            foreach (string owner in owners)
            {
                // Owners listed in KnownHarmonyOwners are skipped. Each owner and method pair is
                // warned about once.
                if (string.IsNullOrEmpty(owner) || KnownHarmonyOwners.Contains(owner))
                    continue;
                Launch.LogWarningOnce("Compatibility/CompatibilityManager.cs:5" + owner + "/" + type.Name + "." + methodName,
                    "BralaTor: unknown Harmony owner '" + owner + "' also patches " + type.Name + "." + methodName + ". This is not automatically a conflict, but this method participates in PELVITIX appearance state and should be checked if visual issues occur.");
            }
        }

        private static void AuditMethodForDiagnostics(Type type, string methodName, Type[] argumentTypes = null)
        {
            MethodBase method = ResolveMethod(type, methodName, argumentTypes);
            if (method == null)
                return;

            HashSet<string> owners = GetPatchOwners(method);
            if (owners.Count == 0)
                return;

            if (Launch.DebugDiagnosticsEnabled)
                Debug.Log("BralaTor: Harmony owners on " + type.Name + "." + methodName + ": " + string.Join(", ", new List<string>(owners).ToArray()));
        }

        private static MethodBase ResolveMethod(Type type, string methodName, Type[] argumentTypes)
        {
            if (type == null || string.IsNullOrEmpty(methodName))
                return null;

            // With no argument types, AccessTools.Method matches by name only. The four-argument
            // form passes null for the generic arguments.
            if (argumentTypes == null)
                return AccessTools.Method(type, methodName);

            return AccessTools.Method(type, methodName, argumentTypes, null);
        }

        private static HashSet<string> GetPatchOwners(MethodBase method)
        {
            // An ordinal set, so an owner that adds several kinds of patch to one method appears
            // only once.
            HashSet<string> owners = new HashSet<string>(StringComparer.Ordinal);
            if (method == null)
                return owners;

            // Harmony.GetPatchInfo returns null for a method that has never been patched, which
            // leaves the set empty.
            Patches patches = Harmony.GetPatchInfo(method);
            if (patches == null)
                return owners;

            AddOwners(owners, patches.Prefixes);
            AddOwners(owners, patches.Postfixes);
            AddOwners(owners, patches.Transpilers);
            AddOwners(owners, patches.Finalizers);
            return owners;
        }

        private static void AddOwners(HashSet<string> owners, IEnumerable<Patch> patches)
        {
            if (patches == null)
                return;

            foreach (Patch patch in patches)
            {
                // Null patches and empty owner ids are skipped, so they never reach the audit
                // warnings.
                if (patch != null && !string.IsNullOrEmpty(patch.owner))
                    owners.Add(patch.owner);
            }
        }

        /// <summary>
        /// Read-only record that holds the data for one KnownMods entry.
        /// </summary>
        private sealed class KnownMod
        {
            internal readonly string Guid;
            internal readonly string Name;
            internal readonly Version MinimumVersion;
            internal readonly bool AnimationRelated;

            internal KnownMod(string guid, string name, string minimumVersion, bool animationRelated)
            {
                Guid = guid;
                Name = name;
                // The version string is parsed while KnownMods is statically initialized, so a
                // malformed value would make the class's type initializer throw.
                MinimumVersion = new Version(minimumVersion);
                AnimationRelated = animationRelated;
            }
        }

        /// <summary>
        /// Patch owners that the critical audit accepts without warning: one further fixed id plus
        /// each known GUID. Matching is exact and ordinal, so an owner id that differs only in
        /// letter case is still reported.
        /// </summary>
        private static readonly HashSet<string> KnownHarmonyOwners = new HashSet<string>(StringComparer.Ordinal)
        {
            "brivovel.beldevio.BralaTor",
            SkillsReworkedGuid,
            DualMasteryGuid,
            OdinHorseGuid,
            BetterArcheryGuid,
            WindstridesGuid,
            ExtraSkillsGuid,
            ValheimEnforcerGuid,
            RacesOfValheimGuid,
            LinejaeserasRaceGuid
        };
    }
}
