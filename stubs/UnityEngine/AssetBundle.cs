// Stand-in for the Unity engine (UnityEngine): AssetBundle. Instead of Unity's binary bundles it
// reads a plain text bundle of blank placeholders (no art), in the format below.
//
// Format (one statement a line; '#' after a space or at a line's start begins a comment; a line
// ending in '\' continues on the next; tokens are split at spaces, "double quotes" keep spaces):
//   root PREFIX                    prefix of the asset paths that follow (e.g. Assets/Foo/)
//   mesh PATH [member=value...]    a Mesh named after the file (PATH's name without extension)
//   texture PATH WxH               a Texture2D of that size, named after the file
//   material PATH SHADER [declare=a,b] [_Prop=value...]
//                                  a Material named after the file on a shader that the bundle
//                                  carries (Shader.Carried: Shader.Find does not give it). Each
//                                  _Prop is declared; its value is a float ("0.5"), a colour
//                                  ("r,g,b" or "r,g,b,a") or a texture of the bundle by name
//   prefab PATH [object tokens]    a prefab asset whose root is named after the file; the indented
//                                  lines below it are its children, one object a line:
//     NAME [object tokens]         a child of the nearest less-indented line
//     @NAME [object tokens]        changes the object NAME already in the tree (lines indented
//                                  under it become its children)
//   object tokens: pos=x,y,z rot=x,y,z (euler) scale=x,y,z active=0|1 layer=N tag=T, then
//   components: "+Type" (UnityEngine.Type or a game type) followed by member=value tokens. A member
//   is a field or property path (m_itemData.m_shared.m_name, m_models[1].m_mesh; missing parts
//   are created). Values follow the member's type: numbers, true/false/1/0, enum names, x,y,z
//   vectors, comma lists for arrays, "null"; Transform/GameObject/Component values name an object
//   of the same prefab, other objects (Mesh, Material, Texture...) an asset of the bundle.
//   Transform is implied ("+RectTransform" swaps it). References are resolved after the whole file.
// Macros, expanded first:
//   define NAME ... end            a block of lines; "use NAME" inserts it at the use's indentation
//   foreach A B|x C ... end        repeats the block for each item: {} is the item, {lower} the
//                                  item in lower case, {0} {1} ... its '|' separated parts
// Asset paths are listed lower-case (GetAllAssetNames) as Unity gives them; LoadAsset takes a path
// or an asset name, case-insensitively. Children of a prefab are assets too: they never run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        private readonly List<KeyValuePair<string, Object>> _assets = new List<KeyValuePair<string, Object>>();
        private readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();

        /// <summary>
        /// Always false in this stub, since it reads only asset bundles, whereas Unity gives true
        /// for a bundle built from scenes.
        /// </summary>
        public bool isStreamedSceneAssetBundle => false;

        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null) { Debug.LogError("AssetBundle.LoadFromStream: stream is null."); return null; }
            string text;
            // The stream is read to its end and closed here, because disposing the StreamReader
            // disposes the stream, while Unity keeps reading the caller's stream for as long as
            // the bundle stays loaded.
            using (var reader = new StreamReader(stream)) text = reader.ReadToEnd();
            var bundle = new AssetBundle();
            try { new Reader(bundle).Read(text); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException)
            {
                Debug.LogError("Failed to read data for the AssetBundle: " + e.Message);
                DestroyNow(bundle);
                return null;
            }
            return bundle;
        }

        public string[] GetAllAssetNames() => _assets.Select(a => a.Key.ToLowerInvariant()).ToArray();

        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type)
        {
            if (name == null) throw new NullReferenceException("The input asset name cannot be null.");
            foreach (KeyValuePair<string, Object> a in _assets)
            {
                if (!string.Equals(a.Key, name, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(Path.GetFileName(a.Key), name, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(Path.GetFileNameWithoutExtension(a.Key), name, StringComparison.OrdinalIgnoreCase)) continue;
                Object found = AsType(a.Value, type);
                if (found != null) return found;
            }
            return null;
        }

        public Object[] LoadAllAssets() => LoadAllAssets(typeof(Object));
        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();
        public Object[] LoadAllAssets(Type type)
        {
            IEnumerable<Object> all = _assets.Select(a => AsType(a.Value, type)).Where(o => o != null);
            if (type.IsAssignableFrom(typeof(Shader))) all = all.Concat(_shaders.Values.Where(s => s != null));
            return all.ToArray();
        }

        private static Object AsType(Object asset, Type type)
        {
            if (asset == null) return null;
            if (type.IsInstanceOfType(asset)) return asset;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }

        /// <summary>Unity: the bundle goes; with true, every object loaded from it goes as well.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (KeyValuePair<string, Object> a in _assets) DestroyNow(a.Value);
                foreach (Shader s in _shaders.Values) DestroyNow(s);
            }
            _assets.Clear();
            DestroyNow(this);
        }

        /// <summary>Reads the text format described at the top of this file.</summary>
        private sealed class Reader
        {
            private readonly AssetBundle _bundle;
            private readonly Dictionary<string, List<string>> _defines = new Dictionary<string, List<string>>();
            private readonly List<Action> _pending = new List<Action>();
            private string _root = string.Empty;
            private int _lineNo;

            internal Reader(AssetBundle bundle) { _bundle = bundle; }

            internal void Read(string text)
            {
                var raw = new List<string>();
                string carry = null;
                foreach (string l in text.Replace("\r", "").Split('\n'))
                {
                    string line = StripComment(l);
                    if (carry != null) line = carry + " " + line.TrimStart();
                    if (line.EndsWith("\\")) { carry = line.Substring(0, line.Length - 1); continue; }
                    carry = null;
                    if (line.Trim().Length > 0) raw.Add(line.TrimEnd());
                }
                List<string> lines = Expand(raw, string.Empty);

                GameObject prefab = null;
                var stack = new Stack<KeyValuePair<int, Transform>>();
                for (_lineNo = 0; _lineNo < lines.Count; _lineNo++)
                {
                    string line = lines[_lineNo];
                    int indent = line.Length - line.TrimStart().Length;
                    List<string> t = Tokens(line);
                    if (indent > 0)
                    {
                        if (prefab == null) throw Error("an indented line outside a prefab");
                        while (stack.Count > 1 && stack.Peek().Key >= indent) stack.Pop();
                        GameObject go;
                        if (t[0].StartsWith("@"))
                        {
                            go = FindIn(prefab, t[0].Substring(1))?.gameObject ?? throw Error("no object " + t[0].Substring(1) + " in " + prefab.name);
                        }
                        else
                        {
                            go = GameObject.CreateAsset(t[0]);
                            go.transform.SetParent(stack.Peek().Value, false);
                        }
                        ApplyObjectTokens(go, prefab, t, 1);
                        stack.Push(new KeyValuePair<int, Transform>(indent, go.transform));
                        continue;
                    }
                    prefab = null;
                    stack.Clear();
                    string path = t.Count > 1 ? _root + t[1] : null;
                    string name = path != null ? Path.GetFileNameWithoutExtension(path) : null;
                    switch (t[0])
                    {
                        case "root": _root = t.Count > 1 ? t[1] : string.Empty; break;
                        case "mesh":
                            var mesh = new Mesh { name = name };
                            for (int i = 2; i < t.Count; i++) SetMember(mesh, t[i], null);
                            Add(path, mesh);
                            break;
                        case "texture":
                            string[] size = t.Count > 2 ? t[2].Split('x') : new string[0];
                            if (size.Length != 2) throw Error("texture needs a size WxH");
                            Add(path, new Texture2D(ParseInt(size[0]), ParseInt(size[1])) { name = name });
                            break;
                        case "material":
                            if (t.Count < 3) throw Error("material needs a shader name");
                            if (!_bundle._shaders.TryGetValue(t[2], out Shader shader)) _bundle._shaders[t[2]] = shader = Shader.Carried(t[2]);
                            var material = new Material(shader) { name = name };
                            for (int i = 3; i < t.Count; i++) SetMaterialProperty(material, t[i]);
                            Add(path, material);
                            break;
                        case "prefab":
                            if (path == null) throw Error("prefab needs a path");
                            prefab = GameObject.CreateAsset(name);
                            ApplyObjectTokens(prefab, prefab, t, 2);
                            stack.Push(new KeyValuePair<int, Transform>(0, prefab.transform));
                            Add(path, prefab);
                            break;
                        default: throw Error("unknown statement '" + t[0] + "'");
                    }
                }
                foreach (Action resolve in _pending) resolve();
            }

            private void Add(string path, Object asset)
            {
                if (path == null) throw Error("missing asset path");
                _bundle._assets.Add(new KeyValuePair<string, Object>(path, asset));
            }

            private FormatException Error(string message) => new FormatException("line " + (_lineNo + 1) + " (after macros): " + message);

            private static string StripComment(string line)
            {
                for (int i = 0; i < line.Length; i++)
                    if (line[i] == '#' && (i == 0 || char.IsWhiteSpace(line[i - 1]))) return line.Substring(0, i);
                return line;
            }

            private static List<string> Tokens(string line)
            {
                var tokens = new List<string>();
                var current = new System.Text.StringBuilder();
                bool quoted = false, any = false;
                foreach (char c in line.Trim())
                {
                    if (c == '"') { quoted = !quoted; any = true; continue; }
                    if (char.IsWhiteSpace(c) && !quoted)
                    {
                        if (any) tokens.Add(current.ToString());
                        current.Clear(); any = false;
                        continue;
                    }
                    current.Append(c); any = true;
                }
                if (any) tokens.Add(current.ToString());
                return tokens;
            }

            /// <summary>Expands define/use/foreach; bodies are dedented, then given the indentation of
            /// the line that uses them.</summary>
            private List<string> Expand(List<string> src, string indent)
            {
                var output = new List<string>();
                for (int i = 0; i < src.Count; i++)
                {
                    string line = src[i];
                    string lead = line.Substring(0, line.Length - line.TrimStart().Length);
                    List<string> t = Tokens(line);
                    if (t[0] == "define" || t[0] == "foreach")
                    {
                        var body = new List<string>();
                        int depth = 1;
                        for (i++; i < src.Count; i++)
                        {
                            string head = Tokens(src[i])[0];
                            if (head == "define" || head == "foreach") depth++;
                            else if (head == "end" && --depth == 0) break;
                            body.Add(src[i]);
                        }
                        if (depth != 0) throw new FormatException("'" + t[0] + "' without 'end'");
                        body = Dedent(body);
                        if (t[0] == "define") { _defines[t[1]] = body; continue; }
                        foreach (string item in t.Skip(1))
                        {
                            string[] parts = item.Split('|');
                            output.AddRange(Expand(body.Select(b =>
                            {
                                string s = b.Replace("{}", item).Replace("{lower}", item.ToLowerInvariant());
                                for (int p = 0; p < parts.Length; p++) s = s.Replace("{" + p + "}", parts[p]);
                                return s;
                            }).ToList(), indent + lead));
                        }
                    }
                    else if (t[0] == "use")
                    {
                        if (!_defines.TryGetValue(t[1], out List<string> body)) throw new FormatException("'use' of an unknown define " + t[1]);
                        output.AddRange(Expand(body, indent + lead));
                    }
                    else output.Add(indent + line);
                }
                return output;
            }

            private static List<string> Dedent(List<string> lines)
            {
                int min = lines.Count == 0 ? 0 : lines.Min(l => l.Length - l.TrimStart().Length);
                return lines.Select(l => l.Substring(min)).ToList();
            }

            private void ApplyObjectTokens(GameObject go, GameObject prefab, List<string> t, int start)
            {
                object target = null;
                for (int i = start; i < t.Count; i++)
                {
                    string token = t[i];
                    if (token.StartsWith("+"))
                    {
                        string typeName = token.Substring(1);
                        Assembly asm = typeof(Object).Assembly;
                        Type type = asm.GetType("UnityEngine." + typeName) ?? asm.GetType(typeName) ?? asm.GetType("UnityEngine.UI." + typeName);
                        if (type == null || !typeof(Component).IsAssignableFrom(type)) throw Error("unknown component " + typeName);
                        target = go.GetComponent(type) ?? go.AddComponent(type);
                        continue;
                    }
                    if (target != null) { SetMember(target, token, prefab); continue; }
                    int eq = token.IndexOf('=');
                    if (eq < 0) throw Error("expected key=value, got '" + token + "'");
                    string key = token.Substring(0, eq), value = token.Substring(eq + 1);
                    switch (key)
                    {
                        case "pos": go.transform.localPosition = (Vector3)Convert(typeof(Vector3), value, prefab); break;
                        case "rot": go.transform.localRotation = (Quaternion)Convert(typeof(Quaternion), value, prefab); break;
                        case "scale": go.transform.localScale = (Vector3)Convert(typeof(Vector3), value, prefab); break;
                        case "active": go.SetActive(value == "1" || value == "true"); break;
                        case "layer": go.layer = ParseInt(value); break;
                        case "tag": go.tag = value; break;
                        default: throw Error("unknown object key '" + key + "'");
                    }
                }
            }

            private void SetMaterialProperty(Material material, string token)
            {
                int eq = token.IndexOf('=');
                if (eq < 0) throw Error("expected key=value, got '" + token + "'");
                string key = token.Substring(0, eq), value = token.Substring(eq + 1);
                if (key == "declare") { material.Declare(value.Split(',')); return; }
                if (key == "renderQueue") { material.renderQueue = ParseInt(value); return; }
                material.Declare(key);
                float[] numbers = TryFloats(value);
                if (numbers == null) { int line = _lineNo; _pending.Add(() => material.SetTexture(key, (Texture)Resolve(typeof(Texture), value, null, line))); }
                else if (numbers.Length == 1) material.SetFloat(key, numbers[0]);
                else if (numbers.Length >= 3) material.SetColor(key, new Color(numbers[0], numbers[1], numbers[2], numbers.Length > 3 ? numbers[3] : 1f));
                else throw Error("bad material value '" + token + "'");
            }

            /// <summary>Sets "a.b[2].c=value" on target once the whole file is read.</summary>
            private void SetMember(object target, string token, GameObject prefab)
            {
                int eq = token.IndexOf('=');
                if (eq < 0) throw Error("expected member=value, got '" + token + "'");
                string[] parts = token.Substring(0, eq).Split('.');
                string value = token.Substring(eq + 1);
                int line = _lineNo;
                _pending.Add(() => SetPath(target, parts, 0, value, prefab, line));
            }

            private object SetPath(object target, string[] parts, int i, string value, GameObject prefab, int line)
            {
                string part = parts[i];
                int index = -1;
                int bracket = part.IndexOf('[');
                if (bracket >= 0) { index = ParseInt(part.Substring(bracket + 1).TrimEnd(']')); part = part.Substring(0, bracket); }
                Type memberType;
                Func<object> get;
                Action<object> set;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo field = null; PropertyInfo prop = null;
                for (Type ty = target.GetType(); ty != null && field == null && prop == null; ty = ty.BaseType)
                {
                    field = ty.GetField(part, flags | BindingFlags.DeclaredOnly);
                    if (field == null) prop = ty.GetProperty(part, flags | BindingFlags.DeclaredOnly);
                    if (prop != null && !prop.CanWrite) prop = null;
                }
                if (field != null) { memberType = field.FieldType; get = () => field.GetValue(target); set = v => field.SetValue(target, v); }
                else if (prop != null) { memberType = prop.PropertyType; get = () => prop.GetValue(target); set = v => prop.SetValue(target, v); }
                else throw new FormatException("line " + (line + 1) + ": " + target.GetType().Name + " has no member " + part);
                bool last = i == parts.Length - 1;
                if (index < 0)
                {
                    set(last ? Convert(memberType, value, prefab, line) : SetPath(get() ?? New(memberType), parts, i + 1, value, prefab, line));
                    return target;
                }
                if (!memberType.IsArray) throw new FormatException("line " + (line + 1) + ": " + part + " is not an array");
                Type elementType = memberType.GetElementType();
                var array = (Array)get() ?? Array.CreateInstance(elementType, 0);
                if (array.Length <= index)
                {
                    Array grown = Array.CreateInstance(elementType, index + 1);
                    Array.Copy(array, grown, array.Length);
                    array = grown;
                }
                array.SetValue(last ? Convert(elementType, value, prefab, line) : SetPath(array.GetValue(index) ?? New(elementType), parts, i + 1, value, prefab, line), index);
                set(array);
                return target;
            }

            private static object New(Type type) => type.IsValueType ? Activator.CreateInstance(type) : CloneCopier.CreateInstance(type);

            private object Convert(Type type, string value, GameObject prefab) => Convert(type, value, prefab, _lineNo);
            private object Convert(Type type, string value, GameObject prefab, int line)
            {
                if (value == "null") return type.IsValueType ? Activator.CreateInstance(type) : null;
                if (type == typeof(string)) return value;
                if (type == typeof(bool)) return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                if (type.IsEnum) return Enum.Parse(type, value, true);
                if (type.IsPrimitive) return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                if (typeof(Object).IsAssignableFrom(type)) return Resolve(type, value, prefab, line);
                if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    object[] items = value.Length == 0 ? new object[0] : value.Split(',').Select(v => Convert(element, v, prefab, line)).ToArray();
                    if (!type.IsArray) { var list = (IList)Activator.CreateInstance(type); foreach (object o in items) list.Add(o); return list; }
                    Array array = Array.CreateInstance(element, items.Length);
                    for (int k = 0; k < items.Length; k++) array.SetValue(items[k], k);
                    return array;
                }
                float[] f = TryFloats(value) ?? throw new FormatException("line " + (line + 1) + ": '" + value + "' is not a " + type.Name);
                float At(int k) => k < f.Length ? f[k] : 0f;
                if (type == typeof(Vector3)) return new Vector3(At(0), At(1), At(2));
                if (type == typeof(Vector2)) return new Vector2(At(0), At(1));
                if (type == typeof(Vector4)) return new Vector4(At(0), At(1), At(2), At(3));
                if (type == typeof(Quaternion)) return Quaternion.Euler(At(0), At(1), At(2));
                if (type == typeof(Color)) return new Color(At(0), At(1), At(2), f.Length > 3 ? f[3] : 1f);
                throw new FormatException("line " + (line + 1) + ": cannot read a " + type.Name);
            }

            /// <summary>Transform, GameObject and components name an object of the prefab (GameObject
            /// also a prefab of the bundle); other objects name an asset of the bundle.</summary>
            private Object Resolve(Type type, string name, GameObject prefab, int line)
            {
                Object found = null;
                if (prefab != null && (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject)))
                {
                    Transform t = FindIn(prefab, name);
                    if (t != null) found = type == typeof(GameObject) ? (Object)t.gameObject : t.GetComponent(type);
                }
                if (found == null && !typeof(Component).IsAssignableFrom(type)) found = _bundle.LoadAsset(name, type);
                if (found == null) throw new FormatException("line " + (line + 1) + ": no " + type.Name + " named " + name);
                return found;
            }

            private static Transform FindIn(GameObject prefab, string name) =>
                prefab.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

            private int ParseInt(string s)
            {
                if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) throw Error("'" + s + "' is not a whole number");
                return v;
            }

            private static float[] TryFloats(string s)
            {
                string[] parts = s.Split(',');
                var result = new float[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                    if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out result[i])) return null;
                return result;
            }
        }
    }
}
