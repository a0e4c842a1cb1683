/*
 * Filters community structure entries against a free-text query, and picks one term from the same
 * query for a remote search. The query is split into tokens on whitespace, with double quotes
 * grouping words, and each token becomes a typed term: a score bound, a field:value pair, or plain
 * text that matches id, name or author. Apply keeps an entry only if it matches every term, so
 * terms combine with AND, and an empty query keeps every non-null entry. TryGetRemoteSearchTerm
 * reuses the same parsing but returns only the first usable name, author or plain term.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Custom_Structures
{
    internal static class CommunityStructureCatalogFilter
    {
        /// <summary>
        /// Keeps the input order of entries, skips null entries, and returns an empty list when
        /// entries is null; isEnabled may be null, in which case only installed entries count as
        /// enabled for enabled: terms.
        /// </summary>
        public static List<CommunityStructureEntry> Apply(
            IEnumerable<CommunityStructureEntry> entries,
            string query,
            Func<CommunityStructureEntry, bool> isEnabled)
        {
            // Parsed once here and reused for every entry, so the per-entry work is only matching.
            List<SearchTerm> terms = ParseTerms(query);
            List<CommunityStructureEntry> result = new List<CommunityStructureEntry>();
            if (entries == null)
                return result;

            foreach (CommunityStructureEntry entry in entries)
            {
                if (entry == null)
                    continue;

                if (MatchesAll(entry, terms, isEnabled))
                    result.Add(entry);
            }

            return result;
        }

        /// <summary>
        /// Terms shorter than this are never sent to the remote search, whatever their field.
        /// </summary>
        private const int RemoteSearchMinTermLength = 3;
        private const string RemoteSearchFieldName = "name";
        private const string RemoteSearchFieldAuthor = "author";

        /// <summary>
        /// Walks the terms in query order and returns the first Name, Author or Any term with at
        /// least three characters; id, score, installed and enabled terms are passed over. For
        /// example, `id:abc by:jo dragon` skips id:abc (Id field) and by:jo (too short), then
        /// returns field "name", term "dragon", fieldWasExplicit false. If nothing qualifies, it
        /// returns false with field and term null.
        /// </summary>
        public static bool TryGetRemoteSearchTerm(string query, out string field, out string term, out bool fieldWasExplicit)
        {
            field = null;
            term = null;
            fieldWasExplicit = false;

            foreach (SearchTerm parsedTerm in ParseTerms(query))
            {
                // Score, installed and enabled terms carry an empty Value, so they also fail the
                // length check below.
                string value = parsedTerm.Value ?? string.Empty;
                if (value.Length < RemoteSearchMinTermLength)
                    continue;

                switch (parsedTerm.Field)
                {
                    case SearchField.Name:
                        field = RemoteSearchFieldName;
                        term = value;
                        fieldWasExplicit = true;
                        return true;

                    case SearchField.Author:
                        field = RemoteSearchFieldAuthor;
                        term = value;
                        fieldWasExplicit = true;
                        return true;

                    case SearchField.Any:
                        field = RemoteSearchFieldName;
                        term = value;
                        fieldWasExplicit = false;
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each token is tried as a score bound first, then as field:value, and otherwise kept
        /// whole as an Any term. So `installed:maybe` is not a valid bool and becomes a plain text
        /// search for "installed:maybe", and `:abc` or `name:` are also plain text because the
        /// colon sits at an edge.
        /// </summary>
        private static List<SearchTerm> ParseTerms(string query)
        {
            List<SearchTerm> terms = new List<SearchTerm>();
            foreach (string rawToken in Tokenize(query))
            {
                string token = (rawToken ?? string.Empty).Trim();
                if (token.Length == 0)
                    continue;

                SearchTerm parsedNumberTerm;
                // A bound must be one token: `score>= 10` splits into "score>=" (no number, so
                // plain text) and "10" (plain text), while `score>=10` yields a ScoreAtLeast 10
                // term.
                if (TryParseNumberTerm(token, "score>=", SearchField.ScoreAtLeast, out parsedNumberTerm) ||
                    TryParseNumberTerm(token, "score<=", SearchField.ScoreAtMost, out parsedNumberTerm))
                {
                    terms.Add(parsedNumberTerm);
                    continue;
                }

                int colon = token.IndexOf(':');
                // Splits at the first colon only, so `id:a:b` gives field "id" and value "a:b".
                if (colon > 0 && colon < token.Length - 1)
                {
                    string field = token.Substring(0, colon).Trim();
                    string value = token.Substring(colon + 1).Trim();
                    SearchTerm parsedTerm;
                    if (TryParseFieldTerm(field, value, out parsedTerm))
                    {
                        terms.Add(parsedTerm);
                        continue;
                    }
                }

                terms.Add(new SearchTerm(SearchField.Any, token));
            }

            return terms;
        }

        /// <summary>
        /// Field names are compared case-insensitively, and "by" is an alias for author. installed:
        /// and enabled: are accepted only when the value parses as a bool; a false return makes the
        /// caller keep the whole token as plain text.
        /// </summary>
        private static bool TryParseFieldTerm(string field, string value, out SearchTerm term)
        {
            term = default(SearchTerm);

            if (string.Equals(field, RemoteSearchFieldName, StringComparison.OrdinalIgnoreCase))
            {
                term = new SearchTerm(SearchField.Name, value);
                return true;
            }

            if (string.Equals(field, RemoteSearchFieldAuthor, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(field, "by", StringComparison.OrdinalIgnoreCase))
            {
                term = new SearchTerm(SearchField.Author, value);
                return true;
            }

            if (string.Equals(field, "id", StringComparison.OrdinalIgnoreCase))
            {
                term = new SearchTerm(SearchField.Id, value);
                return true;
            }

            bool parsedBool;
            if (string.Equals(field, "installed", StringComparison.OrdinalIgnoreCase) &&
                TryParseBool(value, out parsedBool))
            {
                term = new SearchTerm(SearchField.Installed, parsedBool);
                return true;
            }

            if (string.Equals(field, "enabled", StringComparison.OrdinalIgnoreCase) &&
                TryParseBool(value, out parsedBool))
            {
                term = new SearchTerm(SearchField.Enabled, parsedBool);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The prefix match ignores case and the rest must be an invariant-culture integer, sign
        /// allowed, so `SCORE&lt;=-2` gives ScoreAtMost -2 while `score&gt;=abc` returns false.
        /// </summary>
        private static bool TryParseNumberTerm(string token, string prefix, SearchField field, out SearchTerm term)
        {
            term = default(SearchTerm);
            if (!token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;

            int number;
            if (!int.TryParse(token.Substring(prefix.Length).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return false;

            term = new SearchTerm(field, number);
            return true;
        }

        /// <summary>
        /// A double quote toggles quoting and is itself dropped, so `"big tower"` yields the single
        /// token `big tower`. An unmatched quote keeps the rest of the query, spaces included, as
        /// one token, and `""` alone yields nothing.
        /// </summary>
        private static IEnumerable<string> Tokenize(string query)
        {
            string text = query ?? string.Empty;
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '"')
                {
                    quoted = !quoted;
                    continue;
                }

                if (char.IsWhiteSpace(ch) && !quoted)
                {
                    if (current.Length > 0)
                    {
                        yield return current.ToString();
                        // Clears the builder so the next token starts empty.
                        current.Length = 0;
                    }

                    continue;
                }

                current.Append(ch);
            }

            if (current.Length > 0)
                yield return current.ToString();
        }

        /// <summary>
        /// Accepts the words true and false in any case plus 1/0 and yes/no; anything else returns
        /// false with parsed set to false.
        /// </summary>
        private static bool TryParseBool(string value, out bool parsed)
        {
            string text = (value ?? string.Empty).Trim();
            if (bool.TryParse(text, out parsed))
                return true;

            if (text == "1" || string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase))
            {
                parsed = true;
                return true;
            }

            if (text == "0" || string.Equals(text, "no", StringComparison.OrdinalIgnoreCase))
            {
                parsed = false;
                return true;
            }

            parsed = false;
            return false;
        }

        /// <summary>
        /// An empty term list returns true, which is why an empty query keeps every entry; checking
        /// stops at the first term that fails.
        /// </summary>
        private static bool MatchesAll(
            CommunityStructureEntry entry,
            List<SearchTerm> terms,
            Func<CommunityStructureEntry, bool> isEnabled)
        {
            for (int i = 0; i < terms.Count; i++)
            {
                SearchTerm term = terms[i];
                if (!Matches(entry, term, isEnabled))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Text fields use case-insensitive substring matching, and an Any term matches if id, name
        /// or author contains it. For enabled:, installed entries always count as enabled, other
        /// entries ask the isEnabled callback, and a null callback means not enabled.
        /// </summary>
        private static bool Matches(
            CommunityStructureEntry entry,
            SearchTerm term,
            Func<CommunityStructureEntry, bool> isEnabled)
        {
            switch (term.Field)
            {
                case SearchField.Name:
                    return Contains(entry.Name, term.Value);

                case SearchField.Author:
                    return Contains(entry.Author, term.Value);

                case SearchField.Id:
                    return Contains(entry.Id, term.Value);

                case SearchField.ScoreAtLeast:
                    return entry.Score >= term.Number;

                case SearchField.ScoreAtMost:
                    return entry.Score <= term.Number;

                case SearchField.Installed:
                    return IsInstalledEntry(entry) == term.Flag;

                case SearchField.Enabled:
                    bool installedEntry = IsInstalledEntry(entry);
                    bool enabled = installedEntry || (isEnabled != null && isEnabled(entry));
                    return enabled == term.Flag;

                default:
                    return Contains(entry.Id, term.Value) || Contains(entry.Name, term.Value) || Contains(entry.Author, term.Value);
            }
        }

        /// <summary>
        /// An entry counts as installed only when its Author is exactly "Installed", ignoring case.
        /// </summary>
        private static bool IsInstalledEntry(CommunityStructureEntry entry)
        {
            return string.Equals(entry != null ? entry.Author : null, "Installed", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null source and value are treated as empty, and an empty value matches every source
        /// because IndexOf of an empty string returns 0.
        /// </summary>
        private static bool Contains(string source, string value)
        {
            return (source ?? string.Empty).IndexOf(value ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Which of Value, Number or Flag carries meaning depends on the constructor used; the
        /// others keep their defaults, and Value is never null after construction.
        /// </summary>
        private struct SearchTerm
        {
            public readonly SearchField Field;
            public readonly string Value;
            public readonly int Number;
            public readonly bool Flag;

            public SearchTerm(SearchField field, string value)
            {
                Field = field;
                Value = value ?? string.Empty;
                Number = 0;
                Flag = false;
            }

            public SearchTerm(SearchField field, int number)
            {
                Field = field;
                Value = string.Empty;
                Number = number;
                Flag = false;
            }

            public SearchTerm(SearchField field, bool flag)
            {
                Field = field;
                Value = string.Empty;
                Number = 0;
                Flag = flag;
            }
        }

        private enum SearchField
        {
            Any,
            Name,
            Author,
            Id,
            ScoreAtLeast,
            ScoreAtMost,
            Installed,
            Enabled
        }
    }
}
