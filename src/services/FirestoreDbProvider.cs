/*
 * Keeps one process-wide provider, set by Initialize and read through Instance, that lazily builds
 * a single FirestoreDb for the configured project. GetDbAsync builds the client once behind a
 * one-slot semaphore, with a token callback that asks a new TokenProvider for a token whenever the
 * SDK needs one. ResetAsync drops the instance under the same semaphore, so the next GetDbAsync
 * builds a fresh client. Instance returns null until Initialize has run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Cloud.Firestore;
using Google.Cloud.Firestore.V1;
using Serilog;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Manages a single persistent FirestoreDb instance backed by native gRPC.
    /// SDK handles connection pooling, channel reuse, and auth token refresh internally.
    /// </summary>
    public sealed class FirestoreDbProvider
    {
        private static readonly object _lock = new object();
        private static FirestoreDbProvider _instance;
        
        private readonly string _projectId;
        private FirestoreDb _db;
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        private FirestoreDbProvider(string projectId)
        {
            _projectId = projectId;
        }

        public static void Initialize(string projectId)
        {
            lock (_lock)
            {
                // Calling Initialize again replaces the provider, so any FirestoreDb the old one
                // built is no longer reachable through Instance.
                _instance = new FirestoreDbProvider(projectId);
            }
            Log.Information("FirestoreDbProvider: Initialized for project {ProjectId}", projectId);
        }

        public static FirestoreDbProvider Instance
        {
            get
            {
                lock (_lock)
                {
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Gets or creates the persistent FirestoreDb instance.
        /// </summary>
        public async Task<FirestoreDb> GetDbAsync()
        {
            // This is the fast path once the client is built. The second check after WaitAsync
            // lets callers that queued behind the first build reuse its instance instead of
            // creating another.
            if (_db != null) return _db;

            await _semaphore.WaitAsync();
            try
            {
                if (_db != null) return _db;

                // Build client with bearer token callback for transparent auth
                var builder = new FirestoreClientBuilder
                {
                    TokenAccessMethod = async (uri, ct) =>
                    {
                        // A token is fetched each time the SDK asks for one, so the channel uses
                        // whatever TokenProvider returns at that moment.
                        var tokenProvider = new TokenProvider();
                        return await tokenProvider.GetValidTokenAsync();
                    }
                };

                var client = await builder.BuildAsync();
                _db = FirestoreDb.Create(_projectId, client);

                Log.Information("FirestoreDbProvider: FirestoreDb created successfully");
                return _db;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Resets the FirestoreDb instance (e.g., after logout)
        /// </summary>
        public async Task ResetAsync()
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                _db = null;
                Log.Information("FirestoreDbProvider: Reset (db cleared)");
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }
}
