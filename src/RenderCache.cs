using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfEditor
{
    // Кэш рендера страниц: LRU по числу страниц, ширина в ключе.
    class RenderCache
    {
        private readonly Dictionary<long, Bitmap> map = new Dictionary<long, Bitmap>();
        private readonly Dictionary<long, nint> hbm = new Dictionary<long, nint>();
        private readonly LinkedList<long> order = new LinkedList<long>();
        private readonly Dictionary<long, Bitmap> stale = new Dictionary<long, Bitmap>();
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(nint h);
        private readonly int max;
        public RenderCache(int max) { this.max = max; }
        /// <summary>
        /// Width takes the low 20 bits and page the bits above, so widths must stay below 1,048,576
        /// for k &gt;&gt; 20 to give back the page; page 3 at width 800 gives 3·2^20 + 800 =
        /// 3146528.
        /// </summary>
        private static long Key(int page, int w) { return ((long)page << 20) | (uint)w; }
        public Bitmap Get(int page, int w)
        {
            Bitmap b;
            long k = Key(page, w);
            // A hit moves the key to the front of the LRU list; GetH does the same for the handle.
            if (map.TryGetValue(k, out b)) { order.Remove(k); order.AddFirst(k); return b; }
            return null;
        }
        public nint GetH(int page, int w)
        {
            nint h;
            long k = Key(page, w);
            if (hbm.TryGetValue(k, out h)) { order.Remove(k); order.AddFirst(k); return h; }
            return IntPtr.Zero;
        }
        // Ближайший по ширине рендер страницы — из живых и устаревших:
        // подмена, пока свежий не готов.
        public Bitmap Best(int page, int w)
        {
            Bitmap b = null;
            int best = int.MaxValue;
            foreach (var d in new[] { map, stale })
                foreach (var kv in d)
                    if ((int)(kv.Key >> 20) == page)
                    {
                        int dw = Math.Abs(kv.Value.Width - w);
                        // Strict less-than keeps the first candidate on ties, and live bitmaps are
                        // scanned before stale ones.
                        if (dw < best) { best = dw; b = kv.Value; }
                    }
            return b;
        }
        // Масштаб сменился: текущие рендеры переезжают из map в stale,
        // Best отдаёт их как растянутую подмену; HBITMAP удаляются.
        public void MarkStale()
        {
            foreach (var kv in map)
            {
                // An older stale bitmap under the same key is disposed before it is overwritten.
                if (stale.ContainsKey(kv.Key)) stale[kv.Key].Dispose();
                stale[kv.Key] = kv.Value;
            }
            foreach (var h in hbm.Values) DeleteObject(h);
            map.Clear();
            hbm.Clear();
            order.Clear();                 // LRU-порядок: все живые записи переехали в stale
        }
        private void DropStale(int page)
        {
            foreach (long k in new List<long>(stale.Keys))
                if ((int)(k >> 20) == page)
                {
                    stale[k].Dispose();
                    stale.Remove(k);
                }
        }
        private void Drop(long k)
        {
            Bitmap b;
            if (map.TryGetValue(k, out b)) { b.Dispose(); map.Remove(k); }
            nint h;
            if (hbm.TryGetValue(k, out h)) { DeleteObject(h); hbm.Remove(k); }
        }
        public void Put(int page, int w, Bitmap b)
        {
            long k = Key(page, w);
            DropStale(page);
            if (map.ContainsKey(k)) { Drop(k); order.Remove(k); }
            map[k] = b;
            order.AddFirst(k);
            // отдельная GDI-копия битмапа — только в Windows: под Mono GetHbitmap выходит, а DeleteObject
            // в libgdiplus нет, и MarkStale/Drop падали бы; не вышло — остаётся только Bitmap
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) try { hbm[k] = b.GetHbitmap(); } catch { }
            // Eviction takes keys from the tail, which is the least recently used; stale bitmaps
            // do not count against max.
            while (order.Count > max)
            {
                long last = order.Last.Value;
                order.RemoveLast();
                Drop(last);
            }
        }
        public void Clear()
        {
            foreach (long k in new List<long>(map.Keys)) Drop(k);
            map.Clear();
            hbm.Clear();
            order.Clear();
            foreach (Bitmap b in stale.Values) b.Dispose();
            stale.Clear();
        }
    }
}
