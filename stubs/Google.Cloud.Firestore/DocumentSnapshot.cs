// Stands in for Google.Cloud.Firestore's DocumentSnapshot and Timestamp (the SDK is not served here).
// ToDictionary turns the REST typed values into the CLR values the SDK gives: string, long, double, bool,
// null, Timestamp, Dictionary<string, object> for maps and List<object> for arrays.
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Google.Cloud.Firestore
{
    public sealed class DocumentSnapshot
    {
        private readonly JObject _fields;

        internal DocumentSnapshot(string id, JObject fields)
        {
            Id = id;
            _fields = fields;
        }

        public string Id { get; }

        public bool Exists => _fields != null;

        public Dictionary<string, object> ToDictionary() => _fields == null ? null : FromFields(_fields);

        private static Dictionary<string, object> FromFields(JObject fields)
        {
            var result = new Dictionary<string, object>();
            foreach (var property in fields.Properties())
                result[property.Name] = FromValue(property.Value as JObject);
            return result;
        }

        private static object FromValue(JObject value)
        {
            var kind = value?.Properties().FirstOrDefault();
            switch (kind?.Name)
            {
                case "stringValue": return (string)kind.Value;
                case "integerValue": return (long)kind.Value;
                case "doubleValue": return (double)kind.Value;
                case "booleanValue": return (bool)kind.Value;
                case "timestampValue":
                    return new Timestamp(DateTime.Parse((string)kind.Value, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal));
                case "mapValue": return FromFields(kind.Value["fields"] as JObject ?? new JObject());
                case "arrayValue":
                    return (kind.Value["values"] as JArray ?? new JArray()).Select(v => FromValue(v as JObject)).ToList();
                default: return null;  // nullValue (kinds the app's documents do not hold read as null too)
            }
        }
    }

    public readonly struct Timestamp
    {
        private readonly DateTime _utc;

        internal Timestamp(DateTime utc)
        {
            _utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        }

        public DateTime ToDateTime() => _utc;
    }
}
