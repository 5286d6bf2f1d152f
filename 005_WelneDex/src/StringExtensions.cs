using System;
using System.Text;

namespace WelneDex
{
    public static class StringExtensions
    {
        /// <summary>
        /// Returns the contents; the builder is cleared unless keep is true.
        /// </summary>
        public static string Flush(this StringBuilder sb, bool keep = false)
        {
            string text = sb.ToString();
            if (!keep)
                sb.Clear();

            return text;
        }

        /// <summary>
        /// Index of the n-th (1-based) occurrence of value, or -1.
        /// </summary>
        public static int GetIndexOfNth(this string s, string value, int n)
        {
            if (s == null || string.IsNullOrEmpty(value) || n <= 0)
                return -1;

            int index = -1;
            for (int i = 0; i < n; i++)
            {
                index = s.IndexOf(value, index + 1, StringComparison.Ordinal);
                if (index < 0)
                    return -1;
            }

            return index;
        }

        public static bool IsNot(this string s, params string[] values)
        {
            foreach (string value in values)
            {
                if (string.Equals(s, value, StringComparison.Ordinal))
                    return false;
            }

            return true;
        }
    }
}
