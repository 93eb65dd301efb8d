/*
 * Keeps the global settings in step with the Firestore document config/global. StartAsync replaces
 * any running listener. Each change is flattened from Firestore's typed-value JSON into plain
 * JSON, and the one result goes to both config services. A missing document leaves both services
 * as they are.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using lannotix.client.windows.Services.Rtra;
using Newtonsoft.Json.Linq;
using Serilog;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Listens to config/global and hands it, as plain JSON, to GlobalConfigService (settings) and
    /// ScreenSinkRiskConfigService (screensink_risk). Needs FirestoreDbProvider initialized.
    /// </summary>
    public static class GlobalConfigListener
    {
        private static FirestoreListenerV2 _listener;

        public static async Task StartAsync()
        {
            // Stopping first keeps a second StartAsync from leaving an older listener running with
            // this handler attached.
            Stop();
            _listener = new FirestoreListenerV2("config/global", "ConfigGlobal");
            _listener.DocumentChanged += OnDocumentChanged;
            await _listener.StartAsync();
        }

        public static void Stop()
        {
            _listener?.Dispose();
            _listener = null;
        }

        private static void OnDocumentChanged(JObject fields)
        {
            // Null means the document is absent, so current settings stay.
            if (fields == null)
            {
                Log.Debug("GlobalConfigListener: config/global does not exist");
                return;
            }
            var config = ToPlain(fields);
            GlobalConfigService.UpdateFromRemote(config);
            ScreenSinkRiskConfigService.UpdateFromFirestore(config);
        }

        /// <summary>Firestore typed-value fields ({"x":{"integerValue":"5"}}) to plain JSON ({"x":5}).</summary>
        private static JObject ToPlain(JObject fields) =>
            new JObject(fields.Properties().Select(p => new JProperty(p.Name, ToPlainValue(p.Value))));

        private static JToken ToPlainValue(JToken typed)
        {
            // A typed value is an object whose single property names the type. A non-object token
            // or an empty object gives null here.
            var value = (typed as JObject)?.Properties().FirstOrDefault();
            switch (value?.Name)
            {
                case "mapValue":
                    return ToPlain(value.Value["fields"] as JObject ?? new JObject());
                case "arrayValue":
                    // Elements are converted one by one. An arrayValue without values, as
                    // Firestore sends for an empty array, becomes [].
                    return new JArray((value.Value["values"] as JArray ?? new JArray()).Select(ToPlainValue));
                case "integerValue":
                    // REST sends 64-bit integers as strings, so "5" becomes the number 5. Strings,
                    // booleans, doubles and timestamps fall through to the default case unchanged.
                    return long.Parse(value.Value.ToString());
                case null:
                case "nullValue":
                    return JValue.CreateNull();
                default:
                    return value.Value;
            }
        }
    }
}
