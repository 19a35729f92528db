/*
 * Replaces every occurrence of known source strings in a text with their mapped translations in
 * one regex pass. The constructor drops entries with a null or empty key or value and builds one
 * alternation pattern from the rest, and Translate looks each match up in that same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TabsTeamfightTactics.Next
{
    public sealed class TextTranslator
    {
        private readonly Dictionary<string, string> entries;
        private readonly Regex pattern;

        public TextTranslator(IDictionary<string, string> values)
        {
            entries = values.Where(p => !string.IsNullOrEmpty(p.Key) && !string.IsNullOrEmpty(p.Value))
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            if (entries.Count > 0)
            {
                // Longer keys come first because alternation takes the first branch that matches:
                // with keys "ab" and "abc", the text "abcd" matches "abc". The ordinal tie-break
                // keeps the pattern order fixed.
                var keys = entries.Keys.OrderByDescending(k => k.Length).ThenBy(k => k, StringComparer.Ordinal);
                pattern = new Regex(string.Join("|", keys.Select(Regex.Escape)), RegexOptions.CultureInvariant | RegexOptions.Compiled);
            }
        }

        public string Translate(string text)
        {
            // A null text returns an empty string, and an empty text is returned as it is.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // The pattern is null only when no entry survived filtering. Each match is literally
            // one of the keys, so the lookup finds it.
            return pattern == null ? text : pattern.Replace(text, m => entries[m.Value]);
        }
    }
}
