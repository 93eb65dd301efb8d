/*
 * Hands out one frozen SolidColorBrush per colour, created on first request and shared after that.
 * The string overload first parses a value such as "#66BB6A" with ColorConverter, which throws on
 * text it cannot parse.
 */
using System.Collections.Concurrent;
using System.Windows.Media;

namespace lannotix.client.windows.Helpers
{
    /// <summary>Frozen solid brushes, one per colour, shared by every card.</summary>
    public static class BrushCache
    {
        private static readonly ConcurrentDictionary<Color, SolidColorBrush> _brushes = new();

        public static SolidColorBrush Get(string hex) => Get((Color)ColorConverter.ConvertFromString(hex));

        public static SolidColorBrush Get(Color color)
        {
            return _brushes.GetOrAdd(color, c =>
            {
                var brush = new SolidColorBrush(c);
                brush.Freeze();
                return brush;
            });
        }
    }
}
