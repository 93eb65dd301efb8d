using lannotix.client.windows.Services;
using Xunit;

namespace lannotix.client.windows.Tests
{
    public class FocusNegativeServiceTests
    {
        [Fact]
        public void AnAppIsFocusNegativeOnlyWhenSourceAndSubtypeBothMatch()
        {
            var service = new FocusNegativeService();
            service.UpdatePatterns(new List<string[]>
            {
                new[] { @"^com\.twitter\.android$", @"^Twitter$" },
                new[] { @"^(chrome\.exe|brave\.exe|msedge\.exe)$", @"^(Instagram|Facebook|Twitter|TikTok|LinkedIn|Snapchat|Pinterest|.*\/\s*X.*)$" },
                new[] { "[invalid regex", ".*" }
            });

            Assert.Equal(2, service.ValidPatternCount);
            Assert.True(service.IsAppFocusNegative("com.twitter.android", "Twitter"));
            Assert.False(service.IsAppFocusNegative("com.twitter.android", "Settings"));
            Assert.True(service.IsAppFocusNegative("chrome.exe", "Facebook"));
            Assert.False(service.IsAppFocusNegative("chrome.exe", "GitHub - Google Chrome"));
            Assert.False(service.IsAppFocusNegative("notepad.exe", "Untitled - Notepad"));
        }
    }
}
