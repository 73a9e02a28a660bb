/*
 * Drives runtime appearance work. One scheduler component, attached to a given object through
 * AttachTo or created on a persistent host by the first Register, keeps a list of controllers and
 * calls ScheduledMaintenance on each at most once every 0.1 seconds of game time. A late-pass
 * component forwards LateUpdate to its bound controller. Write guard helpers touch a Transform
 * only when a value differs. A UI lifetime component releases the customization session by the
 * owner's instance id, and static profiler markers label the related work.
 */
using System.Collections.Generic;
using PlayerColors;
using UnityEngine;
using Unity.Profiling;

namespace PlayerColors
{
    /// <summary>
    /// The very high execution order runs this LateUpdate after components with lower order, so the
    /// pass sees their results for the frame.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    sealed class RaceAnimationCompatibilityLatePass : MonoBehaviour
    {
        BrivovelPlayerCustomization _controller;
        internal void Bind(BrivovelPlayerCustomization controller) { _controller = controller; }
        void LateUpdate() { if (_controller != null) _controller.AnimationCompatibilityLatePass(); }
    }

    /// <summary>
    /// Services all registered controllers from a single Unity Update dispatcher, at most ten passes per second.
    /// </summary>
    public sealed class RuntimeAppearanceScheduler : MonoBehaviour
    {
        /// <summary>
        /// Once set, AttachTo returns early and every later Register reuses this instance.
        /// </summary>
        static RuntimeAppearanceScheduler _instance;
        readonly List<BrivovelPlayerCustomization> _controllers = new List<BrivovelPlayerCustomization>();
        float _nextTick;

        public static void AttachTo(GameObject host)
        {
            if (_instance != null || host == null) return;
            _instance = host.GetComponent<RuntimeAppearanceScheduler>();
            if (_instance == null) _instance = host.AddComponent<RuntimeAppearanceScheduler>();
        }

        public static void Register(BrivovelPlayerCustomization controller)
        {
            if (controller == null) return;
            if (_instance == null)
            {
                // DontDestroyOnLoad keeps the lazily created host and its controller list across
                // scene loads.
                GameObject host = new GameObject("_PELVITIX_RuntimeAppearanceScheduler");
                DontDestroyOnLoad(host);
                _instance = host.AddComponent<RuntimeAppearanceScheduler>();
            }
            // The Contains check stops duplicates, so each controller is serviced once per tick.
            if (!_instance._controllers.Contains(controller)) _instance._controllers.Add(controller);
        }

        public static void Unregister(BrivovelPlayerCustomization controller)
        {
            if (_instance != null && controller != null) _instance._controllers.Remove(controller);
        }

        void Update()
        {
            float now = Time.time;
            if (now < _nextTick) return;
            // Example: a pass at time 5.03 sets the next one to 5.13, and frames before then
            // return early; _nextTick starts at zero, so the first Update always runs.
            _nextTick = now + 0.1f;
            // Walking backwards lets RemoveAt drop destroyed controllers without skipping the
            // following entry.
            for (int i = _controllers.Count - 1; i >= 0; i--)
            {
                BrivovelPlayerCustomization controller = _controllers[i];
                if (controller == null) { _controllers.RemoveAt(i); continue; }
                controller.ScheduledMaintenance(now);
            }
        }
    }

    static class AppearanceWriteGuard
    {
        internal static void SetPose(Transform target, Vector3 position, Quaternion rotation)
        {
            // Vector3 and Quaternion Equals compare components exactly, so any change, however
            // small, is still written.
            if (!target.position.Equals(position) || !target.rotation.Equals(rotation)) target.SetPositionAndRotation(position, rotation);
        }

        internal static void SetLocalScale(Transform target, Vector3 scale) { if (!target.localScale.Equals(scale)) target.localScale = scale; }
    }

    // Releases the customization session whenever the owning UI is disabled or destroyed.
    internal sealed class PelvitixUiSessionLifetime : MonoBehaviour
    {
        /// <summary>
        /// Remains zero if Bind gets a null owner or is never called.
        /// </summary>
        int _ownerId;

        internal void Bind(PlayerCustomizaton owner)
        {
            if (owner == null) return;
            _ownerId = owner.GetInstanceID();
        }

        void OnDisable() { Launch.ReleaseCustomizationSession(_ownerId); }
        /// <summary>
        /// Destroying an enabled object fires OnDisable and then OnDestroy, so the release can run
        /// twice for one id.
        /// </summary>
        void OnDestroy() { Launch.ReleaseCustomizationSession(_ownerId); }
    }

    internal static class RaceCustomizationProfiler
    {
        internal static readonly ProfilerMarker Model = new ProfilerMarker("BrivovelRace/Model.LateUpdate");
        internal static readonly ProfilerMarker Maintenance = new ProfilerMarker("BrivovelRace/Model.Maintenance");
        internal static readonly ProfilerMarker Sockets = new ProfilerMarker("BrivovelRace/Model.Sockets");
        internal static readonly ProfilerMarker Mounted = new ProfilerMarker("BrivovelRace/Compatibility.Mounted");
        internal static readonly ProfilerMarker BarberBuild = new ProfilerMarker("BrivovelRace/UI.BarberBuild");
    }
}
