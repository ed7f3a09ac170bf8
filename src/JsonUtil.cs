/*
 * Wraps JavaScriptSerializer for reading and writing JSON, creating a new serializer per call with
 * raised length and nesting limits. Manifest parsing deserializes normally, then replaces the
 * delete list with the result of a hand-written scan of the raw text for the last "delete" key,
 * and falls back to an empty list so the returned manifest's delete list is never null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace SyveZo.Updater
{
    internal static class JsonUtil
    {
        static JavaScriptSerializer NewSerializer()
        {
            // int.MaxValue removes the default cap on input length; RecursionLimit bounds nesting
            // depth at 128.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 128 };
        }

        public static T Parse<T>(string json)
        {
            return NewSerializer().Deserialize<T>(json);
        }

        /// <summary>
        /// Parses a manifest; the "delete" list is taken from a direct text scan
        /// of the last top-level "delete" array when one is found.
        /// </summary>
        public static ManifestDto ParseManifest(string json)
        {
            var m = Parse<ManifestDto>(json);
            // A null deserialization result is replaced by an empty manifest before the delete
            // list is filled.
            if (m == null) m = new ManifestDto();
            var del = ExtractTopLevelStringArray(json, "delete");
            if (del != null)
                m.delete = del;
            else if (m.delete == null)
                m.delete = new List<string>();
            return m;
        }

        /// <summary>
        /// Finds the last "key": [ ... ] in json and returns its string items.
        /// Null when the key or the array is missing. Stops at ']' or at the
        /// first item that is not a string.
        /// </summary>
        public static List<string> ExtractTopLevelStringArray(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key))
                return null;
            string quoted = "\"" + key + "\"";
            // The last occurrence of the quoted key wins; no nesting depth is tracked.
            int idx = json.LastIndexOf(quoted, StringComparison.Ordinal);
            if (idx < 0) return null;

            int i = idx + quoted.Length;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            // Returns null unless the key is followed, after optional whitespace, by ':' and then
            // '['.
            if (i >= json.Length || json[i] != ':') return null;
            i++;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            if (i >= json.Length || json[i] != '[') return null;
            i++;

            var result = new List<string>();
            while (i < json.Length)
            {
                // Commas and whitespace are skipped together, so ["a",,"b"] reads as a and b.
                while (i < json.Length && (char.IsWhiteSpace(json[i]) || json[i] == ','))
                    i++;
                // Stops at ']' or any non-string item and keeps what was read so far; ["a", 1,
                // "b"] yields only "a".
                if (i >= json.Length || json[i] != '"')
                    break;
                i++;
                var sb = new StringBuilder();
                while (i < json.Length)
                {
                    char ch = json[i++];
                    if (ch == '\\' && i < json.Length)
                    {
                        char e = json[i++];
                        if (e == 'u' && i + 4 <= json.Length)
                        {
                            sb.Append((char)Convert.ToInt32(json.Substring(i, 4), 16));
                            i += 4;
                        }
                        else
                            sb.Append(e == 'n' ? '\n' : e == 'r' ? '\r' : e == 't' ? '\t' : e == 'b' ? '\b' : e == 'f' ? '\f' : e);
                    }
                    else if (ch == '"')
                        break;
                    else
                        sb.Append(ch);
                }
                // A string left unterminated at the end of the text is still added.
                result.Add(sb.ToString());
            }
            return result;
        }

        public static string ToJson(object value)
        {
            return NewSerializer().Serialize(value);
        }
    }
}
