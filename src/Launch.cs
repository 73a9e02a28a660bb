/*
 * Adds race, body type, tattoo, height and exact RGB skin, hair and eye editing to character
 * creation and the barber, and lets an existing character be edited and saved back to its profile.
 * Awake loads settings and assets and applies the Harmony patches, and the ObjectDB and ZNetScene
 * patches then register the loaded content. The editor UI is cloned from the game's own widgets,
 * and its panels and sliders are cached in static fields for one customization owner at a time.
 * Slider changes go through SetEditor* methods that store an exact color per owner and player. The
 * SetHairColor and SetSkinColor prefixes re-impose that color while the session is active.
 */
using System;
using UnityEngine;
using HarmonyLib;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections;
using Object = UnityEngine.Object;
using System.Runtime.CompilerServices;
namespace PlayerColors
{
    /// <summary>
    /// BepInEx soft dependencies only order loading: this plugin loads after any of them that are
    /// installed, and still loads when none of them are.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("M2Valheim.SkillsReworked", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("brivovel.beldevio.BrivovelDualMastery", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Raelaziel.OdinHorse", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ishid4.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("windstride.bowanimations", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("brivovel.beldevio.BrivovelExtraSkills", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightsFX.ValheimEnforcer", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("seneaL.valheim.ui", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.nandor.racesofvalheim", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azathoth.LinejaeserasRace", BepInDependency.DependencyFlags.SoftDependency)]
    public class Launch : BaseUnityPlugin
    {
        /// <summary>
        /// One Harmony instance keyed by the plugin GUID. Awake patches through it, Start and
        /// Update pass it to SeneaLUiBridge.Install, and OnDestroy uses it to remove only the
        /// patches registered under this ID.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginGuid);
        // SeneaL.UI may load before or after this plugin. Probe briefly after
        // startup, but stop once it is installed.
        private float _nextSeneaLInstallProbe;
        /// <summary>
        /// Update retries the install every 2 seconds of unscaled time while this count stays above
        /// zero. With 30 retries, probing ends about a minute after the first frame, in addition to
        /// the single attempt made in Start.
        /// </summary>
        private int _remainingSeneaLInstallProbes = 30;

        public static JsonLoader jsonLoader = new JsonLoader();
        /// <summary>
        /// Shared loaders. Awake fills modResourceLoader, and the ObjectDB and ZNetScene patches
        /// later read its itemPrefabs, statusEffects and recipes lists.
        /// </summary>
        public static ModResourceLoader modResourceLoader = new ModResourceLoader();
        public static DatabaseAddMethods databaseAddMethods = new DatabaseAddMethods();
        /// <summary>
        /// Set by createPrefabContainer. RootObject survives scene loads, and PrefabContainer, its
        /// inactive child, holds the clones made by cloneMe.
        /// </summary>
        public static GameObject RootObject;
        public static GameObject PrefabContainer;
        public const string PluginGuid = "brivovel.beldevio.BralaTor";
        public const string PluginName = "BralaTor";
        public const string PluginVersion = "2.0.25";
        public static string projectName = "BralaTor";
        /// <summary>
        /// Assigned in Awake and cleared in OnDestroy. The properties below read it, so they still
        /// answer while it is null.
        /// </summary>
        internal static RaceCustomizationConfig Settings;
        /// <summary>
        /// A missing Settings object counts as enabled, so the race and tattoo features are on
        /// before Awake runs and after OnDestroy.
        /// </summary>
        public static bool CustomRacesEnabled => Settings == null || Settings.EnableCustomRaces.Value;
        public static bool TattoosEnabled => Settings == null || Settings.EnableTattoos.Value;
        /// <summary>
        /// Set by the ZNetScene patch the first time it runs, so the shader pass in that patch
        /// happens at most once per process.
        /// </summary>
        public static bool materialFixApplied = false;
        public static bool editedBarber = false;
        public static float myR = 99;
        public static float myG = 99;
        public static float myB = 99;

        /// <summary>
        /// Instance ID of the barber root whose base positions and scales are recorded.
        /// EnsureBarberLayoutRoot clears both dictionaries when a different root arrives.
        /// </summary>
        private static int _barberLayoutRootInstanceId = int.MinValue;
        private static readonly Dictionary<int, Vector2> BarberLayoutBasePositions =
            new Dictionary<int, Vector2>();
        private static readonly Dictionary<int, Vector3> BarberLayoutBaseScales =
            new Dictionary<int, Vector3>();
        /// <summary>
        /// Exact RGB value stored for one customization owner. PlayerInstanceId ties it to the
        /// player it was taken from, and TryGetExactRgbState rejects it for any other player.
        /// </summary>
        private struct ExactRgbState
        {
            public int PlayerInstanceId;
            public Vector3 Color;
            public bool Valid;
        }

        /// <summary>
        /// Keyed by PlayerCustomizaton instance ID. These are the values the SetSkinColor and
        /// SetHairColor prefixes force while a session is active; ReleaseCustomizationSession and
        /// OnDestroy remove them.
        /// </summary>
        private static readonly Dictionary<int, ExactRgbState> ExactSkinRgbStates =
            new Dictionary<int, ExactRgbState>();
        private static readonly Dictionary<int, ExactRgbState> ExactHairRgbStates =
            new Dictionary<int, ExactRgbState>();
        /// <summary>
        /// Colors captured by the OnEnable prefix before the vanilla OnEnable body runs, and read
        /// back by RestoreCapturedColorsAfterVanillaUi in the postfix.
        /// </summary>
        private static readonly Dictionary<int, Vector3> PreEnableSkinColors =
            new Dictionary<int, Vector3>();
        private static readonly Dictionary<int, Vector3> PreEnableHairColors =
            new Dictionary<int, Vector3>();
        public static bool tryToFind = true;
        /// <summary>
        /// Site keys that LogWarningOnce has already logged.
        /// </summary>
        private static readonly HashSet<string> ReportedWarningSites =
            new HashSet<string>();
        /// <summary>
        /// False while Settings or its entry is null, unlike the race and tattoo switches, which
        /// default to true.
        /// </summary>
        public static bool DebugDiagnosticsEnabled =>
            Settings != null && Settings.EnableDebugDiagnostics != null && Settings.EnableDebugDiagnostics.Value;

        public static bool isDebug => DebugDiagnosticsEnabled;

        /// <summary>
        /// Logs the first warning for each site key. With debug diagnostics on, every call logs,
        /// and because the Add call is then short-circuited, such sites are not marked as reported.
        /// Example: two calls with the same site and diagnostics off produce one log line.
        /// </summary>
        internal static void LogWarningOnce(string site, string message)
        {
            if (DebugDiagnosticsEnabled || ReportedWarningSites.Add(site))
                Debug.LogWarning(message);
        }

        public static bool disableTutorials;
        public static bool newHardcorePlayer;
        public static bool skipIntro;

        /// <summary>
        /// Set by the FejdStartup Awake patch. RefreshLabels relocalizes the two texts, and
        /// StartCharacterEdit and the save and cancel paths show or hide title.
        /// </summary>
        public static Transform title;
        public static GameObject eyesObject;
        public static TMP_Text editButtonText;
        public static TMP_Text editTitle;
        private const string EyesPrefabName = "eyes_bal";
        /// <summary>
        /// Nesting depth of open BarberPopulationScope objects. BarberUiIsPopulating is true while
        /// it is above zero.
        /// </summary>
        private static int _barberPopulationDepth;
        /// <summary>
        /// These latches limit barber capture and build errors to one log each. A later successful
        /// build resets the build latch.
        /// </summary>
        private static bool _barberCaptureWarningLogged;
        private static bool _barberBuildWarningLogged;
        public static int eyesItemHash = 0;
        public static Dictionary<string, Vector3> eyeColors = new Dictionary<string, Vector3>();
        /// <summary>
        /// Instance ID of the CusomizationPanel that EditExistingPanel has already shifted, so its
        /// additive offsets run once per panel instance.
        /// </summary>
        private static int _lastCreationLayoutRootId = int.MinValue;
        /// <summary>
        /// Order of the character-creation stack, top to bottom. LayoutSharedCustomizationStack
        /// pairs entry i with gap i, so the names and gaps must stay at nine entries each, in the
        /// same order.
        /// </summary>
        private static readonly string[] CharacterFeatureNames = {
            "BrivovelRacePanel", "BrivovelBodyTypePanel", "HeightGroup",
            "SkinColorGroup", "HairPanel", "BeardPanel", "HairColorGroup",
            "BrivovelTattooPanel", "EyeColorGroup"
        };
        /// <summary>
        /// Barber counterpart of the list above, using the barber panel names for race, body type
        /// and tattoo.
        /// </summary>
        private static readonly string[] BarberFeatureNames = {
            "BrivovelRacePanelBarber", "BrivovelBodyTypePanelBarber", "HeightGroup",
            "SkinColorGroup", "HairPanel", "BeardPanel", "HairColorGroup",
            "BrivovelTattooPanelBarber", "EyeColorGroup"
        };

        /// <summary>
        /// Looks up the eyes item prefab once ObjectDB exists and caches it along with its hash
        /// code. After the first success later calls return at once; while ObjectDB is absent or
        /// the prefab is missing, each call tries again.
        /// </summary>
        private static void EnsureEyesPrefab()
        {
            if (eyesObject != null)
                return;
            if (ObjectDB.instance == null)
                return;

            eyesObject = ObjectDB.instance.GetItemPrefab(EyesPrefabName);
            if (eyesObject != null)
                eyesItemHash = eyesObject.GetHashCode();
        }

        /// <summary>
        /// Runs after ObjectDB.CopyOtherDB. It re-adds the mod's items, reruns the shader
        /// replacement and rebinds the custom hair and beard materials; status effects and recipes
        /// are added only by the Awake patch.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        public static class ObjectDB_CopyOtherDB_Patch
        {
            public static void Postfix()
            {
                if (!Launch.IsObjectDBValid())
                    return;

                Launch.databaseAddMethods.AddItems(Launch.modResourceLoader.itemPrefabs);
                ShaderReplacment.runMaterialFix();
                Launch.FixCustomHairAndBeardMaterials();
            }
        }

        /// <summary>
        /// Runs after ObjectDB.Awake. It registers items, status effects and recipes only once the
        /// database has real content, then rebinds the custom hair and beard materials to the
        /// vanilla PlayerHair material.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        public static class ObjectDB_Awake_Patch
        {
            public static void Postfix()
            {
                if (!Launch.IsObjectDBValid())
                    return;

                Launch.databaseAddMethods.AddItems(Launch.modResourceLoader.itemPrefabs);
                Launch.databaseAddMethods.AddStatuseffects(Launch.modResourceLoader.statusEffects);
                Launch.databaseAddMethods.AddRecipes(Launch.modResourceLoader.recipes);
                Launch.FixCustomHairAndBeardMaterials();
            }
        }

        /// <summary>
        /// Runs before the original ZNetScene.Awake body. Mod prefabs are added to the scene first,
        /// then the Player prefab gets the slim model and the customization component.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        public static class ZNetScene_Awake_Patch
        {
            public static bool hasSpawned;

            public static void Prefix(ZNetScene __instance)
            {
                if (__instance == null)
                {
                    Launch.LogWarningOnce("Core/Launch.cs:1", Launch.projectName + ": No ZnetScene found");
                    return;
                }

                Launch.modResourceLoader.AddPrefabsToZnetScene(__instance);

                // Linear search of the prefab list by name. When no Player prefab is present the
                // component setup is skipped and only the shader pass below runs.
                GameObject player = __instance.m_prefabs.Find(x => x.name == "Player");
                if (player != null)
                {
                    var vis = player.GetComponent<VisEquipment>();
                    // The slim model is added only while
                    // CompatibilityManager.YieldStructuralAppearance is off.
                    if (!CompatibilityManager.YieldStructuralAppearance && vis != null)
                        BodyTypeManager.EnsureSlimModel(vis);
                    var brivovel = player.GetComponent<BrivovelPlayerCustomization>();
                    // Guard so a repeated Awake does not add a second component to the prefab.
                    if (brivovel == null)
                        player.AddComponent<BrivovelPlayerCustomization>();
                }

                // Launch.materialFixApplied makes the material pass run once per process. A dedicated
                // server skips the pass but still sets the flag, so it is not retried.
                if (Launch.materialFixApplied)
                    return;

                if (new ZNet().IsDedicated())
                {
                    Launch.materialFixApplied = true;
                    return;
                }

                ShaderReplacment.runMaterialFix();
                Launch.materialFixApplied = true;
            }
        }

        /// <summary>
        /// After the base model is rebuilt, re-attaches the eyes and redraws the tattoo. Under the
        /// external morphology overlay it calls OnExternalRaceVisualsChanged instead. HarmonyAfter
        /// runs this postfix after the listed plugins' postfixes.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateBaseModel")]
        [HarmonyAfter(
            "brivovel.beldevio.BrivovelDualMastery",
            "ishid4.mods.betterarchery",
            "windstride.bowanimations",
            "Raelaziel.OdinHorse",
            "com.nandor.racesofvalheim",
            "Azathoth.LinejaeserasRace")]
        public static class VisEquipment_UpdateBaseModel_PELVITIX_Patch
        {
            public static void Postfix(VisEquipment __instance)
            {
                if (__instance == null)
                    return;

                // The component may sit on the VisEquipment object or on one of its parents, so
                // both are checked.
                var brivovel = __instance.GetComponent<BrivovelPlayerCustomization>();
                if (brivovel == null)
                    brivovel = __instance.GetComponentInParent<BrivovelPlayerCustomization>();
                if (brivovel == null)
                    return;

                if (CompatibilityManager.UseExternalRaceMorphologyOverlay)
                {
                    brivovel.OnExternalRaceVisualsChanged();
                    return;
                }

                brivovel.RefreshEyesBinding();
                brivovel.RefreshTattoo(true);
            }
        }

        /// <summary>
        /// Only acts under the external morphology overlay. Priority.Last and HarmonyAfter put it
        /// after the other postfixes, so it reacts to their final visuals.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
        [HarmonyAfter("com.nandor.racesofvalheim", "Azathoth.LinejaeserasRace")]
        public static class VisEquipment_UpdateVisuals_PELVITIX_ExternalMorph_Patch
        {
            [HarmonyPriority(Priority.Last)]
            public static void Postfix(VisEquipment __instance)
            {
                if (!CompatibilityManager.UseExternalRaceMorphologyOverlay ||
                    __instance == null)
                    return;

                var brivovel = __instance.GetComponent<BrivovelPlayerCustomization>();
                if (brivovel == null)
                    brivovel = __instance.GetComponentInParent<BrivovelPlayerCustomization>();
                if (brivovel == null)
                    return;

                brivovel.OnExternalRaceVisualsChanged();
            }
        }

        /// <summary>
        /// After the base colors update, reapplies the race-specific skin color with false as its
        /// argument and redraws the tattoo, so both follow the new base colors.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateColors")]
        [HarmonyAfter(
            "brivovel.beldevio.BrivovelDualMastery",
            "ishid4.mods.betterarchery",
            "windstride.bowanimations",
            "Raelaziel.OdinHorse")]
        public static class VisEquipment_UpdateColors_PELVITIX_Patch
        {
            public static void Postfix(VisEquipment __instance)
            {
                if (__instance == null)
                    return;

                var brivovel = __instance.GetComponent<BrivovelPlayerCustomization>();
                if (brivovel == null)
                    brivovel = __instance.GetComponentInParent<BrivovelPlayerCustomization>();
                if (brivovel == null)
                    return;

                brivovel.RefreshRaceExtraSkinColor(false);
                brivovel.RefreshTattoo(true);
            }
        }

        /// <summary>
        /// Tells the customization component each time the equipment visuals are rebuilt.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        [HarmonyAfter(
            "brivovel.beldevio.BrivovelDualMastery",
            "ishid4.mods.betterarchery",
            "windstride.bowanimations",
            "Raelaziel.OdinHorse")]
        public static class VisEquipment_UpdateEquipmentVisuals_PELVITIX_Patch
        {
            public static void Postfix(VisEquipment __instance)
            {
                if (__instance == null)
                    return;

                var brivovel = __instance.GetComponent<BrivovelPlayerCustomization>();
                if (brivovel == null)
                    brivovel = __instance.GetComponentInParent<BrivovelPlayerCustomization>();
                if (brivovel != null)
                    brivovel.OnEquipmentVisualsChanged();
            }
        }


        /// <summary>
        /// After the start menu GUI is set up, loads the translation table for the selected
        /// language and relabels every registered text.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "SetupGui")]
        class FejdStartup_SetupGUI
        {
            static void Postfix()
            {
                string startupLang = Localization.instance.GetSelectedLanguage();
                Dictionary<string, string> startupTranslations = Launch.GetTranslations(startupLang);
                Launch.AddTranslations(startupTranslations);
                Launch.RefreshLabels();
            }
        }

        /// <summary>
        /// Priority.First plus Prefix put these word additions ahead of other patches and ahead of
        /// the original language setup, each time a language is applied.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Localization), "SetupLanguage")]
        class Translation_SetupLanguage
        {
            static void Prefix(Localization __instance, string language)
            {
                Dictionary<string, string> translations = Launch.GetTranslations(language);
                Launch.AddTranslations(translations, __instance);
                Launch.RefreshLabels();
            }
        }

        /// <summary>
        /// Same as the SetupLanguage hook, for LoadCSV, which also receives the language name.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Localization), "LoadCSV")]
        class Translation_LoadCSV
        {
            static void Prefix(Localization __instance, string language)
            {
                Dictionary<string, string> translations = Launch.GetTranslations(language);
                Launch.AddTranslations(translations, __instance);
                Launch.RefreshLabels();
            }
        }

        /// <summary>
        /// Tries the hashed-name dictionary first, then a linear search of m_prefabs by name.
        /// Returns null when neither finds the prefab.
        /// </summary>
        public static GameObject FindPrefabInZnet(string name, ZNetScene zNetScene)
        {
            GameObject prefab = null;
            zNetScene.m_namedPrefabs.TryGetValue(BrivovelHashCompat.StableHash(name), out prefab);

            if (prefab == null)
            {
                prefab = zNetScene.m_prefabs.Find(x => x.name == name);
            }
            return prefab;
        }

        /// <summary>
        /// Returns the English table unless another language has its own file; a missing file also
        /// falls back to English. Example: 'German' without a file yields the English table and
        /// logs only with debug diagnostics on.
        /// </summary>
        private static Dictionary<string, string> GetTranslations(string language)
        {
            Dictionary<string, string> translations = BrivovelTranslator.getLanguage("English");
            if (!string.Equals(language, "English", StringComparison.OrdinalIgnoreCase))
            {
                Dictionary<string, string> localized = BrivovelTranslator.getLanguage(language);
                if (localized != null)
                    translations = localized;
                else if (DebugDiagnosticsEnabled)
                    Debug.Log("BralaTor: Did not find translation file for '" + language + "', loading English");
            }
            return translations;
        }

        /// <summary>
        /// Registers the RaceUI, BodyTypeUI and TattooUI defaults and the skin-color word first,
        /// then the file's entries, so a file entry with the same key replaces a default. Without
        /// an explicit instance the global Localization.instance is used.
        /// </summary>
        private static void AddTranslations(Dictionary<string, string> translations, Localization localizationInstance = null)
        {
            RaceUI.AddDefaultLocalization(localizationInstance);
            BodyTypeUI.AddDefaultLocalization(localizationInstance);
            TattooUI.AddDefaultLocalization(localizationInstance);

            Localization localization = localizationInstance ?? Localization.instance;
            if (localization != null)
                localization.AddWord("pelvitix_skin_color", "Skin Color");

            // A null table keeps the defaults and logs once.
            if (translations == null)
            {
                LogWarningOnce("Core/Launch.cs:2", "BralaTor: No translation file found!");
                return;
            }

            foreach (KeyValuePair<string, string> pair in translations)
                localization.AddWord(pair.Key, pair.Value);
        }

        public static string ColorToString(Color color)
        {
            return string.Format("{0} {1} {2} {3}", color.r, color.g, color.b, color.a);
        }

        /// <summary>
        /// Clones the first direct child of itemPrefab that matches an accepted name, disables its
        /// colliders and mounts it. Accepted names are 'attach', plus 'attach_back' when backAttach
        /// is set or 'attach_skin' when it is not. Returns null when the prefab or a matching child
        /// is missing.
        /// </summary>
        public static GameObject AttachItem(GameObject itemPrefab, int variant, Transform joint, VisEquipment visEquipment, bool enableEquipEffects = true, bool backAttach = false)
        {
            if (itemPrefab == null)
            {
                if (DebugDiagnosticsEnabled)
                    Debug.Log("Optional appearance attachment prefab is unavailable.");
                return null;
            }

            GameObject attachSource = null;
            Transform equipOffset = itemPrefab.transform.Find("equipoffset");
            int childCount = itemPrefab.transform.childCount;
            for (int i = 0; i < childCount; i++)
            {
                Transform child = itemPrefab.transform.GetChild(i);
                // The first child that matches any accepted name wins, so child order decides
                // between 'attach' and the back or skin variant.
                if (backAttach && child.gameObject.name == "attach_back")
                {
                    attachSource = child.gameObject;
                    break;
                }

                if (child.gameObject.name == "attach" || (!backAttach && child.gameObject.name == "attach_skin"))
                {
                    attachSource = child.gameObject;
                    break;
                }
            }

            if (attachSource == null)
                return null;

            // The clone is activated whatever the state of its template on the prefab.
            GameObject attached = Instantiate(attachSource);
            attached.SetActive(true);
            CleanupInstance(attached);

            // A skinned attachment is parented beside the body model and given the body's root
            // bone and bone array, so its mesh deforms with the body skeleton instead of following
            // one joint.
            if (attachSource.name == "attach_skin")
            {
                attached.transform.SetParent(visEquipment.m_bodyModel.transform.parent);
                attached.transform.localPosition = Vector3.zero;
                attached.transform.localRotation = Quaternion.identity;
                foreach (SkinnedMeshRenderer skinned in attached.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    skinned.rootBone = visEquipment.m_bodyModel.rootBone;
                    skinned.bones = visEquipment.m_bodyModel.bones;
                }
            }
            else
            {
                attached.transform.SetParent(joint);
                attached.transform.localPosition = Vector3.zero;
                attached.transform.localRotation = Quaternion.identity;
            }

            // The prefab's equipoffset child adds its position and rotation on top of the zeroed
            // local pose.
            if (equipOffset != null)
            {
                attached.transform.localPosition += equipOffset.position;
                attached.transform.localRotation *= equipOffset.rotation;
            }

            // Null-conditional call: attachments without an IEquipmentVisual skip variant setup.
            attached.GetComponentInChildren<IEquipmentVisual>()?.Setup(variant);
            return attached;
        }

        /// <summary>
        /// GetComponentsInChildren is called without includeInactive, so colliders on inactive
        /// objects of the clone are not reached. The caller activates the clone just before this
        /// call.
        /// </summary>
        private static void CleanupInstance(GameObject instance)
        {
            foreach (Collider collider in instance.GetComponentsInChildren<Collider>())
                collider.enabled = false;
        }

        /// <summary>
        /// For the female model only, this steps back to the nearest beard whose tool tier does not
        /// exceed m_hairToolTier. It then returns false, so the original OnBeardLeft does not step
        /// again.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCustomizaton), "OnBeardLeft")]
        public static class PlayerCustomizatonOnBeardLeft
        {
            /// <summary>
            /// Hands control back to the original method when structural appearance is yielded or
            /// the model is not female. Example: beard tiers [0, 3, 0, 2], m_hairToolTier 1. From
            /// index 3 the step lands on 2; from 2 it skips tier 3 at index 1 and lands on 0. From
            /// 0 no earlier beard qualifies, so the index stays and SetBeard reselects it.
            /// </summary>
            public static bool Prefix(PlayerCustomizaton __instance)
            {
                if (CompatibilityManager.YieldStructuralAppearance || __instance == null)
                    return true;

                if (!BodyTypeManager.IsFemaleModelIndex(__instance.GetPlayer().GetPlayerModel()))
                    return true;

                int index = __instance.GetBeardIndex();
                for (int i = index - 1; i >= 0; i--)
                {
                    if (__instance.m_beards[i].m_itemData.m_shared.m_toolTier > __instance.m_hairToolTier)
                        continue;

                    index = i;
                    break;
                }

                __instance.SetBeard(index);
                return false;
            }
        }

        [HarmonyPatch(typeof(PlayerCustomizaton), "OnBeardRight")]
        public static class PlayerCustomizatonOnBeardRight
        {
            /// <summary>
            /// Mirror of the left step for the female model: moves to the next beard whose tool
            /// tier is at most m_hairToolTier and suppresses the original. Example: tiers [0, 3, 0,
            /// 2], m_hairToolTier 1. From index 0, index 1 is skipped and the step lands on 2. From
            /// 2 nothing later qualifies, so SetBeard(2) keeps it.
            /// </summary>
            public static bool Prefix(PlayerCustomizaton __instance)
            {
                if (CompatibilityManager.YieldStructuralAppearance || __instance == null)
                    return true;

                if (!BodyTypeManager.IsFemaleModelIndex(__instance.GetPlayer().GetPlayerModel()))
                    return true;

                int index = __instance.GetBeardIndex();
                for (int i = index + 1; i < __instance.m_beards.Count; i++)
                {
                    if (__instance.m_beards[i].m_itemData.m_shared.m_toolTier > __instance.m_hairToolTier)
                        continue;

                    index = i;
                    break;
                }
                __instance.SetBeard(index);
                return false;
            }
        }

        [HarmonyPatch(typeof(FejdStartup), "Awake")]
        public static class FejdStartup_Awake_Patch
        {
            /// <summary>
            /// After the start screen wakes, captures the sex panel template for RaceUI and
            /// prepares the player prefab. It then clones the select panel's New button into an
            /// Edit button and the new-character Topic into a hidden EditTitle.
            /// </summary>
            public static void Postfix(FejdStartup __instance)
            {
                if (__instance == null)
                    return;

                if (__instance.m_newCharacterPanel != null)
                    RaceUI.CaptureCharacterTemplate(__instance.m_newCharacterPanel.transform.Find("CusomizationPanel/SexPanel"));

                Launch.EnsureEyesPrefab();

                if (__instance.m_playerPrefab != null)
                {
                    var vis = __instance.m_playerPrefab.GetComponent<VisEquipment>();
                    if (vis == null)
                        vis = __instance.m_playerPrefab.GetComponentInChildren<VisEquipment>(true);
                    if (!CompatibilityManager.YieldStructuralAppearance && vis != null)
                        BodyTypeManager.EnsureSlimModel(vis);

                    if (__instance.m_playerPrefab.GetComponent<BrivovelPlayerCustomization>() == null)
                        __instance.m_playerPrefab.AddComponent<BrivovelPlayerCustomization>();
                }

                if (__instance.m_selectCharacterPanel == null || __instance.m_newCharacterPanel == null)
                    return;

                Transform topic = __instance.m_newCharacterPanel.transform.Find("Topic");
                if (topic == null || topic.GetComponent<TMP_Text>() == null || topic.GetComponent<RectTransform>() == null)
                    return;

                Transform bottomWindow = __instance.m_selectCharacterPanel.transform.Find("BottomWindow");
                if (bottomWindow == null)
                    return;

                // An existing Edit button means this work already ran on this panel, so nothing is
                // duplicated.
                if (bottomWindow.Find("Edit") != null)
                    return;

                Transform newButton = bottomWindow.Find("New");
                // Every part cloned or read below must exist. Otherwise the Edit entry is not
                // built and title is not set here.
                if (newButton == null || newButton.GetComponent<RectTransform>() == null || newButton.GetComponent<Button>() == null || newButton.Find("Text") == null || newButton.Find("Text").GetComponent<TMP_Text>() == null)
                    return;

                Transform editEntry = UnityEngine.Object.Instantiate(newButton);
                editEntry.name = "Edit";
                editEntry.SetParent(bottomWindow);
                // Fixed offset for the Edit button, applied with the anchors it copied from the
                // New button.
                editEntry.GetComponent<RectTransform>().anchoredPosition = new Vector3(-100, 50, 0);

                Launch.editButtonText = editEntry.transform.Find("Text").GetComponent<TMP_Text>();
                Launch.editButtonText.text = Localization.instance.Localize("$tag_edit_character_button");

                // Assigning a new event also drops the persistent listeners that
                // RemoveAllListeners leaves, so the clone no longer fires the New button's action.
                editEntry.GetComponent<Button>().onClick.RemoveAllListeners();
                editEntry.GetComponent<Button>().onClick = new Button.ButtonClickedEvent();
                editEntry.GetComponent<Button>().onClick.AddListener(new UnityAction(Launch.StartCharacterEdit));

                UIGamePad editorPad = editEntry.GetComponent<UIGamePad>();
                // Bound to the left trigger, with 'LT' shown as its gamepad hint.
                if (editorPad != null)
                    editorPad.m_zinputKey = "JoyLTrigger";

                Transform editorHint = editEntry.Find("gamepad_hint/Text");
                if (editorHint != null)
                {
                    TextMeshProUGUI editorHintText = editorHint.GetComponent<TextMeshProUGUI>();
                    if (editorHintText != null)
                        editorHintText.text = "LT";
                }

                // Reuses an EditTitle left from an earlier Awake, otherwise clones Topic. The
                // title sits at Topic's position and stays hidden until StartCharacterEdit shows
                // it.
                Launch.title = __instance.m_newCharacterPanel.transform.Find("EditTitle");

                if (Launch.title == null)
                {
                    Launch.title = UnityEngine.Object.Instantiate(topic);
                }
                Launch.editTitle = Launch.title.GetComponent<TMP_Text>();
                Launch.title.name = "EditTitle";
                Launch.title.SetParent(__instance.m_newCharacterPanel.transform);
                Launch.editTitle.text = Localization.instance.Localize("$tag_edit_character_panel");
                Launch.title.GetComponent<RectTransform>().anchoredPosition = topic.GetComponent<RectTransform>().anchoredPosition;
                Launch.title.gameObject.SetActive(false);
            }
        }


        [HarmonyPatch(typeof(FejdStartup), "SetupCharacterPreview")]
        public static class FejdStartup_SetupCharacterPreview_Patch
        {
            /// <summary>
            /// After the preview player is built, loads race, body type, tattoo, eye color and
            /// height from its custom data onto the preview and attaches the eyes. It then seeds
            /// the exact RGB states from the preview's current colors.
            /// </summary>
            public static void Postfix(FejdStartup __instance)
            {
                Launch.EnsureEyesPrefab();

                if (__instance == null || __instance.m_playerInstance == null)
                    return;

                BrivovelPlayerCustomization brivovel = __instance.m_playerInstance.GetComponent<BrivovelPlayerCustomization>();
                if (brivovel != null)
                {
                    Player previewPlayer = __instance.GetPreviewPlayer();
                    if (previewPlayer == null)
                        return;

                    Vector3 eyes = brivovel.GetEyeColorFromPlayerCustomData(previewPlayer);
                    float height = brivovel.GetHeightFromPlayerCustomData(previewPlayer);
                    string race = brivovel.GetRaceFromPlayerCustomData(previewPlayer);
                    PelvitixBodyType bodyType = brivovel.GetBodyTypeFromPlayerCustomData(previewPlayer);
                    string tattoo = brivovel.GetTattooFromPlayerCustomData(previewPlayer);
                    // Body type goes first, then race and tattoo, the same order the OnEnable
                    // patch uses.
                    brivovel.SetBodyType(bodyType, false);
                    brivovel.SetRace(race, false);
                    brivovel.SetTattoo(tattoo, false);

                    // The eyes are attached once per customization component and only when the
                    // helmet joint exists; they ride on that joint.
                    if (brivovel._eyesInstanced == null &&
                        eyesObject != null &&
                        previewPlayer.m_visEquipment != null &&
                        previewPlayer.m_visEquipment.m_helmet != null)
                    {
                        brivovel._eyesInstanced = AttachItem(
                            eyesObject,
                            -1,
                            previewPlayer.m_visEquipment.m_helmet,
                            previewPlayer.m_visEquipment,
                            enableEquipEffects: true,
                            backAttach: false);
                    }

                    // Eye color and height are applied after the eyes exist, then the eyes, race
                    // skin color and tattoo are redrawn.
                    brivovel.SetEyeColor(new Color(eyes.x, eyes.y, eyes.z, 1.0f));
                    brivovel.SetHeight(height);
                    brivovel.RefreshEyesBinding();
                    brivovel.RefreshRaceExtraSkinColor(true);
                    brivovel.RefreshTattoo(true);

                    var customization = __instance.m_newCharacterPanel != null
                        ? __instance.m_newCharacterPanel.GetComponent<PlayerCustomizaton>()
                        : null;
                    if (customization != null && previewPlayer.m_visEquipment != null)
                    {
                        // The states are keyed to this preview player, so a later preview object
                        // built for another profile does not reuse these colors.
                        SetExactSkinRgbState(customization, previewPlayer, previewPlayer.m_visEquipment.m_skinColor);
                        SetExactHairRgbState(customization, previewPlayer, previewPlayer.GetHairColor());
                        // Sliders are written only while the panel is shown. Otherwise the
                        // OnEnable and OnCharacterNew patches sync them when the panel opens.
                        if (customization.gameObject.activeInHierarchy)
                            SyncRgbSlidersFromPlayer(customization, previewPlayer);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(FejdStartup), "OnNewCharacterDone")]
        public static class FejdStartup_OnNewCharacterDone_Patch
        {
            /// <summary>
            /// Set while a deferred save coroutine is queued, so repeated Done presses start only
            /// one.
            /// </summary>
            private static bool _externalRaceSavePending;

            /// <summary>
            /// Intercepts Done only in edit mode; returning false stops the original from creating
            /// a new profile. In yield mode the save waits one frame; otherwise it happens at once.
            /// </summary>
            public static bool Prefix(
                FejdStartup __instance,
                ref List<PlayerProfile> ___m_profiles)
            {
                if (!editingCharacter)
                    return true;

                if (CompatibilityManager.YieldStructuralAppearance)
                {
                    if (!_externalRaceSavePending)
                    {
                        _externalRaceSavePending = true;
                        __instance.StartCoroutine(CompleteEditedCharacterSaveAfterExternalRaceCommit(__instance));
                    }

                    return false;
                }

                CompleteEditedCharacterSave(__instance);
                return false;
            }

            /// <summary>
            /// Yields one frame, then saves if edit mode is still on. The finally block clears the
            /// pending flag even if the save throws.
            /// </summary>
            private static IEnumerator CompleteEditedCharacterSaveAfterExternalRaceCommit(FejdStartup instance)
            {
                yield return null;
                try
                {
                    if (instance != null && editingCharacter)
                        CompleteEditedCharacterSave(instance);
                }
                finally
                {
                    _externalRaceSavePending = false;
                }
            }

            /// <summary>
            /// Writes the edited appearance back to the selected profile. It checks the index and
            /// the preview player, has the customization component store its values, then runs
            /// SavePlayerData, SetName and Save, and returns to the character list. A failed check
            /// ends edit mode without saving.
            /// </summary>
            private static void CompleteEditedCharacterSave(FejdStartup instance)
            {
                if (instance == null || !editingCharacter)
                    return;

                string name = instance.m_csNewCharacterName.text;
                // The name and index are read before any save, from the name input field and the
                // selected profile index.
                int index = instance.m_profileIndex;
                List<PlayerProfile> profiles = instance.m_profiles;

                if (profiles == null || index < 0 || index >= profiles.Count)
                {
                    Launch.LogWarningOnce("Core/Launch.cs:3", "BralaTor: could not save edited character because the selected profile is no longer available.");
                    // Edit mode ends on every exit path, so the next Done press creates a new
                    // character normally.
                    editingCharacter = false;
                    return;
                }

                PlayerProfile profile = profiles[index];

                GameObject player = instance.m_playerInstance;
                Player playerComponent = player != null ? player.GetComponent<Player>() : null;

                if (playerComponent == null)
                {
                    Launch.LogWarningOnce("Core/Launch.cs:4", "BralaTor: could not save edited character because the preview player is unavailable.");
                    editingCharacter = false;
                    return;
                }

                Launch.EnsureEyesPrefab();

                BrivovelPlayerCustomization brivovel = player.GetComponent<BrivovelPlayerCustomization>();
                if (brivovel != null)
                {
                    // The saved race is only written while custom races are enabled.
                    if (Launch.CustomRacesEnabled)
                    {
                        brivovel.SaveRaceToPlayerData();
                    }

                    brivovel.SaveEyeColorToCustomData();
                    brivovel.SaveHeightToCustomData();
                    brivovel.SaveBodyTypeToPlayerData();
                    brivovel.SaveTattooToPlayerData();
                }
                else
                {
                    Launch.LogWarningOnce("Core/Launch.cs:5", "Couldnt save character custom information");
                }

                // The Save* calls above run first, so whatever they store on the player is in
                // place when the profile copies the player's data.
                profile.SavePlayerData(playerComponent);
                profile.SetName(name);
                profile.Save();

                // UI teardown mirrors the cancel patch: EditTitle is hidden, Topic is shown and
                // the list panel returns.
                if (Launch.title != null)
                {
                    Launch.title.gameObject.SetActive(false);
                }

                if (instance.m_newCharacterPanel != null)
                {
                    Transform topic = instance.m_newCharacterPanel.transform.Find("Topic");
                    if (topic != null)
                    {
                        topic.gameObject.SetActive(true);
                    }
                }

                Launch.editingCharacter = false;

                if (instance.m_selectCharacterPanel != null)
                    instance.m_selectCharacterPanel.SetActive(true);

                if (instance.m_newCharacterPanel != null)
                    instance.m_newCharacterPanel.SetActive(false);

                // The list is dropped, and the edited profile is selected again by its file name.
                instance.m_profiles = null;
                instance.SetSelectedProfile(profile.GetFilename());
            }
        }

        /// <summary>
        /// After a cancel, restores Topic over EditTitle, leaves edit mode and drops the stored
        /// colors and cached UI for the new-character customization.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "OnNewCharacterCancel")]
        public static class FejdStartup_OnNewCharacterCancel_Patch
        {
            public static void Postfix(FejdStartup __instance)
            {
                if (Launch.title != null)
                {
                    Launch.title.gameObject.SetActive(false);
                }

                if (__instance != null && __instance.m_newCharacterPanel != null)
                {
                    Transform topic = __instance.m_newCharacterPanel.transform.Find("Topic");
                    if (topic != null)
                    {
                        topic.gameObject.SetActive(true);
                    }
                }

                Launch.editingCharacter = false;
                if (__instance != null && __instance.m_newCharacterPanel != null)
                    Launch.ReleaseCustomizationSession(
                        __instance.m_newCharacterPanel.GetComponent<PlayerCustomizaton>());

                Launch.EnsureEyesPrefab();
            }
        }

        /// <summary>
        /// The prefix captures the preview's skin and hair before vanilla OnEnable runs, for any
        /// creator panel. The postfix rebuilds and restores only for a creator panel in edit mode.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCustomizaton), "OnEnable")]
        public static class PlayerCustomizaton_OnEnable_Patch
        {
            public static void Prefix(PlayerCustomizaton __instance)
            {
                if (__instance == null || Launch.ResolveCreatorStartup(__instance) == null)
                    return;

                Launch.CaptureColorsBeforeVanillaUi(__instance);
            }

            public static void Postfix(PlayerCustomizaton __instance)
            {
                if (Launch.IsBarberCustomization(__instance))
                    return;

                if (!editingCharacter)
                    return;

                FejdStartup startup = Launch.ResolveCreatorStartup(__instance);
                if (startup == null)
                    return;

                Player playerComponent = startup.GetPreviewPlayer();
                if (playerComponent == null)
                    return;

                // The toggles are changed only for a female model; a male preview keeps them as
                // they are.
                if (BodyTypeManager.IsFemaleModelIndex(playerComponent.GetPlayerModel()))
                {
                    if (__instance.m_maleToggle != null)
                        __instance.m_maleToggle.isOn = false;
                    if (__instance.m_femaleToggle != null)
                        __instance.m_femaleToggle.isOn = true;
                }

                VisEquipment visEquipment = playerComponent.m_visEquipment;
                if (visEquipment == null)
                    return;

                BrivovelPlayerCustomization brivovel = playerComponent.GetComponent<BrivovelPlayerCustomization>();

                // Rebuilds the custom groups only when the panel changed or one of them lost its
                // sliders or buttons. EditExistingPanel moves the panel once per instance, and
                // CreateHairPanel rebuilds the groups.
                if (Launch.NeedsCharacterCreationUiBuild(__instance))
                {
                    Launch.EditExistingPanel();
                    Launch.CreateHairPanel();
                }

                // Reloads race, body type and tattoo from the preview's custom data, in the same
                // order as the preview patch.
                if (brivovel != null)
                {
                    brivovel.SetBodyType(brivovel.GetBodyTypeFromPlayerCustomData(playerComponent), false);
                    brivovel.SetRace(brivovel.GetRaceFromPlayerCustomData(playerComponent), false);
                    brivovel.SetTattoo(brivovel.GetTattooFromPlayerCustomData(playerComponent), false);
                }

                // The editor panels are ensured after the groups exist; then the whole stack is
                // laid out and the sliders are bound.
                RaceUI.EnsureCharacterPanel(__instance);
                BodyTypeUI.EnsureCharacterChoice(__instance);
                TattooUI.EnsureCharacterPanel(__instance);
                Launch.LayoutCharacterCreationFeatures(__instance);
                Launch.EnsureCustomizationEventBindings(__instance);

                // The restore runs after the build and layout, so the colors captured before
                // OnEnable are what the player and then the sliders finally show.
                Launch.RestoreCapturedColorsAfterVanillaUi(__instance);
                Launch.SyncRgbSlidersFromPlayer(__instance, playerComponent);
            }
        }

        /// <summary>
        /// After a new character is started, loads translations, builds the custom groups if
        /// needed, lays them out and binds the sliders. Only the skin state is seeded here;
        /// SyncRgbSlidersFromPlayer seeds hair from the player's current color.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "OnCharacterNew")]
        public static class OnCharacterNewPatch
        {
            public static void Postfix(FejdStartup __instance)
            {
                if (__instance == null || __instance.m_newCharacterPanel == null)
                    return;

                string lang = Localization.instance.GetSelectedLanguage();
                Dictionary<string, string> translations = Launch.GetTranslations(lang);
                Launch.AddTranslations(translations);

                if (Launch.NeedsCharacterCreationUiBuild(__instance))
                {
                    Launch.EditExistingPanel();
                    Launch.CreateHairPanel();
                }
                Launch.EnsureEyesPrefab();

                PlayerCustomizaton customization = __instance.m_newCharacterPanel.GetComponent<PlayerCustomizaton>();
                if (customization != null)
                {
                    RaceUI.EnsureCharacterPanel(customization);
                    BodyTypeUI.EnsureCharacterChoice(customization);
                    TattooUI.EnsureCharacterPanel(customization);
                    Launch.LayoutCharacterCreationFeatures(customization);
                    Launch.EnsureCustomizationEventBindings(customization);

                    Player previewPlayer = __instance.GetPreviewPlayer();
                    if (previewPlayer != null && previewPlayer.m_visEquipment != null)
                    {
                        SetExactSkinRgbState(customization, previewPlayer, previewPlayer.m_visEquipment.m_skinColor);
                        SyncRgbSlidersFromPlayer(customization, previewPlayer);
                    }
                }

                Launch.RefreshLabels();
            }
        }

        /// <summary>
        /// While the exact hair UI is active for the cached owner and this is that owner's player,
        /// the requested color is replaced by the stored one. SetEditorHairRgb stores before it
        /// calls SetHairColor, so its own writes pass through unchanged. Any other write during the
        /// session is pulled back to the stored value.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetHairColor")]
        [HarmonyAfter("com.nandor.racesofvalheim", "Azathoth.LinejaeserasRace")]
        private static class Player_SetHairColor_PelvitixRgbUiGuard_Patch
        {
            /// <summary>
            /// Priority.Last and HarmonyAfter run this after the other prefixes, so it sees their
            /// argument changes and sets the final value.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Prefix(Player __instance, ref Vector3 __0)
            {
                // Only the cached owner is consulted; a different customization's stored state is
                // never forced.
                PlayerCustomizaton customization = _cachedCustomizationOwner;
                if (__instance == null || customization == null ||
                    !IsExactHairRgbUiActive(customization))
                    return;

                Player customizationPlayer = GetCustomizationPlayer(customization);
                if (customizationPlayer != __instance)
                    return;

                Vector3 exact;
                if (TryGetExactHairRgbState(customization, __instance, out exact))
                    __0 = exact;
            }
        }

        /// <summary>
        /// Skin counterpart of the hair guard, using the skin state.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetSkinColor")]
        [HarmonyAfter("com.nandor.racesofvalheim", "Azathoth.LinejaeserasRace")]
        private static class Player_SetSkinColor_PelvitixRgbUiGuard_Patch
        {
            [HarmonyPriority(Priority.Last)]
            static void Prefix(Player __instance, ref Vector3 __0)
            {
                PlayerCustomizaton customization = _cachedCustomizationOwner;
                if (__instance == null || customization == null ||
                    !IsExactSkinRgbUiActive(customization))
                    return;

                Player customizationPlayer = GetCustomizationPlayer(customization);
                if (customizationPlayer != __instance)
                    return;

                Vector3 exact;
                if (TryGetExactSkinRgbState(customization, __instance, out exact))
                    __0 = exact;
            }
        }

        /// <summary>
        /// Acts only on the barber instance. The bridge is told first, then the session's original
        /// hair and skin are written into the exact states before Restore, so the color guards let
        /// the rollback colors through. The original Cancel still runs.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCustomizaton), "OnCancel")]
        private static class BarberCancelSessionPatch
        {
            private static void Prefix(PlayerCustomizaton __instance)
            {
                if (__instance == null || PlayerCustomizaton.m_barberInstance != __instance)
                    return;

                SeneaLUiBridge.BarberCancel(__instance);

                BarberUiRuntime runtime = __instance.GetComponent<BarberUiRuntime>();
                BarberEditSession session = runtime != null ? runtime.Session : null;
                if (session == null)
                    return;

                try
                {
                    // The rollback applies only when the session belongs to the current local
                    // player.
                    if (session.Player == Player.m_localPlayer)
                    {
                        SetExactHairRgbState(__instance, session.Player, session.HairColor);
                        SetExactSkinRgbState(__instance, session.Player, session.SkinColor);
                        session.Restore();
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError("BralaTor: Barber rollback failed; native Cancel will still close the UI. " + ex);
                }
                finally
                {
                    // Clearing the session, even after a failed rollback, makes the next
                    // ShowBarberGui open a fresh one.
                    runtime.Session = null;
                }
            }
        }

        /// <summary>
        /// On Apply the bridge is told and the session is dropped without a rollback, so the edited
        /// colors stay.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCustomizaton), "OnApply")]
        private static class BarberApplySessionPatch
        {
            private static void Prefix(PlayerCustomizaton __instance)
            {
                if (__instance == null || PlayerCustomizaton.m_barberInstance != __instance)
                    return;

                SeneaLUiBridge.BarberApply(__instance);

                BarberUiRuntime runtime = __instance.GetComponent<BarberUiRuntime>();
                if (runtime != null)
                    runtime.Session = null;
            }
        }

        /// <summary>
        /// Counts one level of barber population. Dispose decrements only once, so disposing twice
        /// does not push the depth below where it started.
        /// </summary>
        private sealed class BarberPopulationScope : IDisposable
        {
            private bool _disposed;

            internal BarberPopulationScope()
            {
                _barberPopulationDepth++;
            }

            public void Dispose()
            {
                if (_disposed)
                    return;

                _disposed = true;
                _barberPopulationDepth--;
            }
        }

        [HarmonyPatch(typeof(PlayerCustomizaton), "ShowBarberGui")]
        private static class PlayerCustomizaton_ShowBarberGui_Patch
        {
            /// <summary>
            /// Decides how ShowBarberGui proceeds. When the bridge owns the barber, the original
            /// runs without the postfix. An open session for the local player or an appearance that
            /// is not ready suppresses both. Otherwise the current colors are captured, a session
            /// is opened if needed and population starts. Any exception is logged once and the
            /// original still runs.
            /// </summary>
            private static bool Prefix(ref BarberOpenState __state)
            {
                __state = default(BarberOpenState);

                try
                {
                    PlayerCustomizaton barber = PlayerCustomizaton.m_barberInstance;
                    // When the bridge drives this barber, the original runs untouched and the
                    // postfix is skipped.
                    if (SeneaLUiBridge.IsActiveBarberFor(barber))
                    {
                        __state.Skip = true;
                        return true;
                    }

                    BarberUiRuntime openRuntime = BarberUiRuntime.Ensure(barber);
                    // A call while the panel is already active with this player's session is
                    // absorbed: both the original and the postfix are skipped.
                    if (barber != null && barber.m_rootPanel != null && barber.m_rootPanel.activeInHierarchy &&
                        openRuntime != null && openRuntime.Session != null && openRuntime.Session.Player == Player.m_localPlayer)
                    {
                        __state.Skip = true;
                        return false;
                    }

                    // With no local player the original runs, and the postfix then returns at its
                    // own player check.
                    if (Player.m_localPlayer == null)
                        return true;

                    __state.Hair = Player.m_localPlayer.GetHairColor();
                    var visEquipment = Player.m_localPlayer.m_visEquipment;
                    __state.Skin = visEquipment != null ? visEquipment.m_skinColor : Vector3.one;
                    __state.HasPlayer = true;

                    BrivovelPlayerCustomization appearance = Player.m_localPlayer.GetComponent<BrivovelPlayerCustomization>();
                    if (openRuntime == null || appearance == null || !appearance.AppearanceStateReady)
                    {
                        __state.Skip = true;
                        return false;
                    }

                    // A session is created only for a new or different player, and the exact
                    // states are set to the colors captured above.
                    if (openRuntime.Session == null || openRuntime.Session.Player != Player.m_localPlayer)
                    {
                        openRuntime.Session = new BarberEditSession(Player.m_localPlayer, appearance);
                        SetExactHairRgbState(barber, Player.m_localPlayer, __state.Hair);
                        SetExactSkinRgbState(barber, Player.m_localPlayer, __state.Skin);
                    }

                    // Population spans the original ShowBarberGui. While it lasts, slider
                    // callbacks and SetPlayerModel on the barber are ignored.
                    __state.Population = BeginBarberPopulation();
                }
                catch (Exception ex)
                {
                    if (!_barberCaptureWarningLogged)
                    {
                        _barberCaptureWarningLogged = true;
                        LogWarningOnce("UI/BarberCustomizationUI.cs:1",
                            "BralaTor: Barber pre-open capture was skipped safely: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }

                return true;
            }

            /// <summary>
            /// A Harmony finalizer runs after the original and the postfix, and also when either
            /// throws or the prefix skipped the original, so the depth counter always returns to
            /// its earlier value.
            /// </summary>
            private static void Finalizer(BarberOpenState __state)
            {
                if (__state.Population != null)
                    __state.Population.Dispose();
            }

            /// <summary>
            /// Reapplies the exact hair and skin after the vanilla barber setup, using stored
            /// states when present and the captured colors otherwise, then builds or refreshes the
            /// expanded UI. A write happens only when a channel differs by more than 0.0001.
            /// </summary>
            private static void Postfix(BarberOpenState __state)
            {
                if (__state.Skip)
                    return;

                PlayerCustomizaton customization = PlayerCustomizaton.m_barberInstance;
                try
                {
                    if (customization == null || customization.m_rootPanel == null)
                        return;

                    Player localPlayer = Player.m_localPlayer;
                    if (localPlayer == null)
                        return;

                    // Captured values take precedence over the current ones, since the original
                    // ShowBarberGui ran in between.
                    Vector3 initialHair = __state.HasPlayer
                        ? __state.Hair
                        : localPlayer.GetHairColor();
                    Vector3 initialSkin = __state.HasPlayer
                        ? __state.Skin
                        : localPlayer.m_visEquipment != null
                            ? localPlayer.m_visEquipment.m_skinColor
                            : Vector3.one;

                    Vector3 hair;
                    if (!TryGetExactHairRgbState(customization, localPlayer, out hair))
                    {
                        hair = initialHair;
                        SetExactHairRgbState(customization, localPlayer, hair);
                    }

                    Vector3 skin;
                    if (!TryGetExactSkinRgbState(customization, localPlayer, out skin))
                    {
                        skin = initialSkin;
                        SetExactSkinRgbState(customization, localPlayer, skin);
                    }

                    // Each write comes after the stored state already holds the same value, so the
                    // guard passes it through unchanged.
                    if (!ApproximatelyRgb(localPlayer.GetHairColor(), hair))
                        localPlayer.SetHairColor(hair);

                    if (localPlayer.m_visEquipment == null ||
                        !ApproximatelyRgb(localPlayer.m_visEquipment.m_skinColor, skin))
                        localPlayer.SetSkinColor(skin);

                    EnsureExpandedBarberUi(customization, hair);

                    // Ensures a runtime exists even when the build returned early.
                    BarberUiRuntime.Ensure(customization);
                }
                catch (Exception ex)
                {
                    if (!_barberBuildWarningLogged)
                    {
                        _barberBuildWarningLogged = true;
                        Debug.LogError("BralaTor: Barber extension failed safely after vanilla ShowBarberGui: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Records which owner and callback a slider currently carries, so a rebind can remove the
        /// old listener.
        /// </summary>
        private sealed class CustomizationSliderBinding
        {
            public PlayerCustomizaton Owner;
            public UnityAction<float> Callback;
        }

        /// <summary>
        /// Keys are held weakly, so an entry lives only as long as the Slider object it is keyed
        /// on.
        /// </summary>
        private static readonly ConditionalWeakTable<Slider, CustomizationSliderBinding> SliderBindings =
            new ConditionalWeakTable<Slider, CustomizationSliderBinding>();
        /// <summary>
        /// True between StartCharacterEdit and the save or cancel. The Done, OnEnable and save
        /// paths branch on it.
        /// </summary>
        public static bool editingCharacter = false;

        [HarmonyPatch(typeof(PlayerCustomizaton), "SetPlayerModel")]
        public static class PlayerCustomizaton_SetPlayerModel_Patch
        {
            /// <summary>
            /// Skips the original SetPlayerModel while the barber UI is being populated for a
            /// barber customization; every other call runs normally.
            /// </summary>
            public static bool Prefix(PlayerCustomizaton __instance)
            {
                return !BarberUiIsPopulating || !IsBarberCustomization(__instance);
            }

            public static void Postfix(PlayerCustomizaton __instance, int index)
            {
                // Mirrors the prefix: a suppressed barber call gets no follow-up.
                if (__instance == null || (BarberUiIsPopulating && IsBarberCustomization(__instance)))
                    return;

                Player player = __instance.GetPlayer();
                if (!player)
                    return;

                BrivovelPlayerCustomization brivovel = player.GetComponent<BrivovelPlayerCustomization>();
                if (brivovel == null)
                    return;

                // Deferred by one frame through a coroutine on the player. The coroutine checks
                // both objects again, since either may be destroyed by then.
                player.StartCoroutine(ApplyBodyVisualFollowupNextFrame(player, brivovel));
            }

            private static IEnumerator ApplyBodyVisualFollowupNextFrame(Player player, BrivovelPlayerCustomization brivovel)
            {
                yield return null;

                if (player == null || brivovel == null)
                    yield break;

                if (CompatibilityManager.UseExternalRaceMorphologyOverlay)
                {
                    brivovel.OnExternalRaceVisualsChanged();
                    yield break;
                }

                brivovel.OnPlayerModelChanged(player.GetPlayerModel());
                brivovel.RefreshEyesBinding();
                brivovel.RefreshTattoo(true);
            }
        }

        /// <summary>
        /// ServerSyncBridge.Initialize runs before Settings is built, because the config helpers
        /// below register entries with it. Then come the change handlers, JSON, the prefab
        /// container, the assets, the patches and the compatibility checks.
        /// </summary>
        private void Awake()
        {
            ServerSyncBridge.Initialize(PluginGuid, PluginName, PluginVersion);
            Settings = new RaceCustomizationConfig(this);
            // Both handlers are removed again in OnDestroy.
            Settings.EnableCustomRaces.SettingChanged += OnCustomRacesSettingChanged;
            Settings.EnableTattoos.SettingChanged += OnTattoosSettingChanged;
            jsonLoader.loadJson();
            createPrefabContainer();
            modResourceLoader.loadAssets();
            // Patching comes after the assets load, so the ObjectDB and ZNetScene postfixes find
            // filled resource lists.
            _harmony.PatchAll();
            CompatibilityManager.Initialize();
        }

        private void Start()
        {
            // First install attempt; Update keeps retrying for a limited time.
            SeneaLUiBridge.Install(_harmony);
        }

        /// <summary>
        /// Retries SeneaLUiBridge.Install until it reports Installed or the probe budget runs out.
        /// The first probe runs on the first frame, because the next-probe time starts at zero.
        /// </summary>
        private void Update()
        {
            if (SeneaLUiBridge.Installed || _remainingSeneaLInstallProbes <= 0 ||
                Time.unscaledTime < _nextSeneaLInstallProbe)
                return;

            // Example: a probe at 3.0 s of unscaled time schedules the next one for 5.0 s.
            _nextSeneaLInstallProbe = Time.unscaledTime + 2f;
            _remainingSeneaLInstallProbes--;
            SeneaLUiBridge.Install(_harmony);
        }

        /// <summary>
        /// Pushes the new race switch to RaceUI and makes every loaded customization component
        /// reapply its race policy.
        /// </summary>
        private void OnCustomRacesSettingChanged(object sender, EventArgs e)
        {
            RaceUI.SetCustomRacesEnabled(CustomRacesEnabled);
            // FindObjectsOfTypeAll also returns inactive and prefab instances, so the change
            // reaches components outside the active scene objects.
            BrivovelPlayerCustomization[] loadedPlayers = Resources.FindObjectsOfTypeAll<BrivovelPlayerCustomization>();
            for (int i = 0; i < loadedPlayers.Length; i++)
            {
                if (loadedPlayers[i] != null)
                    loadedPlayers[i].RefreshRacePolicy();
            }
        }

        /// <summary>
        /// Same for the tattoo switch, redrawing every loaded component's tattoo.
        /// </summary>
        private void OnTattoosSettingChanged(object sender, EventArgs e)
        {
            TattooUI.SetTattoosEnabled(TattoosEnabled);
            BrivovelPlayerCustomization[] loadedPlayers = Resources.FindObjectsOfTypeAll<BrivovelPlayerCustomization>();
            for (int i = 0; i < loadedPlayers.Length; i++)
            {
                if (loadedPlayers[i] != null)
                    loadedPlayers[i].RefreshTattoo(true);
            }
        }

        /// <summary>
        /// Binds a setting that stays local to this client.
        /// </summary>
        internal ConfigEntry<T> LocalConfig<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            return Config.Bind(section, key, defaultValue, description);
        }

        /// <summary>
        /// Binds a bool setting and registers it with ServerSyncBridge as a locking entry.
        /// </summary>
        internal ConfigEntry<bool> LockingConfig(string section, string key, bool defaultValue, ConfigDescription description)
        {
            ConfigEntry<bool> entry = Config.Bind(section, key, defaultValue, description);
            ServerSyncBridge.AddLockingConfigEntry(entry);
            return entry;
        }

        // Register one synchronized setting with the server-sync layer when it is present.
        internal ConfigEntry<T> SyncedConfig<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntry<T> entry = Config.Bind(section, key, defaultValue, description);
            ServerSyncBridge.AddConfigEntry(entry);
            return entry;
        }

        /// <summary>
        /// Keeps the root across scene loads, attaches the appearance scheduler to it, and parks
        /// prefab clones under an inactive child.
        /// </summary>
        public void createPrefabContainer()
        {
            RootObject = new GameObject("_BrivovelRaceCustomizationRoot");
            UnityEngine.Object.DontDestroyOnLoad(RootObject);
            RuntimeAppearanceScheduler.AttachTo(RootObject);
            PrefabContainer = new GameObject("Prefabs");
            PrefabContainer.transform.parent = RootObject.transform;
            PrefabContainer.SetActive(false);
        }

        /// <summary>
        /// Clones source under the inactive container, renames it, copies materials and activates
        /// it. Because the container is inactive, the clone stays inactive in the hierarchy until
        /// it is moved elsewhere.
        /// </summary>
        public static GameObject cloneMe(GameObject source, string name)
        {
            GameObject clone = Instantiate(source, PrefabContainer.transform);
            clone.name = name;
            fixMaterials(clone, source);
            clone.SetActive(true);
            return clone;
        }

        /// <summary>
        /// For each MeshRenderer in source, the first clone renderer with the same name gets the
        /// source's shared materials; unmatched renderers keep what was cloned. The cost grows with
        /// the product of the two renderer counts.
        /// </summary>
        public static GameObject fixMaterials(GameObject clone, GameObject source)
        {
            foreach (MeshRenderer sourceRenderer in source.GetComponentsInChildren<MeshRenderer>())
            {
                foreach (MeshRenderer cloneRenderer in clone.GetComponentsInChildren<MeshRenderer>())
                {
                    if (sourceRenderer.name == cloneRenderer.name)
                    {
                        cloneRenderer.materials = sourceRenderer.sharedMaterials;
                        cloneRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
                        break;
                    }
                }
            }
            return clone;
        }

        /// <summary>
        /// Undoes Awake: unsubscribes, shuts down the bridge, removes this plugin's patches,
        /// destroys the barber panel and clears every static cache, so a reload starts empty.
        /// </summary>
        private void OnDestroy()
        {
            if (Settings != null)
            {
                Settings.EnableCustomRaces.SettingChanged -= OnCustomRacesSettingChanged;
                Settings.EnableTattoos.SettingChanged -= OnTattoosSettingChanged;
            }

            SeneaLUiBridge.Shutdown();
            _harmony.UnpatchSelf();

            // The panel is destroyed only when it is the BarberHairPanel object built for the
            // barber.
            if (uiHairPanel != null && uiHairPanel.name == "BarberHairPanel")
                Destroy(uiHairPanel);

            uiPanel = null;
            uiHairPanel = null;
            ExactSkinRgbStates.Clear();
            ExactHairRgbStates.Clear();
            PreEnableSkinColors.Clear();
            PreEnableHairColors.Clear();
            _cachedCustomizationOwner = null;
            _cachedCustomizationOwnerId = 0;
            ResetCustomizationUiCache();
            RaceUI.DestroyPanels();
            TattooUI.DestroyPanels();
            TattooManager.Dispose();
            Settings = null;
            ServerSyncBridge.Reset();
        }
        /// <summary>
        /// uiPanel is the creator panel built by CreateHairPanel; uiHairPanel is the barber
        /// extension panel.
        /// </summary>
        public static GameObject uiPanel;
        public static UnityEngine.GameObject uiHairPanel;
        /// <summary>
        /// Slider cache for the current owner, filled by name in CachePanelsAndSliders: hair R/G/B,
        /// skin SR/SG/SB, the skin slider S, eyes ER/EG/EB and height H.
        /// </summary>
        public static Slider sliderR;
        public static Slider sliderG;
        public static Slider sliderB;
        public static Slider sliderSR;
        public static Slider sliderSG;
        public static Slider sliderSB;
        public static Slider sliderS;
        public static Slider sliderER;
        public static Slider sliderEG;
        public static Slider sliderEB;
        public static Slider sliderH;
        /// <summary>
        /// CustomizationPanel is the search root for the sliders; hairPanel and barberhairPanel are
        /// the creator and barber hosts.
        /// </summary>
        public static Transform CustomizationPanel;
        public static Transform BarberCustomizationPanel;
        public static Transform hairPanel;
        public static Transform barberhairPanel;
        /// <summary>
        /// The one customization the slider cache belongs to. Apply* callbacks ignore any other
        /// owner, and the color guards consult only this owner.
        /// </summary>
        private static PlayerCustomizaton _cachedCustomizationOwner;
        private static int _cachedCustomizationOwnerId;
        /// <summary>
        /// Set while code writes the sliders itself, so the resulting callbacks do not push values
        /// back to the player.
        /// </summary>
        private static bool _suppressCustomizationEvents;

        /// <summary>
        /// Drops every cached panel and slider reference; the next CachePanelsAndSliders fills them
        /// again from the current panel.
        /// </summary>
        private static void ResetCustomizationUiCache()
        {
            CustomizationPanel = null;
            BarberCustomizationPanel = null;
            hairPanel = null;
            barberhairPanel = null;
            sliderR = null;
            sliderG = null;
            sliderB = null;
            sliderSR = null;
            sliderSG = null;
            sliderSB = null;
            sliderS = null;
            sliderER = null;
            sliderEG = null;
            sliderEB = null;
            sliderH = null;
        }

        /// <summary>
        /// Switches the cache to this owner and releases the previous owner's stored colors, then
        /// picks the search root. The root is the barber's m_rootPanel, or for the creator the
        /// great-grandparent of m_hairTone. A cached root outside this owner's hierarchy is
        /// discarded first.
        /// </summary>
        private static void CacheCustomizationPanel(PlayerCustomizaton customization)
        {
            if (customization == null)
                return;

            if (_cachedCustomizationOwner != customization)
            {
                // Releasing by ID clears the previous owner's color states even when that object
                // is already destroyed.
                if (_cachedCustomizationOwnerId != 0)
                    ReleaseCustomizationSession(_cachedCustomizationOwnerId);

                EnsureCustomizationLifetime(customization);
                _cachedCustomizationOwner = customization;
                _cachedCustomizationOwnerId = customization.GetInstanceID();
                ResetCustomizationUiCache();
            }

            // For the barber, the root panel itself serves as the cache root.
            bool barberRoot = IsBarberCustomization(customization) && customization.m_rootPanel != null;

            // A cached root that is not this barber's root is discarded.
            if (barberRoot && CustomizationPanel != null && CustomizationPanel != customization.m_rootPanel.transform)
                ResetCustomizationUiCache();

            // Keeps the cached root only if it is the customization itself, lies inside it, or is
            // the barber root.
            if (CustomizationPanel != null &&
                CustomizationPanel != customization.transform &&
                !CustomizationPanel.IsChildOf(customization.transform) &&
                (!barberRoot || CustomizationPanel != customization.m_rootPanel.transform))
                ResetCustomizationUiCache();

            if (CustomizationPanel != null)
                return;

            if (barberRoot)
            {
                CustomizationPanel = customization.m_rootPanel.transform;
                return;
            }

            if (customization.m_hairTone == null)
                return;

            Transform tone = customization.m_hairTone.transform;
            // The creator root is three levels above the hair tone slider. If the hierarchy is
            // shallower, no root is cached and the slider lookups find nothing.
            if (tone.parent != null && tone.parent.parent != null && tone.parent.parent.parent != null)
                CustomizationPanel = tone.parent.parent.parent;
        }

        /// <summary>
        /// Fills missing panel and slider references by scanning every descendant of
        /// CustomizationPanel, inactive ones included. If a cached slider now lies outside the
        /// panel, the whole cache is rebuilt from the cached owner first.
        /// </summary>
        private static void CachePanelsAndSliders()
        {
            if (CustomizationPanel == null)
                return;

            bool stale =
                (sliderR != null && !sliderR.transform.IsChildOf(CustomizationPanel)) ||
                (sliderSR != null && !sliderSR.transform.IsChildOf(CustomizationPanel)) ||
                (sliderER != null && !sliderER.transform.IsChildOf(CustomizationPanel)) ||
                (sliderH != null && !sliderH.transform.IsChildOf(CustomizationPanel));

            if (stale)
            {
                ResetCustomizationUiCache();
                CacheCustomizationPanel(_cachedCustomizationOwner);
            }

            if (CustomizationPanel == null)
                return;

            bool barber = IsBarberCustomization(_cachedCustomizationOwner);
            if (!barber && hairPanel == null)
                hairPanel = CustomizationPanel;

            // For the creator, hairPanel was just set, so only the barber can still need a panel
            // lookup.
            bool needsPanels = barber ? barberhairPanel == null : hairPanel == null;
            bool needsSliders = sliderR == null || sliderG == null || sliderB == null ||
                sliderSR == null || sliderSG == null || sliderSB == null ||
                sliderER == null || sliderEG == null || sliderEB == null ||
                sliderH == null;

            // Returns once every needed reference is set, so repeated calls do not rescan the
            // hierarchy.
            if (!needsPanels && !needsSliders)
                return;

            Transform[] children = CustomizationPanel.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < children.Length; i++)
            {
                Transform child = children[i];
                string childName = child.name;

                if (needsPanels)
                {
                    // The first match of each panel name in depth-first order is kept.
                    if (hairPanel == null && childName == "BrivovelCustomizationPanel")
                        hairPanel = child;
                    else if (barberhairPanel == null && childName == "BarberHairPanel")
                        barberhairPanel = child;
                }

                if (!needsSliders)
                    continue;

                Slider slider = child.GetComponent<Slider>();
                if (slider == null)
                    continue;

                // These names follow CreateSlider's '<name>_Slider' pattern, so a new slider row
                // must use one of these control names to be found. A later object with the same
                // name overwrites an earlier match.
                switch (childName)
                {
                    case "Red_Slider": sliderR = slider; break;
                    case "Green_Slider": sliderG = slider; break;
                    case "Blue_Slider": sliderB = slider; break;
                    case "RedSkin_Slider": sliderSR = slider; break;
                    case "GreenSkin_Slider": sliderSG = slider; break;
                    case "BlueSkin_Slider": sliderSB = slider; break;
                    case "Skin slider": sliderS = slider; break;
                    case "RedEye_Slider": sliderER = slider; break;
                    case "GreenEye_Slider": sliderEG = slider; break;
                    case "BlueEye_Slider": sliderEB = slider; break;
                    case "Height_Slider": sliderH = slider; break;
                }
            }
        }

        /// <summary>
        /// The database counts as ready only when it holds items and recipes and an item prefab
        /// named Amber resolves; the ObjectDB patches skip otherwise, for example on an empty
        /// database.
        /// </summary>
        private static bool IsObjectDBValid()
        {
            return ObjectDB.instance != null &&
                ObjectDB.instance.m_items.Count != 0 &&
                ObjectDB.instance.m_recipes.Count != 0 &&
                ObjectDB.instance.GetItemPrefab("Amber") != null;
        }

        // Repair only custom copies of vanilla Hair*/Beard* prefabs.
        private static void FixCustomHairAndBeardMaterials()
        {
            // Takes the source material from the vanilla Hair3 prototype, preferring one whose
            // name contains PlayerHair and otherwise its first non-null material. Every
            // PlayerHair-named slot on the mod's Hair* and Beard* prefabs is then pointed at it.
            // Example: a prefab with two such slots referencing a different material adds 2 to the
            // count.
            if (ObjectDB.instance == null || modResourceLoader == null || modResourceLoader.itemPrefabs == null)
                return;

            // Without the Hair3 prototype nothing changes.
            GameObject hairPrototype = ObjectDB.instance.GetItemPrefab("Hair3");
            if (hairPrototype == null)
                return;

            Material sourceHairMaterial = null;
            Renderer[] hairPrototypeRenderers = hairPrototype.GetComponentsInChildren<Renderer>(true);
            for (int rendererIndex = 0; rendererIndex < hairPrototypeRenderers.Length && sourceHairMaterial == null; rendererIndex++)
            {
                Material[] materials = hairPrototypeRenderers[rendererIndex].sharedMaterials;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material candidateMaterial = materials[materialIndex];
                    if (candidateMaterial != null &&
                        candidateMaterial.name.IndexOf("PlayerHair", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        sourceHairMaterial = candidateMaterial;
                        break;
                    }
                }
            }

            // Second pass: any non-null material of the prototype.
            if (sourceHairMaterial == null)
            {
                for (int rendererIndex = 0; rendererIndex < hairPrototypeRenderers.Length && sourceHairMaterial == null; rendererIndex++)
                {
                    Material[] materials = hairPrototypeRenderers[rendererIndex].sharedMaterials;
                    for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                    {
                        if (materials[materialIndex] != null)
                        {
                            sourceHairMaterial = materials[materialIndex];
                            break;
                        }
                    }
                }
            }

            if (sourceHairMaterial == null)
                return;

            int replacedMaterialSlots = 0;
            foreach (GameObject hairItem in modResourceLoader.itemPrefabs)
            {
                if (hairItem == null || string.IsNullOrEmpty(hairItem.name))
                    continue;

                bool isHairItem = hairItem.name.StartsWith("Hair", StringComparison.OrdinalIgnoreCase);
                bool isBeardItem = hairItem.name.StartsWith("Beard", StringComparison.OrdinalIgnoreCase);
                if (!isHairItem && !isBeardItem)
                    continue;

                Renderer[] renderers = hairItem.GetComponentsInChildren<Renderer>(true);
                for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
                {
                    Renderer renderer = renderers[rendererIndex];
                    Material[] materials = renderer.sharedMaterials;
                    bool changedMaterial = false;

                    for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                    {
                        Material material = materials[materialIndex];
                        if (material == null)
                            continue;

                        // Only PlayerHair-named slots change; other materials on the same renderer
                        // stay.
                        if (material.name.IndexOf("PlayerHair", StringComparison.OrdinalIgnoreCase) >= 0 &&
                            material != sourceHairMaterial)
                        {
                            materials[materialIndex] = sourceHairMaterial;
                            changedMaterial = true;
                            replacedMaterialSlots++;
                        }
                    }

                    // The array returned by sharedMaterials is a copy, so the change takes effect
                    // only when it is assigned back.
                    if (changedMaterial)
                        renderer.sharedMaterials = materials;
                }
            }

            if (replacedMaterialSlots > 0 && DebugDiagnosticsEnabled)
            {
                Debug.Log(PluginName + ": Rebound " + replacedMaterialSlots +
                    " custom Hair/Beard material slot(s) to vanilla PlayerHair.");
            }
        }

        /// <summary>
        /// Shifts the creator's CusomizationPanel and the panel holding it upward, stretches and
        /// enlarges the bkg image, and hides the vanilla SkinPanel. Every change is additive, so
        /// the panel-ID check keeps a second call from moving anything again.
        /// </summary>
        public static void EditExistingPanel()
        {
            GameObject startupPanel = FejdStartup.instance != null ? FejdStartup.instance.m_newCharacterPanel : null;
            if (startupPanel == null)
                return;

            RectTransform panel = startupPanel.transform.Find("CusomizationPanel") as RectTransform;
            if (panel == null)
                return;

            int panelId = panel.GetInstanceID();
            if (_lastCreationLayoutRootId == panelId)
                return;

            _lastCreationLayoutRootId = panelId;

            // Example: the customization panel moves up by 165, and the new-character panel moves
            // up by another 115 further down.
            panel.anchoredPosition += new Vector2(0, CharacterCreationLayout.RootOffsetY);

            RectTransform background = panel.Find("bkg") as RectTransform;
            if (background != null)
            {
                background.anchoredPosition += new Vector2(0, CharacterCreationLayout.BackgroundMoveY);
                // bkg's vertical scale is multiplied by 1.4 from its current value.
                background.localScale = new Vector3(background.localScale.x, background.localScale.y * CharacterCreationLayout.BackgroundScaleMultiplierY, background.localScale.z);

                // Example with tattoos on: the height grows by 220 and the centre moves down 110,
                // so with a centred pivot the top edge stays put and the new room opens below.
                float backgroundExtraHeight = TattoosEnabled
                    ? CharacterCreationLayout.BackgroundExtraHeightWithTattoo
                    : CharacterCreationLayout.BackgroundExtraHeightWithoutTattoo;
                background.sizeDelta += new Vector2(0, backgroundExtraHeight);
                background.anchoredPosition += new Vector2(0, -backgroundExtraHeight * 0.5f);
            }

            RectTransform startupPanelRect = startupPanel.GetComponent<RectTransform>();
            if (startupPanelRect != null)
                startupPanelRect.anchoredPosition += new Vector2(0, CharacterCreationLayout.PanelOffsetY);

            Transform skinPanel = panel.Find("SkinPanel");
            if (skinPanel != null)
                skinPanel.gameObject.SetActive(false);
        }

        public static GameObject CreateMainBrivovelPanel()
        {
            GameObject newCharPanel = FejdStartup.instance.m_newCharacterPanel;
            return newCharPanel.transform.Find("CusomizationPanel").gameObject;
        }

        /// <summary>
        /// Builds the creator's skin, hair and eye RGB groups, the height group and the Randomize
        /// and Reset buttons, all cloned from the vanilla tone label and hair tone slider. It then
        /// hides the vanilla skin and hair tone controls and binds the sliders. Returns without
        /// change when the panel, label template or m_hairTone is missing.
        /// </summary>
        public static void CreateHairPanel()
        {
            FejdStartup startup = FejdStartup.instance;
            if (startup == null || startup.m_newCharacterPanel == null) return;

            GameObject newCharPanel = startup.m_newCharacterPanel;
            Transform customizationPanel = newCharPanel.transform.Find("CusomizationPanel");
            if (customizationPanel == null) return;

            GameObject panelObject = customizationPanel.gameObject;
            PlayerCustomizaton customization = newCharPanel.GetComponent<PlayerCustomizaton>();
            if (customization == null) return;

            Transform skinPanelTransform = panelObject.transform.Find("SkinPanel/tone");
            GameObject toneLabelTemplate = skinPanelTransform != null
                ? skinPanelTransform.gameObject
                : null;
            if (toneLabelTemplate == null || customization.m_hairTone == null) return;

            // The cache is cleared before the rebuild so references to old groups are not reused.
            ResetCustomizationUiCache();
            // A template left from an earlier build is reused instead of cloned again; it is
            // hidden at the end so it never shows as a control.
            Transform optionTemplate = customizationPanel.Find("PELVITIX_SliderTemplate");
            GameObject sliderTemplate = optionTemplate != null
                ? optionTemplate.gameObject
                : CreateObjectFrom(customization.m_hairTone.gameObject, panelObject.transform, "PELVITIX_SliderTemplate");
            if (sliderTemplate == null) return;

            // The three groups share the template. Their slider names (RedSkin_Slider, Red_Slider,
            // RedEye_Slider and so on) are what CachePanelsAndSliders looks for.
            CreateCharacterColorSection(panelObject, toneLabelTemplate, "SkinColorGroup", "SKIN COLOR",
                new[] { "RedSkin", "GreenSkin", "BlueSkin" }, sliderTemplate,
                new[] { "$tag_red_slider", "$tag_green_slider", "$tag_blue_slider" }, "$pelvitix_skin_color");

            CreateCharacterColorSection(panelObject, toneLabelTemplate, "HairColorGroup", "HAIR COLOR",
                new[] { "Red", "Green", "Blue" }, sliderTemplate,
                new[] { "$tag_red_slider", "$tag_green_slider", "$tag_blue_slider" }, "$tag_haircolor");

            CreateCharacterColorSection(panelObject, toneLabelTemplate, "EyeColorGroup", "EYE COLOR",
                new[] { "RedEye", "GreenEye", "BlueEye" }, sliderTemplate,
                new[] { "$tag_redeye_slider", "$tag_greeneye_slider", "$tag_blueeye_slider" }, "$tag_eyecolor");

            CreateCharacterHeightGroup(panelObject, toneLabelTemplate, sliderTemplate);
            // Both buttons start at the origin; LayoutCharacterCreationFeatures places them later.
            CreateRandomizeButton(panelObject.transform, Vector2.zero, customization);
            CreateResetButton(panelObject.transform, Vector2.zero, customization);

            Transform skinPanelObj = panelObject.transform.Find("SkinPanel");
            if (skinPanelObj != null)
                skinPanelObj.gameObject.SetActive(false);
            if (customization.m_skinHue != null)
                customization.m_skinHue.gameObject.SetActive(false);
            if (customization.m_hairTone != null)
                customization.m_hairTone.gameObject.SetActive(false);
            sliderTemplate.SetActive(false);

            // uiPanel marks this panel as built for NeedsCharacterCreationUiBuild.
            uiPanel = panelObject;
            EnsureCustomizationEventBindings(customization);
        }

        /// <summary>
        /// Replaces any group of this name with a new centred group holding a title and up to three
        /// label-and-slider rows. If the cloned title lacks a RectTransform or a TextMeshProUGUI,
        /// the group is destroyed and nothing is built.
        /// </summary>
        private static void CreateCharacterColorSection(GameObject parent, GameObject toneRef,
            string groupName, string sectionTitle, string[] colorNames, GameObject sliderTemplate,
            string[] translationNames, string panelLabel)
        {
            if (parent == null || toneRef == null || sliderTemplate == null)
                return;

            Transform existingGroup = parent.transform.Find(groupName);
            if (existingGroup != null)
                UnityEngine.Object.Destroy(existingGroup.gameObject);

            GameObject group = new GameObject(groupName, typeof(RectTransform));
            RectTransform groupRect = group.GetComponent<RectTransform>();
            groupRect.SetParent(parent.transform, false);
            groupRect.anchorMin = new Vector2(0.5f, 0.5f);
            groupRect.anchorMax = new Vector2(0.5f, 0.5f);
            groupRect.pivot = new Vector2(0.5f, 0.5f);
            // Groups are 190 by 145 and centred on the parent until the stack layout moves them.
            groupRect.sizeDelta = new Vector2(CharacterCreationLayout.ColorGroupWidth, CharacterCreationLayout.ColorGroupHeight);

            GameObject title = CreateObjectFrom(toneRef, group.transform, sectionTitle + "_Title");
            RectTransform titleRect = title != null ? title.GetComponent<RectTransform>() : null;
            TMPro.TextMeshProUGUI titleText = title != null
                ? title.GetComponent<TMPro.TextMeshProUGUI>()
                : null;
            if (titleRect == null || titleText == null)
            {
                if (title != null)
                    UnityEngine.Object.Destroy(title);
                UnityEngine.Object.Destroy(group);
                return;
            }

            // The title is registered under panelLabel, so RefreshLabels relocalizes it when the
            // language changes.
            AddLabel(ref titleText, panelLabel);
            titleText.SetText(Localization.instance != null ? Localization.instance.Localize(panelLabel) : sectionTitle);
            // The title font is 18% larger than the label template's.
            titleText.fontSize *= 1.18f;

            ConfigureCharacterGroupChild(titleRect, CharacterCreationLayout.ColorTitleY);
            title.SetActive(true);

            // Rows step down from the first row at fixed intervals: y = -35, -75 and -115. Entries
            // past the third are ignored.
            for (int i = 0; i < colorNames.Length && i < 3; i++)
            {
                float localY = CharacterCreationLayout.ColorFirstRowY - CharacterCreationLayout.ColorRowPitch * i;
                CreateCharacterSliderRow(group, toneRef, sliderTemplate, colorNames[i],
                    translationNames[i], colorNames[i] + "Row", localY);
            }

            group.SetActive(true);
        }

        /// <summary>
        /// Builds the HeightGroup with a label and one slider limited to -0.05 to 0.05, the same
        /// range SetEditorHeight clamps to.
        /// </summary>
        private static void CreateCharacterHeightGroup(GameObject parent, GameObject labelTemplate, GameObject sliderTemplate)
        {
            if (parent == null || labelTemplate == null || sliderTemplate == null)
                return;

            Transform existingGroup = parent.transform.Find("HeightGroup");
            if (existingGroup != null)
                UnityEngine.Object.Destroy(existingGroup.gameObject);

            GameObject group = new GameObject("HeightGroup", typeof(RectTransform));
            RectTransform groupRect = group.GetComponent<RectTransform>();
            groupRect.SetParent(parent.transform, false);
            groupRect.anchorMin = new Vector2(0.5f, 0.5f);
            groupRect.anchorMax = new Vector2(0.5f, 0.5f);
            groupRect.pivot = new Vector2(0.5f, 0.5f);
            groupRect.sizeDelta = new Vector2(CharacterCreationLayout.HeightGroupWidth, CharacterCreationLayout.HeightGroupHeight);

            // CreateLabel names the label 'Height_Label' and CreateSlider names the slider
            // 'Height_Slider', which CachePanelsAndSliders maps to sliderH.
            CreateLabel(group, labelTemplate, "Height", 0f, "$tag_heightslider", 0f);
            Transform title = group.transform.Find("Height_Label");
            ConfigureCharacterGroupChild(title != null ? title.GetComponent<RectTransform>() : null, CharacterCreationLayout.HeightTitleY);

            GameObject height = CreateSlider(group, sliderTemplate, "Height", 0f);
            RectTransform heightRect = height != null ? height.GetComponent<RectTransform>() : null;
            ConfigureCharacterGroupChild(heightRect, CharacterCreationLayout.HeightSliderY);
            Slider slider = height != null ? height.GetComponent<Slider>() : null;
            if (slider != null)
            {
                slider.minValue = -0.05f;
                slider.maxValue = 0.05f;
            }

            group.SetActive(true);
        }

        /// <summary>
        /// Builds one row, a label and a slider named after controlName (for example
        /// 'RedSkin_Label' and 'RedSkin_Slider'), anchored to the row's top centre.
        /// </summary>
        private static void CreateCharacterSliderRow(GameObject group, GameObject labelTemplate, GameObject sliderTemplate,
            string controlName, string translation, string rowName, float localY)
        {
            if (group == null || labelTemplate == null || sliderTemplate == null)
                return;

            GameObject row = new GameObject(rowName, typeof(RectTransform));
            RectTransform rowRect = row.GetComponent<RectTransform>();
            rowRect.SetParent(group.transform, false);
            rowRect.anchorMin = new Vector2(0.5f, 1f);
            rowRect.anchorMax = new Vector2(0.5f, 1f);
            rowRect.pivot = new Vector2(0.5f, 1f);
            rowRect.sizeDelta = new Vector2(CharacterCreationLayout.ColorRowWidth, CharacterCreationLayout.ColorRowHeight);
            // The row pivot is at its top, so localY is the row's top edge measured from the
            // group's top.
            rowRect.anchoredPosition = new Vector2(0f, localY);

            CreateLabel(row, labelTemplate, controlName, 0f, translation, 0f);
            Transform label = row.transform.Find(controlName + "_Label");
            ConfigureCharacterGroupChild(label != null ? label.GetComponent<RectTransform>() : null, CharacterCreationLayout.ColorRowLabelY);

            GameObject slider = CreateSlider(row, sliderTemplate, controlName, 0f);
            RectTransform sliderRect = slider != null ? slider.GetComponent<RectTransform>() : null;
            ConfigureCharacterGroupChild(sliderRect, CharacterCreationLayout.ColorRowSliderY);
        }

        /// <summary>
        /// Anchors a child to its parent's top centre and places the child's centre localY from
        /// that edge.
        /// </summary>
        private static void ConfigureCharacterGroupChild(RectTransform rect, float localY)
        {
            if (rect == null)
                return;

            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(0f, localY);
        }

        /// <summary>
        /// Starts the creator stack just above the top edge of SexPanel, or HairPanel when SexPanel
        /// is missing. Example: anchor y 200, height 40, pivot 0.5 give top = 200 + 20 + 20 = 240.
        /// </summary>
        internal static void LayoutCharacterCreationFeatures(PlayerCustomizaton customization)
        {
            if (customization == null)
                return;

            Transform root = customization.transform.Find("CusomizationPanel");
            if (root == null)
                return;

            RectTransform anchor = root.Find("SexPanel") as RectTransform;
            if (anchor == null)
                anchor = root.Find("HairPanel") as RectTransform;
            if (anchor == null)
                return;

            // Heights under 34 count as 34, so an unsized anchor still yields a usable top.
            float top = anchor.anchoredPosition.y
                + Mathf.Max(34f, anchor.rect.height) * (1f - anchor.pivot.y)
                + CharacterCreationLayout.StackTopOffsetY;
            LayoutSharedCustomizationStack(root, anchor, top, false);
        }

        /// <summary>
        /// Places the two action buttons side by side, centred on the reference's x, or the single
        /// one that exists. Example: widths 90 and 90 with a gap of 8 span 188, and the centres
        /// land at x - 49 and x + 49. y sits half the taller height below top.
        /// </summary>
        private static void PlaceCharacterActionButtonRow(RectTransform randomize, RectTransform reset, RectTransform reference, float top)
        {
            if (reference == null || (randomize == null && reset == null))
                return;

            if (randomize == null)
            {
                PlaceCharacterFeature(reset, reference, top, 0f);
                return;
            }

            if (reset == null)
            {
                PlaceCharacterFeature(randomize, reference, top, 0f);
                return;
            }

            PrepareCharacterActionButton(randomize, reference);
            PrepareCharacterActionButton(reset, reference);

            float randomizeWidth = GetCharacterActionButtonWidth(randomize);
            float resetWidth = GetCharacterActionButtonWidth(reset);
            float actionHeight = Mathf.Max(GetCharacterActionButtonHeight(randomize), GetCharacterActionButtonHeight(reset));
            float gap = CharacterCreationLayout.ActionButtonHorizontalGap;
            float totalWidth = randomizeWidth + gap + resetWidth;
            float left = reference.anchoredPosition.x - totalWidth * 0.5f;
            float y = top - actionHeight * 0.5f;

            randomize.pivot = new Vector2(0.5f, 0.5f);
            reset.pivot = new Vector2(0.5f, 0.5f);
            randomize.anchoredPosition = new Vector2(left + randomizeWidth * 0.5f, y);
            reset.anchoredPosition = new Vector2(left + randomizeWidth + gap + resetWidth * 0.5f, y);
        }

        private static void PrepareCharacterActionButton(RectTransform button, RectTransform reference)
        {
            button.SetParent(reference.parent, false);
            button.anchorMin = reference.anchorMin;
            button.anchorMax = reference.anchorMax;
            button.localScale = Vector3.one;
        }

        /// <summary>
        /// The width is at least 90 even before layout has sized the button.
        /// </summary>
        private static float GetCharacterActionButtonWidth(RectTransform button)
        {
            return Mathf.Max(CharacterCreationLayout.ActionButtonFallbackWidth, Mathf.Max(button.rect.width, button.sizeDelta.x));
        }

        private static float GetCharacterActionButtonHeight(RectTransform button)
        {
            return Mathf.Max(CharacterCreationLayout.ActionButtonFallbackHeight, Mathf.Max(button.rect.height, button.sizeDelta.y));
        }

        /// <summary>
        /// Returns null for a missing or self-inactive feature, which the stack then skips without
        /// using space.
        /// </summary>
        private static RectTransform FindFeatureRect(Transform root, string name)
        {
            Transform feature = FindDescendantTransform(root, name);
            if (feature == null || !feature.gameObject.activeSelf)
                return null;
            return feature.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Moves feature beside the reference, copies its anchors and pivot, puts its top edge at
        /// top and returns the top for the next feature. Example: top 240, height 76, pivot 0.5
        /// give centre y 202 and a next top of 240 - 76 - 5 = 159.
        /// </summary>
        private static float PlaceCharacterFeature(RectTransform feature, RectTransform reference, float top, float gapAfter)
        {
            if (feature == null || reference == null)
                return top;

            feature.SetParent(reference.parent, false);
            feature.anchorMin = reference.anchorMin;
            feature.anchorMax = reference.anchorMax;
            feature.pivot = reference.pivot;
            feature.localScale = Vector3.one;

            // Heights below 34 are raised to 34, so an empty or unsized feature still takes a row.
            float height = Mathf.Max(34f, Mathf.Max(feature.rect.height, feature.sizeDelta.y));
            Vector2 position = feature.anchoredPosition;
            position.x = reference.anchoredPosition.x;
            position.y = top - height * (1f - feature.pivot.y);
            feature.anchoredPosition = position;
            return top - height - gapAfter;
        }

        /// <summary>
        /// Stacks the nine named features downward from top with their gaps, then puts the action
        /// buttons below the last one. A skipped feature also drops its gap, because the placer
        /// returns top unchanged. The negative hair-to-beard gap pulls the beard panel up into the
        /// hair panel's space.
        /// </summary>
        private static void LayoutSharedCustomizationStack(Transform root, RectTransform target, float top, bool barber)
        {
            string[] names = barber ? BarberFeatureNames : CharacterFeatureNames;
            float[] gaps = new[] {
                CharacterCreationLayout.RaceToBodyGap, CharacterCreationLayout.BodyToHeightGap,
                CharacterCreationLayout.HeightToSkinGap, CharacterCreationLayout.SkinToHairGap,
                CharacterCreationLayout.HairToBeardGap, CharacterCreationLayout.BeardToHairColorGap,
                CharacterCreationLayout.HairColorToTattooGap, CharacterCreationLayout.TattooToEyeColorGap,
                CharacterCreationLayout.EyeColorToActionButtonsGap
            };
            for (int i = 0; i < names.Length; i++)
            {
                RectTransform feature = barber ? FindBarberFeatureRect(root, names[i]) : FindFeatureRect(root, names[i]);
                top = barber ? PlaceBarberFeature(feature, target, top, gaps[i]) : PlaceCharacterFeature(feature, target, top, gaps[i]);
            }

            RectTransform randomize = barber ? FindBarberFeatureRect(root, "PELVITIX_RandomizeButton") : FindFeatureRect(root, "PELVITIX_RandomizeButton");
            RectTransform reset = barber ? FindBarberFeatureRect(root, "PELVITIX_ResetButton") : FindFeatureRect(root, "PELVITIX_ResetButton");
            if (barber)
                PlaceBarberActionButtonRow(randomize, reset, target, top);
            else
                PlaceCharacterActionButtonRow(randomize, reset, target, top);
        }

        /// <summary>
        /// Barber stack order, indexed by position in BuildBarberPanelLayout: 0 race, 1 body type,
        /// 2 height, 3 skin, 4 hair, 5 beard, 6 hair color, 7 tattoo, 8 eye color.
        /// </summary>
        private static readonly string[] BarberStackNames = {
            "BrivovelRacePanelBarber", "BrivovelBodyTypePanelBarber", "HeightGroup",
            "SkinColorGroup", "HairPanel", "BeardPanel", "HairColorGroup",
            "BrivovelTattooPanelBarber", "EyeColorGroup"
        };
        /// <summary>
        /// True inside any BeginBarberPopulation scope. Slider callbacks, Reset, Randomize and the
        /// barber SetPlayerModel patch all check it.
        /// </summary>
        internal static bool BarberUiIsPopulating => _barberPopulationDepth > 0;

        private static IDisposable BeginBarberPopulation()
        {
            return new BarberPopulationScope();
        }

        /// <summary>
        /// True for the current barber instance, and also for any customization with a root panel
        /// that is not the start screen's new-character customization.
        /// </summary>
        private static bool IsBarberCustomization(PlayerCustomizaton customization)
        {
            if (customization == null || customization.m_rootPanel == null)
                return false;
            return PlayerCustomizaton.m_barberInstance == customization || ResolveCreatorStartup(customization) == null;
        }

        /// <summary>
        /// Builds or refreshes the expanded barber UI for the local player unless the SeneaL bridge
        /// already drives this barber.
        /// </summary>
        internal static void ReconcileBarberUi(PlayerCustomizaton customization)
        {
            if (customization == null || customization.m_rootPanel == null || Player.m_localPlayer == null)
                return;

            Vector3 playerHairColor = Player.m_localPlayer.GetHairColor();
            if (!SeneaLUiBridge.IsActiveBarberFor(customization))
                EnsureExpandedBarberUi(customization, playerHairColor);
        }

        /// <summary>
        /// Runs under a population scope, so its own slider writes and model changes are ignored.
        /// When the runtime says no build is needed, it only refreshes the viewport, sliders and
        /// editors. Otherwise it builds groups, layout and bindings and records the required
        /// transforms with MarkBuilt. Build failures log once until a later build succeeds.
        /// </summary>
        private static void EnsureExpandedBarberUi(PlayerCustomizaton customization, Vector3 playerHairColor)
        {
            using (BeginBarberPopulation())
            using (RaceCustomizationProfiler.BarberBuild.Auto())
            {
                Player player = Player.m_localPlayer;
                if (player == null || customization == null || customization.m_rootPanel == null)
                    return;

                BarberUiRuntime runtime = BarberUiRuntime.Ensure(customization);
                if (runtime == null)
                    return;

                BrivovelPlayerCustomization brivovel = player.GetComponent<BrivovelPlayerCustomization>();
                if (brivovel == null || !brivovel.AppearanceStateReady)
                    return;

                // Opens a session here as well when none exists yet, for example when the call
                // comes through ReconcileBarberUi.
                if (runtime.Session == null && brivovel != null)
                    runtime.Session = new BarberEditSession(player, brivovel);

                if (!runtime.NeedsBuild())
                {
                    RefreshBarberViewport(customization);
                    SyncRgbSlidersFromPlayer(customization, player);
                    RaceUI.RefreshBarber(customization);
                    BodyTypeUI.RefreshBarber(customization);
                    TattooUI.RefreshBarber(customization);
                    return;
                }

                try
                {
                    // Build order: group the choice widgets, hide the vanilla controls, create the
                    // color groups, then find the host panel again.
                    PrepareBarberChoiceContainers(customization);
                    EditBarberGuiLayout(customization);
                    CreateHairColorBarberGui(customization);
                    GameObject mainPanel = customization.m_rootPanel;
                    Transform hairPanelTransform = mainPanel.transform.Find("BarberHairPanel");
                    if (hairPanelTransform == null)
                        hairPanelTransform = FindDescendantTransform(mainPanel.transform, "BarberHairPanel");
                    // uiHairPanel is the object OnDestroy destroys.
                    uiHairPanel = hairPanelTransform != null ? hairPanelTransform.gameObject : null;
                    if (uiHairPanel != null)
                        uiHairPanel.SetActive(true);

                    // The cache and bindings are updated only after the panels exist, since the
                    // slider lookup searches the built hierarchy.
                    CacheCustomizationPanel(customization);
                    CachePanelsAndSliders();
                    EnsureCustomizationEventBindings(customization);

                    EnsureEyesPrefab();
                    RaceUI.EnsureBarberPanel(customization);
                    BodyTypeUI.EnsureBarberChoice(customization);
                    TattooUI.EnsureBarberPanel(customization);
                    LayoutBarberFeatures(customization);

                    SyncRgbSlidersFromPlayer(customization, player);
                    RaceUI.RefreshBarber(customization);
                    BodyTypeUI.RefreshBarber(customization);
                    TattooUI.RefreshBarber(customization);
                    RefreshLabels();

                    // When races or tattoos are disabled, their slot holds the root panel, so a
                    // panel the config hides does not count against the build.
                    Transform[] requiredTransforms = new[] {
                        sliderR != null ? sliderR.transform : null, sliderG != null ? sliderG.transform : null,
                        sliderB != null ? sliderB.transform : null, sliderSR != null ? sliderSR.transform : null,
                        sliderSG != null ? sliderSG.transform : null, sliderSB != null ? sliderSB.transform : null,
                        sliderER != null ? sliderER.transform : null, sliderEG != null ? sliderEG.transform : null,
                        sliderEB != null ? sliderEB.transform : null, sliderH != null ? sliderH.transform : null,
                        FindDescendantTransform(mainPanel.transform, "PELVITIX_RandomizeButton"),
                        FindDescendantTransform(mainPanel.transform, "PELVITIX_ResetButton"),
                        FindDescendantTransform(mainPanel.transform, "BrivovelBodyTypePanelBarber"),
                        CustomRacesEnabled ? FindDescendantTransform(mainPanel.transform, "BrivovelRacePanelBarber") : mainPanel.transform,
                        TattoosEnabled ? FindDescendantTransform(mainPanel.transform, "BrivovelTattooPanelBarber") : mainPanel.transform,
                        FindDescendantTransform(mainPanel.transform, "PELVITIX_BarberViewport")
                    };
                    // The runtime records these transforms; its NeedsBuild answer decides whether
                    // the next open rebuilds.
                    runtime.MarkBuilt(requiredTransforms);
                    // A success resets the latch, so a later failure is logged again.
                    _barberBuildWarningLogged = false;
                    if (DebugDiagnosticsEnabled)
                        Debug.Log(PluginName + ": expanded Barber UI active on root " + customization.m_rootPanel.GetInstanceID() + ".");
                }
                catch (Exception ex)
                {
                    if (!_barberBuildWarningLogged)
                    {
                        _barberBuildWarningLogged = true;
                        Debug.LogError("BralaTor: failed to build the expanded Barber UI. " +
                            ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the recorded base positions and scales whenever a different barber root appears,
        /// so values from an earlier root are not applied to a new one.
        /// </summary>
        private static void EnsureBarberLayoutRoot(GameObject mainPanel)
        {
            if (mainPanel == null)
                return;

            int rootId = mainPanel.GetInstanceID();
            if (_barberLayoutRootInstanceId == rootId)
                return;

            _barberLayoutRootInstanceId = rootId;
            BarberLayoutBasePositions.Clear();
            BarberLayoutBaseScales.Clear();
        }

        private static void SetBarberBaseOffset(RectTransform rect, Vector2 offset)
        {
            if (rect == null)
                return;

            int rectId = rect.GetInstanceID();
            Vector2 basePosition;
            if (!BarberLayoutBasePositions.TryGetValue(rectId, out basePosition))
            {
                basePosition = rect.anchoredPosition;
                BarberLayoutBasePositions[rectId] = basePosition;
            }

            rect.anchoredPosition = basePosition + offset;
        }

        private static void SetBarberBaseScaleY(RectTransform rect, float scaleY)
        {
            if (rect == null)
                return;

            int rectId = rect.GetInstanceID();
            Vector3 baseScale;
            if (!BarberLayoutBaseScales.TryGetValue(rectId, out baseScale))
            {
                baseScale = rect.localScale;
                BarberLayoutBaseScales[rectId] = baseScale;
            }

            rect.localScale = new Vector3(baseScale.x, scaleY, baseScale.z);
        }

        /// <summary>
        /// Offsets for the barber extension panel. CreateHairColorBarberGui reads the extension
        /// offset, the height and the fallback width.
        /// </summary>
        private static class BarberLayout
        {
            internal const float RootOffsetY = 130f;
            internal const float BackgroundScaleYWithTattoo = 3.65f;
            internal const float BackgroundScaleYWithoutTattoo = 3.30f;
            internal const float BackgroundMoveYWithTattoo = -395f;
            internal const float BackgroundMoveYWithoutTattoo = -350f;
            internal const float ButtonsMoveYWithTattoo = -900f;
            internal const float ButtonsMoveYWithoutTattoo = -815f;
            internal const float TitleOffsetY = 140f;
            internal const float ExtensionOffsetY = -300f;
            internal const float ExtensionHeight = 960f;
            internal const float ExtensionFallbackWidth = 320f;
            internal const float StackTopPadding = 18f;
        }

        /// <summary>
        /// Creator layout constants in canvas units. LayoutSharedCustomizationStack reads the gap
        /// values in stack order.
        /// </summary>
        private static class CharacterCreationLayout
        {
            internal const float RootOffsetY = 165f;
            internal const float BackgroundMoveY = -142f;
            internal const float BackgroundScaleMultiplierY = 1.4f;
            internal const float BackgroundExtraHeightWithTattoo = 220f;
            internal const float BackgroundExtraHeightWithoutTattoo = 170f;
            internal const float PanelOffsetY = 115f;
            internal const float StackTopOffsetY = 20f;
            internal const float RaceToBodyGap = 5f;
            internal const float BodyToHeightGap = 8f;
            internal const float HeightToSkinGap = 5f;
            internal const float SkinToHairGap = 10f;
            internal const float HairToBeardGap = -15f;
            internal const float BeardToHairColorGap = 10f;
            internal const float HairColorToTattooGap = 15f;
            internal const float TattooToEyeColorGap = 0f;
            internal const float EyeColorToActionButtonsGap = 15f;
            internal const float ActionButtonHorizontalGap = 8f;
            internal const float RandomizeBelowTattooGap = -15f;
            internal const float ColorGroupWidth = 190f;
            internal const float ColorGroupHeight = 145f;
            internal const float ColorTitleY = 5f;
            internal const float ColorFirstRowY = -35f;
            internal const float ColorRowPitch = 40f;
            internal const float ColorRowWidth = 190f;
            internal const float ColorRowHeight = 40f;
            internal const float ColorRowLabelY = 10f;
            internal const float ColorRowSliderY = -15f;
            internal const float HeightGroupWidth = 190f;
            internal const float HeightGroupHeight = 72f;
            internal const float HeightTitleY = -5f;
            internal const float HeightSliderY = -38f;
            internal const float ActionButtonFallbackWidth = 90f;
            internal const float ActionButtonFallbackHeight = 34f;
        }

        /// <summary>
        /// Overload that works on the current barber instance.
        /// </summary>
        public static void EditBarberGuiLayout()
        {
            EditBarberGuiLayout(PlayerCustomizaton.m_barberInstance);
        }

        /// <summary>
        /// Hides the vanilla skin panel, skin hue, tone and level widgets and the hair tone and
        /// level sliders on the barber, after resetting the base-position records when the root is
        /// new.
        /// </summary>
        public static void EditBarberGuiLayout(PlayerCustomizaton customization)
        {
            if (customization == null || customization.m_rootPanel == null)
                return;

            GameObject mainPanel = customization.m_rootPanel;
            EnsureBarberLayoutRoot(mainPanel);
            Transform skinPanel = FindDescendantTransform(mainPanel.transform, "SkinPanel");
            if (skinPanel != null)
                skinPanel.gameObject.SetActive(false);
            if (customization.m_skinHue != null)
                customization.m_skinHue.gameObject.SetActive(false);
            SetActiveIfFound(mainPanel.transform, "level", false);
            SetActiveIfFound(mainPanel.transform, "tone", false);
            if (customization.m_hairTone != null)
                customization.m_hairTone.gameObject.SetActive(false);
            if (customization.m_hairLevel != null)
                customization.m_hairLevel.gameObject.SetActive(false);
        }
        private static bool IsInsidePelvitixBarberExtension(Transform transform, Transform root)
        {
            Transform current = transform;
            while (current != null && current != root)
            {
                string name = current.name ?? string.Empty;
                if (string.Equals(name, "BarberHairPanel", StringComparison.Ordinal) ||
                    string.Equals(name, "BrivovelRacePanelBarber", StringComparison.Ordinal) ||
                    string.Equals(name, "BrivovelBodyTypePanelBarber", StringComparison.Ordinal) ||
                    string.Equals(name, "BrivovelTattooPanelBarber", StringComparison.Ordinal))
                    return true;
                if (string.Equals(name, "PELVITIX_RandomizeButton", StringComparison.Ordinal))
                    return true;
                current = current.parent;
            }
            return false;
        }
        public static void CreateHairColorBarberGui()
        {
            CreateHairColorBarberGui(PlayerCustomizaton.m_barberInstance);
        }

        /// <summary>
        /// Finds or creates BarberHairPanel on the barber root, 960 high and placed 300 below the
        /// vanilla HairPanel, or centred when HairPanel is missing. Each color group, the height
        /// group and the two buttons are added only when their controls are absent, so repeated
        /// calls keep existing controls.
        /// </summary>
        public static void CreateHairColorBarberGui(PlayerCustomizaton customization)
        {
            if (customization == null || customization.m_rootPanel == null || customization.m_hairTone == null)
                return;

            GameObject mainPanel = customization.m_rootPanel;
            Transform hairPanelTransform = FindDescendantTransform(mainPanel.transform, "HairPanel");
            RectTransform vanillaHairPanel = hairPanelTransform != null
                ? hairPanelTransform.GetComponent<RectTransform>()
                : null;

            Transform barberPanel = FindDescendantTransform(mainPanel.transform, "BarberHairPanel");
            GameObject barberPanelObject;
            RectTransform barberPanelRect;
            if (barberPanel == null)
            {
                barberPanelObject = new GameObject("BarberHairPanel", typeof(RectTransform));
                // The new panel takes the root's layer, matching the rest of the barber UI.
                barberPanelObject.layer = mainPanel.layer;
                barberPanelRect = barberPanelObject.GetComponent<RectTransform>();
                barberPanelRect.SetParent(mainPanel.transform, false);
                if (vanillaHairPanel != null)
                {
                    barberPanelRect.anchorMin = vanillaHairPanel.anchorMin;
                    barberPanelRect.anchorMax = vanillaHairPanel.anchorMax;
                    barberPanelRect.pivot = new Vector2(0.5f, 0.5f);
                    barberPanelRect.anchoredPosition = new Vector2(vanillaHairPanel.anchoredPosition.x, vanillaHairPanel.anchoredPosition.y + BarberLayout.ExtensionOffsetY);
                    // The width is the vanilla hair panel's width once layout has sized it above
                    // 1, otherwise its sizeDelta, and never under 280.
                    float panelWidth = Mathf.Max(280f,
                        vanillaHairPanel.rect.width > 1f ? vanillaHairPanel.rect.width : vanillaHairPanel.sizeDelta.x);
                    barberPanelRect.sizeDelta = new Vector2(panelWidth, BarberLayout.ExtensionHeight);
                }
                else
                {
                    barberPanelRect.anchorMin = new Vector2(0.5f, 0.5f);
                    barberPanelRect.anchorMax = new Vector2(0.5f, 0.5f);
                    barberPanelRect.pivot = new Vector2(0.5f, 0.5f);
                    barberPanelRect.anchoredPosition = new Vector2(0f, BarberLayout.ExtensionOffsetY);
                    barberPanelRect.sizeDelta = new Vector2(BarberLayout.ExtensionFallbackWidth, BarberLayout.ExtensionHeight);
                }
            }
            else
            {
                barberPanelObject = barberPanel.gameObject;
                barberPanelRect = barberPanel.GetComponent<RectTransform>();
                // An existing panel keeps its width and position; only its height is reset to 960.
                if (barberPanelRect != null)
                    barberPanelRect.sizeDelta = new Vector2(barberPanelRect.sizeDelta.x, BarberLayout.ExtensionHeight);
            }

            barberPanelObject.SetActive(true);

            // Text template search order: the 'tone' label, then the first TextMeshProUGUI under
            // HairPanel, then the first under the whole root.
            GameObject textPrefab = null;
            Transform toneText = FindDescendantTransform(mainPanel.transform, "tone");
            if (toneText != null)
                textPrefab = toneText.gameObject;
            if (textPrefab == null && hairPanelTransform != null)
                textPrefab = FindTextTemplateObject(hairPanelTransform.gameObject);
            if (textPrefab == null)
                textPrefab = FindTextTemplateObject(mainPanel);

            if (textPrefab == null)
            {
                LogWarningOnce("UI/BarberCustomizationUI.cs:2",
                    "BralaTor: Barber text template was not found; expanded controls could not be built.");
                return;
            }

            // The vanilla hair tone slider serves as the template for every barber slider row.
            GameObject sliderPrefab = customization.m_hairTone.gameObject;

            // A group is created when any one of its three sliders is missing.
            if (FindDescendantTransform(barberPanelObject.transform, "RedSkin_Slider") == null ||
                FindDescendantTransform(barberPanelObject.transform, "GreenSkin_Slider") == null ||
                FindDescendantTransform(barberPanelObject.transform, "BlueSkin_Slider") == null)
            {
                CreateCharacterColorSection(barberPanelObject, textPrefab, "SkinColorGroup", "SKIN COLOR",
                    new[] { "RedSkin", "GreenSkin", "BlueSkin" }, sliderPrefab,
                    new[] { "$tag_red_slider", "$tag_green_slider", "$tag_blue_slider" }, "$pelvitix_skin_color");
            }

            if (FindDescendantTransform(barberPanelObject.transform, "Red_Slider") == null ||
                FindDescendantTransform(barberPanelObject.transform, "Green_Slider") == null ||
                FindDescendantTransform(barberPanelObject.transform, "Blue_Slider") == null)
            {
                CreateCharacterColorSection(barberPanelObject, textPrefab, "HairColorGroup", "HAIR COLOR",
                    new[] { "Red", "Green", "Blue" }, sliderPrefab,
                    new[] { "$tag_red_slider", "$tag_green_slider", "$tag_blue_slider" }, "$tag_haircolor");
            }

            if (FindDescendantTransform(barberPanelObject.transform, "RedEye_Slider") == null ||
                FindDescendantTransform(barberPanelObject.transform, "GreenEye_Slider") == null ||
                FindDescendantTransform(barberPanelObject.transform, "BlueEye_Slider") == null)
            {
                CreateCharacterColorSection(barberPanelObject, textPrefab, "EyeColorGroup", "EYE COLOR",
                    new[] { "RedEye", "GreenEye", "BlueEye" }, sliderPrefab,
                    new[] { "$tag_redeye_slider", "$tag_greeneye_slider", "$tag_blueeye_slider" }, "$tag_eyecolor");
            }

            if (FindDescendantTransform(barberPanelObject.transform, "Height_Slider") == null)
                CreateCharacterHeightGroup(barberPanelObject, textPrefab, sliderPrefab);
            if (FindDescendantTransform(barberPanelObject.transform, "PELVITIX_RandomizeButton") == null)
                CreateRandomizeButton(barberPanelObject.transform, Vector2.zero, customization);

            if (FindDescendantTransform(barberPanelObject.transform, "PELVITIX_ResetButton") == null)
                CreateResetButton(barberPanelObject.transform, Vector2.zero, customization);

            // Both references point at the barber panel afterwards.
            uiHairPanel = barberPanelObject;
            barberhairPanel = barberPanelObject.transform;
        }

        /// <summary>
        /// Lays out the barber only once its BarberHairPanel host exists.
        /// </summary>
        private static void LayoutBarberFeatures(PlayerCustomizaton customization)
        {
            if (customization == null || customization.m_rootPanel == null)
                return;

            Transform mainPanel = customization.m_rootPanel.transform;
            RectTransform host = FindDescendantTransform(mainPanel, "BarberHairPanel") as RectTransform;
            if (host == null)
                return;

            BuildBarberPanelLayout(customization);
        }

        private static RectTransform FindBarberFeatureRect(Transform root, string name)
        {
            Transform feature = FindDescendantTransform(root, name);
            if (feature == null || !feature.gameObject.activeSelf)
                return null;
            return feature.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Barber version of PlaceCharacterFeature: centres on x = 0 inside container instead of
        /// copying a reference's anchors and pivot.
        /// </summary>
        private static float PlaceBarberFeature(RectTransform feature, RectTransform container, float top, float gapAfter)
        {
            if (feature == null || container == null)
                return top;

            feature.SetParent(container, false);
            feature.anchorMin = new Vector2(0.5f, 0.5f);
            feature.anchorMax = new Vector2(0.5f, 0.5f);
            feature.localScale = Vector3.one;

            float height = Mathf.Max(34f, Mathf.Max(feature.rect.height, feature.sizeDelta.y));
            Vector2 position = feature.anchoredPosition;
            position.x = 0f;
            position.y = top - height * (1f - feature.pivot.y);
            feature.anchoredPosition = position;
            return top - height - gapAfter;
        }

        /// <summary>
        /// Barber version of the action button row, centred on x = 0 of the container.
        /// </summary>
        private static void PlaceBarberActionButtonRow(RectTransform randomize, RectTransform reset, RectTransform container, float top)
        {
            if (container == null || (randomize == null && reset == null))
                return;

            if (randomize == null)
            {
                PlaceBarberFeature(reset, container, top, 0f);
                return;
            }

            if (reset == null)
            {
                PlaceBarberFeature(randomize, container, top, 0f);
                return;
            }

            PrepareBarberActionButton(randomize, container);
            PrepareBarberActionButton(reset, container);

            float randomizeWidth = GetCharacterActionButtonWidth(randomize);
            float resetWidth = GetCharacterActionButtonWidth(reset);
            float actionHeight = Mathf.Max(GetCharacterActionButtonHeight(randomize), GetCharacterActionButtonHeight(reset));
            float gap = CharacterCreationLayout.ActionButtonHorizontalGap;
            float totalWidth = randomizeWidth + gap + resetWidth;
            float left = -totalWidth * 0.5f;
            float y = top - actionHeight * 0.5f;

            randomize.pivot = new Vector2(0.5f, 0.5f);
            reset.pivot = new Vector2(0.5f, 0.5f);
            randomize.anchoredPosition = new Vector2(left + randomizeWidth * 0.5f, y);
            reset.anchoredPosition = new Vector2(left + randomizeWidth + gap + resetWidth * 0.5f, y);
        }

        private static void PrepareBarberActionButton(RectTransform button, RectTransform container)
        {
            button.SetParent(container, false);
            button.anchorMin = new Vector2(0.5f, 0.5f);
            button.anchorMax = new Vector2(0.5f, 0.5f);
            button.localScale = Vector3.one;
        }
        public static GameObject CreateObjectFrom(GameObject source, Transform parent, string name)
        {
            GameObject clone = Instantiate(source, parent);
            clone.name = name;
            return clone;
        }
        /// <summary>
        /// Remove followed by Add rebinds the key to the newest text, so each translation key
        /// drives only the last label registered under it.
        /// </summary>
        public static void AddLabel(ref TextMeshProUGUI text, string label)
        {
            textMeshProUGUIs.Remove(label);
            textMeshProUGUIs.Add(label, text);
        }

        /// <summary>
        /// Relocalizes every registered label and prunes entries whose text object was destroyed,
        /// since Unity's == null is true for destroyed objects. It then refreshes the Edit button
        /// and title. Without Localization the key is shown minus its leading '$', for example
        /// 'tag_haircolor'.
        /// </summary>
        public static void RefreshLabels()
        {
            List<string> destroyedKeys = null;
            foreach (var kv in textMeshProUGUIs)
            {
                if (kv.Value == null)
                {
                    if (destroyedKeys == null) destroyedKeys = new List<string>();
                    destroyedKeys.Add(kv.Key);
                }
                else
                    kv.Value.text = Localization.instance != null ? Localization.instance.Localize(kv.Key) : kv.Key.TrimStart('$');
            }
            // Removal waits until the loop ends, because a Dictionary cannot change while it is
            // being enumerated.
            if (destroyedKeys != null)
            {
                for (int i = 0; i < destroyedKeys.Count; i++)
                    textMeshProUGUIs.Remove(destroyedKeys[i]);
            }
            // The Edit button and title are localized directly, not through the label dictionary.
            if (editButtonText != null)
                editButtonText.text = Localization.instance.Localize("$tag_edit_character_button");

            if (editTitle != null)
                editTitle.text = Localization.instance.Localize("$tag_edit_character_panel");
        }

        /// <summary>
        /// Maps a localization key, or a plain name for untranslated labels, to the text that shows
        /// it.
        /// </summary>
        public static Dictionary<string, TextMeshProUGUI> textMeshProUGUIs = new Dictionary<string, TextMeshProUGUI>();

        /// <summary>
        /// Clones source as '&lt;name&gt;_Slider' under parent, clears its listeners and centres it
        /// at x = 0 and the given y. Returns null when the clone has no Slider.
        /// </summary>
        public static GameObject CreateSlider(GameObject parent, GameObject source, string name, float y)
        {
            if (parent == null || source == null) return null;

            // The clone is placed at the given y and centered on x = 0.
            GameObject item = CreateObjectFrom(source, parent.transform, name + "_Slider");
            RectTransform sliderRect = item.GetComponent<RectTransform>();
            Slider slider = RebuildSlider(item);

            item.SetActive(true);
            if (sliderRect != null)
                sliderRect.anchoredPosition = new Vector2(0, y);
            return slider != null ? item : null;
        }

        /// <summary>
        /// Returns null for an object without a Slider, otherwise the same Slider with a new, empty
        /// onValueChanged event.
        /// </summary>
        private static Slider RebuildSlider(GameObject sliderObject)
        {
            Slider slider = sliderObject != null ? sliderObject.GetComponent<Slider>() : null;
            if (slider == null)
                return null;

            // The cloned slider can carry arbitrary Inspector callbacks. Keep its visuals,
            // state and bounds, then attach only this plugin's named handlers.
            slider.onValueChanged = new Slider.SliderEvent();
            return slider;
        }

        private static void PositionRandomizeButtonBelowTattoo(PlayerCustomizaton customization, bool barber)
        {
            if (customization == null)
                return;

            Transform root = barber && customization.m_rootPanel != null
                ? customization.m_rootPanel.transform
                : customization.transform;
            Transform[] children = root.GetComponentsInChildren<Transform>(true);
            RectTransform randomize = null;
            RectTransform tattoo = null;
            string tattooName = barber ? "BrivovelTattooPanelBarber" : "BrivovelTattooPanel";

            for (int i = 0; i < children.Length; i++)
            {
                Transform child = children[i];
                if (child == null)
                    continue;

                if (randomize == null && string.Equals(child.name, "PELVITIX_RandomizeButton", StringComparison.Ordinal))
                    randomize = child.GetComponent<RectTransform>();
                if (tattoo == null && string.Equals(child.name, tattooName, StringComparison.Ordinal))
                    tattoo = child.GetComponent<RectTransform>();
                if (randomize != null && tattoo != null)
                    break;
            }

            if (randomize == null || tattoo == null)
                return;

            Transform tattooParent = tattoo.parent;
            if (tattooParent == null)
                return;

            randomize.SetParent(tattooParent, false);
            randomize.anchorMin = tattoo.anchorMin;
            randomize.anchorMax = tattoo.anchorMax;
            randomize.pivot = tattoo.pivot;
            randomize.localScale = Vector3.one;

            float tattooHeight = Mathf.Max(32f, tattoo.rect.height);
            float randomizeHeight = Mathf.Max(32f, randomize.rect.height);
            Vector2 position = tattoo.anchoredPosition;
            position.y -= tattooHeight * 0.5f + randomizeHeight * 0.5f + CharacterCreationLayout.RandomizeBelowTattooGap;
            randomize.anchoredPosition = position;
        }

        /// <summary>
        /// Prefers the start menu's New button as the template and falls back to the
        /// customization's Apply button when that button cannot be found.
        /// </summary>
        private static GameObject FindActionButtonTemplate(PlayerCustomizaton customization)
        {
            Transform newButton = FejdStartup.instance != null && FejdStartup.instance.m_selectCharacterPanel != null
                ? FejdStartup.instance.m_selectCharacterPanel.transform.Find("BottomWindow/New")
                : null;
            GameObject template = newButton != null ? newButton.gameObject : null;
            if (template == null && customization.m_apply != null)
                template = customization.m_apply.gameObject;
            return template;
        }

        /// <summary>
        /// Clones the template as PELVITIX_RandomizeButton, relabels it, hides its gamepad hint and
        /// disables its UIGamePad, then wires its click to RandomizeAppearance for this
        /// customization. Returns null when there is no template or no Button.
        /// </summary>
        private static Button CreateRandomizeButton(Transform parent, Vector2 anchoredPosition, PlayerCustomizaton customization)
        {
            if (parent == null || customization == null)
                return null;

            GameObject template = FindActionButtonTemplate(customization);
            if (template == null)
            {
                LogWarningOnce("UI/CustomizationUICommon.cs:1", "BralaTor: Randomize button template was not found.");
                return null;
            }

            GameObject buttonObject = Instantiate(template, parent);
            buttonObject.name = "PELVITIX_RandomizeButton";
            buttonObject.SetActive(true);

            RectTransform rect = buttonObject.GetComponent<RectTransform>();
            if (rect != null)
            {
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = anchoredPosition;
                rect.localScale = Vector3.one;
            }

            Transform textTransform = buttonObject.transform.Find("Text");
            TMP_Text label = textTransform != null ? textTransform.GetComponent<TMP_Text>() : null;
            if (label != null)
            {
                if (Localization.instance != null)
                    Localization.instance.AddWord("pelvitix_randomize", "RANDOMIZE");
                string localized = Localization.instance != null ? Localization.instance.Localize("$pelvitix_randomize") : "RANDOMIZE";
                // Falls back to the English text when Localize returns empty or echoes the key
                // back.
                label.text = string.IsNullOrEmpty(localized) || localized == "$pelvitix_randomize" ? "RANDOMIZE" : localized;
            }

            Transform hint = buttonObject.transform.Find("gamepad_hint");
            if (hint != null)
                hint.gameObject.SetActive(false);

            UIGamePad gamePad = buttonObject.GetComponent<UIGamePad>();
            if (gamePad != null)
                gamePad.enabled = false;

            Button button = buttonObject.GetComponent<Button>();
            if (button == null)
                return null;

            // The new event object also drops persistent clicks copied from the template, such as
            // Apply's, which RemoveAllListeners keeps.
            button.onClick.RemoveAllListeners();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => RandomizeAppearance(customization));
            return button;
        }

        /// <summary>
        /// Same construction as the Randomize button, wired to ResetAppearance.
        /// </summary>
        private static Button CreateResetButton(Transform parent, Vector2 anchoredPosition, PlayerCustomizaton customization)
        {
            if (parent == null || customization == null)
                return null;

            GameObject template = FindActionButtonTemplate(customization);
            if (template == null)
            {
                LogWarningOnce("UI/CustomizationUICommon.cs:2", "BralaTor: Reset button template was not found.");
                return null;
            }

            GameObject buttonObject = Instantiate(template, parent);
            buttonObject.name = "PELVITIX_ResetButton";
            buttonObject.SetActive(true);

            RectTransform rect = buttonObject.GetComponent<RectTransform>();
            if (rect != null)
            {
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = anchoredPosition;
                rect.localScale = Vector3.one;
            }

            Transform textTransform = buttonObject.transform.Find("Text");
            TMP_Text label = textTransform != null ? textTransform.GetComponent<TMP_Text>() : null;
            if (label != null)
            {
                if (Localization.instance != null)
                    Localization.instance.AddWord("pelvitix_reset", "RESET");
                string localized = Localization.instance != null ? Localization.instance.Localize("$pelvitix_reset") : "RESET";
                label.text = string.IsNullOrEmpty(localized) || localized == "$pelvitix_reset" ? "RESET" : localized;
            }

            Transform hint = buttonObject.transform.Find("gamepad_hint");
            if (hint != null)
                hint.gameObject.SetActive(false);

            UIGamePad gamePad = buttonObject.GetComponent<UIGamePad>();
            if (gamePad != null)
                gamePad.enabled = false;

            Button button = buttonObject.GetComponent<Button>();
            if (button == null)
                return null;

            button.onClick.RemoveAllListeners();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => ResetAppearance(customization));
            return button;
        }

        /// <summary>
        /// Calls both the creator and the barber refresh of each editor, then redraws eyes, race
        /// skin color, tattoo and head attachments on the customization component.
        /// </summary>
        private static void RefreshAppearanceEditors(PlayerCustomizaton customization, BrivovelPlayerCustomization brivovel, Vector3 skin)
        {
            RaceUI.RefreshCharacter(customization);
            RaceUI.RefreshBarber(customization);
            BodyTypeUI.RefreshCharacter(customization);
            BodyTypeUI.RefreshBarber(customization);
            TattooUI.RefreshCharacter(customization);
            TattooUI.RefreshBarber(customization);
            brivovel.RefreshEyesBinding();
            brivovel.RefreshRaceExtraSkinColor(skin, true);
            brivovel.RefreshTattoo(true);
            brivovel.RefreshHeadAttachmentRules();
        }

        /// <summary>
        /// Resets to Human, male body, zero height, no tattoo, the first hair and beard, white
        /// eyes, and the player prefab's hair and skin. Event suppression keeps the slider writes
        /// from echoing, and a final sync reads the applied values back into the sliders.
        /// </summary>
        public static void ResetAppearance(PlayerCustomizaton customization)
        {
            if (BarberUiIsPopulating || customization == null)
                return;

            Player player = GetCustomizationPlayer(customization);
            if (player == null)
                return;

            BrivovelPlayerCustomization brivovel = player.GetComponent<BrivovelPlayerCustomization>();
            if (brivovel == null)
                return;

            CacheCustomizationPanel(customization);
            CachePanelsAndSliders();

            // White is the default when the start screen or its player prefab is unavailable.
            Vector3 hair = Vector3.one;
            Vector3 skin = Vector3.one;
            Color eyes = Color.white;

            GameObject playerPrefab = FejdStartup.instance != null ? FejdStartup.instance.m_playerPrefab : null;
            if (playerPrefab != null)
            {
                Player prefabPlayer = playerPrefab.GetComponent<Player>();
                if (prefabPlayer != null)
                    hair = prefabPlayer.GetHairColor();

                VisEquipment prefabVisEquipment = prefabPlayer != null
                    ? prefabPlayer.m_visEquipment
                    : playerPrefab.GetComponentInChildren<VisEquipment>(true);
                if (prefabVisEquipment != null)
                    skin = prefabVisEquipment.m_skinColor;
            }

            // Suppression keeps the slider writes below from re-entering Apply*. It is reset in
            // finally even if a setter throws.
            _suppressCustomizationEvents = true;
            try
            {
                brivovel.SetRace("Human", true);
                brivovel.SetBodyType(PelvitixBodyType.Male, true);
                SetEditorHeight(customization, 0f);
                brivovel.SetTattoo("None", true);

                // The toggles change without notification, so their listeners are not called.
                if (customization.m_maleToggle != null)
                    customization.m_maleToggle.SetIsOnWithoutNotify(true);
                if (customization.m_femaleToggle != null)
                    customization.m_femaleToggle.SetIsOnWithoutNotify(false);

                // Index 0 is used only when the style list is non-empty.
                if (customization.m_hairs != null && customization.m_hairs.Count > 0)
                    customization.SetHair(0);
                if (customization.m_beards != null && customization.m_beards.Count > 0)
                    customization.SetBeard(0);

                if (sliderH != null) sliderH.SetValueWithoutNotify(0f);

                if (sliderSR != null) sliderSR.SetValueWithoutNotify(skin.x);
                if (sliderSG != null) sliderSG.SetValueWithoutNotify(skin.y);
                if (sliderSB != null) sliderSB.SetValueWithoutNotify(skin.z);
                SetEditorSkinRgb(customization, skin);

                if (sliderR != null) sliderR.SetValueWithoutNotify(hair.x);
                if (sliderG != null) sliderG.SetValueWithoutNotify(hair.y);
                if (sliderB != null) sliderB.SetValueWithoutNotify(hair.z);
                SetEditorHairRgb(customization, hair);

                if (sliderER != null) sliderER.SetValueWithoutNotify(eyes.r);
                if (sliderEG != null) sliderEG.SetValueWithoutNotify(eyes.g);
                if (sliderEB != null) sliderEB.SetValueWithoutNotify(eyes.b);
                SetEditorEyeRgb(customization, eyes);

                RefreshAppearanceEditors(customization, brivovel, skin);
            }
            finally
            {
                _suppressCustomizationEvents = false;
            }

            // The sync runs after suppression ends, so the sliders show the values the player
            // actually holds.
            SyncRgbSlidersFromPlayer(customization, player);
        }

        /// <summary>
        /// Randomizes under event suppression, then syncs the sliders. It picks a race among Human
        /// and any optional race RaceManager knows (only with custom races on), a random body type,
        /// and hair and beard allowed by the tool tier. It also picks random RGB for skin, hair and
        /// eyes, a height within ±0.05, and a random tattoo or None.
        /// </summary>
        public static void RandomizeAppearance(PlayerCustomizaton customization)
        {
            if (BarberUiIsPopulating || customization == null)
                return;

            Player player = GetCustomizationPlayer(customization);
            if (player == null)
                return;

            BrivovelPlayerCustomization brivovel = player.GetComponent<BrivovelPlayerCustomization>();
            if (brivovel == null)
                return;

            CacheCustomizationPanel(customization);
            CachePanelsAndSliders();

            _suppressCustomizationEvents = true;
            try
            {
                // Human is always a candidate; the optional races join only when registered.
                List<string> races = new List<string> { "Human" };
                string[] optionalRaces = { "Alfir", "Dverger", "Fuling" };
                if (CustomRacesEnabled)
                {
                    for (int i = 0; i < optionalRaces.Length; i++)
                    {
                        if (RaceManager.Races.ContainsKey(optionalRaces[i]))
                            races.Add(optionalRaces[i]);
                    }
                }

                // Random.Range with ints excludes the upper bound: with 4 races the index is 0 to
                // 3.
                string race = races[UnityEngine.Random.Range(0, races.Count)];
                brivovel.SetRace(race, true);

                PelvitixBodyType[] bodyTypes = BodyTypeManager.GetAvailableTypes();
                // The body type stays unchanged when no types are available.
                if (bodyTypes != null && bodyTypes.Length != 0)
                    brivovel.SetBodyType(bodyTypes[UnityEngine.Random.Range(0, bodyTypes.Length)], true);

                // A -1 index, returned for a missing or empty style list, leaves the current
                // style.
                int hairIndex = GetRandomAvailableHairIndex(customization);
                if (hairIndex >= 0)
                    customization.SetHair(hairIndex);

                int beardIndex = GetRandomAvailableBeardIndex(customization);
                if (beardIndex >= 0)
                    customization.SetBeard(beardIndex);

                // Random.value lies in [0, 1], so each channel is already inside the clamp range.
                Vector3 skin = new Vector3(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);
                if (sliderSR != null) sliderSR.SetValueWithoutNotify(skin.x);
                if (sliderSG != null) sliderSG.SetValueWithoutNotify(skin.y);
                if (sliderSB != null) sliderSB.SetValueWithoutNotify(skin.z);
                SetEditorSkinRgb(customization, skin);
                brivovel.RefreshRaceExtraSkinColor(skin, true);

                Vector3 hair = new Vector3(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);
                if (sliderR != null) sliderR.SetValueWithoutNotify(hair.x);
                if (sliderG != null) sliderG.SetValueWithoutNotify(hair.y);
                if (sliderB != null) sliderB.SetValueWithoutNotify(hair.z);
                SetEditorHairRgb(customization, hair);

                Color eyes = new Color(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value, 1f);
                if (sliderER != null) sliderER.SetValueWithoutNotify(eyes.r);
                if (sliderEG != null) sliderEG.SetValueWithoutNotify(eyes.g);
                if (sliderEB != null) sliderEB.SetValueWithoutNotify(eyes.b);
                SetEditorEyeRgb(customization, eyes);

                float height = UnityEngine.Random.Range(-0.05f, 0.05f);
                if (sliderH != null) sliderH.SetValueWithoutNotify(height);
                SetEditorHeight(customization, height);

                // With tattoos off or none registered, the tattoo is cleared.
                IReadOnlyList<string> tattoos = TattooManager.Ids;
                if (TattoosEnabled && tattoos != null && tattoos.Count > 0)
                    brivovel.SetTattoo(tattoos[UnityEngine.Random.Range(0, tattoos.Count)], true);
                else
                    brivovel.SetTattoo("None", true);

                RefreshAppearanceEditors(customization, brivovel, skin);
            }
            finally
            {
                _suppressCustomizationEvents = false;
            }

            SyncRgbSlidersFromPlayer(customization, player);
        }

        /// <summary>
        /// Collects the indices usable at toolTier; index 0 is always allowed when its item data
        /// exists. Returns -1 for a null or empty list and 0 when nothing qualifies. Example: tiers
        /// [0, 2, 1] at toolTier 1 allow indices 0 and 2.
        /// </summary>
        private static int GetRandomAvailableStyleIndex(List<ItemDrop> styles, int toolTier)
        {
            if (styles == null || styles.Count == 0)
                return -1;

            List<int> available = new List<int>();
            for (int i = 0; i < styles.Count; i++)
            {
                ItemDrop style = styles[i];
                if (style == null || style.m_itemData == null || style.m_itemData.m_shared == null)
                    continue;

                if (i == 0 || style.m_itemData.m_shared.m_toolTier <= toolTier)
                    available.Add(i);
            }

            return available.Count == 0 ? 0 : available[UnityEngine.Random.Range(0, available.Count)];
        }

        private static int GetRandomAvailableHairIndex(PlayerCustomizaton customization)
        {
            if (customization == null)
                return -1;
            return GetRandomAvailableStyleIndex(customization.m_hairs, customization.m_hairToolTier);
        }

        private static int GetRandomAvailableBeardIndex(PlayerCustomizaton customization)
        {
            if (customization == null)
                return -1;
            return GetRandomAvailableStyleIndex(customization.m_beards, customization.m_hairToolTier);
        }

        /// <summary>
        /// One instance per EnsureCustomizationEventBindings call. Each handler ignores the slider
        /// value and rereads all three related sliders through its Apply* method.
        /// </summary>
        private sealed class SliderCallbacks
        {
            public PlayerCustomizaton customization;
            internal void OnHairRedChanged(float value)
            {
                ApplyHairRgb(this.customization);
            }
            internal void OnHairGreenChanged(float value)
            {
                ApplyHairRgb(this.customization);
            }
            internal void OnHairBlueChanged(float value)
            {
                ApplyHairRgb(this.customization);
            }
            internal void OnSkinRedChanged(float value)
            {
                ApplySkinRgb(this.customization);
            }
            internal void OnSkinGreenChanged(float value)
            {
                ApplySkinRgb(this.customization);
            }
            internal void OnSkinBlueChanged(float value)
            {
                ApplySkinRgb(this.customization);
            }
            internal void OnEyeRedChanged(float value)
            {
                ApplyEyeRgb(this.customization);
            }
            internal void OnEyeGreenChanged(float value)
            {
                ApplyEyeRgb(this.customization);
            }
            internal void OnEyeBlueChanged(float value)
            {
                ApplyEyeRgb(this.customization);
            }
            internal void OnHeightChanged(float value)
            {
                ApplyHeight(this.customization);
            }
        }
        /// <summary>
        /// Adds callback unless this slider is already bound to the same owner. A different owner's
        /// callback is removed first, so each slider carries at most one of these listeners.
        /// </summary>
        private static void BindCustomizationSliderOnce(Slider slider, PlayerCustomizaton owner, UnityAction<float> callback)
        {
            if (slider == null || callback == null)
                return;

            CustomizationSliderBinding binding = SliderBindings.GetOrCreateValue(slider);
            if (binding.Owner == owner && binding.Callback != null)
                return;

            if (binding.Callback != null)
                slider.onValueChanged.RemoveListener(binding.Callback);

            binding.Owner = owner;
            binding.Callback = callback;
            slider.onValueChanged.AddListener(callback);
        }

        /// <summary>
        /// Resolves the sliders for this owner and binds each one; repeat calls for the same owner
        /// leave the existing listeners in place.
        /// </summary>
        private static void EnsureCustomizationEventBindings(PlayerCustomizaton customization)
        {
            // A fresh callbacks object is built on each call and is simply dropped when the
            // sliders are already bound to this owner.
            SliderCallbacks callbacks = new SliderCallbacks();
            callbacks.customization = customization;
            if (callbacks.customization == null)
                return;

            CacheCustomizationPanel(callbacks.customization);
            CachePanelsAndSliders();

            BindCustomizationSliderOnce(sliderR, callbacks.customization, new UnityAction<float>(callbacks.OnHairRedChanged));
            BindCustomizationSliderOnce(sliderG, callbacks.customization, new UnityAction<float>(callbacks.OnHairGreenChanged));
            BindCustomizationSliderOnce(sliderB, callbacks.customization, new UnityAction<float>(callbacks.OnHairBlueChanged));
            BindCustomizationSliderOnce(sliderSR, callbacks.customization, new UnityAction<float>(callbacks.OnSkinRedChanged));
            BindCustomizationSliderOnce(sliderSG, callbacks.customization, new UnityAction<float>(callbacks.OnSkinGreenChanged));
            BindCustomizationSliderOnce(sliderSB, callbacks.customization, new UnityAction<float>(callbacks.OnSkinBlueChanged));
            BindCustomizationSliderOnce(sliderER, callbacks.customization, new UnityAction<float>(callbacks.OnEyeRedChanged));
            BindCustomizationSliderOnce(sliderEG, callbacks.customization, new UnityAction<float>(callbacks.OnEyeGreenChanged));
            BindCustomizationSliderOnce(sliderEB, callbacks.customization, new UnityAction<float>(callbacks.OnEyeBlueChanged));
            BindCustomizationSliderOnce(sliderH, callbacks.customization, new UnityAction<float>(callbacks.OnHeightChanged));
        }

        /// <summary>
        /// Pushes the three hair sliders to the player unless population or suppression is on, the
        /// owner is not the cached one, or a slider is missing.
        /// </summary>
        private static void ApplyHairRgb(PlayerCustomizaton customization)
        {
            // The owner check drops callbacks from sliders of a customization that is no longer
            // cached.
            if (BarberUiIsPopulating || _suppressCustomizationEvents || customization == null || _cachedCustomizationOwner != customization ||
                sliderR == null || sliderG == null || sliderB == null)
                return;

            SetEditorHairRgb(customization, new Vector3(sliderR.value, sliderG.value, sliderB.value));
        }

        private static void ApplySkinRgb(PlayerCustomizaton customization)
        {
            if (BarberUiIsPopulating || _suppressCustomizationEvents || customization == null || _cachedCustomizationOwner != customization ||
                sliderSR == null || sliderSG == null || sliderSB == null)
                return;

            SetEditorSkinRgb(customization, new Vector3(sliderSR.value, sliderSG.value, sliderSB.value));
        }

        private static void ApplyEyeRgb(PlayerCustomizaton customization)
        {
            if (BarberUiIsPopulating || _suppressCustomizationEvents || customization == null || _cachedCustomizationOwner != customization ||
                sliderER == null || sliderEG == null || sliderEB == null)
                return;

            SetEditorEyeRgb(customization, new Color(sliderER.value, sliderEG.value, sliderEB.value, 1f));
        }

        // Runtime sessions represent one cached customization owner. Expire the identity and every
        // stored color state so a stale UI path cannot reuse another session's colors.
        internal static void ReleaseCustomizationSession(PlayerCustomizaton customization)
        {
            if (customization == null)
                return;

            ReleaseCustomizationSession(customization.GetInstanceID());
        }

        /// <summary>
        /// Removes every stored color for the ID, and clears the slider cache only when that ID is
        /// the current cached owner. An ID of 0 is ignored.
        /// </summary>
        internal static void ReleaseCustomizationSession(int ownerId)
        {
            if (ownerId == 0)
                return;

            ExactSkinRgbStates.Remove(ownerId);
            ExactHairRgbStates.Remove(ownerId);
            PreEnableSkinColors.Remove(ownerId);
            PreEnableHairColors.Remove(ownerId);

            if (_cachedCustomizationOwnerId != ownerId)
                return;

            _cachedCustomizationOwner = null;
            _cachedCustomizationOwnerId = 0;
            ResetCustomizationUiCache();
        }

        /// <summary>
        /// Seeds both exact states with clamped colors, so a later rollback through the guards
        /// lands on these values.
        /// </summary>
        internal static void PrimeExactRgbRollback(PlayerCustomizaton customization,
            Player player, Vector3 skin, Vector3 hair)
        {
            if (customization == null || player == null)
                return;
            SetExactHairRgbState(customization, player, ClampEditorRgb(hair));
            SetExactSkinRgbState(customization, player, ClampEditorRgb(skin));
        }

        /// <summary>
        /// Clamps to 0..1, stores the exact value, then writes the player only when a channel
        /// differs by more than 0.0001. Storing first matters: the SetHairColor prefix replaces the
        /// argument with the stored value, so calling it before storing would reapply the old
        /// color. Returns false without a player.
        /// </summary>
        internal static bool SetEditorHairRgb(PlayerCustomizaton customization, Vector3 hair)
        {
            // This also switches the slider cache to this owner.
            CacheCustomizationPanel(customization);
            Player player = GetCustomizationPlayer(customization);
            if (player == null)
                return false;

            hair = ClampEditorRgb(hair);
            SetExactHairRgbState(customization, player, hair);
            if (!ApproximatelyRgb(player.GetHairColor(), hair))
                player.SetHairColor(hair);
            return true;
        }

        /// <summary>
        /// Skin counterpart of SetEditorHairRgb; it also reapplies the race skin color for the new
        /// value.
        /// </summary>
        internal static bool SetEditorSkinRgb(PlayerCustomizaton customization, Vector3 skin)
        {
            CacheCustomizationPanel(customization);
            Player player = GetCustomizationPlayer(customization);
            if (player == null)
                return false;

            skin = ClampEditorRgb(skin);
            SetExactSkinRgbState(customization, player, skin);
            VisEquipment visEquipment = player.m_visEquipment;
            // With no VisEquipment there is no current color to compare, so the write always
            // happens.
            if (visEquipment == null || !ApproximatelyRgb(visEquipment.m_skinColor, skin))
                player.SetSkinColor(skin);

            BrivovelPlayerCustomization brivovel = player.GetComponent<BrivovelPlayerCustomization>();
            if (brivovel != null)
                brivovel.RefreshRaceExtraSkinColor(skin, false);
            return true;
        }

        /// <summary>
        /// Clamps each channel and sets alpha to 1; returns false without a player or customization
        /// component. Eye color has no exact state and no guard.
        /// </summary>
        internal static bool SetEditorEyeRgb(PlayerCustomizaton customization, Color eyes)
        {
            Player player = GetCustomizationPlayer(customization);
            if (player == null)
                return false;

            BrivovelPlayerCustomization brivovel = player.GetComponent<BrivovelPlayerCustomization>();
            if (brivovel == null)
                return false;

            brivovel.SetEyeColor(new Color(
                Mathf.Clamp01(eyes.r),
                Mathf.Clamp01(eyes.g),
                Mathf.Clamp01(eyes.b),
                1f));
            return true;
        }

        private static Vector3 ClampEditorRgb(Vector3 color)
        {
            return new Vector3(Mathf.Clamp01(color.x), Mathf.Clamp01(color.y), Mathf.Clamp01(color.z));
        }

        /// <summary>
        /// Per-channel tolerance of 0.0001: 0.5 and 0.50005 count as equal, while 0.5 and 0.5002 do
        /// not.
        /// </summary>
        private static bool ApproximatelyRgb(Vector3 a, Vector3 b)
        {
            return Mathf.Abs(a.x - b.x) <= 0.0001f &&
                Mathf.Abs(a.y - b.y) <= 0.0001f &&
                Mathf.Abs(a.z - b.z) <= 0.0001f;
        }

        private static void ApplyHeight(PlayerCustomizaton customization)
        {
            if (BarberUiIsPopulating || _suppressCustomizationEvents || customization == null || _cachedCustomizationOwner != customization || sliderH == null)
                return;

            SetEditorHeight(customization, sliderH.value);
        }

        /// <summary>
        /// Clamps to ±0.05 (0.08 becomes 0.05, for example) and skips SetHeight when the
        /// component's height is already approximately that value.
        /// </summary>
        internal static bool SetEditorHeight(PlayerCustomizaton customization, float height)
        {
            Player player = GetCustomizationPlayer(customization);
            if (player == null)
                return false;

            BrivovelPlayerCustomization brivovel = player.GetComponent<BrivovelPlayerCustomization>();
            if (brivovel == null)
                return false;

            float clampedHeight = Mathf.Clamp(height, -0.05f, 0.05f);
            if (!Mathf.Approximately(clampedHeight, brivovel.height))
                brivovel.SetHeight(clampedHeight);

            return true;
        }

        /// <summary>
        /// Writes every slider from the player without notification. Hair and skin come from the
        /// exact states, seeded from the player's current colors when missing; eyes and height come
        /// from the customization component, or white and 0 without one.
        /// </summary>
        private static void SyncRgbSlidersFromPlayer(PlayerCustomizaton customization, Player player)
        {
            if (customization == null || player == null)
                return;

            CacheCustomizationPanel(customization);
            CachePanelsAndSliders();

            Vector3 hairColor;
            if (!TryGetExactHairRgbState(customization, player, out hairColor))
            {
                hairColor = player.GetHairColor();
                SetExactHairRgbState(customization, player, hairColor);
            }

            Vector3 skinColor;
            if (!TryGetExactSkinRgbState(customization, player, out skinColor))
            {
                skinColor = player.m_visEquipment != null
                    ? player.m_visEquipment.m_skinColor
                    : Vector3.one;
                SetExactSkinRgbState(customization, player, skinColor);
            }

            BrivovelPlayerCustomization brivovel = player.GetComponent<BrivovelPlayerCustomization>();
            Vector3 eyeColor = brivovel != null ? brivovel.eyeColorVector : Vector3.one;
            float height = brivovel != null ? brivovel.height : 0.0f;

            // Suppression together with SetValueWithoutNotify keeps these writes from echoing back
            // into Apply*.
            _suppressCustomizationEvents = true;
            try
            {
                if (sliderR != null) sliderR.SetValueWithoutNotify(hairColor.x);
                if (sliderG != null) sliderG.SetValueWithoutNotify(hairColor.y);
                if (sliderB != null) sliderB.SetValueWithoutNotify(hairColor.z);
                if (sliderSR != null) sliderSR.SetValueWithoutNotify(skinColor.x);
                if (sliderSG != null) sliderSG.SetValueWithoutNotify(skinColor.y);
                if (sliderSB != null) sliderSB.SetValueWithoutNotify(skinColor.z);
                if (sliderER != null) sliderER.SetValueWithoutNotify(eyeColor.x);
                if (sliderEG != null) sliderEG.SetValueWithoutNotify(eyeColor.y);
                if (sliderEB != null) sliderEB.SetValueWithoutNotify(eyeColor.z);
                if (sliderH != null) sliderH.SetValueWithoutNotify(height);
            }
            finally
            {
                _suppressCustomizationEvents = false;
            }
        }

        /// <summary>
        /// Looks only at a direct child with that name and counts its sliders, inactive ones
        /// included.
        /// </summary>
        private static bool HasSliderGroup(Transform root, string name, int requiredSliders)
        {
            if (root == null)
                return false;

            Transform group = root.Find(name);
            return group != null && group.GetComponentsInChildren<Slider>(true).Length >= requiredSliders;
        }

        /// <summary>
        /// Asks for a rebuild when this creator panel is not the one uiPanel points at, or when a
        /// group lost sliders or a button is gone. Returns false for a customization outside the
        /// start screen.
        /// </summary>
        private static bool NeedsCharacterCreationUiBuild(PlayerCustomizaton customization)
        {
            if (customization == null)
                return false;

            FejdStartup startup = ResolveCreatorStartup(customization);
            if (startup == null || startup.m_newCharacterPanel == null)
                return false;

            Transform customizationPanel = startup.m_newCharacterPanel.transform.Find("CusomizationPanel");
            if (customizationPanel == null)
                return false;

            if (uiPanel == null || uiPanel.transform != customizationPanel)
                return true;

            // Rebuild only when a retained slider group or action button is missing.
            return !HasSliderGroup(customizationPanel, "SkinColorGroup", 3)
                || !HasSliderGroup(customizationPanel, "HairColorGroup", 3)
                || !HasSliderGroup(customizationPanel, "EyeColorGroup", 3)
                || !HasSliderGroup(customizationPanel, "HeightGroup", 1)
                || FindDescendantTransform(customizationPanel, "PELVITIX_RandomizeButton") == null
                || FindDescendantTransform(customizationPanel, "PELVITIX_ResetButton") == null;
        }

        private static bool NeedsCharacterCreationUiBuild(FejdStartup startup)
        {
            return startup != null && startup.m_newCharacterPanel != null &&
                NeedsCharacterCreationUiBuild(startup.m_newCharacterPanel
                    .GetComponent<PlayerCustomizaton>());
        }

        /// <summary>
        /// Opens the new-character panel as an editor for the selected profile. It enters edit
        /// mode, swaps Topic for EditTitle, fills in the name, loads eye color and height onto the
        /// current preview, then rebuilds the preview from the profile. A missing panel, field,
        /// profile or title aborts before edit mode is set.
        /// </summary>
        public static void StartCharacterEdit()
        {
            string lang = Localization.instance.GetSelectedLanguage();
            Dictionary<string, string> translations = Launch.GetTranslations(lang);
            Launch.AddTranslations(translations);

            FejdStartup startup = FejdStartup.instance;

            if (startup == null || startup.m_newCharacterPanel == null ||
                startup.m_selectCharacterPanel == null ||
                startup.m_csNewCharacterName == null ||
                startup.m_newCharacterError == null ||
                startup.m_profiles == null ||
                startup.m_profileIndex < 0 ||
                startup.m_profileIndex >= startup.m_profiles.Count || title == null)
                return;

            // Edit mode is set before the panel is activated, so the OnEnable patch that the
            // activation triggers already sees it.
            editingCharacter = true;
            title.gameObject.SetActive(true);

            Transform topic = startup.m_newCharacterPanel.transform.Find("Topic");
            if (topic != null)
            {
                topic.gameObject.SetActive(false);
            }

            PlayerProfile profile = FejdStartup.instance.m_profiles[FejdStartup.instance.m_profileIndex];

            FejdStartup.instance.m_newCharacterPanel.SetActive(true);
            FejdStartup.instance.m_selectCharacterPanel.SetActive(false);
            FejdStartup.instance.m_csNewCharacterName.text = profile.GetName();
            FejdStartup.instance.m_newCharacterError.SetActive(false);

            // Eye color and height go onto the current preview before SetupCharacterPreview, whose
            // postfix loads them again for the rebuilt preview.
            var brivovel = FejdStartup.instance.GetPreviewPlayer()?.GetComponent<BrivovelPlayerCustomization>();
            if (brivovel != null)
            {
                Vector3 pcol = brivovel.GetEyeColorFromPlayerCustomData(FejdStartup.instance.GetPreviewPlayer());
                float height = brivovel.GetHeightFromPlayerCustomData(FejdStartup.instance.GetPreviewPlayer());
                brivovel.SetEyeColor(new Color(pcol.x, pcol.y, pcol.z, 1f));
                brivovel.SetHeight(height);
            }

            FejdStartup.instance.SetupCharacterPreview(profile);
            Gogan.LogEvent("Screen", "Enter", "CreateCharacter", 0L);
        }

        /// <summary>
        /// Returns the object of the first TextMeshProUGUI under root, inactive ones included, or
        /// null.
        /// </summary>
        private static GameObject FindTextTemplateObject(GameObject root)
        {
            if (root == null)
                return null;

            TextMeshProUGUI[] texts = root.GetComponentsInChildren<TextMeshProUGUI>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                if (texts[i] != null)
                    return texts[i].gameObject;
            }

            return null;
        }

        /// <summary>
        /// Gathers the loose hair and beard choice widgets into their panels and hides the vanilla
        /// SkinTone and SexPanel.
        /// </summary>
        private static void PrepareBarberChoiceContainers(PlayerCustomizaton owner)
        {
            Transform root = owner.m_rootPanel.transform;
            GroupFlatBarberChoice(FindDescendantTransform(root, "HairPanel") as RectTransform, owner.m_selectedHair);
            GroupFlatBarberChoice(owner.m_beardPanel, owner.m_selectedBeard);
            SetActiveIfFound(root, "SkinTone", false);
            SetActiveIfFound(root, "SexPanel", false);
        }

        /// <summary>
        /// Moves the siblings between panel and the selected label into panel when each is that
        /// label, a button or a 'Topic'. It acts only when the label is a sibling of panel and not
        /// already inside it.
        /// </summary>
        private static void GroupFlatBarberChoice(RectTransform panel, TMP_Text selected)
        {
            if (panel == null || selected == null || selected.transform.IsChildOf(panel))
                return;
            if (selected.transform.parent != panel.parent)
                return;

            Transform choiceParent = panel.parent;
            // firstIndex is the slot right after panel. The loop runs downward from the label, so
            // each move leaves the indices still to visit unchanged.
            int firstIndex = panel.GetSiblingIndex() + 1;
            int selectedIndex = selected.transform.GetSiblingIndex();
            for (int i = selectedIndex; i >= firstIndex; i--)
            {
                Transform child = choiceParent.GetChild(i);
                if (child == selected.transform ||
                    child.GetComponent<Button>() != null ||
                    string.Equals(child.name, "Topic", StringComparison.OrdinalIgnoreCase))
                    child.SetParent(panel, false);
            }
            // The layout is normalized without a title key, which keeps the existing title text.
            NormalizeBarberChoice(panel, null);
        }

        /// <summary>
        /// Returns the named direct child as a RectTransform, creating one on the parent's layer
        /// when it is absent.
        /// </summary>
        private static RectTransform BarberRect(string name, Transform parent)
        {
            Transform existing = parent.Find(name);
            if (existing != null)
                return existing as RectTransform;
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Reparents rect and sets a single anchor point, the pivot, unit scale, position and size.
        /// </summary>
        private static void BarberBox(RectTransform rect, Transform parent,
            Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
        {
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.localScale = Vector3.one;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Wraps BarberHairPanel in a masked, vertically scrolling viewport with its own scrollbar
        /// and stacks the features in it from the top. Example with every feature enabled and a
        /// 92-high race panel: rows start at 8, 112, 200, 284, 446, 534, 622, 784 and 872, the
        /// buttons sit at 1034 and the host becomes 1080 high.
        /// </summary>
        private static void BuildBarberPanelLayout(PlayerCustomizaton owner)
        {
            RectTransform panel = owner.m_rootPanel.transform as RectTransform;
            RectTransform host = FindDescendantTransform(panel, "BarberHairPanel") as RectTransform;
            if (panel == null || host == null)
                return;

            RectTransform viewport = BarberRect("PELVITIX_BarberViewport", panel);
            // RectMask2D clips the content to the viewport.
            if (viewport.GetComponent<RectMask2D>() == null)
                viewport.gameObject.AddComponent<RectMask2D>();
            ScrollRect scroll = viewport.GetComponent<ScrollRect>();
            if (scroll == null)
                scroll = viewport.gameObject.AddComponent<ScrollRect>();
            // A fully transparent image that still takes raycasts, so drag and wheel input over
            // empty parts of the viewport reaches the ScrollRect.
            Image viewportImage = viewport.GetComponent<Image>();
            if (viewportImage == null)
                viewportImage = viewport.gameObject.AddComponent<Image>();
            viewportImage.color = new Color(0f, 0f, 0f, 0f);
            viewportImage.raycastTarget = true;
            scroll.viewport = viewport;
            scroll.content = host;
            scroll.horizontal = false;
            scroll.vertical = true;
            // BarberScrollSelection owns keyboard/d-pad selection movement.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            scroll.inertia = false;

            RectTransform scrollbar = BarberRect("PELVITIX_BarberScrollbar", panel);
            Image scrollbarImage = scrollbar.GetComponent<Image>();
            if (scrollbarImage == null)
                scrollbarImage = scrollbar.gameObject.AddComponent<Image>();
            scrollbarImage.color = new Color(0.12f, 0.08f, 0.04f, 0.80f);
            RectTransform handle = BarberRect("Handle", scrollbar);
            handle.anchorMin = Vector2.zero;
            handle.anchorMax = Vector2.one;
            handle.pivot = new Vector2(0.5f, 0.5f);
            handle.offsetMin = new Vector2(2f, 0f);
            handle.offsetMax = new Vector2(-2f, 0f);
            Image handleImage = handle.GetComponent<Image>();
            if (handleImage == null)
                handleImage = handle.gameObject.AddComponent<Image>();
            handleImage.color = new Color(0.70f, 0.48f, 0.16f, 1f);
            Scrollbar verticalScrollbar = scrollbar.GetComponent<Scrollbar>();
            if (verticalScrollbar == null)
                verticalScrollbar = scrollbar.gameObject.AddComponent<Scrollbar>();
            // The scrollbar uses Handle as both handle and target graphic, with no color
            // transitions.
            verticalScrollbar.handleRect = handle;
            verticalScrollbar.targetGraphic = handleImage;
            verticalScrollbar.transition = Selectable.Transition.None;
            verticalScrollbar.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = verticalScrollbar;
            // AutoHide hides the bar while the content fits.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // BarberScrollSelection is given the scroll rect it works with.
            BarberScrollSelection selection = viewport.GetComponent<BarberScrollSelection>();
            if (selection == null)
                selection = viewport.gameObject.AddComponent<BarberScrollSelection>();
            selection.Scroll = scroll;

            // The host becomes the scroll content, pinned by its top centre to the top of the
            // viewport.
            host.SetParent(viewport, false);
            host.anchorMin = host.anchorMax = new Vector2(0.5f, 1f);
            host.pivot = new Vector2(0.5f, 1f);
            host.localScale = Vector3.one;
            host.anchoredPosition = Vector2.zero;

            float y = 8f;
            for (int i = 0; i < BarberStackNames.Length; i++)
            {
                // Index 0 is the race panel and index 7 the tattoo panel. Each is left out when
                // its feature is off, and y does not advance for it.
                if ((i == 0 && !CustomRacesEnabled) || (i == 7 && !TattoosEnabled))
                    continue;

                RectTransform feature = FindDescendantTransform(panel, BarberStackNames[i]) as RectTransform;
                if (feature == null)
                    continue;
                // Found features are forced active before they are placed.
                feature.gameObject.SetActive(true);

                // Indices 1, 4, 5 and 7 are arrow-choice panels, normalized below. Indices 3, 6
                // and 8 are color groups, 150 high; 2 is the height group at 72; race is at least
                // 92; the rest are 76.
                bool choice = i == 1 || i == 4 || i == 5 || i == 7;
                float height = i == 0
                    ? Mathf.Max(92f, feature.rect.height)
                    : (i == 3 || i == 6 || i == 8 ? 150f : (i == 2 ? 72f : 76f));
                BarberBox(feature, host, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -y), new Vector2(choice ? 250f : (i == 0 ? 250f : 210f), height));
                if (choice)
                    NormalizeBarberChoice(feature, i == 1 ? "$pelvitix_body_type" : (i == 7 ? "$pelvitix_tattoo" : null));
                // Each row advances y by its height plus 12.
                y += height + 12f;
            }

            RectTransform randomize = FindDescendantTransform(panel, "PELVITIX_RandomizeButton") as RectTransform;
            RectTransform reset = FindDescendantTransform(panel, "PELVITIX_ResetButton") as RectTransform;
            // The buttons are 120 wide at x = -65 and +65, which leaves a 10-unit gap between
            // them.
            if (randomize != null)
                BarberBox(randomize, host, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-65f, -y), new Vector2(120f, 38f));
            if (reset != null)
                BarberBox(reset, host, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(65f, -y), new Vector2(120f, 38f));
            host.sizeDelta = new Vector2(270f, y + 46f);
            // As the last sibling, the viewport draws above the other root children.
            viewport.SetAsLastSibling();
            RefreshBarberViewport(owner);
            // A value of 1 scrolls to the top.
            scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Places the arrow buttons at x -104 and +104, 48 below the top: by 'left' or 'right' in
        /// their names, otherwise the first on the left and the rest on the right. The 'selected'
        /// label goes between them; any other free label becomes a title 14 below the top,
        /// relabelled from titleKey when one is given.
        /// </summary>
        private static void NormalizeBarberChoice(RectTransform panel, string titleKey)
        {
            Button[] buttons = panel.GetComponentsInChildren<Button>(true);
            for (int i = 0; i < buttons.Length; i++)
            {
                RectTransform rect = buttons[i].transform as RectTransform;
                float x = (buttons[i].name ?? string.Empty).ToLowerInvariant().Contains("left") ? -104f
                    : ((buttons[i].name ?? string.Empty).ToLowerInvariant().Contains("right") ? 104f : (i == 0 ? -104f : 104f));
                BarberBox(rect, panel, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f), new Vector2(x, -48f), new Vector2(36f, 36f));
            }

            TMP_Text[] labels = panel.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < labels.Length; i++)
            {
                // Button captions are skipped; only free labels are placed.
                if (labels[i].GetComponentInParent<Button>() != null)
                    continue;
                bool selected = (labels[i].name ?? string.Empty).ToLowerInvariant().Contains("selected");
                BarberBox(labels[i].rectTransform, panel, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f), new Vector2(0f, selected ? -48f : -14f), new Vector2(selected ? 166f : 240f, 30f));
                labels[i].alignment = TextAlignmentOptions.Center;
                if (!selected && titleKey != null)
                    labels[i].text = Localization.instance != null ? Localization.instance.Localize(titleKey) : titleKey;
            }
        }

        /// <summary>
        /// Fits the barber panel to the hosting canvas. It is 300 wide and 32 shorter than the
        /// canvas, but between 160 and 1120 high, with its left edge 16 in from the canvas edge and
        /// centred vertically. It returns early when size, position and viewport offsets already
        /// match. Example: a 1080-high canvas gives 1048.
        /// </summary>
        internal static void RefreshBarberViewport(PlayerCustomizaton owner)
        {
            if (owner == null || owner.m_rootPanel == null)
                return;

            RectTransform panel = owner.m_rootPanel.transform as RectTransform;
            RectTransform viewport = panel != null ? panel.Find("PELVITIX_BarberViewport") as RectTransform : null;
            if (viewport == null)
                return;

            // Size and place the panel from the bounds of the canvas that hosts it.
            Canvas activeCanvas = panel.GetComponentInParent<Canvas>();
            RectTransform canvasRect = activeCanvas != null ? activeCanvas.transform as RectTransform : null;
            // Without a canvas the panel uses 1000 as the available height and sits at (166, 0).
            float availableHeight = 1000f;
            Vector2 panelPosition = new Vector2(166f, 0f);
            if (canvasRect != null && panel.parent != null)
            {
                // The canvas bottom and top are converted into the panel parent's space, so the
                // heights and positions are in the units the panel uses.
                Vector3 parentBottom = panel.parent.InverseTransformPoint(
                    canvasRect.TransformPoint(new Vector3(0f, canvasRect.rect.yMin, 0f)));
                Vector3 parentTop = panel.parent.InverseTransformPoint(
                    canvasRect.TransformPoint(new Vector3(0f, canvasRect.rect.yMax, 0f)));
                availableHeight = Mathf.Abs(parentTop.y - parentBottom.y);

                Vector3 parentLeft = panel.parent.InverseTransformPoint(
                    canvasRect.TransformPoint(new Vector3(canvasRect.rect.xMin, 0f, 0f)));
                RectTransform parentRect = panel.parent as RectTransform;
                Vector2 parentPivot = parentRect != null ? parentRect.rect.center : Vector2.zero;
                // A 16 margin plus 150, half the 300 width, puts the left edge 16 from the canvas
                // edge. Subtracting the parent rect's centre converts this into a position for the
                // centred anchor.
                panelPosition = new Vector2(parentLeft.x + 16f + 150f - parentPivot.x,
                    (parentBottom.y + parentTop.y) * 0.5f - parentPivot.y);
            }

            float panelHeight = Mathf.Min(1120f, Mathf.Max(160f, availableHeight - 32f));
            if (panel.sizeDelta == new Vector2(300f, panelHeight) &&
                panel.anchoredPosition == panelPosition &&
                viewport.offsetMin == new Vector2(12f, 70f) &&
                viewport.offsetMax == new Vector2(-22f, -54f))
                return;

            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.localScale = Vector3.one;
            panel.anchoredPosition = panelPosition;
            panel.sizeDelta = new Vector2(300f, panelHeight);

            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.pivot = new Vector2(0.5f, 0.5f);
            // The viewport leaves 70 at the bottom for the footer buttons and 54 at the top for
            // the title; the right inset of 22 makes room for the 10-wide scrollbar.
            viewport.offsetMin = new Vector2(12f, 70f);
            viewport.offsetMax = new Vector2(-22f, -54f);

            RectTransform scrollbar = panel.Find("PELVITIX_BarberScrollbar") as RectTransform;
            if (scrollbar != null)
            {
                scrollbar.anchorMin = new Vector2(1f, 0f);
                scrollbar.anchorMax = Vector2.one;
                scrollbar.offsetMin = new Vector2(-14f, 70f);
                scrollbar.offsetMax = new Vector2(-4f, -54f);
            }

            // bkg fills the panel and moves behind everything else.
            RectTransform background = FindDescendantTransform(panel, "bkg") as RectTransform;
            if (background != null)
            {
                background.localScale = Vector3.one;
                background.anchorMin = Vector2.zero;
                background.anchorMax = Vector2.one;
                background.offsetMin = background.offsetMax = Vector2.zero;
                background.SetAsFirstSibling();
            }

            // The title sits 26 below the top and is 270 wide.
            RectTransform title = FindDescendantTransform(panel, "title") as RectTransform;
            if (title != null)
                BarberBox(title, panel, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f),
                    new Vector2(0f, -26f), new Vector2(270f, 32f));

            // Apply and Cancel sit 68 left and right of centre.
            PlaceBarberFooterButton(owner.m_apply, panel, -68f);
            PlaceBarberFooterButton(owner.m_cancel, panel, 68f);
        }

        /// <summary>
        /// Shows a footer button 124 by 42, 34 above the bottom edge at the given x, drawn above
        /// the other children.
        /// </summary>
        private static void PlaceBarberFooterButton(Button button, RectTransform root, float x)
        {
            if (button == null)
                return;

            button.gameObject.SetActive(true);
            BarberBox(button.transform as RectTransform, root, new Vector2(0.5f, 0f),
                new Vector2(0.5f, 0.5f), new Vector2(x, 34f), new Vector2(124f, 42f));
            button.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Tries Find first, which is exact and accepts paths, then a case-insensitive match over
        /// root and all its descendants, inactive ones included. It returns the first match in
        /// depth-first order.
        /// </summary>
        private static Transform FindDescendantTransform(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name))
                return null;

            Transform direct = root.Find(name);
            if (direct != null)
                return direct;

            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] != null && string.Equals(transforms[i].name, name, StringComparison.OrdinalIgnoreCase))
                    return transforms[i];
            }

            return null;
        }

        private static void AdjustRectTransformWithMove(Transform parent, string childName, Vector2 move)
        {
            Transform child = parent.Find(childName);

            if (child == null)
                return;

            RectTransform rectTransform = child.GetComponent<RectTransform>();
            rectTransform.anchoredPosition += move;
        }

        private static void AdjustRectTransformWithScale(Transform parent, string childName, Vector3 scale)
        {
            Transform child = parent.Find(childName);

            if (child == null)
                return;

            RectTransform rectTransform = child.GetComponent<RectTransform>();
            rectTransform.localScale = scale;
        }

        private static void AdjustRectTransformWithMoveAndScale(Transform parent, string childName, Vector2 move, Vector3 scale)
        {
            Transform child = parent.Find(childName);

            if (child == null)
                return;

            RectTransform rectTransform = child.GetComponent<RectTransform>();
            rectTransform.anchoredPosition += move;
            rectTransform.localScale = scale;
        }

        private static void AdjustRectTransform(Transform t, Vector2 move)
        {
            RectTransform rectTransform = t.GetComponent<RectTransform>();
            rectTransform.anchoredPosition += move;
        }

        private static void AdjustVisibilityAndOffset(Transform parent, string name, Vector2 offset)
        {
            Transform child = parent.Find(name);

            if (child != null)
            {
                RectTransform rectTransform = child.GetComponent<RectTransform>();
                rectTransform.anchoredPosition += offset;
                child.gameObject.SetActive(true);
            }
        }

        private static void AdjustVisibilityAndOffsetAndAssignSlider(Transform parent, string name, Vector2 offset)
        {
            Transform child = parent.Find(name);

            if (child != null)
            {
                RectTransform rectTransform = child.GetComponent<RectTransform>();
                rectTransform.anchoredPosition += offset;
                child.gameObject.SetActive(true);

                if (name == "Skin slider")
                {
                    sliderS = PlayerCustomizaton.m_barberInstance.m_skinHue;
                }
            }
        }

        /// <summary>
        /// Toggles a direct child by name; a missing child is ignored.
        /// </summary>
        private static void SetActiveIfFound(Transform parent, string name, bool state)
        {
            Transform child = parent.Find(name);
            if (child != null)
                child.gameObject.SetActive(state);
        }

        private static void ClearRuntimeContainerChildren(GameObject container)
        {
            if (container == null)
                return;

            Transform containerTransform = container.transform;
            for (int i = containerTransform.childCount - 1; i >= 0; i--)
            {
                Transform child = containerTransform.GetChild(i);
                if (child != null)
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }

        /// <summary>
        /// Moves a direct child by offset and shows it. When assignSlider is set and the name is
        /// 'Skin slider', it also caches the barber's skin hue slider in sliderS.
        /// </summary>
        public static void AdjustVisibilityAndOffset(Transform parent, string name, Vector2 offset, bool assignSlider = false)
        {
            Transform child = parent.Find(name);
            if (child != null)
            {
                RectTransform rect = child.GetComponent<RectTransform>();
                rect.anchoredPosition += offset;
                child.gameObject.SetActive(true);

                if (assignSlider && name == "Skin slider")
                {
                    sliderS = PlayerCustomizaton.m_barberInstance.m_skinHue;
                }
            }
        }

        private static void DestroyIfFound(Transform parent, string name)
        {
            Transform child = parent.Find(name);
            if (child != null) UnityEngine.Object.Destroy(child.gameObject);
        }

        /// <summary>
        /// Clones source as '&lt;name&gt;_Label' and registers it for RefreshLabels under
        /// translation, or under name when translation is empty. It scales the font to a quarter
        /// and places the label at source's x plus offset and the given y. A clone without a
        /// RectTransform or TextMeshProUGUI is destroyed.
        /// </summary>
        public static void CreateLabel(GameObject parent, GameObject source, string name, float y, string translation = "", float offset = 0f)
        {
            GameObject targetObject = CreateObjectFrom(source, parent.transform, name + "_Label");
            RectTransform rectTransform = targetObject.GetComponent<RectTransform>();
            var text = targetObject.GetComponent<TextMeshProUGUI>();

            if (rectTransform == null || text == null)
            {
                Destroy(targetObject);
                return;
            }

            if (translation == "")
            {
                AddLabel(ref text, name);
                // Untranslated labels show the name as it is.
                text.SetText(name);
            }
            else
            {
                AddLabel(ref text, translation);
                text.SetText(Localization.instance != null ? Localization.instance.Localize(translation) : translation.TrimStart('$'));
            }

            text.fontSize *= 0.25f;

            targetObject.SetActive(true);
            rectTransform.anchoredPosition = new Vector2(source.GetComponent<RectTransform>().anchoredPosition.x + offset, y);
        }

        /// <summary>
        /// Passed from the ShowBarberGui prefix to its postfix and finalizer: the colors captured
        /// before the original, whether they were captured, whether to skip the postfix, and the
        /// population scope to dispose.
        /// </summary>
        private struct BarberOpenState
        {
            public bool HasPlayer;
            public bool Skip;
            public IDisposable Population;
            public Vector3 Hair;
            public Vector3 Skin;
        }

        /// <summary>
        /// Stores the preview's skin and hair under the owner's ID before vanilla OnEnable runs;
        /// skin is stored only when VisEquipment exists.
        /// </summary>
        private static void CaptureColorsBeforeVanillaUi(PlayerCustomizaton customization)
        {
            Player player = GetCustomizationPlayer(customization);
            if (customization == null || player == null)
                return;

            EnsureCustomizationLifetime(customization);
            int ownerId = customization.GetInstanceID();
            if (player.m_visEquipment != null)
                PreEnableSkinColors[ownerId] = player.m_visEquipment.m_skinColor;
            PreEnableHairColors[ownerId] = player.GetHairColor();
        }

        /// <summary>
        /// Chooses the colors to restore: the current ones when structural appearance is yielded,
        /// otherwise the captured ones with the current values as fallback. It returns when skin
        /// has neither. They are stored as exact states first, then written to the player where
        /// they differ, so the guards pass the writes through.
        /// </summary>
        private static void RestoreCapturedColorsAfterVanillaUi(PlayerCustomizaton customization)
        {
            if (customization == null)
                return;

            Player player = GetCustomizationPlayer(customization);
            if (player == null)
                return;

            int ownerId = customization.GetInstanceID();
            Vector3 skin, hair;
            if (CompatibilityManager.YieldStructuralAppearance)
            {
                skin = player.m_visEquipment != null
                    ? player.m_visEquipment.m_skinColor
                    : Vector3.one;
                hair = player.GetHairColor();
            }
            else
            {
                if (!PreEnableSkinColors.TryGetValue(ownerId, out skin))
                {
                    if (player.m_visEquipment == null)
                        return;
                    skin = player.m_visEquipment.m_skinColor;
                }

                if (!PreEnableHairColors.TryGetValue(ownerId, out hair))
                    hair = player.GetHairColor();
            }
            SetExactSkinRgbState(customization, player, skin);
            SetExactHairRgbState(customization, player, hair);

            if (player.m_visEquipment == null ||
                !ApproximatelyRgb(player.m_visEquipment.m_skinColor, skin))
                player.SetSkinColor(skin);

            if (!ApproximatelyRgb(player.GetHairColor(), hair))
                player.SetHairColor(hair);
        }

        /// <summary>
        /// Resolution order: the local player for a barber customization, the preview for the start
        /// screen's panel, then the customization's own player, the barber instance's player and
        /// finally the local player. Exceptions from GetPlayer are swallowed so the next option is
        /// tried.
        /// </summary>
        private static Player GetCustomizationPlayer(PlayerCustomizaton customization)
        {
            if (customization == null)
                return null;

            // Barber UI edits the actual local player.
            if (IsBarberCustomization(customization))
                return Player.m_localPlayer;

            FejdStartup startup = ResolveCreatorStartup(customization);
            if (startup != null)
                return startup.GetPreviewPlayer();

            try
            {
                Player owned = customization.GetPlayer();
                if (owned != null)
                    return owned;
            }
            catch
            {
            }

            if (PlayerCustomizaton.m_barberInstance != null)
            {
                try
                {
                    Player barber = PlayerCustomizaton.m_barberInstance.GetPlayer();
                    if (barber != null)
                        return barber;
                }
                catch
                {
                }
            }

            return Player.m_localPlayer;
        }

        /// <summary>
        /// Returns the start screen only when its new-character panel holds exactly this
        /// customization, checking the singleton first and then a FejdStartup parent. Null
        /// otherwise, which IsBarberCustomization treats as a barber.
        /// </summary>
        internal static FejdStartup ResolveCreatorStartup(PlayerCustomizaton customization)
        {
            if (customization == null)
                return null;

            FejdStartup instance = FejdStartup.instance;
            if (instance != null && instance.m_newCharacterPanel != null &&
                instance.m_newCharacterPanel.GetComponent<PlayerCustomizaton>() == customization)
                return instance;

            FejdStartup parent = customization.GetComponentInParent<FejdStartup>();
            if (parent != null && parent.m_newCharacterPanel != null &&
                parent.m_newCharacterPanel.GetComponent<PlayerCustomizaton>() == customization)
                return parent;
            return null;
        }

        /// <summary>
        /// Adds a PelvitixUiSessionLifetime to the customization's object if it lacks one, and
        /// binds it to this customization on every call.
        /// </summary>
        private static void EnsureCustomizationLifetime(PlayerCustomizaton customization)
        {
            if (customization == null)
                return;

            PelvitixUiSessionLifetime lifetime = customization.GetComponent<PelvitixUiSessionLifetime>();
            if (lifetime == null)
                lifetime = customization.gameObject.AddComponent<PelvitixUiSessionLifetime>();
            lifetime.Bind(customization);
        }

        /// <summary>
        /// Overwrites the owner's skin state with this player and color. The lifetime component is
        /// ensured only when the owner's first entry is added.
        /// </summary>
        private static void SetExactSkinRgbState(PlayerCustomizaton customization, Player player, Vector3 color)
        {
            if (customization == null || player == null)
                return;

            if (!ExactSkinRgbStates.ContainsKey(customization.GetInstanceID()))
                EnsureCustomizationLifetime(customization);
            ExactSkinRgbStates[customization.GetInstanceID()] = new ExactRgbState
            {
                PlayerInstanceId = player.GetInstanceID(),
                Color = color,
                Valid = true
            };
        }

        private static void SetExactHairRgbState(PlayerCustomizaton customization, Player player, Vector3 color)
        {
            if (customization == null || player == null)
                return;

            if (!ExactHairRgbStates.ContainsKey(customization.GetInstanceID()))
                EnsureCustomizationLifetime(customization);
            ExactHairRgbStates[customization.GetInstanceID()] = new ExactRgbState
            {
                PlayerInstanceId = player.GetInstanceID(),
                Color = color,
                Valid = true
            };
        }

        /// <summary>
        /// Fails and leaves white (1, 1, 1) when an argument is null, no entry exists, the entry is
        /// not valid, or it belongs to another player. For example, a state stored for one preview
        /// object is not returned for the next one.
        /// </summary>
        private static bool TryGetExactRgbState(
            Dictionary<int, ExactRgbState> states,
            PlayerCustomizaton customization,
            Player player,
            out Vector3 color)
        {
            color = Vector3.one;
            ExactRgbState state;
            if (states == null || customization == null || player == null ||
                !states.TryGetValue(customization.GetInstanceID(), out state) ||
                !state.Valid || state.PlayerInstanceId != player.GetInstanceID())
                return false;

            color = state.Color;
            return true;
        }

        private static bool TryGetExactSkinRgbState(PlayerCustomizaton customization, Player player, out Vector3 color)
        {
            return TryGetExactRgbState(ExactSkinRgbStates, customization, player, out color);
        }

        private static bool TryGetExactHairRgbState(PlayerCustomizaton customization, Player player, out Vector3 color)
        {
            return TryGetExactRgbState(ExactHairRgbStates, customization, player, out color);
        }

        /// <summary>
        /// True when the bridge owns the customization. Otherwise true only for the cached owner
        /// while it is enabled, and then only for a barber with an active root and a session for
        /// the local player, or for a creator whose new-character panel is active.
        /// </summary>
        private static bool IsCustomizationSessionActive(PlayerCustomizaton customization)
        {
            if (SeneaLUiBridge.Owns(customization))
                return true;

            if (customization == null || _cachedCustomizationOwner != customization ||
                !customization.isActiveAndEnabled)
                return false;

            if (IsBarberCustomization(customization))
            {
                BarberUiRuntime runtime = customization.GetComponent<BarberUiRuntime>();
                return customization.m_rootPanel != null && customization.m_rootPanel.activeInHierarchy &&
                       runtime != null && runtime.Session != null &&
                       runtime.Session.Player == Player.m_localPlayer;
            }

            FejdStartup startup = ResolveCreatorStartup(customization);
            return startup != null && startup.m_newCharacterPanel != null &&
                startup.m_newCharacterPanel.activeInHierarchy;
        }

        /// <summary>
        /// Both guard checks require an active session and a stored state for this owner.
        /// </summary>
        private static bool IsExactSkinRgbUiActive(PlayerCustomizaton customization)
        {
            return IsCustomizationSessionActive(customization) &&
                ExactSkinRgbStates.ContainsKey(customization.GetInstanceID());
        }

        private static bool IsExactHairRgbUiActive(PlayerCustomizaton customization)
        {
            return IsCustomizationSessionActive(customization) &&
                ExactHairRgbStates.ContainsKey(customization.GetInstanceID());
        }
    }
}
