/*
 * Adds string extensions that wrap framework checks and formatting, replace substrings under a
 * chosen comparison, test wildcard patterns and locate text with its line and column. IsMatch
 * searches with an explicit stack of text/pattern positions and a visited table instead of
 * recursion, using MatchChars for character equality. Passing an IndexOfWithLineInformation result
 * back as startAt resumes the search after it and continues its line count.
 */
using System;
using System.Text;
using Obrivan.Core.Resources;
using JetBrains.Annotations;

namespace Obrivan.Utils
{
    [PublicAPI]
    public static class StringExtensions
    {
        [StringFormatMethod("@this")]
        public static string FormatStr([NotNull] this string @this, [NotNull] params object[] args)
        {
            return string.Format(@this, args);
        }

        public static bool IsNullOrEmpty([CanBeNull] this string @this)
        {
            return string.IsNullOrEmpty(@this);
        }

        public static bool IsNullOrWhiteSpace([CanBeNull] this string @this)
        {
            return string.IsNullOrWhiteSpace(@this);
        }

        public static string Replace(
			[NotNull] this string @this,
			[NotNull] string toFind,
			[NotNull] string replaceWith,
			StringComparison comparison)
        {
	        @this = @this.AssertNotNull(
		        ErrorMessages.ArgumentCannotBeNull, 
		        new object[] { "@this" });

	        toFind = toFind.AssertNotNull(
				ErrorMessages.ArgumentCannotBeNull,
		        new object[] { "toFind" });

	        replaceWith = replaceWith.AssertNotNull(
				ErrorMessages.ArgumentCannotBeNull,
		        new object[] { "replaceWith" });


	        // An empty search string would match at every position, so the input is returned
	        // unchanged.
	        if (String.IsNullOrEmpty(toFind))
		        return @this;

	        // Scans left to right for non-overlapping matches, copying the text between them plus
	        // replaceWith; e.g. "aXbx" with "x"→"-" under OrdinalIgnoreCase copies "a", "-", "b",
	        // "-" to give "a-b-".
	        var builder = new StringBuilder(@this.Length);
	        var copyFrom = 0;
	        var index = @this.IndexOf(toFind, comparison);
	        while (index >= 0)
	        {
		        builder.Append(@this, copyFrom, index - copyFrom);
		        builder.Append(replaceWith);
		        copyFrom = index + toFind.Length;
		        index = @this.IndexOf(toFind, copyFrom, comparison);
	        }

	        builder.Append(@this, copyFrom, @this.Length - copyFrom);
	        return builder.ToString();
        }

        /// <summary>
        /// singleWildcard stands for exactly one character and multipleWildcard for any run,
        /// including none; the whole text must match, not just a prefix.
        /// </summary>
        public static bool IsMatch( [NotNull] this string @this, [NotNull] string pattern, bool caseInsensitive = true, char singleWildcard = '?', char multipleWildcard = '*')
        {
            pattern = pattern.AssertParameterNotNull("pattern");
            @this = @this.AssertParameterNotNull("@this");

            // terms and termsr form one stack of (text position, pattern position) pairs, sized
            // for every possible pair; matches marks pairs already pushed so no state is explored
            // twice.
            int[] terms = new int[(@this.Length+1)*(pattern.Length+1)];
            int[] termsr = new int[terms.Length];
            int top = -1;

            bool[,] matches = new bool[@this.Length + 1, pattern.Length + 1];

            int sPos = 0;
            int cPos = 0;
            // don't even enter the walker if the first pattern char isn't a wild card to speed things up
            while (sPos < @this.Length && 
                        cPos < pattern.Length && pattern[cPos] != multipleWildcard && 
                        (MatchChars(@this[sPos], pattern[cPos], caseInsensitive) || pattern[cPos] == singleWildcard))
            {
                sPos++;
                cPos++;
            }

            // A state is pushed only when the pattern is used up or sits on a multiple wildcard,
            // so an early literal mismatch leaves the stack empty and returns false.
            if (cPos == pattern.Length || pattern[cPos] == multipleWildcard)
            {
                matches[sPos, cPos] = true;
                terms[++top] = sPos;
                termsr[top] = cPos;
            }

            bool found = false;
            while (top >= 0 && !found)
            {
                sPos = terms[top];
                cPos = termsr[top--];
                // Both ends reached means a full match, and a multiple wildcard as the last
                // pattern character absorbs whatever text remains.
                if (sPos == @this.Length && cPos == pattern.Length)
                    found = true;
                else if (cPos == pattern.Length - 1)
                    found = true;
                else
                {
                    // Tries every text position as the end of what the wildcard at cPos consumes,
                    // matching the segment after it; e.g. "abc" against "a*c" pushes (1,1), then
                    // from sPos 2 reaches (3,3) and succeeds.
                    for (; sPos < @this.Length; sPos++)
                    {
                        // walk the text to find next possible match
                        int tempS = sPos;
                        int tempC = cPos + 1;
                        while (tempS < @this.Length && tempC < pattern.Length && pattern[tempC] != multipleWildcard &&
                                    (MatchChars(@this[tempS], pattern[tempC], caseInsensitive) || pattern[tempC] == singleWildcard))
                        {
                            tempS++;
                            tempC++;
                        }
                        if (((tempC == pattern.Length && tempS == @this.Length) ||
                              (tempC < pattern.Length && pattern[tempC] == multipleWildcard)) &&
                            !matches[tempS, tempC])
                        {
                            matches[tempS, tempC] = true;
                            terms[++top] = tempS;
                            termsr[top] = tempC;
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// The case-insensitive branch lowers both characters with invariant culture rules, so
        /// results do not depend on the current culture.
        /// </summary>
        private static bool MatchChars(char first, char second, bool caseInsensitive)
        {
            return caseInsensitive
                ? char.ToLowerInvariant(first) == char.ToLowerInvariant(second)
                : first == second;
        }

        /// <summary>
        /// Finds the IndexOf the pattern while keeping track of
        /// line and column indices.
        /// </summary>
        public static IndexPosition IndexOfWithLineInformation(
			[NotNull] this string @this,
			[NotNull] string pattern,
			[CanBeNull] string endOfLineChars = null,
			IndexPosition startAt = null,
			StringComparison stringComparison = StringComparison.Ordinal)
        {
	        // We right shift one to start at the
	        // next character after startAt.
	        var searchStart = startAt != null
		        ? startAt.GlobalIndex + 1
		        : 0;
			endOfLineChars = endOfLineChars ?? Environment.NewLine;

	        var labelStart = @this.IndexOf(pattern, searchStart, stringComparison);
	        var lastKnownLineEnd = @this.LastIndexOf(endOfLineChars, searchStart, stringComparison);

            // Adjust indices so they don't point to the
            // first character in the previous line.
            if (lastKnownLineEnd == -1)
            {
                lastKnownLineEnd = -1;
            }
            else
            {
                lastKnownLineEnd += endOfLineChars.Length;
            }

            // Start to search at the last line end we determined
            // before performing a forward search.
            var lastValidLineStart = @this.Length;
	        var labelLineNumber = startAt != null ? startAt.LineIndex : 0;
	        while (lastKnownLineEnd < labelStart)
	        {
		        lastValidLineStart = Math.Max(0, lastKnownLineEnd);
		        labelLineNumber++;

		        lastKnownLineEnd = @this.IndexOf(
                    endOfLineChars,
                    Math.Max(0, lastKnownLineEnd),
                    StringComparison.Ordinal);
		        if (lastKnownLineEnd == -1)
			        break; // No more line breaks in the file

                // Adjust indices so they don't point to the
                // first character in the previous line.
                lastKnownLineEnd += endOfLineChars.Length;
	        }

            // The counter runs one ahead of the zero-based line, hence the minus one; the column
            // is the distance from the last recorded line start.
            return new IndexPosition
            {
                GlobalIndex = labelStart,
                LineIndex = labelLineNumber - 1,
                ColumnIndex = labelStart - lastValidLineStart
            };
        }


    }
}
