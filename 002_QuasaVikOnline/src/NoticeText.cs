using System.Text;

namespace QuasaVik.Online
{
    /// <summary>
    /// The shared notice renderer: every visible surface an operator's text reaches presents
    /// the SAME text. Visible characters are preserved exactly (punctuation and meaningful
    /// non-Latin script), while characters that are invisible by design - C0/C1 controls,
    /// BiDi controls, zero-width formatting marks, line/paragraph separators, the byte-order
    /// mark, and unpaired surrogates - are removed rather than escaped. Whitespace runs
    /// collapse to one space; a text that still exceeds the cap after cleaning ends in a real
    /// ellipsis. The cap is exactly <see cref="MaxChars"/>; display logic reserves the one
    /// slot the ellipsis is worth.
    /// </summary>
    public static class NoticeText
    {
        public const int MaxChars = 280;
        public const string Ellipsis = "…";

        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Text that is already clean is returned as the same instance, skipping the builder.
            if (IsClean(text)) return text;

            var sb = new StringBuilder(text.Length);
            int length = 0;
            bool pendingSpace = false;
            bool truncated = false;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                bool pair = char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]);
                // A high surrogate that starts a valid pair is never treated as removed, even
                // though IsRemoved matches every surrogate.
                if (!pair && (IsRemoved(c) || char.IsWhiteSpace(c)))
                {
                    // Whitespace and the control characters that unicode classifies as
                    // whitespace collapse to ONE plain space; the removed formatting marks
                    // join the run without breaking it ("a\u200Bb c" is "ab c").
                    if (char.IsWhiteSpace(c) && sb.Length > 0) pendingSpace = true;
                    continue;
                }
                if (pendingSpace)
                {
                    // A space is added only if a visible character can still follow it without
                    // using the ellipsis slot; otherwise the text is truncated here.
                    if (length + 1 >= MaxChars)
                    {
                        truncated = true;
                        break;
                    }
                    sb.Append(' ');
                    length++;
                    pendingSpace = false;
                }
                // One slot is reserved for the ellipsis the moment anything visible remains.
                if (length >= MaxChars - 1 && (length >= MaxChars || HasMore(text, i + (pair ? 2 : 1))))
                {
                    truncated = true;
                    break;
                }
                // A surrogate pair is one grapheme to the user: keep it whole or drop it whole.
                sb.Append(c);
                if (pair) sb.Append(text[++i]);
                length++;
            }

            if (truncated)
            {
                while (sb.Length > 0 && sb[sb.Length - 1] == ' ') sb.Length--;
                sb.Append(Ellipsis);
            }
            return sb.ToString();
        }

        /// <summary>
        /// True when the text is already exactly what <see cref="Clean"/> would produce: no
        /// control/formatting characters, unpaired surrogates, repeated spaces, collapsible
        /// whitespace, or edge spacing, and within the cap. A hit skips the per-character
        /// builder.
        /// </summary>
        static bool IsClean(string text)
        {
            // Looking at text[0] is safe because Clean already returned for an empty string.
            if (char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[text.Length - 1])) return false;
            int length = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsHighSurrogate(c))
                {
                    if (i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1])) return false;
                    i++;
                }
                else if (IsRemoved(c) || (char.IsWhiteSpace(c) && (c != ' ' || text[i - 1] == ' ')))
                {
                    return false;
                }
                // A surrogate pair counts as one unit here, matching how Clean counts against the
                // cap.
                if (++length > MaxChars) return false;
            }
            return true;
        }

        /// <summary>True when visible content - not formatting noise - remains past index i.</summary>
        static bool HasMore(string text, int i)
        {
            for (int j = i; j < text.Length; j++)
            {
                char c = text[j];
                // Only a complete surrogate pair counts as visible; a lone surrogate is removed
                // noise.
                if ((char.IsHighSurrogate(c) && j + 1 < text.Length && char.IsLowSurrogate(text[j + 1]))
                    || !IsRemoved(c) && !char.IsWhiteSpace(c)) return true;
            }
            return false;
        }

        /// <summary>Invisible by design: dropped outright, never escaped or replaced.</summary>
        static bool IsRemoved(char c)
        {
            return (c >= 0x00 && c <= 0x1F) || (c >= 0x7F && c <= 0x9F)   // C0/C1 controls
                || (c >= 0x200B && c <= 0x200F)                           // ZWSP/ZWNJ/ZWJ/LRM/RLM
                || (c >= 0x2028 && c <= 0x202E)                           // line/paragraph seps + BiDi embeddings
                || (c >= 0x2066 && c <= 0x2069)                           // BiDi isolates
                || c == 0xFEFF                                            // BOM / zero-width no-break space
                || char.IsSurrogate(c);                                   // unpaired surrogates
        }
    }
}
