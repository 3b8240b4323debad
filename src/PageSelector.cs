/*
 * Orders file names the way Explorer does and turns the split settings plus a page count into page
 * groups, one group per output file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PdfMnS
{
    /// <summary>
    /// 이름 순서(탐색기식)와 나누기 쪽 묶음.
    /// </summary>
    internal static class PageSelector
    {
        /// <summary>
        /// 숫자는 수로, 글자는 대소문자 없이 비교한다 (2가 10보다 앞).
        /// </summary>
        public static int CompareNames(string a, string b)
        {
            // i and j walk a and b separately, because a run of digits can have different lengths
            // in each name.
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (IsDigit(a[i]) && IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && IsDigit(a[i])) i++;
                    while (j < b.Length && IsDigit(b[j])) j++;
                    // Leading zeros are dropped, so "007" and "7" count as equal; a longer digit
                    // run is the larger number, and equal lengths fall back to an ordinal compare.
                    // For example, "a2" vs "a10" gives -1 because 1 digit < 2 digits.
                    string x = a.Substring(si, i - si).TrimStart('0'), y = b.Substring(sj, j - sj).TrimStart('0');
                    int c = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
                    if (c != 0) return c;
                }
                else
                {
                    // Letters are compared one at a time in upper case, so "abc" and "ABD" are
                    // decided at the third letter.
                    int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // When one name runs out first, the one with less left over sorts first, so "ab" comes
            // before "abc". "a01" and "a1" return 0.
            return (a.Length - i).CompareTo(b.Length - j);
        }

        static bool IsDigit(char c)
        {
            return c >= '0' && c <= '9';
        }

        /// <summary>
        /// 범위 글("1-3, 5")이 맞으면 null, 아니면 그 까닭.
        /// </summary>
        public static string Validate(string range)
        {
            if (string.IsNullOrWhiteSpace(range)) return "나눌 쪽 범위를 적어 주세요. (예: 1-3, 4-6)";
            foreach (string part in range.Split(','))
            {
                if (!TryPart(part, out int a, out int b)) return "쪽 범위를 알아볼 수 없습니다: " + part.Trim();
                if (a > b) return "범위의 앞 쪽이 뒤 쪽보다 큽니다: " + part.Trim();
            }
            return null;
        }

        static bool TryPart(string part, out int a, out int b)
        {
            // A bare number such as "5" has one part, so b is parsed from the same text and the
            // range becomes 5-5. "3-" fails on the empty right side, and "-3" fails on the empty
            // left side.
            string[] ab = part.Split('-');
            b = 0;
            // More than one dash is refused, and a must be at least 1; Validate checks a <= b
            // separately.
            return int.TryParse(ab[0].Trim(), out a) && ab.Length <= 2
                && int.TryParse(ab[ab.Length - 1].Trim(), out b) && a >= 1;
        }

        /// <summary>
        /// 설정대로 쪽을 묶는다. 없는 쪽은 건너뛴다.
        /// </summary>
        public static List<PageGroup> Groups(Settings s, int pages)
        {
            var parts = new List<PageGroup>();
            if (s.How == SplitHow.Range)
            {
                // Range should already have passed Validate; only then do a and b give a real page
                // span here.
                foreach (string part in s.Range.Split(','))
                {
                    TryPart(part, out int a, out int b);
                    // The end is clipped to the page count. With 5 pages, "4-8" becomes pages 4-5
                    // with the suffix "4-5", and "7-9" is dropped.
                    b = Math.Min(b, pages);
                    if (a <= b) parts.Add(Group(Enumerable.Range(a, b - a + 1), a == b ? a.ToString() : a + "-" + b));
                }
            }
            else
            {
                // odd is 1 only for Odd, so Even keeps pages where p % 2 == 0; EveryPage keeps
                // every page whatever odd is.
                int odd = s.How == SplitHow.Odd ? 1 : 0;
                var all = Enumerable.Range(1, pages).Where(p => s.How == SplitHow.EveryPage || p % 2 == odd).ToList();
                if (all.Count > 0) parts.Add(Group(all, s.How == SplitHow.Odd ? "홀수" : "짝수"));
            }
            // Both EveryPage and Out = Page end up as one group per page, named by its page
            // number.
            if (s.How == SplitHow.EveryPage || s.Out == SplitOut.Page)
                return parts.SelectMany(g => g.Pages).Select(p => Group(new[] { p }, p.ToString())).ToList();
            // Out = Range keeps each range as its own file, and a single group needs no merging.
            if (s.Out == SplitOut.Range || parts.Count < 2) return parts;
            // Every other case (Out = Each with two or more ranges) joins all pages into one file.
            // "1-3, 5" becomes pages 1,2,3,5 with the suffix "1-3,5"; overlapping ranges keep
            // repeated pages.
            return new List<PageGroup> { Group(parts.SelectMany(g => g.Pages), string.Join(",", parts.Select(g => g.Suffix))) };
        }

        static PageGroup Group(IEnumerable<int> pages, string suffix)
        {
            return new PageGroup { Pages = pages.ToList(), Suffix = suffix };
        }
    }
}
