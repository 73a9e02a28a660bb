public class PlayerCustomizaton : UnityEngine.MonoBehaviour {}
public class FejdStartup : UnityEngine.MonoBehaviour {}
public class Topic {}
public static class Gogan {}
public class UIGamePad : UnityEngine.MonoBehaviour {}
public class Hud : UnityEngine.MonoBehaviour {}
public class GuiInputField : UnityEngine.MonoBehaviour {}
