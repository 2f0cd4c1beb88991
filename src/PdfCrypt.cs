/*
 * Protects a PDF with password encryption (AES-256, security handler revision 6) and finds
 * personal data on pages for redaction. Encrypt parses the input, draws a random 32-byte file key,
 * and wraps it under hashes of the user and owner passwords built with Hash2B. It then encrypts
 * the strings and stream data of the objects it rewrites, and writes a whole new file with its own
 * xref and trailer. ProtectForm gathers the passwords and three permission choices for that call.
 * RedactFind runs regexes and an optional phrase over each page's text, turning matches into
 * padded rectangles; a static set of claimed character positions keeps hits from overlapping.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.IO.Compression;
using System.Drawing.Printing;
using System.Security.Cryptography;
using System.Collections.Generic;
using PdfEditor;

namespace PdfEditor
{
    // ===== Шифрование (стандартная защита паролем, AES-256) =====
    internal static class PdfCrypt
    {
        /// <summary>
        /// One shared generator supplies the file key, all salts, every IV and the fallback owner
        /// password.
        /// </summary>
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();
        private static byte[] Rand(int n) { byte[] b = new byte[n]; Rng.GetBytes(b); return b; }
        /// <summary>
        /// Null becomes empty, the text is NFKC-normalized and UTF-8 encoded, then cut to 127
        /// bytes; the limit counts bytes, not characters.
        /// </summary>
        private static byte[] Pwd(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes((s ?? "").Normalize(NormalizationForm.FormKC));
            if (b.Length > 127) Array.Resize(ref b, 127);
            return b;
        }
        /// <summary>
        /// Joins the arrays in argument order into one new array whose length is the sum of theirs.
        /// </summary>
        private static byte[] Cat(params byte[][] parts)
        {
            int n = 0; foreach (byte[] p in parts) n += p.Length;
            byte[] r = new byte[n]; int i = 0;
            foreach (byte[] p in parts) { Buffer.BlockCopy(p, 0, r, i, p.Length); i += p.Length; }
            return r;
        }
        /// <summary>
        /// With padding off, data must be a whole number of 16-byte blocks. Hash2B, UE and OE rely
        /// on that, while strings and streams use PKCS7.
        /// </summary>
        private static byte[] AesCbc(byte[] key, byte[] iv, byte[] data, bool padding, bool encrypt = true)
        {
            using (AesManaged a = new AesManaged { Key = key, IV = iv, Mode = CipherMode.CBC, Padding = padding ? PaddingMode.PKCS7 : PaddingMode.None })
            using (ICryptoTransform t = encrypt ? a.CreateEncryptor() : a.CreateDecryptor())
                return t.TransformFinalBlock(data, 0, data.Length);
        }
        /// <summary>
        /// No IV or padding, so data must be whole blocks; it is used only for the single 16-byte
        /// Perms block.
        /// </summary>
        private static byte[] AesEcb(byte[] key, byte[] data)
        {
            using (AesManaged a = new AesManaged { Key = key, Mode = CipherMode.ECB, Padding = PaddingMode.None })
            using (ICryptoTransform t = a.CreateEncryptor())
                return t.TransformFinalBlock(data, 0, data.Length);
        }

        // алгоритм 2.B из ISO 32000-2 (для R=6)
        public static byte[] Hash2B(byte[] pwd, byte[] salt, byte[] udata)
        {
            byte[] k;
            // The starting k is SHA-256 of password, salt and extra data, so the first round
            // always has 32 bytes to split into key and IV.
            using (SHA256 s = SHA256.Create()) k = s.ComputeHash(Cat(pwd, salt, udata));
            int round = 0;
            byte[] E;
            for (;; round++)
            {
                byte[] unit = Cat(pwd, k, udata);
                // The unit is repeated 64 times, so kk's length is a multiple of 16 and no-padding
                // CBC accepts it. For example, a 5-byte password, a 32-byte k and empty extra data
                // give a 37-byte unit and 2368 bytes, which is 148 blocks.
                byte[] kk = new byte[unit.Length * 64];
                for (int i = 0; i < 64; i++) Buffer.BlockCopy(unit, 0, kk, i * unit.Length, unit.Length);
                byte[] key = new byte[16], iv = new byte[16];
                // Only the first 32 bytes of k are used, even after SHA-384 or SHA-512 have made k
                // 48 or 64 bytes long.
                Buffer.BlockCopy(k, 0, key, 0, 16); Buffer.BlockCopy(k, 16, iv, 0, 16);
                byte[] e = AesCbc(key, iv, kk, false);
                // Since 256 mod 3 is 1, the sum of the first 16 bytes mod 3 equals those bytes
                // read as one big number mod 3. That value picks the next hash.
                int m = 0; for (int i = 0; i < 16; i++) m += e[i];
                switch (m % 3)
                {
                    case 0: using (var h = SHA256.Create()) k = h.ComputeHash(e); break;
                    case 1: using (var h = SHA384.Create()) k = h.ComputeHash(e); break;
                    default: using (var h = SHA512.Create()) k = h.ComputeHash(e); break;
                }
                E = e;
                // Loop ends only after at least 64 rounds (0..63) and once the last byte of E is
                // no greater than the number of rounds done (round + 1) minus 32, so the round
                // count varies with the input.
                if (round >= 63 && (E[E.Length - 1] & 0xFF) <= round + 1 - 32) break;
            }
            // The result is the first 32 bytes of the last k, which is the AES-256 key size used
            // by Encrypt.
            byte[] r = new byte[32]; Buffer.BlockCopy(k, 0, r, 0, 32);
            return r;
        }

        /// <summary>
        /// Writes a PDF hex string with uppercase digits, so bytes 0x0A and 0xFF become
        /// "&lt;0AFF&gt;".
        /// </summary>
        private static string Hex(byte[] b) { StringBuilder s = new StringBuilder("<"); foreach (byte x in b) s.Append(x.ToString("X2")); return s.Append('>').ToString(); }

        /// <summary>
        /// Turns a PDF string token into its bytes. A token starting with "&lt;" is read as hex,
        /// and anything else as a literal whose first and last characters are dropped as
        /// delimiters.
        /// </summary>
        public static byte[] StrBytes(string t)
        {
            List<byte> o = new List<byte>();
            if (t.StartsWith("<"))
            {
                StringBuilder sb = new StringBuilder();
                foreach (char c in t) if (Uri.IsHexDigit(c)) sb.Append(c);
                // Characters that are not hex digits are ignored, and an odd count gets a trailing
                // 0, so "<ABC>" yields 0xAB, 0xC0.
                if (sb.Length % 2 == 1) sb.Append('0');
                for (int i = 0; i < sb.Length; i += 2) o.Add(Convert.ToByte(sb.ToString(i, 2), 16));
                return o.ToArray();
            }
            int end = t.Length - 1;
            for (int i = 1; i < end; i++)
            {
                char c = t[i];
                if (c != '\\') { o.Add((byte)c); continue; }
                // A backslash just before the closing delimiter ends decoding without emitting
                // anything.
                if (++i >= end) break;
                c = t[i];
                switch (c)
                {
                    case 'n': o.Add(10); break; case 'r': o.Add(13); break; case 't': o.Add(9); break;
                    case 'b': o.Add(8); break; case 'f': o.Add(12); break;
                    // A backslash before a line break is a continuation and adds no byte; after
                    // "\r" a following "\n" is skipped too.
                    case '\n': break;
                    case '\r': if (i + 1 < end && t[i + 1] == '\n') i++; break;
                    default:
                        if (c >= '0' && c <= '7')
                        {
                            int v = c - '0';
                            // Reads at most three octal digits, so "\101" gives 65. The byte cast
                            // keeps the low 8 bits, so "\777" (511) gives 255.
                            for (int k = 1; k < 3 && i + 1 < end && t[i + 1] >= '0' && t[i + 1] <= '7'; k++) v = v * 8 + (t[++i] - '0');
                            o.Add((byte)v);
                        }
                        else o.Add((byte)c);
                        break;
                }
            }
            return o.ToArray();
        }

        /// <summary>
        /// Only raw tokens beginning with "(" or "&lt;" count as strings for encryption.
        /// </summary>
        private static bool IsStr(PdfRaw r) { return r.T.Length > 0 && (r.T[0] == '(' || r.T[0] == '<'); }

        /// <summary>
        /// Returns a copy of the value with every string replaced by encrypted hex. Dictionaries
        /// and arrays are rebuilt recursively with the same keys and order; names, numbers and
        /// other values pass through unchanged.
        /// </summary>
        private static object Enc(object o, byte[] key)
        {
            PdfRaw r = o as PdfRaw;
            if (r != null)
            {
                if (!IsStr(r)) return o;
                byte[] iv = Rand(16);
                // Each string gets its own random IV, stored in front of the PKCS7 ciphertext, and
                // the file key is used directly with no per-object key.
                return new PdfRaw(Hex(Cat(iv, AesCbc(key, iv, StrBytes(r.T), true))));
            }
            PdfDict d = o as PdfDict;
            if (d != null)
            {
                PdfDict out2 = new PdfDict();
                foreach (KeyValuePair<string, object> kv in d) out2.Add(new KeyValuePair<string, object>(kv.Key, Enc(kv.Value, key)));
                return out2;
            }
            PdfArr a = o as PdfArr;
            if (a != null)
            {
                PdfArr a2 = new PdfArr();
                foreach (object q in a) a2.Add(Enc(q, key));
                return a2;
            }
            return o;
        }

        /// <summary>
        /// Returns the name's text, or null when the key holds anything other than a PdfName.
        /// </summary>
        private static string NameOf(PdfDict d, string k) { PdfName n = d[k] as PdfName; return n == null ? null : n.N; }

        // userPwd/ownerPwd — пароли; allow* — что оставить открытым
        public static byte[] Encrypt(byte[] plain, string userPwd, string ownerPwd,
            bool allowPrint, bool allowCopy, bool allowEdit)
        {
            MiniPdf doc = new MiniPdf(plain);
            // A trailer that already has an Encrypt entry is refused, so encryption is never
            // applied twice.
            if (doc.Trailer["Encrypt"] != null) throw new Exception(Lng.T("файл уже зашифрован"));

            byte[] fileKey = Rand(32);
            // With no owner password, a random base64 one is used that is never shown or kept, so
            // the owner password stays unknown.
            byte[] up = Pwd(userPwd), op = Pwd(string.IsNullOrEmpty(ownerPwd) ? Convert.ToBase64String(Rand(24)) : ownerPwd);
            byte[] vSalt = Rand(8), kSalt = Rand(8), oSalt = Rand(8), okSalt = Rand(8);
            byte[] iv0 = new byte[16];
            // U is 48 bytes: a 32-byte validation hash, then the 8-byte validation salt and the
            // 8-byte key salt. The user hashes use empty extra data.
            byte[] U = Cat(Hash2B(up, vSalt, new byte[0]), vSalt, kSalt);
            // UE is the file key encrypted under the key-salt hash with a zero IV and no padding:
            // 32 bytes in, 32 bytes out.
            byte[] UE = AesCbc(Hash2B(up, kSalt, new byte[0]), iv0, fileKey, false);
            // The owner hashes take the finished 48-byte U as extra data, so U must be built
            // before O and OE.
            byte[] O = Cat(Hash2B(op, oSalt, U), oSalt, okSalt);
            byte[] OE = AesCbc(Hash2B(op, okSalt, U), iv0, fileKey, false);

            // флаги разрешений (бит = 1 << (n-1))
            int p = unchecked((int)0xFFFFF0C0); // зарезервированные биты — единицы
            p |= (1 << 8) | (1 << 9); // всегда: заполнение форм, извлечение для спецвозможностей
            if (allowPrint) p |= (1 << 2) | (1 << 11); // печать, в том числе высокого качества
            if (allowEdit) p |= (1 << 3) | (1 << 5) | (1 << 10); // изменять, примечания, сборка документа
            // With all three allowed, p ends as 0xFFFFFFFC (-4); with none, it stays 0xFFFFF3C0
            // (-3136). The base already sets bits 7, 8 and 13 to 32.
            if (allowCopy) p |= 1 << 4;     // копирование текста и картинок
            // A 16-byte block: p little-endian, four 0xFF bytes, "Tadb" and four random bytes. The
            // "T" matches EncryptMetadata true.
            byte[] perms = Cat(BitConverter.GetBytes(p), new byte[] { 255, 255, 255, 255 }, Encoding.ASCII.GetBytes("Tadb"), Rand(4));
            // The permissions block is encrypted with the file key as one ECB block.
            byte[] Perms = AesEcb(fileKey, perms);

            // зашифровать строки и потоки объектов (кроме XRef/ObjStm)
            List<int> oldNums = doc.ObjectNumbers();
            // Sorted by object number, so objects are later written in ascending order.
            SortedDictionary<int, byte[]> changed = new SortedDictionary<int, byte[]>();
            int maxNum = 0;
            foreach (int num in oldNums)
            {
                byte[] stm;
                object v = doc.GetRaw(num, out stm);
                if (num > maxNum) maxNum = num;
                PdfDict d = v as PdfDict;
                if (d != null && stm != null)
                {
                    string tp = NameOf(d, "Type");
                    // Cross-reference and object streams are skipped, so they are not written and
                    // their numbers become free entries.
                    if (tp == "XRef" || tp == "ObjStm") continue;
                    PdfDict nd = (PdfDict)Enc(d, fileKey);
                    byte[] iv = Rand(16);
                    // The stored stream bytes are encrypted as they are, with any filters left in
                    // place, and prefixed with a fresh IV.
                    byte[] data = Cat(iv, AesCbc(fileKey, iv, stm, true));
                    // Length must be the encrypted size (IV plus padded data) or readers would cut
                    // the stream short.
                    nd["Length"] = new PdfRaw(data.Length.ToString());
                    byte[] head = Encoding.ASCII.GetBytes(num + " 0 obj\n" + MiniPdf.Ser(nd) + "\nstream\n");
                    changed[num] = Cat(head, data, Encoding.ASCII.GetBytes("\nendstream\nendobj\n"));
                }
                else if (v != null)
                {
                    // Objects without stream data are rewritten with their strings encrypted.
                    // Objects that GetRaw returns as null are left out and appear as free.
                    changed[num] = Encoding.ASCII.GetBytes(num + " 0 obj\n" + MiniPdf.Ser(Enc(v, fileKey)) + "\nendobj\n");
                }
            }

            // словарь шифрования — новым объектом без шифрования
            int encNum = maxNum + 1;
            // The encryption dictionary is built and serialized without Enc, because its O, U, OE,
            // UE and Perms strings must stay readable before any key is known.
            PdfDict edict = new PdfDict();
            edict["Filter"] = new PdfName("Standard"); edict["V"] = new PdfRaw("5"); edict["R"] = new PdfRaw("6");
            edict["Length"] = new PdfRaw("256");
            // One crypt filter, StdCF, using AESV3 with a 32-byte key, serves both streams and
            // strings.
            PdfDict sf = new PdfDict(); sf["AuthEvent"] = new PdfName("DocOpen"); sf["CFM"] = new PdfName("AESV3"); sf["Length"] = new PdfRaw("32");
            PdfDict cf = new PdfDict(); cf["StdCF"] = sf;
            edict["CF"] = cf; edict["StmF"] = new PdfName("StdCF"); edict["StrF"] = new PdfName("StdCF");
            edict["O"] = new PdfRaw(Hex(O)); edict["U"] = new PdfRaw(Hex(U));
            edict["OE"] = new PdfRaw(Hex(OE)); edict["UE"] = new PdfRaw(Hex(UE));
            edict["P"] = new PdfRaw(p.ToString()); edict["Perms"] = new PdfRaw(Hex(Perms));
            edict["EncryptMetadata"] = new PdfRaw("true");
            // Numbered one past the highest existing object, so it cannot collide with any other
            // number.
            changed[encNum] = Encoding.ASCII.GetBytes(encNum + " 0 obj\n" + MiniPdf.Ser(edict) + "\nendobj\n");

            // переписать файл целиком: все объекты заново, xref свой
            MemoryStream ms = new MemoryStream();
            // ASCII encoding turns the four characters after the second "%" into "?", so those
            // header bytes are set directly.
            byte[] head0 = Encoding.ASCII.GetBytes("%PDF-1.7\n%âãÏÓ\n"); head0[10] = 226; head0[11] = 227; head0[12] = 207; head0[13] = 211;
            ms.Write(head0, 0, head0.Length);
            Dictionary<int, long> offs = new Dictionary<int, long>();
            // Each object's offset is recorded just before it is written, and the xref table uses
            // those offsets.
            foreach (KeyValuePair<int, byte[]> kv in changed)
            {
                offs[kv.Key] = ms.Position;
                ms.Write(kv.Value, 0, kv.Value.Length);
            }
            long xref = ms.Position;
            int size = encNum + 1;
            // The table covers 0 through encNum in one section; entry 0 is always the head of the
            // free list.
            StringBuilder xr = new StringBuilder("xref\n0 " + size + "\n0000000000 65535 f \n");
            for (int i = 1; i < size; i++)
            {
                long off;
                // Each entry is exactly 20 bytes with a 10-digit offset. Numbers with no written
                // object are marked free with generation 65535.
                xr.Append(offs.TryGetValue(i, out off) ? off.ToString("0000000000") + " 00000 n \n" : "0000000000 65535 f \n");
            }
            PdfDict td = new PdfDict();
            td["Size"] = new PdfRaw(size.ToString());
            // Root and Info are copied as they are; the trailer itself is never encrypted.
            td["Root"] = doc.Trailer["Root"];
            if (doc.Trailer["Info"] != null) td["Info"] = doc.Trailer["Info"];
            td["Encrypt"] = new PdfRef(encNum, 0);
            PdfArr id = doc.Trailer["ID"] as PdfArr;
            // A missing or short ID is replaced by two copies of one random 16-byte hex string. An
            // existing ID is kept unchanged.
            if (id == null || id.Count < 2) { string hv = Hex(Rand(16)); id = new PdfArr(); id.Add(new PdfRaw(hv)); id.Add(new PdfRaw(hv)); }
            td["ID"] = id;
            // startxref points at the "xref" keyword, which begins right after the last object.
            xr.Append("trailer\n").Append(MiniPdf.Ser(td)).Append("\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            byte[] xb = Encoding.ASCII.GetBytes(xr.ToString());
            ms.Write(xb, 0, xb.Length);
            return ms.ToArray();
        }
    }

    // ===== Диалог защиты паролем =====
    internal class ProtectForm : Form
    {
        /// <summary>
        /// The two open-password boxes, the owner box and the checkboxes back the public properties
        /// that the caller reads after OK.
        /// </summary>
        private readonly TextBox p1 = new TextBox(), p2 = new TextBox(), owner = new TextBox();
        private readonly CheckBox print = new CheckBox(), copy = new CheckBox(), edit = new CheckBox(), show = new CheckBox();
        private readonly Label err = new Label();
        public string UserPwd { get { return p1.Text; } }
        public string OwnerPwd { get { return owner.Text; } }
        public bool AllowPrint { get { return print.Checked; } }
        public bool AllowCopy { get { return copy.Checked; } }
        public bool AllowEdit { get { return edit.Checked; } }

        /// <summary>
        /// Controls are placed top to bottom from a running y, and the client height comes from the
        /// final y. All sizes go through App.S.
        /// </summary>
        public ProtectForm()
        {
            Text = Lng.T("Защитить паролем — ") + "Construct PDF"; Font = App.F(9.5f); BackColor = App.Bar; ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.None;
            // The edit boxes fill what is left of the width after the margins and the 180-unit
            // label column.
            int W = App.S(500), mg = App.S(20), y = App.S(16), lw = App.S(180), ew = W - 2 * mg - lw;
            Func<string, Label> line = delegate(string t) { return new Label { Text = t, AutoSize = false, ForeColor = App.Text }; };

            Label note = line(Lng.T("Файл будет открываться только по паролю. Шифрование AES-256 — его понимают все современные программы для PDF."));
            note.Bounds = new Rectangle(mg, y, W - 2 * mg, App.S(40)); Controls.Add(note); y += App.S(46);

            foreach (KeyValuePair<string, TextBox> kv in new KeyValuePair<string, TextBox>[] {
                new KeyValuePair<string, TextBox>(Lng.T("Пароль на открытие:"), p1), new KeyValuePair<string, TextBox>(Lng.T("Повторите пароль:"), p2) })
            {
                Label l = line(kv.Key); l.Bounds = new Rectangle(mg, y + App.S(3), lw, App.S(22)); Controls.Add(l);
                kv.Value.Bounds = new Rectangle(mg + lw, y, ew, App.S(26)); kv.Value.UseSystemPasswordChar = true; Controls.Add(kv.Value);
                y += App.S(34);
            }
            show.Text = Lng.T("Показать пароль"); show.Bounds = new Rectangle(mg + lw, y - App.S(4), ew, App.S(24)); show.ForeColor = App.Text;
            // The toggle unmasks or masks all three password boxes together, the owner box
            // included.
            show.CheckedChanged += delegate { p1.UseSystemPasswordChar = p2.UseSystemPasswordChar = owner.UseSystemPasswordChar = !show.Checked; };
            Controls.Add(show); y += App.S(30);

            Label lp = line(Lng.T("Что можно делать с открытым файлом:"));
            lp.Font = App.F(9.5f, FontStyle.Bold); lp.Bounds = new Rectangle(mg, y, W - 2 * mg, App.S(22)); Controls.Add(lp); y += App.S(26);
            foreach (CheckBox cb in new CheckBox[] { print, copy, edit })
            {
                // Every permission starts allowed, so the caller gets no restrictions unless the
                // user clears a box.
                cb.Checked = true; cb.ForeColor = App.Text;
                cb.Bounds = new Rectangle(mg, y, W - 2 * mg, App.S(24)); Controls.Add(cb); y += App.S(26);
            }
            print.Text = Lng.T("Печатать"); copy.Text = Lng.T("Копировать текст и картинки"); edit.Text = Lng.T("Изменять (страницы, примечания, поля)");

            Label lo = line(Lng.T("Пароль владельца (снимает запреты):"));
            lo.Bounds = new Rectangle(mg, y + App.S(6), lw + App.S(60), App.S(22)); Controls.Add(lo);
            owner.Bounds = new Rectangle(mg + lw + App.S(60), y + App.S(3), ew - App.S(60), App.S(26)); owner.UseSystemPasswordChar = true; Controls.Add(owner);
            y += App.S(36);
            Label note2 = line(Lng.T("Запреты действуют, только если что-то снято выше. Пароль владельца можно не задавать — тогда снять запреты нельзя."));
            note2.ForeColor = App.TextDim; note2.Bounds = new Rectangle(mg, y, W - 2 * mg, App.S(36)); Controls.Add(note2); y += App.S(40);

            err.ForeColor = Color.FromArgb(200, 32, 42); err.Bounds = new Rectangle(mg, y, W - 2 * mg, App.S(22)); Controls.Add(err); y += App.S(26);
            Button ok = new Button { Text = Lng.T("Защитить…"), FlatStyle = FlatStyle.System, Bounds = new Rectangle(W - mg - App.S(230), y, App.S(120), App.S(32)) };
            Button can = new Button { Text = Lng.T("Отмена"), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.System, Bounds = new Rectangle(W - mg - App.S(100), y, App.S(100), App.S(32)) };
            ok.Click += delegate
            {
                // The dialog closes with OK only if the open password is non-empty and typed the
                // same twice. An owner password, when given, must differ from it; otherwise an
                // error is shown and the dialog stays open.
                if (p1.Text.Length == 0) { err.Text = Lng.T("Введите пароль."); return; }
                if (p1.Text != p2.Text) { err.Text = Lng.T("Пароли не совпадают."); return; }
                if (owner.Text.Length > 0 && owner.Text == p1.Text) { err.Text = Lng.T("Пароль владельца должен отличаться от пароля на открытие."); return; }
                DialogResult = DialogResult.OK;
            };
            // Enter runs the OK check, and Escape cancels via the Cancel button's DialogResult.
            Controls.Add(ok); Controls.Add(can); AcceptButton = ok; CancelButton = can;
            ClientSize = new Size(W, y + App.S(48));
            Shown += delegate { p1.Focus(); };
        }
    }

    // ===== Удаление персональных данных навсегда =====
    internal class RedactReport
    {
        public int Page, Chars, Objects, Images, Rasters, Pass;
        /// <summary>
        /// Success depends only on Left being empty; the counters and flags do not affect it.
        /// </summary>
        public bool Ok { get { return Left.Length == 0; } }
        public bool Shifted, OcrDrop;
        public string Left = "";
        public List<int> ImageFail = new List<int>();
    }

    internal static class RedactFind
    {
        /// <summary>
        /// One match on one page; Rects holds one padded box per line the match covers.
        /// </summary>
        public class Hit
        {
            public int Page;
            public string Kind, Text;
            public List<RectangleF> Rects = new List<RectangleF>();
            /// <summary>
            /// Shows the page number 1-based, so page 0 reads as 1.
            /// </summary>
            public override string ToString() { return Lng.T("стр. ") + (Page + 1) + " · " + Kind + ": " + Text; }
        }

        /// <summary>
        /// Names is indexed in step with Patterns, and Find reads kinds at the same index, so all
        /// three must stay in the same order.
        /// </summary>
        public static readonly string[] Names = new string[] { Lng.T("Паспорт (серия и номер)"), Lng.T("СНИЛС"), Lng.T("ИНН"), Lng.T("Телефон"), "E-mail", Lng.T("Номер банковской карты"), Lng.T("Счёт (20 цифр)") };
        /// <summary>
        /// Examples of matches: "123-456-789 01" for the 3-3-3-2 pattern, "+7 (912) 345-67-89" for
        /// phones and "1234 5678 9012 3456" for cards. The digit lookarounds stop matches that are
        /// part of longer digit runs.
        /// </summary>
        public static readonly string[] Patterns = new string[]
        {
            Lng.T(@"(?<!\d)\d{2}\s?\d{2}\s?(?:№|N|No\.?)\s?\d{6}(?!\d)|(?<!\d)\d{2}\s\d{2}\s\d{6}(?!\d)|(?<=паспорт[^\d]{0,30})\d{4}\s?\d{6}(?!\d)"),
            @"(?<!\d)\d{3}[- ]\d{3}[- ]\d{3}[- ]\d{2}(?!\d)",
            Lng.T(@"(?<=ИНН\s*:?\s*)\d{10,12}(?!\d)|(?<=ИНН\s*/\s*КПП\s*:?\s*)\d{10}"),
            @"(?:\+7|(?<!\d)8)[\s\-(]*\d{3}[\s\-)]*\d{3}[\s\-]*\d{2}[\s\-]*\d{2}(?!\d)",
            @"[\w.\-+]+@[\w\-]+(?:\.[\w\-]+)+",
            @"(?<!\d)(?:\d{4}[ \-]?){3}\d{4}(?!\d)",
            @"(?<!\d)\d{20}(?!\d)"
        };

        /// <summary>
        /// Goes through pages in order, calling step before each page with the index and page
        /// count; a false result throws OperationCanceledException. kinds needs at least as many
        /// entries as Patterns.
        /// </summary>
        public static List<Hit> Find(PdfDoc doc, bool[] kinds, string own, Func<int, int, bool> step = null)
        {
            List<Hit> res = new List<Hit>();
            // The claimed-position set is reset per call, so overlaps are removed only within one
            // search, and calls must not overlap.
            seen.Clear();
            for (int p = 0; p < doc.Count; p++)
            {
                if (step != null && !step(p, doc.Count)) throw new OperationCanceledException();
                PageText t = doc.GetText(p);
                if (t.Text.Length == 0) continue;
                // Patterns run in array order and the own phrase runs last on each page. Earlier
                // kinds claim characters first, and later matches touching them are dropped.
                for (int i = 0; i < Patterns.Length; i++)
                {
                    if (!kinds[i]) continue;
                    foreach (Match m in Regex.Matches(t.Text, Patterns[i], RegexOptions.IgnoreCase))
                        Add(res, t, p, Names[i], m.Index, m.Length);
                }
                if (!string.IsNullOrWhiteSpace(own))
                {
                    // Indices found in the lowercased text are applied to Text and Box, so Low
                    // must line up with them character for character.
                    string low = t.Low, nd = PageText.Norm(own.Trim());
                    int a = low.IndexOf(nd, StringComparison.Ordinal);
                    // Each search starts after the previous match, so phrase hits never overlap.
                    // The length check stops an endless loop if normalization leaves the phrase
                    // empty.
                    while (a >= 0 && nd.Length > 0) { Add(res, t, p, Lng.T("текст"), a, nd.Length); a = low.IndexOf(nd, a + nd.Length, StringComparison.Ordinal); }
                }
            }
            return res;
        }

        static readonly HashSet<string> seen = new HashSet<string>();
        static void Add(List<Hit> res, PageText t, int page, string kind, int a, int len)
        {
            // A match is dropped if any of its characters already belongs to an earlier hit;
            // otherwise all of them are claimed, even if no rectangle results.
            for (int i = a; i < a + len; i++) if (seen.Contains(page + ":" + i)) return;
            for (int i = a; i < a + len; i++) seen.Add(page + ":" + i);
            Hit h = new Hit { Page = page, Kind = kind, Text = t.Text.Substring(a, len).Replace("\r", " ").Replace("\n", " ") };
            RectangleF cur = RectangleF.Empty;
            // Character boxes merge while they stay on one line and do not step left. With a
            // current height of 10, a top shift of 4 merges, while a shift of 6 or a line wrap
            // starts a new box.
            for (int i = a; i < a + len && i < t.Box.Length; i++)
            {
                RectangleF r = t.Box[i]; if (r.IsEmpty) continue;
                if (!cur.IsEmpty && Math.Abs(r.Top - cur.Top) < cur.Height * 0.5f && r.Left >= cur.Left - 1f) cur = RectangleF.Union(cur, r);
                else { if (!cur.IsEmpty) h.Rects.Add(Pad(cur)); cur = r; }
            }
            if (!cur.IsEmpty) h.Rects.Add(Pad(cur));
            // Matches whose characters all have empty boxes produce no hit.
            if (h.Rects.Count > 0) res.Add(h);
        }
        /// <summary>
        /// Grows the box by 0.6 on every side, so width and height each grow by 1.2.
        /// </summary>
        static RectangleF Pad(RectangleF r) { return RectangleF.Inflate(r, 0.6f, 0.6f); }
    }
}
