// Stand-in for LitJson2 (a LitJSON fork the game's mods carry): thin wrappers that hand parsing
// on to the real LitJson package, with the members the plug-in uses.
using System.Collections.Generic;

namespace LitJson2
{
    public class JsonData
    {
        private readonly LitJson.JsonData _inner;

        private JsonData(LitJson.JsonData inner) { _inner = inner; }

        internal static JsonData Wrap(LitJson.JsonData inner) => inner == null ? null : new JsonData(inner);

        /// <summary>The property names of a JSON object, in file order.</summary>
        public ICollection<string> Keys => _inner.Keys;

        /// <summary>A property of a JSON object (null for a JSON null).</summary>
        public JsonData this[string propertyName] => Wrap(_inner[propertyName]);

        /// <summary>A string's text, a number's or bool's text as LitJson gives it.</summary>
        public override string ToString() => _inner.ToString();
    }

    public static class JsonMapper
    {
        public static JsonData ToObject(string json) => JsonData.Wrap(LitJson.JsonMapper.ToObject(json));
    }
}
