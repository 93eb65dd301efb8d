using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using lannotix.client.windows.Models;
using MessagePack;
using Newtonsoft.Json;
using Serilog;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// The signed-in user's activity records (MessagePack file under AppDataPaths, one per user id) and their
    /// submission to the ingest function. Records are kept in the order they were sealed; the submitted ones
    /// are a prefix of the list, and submitted records older than a day are dropped.
    /// </summary>
    public class DataManager
    {
        private static readonly TimeSpan KeepSubmitted = TimeSpan.FromDays(1);
        private readonly object _lock = new object();
        private readonly SemaphoreSlim _submitLock = new SemaphoreSlim(1, 1);
        private readonly string _filePath;
        private readonly RecordStore _store;

        [MessagePackObject]
        public class RecordStore
        {
            [Key(0)]
            public List<ActivityRecord> Records { get; set; } = new List<ActivityRecord>();

            [Key(1)]
            public int SubmittedCount { get; set; }
        }

        public DataManager(string userId)
        {
            _filePath = AppDataPaths.GetFile($"activity_records_{userId}.msgpack");
            try
            {
                _store = File.Exists(_filePath) ? MessagePackSerializer.Deserialize<RecordStore>(File.ReadAllBytes(_filePath)) : new RecordStore();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "DataManager: records file unreadable, starting empty");
                _store = new RecordStore();
            }
        }

        /// <summary>All stored records, submitted or not (a copy).</summary>
        public List<ActivityRecord> LoadRecords()
        {
            lock (_lock)
            {
                return new List<ActivityRecord>(_store.Records);
            }
        }

        /// <summary>Stores a sealed fragment (one that has its End).</summary>
        public void AddRecord(ActivityRecord record)
        {
            lock (_lock)
            {
                _store.Records.Add(record);
                Save();
            }
        }

        /// <summary>
        /// Sends the unsent records in batches of GetBatchSize() to the ingest function. A batch counts as sent
        /// only when the answer is an ApiResponse with Success; the first failure stops the run and keeps the
        /// rest unsent. On success LastSubmissionTime (UTC) is saved. Returns false on failure, or when a
        /// submission is already running.
        /// </summary>
        public async Task<bool> SubmitPendingAsync()
        {
            if (!await _submitLock.WaitAsync(0)) return false;
            try
            {
                var token = await new TokenProvider().GetValidTokenAsync();
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(GlobalConfigService.GetHttpClientTimeout()) };
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                while (true)
                {
                    List<ActivityRecord> batch;
                    lock (_lock)
                    {
                        batch = _store.Records.Skip(_store.SubmittedCount).Take(GlobalConfigService.GetBatchSize()).ToList();
                    }
                    if (batch.Count == 0) break;

                    var content = new ByteArrayContent(MessagePackSerializer.Serialize(batch));
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/x-msgpack");
                    var response = await client.PostAsync(GlobalConfigService.GetIngestDataUrl(), content);
                    var body = await response.Content.ReadAsStringAsync();
                    var result = response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<ApiResponse>(body) : null;
                    if (result == null || !result.Success)
                    {
                        Log.Warning("DataManager: ingest failed ({Status}): {Body}", response.StatusCode, body);
                        return false;
                    }

                    Log.Information("DataManager: submitted {Count} records, {Persisted} persisted", batch.Count, result.RecordsPersisted);
                    lock (_lock)
                    {
                        _store.SubmittedCount += batch.Count;
                        var cutoff = DateTimeOffset.UtcNow.Add(-KeepSubmitted).ToUnixTimeMilliseconds();
                        var old = _store.Records.Take(_store.SubmittedCount).TakeWhile(r => r.End < cutoff).Count();
                        _store.Records.RemoveRange(0, old);
                        _store.SubmittedCount -= old;
                        Save();
                    }
                }

                Properties.Settings.Default.LastSubmissionTime = DateTime.UtcNow;
                Properties.Settings.Default.Save();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "DataManager: submission failed");
                return false;
            }
            finally
            {
                _submitLock.Release();
            }
        }

        /// <summary>Called under _lock.</summary>
        private void Save()
        {
            try
            {
                File.WriteAllBytes(_filePath, MessagePackSerializer.Serialize(_store));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "DataManager: could not write {Path}", _filePath);
            }
        }
    }
}
