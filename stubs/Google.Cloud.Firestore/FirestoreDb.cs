// Stands in for Google.Cloud.Firestore's FirestoreDb, DocumentReference and FirestoreChangeListener (the SDK
// is not served here). Listen polls the document over REST about every second and calls back at start and
// whenever its updateTime or content changed; a missing document gives one snapshot with Exists false.
using Google.Cloud.Firestore.V1;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Cloud.Firestore
{
    public sealed class FirestoreDb
    {
        internal string ProjectId { get; }
        internal FirestoreClient Client { get; }

        private FirestoreDb(string projectId, FirestoreClient client)
        {
            ProjectId = projectId;
            Client = client;
        }

        public static FirestoreDb Create(string projectId, FirestoreClient client)
        {
            if (string.IsNullOrEmpty(projectId)) throw new ArgumentException("A project id is required", nameof(projectId));
            return new FirestoreDb(projectId, client ?? throw new ArgumentNullException(nameof(client)));
        }

        public DocumentReference Document(string path) => new DocumentReference(this, path.Trim('/'));
    }

    public sealed class DocumentReference
    {
        internal FirestoreDb Database { get; }
        internal string Path { get; }

        internal DocumentReference(FirestoreDb database, string path)
        {
            Database = database;
            Path = path;
        }

        public string Id => Path.Substring(Path.LastIndexOf('/') + 1);

        public FirestoreChangeListener Listen(Action<DocumentSnapshot> callback) => new FirestoreChangeListener(this, callback);
    }

    public sealed class FirestoreChangeListener
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Task _loop;

        internal FirestoreChangeListener(DocumentReference document, Action<DocumentSnapshot> callback)
        {
            _loop = Task.Run(() => RunAsync(document, callback, _cts.Token));
        }

        public Task StopAsync()
        {
            _cts.Cancel();
            return _loop;
        }

        private static async Task RunAsync(DocumentReference document, Action<DocumentSnapshot> callback, CancellationToken ct)
        {
            string lastState = null;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var doc = await document.Database.Client.GetDocumentAsync(document.Database.ProjectId, document.Path, ct).ConfigureAwait(false);
                    var fields = doc == null ? null : doc["fields"] as JObject ?? new JObject();
                    var state = doc == null ? "" : doc["updateTime"] + " " + fields.ToString(Formatting.None);
                    if (state != lastState && !ct.IsCancellationRequested)
                    {
                        lastState = state;
                        try { callback(new DocumentSnapshot(document.Id, fields)); }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }  // retried on the next tick
                try { await Task.Delay(PollInterval, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
        }
    }
}
