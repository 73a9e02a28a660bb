/*
 * Adds a BODY TYPE left/right selector to the character creator and the barber screen. It does
 * this by cloning an existing Hair or Beard choice panel, clearing the clone's button listeners
 * and wiring arrows that step the player's body type. Each Ensure method creates its clone on
 * first use, or rebuilds it when the cached panel belongs to another customization or root panel,
 * then shows it and refreshes its label. One panel and label pair is cached in static fields for
 * the character screen and one for the barber. A click goes through ChangeBodyType, which writes
 * the new type to the player's BrivovelPlayerCustomization, and RefreshSelected then reads the
 * type back into the label.
 */
using System;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerColors
{
    public static class BodyTypeUI
    {
        private const string CharacterPanelName = "BrivovelBodyTypePanel";
        /// <summary>
        /// TattooUI looks up a panel by this barber name to stack its own tattoo panel beneath it,
        /// so renaming it changes where the tattoo panel is placed.
        /// </summary>
        private const string BarberPanelName = "BrivovelBodyTypePanelBarber";

        /// <summary>
        /// _characterPanel and _selectedText belong to the character screen, and _owner records
        /// which PlayerCustomizaton built them; the three are reset together when the panel is
        /// rebuilt.
        /// </summary>
        private static GameObject _characterPanel;
        private static GameObject _barberPanel;
        private static TMP_Text _selectedText;
        private static TMP_Text _barberSelectedText;
        private static PlayerCustomizaton _owner;
        /// <summary>
        /// Holds the instance id of the barber root panel the barber clone was built under;
        /// int.MinValue means nothing has been built yet, and any mismatch makes EnsureBarberChoice
        /// rebuild.
        /// </summary>
        private static int _barberRootInstanceId = int.MinValue;

        /// <summary>
        /// Registers English defaults for the header and every body type label, e.g. key
        /// pelvitix_body_male3 with the word Male3. It uses the given Localization, else the global
        /// instance, and silently does nothing when neither exists.
        /// </summary>
        public static void AddDefaultLocalization(Localization localization = null)
        {
            var target = localization != null ? localization : Localization.instance;
            if (target == null)
                return;

            target.AddWord("pelvitix_body_type", "BODY TYPE");
            target.AddWord("pelvitix_body_male", "Male");
            target.AddWord("pelvitix_body_female", "Female");
            target.AddWord("pelvitix_body_male2", "Male2");
            target.AddWord("pelvitix_body_male3", "Male3");
            target.AddWord("pelvitix_body_male4", "Male4");
            target.AddWord("pelvitix_body_male5", "Male5");
            target.AddWord("pelvitix_body_male6", "Male6");
            target.AddWord("pelvitix_body_female2", "Female2");
            target.AddWord("pelvitix_body_female3", "Female3");
            target.AddWord("pelvitix_body_female4", "Female4");
            target.AddWord("pelvitix_body_female5", "Female5");
            target.AddWord("pelvitix_body_female6", "Female6");
        }

        /// <summary>
        /// Replaces the creator's male/female toggle row with the cloned selector. The clone is
        /// created as a sibling of the row and copies the row's anchors, pivot and anchored
        /// position, so it takes the row's place while the row is hidden.
        /// </summary>
        public static void EnsureCharacterChoice(PlayerCustomizaton customization)
        {
            if (customization == null || customization.m_maleToggle == null || customization.m_femaleToggle == null)
                return;

            var toggleRow = customization.m_maleToggle.transform.parent;
            if (toggleRow == null)
                return;

            // A cached panel is discarded if a different customization calls in or the panel no
            // longer sits beside the toggle row, so the shared static is never shown under the
            // wrong screen.
            if (_characterPanel != null && (_owner != customization || _characterPanel.transform.parent != toggleRow.parent))
            {
                UnityEngine.Object.Destroy(_characterPanel);
                _characterPanel = null;
                _selectedText = null;
            }

            if (_characterPanel == null)
            {
                // Without a Hair or Beard panel to copy nothing is built; the warning goes through
                // LogWarningOnce under its key, and _characterPanel stays null so the next call
                // searches again.
                var panelTemplate = FindChoiceTemplate(customization.gameObject);
                if (panelTemplate == null)
                {
                    Launch.LogWarningOnce("UI/AppearanceUI.cs:1", "BralaTor: BODY TYPE selector could not find Hair/Beard panel template.");
                    return;
                }

                _characterPanel = UnityEngine.Object.Instantiate(panelTemplate, toggleRow.parent);
                _characterPanel.name = CharacterPanelName;
                _owner = customization;
                var sourceRect = toggleRow as RectTransform;
                var targetRect = _characterPanel.GetComponent<RectTransform>();
                if (sourceRect != null && targetRect != null)
                {
                    targetRect.anchorMin = sourceRect.anchorMin;
                    targetRect.anchorMax = sourceRect.anchorMax;
                    targetRect.pivot = sourceRect.pivot;
                    targetRect.anchoredPosition = sourceRect.anchoredPosition;
                }
                BuildPanel(_characterPanel, customization, out _selectedText);
            }

            // Hiding the toggle row runs on every call, not only when the clone is created, so the
            // row is hidden again even if something has re-shown it.
            toggleRow.gameObject.SetActive(false);
            _characterPanel.SetActive(true);
            RefreshCharacter(customization);
        }

        /// <summary>
        /// Builds the barber-screen selector. The template is searched for first under m_rootPanel,
        /// then under the whole customization object. The clone is parented to Launch.uiHairPanel
        /// when that is set, else to the root panel, and placed 10 units below
        /// BrivovelRacePanelBarber, or below the template when there is no race panel.
        /// </summary>
        public static void EnsureBarberChoice(PlayerCustomizaton customization)
        {
            if (customization == null || customization.m_rootPanel == null)
                return;

            var rootInstanceId = customization.m_rootPanel.GetInstanceID();
            // Staleness is tested two ways: the root instance id differs from the one stored at
            // build time, or the clone is no longer a descendant of the current root's transform.
            var panelIsStale = _barberPanel != null && (_barberRootInstanceId != rootInstanceId || !_barberPanel.transform.IsChildOf(customization.m_rootPanel.transform));
            if (panelIsStale)
            {
                // The barber root can be recreated while the old panel reference still looks alive.
                // DestroyImmediate avoids carrying a stale panel parented into the wrong barber root.
                UnityEngine.Object.DestroyImmediate(_barberPanel);
                _barberPanel = null;
                _barberSelectedText = null;
            }

            if (_barberPanel == null)
            {
                var panelTemplate = FindChoiceTemplate(customization.m_rootPanel);
                if (panelTemplate == null)
                    panelTemplate = FindChoiceTemplate(customization.gameObject);
                if (panelTemplate == null)
                {
                    Launch.LogWarningOnce("UI/AppearanceUI.cs:2", "BralaTor: BODY TYPE Barber selector could not find a live choice template.");
                    return;
                }

                var parent = Launch.uiHairPanel != null ? Launch.uiHairPanel.transform : customization.m_rootPanel.transform;
                _barberPanel = UnityEngine.Object.Instantiate(panelTemplate, parent);
                _barberPanel.name = BarberPanelName;
                _barberRootInstanceId = rootInstanceId;
                var racePanel = FindDescendant(customization.m_rootPanel.transform, "BrivovelRacePanelBarber");
                var anchor = racePanel != null ? racePanel.GetComponent<RectTransform>() : panelTemplate.GetComponent<RectTransform>();
                PositionBelow(_barberPanel, anchor, 10f);
                BuildPanel(_barberPanel, customization, out _barberSelectedText);
            }

            // The parent is activated as well, because an active panel under an inactive parent
            // would stay invisible.
            if (_barberPanel.transform.parent != null)
                _barberPanel.transform.parent.gameObject.SetActive(true);
            _barberPanel.SetActive(true);
            RefreshBarber(customization);
        }

        /// <summary>
        /// Shows the current type on the character label. This is the component's bodyType when the
        /// player has BrivovelPlayerCustomization, the type BodyTypeManager derives from the
        /// player's model index when the player lacks it, and Male when no player resolves. Does
        /// nothing until EnsureCharacterChoice has set _selectedText.
        /// </summary>
        public static void RefreshCharacter(PlayerCustomizaton customization)
        {
            if (customization == null || _selectedText == null) return;
            var player = ResolvePlayer(customization);
            var component = player != null ? player.GetComponent<BrivovelPlayerCustomization>() : null;
            var type = component != null ? component.bodyType : (player != null ? BodyTypeManager.FromModelIndex(player.GetPlayerModel()) : PelvitixBodyType.Male);
            _selectedText.text = LocalizeBodyType(type);
        }

        /// <summary>
        /// _barberSelectedText is null until EnsureBarberChoice has built the panel, and in that
        /// case RefreshSelected returns without doing anything.
        /// </summary>
        public static void RefreshBarber(PlayerCustomizaton customization)
        {
            RefreshSelected(customization, _barberSelectedText);
        }

        /// <summary>
        /// Turns a cloned choice panel into the body type selector and returns its value label
        /// through selectedText, or null when the panel is null. Buttons are picked by names
        /// containing left or right, falling back to the first and second buttons; e.g. with two
        /// buttons named Prev and Next, left becomes buttons[0] and right becomes buttons[1].
        /// </summary>
        private static void BuildPanel(GameObject panel, PlayerCustomizaton customization, out TMP_Text selectedText)
        {
            selectedText = null;
            if (panel == null) return;

            var buttons = panel.GetComponentsInChildren<Button>(true);
            var left = FindNamedButton(buttons, "left");
            var right = FindNamedButton(buttons, "right");
            if (left == null && buttons.Length > 0) left = buttons[0];
            if (right == null && buttons.Length > 1) right = buttons[1];
            // When both lookups land on the same button, right is reset to buttons[1], or to null
            // when the panel has only one button.
            if (right == left) right = buttons.Length > 1 ? buttons[1] : null;
            // The clone's onClick is replaced so that clicks on these copies do not also run the
            // hair or beard handlers copied from the template.
            if (left != null) left = RebuildButton(left.gameObject);
            if (right != null) right = RebuildButton(right.gameObject);

            // Texts are matched by name. The first name containing selected becomes the value
            // label, and the first containing topic or title becomes the header; failing that, the
            // last text is the label and, when there are at least two, the first is the header.
            var texts = panel.GetComponentsInChildren<TMP_Text>(true);
            TMP_Text header = null;
            for (var i = 0; i < texts.Length; i++)
            {
                var name = texts[i].name ?? string.Empty;
                if (selectedText == null && name.IndexOf("selected", StringComparison.OrdinalIgnoreCase) >= 0)
                    selectedText = texts[i];
                if (header == null && (name.IndexOf("topic", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("title", StringComparison.OrdinalIgnoreCase) >= 0))
                    header = texts[i];
            }
            if (selectedText == null && texts.Length > 0) selectedText = texts[texts.Length - 1];
            if (header == null && texts.Length > 1) header = texts[0];
            if (header != null) header.text = Localization.instance != null ? Localization.instance.Localize("$pelvitix_body_type") : "BODY TYPE";

            // An out parameter cannot be used inside a lambda, so the label is copied into a local
            // for the click handlers to capture.
            var selectedForCallbacks = selectedText;
            if (left != null)
            {
                left.onClick.AddListener(() =>
                {
                    ChangeBodyType(customization, -1);
                    RefreshSelected(customization, selectedForCallbacks);
                });
            }
            if (right != null)
            {
                right.onClick.AddListener(() =>
                {
                    ChangeBodyType(customization, 1);
                    RefreshSelected(customization, selectedForCallbacks);
                });
            }
        }

        /// <summary>
        /// Steps the body type by offset (-1 or +1 from the arrows) through
        /// BodyTypeManager.GetByOffset and applies it with SetBodyType(type, true). It is ignored
        /// while Launch.BarberUiIsPopulating is set, or when no player or component resolves, in
        /// which case the following refresh simply redisplays the unchanged type.
        /// </summary>
        private static void ChangeBodyType(PlayerCustomizaton customization, int offset)
        {
            if (Launch.BarberUiIsPopulating)
                return;
            var player = ResolvePlayer(customization);
            if (player == null) return;
            var component = player.GetComponent<BrivovelPlayerCustomization>();
            if (component == null) return;
            var type = BodyTypeManager.GetByOffset(component.bodyType, offset);
            component.SetBodyType(type, true);
        }

        /// <summary>
        /// Uses the same lookup as RefreshCharacter but writes into the label passed in, so each
        /// click handler updates the panel it was built on.
        /// </summary>
        private static void RefreshSelected(PlayerCustomizaton customization, TMP_Text selectedText)
        {
            if (customization == null || selectedText == null)
                return;
            var player = ResolvePlayer(customization);
            var component = player != null ? player.GetComponent<BrivovelPlayerCustomization>() : null;
            var type = component != null ? component.bodyType : (player != null ? BodyTypeManager.FromModelIndex(player.GetPlayerModel()) : PelvitixBodyType.Male);
            selectedText.text = LocalizeBodyType(type);
        }

        /// <summary>
        /// Falls back to BodyTypeManager.GetDisplayName when there is no Localization instance, or
        /// when Localize returns an empty string or the token unchanged, which is treated as a
        /// missing word.
        /// </summary>
        private static string LocalizeBodyType(PelvitixBodyType type)
        {
            var id = BodyTypeManager.GetId(type);
            // The token is built from the lower-cased id, e.g. an id of Female2 gives
            // "$pelvitix_body_female2", which matches the words added in AddDefaultLocalization.
            var token = "$pelvitix_body_" + id.ToLowerInvariant();
            if (Localization.instance != null)
            {
                var localized = Localization.instance.Localize(token);
                if (!string.IsNullOrEmpty(localized) && localized != token)
                    return localized;
            }
            return BodyTypeManager.GetDisplayName(type);
        }

        private static void PositionBelow(GameObject panel, RectTransform anchor, float gap)
        {
            var rect = panel != null ? panel.GetComponent<RectTransform>() : null;
            if (rect == null || anchor == null)
                return;

            // Clone anchors and pivot so the panel scales with its container the same
            // way the Race panel does — the templated Hair/Beard panel can carry shifted
            // anchors from the character-creator layout we copied it from.
            rect.anchorMin = anchor.anchorMin;
            rect.anchorMax = anchor.anchorMax;
            rect.pivot = anchor.pivot;
            rect.localScale = Vector3.one;

            // Heights below 32 are raised to 32 so that a zero or tiny rect still gives a usable
            // shift. Example: anchor height 40 and panel height 20 (raised to 32) with gap 10 move
            // the panel down by 20 + 16 + 10 = 46.
            var anchorHeight = Mathf.Max(32f, anchor.rect.height);
            var panelHeight = Mathf.Max(32f, rect.rect.height);
            var position = anchor.anchoredPosition;
            position.y -= anchorHeight * 0.5f + panelHeight * 0.5f + gap;
            rect.anchoredPosition = position;
        }

        /// <summary>
        /// Prefers HairPanel and falls back to BeardPanel; TattooUI checks the two in the opposite
        /// order.
        /// </summary>
        private static GameObject FindChoiceTemplate(GameObject root)
        {
            if (root == null) return null;
            var hair = FindDescendant(root.transform, "HairPanel");
            if (hair != null) return hair.gameObject;
            var beard = FindDescendant(root.transform, "BeardPanel");
            return beard != null ? beard.gameObject : null;
        }

        /// <summary>
        /// Searches the root and all its descendants, inactive ones included, and returns the first
        /// case-insensitive name match in GetComponentsInChildren order.
        /// </summary>
        private static Transform FindDescendant(Transform root, string name)
        {
            if (root == null) return null;

            var transforms = root.GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < transforms.Length; i++)
            {
                if (string.Equals(transforms[i].name, name, StringComparison.OrdinalIgnoreCase))
                    return transforms[i];
            }

            return null;
        }

        /// <summary>
        /// Returns the first button whose name contains the token in any case, so left also matches
        /// a name such as ButtonLeft.
        /// </summary>
        private static Button FindNamedButton(Button[] buttons, string token)
        {
            if (buttons == null) return null;
            for (var i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] != null && (buttons[i].name ?? string.Empty).IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                    return buttons[i];
            }
            return null;
        }

        /// <summary>
        /// Returns the object's Button with a new, empty onClick and the component enabled, or null
        /// when the object has no Button.
        /// </summary>
        private static Button RebuildButton(GameObject buttonObject)
        {
            var button = buttonObject != null ? buttonObject.GetComponent<Button>() : null;
            if (button == null)
                return null;

            // Remove every inherited listener before adding the panel-specific callback.
            button.onClick = new Button.ButtonClickedEvent();
            button.enabled = true;
            return button;
        }

        /// <summary>
        /// Chooses the player to edit: the local player when this is the barber instance and a
        /// local player exists, the preview player when the customization sits under a FejdStartup,
        /// and otherwise whatever customization.GetPlayer returns.
        /// </summary>
        private static Player ResolvePlayer(PlayerCustomizaton customization)
        {
            if (customization == null) return null;
            if (customization == PlayerCustomizaton.m_barberInstance && Player.m_localPlayer != null)
                return Player.m_localPlayer;
            var startup = customization.GetComponentInParent<FejdStartup>();
            if (startup != null)
                return startup.GetPreviewPlayer();
            return customization.GetPlayer();
        }

    }
}
