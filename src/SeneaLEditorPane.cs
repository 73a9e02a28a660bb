/*
 * Overlays a character or barber customization view with its own Hair/Appearance tabs, three
 * scrolling section pages and choice, slider and action controls that write straight to the
 * player's customization controller and to Launch. Initialize reads private fields of the host
 * view by reflection, picks up a font and sprites from a SeneaL theme or from the host UI, builds
 * the hierarchy and fills it from the player's current state. Update then re-reads that state
 * every 0.35 s, and a _populating flag keeps those refreshes from echoing back as edits.
 * RefreshPlacement, MaintainModel and SuppressSeneaLControls each throttle themselves on unscaled
 * time, so they can be called every frame. Host objects hidden by this pane have their prior
 * active state recorded and restored on close, and in barber mode a snapshot taken at start is
 * rolled back unless Commit runs first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerColors
{
    /// <summary>
    /// Lives as long as its GameObject: closing or disabling it restores hidden host controls,
    /// rolls back an uncommitted barber edit and destroys the object, and OnDestroy also releases
    /// the Launch customization session.
    /// </summary>
    internal sealed class SeneaLEditorPane : MonoBehaviour
    {
        /// <summary>
        /// Shared width of headings and of the three section pages, which are centred in the
        /// viewport.
        /// </summary>
        private const float Width = 298f;
        private const float NavHeight = 42f;
        private const float SectionNavHeight = 40f;
        /// <summary>
        /// Bottom inset of the appearance page in barber mode, so the page stops above the host's
        /// footer area, where character mode uses 8.
        /// </summary>
        private const float BarberFooterReserve = 100f;
        private static readonly Color Gold = new Color(0.87f, 0.70f, 0.39f, 1);
        private static readonly Color Light = new Color(0.94f, 0.90f, 0.80f, 1);
        /// <summary>
        /// Host objects hidden through Hide, each mapped to its activeSelf at the first hide. Later
        /// hides never overwrite that value, so restoring returns each object to its state before
        /// this pane touched it.
        /// </summary>
        private readonly Dictionary<GameObject, bool> _nativeControls = new Dictionary<GameObject, bool>();
        /// <summary>
        /// Same bookkeeping as _nativeControls, but only for gallery objects of the host's look
        /// panel. It is emptied and restored whenever the Hair tab is shown, not only on close.
        /// </summary>
        private readonly Dictionary<GameObject, bool> _galleryControls = new Dictionary<GameObject, bool>();
        /// <summary>
        /// Each list gets exactly three sliders from AddRgb in R, G, B order. ApplyRgb and SetRgb
        /// ignore a list that does not hold three.
        /// </summary>
        private readonly List<Slider> _skinSliders = new List<Slider>(3), _hairSliders = new List<Slider>(3), _eyeSliders = new List<Slider>(3);
        /// <summary>
        /// Page 0 holds body controls, 1 the RGB colors, 2 details and actions. _sectionImages and
        /// _sectionTexts are parallel arrays with the same indices.
        /// </summary>
        private readonly RectTransform[] _sectionPages = new RectTransform[3];
        private readonly Image[] _sectionImages = new Image[3];
        private readonly TextMeshProUGUI[] _sectionTexts = new TextMeshProUGUI[3];
        private TextMeshProUGUI _nativeTitle;
        /// <summary>
        /// Value of the view's "_look" field, or null when the view has no such field; gallery
        /// suppression does nothing without it.
        /// </summary>
        private object _nativeLook;
        /// <summary>
        /// _galleryFields holds, in order, _tabRow, _grid, _pick, _left and _right of the look
        /// object; only index 0 is used for nav placement.
        /// </summary>
        private FieldInfo[] _galleryFields, _nativeFields;
        /// <summary>
        /// The "Root" field of the SeneaLUI SliderBar type, used to reach the row object of a host
        /// slider that is not itself a Component.
        /// </summary>
        private FieldInfo _sliderBarRoot;
        private PlayerCustomizaton _pc;
        private Player _player;
        private RectTransform _root, _card, _panel, _content, _appearancePage, _nav, _nativeTabRow;
        private ScrollRect _scroll;
        /// <summary>
        /// Distance from the card top to the nav tabs, recomputed by RefreshNavPlacement and kept
        /// between 12 and 29% of the card height.
        /// </summary>
        private float _navTop = 12f;
        private int _sectionIndex;
        private FieldInfo[] _nativeActionFields;
        private Image _hairTabImage, _appearanceTabImage;
        private TextMeshProUGUI _hairTabText, _appearanceTabText;
        /// <summary>
        /// True while the Appearance tab is shown; gallery controls are only hidden in that state.
        /// </summary>
        private bool _appearanceSelected;
        private TextMeshProUGUI _bodyText, _raceText, _tattooText;
        private Slider _heightSlider;
        /// <summary>
        /// Captured once in barber mode and cleared by Commit or Rollback, so a snapshot can be
        /// restored at most once.
        /// </summary>
        private BarberEditSession _barberSnapshot;
        private object _view;
        /// <summary>
        /// _closing makes Close reentrant-safe and stops further tab switches; _populating is set
        /// while Populate writes slider values so value callbacks do nothing.
        /// </summary>
        private bool _barber, _closing, _committed, _populating;
        private Color _accent = Gold;
        private Color _text = Light;
        /// <summary>
        /// Next unscaled times at which Update, RefreshPlacement, MaintainModel and
        /// SuppressSeneaLControls may run again.
        /// </summary>
        private float _nextSync, _nextPlacement, _nextModelCheck, _nextNativeCheck;
        private Vector3 _skin, _hair, _eyes;
        private float _height;
        private TMP_FontAsset _font;
        private Material _fontMaterial;
        private Sprite _buttonSprite, _tabSprite, _tabOnSprite, _cardSprite;
        private Material _buttonMaterial;
        private Image.Type _buttonImageType = Image.Type.Simple;

        /// <summary>
        /// Order matters: style is resolved before Build so every Label gets the chosen font, and
        /// the barber snapshot is taken before Build and Populate can change anything.
        /// </summary>
        internal void Initialize(PlayerCustomizaton pc, Player player, RectTransform root, RectTransform card,
            object view, bool barber, TextMeshProUGUI title)
        {
            _pc = pc; _player = player; _root = root; _card = card; _view = view; _barber = barber;
            _panel = GetComponent<RectTransform>();
            _nativeTitle = title;
            ResolveSeneaLStyle(title);
            // The look object comes from the view's private field; when it is missing, gallery
            // fields and the native tab row stay null and later code skips them.
            var lookField = AccessTools.Field(view.GetType(), "_look");
            _nativeLook = lookField != null ? lookField.GetValue(view) : null;
            if (_nativeLook != null) {
                var lookType = _nativeLook.GetType();
                _galleryFields = new[] { AccessTools.Field(lookType, "_tabRow"), AccessTools.Field(lookType, "_grid"),
                    AccessTools.Field(lookType, "_pick"), AccessTools.Field(lookType, "_left"),
                    AccessTools.Field(lookType, "_right") };
                // The gallery tab row, when present, is the reference RefreshNavPlacement measures
                // against to line up this pane's tabs.
                if (_galleryFields[0] != null) {
                    var galleryTabRow = RootOf(_galleryFields[0].GetValue(_nativeLook));
                    if (galleryTabRow != null) _nativeTabRow = galleryTabRow.GetComponent<RectTransform>();
                }
            }
            // Action controls of the host view; ContainsNativeAction uses them so that a gallery
            // object holding one of these is never hidden.
            var actionNames = new[] { "_apply", "_cancel", "_done", "_name" };
            _nativeActionFields = new FieldInfo[actionNames.Length];
            for (var i = 0; i < actionNames.Length; i++)
                _nativeActionFields[i] = view.GetType().GetField(actionNames[i],
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Barber mode hides only the host's tone and level rows, while character mode also
            // hides body, gender, skin and hair-heading controls. A name the view lacks yields a
            // null entry, which SuppressSeneaLControls skips.
            var names = barber
                ? new[] { "_lTone", "_tone", "_lLevel", "_level" }
                : new[] { "_hBody", "_genderRow", "_male", "_female", "_lSkin", "_skin", "_lTone", "_tone",
                          "_lLevel", "_level", "_hHair" };
            _nativeFields = new FieldInfo[names.Length];
            for (var i = 0; i < names.Length; i++) _nativeFields[i] = AccessTools.Field(view.GetType(), names[i]);
            // When the SliderBar type cannot be resolved, _sliderBarRoot stays null and host
            // values that are not Components are not hidden.
            var barType = SeneaLUiBridge.ResolveUiType("SeneaLUI.Components.SliderBar");
            _sliderBarRoot = barType != null ? AccessTools.Field(barType, "Root") : null;
            // Only barber mode records a snapshot, so only barber edits can be rolled back.
            if (barber) _barberSnapshot = new BarberEditSession(player, player.GetComponent<BrivovelPlayerCustomization>());
            Build();
            Populate();
        }

        /// <summary>
        /// True only while this pane is open, bound to the same customization object and still
        /// active in the hierarchy.
        /// </summary>
        internal bool Owns(PlayerCustomizaton pc) { return !_closing && _pc == pc && _player != null && isActiveAndEnabled && gameObject.activeInHierarchy; }
        /// <summary>
        /// Checks that this pane was built for exactly this customization object, root, card and
        /// player and is not closing.
        /// </summary>
        internal bool Matches(PlayerCustomizaton pc, RectTransform root, RectTransform card, Player player)
        { return !_closing && _pc == pc && _root == root && _card == card && _player == player && gameObject != null; }
        /// <summary>
        /// _closing is set before anything else so that OnDisable, triggered while the object is
        /// being torn down, does not run Close again.
        /// </summary>
        internal void Close()
        {
            if (_closing) return;
            _closing = true;
            ReleaseGalleryControls();
            ReleaseNativeControls();
            // An uncommitted barber edit is undone before the object goes away; Rollback itself
            // returns early when there is no snapshot.
            if (_barber && !_committed) Rollback();
            // Uses Unity's overloaded equality, which is false once the component has already been
            // destroyed.
            if (this != null) Destroy(gameObject);
        }
        /// <summary>
        /// Dropping the snapshot makes every later Rollback, including the one in OnDestroy, return
        /// without restoring.
        /// </summary>
        internal void Commit() { _committed = true; _barberSnapshot = null; }
        /// <summary>
        /// The snapshot is cleared before restoring, so the second call from OnDestroy after Close
        /// finds nothing to undo. Launch is primed with the saved skin and hair colors first, then
        /// the snapshot restores the rest.
        /// </summary>
        internal void Rollback()
        {
            if (_barberSnapshot == null || _committed) return;
            var snapshot = _barberSnapshot; _barberSnapshot = null;
            Launch.PrimeExactRgbRollback(_pc, snapshot.Player, snapshot.SkinColor, snapshot.HairColor);
            snapshot.Restore();
        }
        /// <summary>
        /// Any deactivation of the pane counts as closing it, which then destroys the object.
        /// </summary>
        private void OnDisable() { if (!_closing) Close(); }
        /// <summary>
        /// Repeats the cleanup for destruction that did not go through Close; after a Close both
        /// dictionaries are already empty and the snapshot is null, so only the session release has
        /// an effect then.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseGalleryControls();
            ReleaseNativeControls();
            if (_barber && !_committed) Rollback();
            if (_pc != null) Launch.ReleaseCustomizationSession(_pc);
        }

        /// <summary>
        /// Builds the whole hierarchy once: heading, subtitle, Hair/Appearance tab bar, the
        /// appearance page with its section tabs and masked scroll viewport, then the three section
        /// pages filled top-down with a running y cursor.
        /// </summary>
        private void Build()
        {
            // The panel stretches over its parent with zero offsets, so every anchor below is
            // relative to the full card.
            _panel.anchorMin = Vector2.zero; _panel.anchorMax = Vector2.one;
            _panel.pivot = new Vector2(.5f, .5f); _panel.offsetMin = Vector2.zero;
            _panel.offsetMax = Vector2.zero; _panel.localScale = Vector3.one;

            var heading = Label("PELVITIX_WindowHeading", transform, _barber ? "BARBER" : "CHARACTER", 23, _accent);
            var headingRect = heading.rectTransform;
            headingRect.anchorMin = new Vector2(.5f, 1f); headingRect.anchorMax = new Vector2(.5f, 1f);
            headingRect.pivot = new Vector2(.5f, 1f);
            headingRect.anchoredPosition = new Vector2(0, -25);
            headingRect.sizeDelta = new Vector2(Width, 34);
            var subtitle = Label("PELVITIX_WindowSubtitle", transform, "HAIR  /  APPEARANCE", 15, _text);
            var subtitleRect = subtitle.rectTransform;
            subtitleRect.anchorMin = new Vector2(.5f, 1f); subtitleRect.anchorMax = new Vector2(.5f, 1f);
            subtitleRect.pivot = new Vector2(.5f, 1f);
            subtitleRect.anchoredPosition = new Vector2(0, -65);
            subtitleRect.sizeDelta = new Vector2(Width, 27);

            // Nav is anchored across the top and given its vertical position later by
            // RefreshNavPlacement.
            var navGo = new GameObject("PELVITIX_CharacterTabs", typeof(RectTransform));
            navGo.transform.SetParent(transform, false);
            _nav = navGo.GetComponent<RectTransform>();
            _nav.anchorMin = new Vector2(0, 1); _nav.anchorMax = new Vector2(1, 1);
            _nav.pivot = new Vector2(.5f, 1); _nav.sizeDelta = new Vector2(0, NavHeight);
            CreateTab(_nav, "Hair", "HAIR", true, () => SwitchTab(false), out _hairTabImage, out _hairTabText);
            CreateTab(_nav, "Appearance", "APPEARANCE", false, () => SwitchTab(true), out _appearanceTabImage, out _appearanceTabText);

            // The appearance page is an opaque card that covers the host UI beneath it while the
            // Appearance tab is active.
            var pageGo = new GameObject("PELVITIX_AppearancePage", typeof(RectTransform), typeof(Image));
            pageGo.transform.SetParent(transform, false);
            _appearancePage = pageGo.GetComponent<RectTransform>();
            _appearancePage.anchorMin = Vector2.zero; _appearancePage.anchorMax = Vector2.one;
            var pageImage = pageGo.GetComponent<Image>();
            var cardImage = _card != null ? _card.GetComponent<Image>() : null;
            if (cardImage != null) { pageImage.sprite = cardImage.sprite; pageImage.type = cardImage.type; pageImage.material = cardImage.material; }
            // A theme card sprite, when found, overrides whatever was copied from the host card.
            if (_cardSprite != null) { pageImage.sprite = _cardSprite; pageImage.type = Image.Type.Sliced; }
            var cardColor = cardImage != null ? cardImage.color : new Color(.12f, .12f, .115f, 1);
            // Alpha is raised to at least 0.96 so the page stays nearly opaque; a card alpha of
            // 0.5 becomes 0.96, while 1 stays 1.
            pageImage.color = new Color(cardColor.r, cardColor.g, cardColor.b, Mathf.Max(.96f, cardColor.a));
            pageImage.raycastTarget = true;
            var secondaryNavGo = new GameObject("PELVITIX_SectionNavigation", typeof(RectTransform));
            secondaryNavGo.transform.SetParent(pageGo.transform, false);
            var secondaryNav = secondaryNavGo.GetComponent<RectTransform>();
            secondaryNav.anchorMin = new Vector2(0, 1); secondaryNav.anchorMax = new Vector2(1, 1);
            secondaryNav.pivot = new Vector2(.5f, 1); secondaryNav.anchoredPosition = new Vector2(0, -8);
            secondaryNav.sizeDelta = new Vector2(0, SectionNavHeight);
            CreateSectionTab(secondaryNav, 0, "BODY");
            CreateSectionTab(secondaryNav, 1, "COLORS");
            CreateSectionTab(secondaryNav, 2, "DETAILS");

            // The viewport insets 8 px on three sides and 54 px at the top, leaving room for the
            // 40 px section nav placed 8 px down.
            var viewportGo = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask));
            viewportGo.transform.SetParent(pageGo.transform, false);
            var viewport = viewportGo.GetComponent<RectTransform>();
            viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(8, 8); viewport.offsetMax = new Vector2(-8, -54);
            // A Mask needs a graphic to clip with; the near-zero alpha and showMaskGraphic false
            // keep that graphic invisible.
            viewportGo.GetComponent<Image>().color = new Color(1, 1, 1, .01f);
            viewportGo.GetComponent<Mask>().showMaskGraphic = false;
            _scroll = pageGo.AddComponent<ScrollRect>();
            _scroll.viewport = viewport; _scroll.horizontal = false; _scroll.vertical = true;
            _scroll.movementType = ScrollRect.MovementType.Clamped; _scroll.scrollSensitivity = 28;

            // Each section page is anchored at the top centre with fixed width; its height is set
            // after its controls are laid out so the scroll range matches the content.
            for (var i = 0; i < _sectionPages.Length; i++) {
                var pageContentGo = new GameObject("PELVITIX_Section_" + i, typeof(RectTransform));
                pageContentGo.transform.SetParent(viewportGo.transform, false);
                var pageContent = pageContentGo.GetComponent<RectTransform>();
                pageContent.anchorMin = new Vector2(.5f, 1); pageContent.anchorMax = new Vector2(.5f, 1);
                pageContent.pivot = new Vector2(.5f, 1); pageContent.anchoredPosition = Vector2.zero;
                pageContent.sizeDelta = new Vector2(Width, 20); _sectionPages[i] = pageContent;
            }
            // _content is the parent every Add and Make helper writes into, so it is switched
            // before filling each page.
            _content = _sectionPages[0];

            // y is the running distance in pixels from the page top; each helper places its
            // controls at -y and advances it.
            var y = 18f;
            AddSectionHeading("CHARACTER", ref y);
            // The race row exists only when custom races are enabled; otherwise _raceText stays
            // null and Populate skips it.
            if (Launch.CustomRacesEnabled) AddChoice(LocalLabel("$pelvitix_race", "RACE"), ref y, out _raceText, delta => {
                var controller = Controller();
                if (controller == null || !Launch.CustomRacesEnabled) return;
                // Human is kept first and the remaining ids are sorted case-insensitively after
                // it. With ids Human, A, B and current race B (index 2), delta +1 gives (2+1+3)%3
                // = 0, back to Human; an unknown race (index -1) counts as Human.
                var ids = new List<string> { "Human" };
                foreach (var id in RaceManager.Races.Keys) if (!string.Equals(id, "Human", StringComparison.OrdinalIgnoreCase)) ids.Add(id);
                ids.Sort(1, ids.Count - 1, StringComparer.OrdinalIgnoreCase);
                var index = ids.FindIndex(id => string.Equals(id, controller.raceId, StringComparison.OrdinalIgnoreCase));
                controller.SetRace(ids[(Math.Max(0, index) + delta + ids.Count) % ids.Count]); Populate();
            });
            // Body type steps through BodyTypeManager by offset, then Populate refreshes the
            // displayed name.
            AddChoice(LocalLabel("$pelvitix_body_type", "BODY TYPE"), ref y, out _bodyText, delta => {
                var controller = Controller(); if (controller == null) return;
                controller.SetBodyType(BodyTypeManager.GetByOffset(controller.bodyType, delta));
                Populate();
            });
            // Height is edited in the range -0.05 to 0.05; writes are ignored while Populate is
            // setting the slider.
            _heightSlider = AddSlider(LocalLabel("$tag_heightslider", "HEIGHT"), ref y, -.05f, .05f, value => {
                if (!_populating) { _height = value; Launch.SetEditorHeight(_pc, value); }
            });
            // Page height is the final cursor plus a bottom margin, so the scroll view can reach
            // the last control.
            _content.sizeDelta = new Vector2(Width, y + 28);
            _content = _sectionPages[1];
            y = 18f;
            AddSectionHeading("CUSTOM COLORS", ref y);
            // Group numbers 0, 1 and 2 select skin, hair and eye lists inside ApplyRgb.
            AddRgb(LocalLabel("$pelvitix_skin_color", "SKIN COLOR"), ref y, _skinSliders, channel => ApplyRgb(0, channel));
            AddRgb(LocalLabel("$tag_haircolor", "HAIR COLOR"), ref y, _hairSliders, channel => ApplyRgb(1, channel));
            AddRgb(LocalLabel("$tag_eyecolor", "EYE COLOR"), ref y, _eyeSliders, channel => ApplyRgb(2, channel));
            _content.sizeDelta = new Vector2(Width, y + 24);
            _content = _sectionPages[2];
            y = 18f;
            AddSectionHeading("DETAILS", ref y);
            // Tattoo cycling wraps like the race list, using TattooManager's id order; an empty id
            // list makes the buttons do nothing.
            if (Launch.TattoosEnabled) AddChoice(LocalLabel("$pelvitix_tattoo", "TATTOO"), ref y, out _tattooText, delta => {
                var controller = Controller(); if (controller == null || !Launch.TattoosEnabled) return;
                var ids = TattooManager.Ids; if (ids == null || ids.Count == 0) return;
                var index = TattooManager.GetIndex(controller.tattooId);
                controller.SetTattoo(ids[(Math.Max(0, index) + delta + ids.Count) % ids.Count]);
                Populate();
            });
            // Randomize and Reset sit at the bottom of the details page.
            AddActions(ref y);
            _content.sizeDelta = new Vector2(Width, y + 25);
            // Starts on the body section and on the Hair tab, so the appearance page is hidden
            // until the user switches.
            SetSection(0);
            RefreshNavPlacement();
            SwitchTab(false);
        }

        /// <summary>
        /// Centres a heading 13 px below the cursor and advances the cursor by 46.
        /// </summary>
        private void AddSectionHeading(string heading, ref float y)
        {
            var label = Label("SectionHeading", _content, heading, 19, _accent);
            Place(label.rectTransform, 0, -y - 13, 282, 26);
            y += 46;
        }

        /// <summary>
        /// Splits the nav into thirds; the outer tabs get 9 px edge margins and inner edges 2 px.
        /// Index 1 spans anchors 0.333 to 0.667.
        /// </summary>
        private void CreateSectionTab(RectTransform nav, int index, string caption)
        {
            var go = new GameObject("PELVITIX_Subtab_" + caption, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(nav, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(index / 3f, 0); rt.anchorMax = new Vector2((index + 1) / 3f, 1);
            rt.offsetMin = new Vector2(index == 0 ? 9 : 2, 0); rt.offsetMax = new Vector2(index == 2 ? -9 : -2, 0);
            var image = go.GetComponent<Image>(); StyleButton(image);
            if (_tabSprite != null) { image.sprite = _tabSprite; image.type = Image.Type.Sliced; }
            _sectionImages[index] = image;
            var button = go.GetComponent<Button>(); button.targetGraphic = image;
            // index is a parameter, so each listener keeps its own value.
            button.onClick.AddListener(() => SetSection(index));
            var label = Label(caption + "SubtabLabel", go.transform, caption, 16, _accent);
            label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = label.rectTransform.offsetMax = Vector2.zero;
            _sectionTexts[index] = label;
        }

        /// <summary>
        /// Out-of-range indices are ignored. Only the selected page is active, and the scroll rect
        /// is pointed at it and reset to the top (normalized position 1).
        /// </summary>
        private void SetSection(int index)
        {
            if (_scroll == null || index < 0 || index >= _sectionPages.Length) return;
            _sectionIndex = index;
            for (var i = 0; i < _sectionPages.Length; i++) {
                if (_sectionPages[i] != null) _sectionPages[i].gameObject.SetActive(i == index);
                if (_sectionImages[i] != null) {
                    _sectionImages[i].color = i == index ? new Color(.34f, .26f, .15f, .98f) : new Color(.20f, .18f, .14f, .96f);
                    var imageSprite = i == index ? _tabOnSprite : _tabSprite;
                    if (imageSprite != null) _sectionImages[i].sprite = imageSprite;
                }
                if (_sectionTexts[i] != null) _sectionTexts[i].color = i == index ? _accent : _text;
            }
            _scroll.content = _sectionPages[index]; _scroll.verticalNormalizedPosition = 1;
        }

        /// <summary>
        /// Places the tab bar just above the host gallery tab row when that row can be measured.
        /// Example: card height 600, row top 150 px below the card top gives 150-42-10 = 98, within
        /// the clamp 12 to 174 (600*0.29). A measurement of 50 or less, or not smaller than the
        /// card height, keeps the default 115.
        /// </summary>
        private void RefreshNavPlacement()
        {
            if (_card == null || _appearancePage == null || _nav == null) return;
            var top = 115f;
            if (_nativeTabRow != null) {
                var worldTop = _nativeTabRow.TransformPoint(new Vector3(0, _nativeTabRow.rect.yMax, 0));
                var measured = _card.rect.yMax - _card.InverseTransformPoint(worldTop).y;
                if (measured > 50 && measured < _card.rect.height) top = measured - NavHeight - 10;
            }
            _navTop = Mathf.Clamp(top, 12, Mathf.Max(12, _card.rect.height * .29f));
            _nav.anchoredPosition = new Vector2(0, -_navTop);
            _appearancePage.offsetMin = new Vector2(8, _barber ? BarberFooterReserve : 8);
            // The appearance page begins 10 px below the tab bar, so nav and page never overlap.
            _appearancePage.offsetMax = new Vector2(-8, -_navTop - NavHeight - 10);
        }

        /// <summary>
        /// The theme is read first; host text is used as a font source only when the theme supplied
        /// none, trying the title, then card texts, then root texts, and finally any loaded font
        /// whose name does not start with LiberationSans.
        /// </summary>
        private void ResolveSeneaLStyle(TextMeshProUGUI title)
        {
            TryReadSeneaLTheme();
            TextMeshProUGUI source = null;
            if (title != null && title.font != null) source = title;
            if (source == null && _card != null) {
                foreach (var text in _card.GetComponentsInChildren<TextMeshProUGUI>(true)) {
                    if (text != null && text.font != null) { source = text; break; }
                }
            }
            if (source == null && _root != null) {
                foreach (var text in _root.GetComponentsInChildren<TextMeshProUGUI>(true)) {
                    if (text != null && text.font != null) { source = text; break; }
                }
            }
            if (source != null && _font == null) { _font = source.font; _fontMaterial = source.fontSharedMaterial; }
            if (_font == null) {
                foreach (var candidate in Resources.FindObjectsOfTypeAll<TMP_FontAsset>()) {
                    if (candidate != null && candidate.material != null && !candidate.name.StartsWith("LiberationSans", StringComparison.OrdinalIgnoreCase)) { _font = candidate; break; }
                }
            }
            // Button styling falls back to the first sliced sprite found on a card button, or on a
            // root button when the card has none, and is skipped when the theme already gave a
            // button sprite.
            var buttons = _card != null ? _card.GetComponentsInChildren<Button>(true) : null;
            if ((buttons == null || buttons.Length == 0) && _root != null) buttons = _root.GetComponentsInChildren<Button>(true);
            if (_buttonSprite == null && buttons != null)
                for (var i = 0; i < buttons.Length; i++) {
                    var image = buttons[i] != null ? buttons[i].targetGraphic as Image : null;
                    if (image == null || image.sprite == null || image.type != Image.Type.Sliced) continue;
                    _buttonSprite = image.sprite; _buttonMaterial = image.material; _buttonImageType = image.type; break;
                }
        }

        /// <summary>
        /// Finds SeneaL.API.Themes in any loaded assembly and reads a body font, four sprites and
        /// two colors from it. Any exception, such as an enum name that does not parse, is
        /// swallowed and leaves whatever was assigned before it.
        /// </summary>
        private void TryReadSeneaLTheme()
        {
            try {
                Type themes = null;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                    themes = assembly.GetType("SeneaL.API.Themes", false); if (themes != null) break;
                }
                if (themes == null) return;
                var asm = themes.Assembly;
                var fontType = asm.GetType("SeneaL.API.ThemeFont", false);
                var partType = asm.GetType("SeneaL.API.ThemePart", false);
                var colorType = asm.GetType("SeneaL.API.ThemeColor", false);
                if (fontType != null) {
                    var method = themes.GetMethod("Font", BindingFlags.Static | BindingFlags.Public, null, new Type[] { fontType }, null);
                    if (method != null) {
                        var key = Enum.Parse(fontType, "Body");
                        _font = method.Invoke(null, new object[] { key }) as TMP_FontAsset;
                        if (_font != null) _fontMaterial = _font.material;
                    }
                }
                if (partType != null) {
                    var method = themes.GetMethod("Sprite", BindingFlags.Static | BindingFlags.Public, null, new Type[] { partType }, null);
                    if (method != null) {
                        _buttonSprite = ReadThemeSprite(method, partType, "Button");
                        if (_buttonSprite != null) _buttonImageType = Image.Type.Sliced;
                        _tabSprite = ReadThemeSprite(method, partType, "Tab");
                        _tabOnSprite = ReadThemeSprite(method, partType, "TabOn");
                        _cardSprite = ReadThemeSprite(method, partType, "Card");
                    }
                }
                if (colorType != null) {
                    var method = themes.GetMethod("TryColor", BindingFlags.Static | BindingFlags.Public);
                    if (method != null) { _accent = ReadThemeColor(method, colorType, "Accent", Gold); _text = ReadThemeColor(method, colorType, "Text", Light); }
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Returns null when the theme returns something other than a Sprite.
        /// </summary>
        private static Sprite ReadThemeSprite(MethodInfo method, Type type, string key)
        { return method.Invoke(null, new object[] { Enum.Parse(type, key) }) as Sprite; }
        /// <summary>
        /// TryColor's out parameter is written back into args[1] by reflection, so that slot holds
        /// the theme color only when the call returns true; otherwise the fallback is used.
        /// </summary>
        private static Color ReadThemeColor(MethodInfo method, Type type, string key, Color fallback)
        {
            var args = new object[] { Enum.Parse(type, key), fallback };
            var ok = method.Invoke(null, args); return ok is bool && (bool)ok && args[1] is Color ? (Color)args[1] : fallback;
        }

        /// <summary>
        /// Applies the theme or host button sprite when one was found, and always the dark base
        /// tint.
        /// </summary>
        private void StyleButton(Image image)
        {
            if (image == null) return;
            if (_buttonSprite != null) { image.sprite = _buttonSprite; image.material = _buttonMaterial; image.type = _buttonImageType; }
            image.color = new Color(.20f, .18f, .14f, .96f);
        }

        /// <summary>
        /// Left tab fills the left half with a 12 px outer margin, right tab the right half; the
        /// two meet 6 px apart in the middle.
        /// </summary>
        private void CreateTab(RectTransform nav, string id, string caption, bool left, Action click, out Image image, out TextMeshProUGUI text)
        {
            var go = new GameObject("PELVITIX_Tab_" + id, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(nav, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(left ? 0 : .5f, 0); rt.anchorMax = new Vector2(left ? .5f : 1, 1);
            rt.offsetMin = new Vector2(left ? 12 : 3, 0); rt.offsetMax = new Vector2(left ? -3 : -12, 0);
            image = go.GetComponent<Image>(); StyleButton(image);
            if (_tabSprite != null) { image.sprite = _tabSprite; image.type = Image.Type.Sliced; }
            var button = go.GetComponent<Button>(); button.targetGraphic = image;
            button.onClick.AddListener(() => click());
            text = Label(id + "TabLabel", go.transform, caption, 17, _accent);
            text.rectTransform.anchorMin = Vector2.zero; text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.offsetMin = Vector2.zero; text.rectTransform.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Showing Appearance refreshes the controls from the player; showing Hair restores any
        /// gallery controls hidden for the appearance page. The panel is moved last among siblings
        /// so it draws above them.
        /// </summary>
        private void SwitchTab(bool showAppearance)
        {
            if (_closing || _appearancePage == null) return;
            _appearanceSelected = showAppearance;
            _appearancePage.gameObject.SetActive(showAppearance);
            if (showAppearance) Populate(); else ReleaseGalleryControls();
            RefreshTabs();
            _panel.SetAsLastSibling();
        }

        /// <summary>
        /// The selected tab gets the bright fill and the TabOn sprite, falling back to the plain
        /// tab sprite when TabOn is missing.
        /// </summary>
        private void RefreshTabs()
        {
            if (_hairTabImage != null) _hairTabImage.color = _appearanceSelected
                ? new Color(.15f, .14f, .12f, .94f)
                : new Color(.34f, .26f, .15f, .98f);
            if (_appearanceTabImage != null) _appearanceTabImage.color = _appearanceSelected
                ? new Color(.34f, .26f, .15f, .98f)
                : new Color(.15f, .14f, .12f, .94f);
            if (_tabSprite != null || _tabOnSprite != null) {
                if (_hairTabImage != null) _hairTabImage.sprite = _appearanceSelected ? _tabSprite : (_tabOnSprite ?? _tabSprite);
                if (_appearanceTabImage != null) _appearanceTabImage.sprite = _appearanceSelected ? (_tabOnSprite ?? _tabSprite) : _tabSprite;
            }
            if (_hairTabText != null) _hairTabText.color = _appearanceSelected ? _text : _accent;
            if (_appearanceTabText != null) _appearanceTabText.color = _appearanceSelected ? _accent : _text;
        }

        /// <summary>
        /// Returns the fallback when there is no Localization instance or the lookup is empty or
        /// returns the key unchanged.
        /// </summary>
        private static string LocalLabel(string key, string fallback)
        {
            var value = Localization.instance?.Localize(key);
            return string.IsNullOrEmpty(value) || string.Equals(value, key, StringComparison.Ordinal) ? fallback : value;
        }

        /// <summary>
        /// Lays out a heading plus a value text flanked by previous and next buttons at ±120 px,
        /// using 86 px of height in total; the buttons pass -1 or +1 to change.
        /// </summary>
        private void AddChoice(string name, ref float y, out TextMeshProUGUI valueText, Action<int> change)
        {
            var heading = Label(name + "Label", _content, name, 16, _accent);
            Place(heading.rectTransform, 0, -y - 11, 280, 24); y += 27;
            valueText = Label(name + "Value", _content, "—", 19, _text);
            Place(valueText.rectTransform, 0, -y - 21, 175, SectionNavHeight);
            MakeButton(name + "Prev", "◀", -120, -y - 21, 44, 39, () => change(-1));
            MakeButton(name + "Next", "▶", 120, -y - 21, 44, 39, () => change(1));
            y += 59;
        }

        /// <summary>
        /// Adds a heading and three 0-to-1 sliders; any slider change re-applies the whole group.
        /// One block takes 32 + 3*43 + 14 = 175 px.
        /// </summary>
        private void AddRgb(string header, ref float y, List<Slider> output, Action<int> change)
        {
            var heading = Label(header + "Label", _content, header, 17, _accent);
            Place(heading.rectTransform, 0, -y - 12, 282, 26); y += 32;
            var labels = new[] { "R", "G", "B" };
            for (var i = 0; i < 3; i++) {
                // channel is copied per iteration so each listener keeps its own index.
                var channel = i; var slider = AddSlider(labels[i], ref y, 0f, 1f, value => { if (!_populating) change(channel); });
                output.Add(slider);
            }
            y += 14;
        }

        /// <summary>
        /// Builds a label at the left and a Slider with track, fill and handle, wiring its value
        /// changes to changed; each call advances the cursor by 43 px.
        /// </summary>
        private Slider AddSlider(string name, ref float y, float min, float max, Action<float> changed)
        {
            var lbl = Label(name + "Label", _content, name, 15, _text);
            Place(lbl.rectTransform, -119, -y - 18, 56, 30);
            var go = new GameObject(name + "Slider", typeof(RectTransform), typeof(Slider));
            go.transform.SetParent(_content, false);
            var root = go.GetComponent<RectTransform>();
            Place(root, 27, -y - 18, 215, 33);
            var track = new GameObject("Track", typeof(RectTransform), typeof(Image));
            track.transform.SetParent(go.transform, false);
            var trackRt = track.GetComponent<RectTransform>();
            trackRt.anchorMin = new Vector2(0, .5f); trackRt.anchorMax = new Vector2(1, .5f);
            trackRt.offsetMin = new Vector2(8, -3); trackRt.offsetMax = new Vector2(-8, 3);
            track.GetComponent<Image>().color = new Color(.28f, .28f, .26f, 1);
            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(track.transform, false);
            var fillRt = fill.GetComponent<RectTransform>(); fillRt.anchorMin = Vector2.zero; fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = fillRt.offsetMax = Vector2.zero;
            fill.GetComponent<Image>().color = _accent;
            var areaGo = new GameObject("HandleArea", typeof(RectTransform));
            areaGo.transform.SetParent(go.transform, false);
            var area = areaGo.GetComponent<RectTransform>();
            area.anchorMin = new Vector2(0, .5f); area.anchorMax = new Vector2(1, .5f); area.pivot = new Vector2(.5f, .5f);
            area.offsetMin = new Vector2(8, -9); area.offsetMax = new Vector2(-8, 9);
            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(areaGo.transform, false);
            var hr = handle.GetComponent<RectTransform>();
            hr.anchorMin = new Vector2(0, 0); hr.anchorMax = new Vector2(0, 1); hr.pivot = new Vector2(.5f, .5f);
            hr.anchoredPosition = Vector2.zero; hr.sizeDelta = new Vector2(12, 0);
            handle.GetComponent<Image>().color = _text;
            var slider = go.GetComponent<Slider>(); slider.minValue = min; slider.maxValue = max; slider.wholeNumbers = false;
            slider.fillRect = fillRt; slider.handleRect = hr; slider.targetGraphic = handle.GetComponent<Image>();
            slider.onValueChanged.AddListener(value => changed(value));
            y += 43;
            return slider;
        }

        /// <summary>
        /// Both actions refresh the controls right after Launch changes the appearance.
        /// </summary>
        private void AddActions(ref float y)
        {
            MakeButton("Randomize", LocalLabel("$pelvitix_randomize", "RANDOMIZE"), -76, -y - 26, 140, 45, () => { Launch.RandomizeAppearance(_pc); Populate(); });
            MakeButton("Reset", LocalLabel("$pelvitix_reset", "RESET"), 76, -y - 26, 140, 45, () => { Launch.ResetAppearance(_pc); Populate(); });
            y += 66;
        }

        /// <summary>
        /// x and y are relative to the top centre of the current _content page.
        /// </summary>
        private void MakeButton(string name, string text, float x, float y, float w, float h, Action click)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(_content, false);
            Place(go.GetComponent<RectTransform>(), x, y, w, h);
            var image = go.GetComponent<Image>(); StyleButton(image);
            var button = go.GetComponent<Button>(); button.targetGraphic = image; button.onClick.AddListener(() => click());
            var label = Label(name + "Text", go.transform, text, 17, _text);
            var rt = label.rectTransform; rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// The object is kept inactive while the text component is added and set up, then activated
        /// with its final font, text and color.
        /// </summary>
        private TextMeshProUGUI Label(string name, Transform parent, string text, float size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            var lbl = go.AddComponent<TextMeshProUGUI>();
            if (_font != null) lbl.font = _font;
            if (_fontMaterial != null && _font != null) lbl.fontSharedMaterial = _fontMaterial;
            lbl.text = text; lbl.fontSize = size; lbl.color = color; lbl.alignment = TextAlignmentOptions.Center;
            lbl.raycastTarget = false; lbl.enableAutoSizing = false; lbl.overflowMode = TextOverflowModes.Ellipsis;
            go.SetActive(true);
            return lbl;
        }

        /// <summary>
        /// Anchors to the top centre with a centred pivot, so a negative y moves the element down
        /// the page.
        /// </summary>
        private static void Place(RectTransform rt, float x, float y, float width, float height)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(.5f, 1);
            rt.pivot = new Vector2(.5f, .5f); rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = new Vector2(x, y);
        }

        private BrivovelPlayerCustomization Controller()
        {
            return _player != null ? _player.GetComponent<BrivovelPlayerCustomization>() : null;
        }

        /// <summary>
        /// Reads all three sliders of the group, stores the vector in the cached field and sends it
        /// to the matching Launch setter; eye color is sent as an opaque Color.
        /// </summary>
        private void ApplyRgb(int group, int channel)
        {
            var sliders = group == 0 ? _skinSliders : (group == 1 ? _hairSliders : _eyeSliders);
            if (sliders.Count != 3) return;
            var rgb = new Vector3(sliders[0].value, sliders[1].value, sliders[2].value);
            if (group == 0) { _skin = rgb; Launch.SetEditorSkinRgb(_pc, rgb); }
            else if (group == 1) { _hair = rgb; Launch.SetEditorHairRgb(_pc, rgb); }
            else { _eyes = rgb; Launch.SetEditorEyeRgb(_pc, new Color(rgb.x, rgb.y, rgb.z, 1)); }
        }

        /// <summary>
        /// Copies skin, hair, eye color and height from the player into the controls without firing
        /// callbacks; skin falls back to white when the player has no visual equipment. The race
        /// text shows the definition's display name or, if not found, the raw id.
        /// </summary>
        private void Populate()
        {
            var controller = Controller();
            if (controller == null || _pc == null || _player == null) return;
            _populating = true;
            try {
                _skin = _player.m_visEquipment != null ? _player.m_visEquipment.m_skinColor : Vector3.one;
                _hair = _player.GetHairColor(); _eyes = controller.eyeColorVector; _height = controller.height;
                SetRgb(_skinSliders, _skin); SetRgb(_hairSliders, _hair); SetRgb(_eyeSliders, _eyes);
                if (_heightSlider != null) _heightSlider.SetValueWithoutNotify(_height);
                if (_bodyText != null) _bodyText.text = BodyTypeManager.GetDisplayName(controller.bodyType);
                if (_raceText != null) { RaceDefinition race; _raceText.text = RaceManager.Races.TryGetValue(controller.raceId, out race) && race != null ? race.DisplayName : controller.raceId; }
                if (_tattooText != null) _tattooText.text = TattooManager.GetDisplayName(controller.tattooId);
            } finally { _populating = false; }
        }

        /// <summary>
        /// Does nothing unless the list holds three sliders.
        /// </summary>
        private static void SetRgb(List<Slider> group, Vector3 rgb)
        {
            if (group.Count != 3) return;
            group[0].SetValueWithoutNotify(rgb.x); group[1].SetValueWithoutNotify(rgb.y); group[2].SetValueWithoutNotify(rgb.z);
        }

        /// <summary>
        /// Closes the pane as soon as the customization object or player is gone; otherwise
        /// refreshes controls at most every 0.35 s of unscaled time.
        /// </summary>
        private void Update()
        {
            if (_closing || _pc == null || _player == null) { Close(); return; }
            if (Time.unscaledTime < _nextSync) return;
            _nextSync = Time.unscaledTime + .35f;
            Populate();
        }

        /// <summary>
        /// At most every 0.5 s, re-parents the panel under the card if it moved, re-measures the
        /// nav, resets page scales to 1 and brings the panel to the front.
        /// </summary>
        internal void RefreshPlacement()
        {
            if (_panel == null || _card == null || Time.unscaledTime < _nextPlacement) return;
            _nextPlacement = Time.unscaledTime + .5f;
            if (_panel.parent != _card) _panel.SetParent(_card, false);
            RefreshNavPlacement();
            for (var i = 0; i < _sectionPages.Length; i++) if (_sectionPages[i] != null) _sectionPages[i].localScale = Vector3.one;
            _panel.SetAsLastSibling();
        }

        /// <summary>
        /// Outside barber mode, every 0.35 s compares the player's model index with the one the
        /// current body type maps to and re-applies the body type on a mismatch.
        /// </summary>
        internal void MaintainModel()
        {
            if (_barber || _player == null || Time.unscaledTime < _nextModelCheck) return;
            _nextModelCheck = Time.unscaledTime + .35f;
            var controller = Controller(); if (controller == null) return;
            var expected = BodyTypeManager.ToModelIndex(controller.bodyType);
            if (_player.GetPlayerModel() != expected) controller.SetBodyType(controller.bodyType, false);
        }

        /// <summary>
        /// Every 0.25 s hides the host title when it reads HAIR or HAIRSTYLE, updates gallery
        /// suppression and hides each host field's object.
        /// </summary>
        internal void SuppressSeneaLControls()
        {
            if (_nativeFields == null || _view == null || Time.unscaledTime < _nextNativeCheck) return;
            _nextNativeCheck = Time.unscaledTime + .25f;
            if (_nativeTitle != null && !string.IsNullOrEmpty(_nativeTitle.text) &&
                (string.Equals(_nativeTitle.text.Trim(), "HAIR", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(_nativeTitle.text.Trim(), "HAIRSTYLE", StringComparison.OrdinalIgnoreCase))) Hide(_nativeTitle.gameObject);
            SuppressOrRestoreGallery();
            for (var i = 0; i < _nativeFields.Length; i++) {
                var field = _nativeFields[i]; if (field == null) continue;
                var value = field.GetValue(_view);
                var component = value as Component;
                // A field that is a Component hides its own object; a SliderBar value hides its
                // Root row; any other value leads to Hide(null), which does nothing.
                if (component != null) { Hide(component.gameObject); continue; }
                RectTransform row = _sliderBarRoot != null && _sliderBarRoot.DeclaringType.IsInstanceOfType(value)
                    ? _sliderBarRoot.GetValue(value) as RectTransform : null;
                Hide(row != null ? row.gameObject : null);
            }
        }

        /// <summary>
        /// On the Hair tab the gallery is restored instead. Objects that are the card or root,
        /// contain either of them, or contain a host action control are skipped, so hiding never
        /// removes the pane or the host's buttons.
        /// </summary>
        private void SuppressOrRestoreGallery()
        {
            if (!_appearanceSelected) { ReleaseGalleryControls(); return; }
            if (_galleryFields == null || _nativeLook == null) return;
            foreach (var field in _galleryFields) {
                if (field == null) continue;
                var value = field.GetValue(_nativeLook);
                var go = RootOf(value);
                if (go == null || go == _card.gameObject || go == _root.gameObject ||
                    _card.IsChildOf(go.transform) || _root.IsChildOf(go.transform) || ContainsNativeAction(go.transform)) continue;
                if (!_galleryControls.ContainsKey(go)) _galleryControls.Add(go, go.activeSelf);
                if (go.activeSelf) go.SetActive(false);
            }
        }

        /// <summary>
        /// True when any host action control's object sits at or below candidate in the hierarchy.
        /// </summary>
        private bool ContainsNativeAction(Transform candidate)
        {
            if (_view == null || candidate == null || _nativeActionFields == null) return false;
            for (var i = 0; i < _nativeActionFields.Length; i++) {
                var field = _nativeActionFields[i];
                if (field == null) continue;
                var go = RootOf(field.GetValue(_view));
                if (go != null && go.transform.IsChildOf(candidate)) return true;
            }
            return false;
        }

        /// <summary>
        /// A Component maps to its GameObject; otherwise a Component-typed Root field or
        /// parameterless Root property is tried, and any reflection error yields null.
        /// </summary>
        private static GameObject RootOf(object value)
        {
            var component = value as Component;
            if (component != null) return component.gameObject;
            if (value == null) return null;
            try {
                var type = value.GetType();
                var rootField = AccessTools.Field(type, "Root");
                if (rootField != null) {
                    var rootComponent = rootField.GetValue(value) as Component;
                    if (rootComponent != null) return rootComponent.gameObject;
                }
                var rootProperty = AccessTools.Property(type, "Root");
                if (rootProperty != null && rootProperty.GetIndexParameters().Length == 0) {
                    var rootComponent = rootProperty.GetValue(value, null) as Component;
                    if (rootComponent != null) return rootComponent.gameObject;
                }
            } catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Restores each recorded gallery object that still exists to its saved state, then forgets
        /// all entries.
        /// </summary>
        private void ReleaseGalleryControls()
        {
            foreach (var control in _galleryControls) if (control.Key != null) control.Key.SetActive(control.Value);
            _galleryControls.Clear();
        }

        /// <summary>
        /// Records the active state only on the first hide, so repeated calls every 0.25 s keep the
        /// original value.
        /// </summary>
        private void Hide(GameObject go)
        {
            if (go == null) return;
            if (!_nativeControls.ContainsKey(go)) _nativeControls.Add(go, go.activeSelf);
            if (go.activeSelf) go.SetActive(false);
        }

        /// <summary>
        /// Restores each recorded host object that still exists, then empties the map so a second
        /// release does nothing.
        /// </summary>
        private void ReleaseNativeControls()
        {
            foreach (var control in _nativeControls) if (control.Key != null) control.Key.SetActive(control.Value);
            _nativeControls.Clear();
        }
    }
}
