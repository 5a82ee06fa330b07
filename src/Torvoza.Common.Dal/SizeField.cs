/*
 * Builds SQL fragments over the numbered size columns S1..Sn, each column name wrapped in a
 * caller-given prefix and suffix; every public method goes through Join, which numbers from 1 to
 * sizeCount.
 */
using System.Linq;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 尺码字段 S1..Sn 的 SQL 片段，不带前后逗号
    /// </summary>
    public static class SizeField
    {
        /// <summary>
        /// "prefixS1suffix,prefixS2suffix,…"
        /// </summary>
        public static string GetSizeField(int sizeCount, string prefix, string suffix)
        {
            return Join(sizeCount, ",", i => prefix + "S" + i + suffix);
        }

        public static string GetSizeFieldForInsert(int sizeCount, string prefix)
        {
            return GetSizeField(sizeCount, prefix, "");
        }

        /// <summary>
        /// "SUM(prefixS1suffix) AS S1,…"
        /// </summary>
        public static string GetSizeSinglSumField(int sizeCount, string prefix, string suffix = "")
        {
            // The alias keeps the plain column name: sizeCount 2 with prefix "d." gives SUM(d.S1)
            // AS S1,SUM(d.S2) AS S2.
            return Join(sizeCount, ",", i => "SUM(" + prefix + "S" + i + suffix + ") AS S" + i);
        }

        /// <summary>
        /// One sum over every size: "SUM(ISNULL(prefixS1,0)+…) "
        /// </summary>
        public static string GetSizeSumField(int sizeCount, string prefix)
        {
            return "SUM(" + GetSizeAddField(sizeCount, prefix) + ") ";
        }

        /// <summary>
        /// "ISNULL(prefixS1,0)+ISNULL(prefixS2,0)+…"
        /// </summary>
        public static string GetSizeAddField(int sizeCount, string prefix)
        {
            // ISNULL stops one NULL size from making the whole row total NULL.
            return Join(sizeCount, "+", i => "ISNULL(" + prefix + "S" + i + ",0)");
        }

        /// <summary>
        /// sizeCount 0 gives an empty string; a negative count makes Enumerable.Range throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static string Join(int sizeCount, string separator, System.Func<int, string> field)
        {
            return string.Join(separator, Enumerable.Range(1, sizeCount).Select(field));
        }
    }
}
