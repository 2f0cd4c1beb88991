using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PdfEditor
{
    // Добавление листа в конец выбранной страницы: контент временного листа встраивается в целевую страницу
    // поверх старого. Ресурсы временного листа добавляются по категориям, совпадающие имена с другим
    // содержимым переименовываются, и в его контенте ссылки на них переписываются.
    static class AppendPage
    {
        public static string Why = "";     // почему слияние не прошло — показывается в сообщении
        public static int Done;
        public static int Failed;

        static readonly string[] Cats = new string[] { "Font", "XObject", "ExtGState", "ColorSpace", "Pattern", "Shading", "Properties" };

        // Ресурсы страницы: первый словарь Resources в цепочке от страницы к её родителям.
        static PdfDict Effective(MiniPdf mp, PdfDict page)
        {
            var all = new PdfDict();
            var chain = new List<PdfDict>();
            var up = page;
            int guard = 0;
            // The guard caps the walk at 64 levels, so a Parent cycle cannot loop forever.
            while (up != null && guard++ < 64)
            {
                chain.Add(up);
                var p = up["Parent"] as PdfRef;
                up = p != null ? mp.Get(p.Num) as PdfDict : null;
            }

            // Снизу вверх: берётся ближайший словарь ресурсов, как при рендере.
            foreach (var d in chain)
            {
                var r = mp.Resolve(d["Resources"]) as PdfDict;
                if (r == null) continue;
                foreach (var kv in r)
                    if (all[kv.Key] == null) all.Add(new KeyValuePair<string, object>(kv.Key, kv.Value));
                // Only the nearest dictionary is used; this stops after the first node that has
                // Resources, so ancestors' entries are never mixed in.
                break;
            }
            var eff = new PdfDict();
            foreach (var kv in all)
            {
                // Категории разыменовываются, остальное остаётся как есть
                eff.Add(new KeyValuePair<string, object>(kv.Key, System.Array.IndexOf(Cats, kv.Key) < 0 ? kv.Value : (mp.Resolve(kv.Value) ?? kv.Value)));
            }
            return eff;
        }

        // file — документ, target — индекс целевой страницы, tmpIndex — индекс временного листа в том же документе.
        // Возвращает обновлённый файл.
        public static byte[] Merge(byte[] file, int target, int tmpIndex)
        {
            MiniPdf mp = new MiniPdf(file);
            // An encrypted file is rejected, because the appended objects would be written
            // unencrypted.
            if (mp.Trailer["Encrypt"] != null) throw new Exception(Lng.T("файл зашифрован"));
            var tref = mp.PageRef(target);
            var tmpRef = mp.PageRef(tmpIndex);
            // The target page is cloned because its Contents and Resources are replaced below and
            // written as a new object revision.
            var page = MiniPdf.Clone((PdfDict)mp.Get(tref.Num));
            var tmp = (PdfDict)mp.Get(tmpRef.Num);
            var tc = ContentStream.Read(file, tmpIndex);
            if (tc == null) throw new Exception(Lng.T("не прочитан временный лист"));
            // Code page 28591 maps every byte to one char and back, so binary bytes in the content
            // survive the regex rewrite and re-encoding.
            string tmpRaw = System.Text.Encoding.GetEncoding(28591).GetString(tc.All);

            PdfDict cur = Effective(mp, page);
            var res = new PdfDict();
            foreach (var kv in cur) res.Add(new KeyValuePair<string, object>(kv.Key, kv.Value));
            var nr = mp.Resolve(tmp["Resources"]) as PdfDict ?? new PdfDict();
            var rename = new Dictionary<string, string>();
            int ni = 0;
            foreach (string c in Cats)
            {
                var sub = mp.Resolve(nr[c]) as PdfDict;
                if (sub == null || sub.Count == 0) continue;
                var curSub = mp.Resolve(res[c]) as PdfDict;
                var merged = curSub != null ? MiniPdf.Clone(curSub) : new PdfDict();
                foreach (var kv in sub)
                {
                    string nk = kv.Key;
                    object cur2 = merged[nk];
                    // A key clashes only when the same name holds a different serialized value; an
                    // identical entry is simply kept once.
                    if (cur2 != null && MiniPdf.Ser(cur2) != MiniPdf.Ser(kv.Value))
                    {
                        // The counter keeps rising across categories, so each new name is unique;
                        // for example F1 becomes CPa1F1, then a later clash on Im1 becomes
                        // CPa2Im1.
                        string nn; do { nn = "CPa" + (++ni) + nk; } while (merged[nn] != null);
                        // The category is part of the key, but the rewrite below matches only the
                        // name, so the same name in two categories is rewritten by whichever entry
                        // runs last.
                        rename[nk + "|" + c] = nn;
                        nk = nn;
                    }
                    merged[nk] = kv.Value;
                }
                res[c] = merged;
            }
            if (rename.Count > 0)
                foreach (var kv in rename)
                {
                    int bar = kv.Key.IndexOf('|');
                    string oldName = kv.Key.Substring(0, bar), newName = kv.Value;
                    // The lookahead needs a PDF delimiter or the end after the name, so renaming
                    // /F1 leaves /F10 untouched.
                    tmpRaw = Regex.Replace(tmpRaw, @"/" + Regex.Escape(oldName) + @"(?=[\s/\[\]<>()%{}]|$)", "/" + newName);
                }

            // New objects are numbered from the current Size, so they never reuse an existing
            // object number.
            int next = mp.Size;
            var objects = new SortedDictionary<int, string>();
            var streams = new Dictionary<int, byte[]>();
            Func<string, PdfRef> newStream = s =>
            {
                var data = ContentStream.Deflate(System.Text.Encoding.GetEncoding(28591).GetBytes(s));
                int id = next++;
                objects[id] = "<< /Filter /FlateDecode /Length " + data.Length + " >>";
                streams[id] = data;
                return new PdfRef(id, 0);
            };
            // Старый контент оборачивается в q/Q, чтобы его состояние графики не влияло на добавленный.
            var arr = new PdfArr();
            arr.Add(newStream("q\n"));
            object o0 = page["Contents"];
            object rc = mp.Resolve(o0);
            if (rc is PdfArr) foreach (object e in (PdfArr)rc) arr.Add(e);
            else if (o0 != null) arr.Add(o0);
            // Q closes the q from the first stream before the sheet content, so the sheet starts
            // from the default graphics state.
            arr.Add(newStream("\nQ\n" + tmpRaw + "\n"));

            page["Contents"] = arr;
            page["Resources"] = res;
            objects[tref.Num] = MiniPdf.Ser(page);

            // Временный лист убирается из дерева страниц, счётчики Count у родителей уменьшаются.
            var tp = tmp["Parent"] as PdfRef;
            if (tp == null) throw new Exception(Lng.T("нет родителя временного листа"));
            var par = MiniPdf.Clone((PdfDict)mp.Get(tp.Num));
            var pKids = mp.Resolve(par["Kids"]) as PdfArr;
            var nk2 = new PdfArr();
            // This fails if Kids does not resolve to an array.
            foreach (object k in pKids)
            {
                var kr = k as PdfRef;
                if (kr == null || kr.Num != tmpRef.Num) nk2.Add(k);
            }
            par["Kids"] = nk2;
            for (var nav = tp; nav != null; )
            {
                // The direct parent reuses the clone whose Kids were just edited; a fresh copy
                // here would lose that edit.
                var d = nav.Num == tp.Num ? par : MiniPdf.Clone((PdfDict)mp.Get(nav.Num));
                int c2;
                var cnt = d["Count"] as PdfRaw;
                // Each ancestor up to the root loses one from Count; a Count that is missing or
                // not an integer is left as it is.
                if (cnt != null && int.TryParse(cnt.T, out c2)) d["Count"] = new PdfRaw((c2 - 1).ToString());
                objects[nav.Num] = MiniPdf.Ser(d);
                nav = d["Parent"] as PdfRef;
            }

            // The changed and new objects are handed to ContentStream.Append together with the next free
            // number.
            return ContentStream.Append(mp, objects, streams, next);
        }
    }
}
