using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Google.Cloud.Firestore;
using Newtonsoft.Json.Linq;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Turns an SDK snapshot into the Firestore REST typed-value "fields" object
    /// ({"x":{"stringValue":...}}, mapValue.fields, arrayValue.values), so the SDK listener and the
    /// REST fallback hand the parsers the same JSON. Empty maps and arrays drop their inner key,
    /// as REST does.
    /// </summary>
    public static class SnapshotToFirestoreFields
    {
        /// <summary>
        /// Null for a null or missing document.
        /// </summary>
        public static JObject Convert(DocumentSnapshot snapshot)
        {
            if (snapshot == null || !snapshot.Exists) return null;
            return ToFields(snapshot.ToDictionary());
        }

        private static JObject ToFields(IDictionary<string, object> values)
        {
            var fields = new JObject();
            foreach (var pair in values)
            {
                fields[pair.Key] = ToValue(pair.Value);
            }
            return fields;
        }

        private static JObject ToValue(object value)
        {
            switch (value)
            {
                case null:
                    return new JObject { ["nullValue"] = JValue.CreateNull() };
                case string s:
                    return new JObject { ["stringValue"] = s };
                case bool b:
                    return new JObject { ["booleanValue"] = b };
                case long l:
                    return new JObject { ["integerValue"] = l.ToString(CultureInfo.InvariantCulture) };
                case double d:
                    return new JObject { ["doubleValue"] = d };
                case Timestamp t:
                    return new JObject { ["timestampValue"] = FormatTimestamp(t.ToDateTime()) };
                case IDictionary<string, object> map:
                    return new JObject { ["mapValue"] = map.Count == 0 ? new JObject() : new JObject { ["fields"] = ToFields(map) } };
                case IEnumerable list:
                    var values = new JArray();
                    foreach (var item in list)
                    {
                        values.Add(ToValue(item));
                    }
                    return new JObject { ["arrayValue"] = values.Count == 0 ? new JObject() : new JObject { ["values"] = values } };
                default:
                    // The listener catches this and switches to the REST fallback.
                    throw new NotSupportedException("Unsupported Firestore value type " + value.GetType().Name);
            }
        }

        /// <summary>
        /// UTC with "Z" and 0, 3, 6 or 9 fraction digits, the way the REST API writes timestamps.
        /// </summary>
        private static string FormatTimestamp(DateTime utc)
        {
            long ticks = utc.Ticks % TimeSpan.TicksPerSecond;
            string fraction = ticks == 0 ? ""
                : ticks % 10000 == 0 ? "." + (ticks / 10000).ToString("D3", CultureInfo.InvariantCulture)
                : ticks % 10 == 0 ? "." + (ticks / 10).ToString("D6", CultureInfo.InvariantCulture)
                : "." + (ticks * 100).ToString("D9", CultureInfo.InvariantCulture);
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + fraction + "Z";
        }
    }
}
