/*
 * Finds a signed integer inside one line of text and turns a list of integer strings into an
 * arithmetic series. TryLocate finds where a signed digit run starts and ends at or after a
 * column. TryBuild keeps the first string and rewrites each later one as first plus step times its
 * index, keeping zero padding and a leading plus.
 */
using System;
using System.Globalization;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MirScriptEditor
{
    internal static class ColumnSeries
    {
        private static bool Digit(char c)
        {
            return c >= '0' && c <= '9';
        }

        private static bool Sign(char c)
        {
            return c == '+' || c == '-';
        }

        internal static bool TryLocate(string text, int start, int end, int column, out int left, out int right)
        {
            left = right = start;
            // A column at or past the range length fails, leaving both bounds at start.
            if (column >= end - start) return false;
            left += column;
            while (left < end && (text[left] == ' ' || text[left] == '\t')) left++;
            if (left == end) return false;
            // When the column lands inside a number, walk back to its first digit and take a sign
            // before it, so in "x -123" column 4 gives left 2.
            if (Digit(text[left]))
            {
                while (left > start && Digit(text[left - 1])) left--;
                if (left > start && Sign(text[left - 1])) left--;
            }
            // Right ends exclusive, and a lone sign with no digit after it fails.
            right = Sign(text[left]) ? left + 1 : left;
            if (right == end || !Digit(text[right])) return false;
            while (right < end && Digit(text[right])) right++;
            return true;
        }

        public static bool TryBuild(string[] numbers, int step, out string[] result, out string error)
        {
            result = new string[numbers.Length];
            long first = 0;
            for (int i = 0; i < numbers.Length; i++)
            {
                string source = numbers[i];
                int value;
                if (!int.TryParse(source, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
                {
                    error = "选区第 " + (i + 1) + " 行不是有效整数。";
                    return false;
                }
                if (i == 0)
                {
                    first = value;
                    // The first entry is copied verbatim and sets the base value.
                    result[i] = source;
                    continue;
                }
                // Computed in long so the range check sees overflow; first 5, step 3, i 2 gives
                // 11.
                long next = first + ((long)step * i);
                if (next < int.MinValue || next > int.MaxValue)
                {
                    error = "选区第 " + (i + 1) + " 行结果超出整数范围。";
                    return false;
                }
                int signLength = Sign(source[0]) ? 1 : 0;
                string digits = Math.Abs(next).ToString(CultureInfo.InvariantCulture);
                // A source whose first digit is 0 keeps its width, so "007" becoming 9 gives
                // "009".
                if (source[signLength] == '0') digits = digits.PadLeft(source.Length - signLength, '0');
                // A plus in the source is kept unless the result is negative, so "+04" becoming -2
                // gives "-02".
                result[i] = (next < 0 ? "-" : source[0] == '+' ? "+" : "") + digits;
            }
            error = null;
            return true;
        }
    }
}
