using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;

namespace BellaLor
{
    /// <summary>
    /// User-facing help text lookup. Sentences live in the generated Strings resource class;
    /// when a culture has no usable entry, the caller's fallback literal is returned instead.
    /// </summary>
    public static class Localised
    {
        // Balanced delimiter pairs stripped from the end of a sentence by
        // WithoutTrailingParenthetical, which walks back to the matching opener by depth.
        private const string Openers = "(（";
        /// <summary>
        /// Each closer pairs with the opener at the same index, but the scan only counts depth, so
        /// a mixed pair like "(…）" is treated as balanced.
        /// </summary>
        private const string Closers = ")）";

        /// <summary>
        /// Look up the user-facing sentence for a Strings key under the current UI culture,
        /// falling back to <paramref name="fallback"/> when the key is empty, the resources
        /// aren't available, or the entry is missing or empty.
        /// </summary>
        /// <remarks>
        /// If <paramref name="args"/> is non-empty, the items are substituted in order via
        /// string.Format using the current culture. With no arguments, an entry that still
        /// holds a "{0" placeholder falls back too, rather than showing the raw token.
        /// </remarks>
        public static string Text(string key, IReadOnlyList<string>? args, string fallback)
        {
            if (string.IsNullOrEmpty(key))
            {
                return fallback;
            }

            string? raw;
            try
            {
                // A missing key comes back as null and is handled below; only resource-loading
                // failures are caught here.
                raw = Strings.ResourceManager.GetString(key, CultureInfo.CurrentUICulture);
            }
            catch (MissingManifestResourceException)
            {
                return fallback;
            }
            catch (InvalidOperationException)
            {
                return fallback;
            }

            if (string.IsNullOrEmpty(raw))
            {
                return fallback;
            }

            // An unsubstituted placeholder with nothing to substitute - fall back.
            if ((args == null || args.Count == 0) && raw.Contains("{0", StringComparison.Ordinal))
            {
                return fallback;
            }

            if (args == null || args.Count == 0)
            {
                return raw;
            }

            try
            {
                // A format string that asks for more items than were passed, say "{1}" with one
                // argument, throws FormatException here and takes the fallback.
                return string.Format(CultureInfo.CurrentCulture, raw, System.Linq.Enumerable.ToArray(args));
            }
            catch (FormatException)
            {
                // A substitution mismatch; fall back rather than crash the help command.
                return fallback;
            }
        }

        /// <summary>
        /// Remove a trailing "(…)" / "（…）" group from a user-facing sentence, cutting off
        /// just before its matching opener and trimming trailing whitespace. If the sentence
        /// doesn't end with a closing delimiter, the group starts at the very beginning, or
        /// the delimiters are unbalanced, the sentence is returned unchanged.
        /// </summary>
        public static string WithoutTrailingParenthetical(string sentence)
        {
            if (string.IsNullOrEmpty(sentence))
            {
                return sentence ?? "";
            }
            string trimmed = sentence.TrimEnd();
            if (trimmed.Length == 0 || Closers.IndexOf(trimmed[trimmed.Length - 1]) < 0)
            {
                // The untrimmed input is returned, keeping any trailing whitespace it had.
                return sentence; // doesn't end with a closing delimiter - leave it alone
            }
            int depth = 0;
            // Scans backwards from the final closer, counting closers up and openers down; the
            // first opener that brings depth back to zero pairs with that final closer. "a (b
            // (c))" cuts at index 2, giving "a".
            for (int i = trimmed.Length - 1; i >= 0; i--)
            {
                char c = trimmed[i];
                if (Closers.IndexOf(c) >= 0)
                {
                    depth++;
                }
                else if (Openers.IndexOf(c) >= 0)
                {
                    depth--;
                    if (depth == 0)
                    {
                        // Cutting at the very first character would leave an empty sentence, so
                        // the whole original is kept.
                        if (i == 0)
                        {
                            return sentence; // the opener is the very start - nothing left to say
                        }
                        // The cut uses the end-trimmed copy, so trailing whitespace after the
                        // group never comes back.
                        return trimmed.Substring(0, i).TrimEnd();
                    }
                }
            }
            return sentence; // unbalanced - leave it alone rather than guess
        }
    }
}
