// The start: a console program that does the host's part (what BepInEx and the game do) and
// nothing more. It loads the plug-in, boots the game's main menu and performs the player's actions
// read from a script (or standard input), one per line, running frames between them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using ServerSync;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Holds the command-line settings, the plug-in that Start loads and the last remote player
    /// spawned. Start must run before any Run call, because every command works on the menu, the
    /// config and the players that Start sets up.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Both folders are relative to the working directory unless --config or --saves replaces
        /// them, and Start creates them if they are missing.
        /// </summary>
        public string ConfigDir = Path.Combine(".", "BepInEx", "config");
        public string SavesDir = Path.Combine(".", "saves");
        /// <summary>
        /// Each entry is NAME or NAME=VERSION. Start registers them all before the plug-in
        /// component is added.
        /// </summary>
        public readonly List<string> Mods = new List<string>();
        public BaseUnityPlugin Plugin;
        /// <summary>
        /// Set only by the remote command, and null until then; Which("remote") returns it.
        /// </summary>
        public Player Remote;
        private readonly TextWriter _out;

        public Host(TextWriter output) { _out = output; }

        public static int Main(string[] args)
        {
            var host = new Host(Console.Out);
            string script = null;
            // An option takes the next argument through ++i, so an option given as the last
            // argument throws IndexOutOfRangeException. Any other argument is the script path, and
            // a later one replaces an earlier one.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--config": host.ConfigDir = args[++i]; break;
                    case "--saves": host.SavesDir = args[++i]; break;
                    case "--mod": host.Mods.Add(args[++i]); break;
                    default: script = args[i]; break;
                }
            }
            host.Start();
            // Without a script path, commands are read from standard input until it ends.
            TextReader reader = script != null ? new StreamReader(script) : Console.In;
            string line;
            while ((line = reader.ReadLine()) != null) host.Run(line);
            GameWorld.Quit();
            return 0;
        }

        /// <summary>BepInEx's part (config path, other plug-ins, this plug-in from its BepInPlugin
        /// attribute on a new GameObject), then the game's main menu.</summary>
        public void Start()
        {
            Directory.CreateDirectory(ConfigDir);
            Directory.CreateDirectory(SavesDir);
            // This is set before AddComponent below, because BepInEx builds a plug-in's config
            // file path from Paths.ConfigPath.
            Paths.ConfigPath = ConfigDir;
            // The installer's part: the plug-in's shipped English words, unless the player has a file.
            string translations = Path.Combine(ConfigDir, "BralaTor-translation");
            Directory.CreateDirectory(translations);
            // An existing English.json is left as it is, so a player's edited file survives
            // restarts. The copy comes from a BralaTor-translation folder beside the plug-in's
            // assembly.
            if (!File.Exists(Path.Combine(translations, "English.json")))
                File.Copy(Path.Combine(Path.GetDirectoryName(typeof(PlayerColors.Launch).Assembly.Location), "BralaTor-translation", "English.json"), Path.Combine(translations, "English.json"));
            PlayerProfile.SaveFolder = SavesDir;
            foreach (string mod in Mods)
            {
                // For example, "SomeMod=2.1.0" registers SomeMod at 2.1.0, while "SomeMod" alone
                // gets 1.0.0. Text after a second '=' is dropped.
                string[] parts = mod.Split('=');
                ModRegistry.Register(parts[0], parts.Length > 1 ? parts[1] : "1.0.0");
            }
            // The plug-in class is the first type in the plug-in's assembly that carries
            // BepInPlugin and derives from BaseUnityPlugin. First throws when there is none.
            Type pluginType = typeof(PlayerColors.Launch).Assembly.GetTypes()
                .First(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BaseUnityPlugin).IsAssignableFrom(t));
            BepInPlugin meta = pluginType.GetCustomAttribute<BepInPlugin>();
            _out.WriteLine("[Info   :   BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
            var manager = new GameObject("BepInEx_Manager");
            Plugin = (BaseUnityPlugin)manager.AddComponent(pluginType);
            // Methods are listed sorted by Type.Method name, after the component is added. Only
            // patches owned by the plug-in's GUID count, so a method patched only by others prints
            // nothing.
            foreach (MethodBase method in Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType.Name + "." + m.Name))
            {
                Patches info = Harmony.GetPatchInfo(method);
                var kinds = new List<string>();
                if (info.Prefixes.Any(p => p.owner == meta.GUID)) kinds.Add("prefix");
                if (info.Postfixes.Any(p => p.owner == meta.GUID)) kinds.Add("postfix");
                if (info.Finalizers.Any(p => p.owner == meta.GUID)) kinds.Add("finalizer");
                // For example, a method with this GUID's prefix and finalizer prints "Patched
                // Foo.Bar (prefix, finalizer)".
                if (kinds.Count > 0) _out.WriteLine("[Info   :   BepInEx] Patched " + method.DeclaringType.Name + "." + method.Name + " (" + string.Join(", ", kinds) + ")");
            }
            // One frame runs before the menu boots and two run after it, so the first script line
            // meets the menu after two frames of updates, just as every later command does.
            Engine.Frame();
            GameMenu.Boot();
            Engine.Frames(2);
        }

        /// <summary>One script line: a player's action, answered on standard output.</summary>
        public void Run(string line)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped with no echo and no frames.
            if (line.Length == 0 || line.StartsWith("#")) return;
            // Every other line is echoed with "> " before its output, so the transcript pairs each
            // command with its answer.
            _out.WriteLine("> " + line);
            // For example, "config General/Enabled false" gives the verb config and the rest
            // "General/Enabled false". A line without a space gives an empty rest.
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            // Any exception from a command, such as a bad number in set or frames, is printed with
            // its stack trace, and the script goes on.
            try
            {
                Command(verb, rest);
            }
            catch (Exception ex)
            {
                _out.WriteLine("error: " + ex);
            }
            // Two frames run after every command, failed ones included, so work scheduled for
            // later frames shows by the next command.
            Engine.Frames(2);
        }

        private void Command(string verb, string rest)
        {
            switch (verb)
            {
                case "click": Click(rest); break;
                case "set": Set(rest); break;
                case "select": _out.WriteLine(GameMenu.Select(rest) ? "selected " + rest : "no character named " + rest); break;
                case "play": Play(rest); break;
                case "barber":
                    // barber, remote, equip and unequip need a character in the world. Without one
                    // they print a hint and change nothing.
                    if (Player.m_localPlayer == null) { _out.WriteLine("no local player: play a character first"); break; }
                    GameMenu.OpenBarber();
                    break;
                case "remote":
                    if (Player.m_localPlayer == null) { _out.WriteLine("no local player: play a character first"); break; }
                    Remote = GameWorld.SpawnRemote();
                    _out.WriteLine("remote player spawned");
                    break;
                case "equip":
                case "unequip":
                    if (Player.m_localPlayer == null) { _out.WriteLine("no local player: play a character first"); break; }
                    // equip sets the named helmet item and unequip sets an empty name. The visuals
                    // are then updated within the same command.
                    Player.m_localPlayer.m_visEquipment.SetHelmetItem(verb == "equip" ? rest : "");
                    Player.m_localPlayer.m_visEquipment.UpdateEquipmentVisuals();
                    break;
                case "ride": _out.WriteLine(ModActions.Ride()); break;
                case "dismount": _out.WriteLine(ModActions.Dismount()); break;
                case "draw": _out.WriteLine(ModActions.Draw()); break;
                case "config": Config(rest, false); break;
                // server hands the value to ConfigSync as a received server value instead of
                // setting the local entry.
                case "server": Config(rest, true); break;
                case "language":
                    Localization.instance.SetLanguage(rest);
                    _out.WriteLine("language " + Localization.instance.GetSelectedLanguage());
                    break;
                // The count is parsed in invariant culture; text that is not a number throws, and
                // Run prints the error.
                case "frames": Engine.Frames(int.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "show": Show(rest); break;
                case "player": Describe(rest); break;
                default: _out.WriteLine("unknown command: " + verb); break;
            }
        }

        private void Play(string name)
        {
            // Names match case-insensitively. If two profiles share a name, the first one found is
            // played.
            PlayerProfile profile = PlayerProfile.GetAllPlayerProfiles()
                .FirstOrDefault(p => string.Equals(p.GetName(), name, StringComparison.OrdinalIgnoreCase));
            if (profile == null) { _out.WriteLine("no character named " + name); return; }
            GameWorld.StartWorld(profile);
            _out.WriteLine("playing " + profile.GetName());
        }

        private void Config(string rest, bool server)
        {
            // SECTION runs up to the first '/', KEY from there to the last space, and VALUE after
            // it, so keys may contain spaces but values can't. For example, "General/Body scale
            // 1.2" gives General, "Body scale" and 1.2.
            int space = rest.LastIndexOf(' ');
            int slash = rest.IndexOf('/');
            if (space < 0 || slash < 0 || slash > space) { _out.WriteLine("usage: config SECTION/KEY VALUE"); return; }
            string section = rest.Substring(0, slash), key = rest.Substring(slash + 1, space - slash - 1), value = rest.Substring(space + 1);
            if (server)
            {
                // A positive result from ReceiveServerValue is reported as the value set; zero or
                // less is reported as no synced setting.
                _out.WriteLine(ConfigSync.ReceiveServerValue(section, key, value) > 0 ? "server value " + section + "/" + key + " = " + value : "no synced setting " + section + "/" + key);
                return;
            }
            BepInEx.Configuration.ConfigEntryBase entry = null;
            // The indexer throws KeyNotFoundException for an unbound setting. It is caught here
            // and reported with the same message as a null entry.
            try { entry = Plugin.Config[section, key]; } catch (KeyNotFoundException) { }
            if (entry == null) { _out.WriteLine("no setting " + section + "/" + key); return; }
            // The value is parsed as the .cfg file would parse it. The printed value is read back
            // from the entry, so a value outside its range prints in clamped form.
            entry.SetSerializedValue(value);
            _out.WriteLine(section + "/" + key + " = " + entry.GetSerializedValue());
        }

        // ---- finding objects ------------------------------------------------------------------
        private static IEnumerable<GameObject> ActiveObjects() =>
            UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject);

        /// <summary>
        /// The root's name comes first and the parts are joined by '/'. For an object Ok under
        /// Panel under Menu, this gives "Menu/Panel/Ok".
        /// </summary>
        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        /// <summary>An object's name, or the end of its path, among active objects.</summary>
        public GameObject Find(string name)
        {
            // A name matches an object's own name or the tail of its path, so "Panel/Ok" picks Ok
            // under Panel. Only the objects that FindObjectsOfType returns are searched.
            List<GameObject> hits = ActiveObjects().Where(g => g.name == name || PathOf(g.transform).EndsWith("/" + name, StringComparison.Ordinal)).ToList();
            // Exactly one match is needed. With none or several, a message is printed and null is
            // returned, and every caller then stops.
            if (hits.Count == 1) return hits[0];
            if (hits.Count == 0) _out.WriteLine("unknown: " + name);
            else _out.WriteLine("ambiguous: " + name + " (" + string.Join(", ", hits.Select(h => PathOf(h.transform))) + ")");
            return null;
        }

        private void Click(string name)
        {
            GameObject go = Find(name);
            if (go == null) return;
            // OnPointerClick gets a null event. On an object that has both a button and a toggle,
            // the button is the one clicked.
            if (go.GetComponent<Button>() is Button button) button.OnPointerClick(null);
            else if (go.GetComponent<Toggle>() is Toggle toggle) toggle.OnPointerClick(null);
            else { _out.WriteLine(name + " is not a button or toggle"); return; }
            _out.WriteLine("clicked " + name);
        }

        private void Set(string rest)
        {
            // The last space splits the name from the value, so names may contain spaces.
            int space = rest.LastIndexOf(' ');
            if (space < 0) { _out.WriteLine("usage: set NAME VALUE"); return; }
            string name = rest.Substring(0, space), value = rest.Substring(space + 1);
            GameObject go = Find(name);
            if (go == null) return;
            if (go.GetComponent<Slider>() is Slider slider)
            {
                // The value is parsed in invariant culture and read back after the assignment, so
                // a slider that clamps to its range shows the clamped value.
                slider.value = float.Parse(value, CultureInfo.InvariantCulture);
                _out.WriteLine(name + " = " + slider.value.ToString("0.###", CultureInfo.InvariantCulture));
            }
            else if (go.GetComponent<GuiInputField>() is GuiInputField field)
            {
                field.text = value;
                _out.WriteLine(name + " = " + field.text);
            }
            else _out.WriteLine(name + " is not a slider or input field");
        }

        // ---- show and player ------------------------------------------------------------------
        private void Show(string name)
        {
            // With no name, the currently open menu screen is shown. With an unknown name, Find
            // has already printed its message.
            GameObject root = name.Length > 0 ? Find(name) : GameMenu.CurrentScreen();
            if (root == null) { if (name.Length == 0) _out.WriteLine("no screen is open"); return; }
            ShowTree(root.transform, 0);
        }

        private void ShowTree(Transform t, int depth)
        {
            // Inactive objects are left out, together with everything under them.
            if (!t.gameObject.activeInHierarchy) return;
            string line = new string(' ', depth * 2) + t.name;
            if (t.GetComponent<Slider>() is Slider s) line += " [slider " + s.value.ToString("0.###", CultureInfo.InvariantCulture) + " in " + s.minValue.ToString(CultureInfo.InvariantCulture) + ".." + s.maxValue.ToString(CultureInfo.InvariantCulture) + "]";
            if (t.GetComponent<Toggle>() is Toggle tg) line += tg.isOn ? " [on]" : " [off]";
            if (t.GetComponent<Button>() != null) line += " [button]";
            if (t.GetComponent<GuiInputField>() is GuiInputField f) line += " [input \"" + f.text + "\"]";
            // A text component with empty text adds nothing to the line.
            if (t.GetComponent<TMP_Text>() is TMP_Text text && text.text.Length > 0) line += " \"" + text.text + "\"";
            _out.WriteLine(line);
            foreach (Transform child in t) ShowTree(child, depth + 1);
        }

        private Player Which(string which)
        {
            switch (which)
            {
                // This is null when there is no FejdStartup instance.
                case "preview": return FejdStartup.instance != null ? FejdStartup.instance.GetPreviewPlayer() : null;
                case "remote": return Remote;
                // Any other word, "local" included, selects the local player.
                default: return Player.m_localPlayer;
            }
        }

        private void Describe(string which)
        {
            if (which.Length == 0) which = "local";
            Player player = Which(which);
            if (player == null) { _out.WriteLine("no " + which + " player"); return; }
            _out.WriteLine(which + " player " + player.name);
            // Custom data keys are sorted ordinally, so the output is the same from run to run.
            foreach (KeyValuePair<string, string> kv in player.m_customData.OrderBy(k => k.Key, StringComparer.Ordinal))
                _out.WriteLine("  data " + kv.Key + " = " + kv.Value);
            // vis is used without a null check, so every player described must carry a
            // VisEquipment.
            VisEquipment vis = player.GetComponent<VisEquipment>();
            _out.WriteLine("  model " + player.GetPlayerModel());
            _out.WriteLine("  skin " + Rgb(vis.m_skinColor) + "  hair " + Rgb(vis.m_hairColor));
            SkinnedMeshRenderer body = vis.m_bodyModel;
            if (body != null)
            {
                _out.WriteLine("  body mesh " + Name(body.sharedMesh) + "  material " + Name(body.sharedMaterial));
                // The skin texture is read from the renderer's property block, not from its
                // material, so an unset _MainTex prints "(material's own)". A RenderTexture also
                // prints its instance id, so two players sharing one texture show the same number.
                var block = new MaterialPropertyBlock();
                body.GetPropertyBlock(block);
                Texture tattoo = block.GetTexture("_MainTex");
                _out.WriteLine("  skin texture " + (tattoo != null ? tattoo.name : "(material's own)") + (tattoo is RenderTexture rt ? " #" + rt.GetInstanceID() : ""));
            }
            Transform visual = player.transform.Find("Visual");
            if (visual != null)
                _out.WriteLine("  visual scale " + visual.localScale.ToString("0.###"));
            // Null sockets are skipped. lossyScale includes the scale of every parent.
            foreach (Transform s in new[] { vis.m_leftHand, vis.m_rightHand, vis.m_backShield, vis.m_backMelee }.Where(t => t != null))
                _out.WriteLine("  socket " + s.name + " under " + s.parent.name + " scale " + s.lossyScale.ToString("0.###"));
            if (vis.m_helmetItemInstance != null)
                _out.WriteLine("  helmet " + vis.m_helmetItemInstance.name + " under " + vis.m_helmetItemInstance.transform.parent.name + " scale " + vis.m_helmetItemInstance.transform.lossyScale.ToString("0.###"));
            foreach (Transform bone in player.GetComponentsInChildren<Transform>(true))
            {
                if (bone == player.transform || bone == visual) continue;
                // Only transforms whose path contains /Armature/ count as bones, and a bone prints
                // only if its local scale differs from 1 by more than 0.0001 on some axis.
                if (!PathOf(bone).Contains("/Armature/")) continue;
                Vector3 s = bone.localScale;
                if (Mathf.Abs(s.x - 1f) > 1e-4f || Mathf.Abs(s.y - 1f) > 1e-4f || Mathf.Abs(s.z - 1f) > 1e-4f)
                    _out.WriteLine("  bone " + bone.name + " " + s.ToString("0.###"));
            }
            // Transforms are matched against the Player prefab by their path relative to the root.
            // Without ZNetScene or the prefab, the set is empty.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            var prefabPaths = new HashSet<string>(prefab != null ? prefab.GetComponentsInChildren<Transform>(true).Select(t => RelativePath(t, prefab.transform)) : Enumerable.Empty<string>());
            foreach (Transform t in player.GetComponentsInChildren<Transform>(true))
            {
                if (t == player.transform || prefabPaths.Contains(RelativePath(t, player.transform))) continue;
                // Only the top of each branch that the prefab lacks is reported; a transform whose
                // parent is also missing is skipped. With an empty prefab set, only the player's
                // direct children print.
                if (t.parent != player.transform && !prefabPaths.Contains(RelativePath(t.parent, player.transform))) continue;
                string extra = "  added " + RelativePath(t, player.transform) + (t.gameObject.activeInHierarchy ? "" : " (inactive)");
                // Only the first renderer in the branch whose material has _Color is described.
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true).Where(r => r.sharedMaterial != null && r.sharedMaterial.HasProperty("_Color")).Take(1))
                    extra += "  _Color " + Rgba(r.sharedMaterial.GetColor("_Color")) + (r.sharedMaterial.HasProperty("_EmissionColor") ? "  _EmissionColor " + Rgba(r.sharedMaterial.GetColor("_EmissionColor")) : "");
                _out.WriteLine(extra);
            }
        }

        /// <summary>
        /// Gives an empty string for root itself. t must be root or lie under it, or the walk up
        /// reaches a null parent.
        /// </summary>
        private static string RelativePath(Transform t, Transform root) => t == root ? "" : t.parent == root ? t.name : RelativePath(t.parent, root) + "/" + t.name;
        private static string Name(UnityEngine.Object o) => o != null ? o.name : "none";
        /// <summary>
        /// The vector's three parts are printed as colour channels with at most three decimals, for
        /// example (1, 0.5, 0.25).
        /// </summary>
        private static string Rgb(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", v.x, v.y, v.z);
        /// <summary>
        /// Prints red, green and blue only; alpha is left out.
        /// </summary>
        private static string Rgba(Color c) => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", c.r, c.g, c.b);
    }
}
