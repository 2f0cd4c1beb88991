/*
 * Splits each page's text of a PdfDoc into word tokens and compares two token lists with Myers'
 * difference algorithm. Tokens builds the lists, can save each page's PageText and can report
 * progress. Run compares tokens by Key only and groups the edit script into blocks of deleted A
 * tokens and inserted B tokens. Page, Start and Len let callers find each word in its page text.
 */
using System;
using System.Collections.Generic;
using System.Runtime;

namespace PdfEditor {
    // Сравнение двух документов по списку слов (diff Майерса).
    internal static class Diff {
        /// <summary>
        /// Start and Len index into the page's PageText.Text.
        /// </summary>
        public class Tok { public string Key; public int Page, Start, Len; }

        public static List<Tok> Tokens(PdfDoc d, Dictionary<int, PageText> pages, Func<int, int, bool> step = null) {
            var list = new List<Tok>();
            for (int p = 0; p < d.Count; p++) {
                // The step callback gets the page index and page count, and returning false
                // cancels the run.
                if (step != null && !step(p, d.Count)) throw new OperationCanceledException();
                PageText pt = d.GetText(p);
                if (pages != null) pages[p] = pt;
                string s = pt.Text; int i = 0;
                while (i < s.Length) {
                    while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\0')) i++;
                    int st = i;
                    while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '\0') i++;
                    if (i > st) {
                        // Keys are lower-cased, fold ё into е and map one more character to '-',
                        // so these differences do not count as changes.
                        string key = s.Substring(st, i - st).ToLowerInvariant().Replace('ё', 'е').Replace('­', '-');
                        list.Add(new Tok { Key = key, Page = p, Start = st, Len = i - st });
                    }
                }
            }
            return list;
        }

        // Возвращает список блоков правок [aStart,aEnd,bStart,bEnd]: удалённые слова из A и вставленные из B.
        public static List<int[]> Run(List<Tok> A, List<Tok> B, int maxD, Func<bool> go = null) {
            int n = A.Count, m = B.Count, m2 = n + m;
            // The offset shifts diagonals -m2..m2, plus their k±1 neighbours, into 0..2*m2+2. For
            // example, n=3 and m=2 give 13 slots, with diagonal 0 at index 6.
            var v = new int[2 * m2 + 3];
            var trace = new List<int[]>();
            int off = m2 + 1;
            bool done = false;
            // Searching stops after maxD edits, and Run then returns null instead of blocks.
            for (int d = 0; d <= Math.Min(m2, maxD); d++) {
                if (go != null && !go()) throw new OperationCanceledException();
                // Saves the furthest-x array as it stood before round d, which the backtrack uses
                // to find each edit's predecessor.
                trace.Add((int[])v.Clone());
                for (int k = -d; k <= d; k += 2) {
                    // Moves down from diagonal k+1, which is an insertion, or right from k-1,
                    // which is a deletion, whichever reached further along x.
                    int x = (k == -d || (k != d && v[off + k - 1] < v[off + k + 1])) ? v[off + k + 1] : v[off + k - 1] + 1;
                    int y = x - k;
                    while (x < n && y < m && A[x].Key == B[y].Key) { x++; y++; }
                    v[off + k] = x;
                    if (x >= n && y >= m) { done = true; break; }
                }
                if (done) break;
            }
            if (!done) return null;
            var script = new List<int[]>();
            int xx = n, yy = m;
            for (int d = trace.Count - 1; d >= 0 && (xx > 0 || yy > 0); d--) {
                var vv = trace[d];
                int k = xx - yy;
                int prev = (k == -d || (k != d && vv[off + k - 1] < vv[off + k + 1])) ? k + 1 : k - 1;
                int px = vv[off + prev], py = px - prev;
                while (xx > px && yy > py) { xx--; yy--; }
                // A vertical move means B[py] is inserted before A[xx], coded 2. Otherwise A[px]
                // is deleted at B position yy, coded 1.
                if (d > 0) script.Add(xx == px ? new int[] { 2, xx, py } : new int[] { 1, px, yy });
                xx = px; yy = py;
            }
            script.Reverse();
            var blocks = new List<int[]>();
            foreach (var s in script) {
                int p = s[1], q = s[2];
                // An edit joins the last block when it starts exactly at that block's A and B
                // ends. For example, deleting A[3] at B 5 gives [3,4,5,5], and then inserting B[5]
                // at A 4 extends it to [3,4,5,6].
                if (blocks.Count == 0 || blocks[blocks.Count - 1][1] != p || blocks[blocks.Count - 1][3] != q)
                    blocks.Add(new int[] { p, p, q, q });
                blocks[blocks.Count - 1][s[0] == 1 ? 1 : 3]++;
            }
            return blocks;
        }
    }
}
