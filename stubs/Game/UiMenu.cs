// Stand-in for the game's main menu GUI (FejdStartup): the character select screen and the
// character creator, built in code with the names and components the plug-in looks for; plus the
// game's input field, gamepad hint and analytics, and GameMenu, the host's way into the menu.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_characterSelectScreen;
    public GameObject m_selectCharacterPanel;
    public GameObject m_newCharacterPanel;
    public GuiInputField m_csNewCharacterName;
    public GameObject m_newCharacterError;
    public TMP_Text m_csName;
    public GameObject m_playerPrefab;
    public GameObject m_playerInstance;
    public List<PlayerProfile> m_profiles;
    public int m_profileIndex;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        if (m_playerPrefab == null && ZNetScene.instance != null) m_playerPrefab = ZNetScene.instance.GetPrefab("Player");
        m_profiles = PlayerProfile.GetAllPlayerProfiles();
        SetupGui();
    }

    public void Start() => UpdateCharacterList();

    public void OnDestroy()
    {
        ClearCharacterPreview();
        if (instance == this) instance = null;
    }

    /// <summary>Builds the screens on first use and opens the character select screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupGui()
    {
        if (m_characterSelectScreen == null) BuildScreens();
        m_selectCharacterPanel.SetActive(true);
        m_newCharacterPanel.SetActive(false);
    }

    private void BuildScreens()
    {
        m_characterSelectScreen = UiKit.Rect("CharacterSelection", transform, 0, 0, 1920, 1080).gameObject;
        Transform screen = m_characterSelectScreen.transform;

        RectTransform select = UiKit.Rect("SelectCharacter", screen, 0, 0, 1920, 1080);
        m_selectCharacterPanel = select.gameObject;
        m_csName = UiKit.Label("SelectedCharacter", select, "", 0, 400, 600, 60, 40);
        RectTransform bottom = UiKit.Rect("BottomWindow", select, 0, -420, 900, 160, typeof(Image));
        Button newButton = UiKit.MakeButton("New", bottom, "New", 100, 50, 160, 46, OnCharacterNew);
        newButton.gameObject.AddComponent<UIGamePad>().m_zinputKey = "JoyButtonY";
        UiKit.Label("Text", UiKit.Rect("gamepad_hint", newButton.transform, -70, 0, 30, 30, typeof(Image)), "Y", 0, 0, 30, 30, 18);

        RectTransform panel = UiKit.Rect("NewCharacterPanel", screen, 0, 0, 1920, 1080);
        m_newCharacterPanel = panel.gameObject;
        m_newCharacterPanel.SetActive(false);
        UiKit.Label("Topic", panel, "Create character", 0, 480, 600, 60, 40);
        m_csNewCharacterName = UiKit.Rect("CharacterName", panel, 0, 420, 400, 40, typeof(Image), typeof(GuiInputField)).GetComponent<GuiInputField>();
        m_newCharacterError = UiKit.Label("Error", panel, "Choose a name that is not taken", 0, 380, 500, 30, 20).gameObject;
        m_newCharacterError.SetActive(false);
        RectTransform custom = UiKit.Rect("CusomizationPanel", panel, 600, 0, 320, 620);
        panel.gameObject.AddComponent<PlayerCustomizaton>().BuildCreator(custom);
        UiKit.MakeButton("Done", panel, "Done", 100, -480, 160, 46, () => OnNewCharacterDone(false));
        UiKit.MakeButton("Cancel", panel, "Cancel", -100, -480, 160, 46, OnNewCharacterCancel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCharacterNew()
    {
        SetupCharacterPreview(null);
        m_csNewCharacterName.text = string.Empty;
        m_newCharacterError.SetActive(false);
        m_selectCharacterPanel.SetActive(false);
        m_newCharacterPanel.SetActive(true);
        Gogan.LogEvent("Screen", "Enter", "CreateCharacter", 0L);
    }

    /// <summary>Makes a profile from the name and the preview's look, saves and selects it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewCharacterDone(bool forceLocal)
    {
        string name = m_csNewCharacterName.text.Trim();
        if (m_profiles == null) m_profiles = PlayerProfile.GetAllPlayerProfiles();
        Player player = GetPreviewPlayer();
        if (name.Length == 0 || player == null || m_profiles.Exists(p => string.Equals(p.GetName(), name, StringComparison.OrdinalIgnoreCase)))
        {
            m_newCharacterError.SetActive(true);
            return;
        }
        var profile = new PlayerProfile();
        profile.SetName(name);
        profile.SavePlayerData(player);
        profile.Save();
        m_profiles.Add(profile);
        m_selectCharacterPanel.SetActive(true);
        m_newCharacterPanel.SetActive(false);
        SetSelectedProfile(profile.GetFilename());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewCharacterCancel()
    {
        m_selectCharacterPanel.SetActive(true);
        m_newCharacterPanel.SetActive(false);
        UpdateCharacterList();
    }

    /// <summary>A new preview player from the Player prefab, with the profile's look (none for a new character).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupCharacterPreview(PlayerProfile profile)
    {
        ClearCharacterPreview();
        if (m_playerPrefab == null) return;
        m_playerInstance = Instantiate(m_playerPrefab);
        if (profile != null) profile.LoadPlayerData(m_playerInstance.GetComponent<Player>());
    }

    private void ClearCharacterPreview()
    {
        if (m_playerInstance != null) Destroy(m_playerInstance);
        m_playerInstance = null;
    }

    public Player GetPreviewPlayer() => m_playerInstance != null ? m_playerInstance.GetComponent<Player>() : null;

    /// <summary>Selects the profile saved under that file name (the first if none is).</summary>
    public void SetSelectedProfile(string filename)
    {
        if (m_profiles == null) m_profiles = PlayerProfile.GetAllPlayerProfiles();
        m_profileIndex = Math.Max(0, m_profiles.FindIndex(p => p.GetFilename() == filename));
        UpdateCharacterList();
    }

    /// <summary>Shows the selected profile's name and preview.</summary>
    public void UpdateCharacterList()
    {
        if (m_profiles == null) m_profiles = PlayerProfile.GetAllPlayerProfiles();
        m_profileIndex = Mathf.Clamp(m_profileIndex, 0, Math.Max(0, m_profiles.Count - 1));
        PlayerProfile profile = m_profiles.Count > 0 ? m_profiles[m_profileIndex] : null;
        m_csName.text = profile != null ? profile.GetName() : string.Empty;
        if (profile != null) SetupCharacterPreview(profile);
        else ClearCharacterPreview();
    }
}

/// <summary>The game's text input field (a TextMeshPro input field in the game).</summary>
public class GuiInputField : Selectable
{
    [SerializeField] private string m_Text = string.Empty;
    public string text { get { return m_Text; } set { m_Text = value ?? string.Empty; } }
}

/// <summary>Binds a gamepad button to the button it sits on.</summary>
public class UIGamePad : MonoBehaviour
{
    public string m_zinputKey = string.Empty;
}

/// <summary>The game's analytics: records nothing here.</summary>
public static class Gogan
{
    public static void LogEvent(string category, string action, string label, long value) { }
}

/// <summary>Stand-in only (no game counterpart): the host boots the menu and reaches its screens here.</summary>
public static class GameMenu
{
    /// <summary>The start scene: the game's content, then the menu GUI (its Awake runs live), and
    /// the barber GUI, hidden, as the game has it ready before anyone sits in the chair.</summary>
    public static void Boot()
    {
        GameWorld.BootMenuScene();
        UiKit.NewCanvas("GuiRoot").gameObject.AddComponent<FejdStartup>();
        PlayerCustomizaton.BarberGui();
    }

    public static void OpenBarber() => PlayerCustomizaton.ShowBarberGui();

    /// <summary>The root of the open screen: barber, creator or character select; null if none.</summary>
    public static GameObject CurrentScreen()
    {
        if (PlayerCustomizaton.IsBarberGuiVisible()) return PlayerCustomizaton.m_barberInstance.m_rootPanel;
        FejdStartup menu = FejdStartup.instance;
        if (menu == null) return null;
        if (menu.m_newCharacterPanel.activeInHierarchy) return menu.m_newCharacterPanel;
        return menu.m_selectCharacterPanel.activeInHierarchy ? menu.m_selectCharacterPanel : null;
    }

    /// <summary>Picks a saved character by name (any case); false if there is none.</summary>
    public static bool Select(string profileName)
    {
        FejdStartup menu = FejdStartup.instance;
        if (menu == null) return false;
        menu.m_profiles = PlayerProfile.GetAllPlayerProfiles();
        PlayerProfile profile = menu.m_profiles.Find(p => string.Equals(p.GetName(), profileName, StringComparison.OrdinalIgnoreCase));
        if (profile == null) return false;
        menu.SetSelectedProfile(profile.GetFilename());
        return true;
    }
}

/// <summary>Stand-in only: builds the game's UI objects in code.</summary>
internal static class UiKit
{
    public static RectTransform NewCanvas(string name)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform), typeof(Canvas)).transform;
        rect.sizeDelta = RectTransform.ScreenSize;
        return rect;
    }

    public static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h, params Type[] components)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(w, h);
        foreach (Type type in components) go.AddComponent(type);
        return rect;
    }

    public static TextMeshProUGUI Label(string name, Transform parent, string text, float x, float y, float w, float h, float size)
    {
        var label = Rect(name, parent, x, y, w, h, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = size;
        label.alignment = TextAlignmentOptions.Center;
        return label;
    }

    public static Button MakeButton(string name, Transform parent, string text, float x, float y, float w, float h, UnityAction onClick)
    {
        RectTransform rect = Rect(name, parent, x, y, w, h, typeof(Image), typeof(Button));
        Button button = rect.GetComponent<Button>();
        button.targetGraphic = rect.GetComponent<Image>();
        Label("Text", rect, text, 0, 0, w, h, 24);
        button.onClick.AddListener(onClick);
        return button;
    }

    public static Slider MakeSlider(string name, Transform parent, float x, float y, float value, UnityAction<float> onChange)
    {
        Slider slider = Rect(name, parent, x, y, 190, 20, typeof(Slider)).GetComponent<Slider>();
        slider.minValue = 0f;
        slider.maxValue = 1f;
        slider.SetValueWithoutNotify(value);
        slider.fillRect = Rect("Fill", slider.transform, 0, 0, 190, 20, typeof(Image));
        slider.onValueChanged.AddListener(onChange);
        return slider;
    }

    public static Toggle MakeToggle(string name, Transform parent, string text, float x, float y, ToggleGroup group, UnityAction<bool> onChange)
    {
        RectTransform rect = Rect(name, parent, x, y, 90, 30, typeof(Image), typeof(Toggle));
        Toggle toggle = rect.GetComponent<Toggle>();
        toggle.targetGraphic = rect.GetComponent<Image>();
        toggle.graphic = Rect("Checkmark", rect, -35, 0, 20, 20, typeof(Image)).GetComponent<Image>();
        Label("Label", rect, text, 10, 0, 70, 30, 20);
        toggle.group = group;
        toggle.onValueChanged.AddListener(onChange);
        return toggle;
    }
}
