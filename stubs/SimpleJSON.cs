// Stand-in for SimpleJSON, a third-party Unity script that no registry serves. It gives only
// JSON.Parse and the JSONNode members the project calls, and hands the parsing on to
// System.Text.Json. A missing key reads 0.
using System.Globalization;
using System.Text.Json;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string text)
        {
            return new JSONNode(JsonDocument.Parse(text).RootElement.Clone());
        }
    }

    public class JSONNode
    {
        private readonly JsonElement mElement;

        public JSONNode(JsonElement element)
        {
            mElement = element;
        }

        public JSONNode this[string key]
        {
            get
            {
                JsonElement value;
                if (mElement.ValueKind == JsonValueKind.Object && mElement.TryGetProperty(key, out value))
                    return new JSONNode(value);
                return new JSONNode(default(JsonElement));
            }
        }

        public float AsFloat
        {
            get
            {
                float value;
                if (mElement.ValueKind == JsonValueKind.Number)
                    return mElement.GetSingle();
                if (mElement.ValueKind == JsonValueKind.String && float.TryParse(mElement.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    return value;
                return 0;
            }
        }

        public int AsInt
        {
            get { return (int)AsFloat; }
        }
    }
}
