public class Utils {}
public class Player : Humanoid {}
public class Humanoid : Character {}
public class Character : UnityEngine.MonoBehaviour {}
public class ZNetScene : UnityEngine.MonoBehaviour {}
public class ObjectDB : UnityEngine.MonoBehaviour {}
public class VisEquipment : UnityEngine.MonoBehaviour {}
public class Localization {}
public class StatusEffect : UnityEngine.ScriptableObject {}
public class Recipe : UnityEngine.Object {}
public class CraftingStation : UnityEngine.MonoBehaviour {}
public class ItemDrop : UnityEngine.MonoBehaviour { public class ItemData {} }
public class EffectList { public class EffectData {} }
public class ZNetView : UnityEngine.MonoBehaviour {}
public class ZDO {}
public class ZNet : UnityEngine.MonoBehaviour {}
public class PlayerProfile {}
public class Pickable : UnityEngine.MonoBehaviour {}
public class MineRock : UnityEngine.MonoBehaviour {}
public class MineRock5 : UnityEngine.MonoBehaviour {}
public class Destructible : UnityEngine.MonoBehaviour {}
public static class StringExtensionMethods { public static int GetStableHashCode(this string s) => 0; }
