/*
 * Adds a TATTOO left/right selector to the character creator and the barber screen by cloning a
 * Beard or Hair choice panel and hiding the nested choice panels inside the copy. Its arrows step
 * the player's tattooId through TattooManager. Both Ensure methods check Launch.TattoosEnabled,
 * and while it is off they hide an existing panel and build nothing. The barber clone is stacked
 * below the body type panel when that exists, else below the race panel, and is rebuilt when the
 * barber root panel changes. DestroyPanels clears all cached state so the next Ensure call starts
 * fresh.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerColors
{
    public static class TattooUI
    {
        private const string CharacterPanelName = "BrivovelTattooPanel";
        private const string BarberPanelName = "BrivovelTattooPanelBarber";

        private static GameObject _characterPanel;
        private static GameObject _barberPanel;
        private static TMP_Text _characterSelected;
        /// <summary>
        /// These are the value labels for each panel, filled in by BuildPanel and reset whenever
        /// their panels are discarded.
        /// </summary>
        private static TMP_Text _barberSelected;

        /// <summary>
        /// Registers English defaults for the header and the None label on the given Localization
        /// or the global instance; does nothing when neither exists.
        /// </summary>
        public static void AddDefaultLocalization(Localization localization = null)
        {
            var target = localization != null ? localization : Localization.instance;
            if (target == null) return;
            target.AddWord("pelvitix_tattoo", "TATTOO");
            target.AddWord("pelvitix_tattoo_none", "None");
        }

        /// <summary>
        /// Builds the character-screen selector on the first call and reshows it on later calls.
        /// The clone is parented next to BrivovelRacePanel when that exists, otherwise next to the
        /// template, and placed 10 units below whichever of the two is the anchor.
        /// </summary>
        public static void EnsureCharacterPanel(PlayerCustomizaton customization)
        {
            if (!Launch.TattoosEnabled)
            {
                // With tattoos off an existing panel is only hidden, not destroyed, so turning
                // them back on reuses it.
                if (_characterPanel != null) _characterPanel.SetActive(false);
                return;
            }
            if (customization == null) return;
            if (_characterPanel == null)
            {
                var race = FindDescendantByName(customization.gameObject, "BrivovelRacePanel");
                var choiceTemplate = FindChoiceTemplate(customization.gameObject);
                if (choiceTemplate == null) return;
                // Clone the native Beard/Hair panel and place TATTOO beneath the race panel.
                var parent = race != null ? race.transform.parent : choiceTemplate.transform.parent;
                _characterPanel = UnityEngine.Object.Instantiate(choiceTemplate, parent);
                _characterPanel.name = CharacterPanelName;
                // The copy can contain the other choice panels, and they are hidden so they do not
                // show inside the tattoo panel.
                StripNestedChoicePanels(_characterPanel);
                PositionBelow(_characterPanel, race != null ? race.GetComponent<RectTransform>() : choiceTemplate.GetComponent<RectTransform>(), 10f);
                BuildPanel(_characterPanel, customization, false, out _characterSelected);
            }
            _characterPanel.SetActive(true);
            RefreshCharacter(customization);
        }

        /// <summary>
        /// Barber counterpart. It looks for a template under the root panel, then under the
        /// customization object, then under m_newCharacterPanel of FejdStartup.instance, and
        /// returns without building anything when none is found.
        /// </summary>
        public static void EnsureBarberPanel(PlayerCustomizaton customization)
        {
            if (!Launch.TattoosEnabled)
            {
                if (_barberPanel != null) _barberPanel.SetActive(false);
                return;
            }
            if (customization == null || customization.m_rootPanel == null) return;
            var rootInstanceId = customization.m_rootPanel.GetInstanceID();
            var panelIsStale = _barberPanel != null && (_barberRootInstanceId != rootInstanceId || !_barberPanel.transform.IsChildOf(customization.m_rootPanel.transform));
            if (panelIsStale)
            {
                // Destroy is deferred to the end of the frame, so the old clone can still exist
                // under its old parent while the replacement is built.
                UnityEngine.Object.Destroy(_barberPanel);
                _barberPanel = null;
                _barberSelected = null;
            }
            if (_barberPanel == null)
            {
                var bodyType = FindDescendantByName(customization.m_rootPanel, "BrivovelBodyTypePanelBarber");
                var race = FindDescendantByName(customization.m_rootPanel, "BrivovelRacePanelBarber");
                var choiceTemplate = FindChoiceTemplate(customization.m_rootPanel);
                if (choiceTemplate == null) choiceTemplate = FindChoiceTemplate(customization.gameObject);
                if (choiceTemplate == null && FejdStartup.instance != null) choiceTemplate = FindChoiceTemplate(FejdStartup.instance.m_newCharacterPanel);
                if (choiceTemplate == null) return;
                // Parent and anchor follow the same preference: body type panel, then race panel,
                // then Launch.uiHairPanel or the root panel as parent and the template as anchor.
                // Example: if only BrivovelRacePanelBarber exists, the clone goes under its parent
                // and 10 units below it.
                var parent = bodyType != null ? bodyType.transform.parent : race != null ? race.transform.parent : Launch.uiHairPanel != null ? Launch.uiHairPanel.transform : customization.m_rootPanel.transform;
                if (parent == null) return;
                _barberPanel = UnityEngine.Object.Instantiate(choiceTemplate, parent);
                _barberPanel.name = BarberPanelName;
                _barberRootInstanceId = rootInstanceId;
                StripNestedChoicePanels(_barberPanel);
                var anchor = bodyType != null ? bodyType.GetComponent<RectTransform>() : race != null ? race.GetComponent<RectTransform>() : choiceTemplate.GetComponent<RectTransform>();
                PositionBelow(_barberPanel, anchor, 10f);
                BuildPanel(_barberPanel, customization, true, out _barberSelected);
            }
            // The parent is activated too, because an active panel under an inactive parent would
            // stay hidden.
            if (_barberPanel.transform.parent != null) _barberPanel.transform.parent.gameObject.SetActive(true);
            _barberPanel.SetActive(true);
            RefreshBarber(customization);
        }

        /// <summary>
        /// Both refresh their cached label; the barber variant passes true so that ResolvePlayer
        /// returns the local player whenever one exists.
        /// </summary>
        public static void RefreshCharacter(PlayerCustomizaton customization) { RefreshSelected(customization, _characterSelected, false); }
        public static void RefreshBarber(PlayerCustomizaton customization) { RefreshSelected(customization, _barberSelected, true); }

        /// <summary>
        /// Shows or hides panels that already exist without rebuilding them; a panel never built
        /// stays unbuilt until an Ensure call.
        /// </summary>
        public static void SetTattoosEnabled(bool enabled)
        {
            if (_characterPanel != null) _characterPanel.SetActive(enabled);
            if (_barberPanel != null) _barberPanel.SetActive(enabled);
        }

        /// <summary>
        /// Destroys both clones and resets every cached field, including the root id back to
        /// int.MinValue, so the next Ensure call builds new panels.
        /// </summary>
        public static void DestroyPanels()
        {
            if (_characterPanel != null) UnityEngine.Object.Destroy(_characterPanel);
            if (_barberPanel != null) UnityEngine.Object.Destroy(_barberPanel);
            _characterPanel = null;
            _barberPanel = null;
            _barberRootInstanceId = int.MinValue;
            _characterSelected = null;
            _barberSelected = null;
        }

        /// <summary>
        /// Uses the same button and text discovery as BodyTypeUI.BuildPanel, but the fallback
        /// header is the literal Tattoo. The barber flag is captured by the click handlers so they
        /// resolve the same kind of player as the panel they belong to.
        /// </summary>
        private static void BuildPanel(GameObject panel, PlayerCustomizaton customization, bool barber, out TMP_Text selectedText)
        {
            selectedText = null;
            if (panel == null) return;
            var buttons = panel.GetComponentsInChildren<Button>(true);
            var left = FindNamedButton(buttons, "left");
            var right = FindNamedButton(buttons, "right");
            if (left == null && buttons.Length > 0) left = buttons[0];
            if (right == null && buttons.Length > 1) right = buttons[1];
            if (right == left) right = buttons.Length > 1 ? buttons[1] : null;
            if (left != null) left = RebuildButton(left.gameObject);
            if (right != null) right = RebuildButton(right.gameObject);
            var texts = panel.GetComponentsInChildren<TMP_Text>(true);
            TMP_Text header = null;
            for (var i = 0; i < texts.Length; i++)
            {
                var name = texts[i].name ?? string.Empty;
                if (selectedText == null && name.IndexOf("selected", System.StringComparison.OrdinalIgnoreCase) >= 0) selectedText = texts[i];
                if (header == null && (name.IndexOf("topic", System.StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("title", System.StringComparison.OrdinalIgnoreCase) >= 0)) header = texts[i];
            }
            if (selectedText == null && texts.Length > 0) selectedText = texts[texts.Length - 1];
            if (header == null && texts.Length > 1) header = texts[0];
            if (header != null) header.text = Localization.instance != null ? Localization.instance.Localize("$pelvitix_tattoo") : "Tattoo";
            // An out parameter cannot be captured by a lambda, so the label is copied into a local
            // first.
            var selectedTextForCallbacks = selectedText;
            if (left != null)
            {
                left.onClick.AddListener(() =>
                {
                    // Clicks are ignored while Launch.BarberUiIsPopulating is set. Otherwise the
                    // handler steps tattooId by -1 through TattooManager.GetByOffset, applies the
                    // result with SetTattoo, and refreshes the label even when no appearance
                    // component was found.
                    if (Launch.BarberUiIsPopulating) return;
                    var player = ResolvePlayer(customization, barber);
                    var appearance = player != null ? player.GetComponent<BrivovelPlayerCustomization>() : null;
                    if (appearance != null)
                        appearance.SetTattoo(TattooManager.GetByOffset(appearance.tattooId, -1));
                    RefreshSelected(customization, selectedTextForCallbacks, barber);
                });
            }
            if (right != null)
            {
                right.onClick.AddListener(() =>
                {
                    // Mirrors the left handler with an offset of +1.
                    if (Launch.BarberUiIsPopulating) return;
                    var player = ResolvePlayer(customization, barber);
                    var appearance = player != null ? player.GetComponent<BrivovelPlayerCustomization>() : null;
                    if (appearance != null)
                        appearance.SetTattoo(TattooManager.GetByOffset(appearance.tattooId, 1));
                    RefreshSelected(customization, selectedTextForCallbacks, barber);
                });
            }
        }

        /// <summary>
        /// barber defaults to false so character-screen callers can omit it; a null selectedText
        /// means the panel has not been built, and the call then does nothing.
        /// </summary>
        private static void RefreshSelected(PlayerCustomizaton customization, TMP_Text selectedText, bool barber = false)
        {
            if (customization == null || selectedText == null) return;
            var player = ResolvePlayer(customization, barber);
            var appearance = player != null ? player.GetComponent<BrivovelPlayerCustomization>() : null;
            // A player without the component counts as "None". When localization exists, "None" is
            // shown with the pelvitix_tattoo_none word.
            var id = appearance != null ? appearance.tattooId : "None";
            // The label comes from TattooManager.GetDisplayName unless the id equals None in any
            // letter case.
            var text = TattooManager.GetDisplayName(id);
            if (string.Equals(id, "None", System.StringComparison.OrdinalIgnoreCase) && Localization.instance != null)
                text = Localization.instance.Localize("$pelvitix_tattoo_none");
            selectedText.text = text;
        }

        /// <summary>
        /// Barber mode returns the local player whenever one exists; otherwise this returns the
        /// preview player under FejdStartup, else customization.GetPlayer. customization is not
        /// null-checked here, and each caller in this file passes one that was checked before.
        /// </summary>
        private static Player ResolvePlayer(PlayerCustomizaton customization, bool barber)
        {
            if (barber && Player.m_localPlayer != null) return Player.m_localPlayer;
            var startup = customization.GetComponentInParent<FejdStartup>();
            return startup != null ? startup.GetPreviewPlayer() : customization.GetPlayer();
        }

        /// <summary>
        /// Prefers BeardPanel over HairPanel, the reverse of the order BodyTypeUI uses.
        /// </summary>
        private static GameObject FindChoiceTemplate(GameObject root)
        {
            if (root == null) return null;
            var beard = FindDescendant(root.transform, "BeardPanel");
            if (beard != null) return beard.gameObject;
            var hair = FindDescendant(root.transform, "HairPanel");
            return hair != null ? hair.gameObject : null;
        }

        private static GameObject FindDescendantByName(GameObject root, string name)
        {
            if (root == null) return null;
            var target = FindDescendant(root.transform, name);
            return target != null ? target.gameObject : null;
        }

        /// <summary>
        /// Searches the root and every descendant, active or not, and returns the first
        /// case-insensitive name match.
        /// </summary>
        private static Transform FindDescendant(Transform root, string name)
        {
            if (root == null) return null;
            var transforms = root.GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < transforms.Length; i++) if (string.Equals(transforms[i].name, name, System.StringComparison.OrdinalIgnoreCase)) return transforms[i];
            return null;
        }

        private static Button FindNamedButton(Button[] buttons, string token)
        {
            if (buttons == null) return null;
            for (var i = 0; i < buttons.Length; i++) if (buttons[i] != null && (buttons[i].name ?? string.Empty).IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0) return buttons[i];
            return null;
        }

        private static Button RebuildButton(GameObject buttonObject)
        {
            var button = buttonObject != null ? buttonObject.GetComponent<Button>() : null;
            if (button == null) return null;
            button.onClick = new Button.ButtonClickedEvent();
            button.enabled = true;
            return button;
        }

        /// <summary>
        /// This keeps the clone's own anchors, pivot and scale and moves only anchoredPosition.
        /// Example: reference height 30 (raised to 32), panel height 50 and gap 10 shift the panel
        /// down by 16 + 25 + 10 = 51.
        /// </summary>
        private static void PositionBelow(GameObject panel, RectTransform reference, float gap)
        {
            var rect = panel != null ? panel.GetComponent<RectTransform>() : null;
            if (rect == null || reference == null) return;
            var referenceHeight = Mathf.Max(32f, reference.rect.height);
            var panelHeight = Mathf.Max(32f, rect.rect.height);
            var position = reference.anchoredPosition;
            position.y -= referenceHeight * 0.5f + panelHeight * 0.5f + gap;
            rect.anchoredPosition = position;
        }

        private static void StripNestedChoicePanels(GameObject panel)
        {
            if (panel == null) return;
            var names = new[] { "SexPanel", "HairPanel", "BeardPanel", "SkinPanel" };
            for (var i = 0; i < names.Length; i++)
            {
                // Transform.Find with a plain name looks only at direct children, so these panels
                // are hidden only when they are immediate children of the clone.
                var child = panel.transform.Find(names[i]);
                if (child != null) child.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Holds the barber root panel's instance id captured when the barber clone was built;
        /// int.MinValue means none, and DestroyPanels sets it back to that.
        /// </summary>
        private static int _barberRootInstanceId = int.MinValue;
    }
}
