/*
 * Exercises the adaptive-warning pieces by hand and throws a plain Exception at the first check
 * that fails, so a caller sees failure as an exception rather than as a returned result. RunTests
 * calls four checks in a fixed order: pattern loading and matching in FocusNegativeService, event
 * raising by AppFocusEvaluator over a shared service, a table of app and title cases, and
 * rejection of malformed pattern entries. Each check builds its own FocusNegativeService, so
 * patterns loaded by one check never reach another. Progress is reported through Serilog rather
 * than through a test framework.
 */
using System;
using System.Collections.Generic;
using lannotix.client.windows.Services;

namespace lannotix.client.windows
{
    /// <summary>
    /// Test class to verify adaptive warning implementation
    /// This can be removed after testing is complete
    /// </summary>
    public static class TestAdaptiveWarning
    {
        /// <summary>
        /// Runs the checks in order and stops at the first exception; the catch logs it and
        /// rethrows with a bare throw so the original stack trace reaches the caller, and no later
        /// check runs after a failure.
        /// </summary>
        public static void RunTests()
        {
            Serilog.Log.Information("=== STARTING ADAPTIVE WARNING TESTS ===");
            
            try
            {
                TestFocusNegativeService();
                TestAppFocusEvaluator();
                TestPatternMatching();
                TestErrorHandling();
                
                Serilog.Log.Information("=== ALL ADAPTIVE WARNING TESTS PASSED ===");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "=== ADAPTIVE WARNING TESTS FAILED ===");
                throw;
            }
        }

        private static void TestFocusNegativeService()
        {
            Serilog.Log.Information("Testing FocusNegativeService...");

            var service = new FocusNegativeService();

            // Test empty patterns
            service.UpdatePatterns(null);
            // Both a null list and an empty list must leave zero patterns, so UpdatePatterns is
            // expected to accept a missing list without throwing.
            if (service.PatternCount != 0)
                throw new Exception("Expected 0 patterns after null update");

            service.UpdatePatterns(new List<string[]>());
            if (service.PatternCount != 0)
                throw new Exception("Expected 0 patterns after empty update");

            // Test with sample patterns
            var patterns = new List<string[]>
            {
                new[] { @"^com\.facebook\.katana$", ".*" },
                new[] { @"^com.instagram.android$", ".*" },
                new[] { @"^chrome\.exe$", @"^(Instagram|Facebook|Twitter).*$" }
            };

            // Each entry is a pair: a regex for the source, such as a process or package name, and
            // a regex for the subtype, such as a window title; all three pairs here must be
            // counted.
            service.UpdatePatterns(patterns);
            if (service.PatternCount != 3)
                throw new Exception($"Expected 3 patterns, got {service.PatternCount}");

            // Test pattern matching
            if (!service.IsAppFocusNegative("com.facebook.katana", "Facebook"))
                throw new Exception("Facebook pattern should match");

            if (!service.IsAppFocusNegative("com.instagram.android", "Instagram"))
                throw new Exception("Instagram pattern should match");

            // Worked case: chrome.exe fits the third source pattern, and the title starts with
            // "Instagram", which satisfies a subtype pattern that anchors only the start and then
            // allows any text.
            if (!service.IsAppFocusNegative("chrome.exe", "Instagram - Google Chrome"))
                throw new Exception("Chrome Instagram pattern should match");

            // notepad.exe fits no source pattern, so no pair applies and the result must be false.
            if (service.IsAppFocusNegative("notepad.exe", "Untitled - Notepad"))
                throw new Exception("Notepad should not match any pattern");

            Serilog.Log.Information("FocusNegativeService tests passed");
        }

        private static void TestAppFocusEvaluator()
        {
            Serilog.Log.Information("Testing AppFocusEvaluator...");

            var focusService = new FocusNegativeService();
            // The evaluator wraps focusService, and patterns are loaded into that same instance
            // only after construction, so the evaluator is expected to use the service's current
            // patterns when it evaluates.
            var evaluator = new AppFocusEvaluator(focusService);

            var statusChanged = false;
            var lastStatus = false;

            // The handler records whether the event fired and the last status it carried; the
            // checks below read both captured locals.
            evaluator.OnFocusStatusChanged += (isFocusNegative) =>
            {
                statusChanged = true;
                lastStatus = isFocusNegative;
            };

            // Update patterns
            var patterns = new List<string[]>
            {
                new[] { @"^chrome\.exe$", @"^Facebook.*$" }
            };

            focusService.UpdatePatterns(patterns);

            // Test with non-matching app
            evaluator.EvaluateApp("notepad.exe", "Untitled - Notepad");
            // This passes if the event never fired or fired with false, so it only forbids a
            // reported negative status for Notepad.
            if (statusChanged && lastStatus)
                throw new Exception("Notepad should not trigger focus negative status");

            // Test with matching app
            statusChanged = false;
            // The flag was cleared just above, so only an event raised by this call can satisfy
            // the next check.
            evaluator.EvaluateApp("chrome.exe", "Facebook - Google Chrome");
            if (!statusChanged || !lastStatus)
                throw new Exception("Chrome with Facebook should trigger focus negative status");

            // Test force re-evaluation
            statusChanged = false; // Reset to test force evaluation
            // lastStatus is still true from the Chrome case and only statusChanged was reset, so
            // this passes only if ForceReevaluation raises the event again with a true status.
            evaluator.ForceReevaluation();
            if (!statusChanged || !lastStatus)
                throw new Exception("Force re-evaluation should trigger status change");

            Serilog.Log.Information("AppFocusEvaluator tests passed");
        }

        private static void TestPatternMatching()
        {
            Serilog.Log.Information("Testing pattern matching with real-world examples...");

            var service = new FocusNegativeService();

            // Real-world patterns from the specification
            var patterns = new List<string[]>
            {
                // Mobile apps
                new[] { @"^com\.facebook\.katana$", ".*" },
                new[] { @"^com.instagram.android$", ".*" },
                new[] { @"^com.zhiliaoapp.musically$", ".*" },
                new[] { @"^com\.twitter\.android$", @"^Twitter$" },
                new[] { @"^com\.snapchat\.android$", @"^Snapchat$" },
                new[] { @"^com\.google\.android\.youtube$", @"^YouTube$" },
                
                // Browser-based services (desktop)
                new[] { @"^(chrome\.exe|brave\.exe|msedge\.exe)$", @"^(Instagram|Facebook|Twitter|TikTok|LinkedIn|Snapchat|Pinterest|.*\/\s*X.*)$" },
                
                // WhatsApp Desktop PWA
                new[] { @"^applicationframehost$", @"^WhatsApp$" }
            };

            // The table below expects a case to count only when its source and its subtype both
            // fit the same pair.
            service.UpdatePatterns(patterns);

            // Test mobile app detection
            var testCases = new[]
            {
                new { source = "com.facebook.katana", subtype = "Facebook", expected = true },
                new { source = "com.instagram.android", subtype = "Instagram", expected = true },
                new { source = "com.twitter.android", subtype = "Twitter", expected = true },
                new { source = "com.twitter.android", subtype = "Settings", expected = false }, // Should not match
                
                // Browser detection
                new { source = "chrome.exe", subtype = "Facebook - Google Chrome", expected = true },
                new { source = "chrome.exe", subtype = "GitHub - Google Chrome", expected = false },
                
                // WhatsApp PWA
                new { source = "applicationframehost", subtype = "WhatsApp", expected = true },
                
                // Non-matching cases
                new { source = "notepad.exe", subtype = "Untitled - Notepad", expected = false },
                new { source = "code.exe", subtype = "Visual Studio Code", expected = false }
            };

            // For example, com.twitter.android with subtype "Settings" fits the Twitter source
            // pattern but not its subtype pattern ^Twitter$, so false is expected; the loop throws
            // on the first case whose result differs, naming source, subtype, expected and actual
            // values.
            foreach (var testCase in testCases)
            {
                var result = service.IsAppFocusNegative(testCase.source, testCase.subtype);
                if (result != testCase.expected)
                    throw new Exception($"Pattern matching failed for {testCase.source} - {testCase.subtype}. Expected: {testCase.expected}, Got: {result}");
            }

            Serilog.Log.Information("Pattern matching tests passed");
        }

        private static void TestErrorHandling()
        {
            Serilog.Log.Information("Testing error handling...");

            var service = new FocusNegativeService();

            // Test invalid regex patterns
            var invalidPatterns = new List<string[]>
            {
                new[] { "[invalid regex", ".*" }, // Invalid source pattern
                new[] { "valid", "[invalid" },     // Invalid subtype pattern
                new[] { "valid", "valid" },        // Valid pattern
                null,                              // null array
                new[] { "only_one_element" },     // Wrong array size
                new string[0]                      // Empty array
            };

            // Of the six entries, only { "valid", "valid" } has two elements that both compile as
            // regexes. The bracket entries fail to compile, and the null, one-element and empty
            // arrays have the wrong shape. The count check below expects all five to be skipped
            // without UpdatePatterns throwing.
            service.UpdatePatterns(invalidPatterns);

            // Should have 1 valid pattern (the "valid", "valid" one)
            if (service.ValidPatternCount != 1)
                throw new Exception($"Expected 1 valid pattern, got {service.ValidPatternCount}");

            // Test null/empty input handling
            if (service.IsAppFocusNegative(null, "test"))
                throw new Exception("Null source should return false");

            // Like the null-source call above, a null or empty source or subtype must give false
            // rather than throw, while one valid pattern is loaded.
            if (service.IsAppFocusNegative("test", null))
                throw new Exception("Null subtype should return false");

            if (service.IsAppFocusNegative("", "test"))
                throw new Exception("Empty source should return false");

            if (service.IsAppFocusNegative("test", ""))
                throw new Exception("Empty subtype should return false");

            Serilog.Log.Information("Error handling tests passed");
        }
    }
}
