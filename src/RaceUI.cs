/*
 * Adds a race selector to the character creation and barber screens by cloning panels that already
 * exist in the UI. On the creation screen, a copy of the sex panel has its two toggles rewritten,
 * and more are cloned, to form a two-column grid of race toggles. On the barber screen, either the
 * captured copy of that sex panel is reused the same way, or a hair or beard panel is cloned and
 * its left/right buttons cycle through races. Panels, the template and the toggle lists live in
 * static fields shared between calls. The Ensure methods build a panel when none exists and
 * otherwise only reapply the selection from the player's BrivovelPlayerCustomization.raceId. Every
 * path reads races from GetOrderedRaceIds, so toggle i always stands for race i, and DestroyPanels
 * resets all of this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerColors
{
    public static class RaceUI
    {
        private const string CharacterPanelName = "BrivovelRacePanel";
        private const string BarberPanelName = "BrivovelRacePanelBarber";

        /// <summary>
        /// Creation-screen panel, built on first EnsureCharacterPanel and kept until DestroyPanels
        /// clears it.
        /// </summary>
        private static GameObject _characterPanel;
        private static GameObject _characterRaceTemplate;     // vanilla SexPanel clone, also used to build the barber panel
        private static GameObject _barberPanel;
        /// <summary>
        /// Filled only when the barber panel is built from the sex panel template; an empty list
        /// means the barber panel runs in button-selector mode.
        /// </summary>
        private static readonly List<Toggle> BarberToggles = new List<Toggle>();
        private static int _barberRootInstanceId = int.MinValue; // detect when the barber root panel is replaced
        /// <summary>
        /// Text showing the current race in selector mode; stays null in toggle mode, which makes
        /// RefreshBarberSelected do nothing.
        /// </summary>
        private static TMP_Text _barberSelected;
        private static readonly List<Toggle> CharacterToggles = new List<Toggle>();

        /// <summary>
        /// Captures the template at most once: the first non-null sex panel wins while
        /// PrefabContainer exists, and later calls return early until DestroyPanels clears the
        /// field.
        /// </summary>
        internal static void CaptureCharacterTemplate(Transform sexPanel)
        {
            if (sexPanel == null || Launch.PrefabContainer == null || _characterRaceTemplate != null) return;

            _characterRaceTemplate = UnityEngine.Object.Instantiate(sexPanel.gameObject, Launch.PrefabContainer.transform);
            _characterRaceTemplate.name = "PELVITIX_CharacterRaceTemplate";
            // Kept inactive under the prefab container so the copy is never shown itself.
            _characterRaceTemplate.SetActive(false);

            foreach (var toggle in _characterRaceTemplate.GetComponentsInChildren<Toggle>(true))
            {
                // Detaching the group and replacing the event drops the listeners the copy brought
                // along, so toggling the copy cannot drive the original sex selection.
                toggle.group = null;
                toggle.onValueChanged = new Toggle.ToggleEvent();
            }
        }

        /// <summary>
        /// Registers the "RACE" labels on the given localization, or the current one.
        /// </summary>
        public static void AddDefaultLocalization(Localization localization = null)
        {
            // Does nothing when neither a localization is passed nor a current instance exists.
            var loc = localization ?? Localization.instance;
            if (loc == null) return;
            loc.AddWord("pelvitix_race", "RACE");
            loc.AddWord("pelvitix_race_human", "Human");
            loc.AddWord("pelvitix_race_alfir", "Alfir");
            loc.AddWord("pelvitix_race_dverger", "Dverger");
            loc.AddWord("pelvitix_race_fuling", "Fuling");
        }

        public static void EnsureCharacterPanel(PlayerCustomizaton customization)
        {
            // With races turned off the panel is only hidden, never destroyed, so turning them on
            // again can reuse it.
            if (!Launch.CustomRacesEnabled)
            {
                if (_characterPanel != null) _characterPanel.SetActive(false);
                return;
            }
            // The male toggle is the anchor for finding the sex panel, so without it nothing is
            // built.
            if (customization == null || customization.m_maleToggle == null) return;

            // The panel is built only once; later calls skip straight to showing it and refreshing
            // the selection.
            if (_characterPanel == null)
            {
                var sexPanel = customization.m_maleToggle.transform.parent;
                if (sexPanel == null) return;

                // Parent the panel to the container holding the height slider, falling back
                // to the sex panel's own parent.
                CaptureCharacterTemplate(sexPanel);
                // Searches under Launch.uiPanel when set, otherwise under the sex panel's parent,
                // for the container holding Height_Slider.
                var parent = FindHeightPanelParent(Launch.uiPanel != null ? Launch.uiPanel.transform : sexPanel.parent);
                if (parent == null) parent = sexPanel.parent;
                // Cloning the live sex panel gives the race panel the same look and toggle prefabs
                // as the sex selector.
                _characterPanel = UnityEngine.Object.Instantiate(sexPanel.gameObject, parent);
                _characterPanel.name = CharacterPanelName;
                // The sex panel's own rect is passed as the source, so the clone keeps its x and
                // only its y is moved below the height slider.
                PositionBelowHeight(_characterPanel, parent, sexPanel.GetComponent<RectTransform>());
                BuildPanel(_characterPanel, customization, CharacterToggles);
            }

            _characterPanel.SetActive(true);
            // Reapplies the checked toggle on every call, since the race may have changed while
            // the panel was hidden.
            RefreshState(customization, CharacterToggles);
        }

        public static void EnsureBarberPanel(PlayerCustomizaton customization)
        {
            if (!Launch.CustomRacesEnabled)
            {
                if (_barberPanel != null) _barberPanel.SetActive(false);
                return;
            }
            if (customization == null || customization.m_rootPanel == null) return;

            // The root panel's instance id is stored when the barber panel is built and compared
            // on later calls.
            var rootInstanceId = customization.m_rootPanel.GetInstanceID();
            // A rebuild is needed when the root is a different object or the panel no longer sits
            // under it; with no panel yet, rootChanged is false and the normal build below runs.
            bool rootChanged = _barberPanel != null
                && (_barberRootInstanceId != rootInstanceId
                    || !_barberPanel.transform.IsChildOf(customization.m_rootPanel.transform));
            if (rootChanged)
            {
                // m_rootPanel was replaced, so the old container is gone — recreate.
                UnityEngine.Object.DestroyImmediate(_barberPanel);
                // The text belongs to the destroyed panel, so it is cleared with it.
                _barberPanel = null;
                _barberSelected = null;
            }

            if (_barberPanel == null)
            {
                // Prefer the captured sex panel template; otherwise clone HairPanel or BeardPanel
                // and parent into the hair panel's container when available.
                var template = _characterRaceTemplate != null
                    ? _characterRaceTemplate
                    : FindChoiceTemplate(customization.m_rootPanel);
                // With neither the captured template nor a HairPanel/BeardPanel found, no barber
                // panel is built and a later call tries again.
                if (template == null) return;

                // The hair panel container is preferred as parent; otherwise the panel goes
                // straight under the root panel.
                var barberParent = Launch.uiHairPanel != null
                    ? Launch.uiHairPanel.transform
                    : customization.m_rootPanel.transform;
                _barberPanel = UnityEngine.Object.Instantiate(template, barberParent);
                _barberPanel.name = BarberPanelName;
                // Recorded right after creation so the next call can tell whether the root was
                // replaced.
                _barberRootInstanceId = rootInstanceId;
                PositionBelowHeight(_barberPanel, barberParent, template.GetComponent<RectTransform>());

                // Cleared before building so stale toggles from a destroyed panel can't be
                // refreshed.
                BarberToggles.Clear();
                // Toggle mode needs the sex panel template because BuildPanel looks for its
                // MaleToggle/FemaleToggle children; the HairPanel/BeardPanel fallback gets the
                // button selector, which fills _barberSelected.
                if (_characterRaceTemplate != null) BuildPanel(_barberPanel, customization, BarberToggles);
                else BuildBarberSelector(_barberPanel, customization, out _barberSelected);
            }

            // The parent is activated too, because an inactive parent would keep the panel hidden
            // even when the panel itself is active.
            if (_barberPanel.transform.parent != null)
                _barberPanel.transform.parent.gameObject.SetActive(true);
            _barberPanel.SetActive(true);

            RefreshBarber(customization);
        }

        /// <summary>
        /// Only changes visibility; it builds nothing, so panels still need an Ensure call to
        /// appear the first time.
        /// </summary>
        public static void SetCustomRacesEnabled(bool enabled)
        {
            if (_characterPanel != null) _characterPanel.SetActive(enabled);
            if (_barberPanel != null) _barberPanel.SetActive(enabled);
        }

        /// <summary>
        /// Unlike EnsureCharacterPanel, this never builds the panel; with no toggles built,
        /// RefreshState returns at once.
        /// </summary>
        public static void RefreshCharacter(PlayerCustomizaton customization)
        {
            if (!Launch.CustomRacesEnabled)
            {
                if (_characterPanel != null) _characterPanel.SetActive(false);
                return;
            }
            RefreshState(customization, CharacterToggles);
        }

        public static void RefreshBarber(PlayerCustomizaton customization)
        {
            if (!Launch.CustomRacesEnabled)
            {
                if (_barberPanel != null) _barberPanel.SetActive(false);
                return;
            }
            // The toggle count picks the mode: toggles from BuildPanel, otherwise the selector
            // text.
            if (BarberToggles.Count > 0) RefreshState(customization, BarberToggles);
            else RefreshBarberSelected(customization);
        }

        /// <summary>
        /// Destroy takes effect at the end of the frame, while the fields are cleared at once so
        /// the next Ensure call builds fresh panels.
        /// </summary>
        public static void DestroyPanels()
        {
            if (_characterPanel != null) UnityEngine.Object.Destroy(_characterPanel);
            if (_barberPanel != null) UnityEngine.Object.Destroy(_barberPanel);
            _characterPanel = null;
            _barberPanel = null;
            _barberRootInstanceId = int.MinValue;
            _barberSelected = null;
            CharacterToggles.Clear();
            BarberToggles.Clear();

            // The template is dropped as well, so the next EnsureCharacterPanel captures a new one
            // from the current sex panel.
            if (_characterRaceTemplate != null) UnityEngine.Object.Destroy(_characterRaceTemplate);
            _characterRaceTemplate = null;
        }

        /// <summary>
        /// Configures the vanilla panel (clone of SexPanel) as a race toggle group:
        /// rewrites the toggles in place and clones them for additional races.
        /// Each toggle is explicitly positioned in a two-column grid.
        /// </summary>
        private static void BuildPanel(GameObject panel, PlayerCustomizaton customization, List<Toggle> targetList)
        {
            // Clearing first means an early return leaves an empty list, and RefreshState then
            // does nothing for this panel.
            targetList.Clear();
            if (panel == null || !Launch.CustomRacesEnabled) return;

            // The clone's "Sex" heading is relabelled with the localized race title, or "RACE"
            // without localization.
            var title = panel.transform.Find("Sex")?.GetComponent<TextMeshProUGUI>();
            if (title != null) title.text = Localization.instance != null ? Localization.instance.Localize("$pelvitix_race") : "RACE";

            var maleToggle = panel.transform.Find("MaleToggle");
            var femaleToggle = panel.transform.Find("FemaleToggle");
            // Returns before the panel is hidden, so a panel missing these children stays visible
            // as a plain clone.
            if (maleToggle == null || femaleToggle == null) return;
            var firstToggle = maleToggle.GetComponent<Toggle>();
            var secondToggle = femaleToggle.GetComponent<Toggle>();
            if (firstToggle == null || secondToggle == null) return;

            // Hide while configuring.
            panel.SetActive(false);

            // The current race falls back to "Human" when no player or no
            // BrivovelPlayerCustomization is found.
            var player = ResolvePlayer(customization);
            var brivovelCustomization = player != null ? player.GetComponent<BrivovelPlayerCustomization>() : null;
            var currentId = RaceManager.NormalizeRaceId(brivovelCustomization != null
                ? brivovelCustomization.raceId
                : "Human");

            var toggleGroup = panel.GetComponent<ToggleGroup>();
            if (toggleGroup == null) toggleGroup = panel.AddComponent<ToggleGroup>();
            // Switching off stays allowed while toggles join the group, since every toggle starts
            // off and is only then set; it is turned off again once all are placed.
            toggleGroup.allowSwitchOff = true;

            var raceIds = GetOrderedRaceIds();

            // 2-column grid anchored at the male toggle's position (row 0 is that line).
            var maleRect = maleToggle.GetComponent<RectTransform>();
            var femaleRect = femaleToggle.GetComponent<RectTransform>();
            // Row 0 sits at the male toggle's position; the second column uses the female toggle's
            // x, or origin.x + 100 when it has no RectTransform.
            var origin = maleRect != null ? maleRect.anchoredPosition : Vector2.zero;
            var rowStep = 32f;
            var columnStep = 100f;
            var femaleOrigin = femaleRect != null ? femaleRect.anchoredPosition : new Vector2(origin.x + columnStep, origin.y);

            // Rows are the race count divided by two, rounded up, at least one: 4 races give
            // (4+1)/2 = 2 rows, 5 give 3.
            int rowCount = Math.Max(1, (raceIds.Count + 1) / 2);
            var rect = panel.GetComponent<RectTransform>();
            if (rect != null && rowCount > 1)
            {
                var size = rect.sizeDelta;
                // The panel grows 32 units for each row past the first, so 4 races add 32 to its
                // height.
                size.y += rowStep * (rowCount - 1);
                rect.sizeDelta = size;
            }

            var toggleObjects = new List<GameObject>(raceIds.Count);
            // The first two races reuse the existing male and female toggles; each further race
            // gets a clone of the female toggle under the same parent.
            if (raceIds.Count > 0) toggleObjects.Add(maleToggle.gameObject);
            if (raceIds.Count > 1) toggleObjects.Add(femaleToggle.gameObject);
            for (int i = 2; i < raceIds.Count; i++)
            {
                var clone = UnityEngine.Object.Instantiate(femaleToggle.gameObject, femaleToggle.parent);
                clone.name = $"RaceToggle_{raceIds[i]}";
                toggleObjects.Add(clone);
            }

            for (int i = 0; i < raceIds.Count && i < toggleObjects.Count; i++)
            {
                var raceId = raceIds[i];
                // Rebuilding clears the cloned listeners and group before this panel's own ones
                // are attached.
                var newToggle = RebuildAsRaceToggle(toggleObjects[i]);
                if (newToggle == null) continue;

                // Setting the state without notify keeps building from calling SetRace.
                newToggle.SetIsOnWithoutNotify(string.Equals(raceIds[i], currentId, StringComparison.OrdinalIgnoreCase));
                newToggle.group = toggleGroup;

                var toggleRect = newToggle.GetComponent<RectTransform>();
                if (toggleRect != null)
                {
                    // Even indices go in the left column and odd in the right: index 3 gives
                    // column 1, row 1, so x = femaleOrigin.x and y = origin.y - 32.
                    var col = i % 2;
                    var row = i / 2;
                    var x = col == 0 ? origin.x : femaleOrigin.x;
                    toggleRect.anchoredPosition = new Vector2(x, origin.y - rowStep * row);
                }

                SetToggleLabel(newToggle.transform, raceId);

                // raceId is a per-iteration local, so each listener sets its own race; only the
                // toggle being switched on acts, and nothing happens while
                // Launch.BarberUiIsPopulating is set.
                newToggle.onValueChanged.AddListener(isOn =>
                {
                    if (!isOn || Launch.BarberUiIsPopulating) return;
                    var p = ResolvePlayer(customization);
                    if (p == null) return;
                    var c = p.GetComponent<BrivovelPlayerCustomization>();
                    if (c != null) c.SetRace(raceId);
                });
                // Toggles are added in raceIds order, which RefreshState relies on to match index
                // to race.
                targetList.Add(newToggle);
            }

            // GetOrderedRaceIds always returns at least "Human", so this hides the unused female
            // toggle only when Human is the sole race.
            if (raceIds.Count < 2 && femaleToggle != null)
                femaleToggle.gameObject.SetActive(false);

            // Keep exactly one race selected at all times.
            toggleGroup.allowSwitchOff = false;
            panel.SetActive(true);
        }

        private static void BuildBarberSelector(GameObject panel, PlayerCustomizaton customization, out TMP_Text selectedText)
        {
            selectedText = null;
            if (panel == null) return;

            var buttons = panel.GetComponentsInChildren<Button>(true);
            // A button whose name contains "left"/"right" is preferred; otherwise the first and
            // second buttons found are used.
            var left = FindNamedButton(buttons, "left");
            var right = FindNamedButton(buttons, "right");
            if (left == null && buttons.Length > 0) left = buttons[0];
            if (right == null && buttons.Length > 1) right = buttons[1];
            // When both picks hit the same button, right falls back to the second button, or null
            // if there is just one.
            if (right == left) right = buttons.Length > 1 ? buttons[1] : null;

            // Cloned panels bring the template's listeners along — drop them so these wire
            // cleanly instead of double-firing.
            if (left != null) left = RebuildButton(left.gameObject);
            if (right != null) right = RebuildButton(right.gameObject);

            // The selected-text field is the first text whose name contains "selected"; the title
            // is the first containing "topic" or "title".
            var texts = panel.GetComponentsInChildren<TMP_Text>(true);
            TMP_Text title = null;
            for (int i = 0; i < texts.Length; i++)
            {
                var name = texts[i].name ?? string.Empty;
                if (selectedText == null && name.IndexOf("selected", StringComparison.OrdinalIgnoreCase) >= 0) selectedText = texts[i];
                if (title == null && (name.IndexOf("topic", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("title", StringComparison.OrdinalIgnoreCase) >= 0)) title = texts[i];
            }
            // Fallbacks: the last text shows the selection, and the first becomes the title only
            // when there are at least two texts.
            if (selectedText == null && texts.Length > 0) selectedText = texts[texts.Length - 1];
            if (title == null && texts.Length > 1) title = texts[0];
            if (title != null) title.text = Localization.instance != null ? Localization.instance.Localize("$pelvitix_race") : "RACE";

            // Left steps back one race and right steps forward one, both wrapping around the list.
            if (left != null) left.onClick.AddListener(() => ChangeBarberRace(customization, -1));
            if (right != null) right.onClick.AddListener(() => ChangeBarberRace(customization, 1));
        }

        /// <summary>
        /// Moves the player's race by offset through GetOrderedRaceIds and updates the shown text
        /// at once.
        /// </summary>
        private static void ChangeBarberRace(PlayerCustomizaton customization, int offset)
        {
            if (Launch.BarberUiIsPopulating) return;
            var player = ResolvePlayer(customization);
            if (player == null) return;
            var bc = player.GetComponent<BrivovelPlayerCustomization>();
            if (bc == null) return;

            var raceIds = GetOrderedRaceIds();
            if (raceIds.Count == 0) return;

            string current = RaceManager.NormalizeRaceId(bc.raceId);
            int index = raceIds.FindIndex(id => string.Equals(id, current, StringComparison.OrdinalIgnoreCase));
            // A race not in the list counts as index 0, so stepping starts from Human.
            if (index < 0) index = 0;
            // C# % keeps the sign, so the negative case is wrapped by hand: with 4 races, index 0
            // and offset -1 give -1 % 4 = -1, then 3.
            index = (index + offset) % raceIds.Count;
            if (index < 0) index += raceIds.Count;

            bc.SetRace(raceIds[index], true);
            // Called directly so the label changes even though no toggles are listening.
            RefreshBarberSelected(customization);
        }

        /// <summary>
        /// Shows the localized name of the player's race, e.g. "Dverger" is looked up as
        /// "$pelvitix_race_dverger".
        /// </summary>
        private static void RefreshBarberSelected(PlayerCustomizaton customization)
        {
            if (_barberSelected == null || customization == null) return;
            var player = ResolvePlayer(customization);
            var c = player != null ? player.GetComponent<BrivovelPlayerCustomization>() : null;
            string raceId = c != null ? RaceManager.NormalizeRaceId(c.raceId) : "Human";
            var key = "$pelvitix_race_" + raceId.ToLowerInvariant();
            var text = Localization.instance != null ? Localization.instance.Localize(key) : raceId;
            // An empty result, or one that comes back as the key with or without '$', is treated
            // as missing, and the raw race id is shown.
            if (string.IsNullOrEmpty(text) || text == key || text == key.TrimStart('$')) text = raceId;
            _barberSelected.text = text;
        }

        /// <summary>
        /// Two passes make any HairPanel win over a BeardPanel, even one found earlier in the
        /// hierarchy; names match case-insensitively.
        /// </summary>
        private static GameObject FindChoiceTemplate(GameObject root)
        {
            if (root == null) return null;

            var transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] != null && string.Equals(transforms[i].name, "HairPanel", StringComparison.OrdinalIgnoreCase))
                    return transforms[i].gameObject;
            }
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] != null && string.Equals(transforms[i].name, "BeardPanel", StringComparison.OrdinalIgnoreCase))
                    return transforms[i].gameObject;
            }

            return null;
        }

        /// <summary>
        /// Returns the first button whose name contains the token, ignoring case, or null.
        /// </summary>
        private static Button FindNamedButton(Button[] buttons, string token)
        {
            if (buttons == null) return null;
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] == null) continue;
                string name = buttons[i].name ?? string.Empty;
                if (name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                    return buttons[i];
            }
            return null;
        }

        /// <summary>
        /// A new click event drops every listener the cloned button carried, so only the handlers
        /// added afterwards run.
        /// </summary>
        private static Button RebuildButton(GameObject buttonObject)
        {
            var button = buttonObject != null ? buttonObject.GetComponent<Button>() : null;
            if (button == null) return null;
            button.onClick = new Button.ButtonClickedEvent();
            button.enabled = true;
            return button;
        }

        /// <summary>
        /// The group is detached before the state is reset, so turning the toggle off is not
        /// checked against the old group.
        /// </summary>
        private static Toggle RebuildAsRaceToggle(GameObject toggleObject)
        {
            var toggle = toggleObject != null ? toggleObject.GetComponent<Toggle>() : null;
            if (toggle == null) return null;

            toggle.group = null;
            toggle.onValueChanged = new Toggle.ToggleEvent();
            toggle.SetIsOnWithoutNotify(false);
            // Automatic navigation stops explicit links to toggles of the source panel from
            // carrying over.
            toggle.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.Automatic };
            toggle.enabled = true;
            return toggle;
        }

        /// <summary>
        /// Relies on toggles being in the same order as GetOrderedRaceIds; only the shorter of the
        /// two lengths is walked.
        /// </summary>
        private static void RefreshState(PlayerCustomizaton customization, List<Toggle> toggles)
        {
            if (customization == null || toggles == null || toggles.Count == 0) return;
            var player = ResolvePlayer(customization);
            if (player == null) return;

            var c = player.GetComponent<BrivovelPlayerCustomization>();
            // A missing customization component counts as "Human", the same default BuildPanel
            // uses.
            var current = c != null ? c.raceId : "Human";
            current = RaceManager.NormalizeRaceId(current);

            var raceIds = GetOrderedRaceIds();
            int count = Math.Min(raceIds.Count, toggles.Count);
            for (int i = 0; i < count; i++)
                toggles[i].SetIsOnWithoutNotify(string.Equals(raceIds[i], current, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Human always comes first, then Alfir, Dverger and Fuling when registered, then every
        /// other registered race sorted case-insensitively.
        /// </summary>
        private static List<string> GetOrderedRaceIds()
        {
            var list = new List<string> { "Human" };
            var extra = new[] { "Alfir", "Dverger", "Fuling" };
            for (int i = 0; i < extra.Length; i++)
            {
                if (RaceManager.Races.ContainsKey(extra[i]))
                    list.Add(extra[i]);
            }

            // Duplicates are skipped without regard to case: with races Fuling, Alfir, Zed and
            // human, the result is Human, Alfir, Fuling, Zed.
            foreach (var id in RaceManager.Races.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                if (!list.Any(existing => string.Equals(existing, id, StringComparison.OrdinalIgnoreCase)))
                    list.Add(id);
            }
            return list;
        }

        /// <summary>
        /// Without a "Label" child the toggle keeps its old text.
        /// </summary>
        private static void SetToggleLabel(Transform toggleTransform, string raceId)
        {
            TextMeshProUGUI label = toggleTransform.Find("Label")?.GetComponent<TextMeshProUGUI>();
            if (label == null) return;

            var key = "$pelvitix_race_" + raceId.ToLowerInvariant();
            var text = Localization.instance != null ? Localization.instance.Localize(key) : key;
            // A lookup that returns the key itself, with or without '$', or the unlocalized key,
            // falls back to the raw race id.
            if (text == key || text == key.TrimStart('$')) text = raceId;
            label.text = text;
        }

        /// <summary>
        /// The barber instance maps to the local player, a customization under FejdStartup maps to
        /// its preview player, and anything else asks the customization itself.
        /// </summary>
        private static Player ResolvePlayer(PlayerCustomizaton customization)
        {
            if (customization == null) return null;
            if (customization == PlayerCustomizaton.m_barberInstance && Player.m_localPlayer != null) return Player.m_localPlayer;
            var startup = customization.GetComponentInParent<FejdStartup>();
            if (startup != null) return startup.GetPreviewPlayer();
            return customization.GetPlayer();
        }

        // Finds the container of the game's "Height_Slider" element so this doesn't depend on the path.
        private static Transform FindHeightPanelParent(Transform root)
        {
            if (root == null) return null;
            // Returns the parent of the first Height_Slider found, including inactive objects, or
            // null when there is none.
            var all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
                if (string.Equals(all[i].name, "Height_Slider", StringComparison.OrdinalIgnoreCase))
                    return all[i].parent;
            return null;
        }

        /// <summary>
        /// The panel keeps the source rect's x; only y moves below the slider.
        /// </summary>
        private static void PositionBelowHeight(GameObject panel, Transform targetParent, RectTransform sourceRect)
        {
            var panelRect = panel.GetComponent<RectTransform>();
            if (panelRect == null) return;

            // Find Height_Slider in the target and sit just below it.
            Transform heightSlider = null;
            if (targetParent != null)
            {
                var all = targetParent.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    if (string.Equals(all[i].name, "Height_Slider", StringComparison.OrdinalIgnoreCase))
                    {
                        heightSlider = all[i];
                        break;
                    }
                }
            }

            // Without a source rect the panel's own position is kept, and without a slider that
            // position is applied unchanged.
            var pos = sourceRect != null ? sourceRect.anchoredPosition : panelRect.anchoredPosition;
            if (heightSlider != null)
            {
                var hRect = heightSlider.GetComponent<RectTransform>();
                // The panel sits 58 units below the slider: a slider at y = -120 puts the panel at
                // y = -178.
                pos.y = hRect.anchoredPosition.y - 58f;
            }
            panelRect.anchoredPosition = pos;
        }

        /// <summary>
        /// Looks up SexPanel under the new-character panel's "CusomizationPanel" child, returning
        /// null if any step is missing.
        /// </summary>
        private static GameObject FindCharacterSexPanelTemplate()
        {
            if (FejdStartup.instance == null || FejdStartup.instance.m_newCharacterPanel == null) return null;
            var customization = FejdStartup.instance.m_newCharacterPanel.transform.Find("CusomizationPanel");
            if (customization == null) return null;
            var sexPanel = customization.Find("SexPanel");
            return sexPanel != null ? sexPanel.gameObject : null;
        }
    }
}
