using System;
using Newtonsoft.Json.Linq;
using lannotix.client.windows.Models;
using Serilog;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Manages commitment task display data and lifecycle.
    /// </summary>
    public class CommitmentRepository : IDisposable
    {
        private readonly object _lock = new object();
        private bool _disposed;
        private string _userMode = "";

        // Current state
        private CommitmentDisplayData _currentData;

        // Events
        public event Action<CommitmentDisplayData> CommitmentUpdated;
        public event Action CommitmentCleared;

        public CommitmentRepository() { }

        /// <summary>
        /// The mode is compared and written outside the lock; only the republish of current data is
        /// locked.
        /// </summary>
        public void SetUserMode(string mode)
        {
            // No-op when the mode hasn't changed.
            if (string.Equals(_userMode, mode, StringComparison.Ordinal)) return;
            _userMode = mode;

            lock (_lock)
            {
                if (_currentData != null)
                {
                    _currentData.UserMode = _userMode;
                    // Raised while holding the lock, so a handler that calls back into this
                    // repository on another thread can deadlock.
                    CommitmentUpdated?.Invoke(_currentData);
                }
            }
        }

        /// <summary>
        /// Called when group data changes. Extracts data for current locale and displays it.
        /// </summary>
        public void OnGroupDataChanged(JToken groupFields)
        {
            try
            {
                if (groupFields == null)
                {
                    EmitCleared();
                    return;
                }

                // Keys of the group map are language codes; "en" is the fallback when the current
                // language has no entry.
                var lang = LocalizationService.CurrentLanguageCode;
                var localeData = groupFields[lang]?["mapValue"]?["fields"];

                if (localeData == null && lang != "en")
                    localeData = groupFields["en"]?["mapValue"]?["fields"];

                if (localeData == null)
                {
                    EmitCleared();
                    return;
                }

                var photoUrl = localeData["avatar"]?["stringValue"]?.ToString() ?? "";
                var description = localeData["description"]?["stringValue"]?.ToString() ?? "";

                // A locale entry without a description counts as no commitment, even when an
                // avatar is present.
                if (string.IsNullOrEmpty(description))
                {
                    EmitCleared();
                    return;
                }

                var commitmentData = new CommitmentDisplayData
                {
                    AvatarUrl = photoUrl,
                    Description = description,
                    UserMode = _userMode
                };

                // The locale is resolved at arrival; a later language change shows nothing new
                // until the next group update.
                // The mode is taken again under the lock, so a mode change made meanwhile is kept.
                lock (_lock) { commitmentData.UserMode = _userMode; _currentData = commitmentData; }
                CommitmentUpdated?.Invoke(commitmentData);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "CommitmentRepository: Error processing group data");
            }
        }

        /// <summary>
        /// CommitmentCleared fires only when something was shown, so repeated empty updates raise
        /// it once.
        /// </summary>
        private void EmitCleared()
        {
            bool hadData;
            lock (_lock)
            {
                hadData = _currentData != null;
                _currentData = null;
            }
            if (hadData)
                CommitmentCleared?.Invoke();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Log.Information("CommitmentRepository: Disposed");
        }
    }
}
