/*
 * Cuts a short excerpt out of file text around a match. It keeps a given number of characters on
 * each side, records where the match sits within the excerpt, and notes whether text was cut off
 * at either end. Create looks up the fragment itself, while CreateAtPosition takes a known
 * position. Both fall back to the start of the text with an offset of -1 when no valid match is
 * found.
 */
using System;

namespace TormeRa
{
    public sealed class TextFragmentWindow
    {
        private TextFragmentWindow(string text, int fragmentOffset, bool isTruncatedAtStart, bool isTruncatedAtEnd)
        {
            Text = text;
            FragmentOffset = fragmentOffset;
            IsTruncatedAtStart = isTruncatedAtStart;
            IsTruncatedAtEnd = isTruncatedAtEnd;
        }

        public string Text { get; }
        public int FragmentOffset { get; }
        public bool FragmentFound => FragmentOffset >= 0;
        public bool IsTruncatedAtStart { get; }
        public bool IsTruncatedAtEnd { get; }

        public static TextFragmentWindow Create(string fileContent, string fragment, int contextCharacters)
        {
            if (fileContent == null)
                throw new ArgumentNullException(nameof(fileContent));
            if (contextCharacters < 0)
                throw new ArgumentOutOfRangeException(nameof(contextCharacters));

            // Only the first occurrence is used, compared ordinally without case. A null or empty
            // fragment counts as not found.
            int fragmentOffset = string.IsNullOrEmpty(fragment)
                ? -1
                : fileContent.IndexOf(fragment, StringComparison.OrdinalIgnoreCase);

            if (fragmentOffset < 0)
                return CreateFallback(fileContent, contextCharacters);

            return CreateAtPosition(fileContent, fragmentOffset, fragment.Length, contextCharacters);
        }

        public static TextFragmentWindow CreateAtPosition(string fileContent, int matchIndex, int matchLength, int contextCharacters)
        {
            if (fileContent == null)
                throw new ArgumentNullException(nameof(fileContent));
            if (contextCharacters < 0)
                throw new ArgumentOutOfRangeException(nameof(contextCharacters));

            // The check is written as matchIndex > Length - matchLength so it cannot overflow. A
            // zero-length match also falls back.
            if (matchIndex < 0 || matchLength <= 0 || matchIndex > fileContent.Length - matchLength)
                return CreateFallback(fileContent, contextCharacters);

            int windowStart = Math.Max(0, matchIndex - contextCharacters);
            // With length 100, a match at 40 of length 5 and context 10, the window runs from 30
            // to 55. That gives 25 characters, offset 10, and a cut at both ends. The long sum
            // avoids overflow for large context values.
            long proposedEnd = (long)matchIndex + matchLength + contextCharacters;
            int windowEnd = (int)Math.Min(fileContent.Length, proposedEnd);

            return new TextFragmentWindow(
                fileContent.Substring(windowStart, windowEnd - windowStart),
                matchIndex - windowStart,
                windowStart > 0,
                windowEnd < fileContent.Length);
        }

        private static TextFragmentWindow CreateFallback(string fileContent, int contextCharacters)
        {
            // The fallback holds up to twice the context from the start, so context 50 gives the
            // first 100 characters. The 2L multiplier avoids int overflow.
            long fallbackLength = Math.Min(fileContent.Length, contextCharacters * 2L);
            return new TextFragmentWindow(
                fileContent.Substring(0, (int)fallbackLength),
                -1,
                false,
                fallbackLength < fileContent.Length);
        }
    }
}
