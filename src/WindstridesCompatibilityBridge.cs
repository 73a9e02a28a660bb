/*
 * Hooks a bow-pose method of the Windstrides plug-in, which is found by reflection, so that it
 * cooperates with the player customization component. Install looks up the driver type, its
 * ApplyPose method and a Vector3 field, and gives up with a one-time warning when any of them is
 * missing or a lookup throws. Prefix and Finalizer share the saved spine value through Harmony's
 * __state. Only a prefix that swapped the field leaves a Vector3 there, so the end of the pose is
 * paired with its beginning.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PlayerColors
{
    /// <summary>
    /// Brackets the Windstrides bow pose with the race hooks of BrivovelPlayerCustomization: the
    /// prefix skips the pose while riding an Odin Horse, or begins the race pose and swaps the
    /// driver's human spine reference for the live one; the finalizer puts the reference back and
    /// ends the pose, also when ApplyPose throws.
    /// </summary>
    internal static class WindstridesCompatibilityBridge
    {
        /// <summary>
        /// Set by Install, and non-null with type Vector3 whenever the patch exists.
        /// </summary>
        private static FieldInfo _referenceSpine;

        internal static void Install()
        {
            try
            {
                Type driver = CompatibilityManager.FindPluginType(CompatibilityManager.WindstridesGuid, "Windstrides.BowDrawDriver");
                MethodInfo applyPose = driver != null ? AccessTools.Method(driver, "ApplyPose") : null;
                _referenceSpine = driver != null ? AccessTools.Field(driver, "m_referenceSpine") : null;
                // The field must be exactly Vector3, because Prefix and Finalizer read it as
                // Vector3 and store Vector3 values into it.
                if (applyPose == null || _referenceSpine == null || _referenceSpine.FieldType != typeof(Vector3))
                {
                    Launch.LogWarningOnce("Compatibility/WindstridesCompatibilityBridge.cs:1",
                        "BralaTor: Windstrides BowDrawDriver.ApplyPose not found; bow compatibility bridge not installed.");
                    return;
                }

                // The names passed to AccessTools.Method must match the private Prefix and
                // Finalizer methods below.
                new Harmony(Launch.PluginGuid).Patch(applyPose,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(WindstridesCompatibilityBridge), "Prefix")),
                    finalizer: new HarmonyMethod(AccessTools.Method(typeof(WindstridesCompatibilityBridge), "Finalizer")));
            }
            catch (Exception ex)
            {
                Launch.LogWarningOnce("Compatibility/WindstridesCompatibilityBridge.cs:2",
                    "BralaTor: Windstrides bow compatibility bridge installation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// __instance is the driver component. A driver with no BrivovelPlayerCustomization on it
        /// or its parents runs unchanged.
        /// </summary>
        private static bool Prefix(Component __instance, ref object __state)
        {
            BrivovelPlayerCustomization controller = __instance != null ? __instance.GetComponentInParent<BrivovelPlayerCustomization>() : null;
            if (controller == null) return true;

            if (CompatibilityManager.OdinHorseWindstridesCombined && controller.IsMountedOnOdinHorseForCompatibility())
            {
                controller.OnMountedWindstridesPoseSuppressed();
                // Returning false skips ApplyPose. __state stays null, so Finalizer does nothing.
                return false;
            }

            // When the race pose does not begin, __state stays null, so Finalizer neither restores
            // the field nor ends a pose.
            if (!controller.WindstridesBeginBowPose()) return true;
            Vector3 human = (Vector3)_referenceSpine.GetValue(__instance);
            // The human value kept here is what Finalizer writes back.
            __state = human;
            _referenceSpine.SetValue(__instance, controller.WindstridesGetReferenceSpine(human));
            return true;
        }

        private static Exception Finalizer(Component __instance, object __state, Exception __exception)
        {
            if (__state is Vector3)
            {
                _referenceSpine.SetValue(__instance, __state);
                // This also runs when ApplyPose threw. Returning __exception hands the same
                // exception, or null, back to Harmony.
                __instance.GetComponentInParent<BrivovelPlayerCustomization>().WindstridesEndBowPose();
            }
            return __exception;
        }
    }
}
