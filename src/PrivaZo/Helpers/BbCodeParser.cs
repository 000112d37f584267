/*
 * Builds one WPF paragraph from BBCode by walking the tag matches in order. Text between tags goes
 * into the innermost open span, an opening tag pushes a new span onto a stack, and a matching
 * closing tag pops it. Open decides which span a tag becomes, or refuses it, and AddText turns
 * newlines into LineBreak elements.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace PrivaZo.Helpers
{
    /// <summary>
    /// Turns the news' BBCode into a FlowDocument: [b], [i], [u], [color=...], [size=...],
    /// [url] / [url=...] and line breaks. Unknown or unmatched tags stay as text.
    /// </summary>
    public static class BbCodeParser
    {
        /// <summary>
        /// Group 1 is the slash of a closing tag, group 2 the tag name and group 3 the optional
        /// value after '='. A value stops at the first ']', so [color=#FF0000] matches as a whole.
        /// </summary>
        private static readonly Regex Tag = new Regex(@"\[(/?)(b|i|u|color|size|url)(?:=([^\]]+))?\]", RegexOptions.IgnoreCase);

        public static FlowDocument Parse(string bbcode, double fontSize)
        {
            var paragraph = new Paragraph();
            var open = new System.Collections.Generic.Stack<Tuple<string, Span>>();
            // Inlines go into the span on top of the stack, or into the paragraph when nothing is
            // open; this is how nesting is rebuilt.
            InlineCollection Target() => open.Count > 0 ? open.Peek().Item2.Inlines : paragraph.Inlines;

            // Windows line endings become single '\n', so AddText inserts one LineBreak per line
            // break and leaves no '\r' in the runs.
            var text = (bbcode ?? "").Replace("\r\n", "\n");
            var position = 0;
            foreach (Match match in Tag.Matches(text))
            {
                AddText(Target(), text.Substring(position, match.Index - position));
                position = match.Index + match.Length;
                var name = match.Groups[2].Value.ToLowerInvariant();
                if (match.Groups[1].Value == "/")
                {
                    // A closing tag pops only when it closes the innermost open tag: in
                    // "[b][i]x[/b]" the "[/b]" stays as text inside the italic span. Tags still
                    // open at the end just hold the rest of the text.
                    if (open.Count > 0 && open.Peek().Item1 == name)
                        open.Pop();
                    else
                        AddText(Target(), match.Value);
                    continue;
                }

                // position already points past the tag, so the url case can read its own link text
                // from there.
                var span = Open(name, match.Groups[3].Success ? match.Groups[3].Value.Trim() : null, text, position);
                if (span == null)
                {
                    AddText(Target(), match.Value);
                    continue;
                }
                Target().Add(span);
                open.Push(Tuple.Create(name, span));
            }
            AddText(Target(), text.Substring(position));

            return new FlowDocument(paragraph) { FontSize = fontSize, PagePadding = new Thickness(0) };
        }

        private static Span? Open(string name, string? value, string text, int contentStart)
        {
            switch (name)
            {
                case "b": return new Bold();
                case "i": return new Italic();
                case "u": return new Underline();
                case "color":
                    // A colour that the converter rejects with FormatException makes Open return
                    // null, and the tag stays as plain text.
                    try { return new Span { Foreground = (Brush)new BrushConverter().ConvertFromString(value ?? "")! }; }
                    catch (FormatException) { return null; }
                case "size":
                    // The size must parse with the invariant culture and be positive: [size=14.5]
                    // works, while [size=0] or [size=big] stays as text.
                    return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var size) && size > 0
                        ? new Span { FontSize = size }
                        : null;
                default:
                    // [url]address[/url] links its own text.
                    var end = text.IndexOf("[/url]", contentStart, StringComparison.OrdinalIgnoreCase);
                    var address = value ?? (end >= 0 ? text.Substring(contentStart, end - contentStart).Trim() : "");
                    // Only absolute http and https addresses become links; anything else returns
                    // null and the tag stays as text.
                    if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                        return null;
                    var link = new Hyperlink { NavigateUri = uri };
                    // UseShellExecute hands the address to the system, which opens it in the
                    // default browser.
                    link.RequestNavigate += (s, e) => Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                    return link;
            }
        }

        private static void AddText(InlineCollection target, string text)
        {
            var lines = text.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                    target.Add(new LineBreak());
                // Empty pieces add no Run: "a\n\nb" splits into "a", "", "b" and gives Run a,
                // LineBreak, LineBreak, Run b.
                if (lines[i].Length > 0)
                    target.Add(new Run(lines[i]));
            }
        }
    }
}
