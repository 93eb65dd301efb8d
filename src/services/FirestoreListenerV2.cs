/*
 * Follows one Firestore document through the SDK's snapshot listener on the shared FirestoreDb
 * from FirestoreDbProvider. It raises DocumentChanged with the fields converted by
 * SnapshotToFirestoreFields, or with null when the document does not exist. StartAsync waits at
 * most ten seconds for the first snapshot; any exception while setting up switches to a
 * FirestoreListener, and so does an exception while handling a snapshot. Both paths write
 * _lastDocument, so a change already delivered by one is not raised again by the other. Dispose
 * cancels the wait, stops the SDK listener without awaiting it, and disposes the fallback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Cloud.Firestore;
using Serilog;
using Newtonsoft.Json.Linq;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Firestore real-time listener powered by the native Firebase .NET SDK.
    /// Uses gRPC streaming (not long-polling REST), with FirestoreListener as fallback.
    /// </summary>
    public class FirestoreListenerV2 : IDisposable
    {
        private readonly string _documentPath;
        private readonly string _label;
        private CancellationTokenSource _cts;
        private FirestoreChangeListener _sdkListener;
        private FirestoreListener _fallbackListener;
        private volatile bool _disposed;
        private JObject _lastDocument;
        /// <summary>
        /// Exists only while StartAsync waits; snapshot callbacks reach it through ?. so later
        /// snapshots leave it alone.
        /// </summary>
        private TaskCompletionSource<bool> _firstSnapshotTcs;

        /// <summary>
        /// Fires whenever the subscribed Firestore document changes.
        /// Provides the raw fields JObject, or null when the document does not exist.
        /// </summary>
        public event Action<JObject> DocumentChanged;

        public FirestoreListenerV2(string collectionAndDocId, string label)
        {
            _documentPath = collectionAndDocId;
            _label = label;
        }

        /// <summary>
        /// Starts real-time listening. Tries SDK listener first, falls back to
        /// lightweight REST polling if the gRPC stream cannot be established.
        /// </summary>
        public async Task StartAsync()
        {
            _cts = new CancellationTokenSource();

            try
            {
                var dbProvider = FirestoreDbProvider.Instance;
                if (dbProvider == null)
                    throw new InvalidOperationException("FirestoreDbProvider not initialized");

                var db = await dbProvider.GetDbAsync();
                var docRef = db.Document(_documentPath);

                // RunContinuationsAsynchronously keeps StartAsync's continuation from running
                // inline on the SDK's callback thread when TrySetResult is called there.
                _firstSnapshotTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                _sdkListener = docRef.Listen(OnSdkSnapshot);

                Log.Information("FirestoreListenerV2[{Label}]: SDK listener started for {Path}", _label, _documentPath);

                // The delay is tied to _cts, so Dispose during the wait also ends it. WhenAny does
                // not throw for the cancelled delay.
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10), _cts.Token);
                await Task.WhenAny(_firstSnapshotTcs.Task, timeoutTask);

                // A timeout is not a failure: the listener stays active and later snapshots still
                // raise events.
                if (_firstSnapshotTcs.Task.IsCompleted)
                    Log.Information("FirestoreListenerV2[{Label}]: Initial snapshot received", _label);
                else
                    Log.Warning("FirestoreListenerV2[{Label}]: Timed out waiting for initial snapshot (will arrive async)", _label);

                _firstSnapshotTcs = null;
            }
            catch (Exception ex)
            {
                _firstSnapshotTcs = null;
                Log.Warning("FirestoreListenerV2[{Label}]: SDK listener failed ({Message}), falling back to REST polling", _label, ex.Message);
                // Reached for a missing provider or any failure in GetDbAsync or Listen.
                await StartFallbackAsync();
            }
        }

        private void OnSdkSnapshot(DocumentSnapshot snapshot)
        {
            try
            {
                if (!snapshot.Exists)
                {
                    Log.Debug("FirestoreListenerV2[{Label}]: Document does not exist", _label);
                    _lastDocument = null;
                    // Null is raised for every snapshot of a missing document, with no duplicate
                    // check, unlike the branch below.
                    DocumentChanged?.Invoke(null);
                    _firstSnapshotTcs?.TrySetResult(true);
                    return;
                }

                JObject fields = SnapshotToFirestoreFields.Convert(snapshot);

                if (fields != null && !JToken.DeepEquals(fields, _lastDocument))
                {
                    _lastDocument = fields;
                    DocumentChanged?.Invoke(fields);
                    Log.Debug("FirestoreListenerV2[{Label}]: Document updated via SDK listener", _label);
                }

                // Completes the startup wait even when no event was raised, including when the
                // content was unchanged or the conversion returned null.
                _firstSnapshotTcs?.TrySetResult(true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "FirestoreListenerV2[{Label}]: Error processing SDK snapshot", _label);

                // If we have an active SDK listener, try switching to fallback
                if (_sdkListener != null)
                {
                    Log.Warning("FirestoreListenerV2[{Label}]: SDK snapshot error, switching to REST fallback", _label);
                    // Neither task is awaited. The fallback then performs its own initial fetch
                    // and raises events through OnFallbackDocumentChanged.
                    _ = StopSdkListenerAsync();
                    _ = StartFallbackAsync();
                }
            }
        }

        private async Task StartFallbackAsync()
        {
            // No fallback is started once Dispose has run.
            if (_disposed) return;

            try
            {
                _fallbackListener = new FirestoreListener(_documentPath, _label);
                _fallbackListener.DocumentChanged += OnFallbackDocumentChanged;
                await _fallbackListener.StartAsync();
                Log.Information("FirestoreListenerV2[{Label}]: REST poll fallback active", _label);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "FirestoreListenerV2[{Label}]: Failed to start REST fallback", _label);
            }
        }

        private void OnFallbackDocumentChanged(JObject fields)
        {
            // Fields equal to _lastDocument are dropped, while null is always forwarded.
            if (fields != null && !JToken.DeepEquals(fields, _lastDocument))
            {
                _lastDocument = fields;
                DocumentChanged?.Invoke(fields);
            }
            else if (fields == null)
            {
                _lastDocument = null;
                DocumentChanged?.Invoke(null);
            }
        }

        private async Task StopSdkListenerAsync()
        {
            var listener = _sdkListener;
            // The field is cleared before stopping, so a later caller, such as Dispose after the
            // snapshot error path, finds null and does nothing.
            _sdkListener = null;

            if (listener != null)
            {
                try
                {
                    await listener.StopAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The error is only logged, because neither caller awaits this task.
                    Log.Debug("FirestoreListenerV2[{Label}]: Error stopping SDK listener: {Message}", _label, ex.Message);
                }
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;

            // Not awaited, so Dispose returns before the SDK listener has stopped.
            _ = StopSdkListenerAsync();

            if (_fallbackListener != null)
            {
                _fallbackListener.DocumentChanged -= OnFallbackDocumentChanged;
                _fallbackListener.Dispose();
                _fallbackListener = null;
            }

            Log.Information("FirestoreListenerV2[{Label}]: Disposed", _label);
        }
    }
}
