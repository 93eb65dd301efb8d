using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Serilog;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Service for managing focus_negative data received via SSE events with thread-safe regex pattern matching
    /// </summary>
    public class FocusNegativeService
    {
        private readonly object _lock = new object();
        /// <summary>
        /// The whole list is replaced on update rather than changed in place, and every read
        /// happens under the lock.
        /// </summary>
        private List<FocusNegativePattern> _patterns = new List<FocusNegativePattern>();
        private DateTime _lastUpdated = DateTime.MinValue;

        /// <summary>
        /// Represents a compiled focus negative pattern with source and subtype regex
        /// </summary>
        public class FocusNegativePattern
        {
            public string SourcePattern { get; set; } = string.Empty;
            public string SubtypePattern { get; set; } = string.Empty;
            public Regex? SourceRegex { get; set; }
            public Regex? SubtypeRegex { get; set; }
            public bool IsValid { get; set; }

            public FocusNegativePattern(string sourcePattern, string subtypePattern)
            {
                SourcePattern = sourcePattern;
                SubtypePattern = subtypePattern;
                // A bad pattern is kept but marked invalid, so counts include it while matching
                // skips it.
                IsValid = CompileRegexPatterns();
            }

            private bool CompileRegexPatterns()
            {
                try
                {
                    // Compile case-insensitive regex with timeout for safety
                    SourceRegex = new Regex(SourcePattern, 
                        RegexOptions.IgnoreCase | RegexOptions.Compiled, 
                        TimeSpan.FromMilliseconds(100)); // 100ms timeout
                    
                    SubtypeRegex = new Regex(SubtypePattern, 
                        RegexOptions.IgnoreCase | RegexOptions.Compiled, 
                        TimeSpan.FromMilliseconds(100)); // 100ms timeout
                    
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to compile regex patterns. Source: {SourcePattern}, Subtype: {SubtypePattern}", 
                        SourcePattern, SubtypePattern);
                    return false;
                }
            }

            public bool Matches(string source, string subtype)
            {
                // Empty input never matches, even for a pattern such as ".*" that would match an
                // empty string.
                if (!IsValid || string.IsNullOrEmpty(source) || string.IsNullOrEmpty(subtype))
                    return false;

                try
                {
                    // Both regexes must match; a pair means this source together with this
                    // subtype, not either one alone. The subtype is tried whole and without its
                    // last " - ..." segment, where browsers put their own name after the page title.
                    var cut = subtype.LastIndexOf(" - ", StringComparison.Ordinal);
                    return SourceRegex!.IsMatch(source) && (SubtypeRegex!.IsMatch(subtype) || (cut > 0 && SubtypeRegex.IsMatch(subtype.Substring(0, cut))));
                }
                catch (RegexMatchTimeoutException ex)
                {
                    Log.Warning(ex, "Regex match timeout for pattern. Source: {SourcePattern}, Subtype: {SubtypePattern}", 
                        SourcePattern, SubtypePattern);
                    return false;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Error matching regex pattern. Source: {SourcePattern}, Subtype: {SubtypePattern}", 
                        SourcePattern, SubtypePattern);
                    return false;
                }
            }
        }

        /// <summary>
        /// Updates the focus_negative patterns from JSON array data
        /// </summary>
        /// <param name="focusNegativeData">The focus_negative data from the JSON event</param>
        public void UpdatePatterns(List<string[]>? focusNegativeData)
        {
            // Null clears every pattern, while an empty list does the same through the loop below;
            // in both cases no app counts as focus-negative.
            if (focusNegativeData == null)
            {
                Log.Information("Received null focus_negative data, clearing patterns");
                lock (_lock)
                {
                    _patterns.Clear();
                    _lastUpdated = DateTime.UtcNow;
                }
                return;
            }

            // Compilation runs inside the lock, so readers wait for the whole new set and never
            // see a partial one.
            lock (_lock)
            {
                var newPatterns = new List<FocusNegativePattern>();
                int validCount = 0;
                int invalidCount = 0;

                foreach (var patternArray in focusNegativeData)
                {
                    // Malformed entries are dropped and counted as invalid, but unlike
                    // uncompilable pairs they are not stored in the list.
                    if (patternArray == null || patternArray.Length != 2)
                    {
                        Log.Warning("Invalid focus_negative pattern array: expected 2 elements, got {Length}", 
                            patternArray?.Length ?? 0);
                        invalidCount++;
                        continue;
                    }

                    var pattern = new FocusNegativePattern(patternArray[0], patternArray[1]);
                    newPatterns.Add(pattern);

                    if (pattern.IsValid)
                        validCount++;
                    else
                        invalidCount++;
                }

                // The list is swapped in one step, so a failed entry never leaves an older set
                // partly in place.
                _patterns = newPatterns;
                _lastUpdated = DateTime.UtcNow;

                Log.Information("Updated focus_negative patterns. Total: {Total}, Valid: {Valid}, Invalid: {Invalid}", 
                    newPatterns.Count, validCount, invalidCount);
            }
        }

        /// <summary>
        /// Checks if an application is in focus_negative time based on source and subtype matching
        /// </summary>
        /// <param name="source">The application source from active detection</param>
        /// <param name="subtype">The application subtype from active detection</param>
        /// <returns>True if the app is considered in focus_negative time, False otherwise</returns>
        public bool IsAppFocusNegative(string source, string subtype)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(subtype))
                return false;

            // Matching runs under the lock, so an update waits until this scan finishes.
            lock (_lock)
            {
                if (_patterns.Count == 0)
                {
                    Log.Debug("No focus negative patterns available");
                    return false;
                }

                // Check each valid pattern
                foreach (var pattern in _patterns.Where(p => p.IsValid))
                {
                    if (pattern.Matches(source, subtype))
                    {
                        Log.Information("Focus negative pattern matched: {Source} - {Subtype} (Pattern: {SourcePattern} - {SubtypePattern})", 
                            source, subtype, pattern.SourcePattern, pattern.SubtypePattern);
                        return true;
                    }
                }

                Log.Debug("No focus negative patterns matched for: {Source} - {Subtype}", source, subtype);
                return false;
            }
        }

        /// <summary>
        /// Gets the current number of active patterns
        /// </summary>
        public int PatternCount
        {
            get
            {
                lock (_lock)
                {
                    return _patterns.Count;
                }
            }
        }

        /// <summary>
        /// Gets the timestamp of the last pattern update
        /// </summary>
        public DateTime LastUpdated
        {
            get
            {
                lock (_lock)
                {
                    return _lastUpdated;
                }
            }
        }

        /// <summary>
        /// Gets the count of valid patterns (successfully compiled regex)
        /// </summary>
        public int ValidPatternCount
        {
            get
            {
                lock (_lock)
                {
                    // PatternCount includes pairs that failed to compile; this count excludes
                    // them.
                    return _patterns.Count(p => p.IsValid);
                }
            }
        }
    }
}
