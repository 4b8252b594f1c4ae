using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace QuasaVik.Networking.Backend
{
    /// <summary>
    /// The network package's one JSON policy: lowerCamelCase names, null members omitted,
    /// no date parsing, strict UTF-8. MissingMemberHandling stays Ignore deliberately.
    /// </summary>
    public static class GqJson
    {
        // A bounded nesting depth.
        private const int MaxDepth = 64;

        // Throws on invalid UTF-8 and emits no BOM.
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            DateParseHandling = DateParseHandling.None,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            MaxDepth = MaxDepth,
            ContractResolver = new DefaultContractResolver
            {
                // Dictionary keys are left as they are.
                NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false, OverrideSpecifiedNames = true },
            },
        };

        public static byte[] Serialize<T>(T value)
        {
            // Encoding cannot emit a BOM and throws on lone surrogates in the string.
            return StrictUtf8.GetBytes(SerializeToString(value));
        }

        public static string SerializeToString<T>(T value)
        {
            return JsonConvert.SerializeObject(value, typeof(T), Settings);
        }

        public static bool TryDeserialize<T>(byte[] utf8Json, out T value)
        {
            value = default(T);
            if (utf8Json == null || utf8Json.Length == 0)
            {
                return false;
            }
            string text;
            try
            {
                // A leading UTF-8 BOM is dropped; everything after it is strict.
                int offset = utf8Json.Length >= 3
                             && utf8Json[0] == 0xEF && utf8Json[1] == 0xBB && utf8Json[2] == 0xBF
                    ? 3
                    : 0;
                text = StrictUtf8.GetString(utf8Json, offset, utf8Json.Length - offset);
            }
            catch (Exception)
            {
                return false;
            }
            return TryDeserialize(text, out value);
        }

        public static bool TryDeserialize<T>(string json, out T value)
        {
            value = default(T);
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }
            try
            {
                value = JsonConvert.DeserializeObject<T>(json, Settings);
                // A JSON literal null deserialises to null and counts as failure.
                return value != null;
            }
            catch (Exception)
            {
                // Malformed and over-deep input land in the same box.
                value = default(T);
                return false;
            }
        }
    }
}
