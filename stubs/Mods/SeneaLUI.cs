// Stand-in for the seneaL.valheim.ui plug-in (another mod's UI): its own card over the game's
// character creator and over the barber, with a gender row and skin/hair tone sliders that drive
// the game's own controls. The plug-in shows each view while that game screen is open and ticks
// both every frame.
using BepInEx;
using SeneaLUI.Components;
using SeneaLUI.Hud;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SeneaLUI
{
    [BepInPlugin("seneaL.valheim.ui", "SeneaL UI", "1.2.5")]
    public class SeneaLUiPlugin : BaseUnityPlugin
    {
        private readonly NewCharView _creator = new NewCharView();
        private readonly BarberView _barber = new BarberView();

        private void Update()
        {
            FejdStartup menu = FejdStartup.instance;
            GameObject creator = menu != null ? menu.m_newCharacterPanel : null;
            if (creator != null && creator.activeInHierarchy) _creator.Show(creator.GetComponent<PlayerCustomizaton>());
            else if (_creator._shown) _creator.Dispose();
            if (PlayerCustomizaton.IsBarberGuiVisible()) _barber.Show(PlayerCustomizaton.m_barberInstance);
            else if (_barber._shown) _barber.Reset();
            _creator.Tick();
            _barber.Tick();
        }
    }
}

namespace SeneaLUI.Components
{
    /// <summary>A slider row; Root is the row.</summary>
    public class SliderBar
    {
        public RectTransform Root;
        public Slider Bar;

        public SliderBar(string name, Transform parent, float y, UnityAction<float> changed)
        {
            Root = UiKit.Rect(name, parent, 0, y, 280, 30);
            Bar = UiKit.MakeSlider("Slider", Root, 0, 0, 0f, changed);
        }
    }
}

namespace SeneaLUI.Hud
{
    /// <summary>The card both views share: a root on the game's screen, the card, its title and the
    /// hair tone/level rows.</summary>
    public abstract class View
    {
        public RectTransform _root, _card;
        public PlayerCustomizaton _pc;
        public bool _shown;
        public TextMeshProUGUI _title, _lTone, _lLevel;
        public SliderBar _tone, _level;

        public void Show(PlayerCustomizaton pc)
        {
            if (_shown && _pc == pc && _root != null) return;
            _pc = pc;
            if (_root == null)
            {
                _root = UiKit.Rect("SeneaL_" + GetType().Name, pc.m_rootPanel != null ? pc.m_rootPanel.transform : pc.transform, -560, 0, 420, 760);
                _card = UiKit.Rect("Card", _root, 0, 0, 400, 740, typeof(Image));
                _title = UiKit.Label("Title", _card, "HAIR", 0, 340, 360, 40, 28);
                Build(-100);
                _lTone = UiKit.Label("ToneLabel", _card, "Hair tone", 0, -220, 280, 26, 20);
                _tone = new SliderBar("ToneBar", _card, -250, v => _pc.m_hairTone.value = v);
                _lLevel = UiKit.Label("LevelLabel", _card, "Hair level", 0, -290, 280, 26, 20);
                _level = new SliderBar("LevelBar", _card, -320, v => _pc.m_hairLevel.value = v);
            }
            _root.gameObject.SetActive(true);
            _shown = true;
        }

        protected virtual void Build(float y) { }

        /// <summary>Follows the game's sliders while shown.</summary>
        protected void Sync()
        {
            if (!_shown || _pc == null || _root == null) return;
            _tone.Bar.SetValueWithoutNotify(_pc.m_hairTone.value);
            _level.Bar.SetValueWithoutNotify(_pc.m_hairLevel.value);
        }

        protected void Hide()
        {
            _shown = false;
            if (_root != null) Object.Destroy(_root.gameObject);
            _root = _card = null;
            _pc = null;
        }
    }

    public class NewCharView : View
    {
        public RectTransform _genderRow;
        public Button _male, _female;
        public TextMeshProUGUI _hBody, _hHair, _lSkin;
        public SliderBar _skin;

        protected override void Build(float y)
        {
            _hBody = UiKit.Label("BodyHeading", _card, "BODY", 0, 280, 360, 30, 24);
            _genderRow = UiKit.Rect("GenderRow", _card, 0, 240, 300, 40);
            _male = UiKit.MakeButton("SeneaL_Male", _genderRow, "Male", -70, 0, 120, 36, () => _pc.SetPlayerModel(0));
            _female = UiKit.MakeButton("SeneaL_Female", _genderRow, "Female", 70, 0, 120, 36, () => _pc.SetPlayerModel(1));
            _lSkin = UiKit.Label("SkinLabel", _card, "Skin tone", 0, 190, 280, 26, 20);
            _skin = new SliderBar("SkinBar", _card, 160, v => _pc.m_skinHue.value = v);
            _hHair = UiKit.Label("HairHeading", _card, "HAIR COLOR", 0, y - 80, 360, 30, 24);
        }

        public void Tick()
        {
            Sync();
            if (_shown && _pc != null && _skin != null) _skin.Bar.SetValueWithoutNotify(_pc.m_skinHue.value);
        }

        public void Dispose() => Hide();
    }

    public class BarberView : View
    {
        public static BarberView Current;

        public void Tick()
        {
            if (_shown) Current = this;
            Sync();
        }

        public void Reset()
        {
            Hide();
            if (Current == this) Current = null;
        }
    }
}
