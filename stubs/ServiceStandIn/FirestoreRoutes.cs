// Stands in for the Firestore REST API: GET and PATCH of
// /v1/projects/{project}/databases/(default)/documents/{path}, typed-value JSON, bearer id token required, and
// documents:listen for one document. Any project id reaches the same documents.
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    internal static class FirestoreRoutes
    {
        private static readonly Regex DocumentPath = new Regex(@"^/v1/projects/([^/]+)/databases/\(default\)/documents/(.+)$");
        private static readonly Regex ListenPath = new Regex(@"^/v1/projects/[^/]+/databases/\(default\)/documents:listen$");

        public static bool TryHandle(StandInServer server, HttpListenerContext ctx, string path)
        {
            var match = DocumentPath.Match(Uri.UnescapeDataString(path));
            bool listen = ListenPath.IsMatch(Uri.UnescapeDataString(path));
            if (!match.Success && !listen) return false;

            var store = server.Store;
            string docPath = match.Groups[2].Value.Trim('/');
            string name = $"projects/{match.Groups[1].Value}/databases/(default)/documents/{docPath}";
            // Any valid id token may read and write any document here, unlike Firestore, which
            // applies the project's security rules to each request.
            if (store.UidForIdToken(Http.Bearer(ctx)) == null)
            {
                throw new HttpError(401, Http.Error(401, "Request had invalid authentication credentials. Expected OAuth 2 access token, login cookie or other valid authentication credential.", "UNAUTHENTICATED"));
            }
            if (listen)
            {
                Listen(store, ctx);
                return true;
            }
            // Only GET and PATCH are served, unlike Firestore, which also deletes documents; every
            // other method answers 405.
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

        /// <summary>
        /// The listen stream of the body's addTarget.documents target (its first document): a JSON array written an
        /// element a line, the document at once and again after each change, a NO_CHANGE target change each second
        /// in between. It ends when the client goes away.
        /// </summary>
        private static void Listen(Store store, HttpListenerContext ctx)
        {
            var name = (string)Http.ReadBody(ctx).SelectToken("addTarget.documents.documents[0]") ?? "";
            var docPath = name.Substring(name.IndexOf("/documents/", StringComparison.Ordinal) + "/documents/".Length);
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.SendChunked = true;
            try
            {
                using var writer = new StreamWriter(ctx.Response.OutputStream) { AutoFlush = true };
                writer.Write("[{\"targetChange\":{\"targetChangeType\":\"ADD\",\"targetIds\":[1]}}\n");
                DateTime? sent = null;
                for (int tick = 1; ; tick++)
                {
                    var doc = store.GetStoredDocument(docPath);
                    if (doc != null && doc.UpdateTime != sent)
                    {
                        sent = doc.UpdateTime;
                        var document = new JObject { ["name"] = name, ["fields"] = doc.Fields, ["updateTime"] = Http.IsoTime(doc.UpdateTime) };
                        writer.Write(",{\"documentChange\":" + new JObject { ["document"] = document, ["targetIds"] = new JArray(1) }.ToString(Formatting.None) + "}\n");
                    }
                    else if (tick % 10 == 0) writer.Write(",{\"targetChange\":{\"targetChangeType\":\"NO_CHANGE\"}}\n");
                    Thread.Sleep(100);
                }
            }
            catch (Exception)
            {
                // The client went away (or the server stopped): the write failed.
                ctx.Response.Abort();
            }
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
