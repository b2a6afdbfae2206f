using System;

namespace CraftSearch {
    /// <summary>
    /// Plain term search: a query is split into terms at white space, and a text matches when every
    /// term occurs in it, ignoring case. There is no other syntax.
    /// </summary>
    public static class SearchText {
        /// <summary>
        /// Null, empty or blank text gives a query without terms, which matches everything.
        /// </summary>
        public static SearchQuery Parse(string query) {
            if (string.IsNullOrWhiteSpace(query)) {
                return SearchQuery.Empty;
            }

            return new SearchQuery(query.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }

        public static bool Matches(string text, string other, string query) {
            return Matches(text, other, Parse(query));
        }

        /// <summary>
        /// True when each term occurs, ignoring case, in text or in other. Either may be null. A
        /// null query matches everything.
        /// </summary>
        public static bool Matches(string text, string other, SearchQuery query) {
            if (query == null) {
                return true;
            }

            for (int index = 0; index < query.Count; index++) {
                string term = query[index];
                if (!Contains(text, term) && !Contains(other, term)) {
                    return false;
                }
            }

            return true;
        }

        private static bool Contains(string text, string term) {
            return text != null && text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// An immutable parsed query: the terms in the order they were typed.
    /// </summary>
    public sealed class SearchQuery {
        internal static readonly SearchQuery Empty = new SearchQuery(new string[0]);
        private readonly string[] terms;

        internal SearchQuery(string[] terms) {
            this.terms = terms;
        }

        internal int Count => this.terms.Length;
        internal string this[int index] => this.terms[index];
    }
}
