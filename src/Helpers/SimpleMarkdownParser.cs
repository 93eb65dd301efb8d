/*
 * Turns coach-advice text into WPF inlines. The text is split into lines on "\n" after "\r\n" is
 * normalized, and the lines are joined by LineBreaks. A leading bullet marker becomes a bold "• "
 * in the bullet colour. Each Token match becomes a bold run, an italic run or a hyperlink, with
 * plain runs for the text between matches. Clicking a link opens it in the default browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace lannotix.client.windows.Helpers
{
    /// <summary>
    /// The little markdown coach advice uses: **bold**, *italic*, [text](url) links and "- " / "* " bullets.
    /// </summary>
    public static class SimpleMarkdownParser
    {
        /// <summary>
        /// "**" is tried before "*", so "**Rest** now" gives a bold "Rest" and a plain " now"
        /// rather than an italic "*Rest". The lazy groups end at the first closing marker. Links
        /// need an http or https target, which ends at whitespace or ")".
        /// </summary>
        private static readonly Regex Token = new(@"\*\*(.+?)\*\*|\*(.+?)\*|\[(.+?)\]\((https?://[^\s)]+)\)");
        /// <summary>
        /// The marker must be followed by whitespace, so "*italic*" at the start of a line is not a
        /// bullet. Indentation before the marker is allowed.
        /// </summary>
        private static readonly Regex Bullet = new(@"^\s*[-*•]\s+");

        public static List<Inline> Parse(string text, Brush linkColor, Brush bulletColor, double fontSize)
        {
            var inlines = new List<Inline>();
            // Null or empty text gives one empty line, which produces no inlines and an empty
            // list.
            var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) inlines.Add(new LineBreak());
                var line = lines[i];
                var bullet = Bullet.Match(line);
                if (bullet.Success)
                {
                    inlines.Add(new Run("• ") { Foreground = bulletColor, FontWeight = FontWeights.Bold, FontSize = fontSize });
                    // The marker is removed before token matching, so "- **Sleep**" gives the
                    // bullet and then a bold "Sleep".
                    line = line.Substring(bullet.Length);
                }

                int pos = 0;
                foreach (Match m in Token.Matches(line))
                {
                    if (m.Index > pos) inlines.Add(new Run(line.Substring(pos, m.Index - pos)) { FontSize = fontSize });
                    if (m.Groups[1].Success)
                        inlines.Add(new Run(m.Groups[1].Value) { FontWeight = FontWeights.Bold, FontSize = fontSize });
                    else if (m.Groups[2].Success)
                        inlines.Add(new Run(m.Groups[2].Value) { FontStyle = FontStyles.Italic, FontSize = fontSize });
                    else
                        inlines.Add(CreateLink(m.Groups[3].Value, m.Groups[4].Value, linkColor, fontSize));
                    // Text that matches no token, such as a lone "*", stays in the plain runs.
                    pos = m.Index + m.Length;
                }
                if (pos < line.Length) inlines.Add(new Run(line.Substring(pos)) { FontSize = fontSize });
            }
            return inlines;
        }

        private static Inline CreateLink(string text, string url, Brush linkColor, double fontSize)
        {
            // The Token pattern guarantees an absolute http or https address, so this Uri
            // constructor gets a well-formed absolute URI.
            var link = new Hyperlink(new Run(text)) { NavigateUri = new Uri(url), Foreground = linkColor, FontSize = fontSize };
            link.RequestNavigate += (s, e) =>
            {
                // UseShellExecute is needed to hand a URL to the default browser. Handled stops
                // any further navigation.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            };
            return link;
        }
    }
}
