using System.Collections;
using System.Numerics;

namespace SoDbLib.Extractor;

/// <summary>
/// Natural order comparer in which runs of digits compare by value, so "file2" sorts before
/// "file10".
/// </summary>
public class AlphanumComparatorFast : IComparer
{
    public int Compare(object? x, object? y)
    {
        string s1 = x as string;
        // If either argument is not a string, the pair counts as equal.
        if (s1 == null)
        {
            return 0;
        }

        string s2 = y as string;
        if (s2 == null)
        {
            return 0;
        }

        int len1 = s1.Length;
        int len2 = s2.Length;
        int marker1 = 0;
        int marker2 = 0;

        // Walk through two the strings with two markers.
        while (marker1 < len1 && marker2 < len2)
        {
            char ch1 = s1[marker1];
            char ch2 = s2[marker2];

            // Some buffers we can build up characters in for each chunk.
            char[] space1 = new char[len1];
            int loc1 = 0;
            char[] space2 = new char[len2];
            int loc2 = 0;

            // Walk through all following characters that are digits or
            // characters in BOTH strings starting at the appropriate marker.
            // Collect char arrays.
            do
            {
                space1[loc1++] = ch1;
                marker1++;

                if (marker1 < len1)
                {
                    ch1 = s1[marker1];
                }
                else
                {
                    break;
                }
            } while (char.IsDigit(ch1) == char.IsDigit(space1[0]));

            do
            {
                space2[loc2++] = ch2;
                marker2++;

                if (marker2 < len2)
                {
                    ch2 = s2[marker2];
                }
                else
                {
                    break;
                }
            } while (char.IsDigit(ch2) == char.IsDigit(space2[0]));

            // If we have collected numbers, compare them numerically.
            // Otherwise, if we have strings, compare them alphabetically.
            string str1 = new string(space1);
            string str2 = new string(space2);

            int result;

            // Numbers are compared by value, however many digits they have, so "07" and "7" tie
            // here and the final checks decide.
            if (char.IsDigit(space1[0]) && char.IsDigit(space2[0]))
            {
                BigInteger thisNumericChunk = BigInteger.Parse(str1);
                BigInteger thatNumericChunk = BigInteger.Parse(str2);
                result = thisNumericChunk.CompareTo(thatNumericChunk);
            }
            else
            {
                // Non-numeric chunks, or a mix of digit and non-digit chunks, use string
                // CompareTo, which follows the current culture.
                result = str1.CompareTo(str2);
            }

            if (result != 0)
            {
                return result;
            }
        }

        // When every compared chunk ties, a string with text left sorts last, so "a07" comes
        // before "a7b". Otherwise the shorter string sorts first: "a07" vs "a7" gives 3 - 2 = 1.
        if (marker1 < len1) return 1;
        if (marker2 < len2) return -1;
        return len1 - len2;
    }
}
