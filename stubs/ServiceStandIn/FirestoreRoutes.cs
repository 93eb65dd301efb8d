// Stands in for the Firestore REST API: GET and PATCH of
// /v1/projects/{project}/databases/(default)/documents/{path}, typed-value JSON, bearer id token required.
// Any project id reaches the same documents.
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    internal static class FirestoreRoutes
    {
        private static readonly Regex DocumentPath = new Regex(@"^/v1/projects/([^/]+)/databases/\(default\)/documents/(.+)$");

        public static bool TryHandle(StandInServer server, HttpListenerContext ctx, string path)
        {
            var match = DocumentPath.Match(Uri.UnescapeDataString(path));
            if (!match.Success) return false;

            var store = server.Store;
            string docPath = match.Groups[2].Value.Trim('/');
            string name = $"projects/{match.Groups[1].Value}/databases/(default)/documents/{docPath}";
            if (store.UidForIdToken(Http.Bearer(ctx)) == null)
            {
                throw new HttpError(401, Http.Error(401, "Request had invalid authentication credentials. Expected OAuth 2 access token, login cookie or other valid authentication credential.", "UNAUTHENTICATED"));
            }
            var doc = ctx.Request.HttpMethod switch
            {
                "GET" => store.GetStoredDocument(docPath) ?? throw new HttpError(404, Http.Error(404, $"Document \"{name}\" not found.", "NOT_FOUND")),
                "PATCH" => store.PatchDocument(docPath, Http.ReadBody(ctx)["fields"] as JObject ?? new JObject(), ctx.Request.QueryString.GetValues("updateMask.fieldPaths")),
                _ => throw new HttpError(405, Http.Error(405, "Method not supported by the stand-in: " + ctx.Request.HttpMethod, "UNIMPLEMENTED"))
            };

            Http.Json(ctx, 200, new JObject
            {
                ["name"] = name,
                ["fields"] = doc.Fields,
                ["createTime"] = Http.IsoTime(doc.CreateTime),
                ["updateTime"] = Http.IsoTime(doc.UpdateTime)
            });
            return true;
        }

        /// <summary>A typed value ({"stringValue":"x"}, {"arrayValue":{"values":[...]}}, ...) as plain JSON.</summary>
        public static JToken ToPlain(JToken typed)
        {
            if (typed is not JObject value || !value.HasValues) return JValue.CreateNull();
            var prop = value.Properties().First();
            return prop.Name switch
            {
                "integerValue" => (long)prop.Value,
                "arrayValue" => new JArray((prop.Value["values"] ?? new JArray()).Select(ToPlain)),
                "mapValue" => FieldsToPlain(prop.Value["fields"] as JObject),
                "nullValue" => JValue.CreateNull(),
                _ => prop.Value.DeepClone()
            };
        }

        public static JObject FieldsToPlain(JObject fields)
        {
            var plain = new JObject();
            foreach (var field in (fields ?? new JObject()).Properties())
            {
                plain[field.Name] = ToPlain(field.Value);
            }
            return plain;
        }
    }
}
