// Stand-in for the game's appearance editor (PlayerCustomizaton), used by the character creator
// and by the barber GUI on the in-game HUD (Hud); built in code with the names and components the
// plug-in looks for, its buttons, toggles and sliders wired to the methods below.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerCustomizaton : MonoBehaviour
{
    public static PlayerCustomizaton m_barberInstance;
    public GameObject m_rootPanel;
    public Toggle m_maleToggle;
    public Toggle m_femaleToggle;
    public Slider m_skinHue;
    public Slider m_hairTone;
    public Slider m_hairLevel;
    public TMP_Text m_selectedHair;
    public TMP_Text m_selectedBeard;
    public RectTransform m_beardPanel;
    public Button m_apply;
    public Button m_cancel;
    public List<ItemDrop> m_hairs = new List<ItemDrop>();
    public List<ItemDrop> m_beards = new List<ItemDrop>();
    public int m_hairToolTier;

    // The look the barber found, put back by Cancel.
    private string m_oldHair, m_oldBeard;
    private Vector3 m_oldHairColor, m_oldSkinColor;

    /// <summary>Reads the style lists and shows the edited player's model, hair and beard.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable() => Refresh();

    private void Refresh()
    {
        if (ObjectDB.instance != null)
        {
            m_hairs = Styles("Hair");
            m_beards = Styles("Beard");
        }
        Player player = GetPlayer();
        if (player == null) return;
        if (m_maleToggle != null && m_femaleToggle != null)
        {
            bool female = player.GetPlayerModel() == 1;
            ToggleGroup group = m_maleToggle.group;
            if (group != null) group.allowSwitchOff = true;
            (female ? m_maleToggle : m_femaleToggle).SetIsOnWithoutNotify(false);
            (female ? m_femaleToggle : m_maleToggle).SetIsOnWithoutNotify(true);
            if (group != null) group.allowSwitchOff = false;
        }
        ShowStyle(m_selectedHair, m_hairs, GetHairIndex());
        ShowStyle(m_selectedBeard, m_beards, GetBeardIndex());
    }

    /// <summary>Customization items named Hair*/Beard*, "None" first, then by name.</summary>
    private static List<ItemDrop> Styles(string prefix)
    {
        List<ItemDrop> list = ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, prefix);
        list.Sort((a, b) => a.name.EndsWith("None") != b.name.EndsWith("None") ? (a.name.EndsWith("None") ? -1 : 1) : string.CompareOrdinal(a.name, b.name));
        return list;
    }

    private static void ShowStyle(TMP_Text label, List<ItemDrop> styles, int index)
    {
        if (label == null) return;
        string key = styles.Count > 0 ? styles[index].m_itemData.m_shared.m_name : string.Empty;
        label.text = Localization.instance != null ? Localization.instance.Localize(key) : key;
    }

    /// <summary>The barber edits the local player, the creator its menu's preview player.</summary>
    public Player GetPlayer()
    {
        if (this == m_barberInstance) return Player.m_localPlayer;
        FejdStartup menu = GetComponentInParent<FejdStartup>(true);
        if (menu == null) menu = FejdStartup.instance;
        return menu != null ? menu.GetPreviewPlayer() : null;
    }

    public int GetHairIndex() => IndexOf(m_hairs, GetPlayer()?.GetHair());
    public int GetBeardIndex() => IndexOf(m_beards, GetPlayer()?.GetBeard());
    private static int IndexOf(List<ItemDrop> styles, string name) => Math.Max(0, styles.FindIndex(s => s.name == name));

    public void SetHair(int index)
    {
        if (m_hairs.Count == 0) return;
        index = Mathf.Clamp(index, 0, m_hairs.Count - 1);
        Player player = GetPlayer();
        if (player != null) player.SetHair(m_hairs[index].name);
        ShowStyle(m_selectedHair, m_hairs, index);
    }

    public void SetBeard(int index)
    {
        if (m_beards.Count == 0) return;
        index = Mathf.Clamp(index, 0, m_beards.Count - 1);
        Player player = GetPlayer();
        if (player != null) player.SetBeard(m_beards[index].name);
        ShowStyle(m_selectedBeard, m_beards, index);
    }

    /// <summary>The next style in that direction within the tool tier; stays put at either end.</summary>
    private int Step(List<ItemDrop> styles, int from, int direction)
    {
        for (int i = from + direction; i >= 0 && i < styles.Count; i += direction)
            if (styles[i].m_itemData.m_shared.m_toolTier <= m_hairToolTier) return i;
        return from;
    }

    public void OnHairLeft() => SetHair(Step(m_hairs, GetHairIndex(), -1));
    public void OnHairRight() => SetHair(Step(m_hairs, GetHairIndex(), 1));
    // The female model (1) has no beards: its beard arrows step nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBeardLeft() { if (GetPlayer()?.GetPlayerModel() != 1) SetBeard(Step(m_beards, GetBeardIndex(), -1)); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBeardRight() { if (GetPlayer()?.GetPlayerModel() != 1) SetBeard(Step(m_beards, GetBeardIndex(), 1)); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerModel(int index)
    {
        Player player = GetPlayer();
        if (player != null) player.SetPlayerModel(index);
    }

    /// <summary>Skin from light (0) to dark (1).</summary>
    public void SetSkinHue(float value)
    {
        Player player = GetPlayer();
        if (player != null) player.SetSkinColor(Vector3.Lerp(new Vector3(1f, 0.92f, 0.85f), new Vector3(0.3f, 0.2f, 0.15f), value));
    }

    /// <summary>Hair from blond (tone 0) to red-brown (tone 1), darkened as the level falls.</summary>
    public void SetHairColor()
    {
        Player player = GetPlayer();
        if (player != null && m_hairTone != null && m_hairLevel != null)
            player.SetHairColor(Vector3.Lerp(new Vector3(1f, 0.85f, 0.6f), new Vector3(0.55f, 0.25f, 0.1f), m_hairTone.value) * Mathf.Lerp(0.1f, 1f, m_hairLevel.value));
    }

    // ---- barber ----------------------------------------------------------------------------

    /// <summary>Opens the barber for the local player and remembers its look for Cancel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ShowBarberGui()
    {
        PlayerCustomizaton barber = BarberGui();
        Player player = Player.m_localPlayer;
        if (player == null) return;
        barber.m_oldHair = player.GetHair();
        barber.m_oldBeard = player.GetBeard();
        barber.m_oldHairColor = player.GetHairColor();
        barber.m_oldSkinColor = player.m_visEquipment.m_skinColor;
        barber.m_rootPanel.SetActive(true);
        barber.Refresh();
    }

    public static bool IsBarberGuiVisible() => m_barberInstance != null && m_barberInstance.m_rootPanel.activeInHierarchy;

    public static void HideBarberGui()
    {
        if (m_barberInstance != null) m_barberInstance.m_rootPanel.SetActive(false);
    }

    /// <summary>Apply: the player keeps the new look.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnApply() => HideBarberGui();

    /// <summary>Cancel: the hair, beard and colours found on opening come back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCancel()
    {
        Player player = Player.m_localPlayer;
        if (player != null && m_oldHair != null)
        {
            player.SetHair(m_oldHair);
            player.SetBeard(m_oldBeard);
            player.SetHairColor(m_oldHairColor);
            player.SetSkinColor(m_oldSkinColor);
        }
        HideBarberGui();
    }

    /// <summary>Stand-in helper: the barber GUI on the HUD canvas, built on first use. It must exist
    /// before the first ShowBarberGui, whose plug-in prefix skips the call when there is none.</summary>
    public static PlayerCustomizaton BarberGui()
    {
        if (m_barberInstance != null) return m_barberInstance;
        if (Hud.instance == null) UiKit.NewCanvas("Hud").gameObject.AddComponent<Hud>();
        RectTransform gui = UiKit.Rect("BarberGui", Hud.instance.transform, 0, 0, 1920, 1080);
        gui.gameObject.SetActive(false);
        PlayerCustomizaton barber = gui.gameObject.AddComponent<PlayerCustomizaton>();
        m_barberInstance = barber;
        RectTransform root = UiKit.Rect("BarberPanel", gui, -700, 0, 300, 700);
        barber.m_rootPanel = root.gameObject;
        UiKit.Rect("bkg", root, 0, 0, 300, 700, typeof(Image));
        UiKit.Label("title", root, "Barber", 0, 324, 270, 32, 28);
        barber.BuildStyles(root, 220);
        barber.BuildHairColor(root, 40);
        barber.m_apply = UiKit.MakeButton("Apply", root, "Apply", -68, -316, 124, 42, barber.OnApply);
        barber.m_cancel = UiKit.MakeButton("Cancel", root, "Cancel", 68, -316, 124, 42, barber.OnCancel);
        root.gameObject.SetActive(false);
        gui.gameObject.SetActive(true);
        return barber;
    }

    // ---- building ----------------------------------------------------------------------------

    /// <summary>The creator's controls under its "CusomizationPanel".</summary>
    internal void BuildCreator(RectTransform panel)
    {
        UiKit.Rect("bkg", panel, 0, 0, 320, 620, typeof(Image));
        RectTransform sex = UiKit.Rect("SexPanel", panel, 0, 250, 300, 60, typeof(ToggleGroup));
        ToggleGroup group = sex.GetComponent<ToggleGroup>();
        UiKit.Label("Sex", sex, "Body", 0, 15, 240, 30, 22);
        m_maleToggle = UiKit.MakeToggle("MaleToggle", sex, "Male", -50, -15, group, on => { if (on) SetPlayerModel(0); });
        m_femaleToggle = UiKit.MakeToggle("FemaleToggle", sex, "Female", 50, -15, group, on => { if (on) SetPlayerModel(1); });
        m_maleToggle.SetIsOnWithoutNotify(true);
        RectTransform skin = UiKit.Rect("SkinPanel", panel, 0, 170, 300, 60);
        UiKit.Label("tone", skin, "Skin tone", 0, 15, 240, 30, 22);
        m_skinHue = UiKit.MakeSlider("Skin slider", skin, 0, -15, 0f, SetSkinHue);
        BuildStyles(panel, 80);
        BuildHairColor(UiKit.Rect("Sliders", UiKit.Rect("HairColorPanel", panel, 0, -160, 300, 120), 0, 0, 300, 120), 45);
    }

    /// <summary>"HairPanel" and "BeardPanel": a title, the selected style and the arrows.</summary>
    private void BuildStyles(Transform parent, float y)
    {
        Choice("HairPanel", parent, y, "Hair", out m_selectedHair, OnHairLeft, OnHairRight);
        m_beardPanel = Choice("BeardPanel", parent, y - 90, "Beard", out m_selectedBeard, OnBeardLeft, OnBeardRight);
    }

    private static RectTransform Choice(string name, Transform parent, float y, string title, out TMP_Text selected, UnityEngine.Events.UnityAction left, UnityEngine.Events.UnityAction right)
    {
        RectTransform panel = UiKit.Rect(name, parent, 0, y, 300, 76);
        UiKit.Label("Topic", panel, title, 0, 20, 240, 30, 22);
        selected = UiKit.Label("Selected", panel, string.Empty, 0, -14, 166, 30, 22);
        UiKit.MakeButton("Left", panel, "<", -110, -14, 36, 36, left);
        UiKit.MakeButton("Right", panel, ">", 110, -14, 36, 36, right);
        return panel;
    }

    /// <summary>The hair colour's "tone" and "level" labels and sliders.</summary>
    private void BuildHairColor(Transform parent, float y)
    {
        UiKit.Label("tone", parent, "Hair tone", 0, y, 240, 26, 22);
        m_hairTone = UiKit.MakeSlider("HairTone", parent, 0, y - 25, 0.5f, _ => SetHairColor());
        UiKit.Label("level", parent, "Hair level", 0, y - 55, 240, 26, 22);
        m_hairLevel = UiKit.MakeSlider("HairLevel", parent, 0, y - 80, 1f, _ => SetHairColor());
    }
}

/// <summary>The game's in-game HUD canvas; the barber GUI sits on it.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
}
