using System;

namespace SyveZo.Updater
{
    internal static class BuildId
    {
        /// <summary>
        /// Compare dotted numeric build ids (e.g. "12005.12011").
        /// Returns -1 if a is older than b, 0 equal, 1 if a is newer.
        /// If either is null/empty, returns 0 (treated as unknown, do not block).
        /// Differing segment counts or non-numeric segments also return 0.
        /// </summary>
        public static int Compare(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return 0;
            if (string.Equals(a, b, StringComparison.Ordinal))
                return 0;
            string[] sa = a.Split('.');
            string[] sb = b.Split('.');
            // Different segment counts are not comparable, so "1.2" against "1.2.0" gives 0,
            // neither older nor newer.
            if (sa.Length != sb.Length || sa.Length == 0)
                return 0;
            for (int i = 0; i < sa.Length; i++)
            {
                int ia, ib;
                // Segments compare as numbers, so "12005.9" is older than "12005.10"; a
                // non-numeric segment gives 0.
                if (!int.TryParse(sa[i], out ia) || !int.TryParse(sb[i], out ib))
                    return 0;
                if (ia != ib)
                    return ia.CompareTo(ib);
            }
            return 0;
        }

        /// <summary>
        /// Unknown or incomparable ids (Compare is 0) are neither older nor newer.
        /// </summary>
        public static bool IsOlder(string a, string b)
        {
            return Compare(a, b) < 0;
        }

        public static bool IsNewer(string a, string b)
        {
            return Compare(a, b) > 0;
        }
    }
}
