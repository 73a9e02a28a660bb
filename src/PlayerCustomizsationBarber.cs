/*
 * Supports a barber customization panel. BarberUiRuntime attaches to a PlayerCustomizaton and
 * polls every half second while the panel is visible, refreshing the viewport and rebuilding the
 * UI when needed. When the panel is hidden, disabled or destroyed, it rolls back the open
 * BarberEditSession and releases the customization session. BarberEditSession snapshots the
 * player's hair, beard, colors, controller settings and selected custom data keys so Restore can
 * undo edits. BarberScrollSelection scrolls a ScrollRect so the selected UI element stays inside
 * its viewport.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using HarmonyLib;
using LitJson;

namespace PlayerColors
{
    internal sealed class BarberUiRuntime : MonoBehaviour
    {
        private PlayerCustomizaton _owner;
        private GameObject _builtRoot;
        private Transform[] _required;
        private bool _builtWithRaces;
        private bool _builtWithTattoos;
        private float _nextCheck;
        private bool _wasVisible;

        internal BarberEditSession Session;

        /// <summary>
        /// Returns null when the owner has no root panel or ResolveCreatorStartup returns an object
        /// for it. Otherwise it reuses or adds one runtime per owner and rebinds it.
        /// </summary>
        internal static BarberUiRuntime Ensure(PlayerCustomizaton owner)
        {
            if (owner == null || owner.m_rootPanel == null || Launch.ResolveCreatorStartup(owner) != null)
            {
                return null;
            }

            var runtime = owner.GetComponent<BarberUiRuntime>();
            if (runtime == null)
            {
                runtime = owner.gameObject.AddComponent<BarberUiRuntime>();
            }
            runtime._owner = owner;
            return runtime;
        }

        /// <summary>
        /// A rebuild is needed unless three things hold: the root panel is the one recorded by
        /// MarkBuilt, the race and tattoo switches are unchanged, and every required transform
        /// still sits under that root. A destroyed or reparented transform forces a rebuild.
        /// </summary>
        internal bool NeedsBuild()
        {
            if (_builtRoot != null && _owner != null && _owner.m_rootPanel == _builtRoot &&
                _builtWithRaces == Launch.CustomRacesEnabled && _builtWithTattoos == Launch.TattoosEnabled &&
                _required != null)
            {
                for (int i = 0; i < _required.Length; i++)
                {
                    if (_required[i] == null || !_required[i].IsChildOf(_builtRoot.transform))
                    {
                        return true;
                    }
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Call this after building so that NeedsBuild compares against the current panel and
        /// settings. It reads _owner, so Ensure must run first.
        /// </summary>
        internal void MarkBuilt(Transform[] required)
        {
            _required = required;
            _builtRoot = _owner.m_rootPanel;
            _builtWithRaces = Launch.CustomRacesEnabled;
            _builtWithTattoos = Launch.TattoosEnabled;
        }

        private void Update()
        {
            // While SeneaLUiBridge reports an active barber for this owner, the session is dropped
            // without calling Restore.
            if (SeneaLUiBridge.IsActiveBarberFor(_owner))
            {
                Session = null;
                return;
            }
            
            if (_owner == null || _owner.m_rootPanel == null)
            {
                ReleaseClosedSession();
                Destroy(this);
                return;
            }

            // Hiding the panel or losing the local player counts as an implicit cancel and rolls
            // back the edits. This happens only once, because ReleaseClosedSession clears both
            // _wasVisible and Session.
            if (!_owner.m_rootPanel.activeInHierarchy || Player.m_localPlayer == null)
            {
                if (_wasVisible || Session != null)
                {
                    ReleaseClosedSession();
                }
                return;
            }

            _wasVisible = true;

            if (Time.unscaledTime < _nextCheck)
            {
                return;
            }

            // Unscaled time keeps polling while the game is paused. A check at 10.2 s defers the
            // next one until 10.7 s.
            _nextCheck = Time.unscaledTime + 0.5f;

            Launch.RefreshBarberViewport(_owner);

            if (NeedsBuild())
            {
                Launch.ReconcileBarberUi(_owner);
            }
        }

        private void ReleaseClosedSession()
        {
            _wasVisible = false;
            // Session is cleared before Restore, so a second call, such as OnDestroy after
            // OnDisable, does not roll back twice. If Restore fails, the error is logged and the
            // customization session is still released.
            var closing = Session;
            Session = null;
            if (closing != null)
            {
                try
                {
                    closing.Restore();
                }
                catch (Exception ex)
                {
                    Launch.LogWarningOnce(
                        "UI/BarberUiRuntime.cs:rollback",
                        "BralaTor: Barber implicit cancel rollback failed: " + ex);
                }
            }

            if (_owner != null)
            {
                Launch.ReleaseCustomizationSession(_owner);
            }
        }

        private void OnDisable()
        {
            ReleaseClosedSession();
        }

        private void OnDestroy()
        {
            ReleaseClosedSession();
        }

    }

    internal sealed class BarberScrollSelection : MonoBehaviour
    {
        internal ScrollRect Scroll;
        private GameObject _last;

        private void Update()
        {
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected == _last)
            {
                return;
            }
            _last = selected;

            // Acts only when the selection changes to an element inside the scroll content.
            if (Scroll == null || selected == null || Scroll.content == null || Scroll.viewport == null ||
                !selected.transform.IsChildOf(Scroll.content))
                return;
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                Scroll.viewport, selected.transform);
            var viewport = Scroll.viewport.rect;
            // Delta moves the content just far enough to bring the selected element's edge inside
            // the viewport. An element whose top is 30 units above the viewport top gives -30,
            // which lowers the content, and one below the bottom gives a positive shift.
            var delta = bounds.max.y > viewport.yMax ? viewport.yMax - bounds.max.y :
                        bounds.min.y < viewport.yMin ? viewport.yMin - bounds.min.y : 0f;

            if (Mathf.Approximately(delta, 0f)) return;

            var position = Scroll.content.anchoredPosition;
            // The position is clamped to the scrollable range, so content 800 tall in a viewport
            // 300 tall stays between 0 and 500. StopMovement keeps scroll inertia from overriding
            // the jump.
            position.y = Mathf.Clamp(position.y + delta, 0f, Mathf.Max(0f, Scroll.content.rect.height - viewport.height));
            Scroll.StopMovement();
            Scroll.content.anchoredPosition = position;
        }
    }

    internal sealed class BarberEditSession
    {
        internal readonly Player Player;
        internal readonly Vector3 HairColor;
        internal readonly Vector3 SkinColor;
        private readonly string _hair;
        private readonly string _beard;
        private readonly string _race;
        private readonly string _tattoo;
        private readonly PelvitixBodyType _body;
        private readonly Color _eyes;
        private readonly float _height;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>
        /// Skin color falls back to Vector3.one when there is no visual equipment. Only custom data
        /// keys already present are stored.
        /// </summary>
        internal BarberEditSession(Player player, BrivovelPlayerCustomization controller)
        {
            Player = player;
            HairColor = player.GetHairColor();
            SkinColor = player.m_visEquipment != null ? player.m_visEquipment.m_skinColor : Vector3.one;
            _hair = player.GetHair();
            _beard = player.GetBeard();
            _race = controller.raceId;
            _body = controller.bodyType;
            _tattoo = controller.tattooId;
            _eyes = controller.eyeColor;
            _height = controller.height;

            if (player.m_customData != null)
            {
                foreach (var key in Keys)
                {
                    string value;
                    if (player.m_customData.TryGetValue(key, out value))
                    {
                        _values[key] = value;
                    }
                }
            }
        }

        internal void Restore()
        {
            // Rollback only applies when the snapshot's player is still the local player.
            if (Player == null || Player != global::Player.m_localPlayer)
            {
                return;
            }

            var controller = Player.GetComponent<BrivovelPlayerCustomization>();
            if (controller != null)
            {
                // Controller setters run only for values that differ from the snapshot.
                if (controller.bodyType != _body) controller.SetBodyType(_body, true);
                if (controller.raceId != _race) controller.SetRace(_race, true);
                if (controller.tattooId != _tattoo) controller.SetTattoo(_tattoo, true);
                if (!controller.eyeColor.Equals(_eyes)) controller.SetEyeColor(_eyes);
                if (!controller.height.Equals(_height)) controller.SetHeight(_height);
            }

            Player.SetHair(_hair);
            Player.SetBeard(_beard);
            Player.SetHairColor(HairColor);
            Player.SetSkinColor(SkinColor);
            // Keys captured in the snapshot get their old values back. Keys that were absent then
            // are removed, so entries added during editing disappear.
            if (Player.m_customData != null)
            {
                foreach (var key in Keys)
                {
                    string value;
                    if (_values.TryGetValue(key, out value))
                    {
                        Player.m_customData[key] = value;
                    }
                    else
                    {
                        Player.m_customData.Remove(key);
                    }
                }
            }
        }

        private static readonly string[] Keys = new string[]
        {
            "BrivovelRace", "BrivovelBodyType", "BrivovelTattoo", "BrivovelHeight",
            "BrivovelEyesX", "BrivovelEyesY", "BrivovelEyesZ"
        };

    }
}
