/*
 * Parses a PDF page's content into operators, follows the graphics and text state to list the
 * objects the page draws, and turns moves, deletions and text replacements of those objects into
 * byte-range edits, which are then written back as an incremental update. Read joins the page's
 * content streams into one buffer, pc.All. Lex, Analyze and every edit builder work with offsets
 * into that buffer, so the Ops and Objs passed to an edit builder must come from lexing the same
 * bytes. Write splices the edits into the affected streams, compresses them and calls Append,
 * which adds the new objects and a cross-reference section after the unchanged original file. Text
 * edits resolve font data through PageContent (CodeMap, Glyphs) so that following glyphs stay
 * where they were.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PdfEditor
{
    // Shared content-stream analysis and rewriting.
    internal static class ContentStream
    {
        // --- Lexer ---------------------------------------------------------

        private static bool Ws(byte c)
        {
            // PDF whitespace bytes: NUL, tab, line feed, form feed, carriage return and space.
            return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32;
        }

        /// <summary>
        /// A delimiter ends a regular token such as a name, number or operator; Next reads each
        /// delimiter as the start of its own token.
        /// </summary>
        private static bool Delim(byte c)
        {
            return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%';
        }

        // Returns token (by offset): start, end, type (111=operator, 110=number, 120=other operand, 99=closing bracket)
        private static int[] Next(byte[] b, ref int p)
        {
            // Skips whitespace and comments. A comment runs up to the next CR or LF, and the next
            // pass of the loop consumes that byte as whitespace.
            while (p < b.Length)
            {
                if (Ws(b[p])) p++;
                else if (b[p] == '%') { while (p < b.Length && b[p] != 10 && b[p] != 13) p++; }
                else break;
            }
            // Null marks the end of input; Lex and every nested scan stop on it.
            if (p >= b.Length) return null;
            int s = p;
            byte c = b[p];
            // Literal string: the depth counts unescaped parentheses, so "(a(b)c)" ends at its
            // last ')'. A backslash skips itself and the following byte, so "\)" does not close
            // the string. With no closing ')', the token runs to the end of the buffer.
            if (c == '(')
            {
                int depth = 0;
                while (p < b.Length)
                {
                    byte d = b[p];
                    if (d == '\\') { p += 2; continue; }
                    if (d == '(') depth++;
                    else if (d == ')') { depth--; if (depth == 0) { p++; break; } }
                    p++;
                }
                return new int[] { s, p, 120 };
            }
            if (c == '<')
            {
                // "<<" opens a dictionary. Inner tokens are read recursively until a closing token
                // that starts with '>', so the whole dictionary, nested values included, becomes a
                // single operand token.
                if (p + 1 < b.Length && b[p + 1] == '<')
                {
                    p += 2;
                    int[] t;
                    do { t = Next(b, ref p); } while (t != null && !(t[2] == 99 && b[t[0]] == '>'));
                    return new int[] { s, p, 120 };
                }
                while (p < b.Length && b[p] != '>') p++;
                if (p < b.Length) p++;
                return new int[] { s, p, 120 };
            }
            // ">>", or a lone '>', comes back as a closing token of type 99; the dictionary loop
            // above waits for it.
            if (c == '>')
            {
                p += p + 1 < b.Length && b[p + 1] == '>' ? 2 : 1;
                return new int[] { s, p, 99 };
            }
            // An array is read like a dictionary. A nested array is consumed whole by the
            // recursive call, so the first ']' seen at this level closes this array.
            if (c == '[')
            {
                p++;
                int[] t;
                do { t = Next(b, ref p); } while (t != null && !(t[2] == 99 && b[t[0]] == ']'));
                return new int[] { s, p, 120 };
            }
            if (c == ']')
            {
                p++;
                return new int[] { s, p, 99 };
            }
            // Braces and a stray ')' become one-byte operand tokens, so scanning moves forward
            // even on them.
            if (c == '{' || c == '}' || c == ')')
            {
                p++;
                return new int[] { s, p, 120 };
            }
            // A name runs from '/' to the next whitespace or delimiter; the slash stays in the
            // token.
            if (c == '/')
            {
                p++;
                while (p < b.Length && !Ws(b[p]) && !Delim(b[p])) p++;
                return new int[] { s, p, 120 };
            }
            while (p < b.Length && !Ws(b[p]) && !Delim(b[p])) p++;
            bool num = true;
            // A regular token counts as a number when every byte is a digit, '.', '-' or '+'. For
            // example "-12.5" gets type 110, while "1e5" and "Tj" do not.
            for (int i = s; i < p; i++) { byte d = b[i]; if (!(d >= '0' && d <= '9') && d != '.' && d != '-' && d != '+') { num = false; break; } }
            if (num) return new int[] { s, p, 110 };
            string tok = Encoding.ASCII.GetString(b, s, p - s);
            // The keywords true, false and null are operands, not operators.
            if (tok == "true" || tok == "false" || tok == "null") return new int[] { s, p, 120 };
            return new int[] { s, p, 111 };
        }

        /// <summary>
        /// One operator. OpS..End covers its own bytes, Start is the offset of its first operand
        /// (OpS when it has none), and Args holds its operand tokens from Next in order. For BI,
        /// End lies just past the closing EI.
        /// </summary>
        public class Op { public string Name; public int Start, OpS, End; public List<int[]> Args = new List<int[]>(); }

        /// <summary>
        /// Collects operand tokens until an operator token arrives, then hands them to that
        /// operator. Closing tokens (type 99) are dropped, so a stray ']' or "&gt;&gt;" between
        /// operators is lost. Operands after the last operator are discarded.
        /// </summary>
        public static List<Op> Lex(byte[] b)
        {
            List<Op> ops = new List<Op>();
            List<int[]> args = new List<int[]>();
            int p = 0;
            while (true)
            {
                int[] t = Next(b, ref p);
                if (t == null) break;
                if (t[2] == 111)
                {
                    Op op = new Op();
                    op.Name = Encoding.ASCII.GetString(b, t[0], t[1] - t[0]);
                    op.OpS = t[0];
                    op.End = t[1];
                    // Start lets an edit replace an operator together with its operands, e.g.
                    // "(Hi) Tj" from '('.
                    op.Start = args.Count > 0 ? args[0][0] : t[0];
                    op.Args = args;
                    // The list now belongs to op, so a new list collects the next operator's
                    // operands.
                    args = new List<int[]>();
                    if (op.Name == "BI")
                    {
                        // inline image: skip binary data to EI
                        int q = p;
                        int[] k;
                        // Skips the image's key/value operands up to the ID operator; throws if
                        // the buffer ends first.
                        do { k = Next(b, ref q); if (k == null) throw new Exception(Lng.T("BI без ID")); }
                        while (!(k[2] == 111 && k[1] - k[0] == 2 && b[k[0]] == 'I' && b[k[0] + 1] == 'D'));
                        // Exactly one byte after ID is skipped; binary image data starts right
                        // after it.
                        q++; // one whitespace after ID
                        int ei = -1;
                        // Looks for "EI" with whitespace before it and whitespace, a delimiter or
                        // end of buffer after it, so an 'E','I' pair inside the image bytes is
                        // passed over unless it matches that pattern.
                        for (int i = q; i + 1 < b.Length; i++)
                        {
                            if (b[i] == 'E' && b[i + 1] == 'I' && i > 0 && Ws(b[i - 1]) && (i + 2 >= b.Length || Ws(b[i + 2]) || Delim(b[i + 2]))) { ei = i + 2; break; }
                        }
                        if (ei < 0) throw new Exception(Lng.T("BI без EI"));
                        // The operator spans BI through EI, and lexing resumes after EI, so the
                        // binary data never reaches the tokenizer.
                        op.End = ei;
                        p = ei;
                    }
                    ops.Add(op);
                }
                else if (t[2] != 99)
                    args.Add(t);
            }
            return ops;
        }

        // --- Matrices ------------------------------------------------------

        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Identity [a b c d e f]. Code in this class replaces matrices rather than writing into
        /// them, so this one instance can be handed out as a start value.
        /// </summary>
        private static readonly double[] Id = new double[] { 1, 0, 0, 1, 0, 0 };

        /// <summary>
        /// Product of PDF matrices [a b c d e f] (the 3x3 affine form, with points as row vectors).
        /// Mul(A, B) applies A first, then B. Example: translation [1 0 0 1 5 0] times scale [2 0 0
        /// 2 0 0] gives [2 0 0 2 10 0].
        /// </summary>
        public static double[] Mul(double[] A, double[] B)
        {
            return new double[] {
                A[0] * B[0] + A[1] * B[2], A[0] * B[1] + A[1] * B[3],
                A[2] * B[0] + A[3] * B[2], A[2] * B[1] + A[3] * B[3],
                A[4] * B[0] + A[5] * B[2] + B[4], A[4] * B[1] + A[5] * B[3] + B[5] };
        }

        /// <summary>
        /// Inverse of an affine matrix; throws when the determinant is almost zero. Example: [1 0 0
        /// 1 5 7] has d = 1 and gives [1 0 0 1 -5 -7].
        /// </summary>
        public static double[] Inv(double[] m)
        {
            double d = m[0] * m[3] - m[1] * m[2];
            if (Math.Abs(d) < 1e-12) throw new Exception(Lng.T("вырожденная матрица"));
            return new double[] { m[3] / d, -m[1] / d, -m[2] / d, m[0] / d,
                (m[2] * m[5] - m[3] * m[4]) / d, (m[1] * m[4] - m[0] * m[5]) / d };
        }

        private static string F(double v)
        {
            // Values within 1e-9 of zero are written as 0 rather than as a tiny fraction.
            if (Math.Abs(v) < 1e-9) v = 0;
            // Invariant culture keeps '.' as the decimal point. At most nine decimals are written
            // and trailing zeros are dropped, e.g. 2.0 -> "2" and 0.25 -> "0.25".
            return v.ToString("0.#########", IC);
        }

        /// <summary>
        /// Six matrix entries separated by spaces, ready to go before "cm" or "Tm".
        /// </summary>
        private static string M6(double[] m)
        {
            return F(m[0]) + " " + F(m[1]) + " " + F(m[2]) + " " + F(m[3]) + " " + F(m[4]) + " " + F(m[5]);
        }

        private static double Num(byte[] b, int[] a)
        {
            double v;
            string s = Encoding.ASCII.GetString(b, a[0], a[1] - a[0]);
            // An operand that does not parse reads as 0.
            return double.TryParse(s, NumberStyles.Float, IC, out v) ? v : 0;
        }

        /// <summary>
        /// Takes the last n operands, so extra leading operands are ignored. Returns null if there
        /// are fewer than n or any of them is not a number token; callers then leave their state
        /// unchanged.
        /// </summary>
        private static double[] Nums(byte[] b, Op op, int n)
        {
            if (op.Args.Count < n) return null;
            double[] r = new double[n];
            for (int i = 0; i < n; i++)
            {
                int[] a = op.Args[op.Args.Count - n + i];
                if (a[2] != 110) return null;
                r[i] = Num(b, a);
            }
            return r;
        }

        // --- Analysis ------------------------------------------------------

        public class Obj
        {
            /// <summary>
            /// Values of Type that other code names directly.
            /// </summary>
            public const int TEXT = 1, IMG = 3, FORM = 5;
            public int Type; // 1 text, 2 path, 3 image, 4 shading, 5 form
            /// <summary>
            /// Index in the op list of the operator that draws the object (the show, the painting
            /// operator, Do, BI or sh).
            /// </summary>
            public int OpIndex;
            /// <summary>
            /// Index of the object's first operator. For a path this is its first construction
            /// operator; for everything else it equals OpIndex.
            /// </summary>
            public int FirstOp;
            public double[] Ctm;
            public bool Clip;       // path ends with W/W*
            public bool InText;
            public bool LastInRun;  // last show of a consecutive run
            public bool TextClip;   // text render mode includes clipping
            public double[] Tm;     // text matrix at Tj
            /// <summary>
            /// Line matrix after the show; Transform sets it again after its inserted BT so that
            /// later relative moves still work.
            /// </summary>
            public double[] LmAfter;
            public string Font;
            /// <summary>
            /// Text state at the show: font size, character spacing, word spacing and horizontal
            /// scaling in percent.
            /// </summary>
            public double Fs = 1, Tc, Tw, Tz = 100;
        }

        // Walks the operators keeping graphics and text state; xobj gives the object type for a Do name (0 = skip).
        public static List<Obj> Analyze(byte[] b, List<Op> ops, Func<string, int> xobj)
        {
            List<Obj> res = new List<Obj>();
            // cm premultiplies this matrix, so it maps the current user space to the space the
            // stream started in.
            double[] ctm = Id;
            Stack<double[]> ctms = new Stack<double[]>();
            Stack<int> modes = new Stack<int>();
            bool inText = false;
            double[] tm = Id, lm = Id;
            double lead = 0;
            int mode = 0;
            string font = null;
            Stack<string> fonts = new Stack<string>();
            double fs = 1, tc = 0, tw = 0, tz = 100;
            // Saved text state for q/Q, as { fs, tc, tw, tz }.
            Stack<double[]> states = new Stack<double[]>();
            // -1 means no path is under construction.
            int pathStart = -1;
            bool clip = false;
            // Last show recorded in the current run; null outside a run.
            Obj last = null;
            for (int i = 0; i < ops.Count; i++)
            {
                Op op = ops[i];
                string n = op.Name;
                double[] v;
                switch (n)
                {
                    case "q":
                        ctms.Push(ctm); modes.Push(mode); fonts.Push(font);
                        states.Push(new double[] { fs, tc, tw, tz });
                        continue;
                    case "Q":
                        // An unbalanced Q is ignored rather than popping from an empty stack.
                        if (ctms.Count <= 0) continue;
                        ctm = ctms.Pop(); mode = modes.Pop(); font = fonts.Pop();
                        v = states.Pop();
                        fs = v[0]; tc = v[1]; tw = v[2]; tz = v[3];
                        continue;
                    case "Tc":
                        v = Nums(b, op, 1);
                        if (v != null) tc = v[0];
                        continue;
                    case "Tw":
                        v = Nums(b, op, 1);
                        if (v != null) tw = v[0];
                        continue;
                    case "Tz":
                        v = Nums(b, op, 1);
                        if (v != null) tz = v[0];
                        continue;
                    case "Tf":
                        {
                            // Tf needs a name operand two places from the end; otherwise the font
                            // is left unchanged.
                            if (op.Args.Count < 2 || b[op.Args[op.Args.Count - 2][0]] != '/') continue;
                            int[] fn = op.Args[op.Args.Count - 2];
                            // The font is stored without its slash, matching the keys of pc.Fonts.
                            font = Encoding.ASCII.GetString(b, fn[0] + 1, fn[1] - fn[0] - 1);
                            int[] sz = op.Args[op.Args.Count - 1];
                            // A non-numeric size keeps the previous size.
                            if (sz[2] == 110) fs = Num(b, sz);
                            continue;
                        }
                    case "cm":
                        v = Nums(b, op, 6);
                        // cm is concatenated before the current matrix: after "2 0 0 2 0 0 cm" on
                        // the identity, the user point (1,1) maps to (2,2).
                        if (v != null) ctm = Mul(v, ctm);
                        continue;
                    case "BT":
                        inText = true;
                        // BT resets both text and line matrix to identity and starts without a
                        // run.
                        tm = lm = Id;
                        last = null;
                        continue;
                    case "ET":
                        inText = false;
                        EndRun(ref last);
                        continue;
                    case "Tr":
                        v = Nums(b, op, 1);
                        // The render mode is truncated to an int; values 4 and up include
                        // clipping, which is tested below.
                        if (v != null) mode = (int)v[0];
                        continue;
                    case "TL":
                        v = Nums(b, op, 1);
                        if (v != null) lead = v[0];
                        continue;
                    case "Tm":
                        v = Nums(b, op, 6);
                        // Any explicit positioning ends the run: the previous show becomes the
                        // last of its run.
                        if (v != null) tm = lm = v;
                        EndRun(ref last);
                        continue;
                    case "Td":
                        v = Nums(b, op, 2);
                        // Td moves the line start within the line's own space. From lm = [1 0 0 1
                        // 100 700], "0 -14 Td" gives [1 0 0 1 100 686].
                        if (v != null) tm = lm = Mul(new double[] { 1, 0, 0, 1, v[0], v[1] }, lm);
                        EndRun(ref last);
                        continue;
                    case "TD":
                        v = Nums(b, op, 2);
                        if (v != null)
                        {
                            // TD also sets the leading to -ty, so a following T* repeats the same
                            // vertical step.
                            lead = -v[1];
                            tm = lm = Mul(new double[] { 1, 0, 0, 1, v[0], v[1] }, lm);
                        }
                        EndRun(ref last);
                        continue;
                    case "T*":
                        // T* moves down by the leading: with lead 14 it works like "0 -14 Td".
                        tm = lm = Mul(new double[] { 1, 0, 0, 1, 0, -lead }, lm);
                        EndRun(ref last);
                        continue;
                    case "Tj":
                    case "TJ":
                    case "\"":
                    case "'":
                        {
                            if (n == "\"")
                            {
                                // Nums reads the last two operands, and the last operand of '"' is
                                // the string, so the values come from the fallback. It reads the
                                // two operands before the string as word and character spacing (0
                                // when one does not parse).
                                v = Nums(b, op, 2) ?? (op.Args.Count >= 3 ? new double[] { Num(b, op.Args[op.Args.Count - 3]), Num(b, op.Args[op.Args.Count - 2]) } : null);
                                if (v != null) { tw = v[0]; tc = v[1]; }
                            }
                            if (n == "'" || n == "\"")
                            {
                                // ' and " first move to the next line, so they close the previous
                                // run and begin a new one.
                                tm = lm = Mul(new double[] { 1, 0, 0, 1, 0, -lead }, lm);
                                EndRun(ref last);
                            }
                            else if (last != null) last.LastInRun = false;
                            // A show with no glyph bytes gets no object, but it still cleared the
                            // previous show's LastInRun above.
                            if (!HasText(b, op, n == "TJ")) continue;
                            // tm is only moved by positioning operators, never by shows, so Tm
                            // here is the run's line start, not the glyph origin of this show.
                            Obj o = new Obj { Type = 1, OpIndex = i, FirstOp = i, Ctm = ctm, InText = inText, Tm = tm, LmAfter = lm, LastInRun = true, TextClip = mode >= 4, Font = font, Fs = fs, Tc = tc, Tw = tw, Tz = tz };
                            if (last != null && last.LastInRun) last.LastInRun = false;
                            res.Add(o);
                            last = o;
                            continue;
                        }
                    case "re":
                    case "c":
                    case "h":
                    case "l":
                    case "m":
                    case "v":
                    case "y":
                        // The first construction operator marks where the path starts; later ones
                        // are skipped until the path is painted or discarded.
                        if (pathStart >= 0) continue;
                        pathStart = i;
                        clip = false;
                        continue;
                    case "W":
                    case "W*":
                        // W/W* only marks the path; the clip applies when the painting operator
                        // ends the path.
                        clip = true;
                        continue;
                    case "f":
                    case "f*":
                    case "F":
                    case "S":
                    case "s":
                    case "B":
                    case "B*":
                    case "b":
                    case "b*":
                        // Each painting operator emits one path object that spans from its first
                        // construction operator, with the clip flag it collected.
                        if (pathStart >= 0) res.Add(new Obj { Type = 2, OpIndex = i, FirstOp = pathStart, Ctm = ctm, Clip = clip });
                        pathStart = -1;
                        clip = false;
                        continue;
                    case "n":
                        // "n" ends the path without painting, so a clip-only path produces no
                        // object.
                        pathStart = -1;
                        clip = false;
                        continue;
                    case "Do":
                        {
                            if (op.Args.Count < 1) continue;
                            int[] nm = op.Args[op.Args.Count - 1];
                            if (b[nm[0]] != '/') continue;
                            // XType(pc, name) is the kind of function expected here: 3 for images,
                            // 5 for forms, 0 to skip.
                            int type = xobj(Encoding.ASCII.GetString(b, nm[0] + 1, nm[1] - nm[0] - 1));
                            if (type != 0) res.Add(new Obj { Type = type, OpIndex = i, FirstOp = i, Ctm = ctm });
                            continue;
                        }
                    case "BI":
                        // An inline image is recorded with type 3, like an image XObject.
                        res.Add(new Obj { Type = 3, OpIndex = i, FirstOp = i, Ctm = ctm });
                        continue;
                    case "sh":
                        res.Add(new Obj { Type = 4, OpIndex = i, FirstOp = i, Ctm = ctm });
                        continue;
                    default:
                        continue;
                }
            }
            return res;
        }

        /// <summary>
        /// Closes a run: the show recorded last keeps LastInRun true, and the next show starts a
        /// new run.
        /// </summary>
        private static void EndRun(ref Obj lastShow)
        {
            if (lastShow != null) lastShow.LastInRun = true;
            lastShow = null;
        }

        // Whether the show is actually drawn (TJ with only numbers can have no text)
        private static bool HasText(byte[] b, Op op, bool arr)
        {
            // A show with no operands draws nothing.
            if (op.Args.Count == 0) return false;
            int[] a = op.Args[op.Args.Count - 1];
            // For Tj, ' and " the last operand is the string.
            if (!arr) return StrLen(b, a[0], a[1]) > 0;
            // A TJ whose operand is not an array is treated as drawing nothing.
            if (b[a[0]] != '[') return false;
            int p = a[0] + 1;
            while (p < a[1])
            {
                // Reads the array elements one by one and stops at its ']'.
                int[] t = Next(b, ref p);
                if (t == null || t[2] == 99) break;
                // Numbers in the array only move the pen; any non-empty string element means
                // glyphs are drawn.
                if ((b[t[0]] == '(' || b[t[0]] == '<') && StrLen(b, t[0], t[1]) > 0) return true;
            }
            return false;
        }

        // Length (bytes) of text inside a PDF string literal (without ends)
        private static int StrLen(byte[] b, int s, int e)
        {
            // For a literal string this is the raw byte count between the parentheses, escapes
            // included: "(ab)" gives 2 and "()" gives 0.
            if (b[s] == '(') return e - s - 2;
            // For a hex string this counts non-whitespace digits: "<4142>" gives 4 and "<>" gives
            // 0.
            if (b[s] == '<') { int n = 0; for (int i = s + 1; i < e - 1; i++) if (!Ws(b[i])) n++; return n; }
            return 0;
        }

        private static string Src(byte[] b, int s, int e)
        {
            // Copies source bytes into a string with the same code page that W writes with, so
            // operands copied into an edit come out as the same bytes.
            return Encoding.GetEncoding(28591).GetString(b, s, e - s);
        }

        // Edits that transform an object by u (in device space) and back, so everything
        // except it stays the same. Works for text shows and paths/images.
        public static List<Edit> Transform(byte[] b, List<Op> ops, Obj o, double[] u)
        {
            // Inserting "TF cm" makes the new CTM equal to TF times ctm, which is ctm times u. The
            // object's own points therefore get their usual mapping followed by u. Example: with
            // ctm a pure translation, TF equals u.
            double[] TF = Mul(Mul(o.Ctm, u), Inv(o.Ctm));
            // q saves the graphics state so that the Q after the object restores the original CTM.
            string pre = "q " + M6(TF) + " cm\n";
            Op op = ops[o.OpIndex];
            List<Edit> es = new List<Edit>();
            if (o.Type == 1)
            {
                // This works only for the last show of a run. A following show in the same run
                // starts where this one's advance ends, and moving it would drag that show along.
                // It works only for the first show of a run too: o.Tm is the run's line start, so
                // a show after another on the line would be drawn over that one.
                // Clipping render modes are refused because the clip would end at the inserted ET.
                if (!o.InText || !o.LastInRun || o.TextClip) return null;
                // For Tj/TJ, looks back to the last positioning operator; an earlier show on the
                // same line means this show does not start at o.Tm, so the edit is refused.
                if (op.Name == "Tj" || op.Name == "TJ")
                    for (int j = o.OpIndex - 1; j >= 0; j--)
                    {
                        string n = ops[j].Name;
                        if (n == "BT" || n == "Tm" || n == "Td" || n == "TD" || n == "T*") break;
                        if (n == "Tj" || n == "TJ" || n == "'" || n == "\"") return null;
                    }
                string s;
                // Tj and TJ are copied whole with their operands. For ' and ", only the string is
                // kept and is shown with Tj, because the line move they make is already part of
                // o.Tm.
                if (op.Name == "Tj" || op.Name == "TJ") s = Src(b, op.Start, op.End);
                else
                {
                    int[] a = op.Args[op.Args.Count - 1];
                    s = Src(b, a[0], a[1]) + " Tj";
                }
                string settings = "";
                // '"' also sets word and character spacing. Those are re-emitted before the ET, so
                // they apply to the moved show and stay in effect afterwards, as the original
                // operator left them.
                if (op.Name == "\"")
                {
                    // Without three operands there is nothing to copy for Tw and Tc.
                    if (op.Args.Count < 3) return null;
                    settings = Src(b, op.Args[0][0], op.Args[0][1]) + " Tw "
                        + Src(b, op.Args[1][0], op.Args[1][1]) + " Tc\n";
                }
                // Replaces the show with: end the text object, wrap a new BT/ET holding the show
                // at its line start inside q TF cm ... Q, then reopen a text object at the old
                // line matrix so later operators continue from the same place.
                string post = "\n" + settings + "ET\n" + pre + "BT\n" + M6(o.Tm) + " Tm\n" + s + "\nET\nQ\nBT\n"
                    + M6(o.LmAfter) + " Tm\n";
                es.Add(new Edit { Pos = op.Start, Len = op.End - op.Start, Text = post });
                return es;
            }
            // A clipping path is not moved, because the clip it sets would also be wrapped and
            // would end at the inserted Q.
            if (o.Type == 2 && o.Clip) return null;
            // Paths are wrapped from their first construction operator through the painting
            // operator; other objects wrap just their own operator.
            int s0 = ops[o.FirstOp].Start;
            es.Add(new Edit { Pos = s0, Len = 0, Text = "\n" + pre });
            es.Add(new Edit { Pos = op.End, Len = 0, Text = "\nQ\n" });
            return es;
        }

        // Deletion of an object: text (run or single Tj/TJ/'/") or vector path/inline image
        public static List<Edit> Delete(byte[] b, List<Op> ops, Obj o)
        {
            // Without PageContent, deleting a show that is not last in its run returns null.
            return Delete(b, ops, o, null);
        }

        // pc is needed only to delete "in the middle" of a Tj/TJ by glyph units; otherwise
        // deleting such a show returns null.
        public static List<Edit> Delete(byte[] b, List<Op> ops, Obj o, PageContent pc)
        {
            Op op = ops[o.OpIndex];
            List<Edit> es = new List<Edit>();
            if (o.Type == 1)
            {
                // A show followed by another in the same run cannot simply be removed, since the
                // next show starts where this one's advance ends.
                if (!o.LastInRun)
                {
                    // Not the last show of a run: cut the show's text out instead of shifting, compensating
                    // the advance with a TJ displacement.
                    if (pc == null || (op.Name != "Tj" && op.Name != "TJ")) return null;
                    GlyphW gl = Glyphs(pc, o.Font);
                    if (gl == null) return null;
                    // Advance is the show's width in text space; NaN when a glyph width is
                    // unknown.
                    double adv = Advance(b, op, o, gl);
                    if (double.IsNaN(adv)) return null;
                    double tj = AdvToTJ(o, adv);
                    if (double.IsNaN(tj)) return null;
                    // Example: an advance of 5 with Fs 10 and Tz 100 gives a TJ number of -500,
                    // which moves the pen 5 units right without drawing anything.
                    es.Add(new Edit { Pos = op.Start, Len = op.End - op.Start, Text = " [" + F(tj) + "] TJ " });
                    return es;
                }
                // The last show in a run can be dropped; the leading space keeps the neighbouring
                // tokens apart.
                string one = " ";
                // A deleted ' is replaced by T* so that later shows still start on the next line.
                if (op.Name == "'") one = " T* ";
                else if (op.Name == "\"")
                {
                    if (op.Args.Count < 3) return null;
                    // A deleted '"' keeps its spacing settings and its line move.
                    one = " " + Src(b, op.Args[0][0], op.Args[0][1]) + " Tw "
                        + Src(b, op.Args[1][0], op.Args[1][1]) + " Tc T* ";
                }
                es.Add(new Edit { Pos = op.Start, Len = op.End - op.Start, Text = one });
                return es;
            }
            if (o.Type == 2 && o.Clip)
            {
                // For a clipping path the painting operator becomes "n": the clip stays in force,
                // but nothing is painted.
                es.Add(new Edit { Pos = op.OpS, Len = op.End - op.OpS, Text = "n" });
                return es;
            }
            // Other objects are cut from their first operator's operands through their last
            // operator.
            int s0 = ops[o.FirstOp].Start;
            es.Add(new Edit { Pos = s0, Len = op.End - s0, Text = " " });
            return es;
        }

        // --- Text operators: deletion / replacement --------------------------

        // Maps (best effort): character -> code (hex, 1 or 2 bytes), from the base encoding (1-byte, Differences/WinAnsi) and ToUnicode.
        // map == null only when nothing could be determined.
        public static Dictionary<char, string> CodeMap(PageContent pc, string fontName, out bool wide)
        {
            wide = false;
            if (pc.Fonts == null || fontName == null) return null;
            PdfDict fd = pc.Mp.Resolve(pc.Fonts[fontName]) as PdfDict;
            if (fd == null) return null;
            PdfName st = fd["Subtype"] as PdfName;
            if (st != null && st.N == "Type0")
            {
                PdfName enc = fd["Encoding"] as PdfName;
                if (enc == null || (enc.N != "Identity-H" && enc.N != "Identity-V")) return null;
                wide = true;
            }
            else if (st == null) return null;
            bool type3 = st != null && st.N == "Type3";
            Dictionary<char, string> map = new Dictionary<char, string>();
            if (!wide)
            {
                // Simple font: reads the base encoding, or a Differences dictionary, to learn
                // which byte codes keep their ASCII meaning.
                object encObj = pc.Mp.Resolve(fd["Encoding"]);
                PdfName en = encObj as PdfName;
                PdfDict ediff = encObj as PdfDict;
                // No Encoding entry, or one of these three names, counts as a base that leaves
                // printable ASCII in place for this mapping.
                bool winAnsi = encObj == null || (en != null && (en.N == "WinAnsiEncoding" || en.N == "StandardEncoding" || en.N == "MacRomanEncoding"));
                HashSet<int> diff = new HashSet<int>();
                if (ediff != null)
                {
                    PdfName be = ediff["BaseEncoding"] as PdfName;
                    winAnsi = be == null || be.N == "WinAnsiEncoding" || be.N == "StandardEncoding" || be.N == "MacRomanEncoding";
                    // In Differences, a number sets the current code and each following name takes
                    // the next code; e.g. [65 /a /b] marks 65 and 66 as redefined.
                    PdfArr d = pc.Mp.Resolve(ediff["Differences"]) as PdfArr;
                    if (d != null)
                    {
                        int cur = 0;
                        foreach (object o in d)
                        {
                            PdfRaw r = o as PdfRaw;
                            int v;
                            if (r != null && int.TryParse(r.T, out v)) cur = v; else diff.Add(cur++);
                        }
                    }
                }
                // Printable ASCII 32..126 maps to its own byte code, e.g. 'A' -> "41", except
                // codes redefined by Differences. Type3 fonts get no such default.
                if (winAnsi && !type3)
                {
                    for (int i = 32; i < 127; i++)
                    {
                        if (diff.Contains(i)) continue;
                        map[(char)i] = i.ToString("X2");
                    }
                }
            }
            PdfRef tu = fd["ToUnicode"] as PdfRef;
            // Without a ToUnicode CMap, the base mapping is the result, or null when it is empty.
            if (tu == null) return map.Count > 0 ? map : null;
            byte[] cm = pc.Mp.StreamOf(tu.Num);
            if (cm == null) return map.Count > 0 ? map : null;
            List<string> toks = new List<string>();
            int q = 0;
            while (true)
            {
                // The CMap is tokenized with the content lexer: keywords come out as operators and
                // hex codes as string operands.
                int[] t = Next(cm, ref q);
                if (t == null) break;
                toks.Add(Encoding.GetEncoding(28591).GetString(cm, t[0], t[1] - t[0]));
            }
            HashSet<char> wins = new HashSet<char>();
            for (int i = 0; i < toks.Count; i++)
            {
                if (toks[i] == "beginbfchar")
                {
                    for (i++; i + 1 < toks.Count && toks[i] != "endbfchar"; i += 2)
                    {
                        string cs = Hex(toks[i]), u = Uni(toks[i + 1]);
                        // A bfchar entry overrides a mapping from the base encoding, but among
                        // bfchar entries the first one for a character is kept (tracked in wins).
                        if (cs != null && u != null && u.Length == 1 && (!map.ContainsKey(u[0]) || !wins.Contains(u[0]))) { map[u[0]] = cs; wins.Add(u[0]); }
                    }
                }
                else if (toks[i] == "beginbfrange")
                {
                    for (i++; i + 2 < toks.Count && toks[i] != "endbfrange"; i += 3)
                    {
                        // bfrange gives triples: start code, end code, and either one destination
                        // or an array of destinations.
                        string s1 = Hex(toks[i]), e1 = Hex(toks[i + 1]), dst = toks[i + 2];
                        if (s1 == null || e1 == null || s1.Length != e1.Length) continue;
                        int a = Convert.ToInt32(s1, 16), b = Convert.ToInt32(e1, 16);
                        // Ranges spanning more than 65535 codes are skipped.
                        if (b - a > 65535) continue;
                        if (dst.StartsWith("["))
                        {
                            int p = 1;
                            byte[] rb = Encoding.GetEncoding(28591).GetBytes(dst);
                            for (int c = a; ; c++)
                            {
                                int[] t = Next(rb, ref p);
                                if (t == null || t[2] == 99) break;
                                string u = Uni(Encoding.GetEncoding(28591).GetString(rb, t[0], t[1] - t[0]));
                                // Array form: the codes from the start code onward take the
                                // array's characters in order, and new codes are padded to the
                                // width of the start code; entries for characters already mapped
                                // are skipped.
                                if (u != null && u.Length == 1 && !map.ContainsKey(u[0])) map[u[0]] = c.ToString("X" + s1.Length);
                            }
                        }
                        else
                        {
                            string u = Uni(dst);
                            if (u == null || u.Length != 1) continue;
                            for (int c = a; c <= b; c++)
                            {
                                // Single destination: consecutive codes get consecutive
                                // characters. <0041> <0043> <0061> maps a, b, c to 0041, 0042,
                                // 0043, without replacing earlier mappings.
                                char ch = (char)(u[0] + (c - a));
                                if (!map.ContainsKey(ch)) map[ch] = c.ToString("X" + s1.Length);
                            }
                        }
                    }
                }
            }
            return map;
        }

        private static string Hex(string t)
        {
            // Hex strips the angle brackets, spaces and newlines and returns uppercase digits;
            // anything not starting with '<', or empty inside, gives null.
            if (t.Length < 2 || t[0] != '<') return null;
            string h = t.Substring(1, t.Length - 2).Replace(" ", "").Replace("\n", "");
            return h.Length > 0 ? h.ToUpperInvariant() : null;
        }

        // Number from a PDF object; NaN when it is not a number
        private static double NumOf(object x)
        {
            PdfRaw r = x as PdfRaw;
            double v;
            // Reads a raw PDF number; a name, array, reference or missing value gives NaN.
            return r != null && double.TryParse(r.T, NumberStyles.Float, IC, out v) ? v : double.NaN;
        }

        private static string Uni(string t)
        {
            string h = Hex(t);
            // Reads the destination as UTF-16 units, four hex digits each; an odd number of units
            // gives null. Callers accept only single-unit results.
            if (h == null || h.Length % 4 != 0) return null;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < h.Length; i += 4) sb.Append((char)Convert.ToInt32(h.Substring(i, 4), 16));
            return sb.ToString();
        }

        /// <summary>
        /// Widths are kept in glyph units and multiplied by Scale (0.001, or FontMatrix[0] for
        /// Type3) and the font size in GlyphAdv.
        /// </summary>
        public class GlyphW // width in text space (thousandths, then * matrix); Wide: text codes 2 bytes
        {
            /// <summary>
            /// Code -&gt; width in glyph units; codes not listed use Def when HasDef is set.
            /// </summary>
            public Dictionary<int, double> W = new Dictionary<int, double>();
            public bool Wide;
            public double Def;
            public bool HasDef;
            public double Scale = 0.001;
        }

        // GlyphW == null when widths are unknown (no Widths, unexpected encoding): splits are not done
        public static GlyphW Glyphs(PageContent pc, string fontName)
        {
            if (pc == null || pc.Fonts == null || fontName == null || pc.Fonts[fontName] == null) return null;
            PdfDict f = pc.Mp.Resolve(pc.Fonts[fontName]) as PdfDict;
            if (f == null) return null;
            PdfName st = f["Subtype"] as PdfName;
            if (st == null) return null;
            // Any malformed width entry gives null for the whole font rather than partial widths.
            GlyphW g = new GlyphW();
            if (st.N == "Type0")
            {
                PdfName enc = f["Encoding"] as PdfName;
                // Only Identity-H/V Type0 fonts are handled, since only then is a two-byte code
                // the CID used as a key in W.
                if (enc == null || (enc.N != "Identity-H" && enc.N != "Identity-V")) return null;
                g.Wide = true;
                PdfArr desc = pc.Mp.Resolve(f["DescendantFonts"]) as PdfArr;
                if (desc == null || desc.Count == 0) return null;
                PdfDict cid = pc.Mp.Resolve(desc[0]) as PdfDict;
                if (cid == null) return null;
                // DW defaults to 1000 glyph units when it is absent.
                double d = NumOf(pc.Mp.Resolve(cid["DW"]));
                g.Def = double.IsNaN(d) ? 1000 : d; g.HasDef = true;
                PdfArr W = pc.Mp.Resolve(cid["W"]) as PdfArr;
                if (W != null)
                    for (int i = 0; i < W.Count; )
                    {
                        double c0 = NumOf(pc.Mp.Resolve(W[i]));
                        if (double.IsNaN(c0) || i + 1 >= W.Count) return null;
                        object nx = pc.Mp.Resolve(W[i + 1]);
                        PdfArr arr = nx as PdfArr;
                        // Form "c [w1 w2 ...]": consecutive codes from c take the listed widths.
                        if (arr != null)
                        {
                            int c = (int)c0;
                            foreach (object o in arr)
                            {
                                double w = NumOf(pc.Mp.Resolve(o));
                                if (double.IsNaN(w)) return null;
                                g.W[c++] = w;
                            }
                            i += 2;
                        }
                        else
                        {
                            if (i + 2 >= W.Count) return null;
                            // Form "c1 c2 w": every code from c1 to c2 gets w; ranges over 65535
                            // codes give null.
                            double c1 = NumOf(nx), w = NumOf(pc.Mp.Resolve(W[i + 2]));
                            if (double.IsNaN(c1) || double.IsNaN(w) || c1 - c0 > 65535) return null;
                            for (int c = (int)c0; c <= (int)c1; c++) g.W[c] = w;
                            i += 3;
                        }
                    }
                return g;
            }
            if (st.N == "Type3")
            {
                PdfArr mt = pc.Mp.Resolve(f["FontMatrix"]) as PdfArr;
                if (mt == null || mt.Count < 1) return null;
                // Type3 widths are in glyph space, so the first FontMatrix entry replaces the
                // usual 0.001.
                g.Scale = NumOf(pc.Mp.Resolve(mt[0]));
                if (double.IsNaN(g.Scale)) return null;
            }
            PdfArr ws = pc.Mp.Resolve(f["Widths"]) as PdfArr;
            double fc = NumOf(pc.Mp.Resolve(f["FirstChar"]));
            if (ws == null || double.IsNaN(fc)) return null;
            for (int i = 0; i < ws.Count; i++)
            {
                double w = NumOf(pc.Mp.Resolve(ws[i]));
                if (double.IsNaN(w)) return null;
                // Widths[i] belongs to code FirstChar + i.
                g.W[(int)fc + i] = w;
            }
            PdfDict fd = pc.Mp.Resolve(f["FontDescriptor"]) as PdfDict;
            double mw = fd != null ? NumOf(pc.Mp.Resolve(fd["MissingWidth"])) : double.NaN;
            // Codes outside Widths use MissingWidth from the descriptor, or 0.
            g.Def = double.IsNaN(mw) ? 0 : mw; g.HasDef = true;
            return g;
        }

        // Text-space advance of a glyph with the current font size, character/word spacing and scaling.
        // NaN = width of this glyph is unknown.
        private static double GlyphAdv(Obj o, GlyphW g, int code, bool oneByte)
        {
            double w;
            if (!g.W.TryGetValue(code, out w))
            {
                if (!g.HasDef) return double.NaN;
                w = g.Def;
            }
            // Example: width 500, Scale 0.001, Fs 12, Tc 0.5, Tz 100 gives (6 + 0.5) * 1 = 6.5.
            // Word spacing is added only for single-byte code 32.
            return (w * g.Scale * o.Fs + o.Tc + (oneByte && code == 32 ? o.Tw : 0)) * o.Tz / 100.0;
        }

        // Text-space displacement by TJ number (thousandths)
        private static double NumAdv(Obj o, double n)
        {
            // A TJ number moves the pen left by n/1000 of the font size, scaled by Tz: n = -250
            // with Fs 12 and Tz 100 moves 3 units to the right.
            return -n / 1000.0 * o.Fs * o.Tz / 100.0;
        }

        // Text-space advance -> TJ number displacement (for insertion to display the same width), NaN if Tfs=0
        private static double AdvToTJ(Obj o, double adv)
        {
            // Inverse of NumAdv. An advance of 3 with Fs 12 and Tz 100 gives -250.
            double fz = o.Fs * o.Tz / 100.0;
            return Math.Abs(fz) < 1e-9 ? double.NaN : -adv * 1000.0 / fz;
        }

        /// <summary>
        /// Decodes a string token into its raw bytes, following PDF escape rules for literals and
        /// hex digit pairs for hex strings.
        /// </summary>
        private static List<byte> StrBytes(byte[] b, int s, int e)
        {
            List<byte> raw = new List<byte>();
            if (b[s] == '<')
            {
                StringBuilder sb = new StringBuilder();
                for (int i = s + 1; i < e - 1; i++) if (!Ws(b[i])) sb.Append((char)b[i]);
                // An odd count of hex digits gets a trailing 0: "<414>" gives 41 40.
                if (sb.Length % 2 == 1) sb.Append('0');
                for (int i = 0; i < sb.Length; i += 2) raw.Add(Convert.ToByte(sb.ToString(i, 2), 16));
            }
            else
            {
                for (int i = s + 1; i < e - 1; i++)
                {
                    byte c = b[i];
                    if (c != '\\') { raw.Add(c); continue; }
                    if (++i >= e - 1) break;
                    c = b[i];
                    switch (c)
                    {
                        // A backslash before a line break continues the line and adds no byte; for
                        // CR LF both bytes are skipped.
                        case (byte)'\n': break;
                        case (byte)'n': raw.Add(10); break;
                        case (byte)'r': raw.Add(13); break;
                        case (byte)'t': raw.Add(9); break;
                        case (byte)'b': raw.Add(8); break;
                        case (byte)'f': raw.Add(12); break;
                        case (byte)'\r':
                            if (i + 1 < e - 1 && b[i + 1] == '\n') i++;
                            break;
                        default:
                            if (c >= '0' && c <= '7')
                            {
                                int v = 0;
                                // Up to three octal digits form one byte, e.g. "\101" gives 65.
                                // The loop leaves i one past the digits, and the step back lets
                                // the outer loop continue from there.
                                for (int k = 0; k < 3 && i < e - 1 && b[i] >= '0' && b[i] <= '7'; i++, k++) v = v * 8 + (b[i] - '0');
                                i--;
                                raw.Add((byte)v);
                            }
                            else raw.Add(c);
                            break;
                    }
                }
            }
            return raw;
        }

        // Text-space advance of a show with the current text state (no Tm/Td). NaN = unknown.
        private static double Advance(byte[] b, Op op, Obj o, GlyphW g)
        {
            if (op.Args.Count == 0) return double.NaN;
            // The string or array is the last operand; for ' and " the earlier operands are
            // spacing values and are not counted.
            int[] s = op.Args[op.Args.Count - 1];
            List<int[]> parts = new List<int[]>();
            if (op.Name == "TJ")
            {
                if (b[s[0]] != '[') return double.NaN;
                int p = s[0] + 1;
                while (p < s[1])
                {
                    int[] t = Next(b, ref p);
                    if (t == null || t[2] == 99) break;
                    parts.Add(t);
                }
            }
            else parts.Add(s);
            double adv = 0;
            foreach (int[] t in parts)
            {
                // Numbers in a TJ array add their displacement; strings add the advance of each
                // glyph.
                if (t[2] == 110) { adv += NumAdv(o, Num(b, t)); continue; }
                if (b[t[0]] != '(' && b[t[0]] != '<') return double.NaN;
                List<byte> raw = StrBytes(b, t[0], t[1]);
                if (g.Wide)
                {
                    // Two-byte fonts need an even byte count; each pair forms a big-endian code,
                    // e.g. 00 41 -> 65.
                    if (raw.Count % 2 == 1) return double.NaN;
                    for (int i = 0; i < raw.Count; i += 2)
                    {
                        double w = GlyphAdv(o, g, raw[i] * 256 + raw[i + 1], false);
                        if (double.IsNaN(w)) return double.NaN; adv += w;
                    }
                }
                else foreach (byte c in raw) { double w = GlyphAdv(o, g, c, true); if (double.IsNaN(w)) return double.NaN; adv += w; }
            }
            return adv;
        }

        // Removes the glyphs marked in cov (one flag per glyph code of the show) from a Tj/TJ/'/" show,
        // replacing each with a displacement of its advance so the rest stays in place.
        // Returns the replacement text, or null when the show can't be parsed or glyph widths are unknown.
        public static string PunchShow(byte[] b, Op op, Obj o, PageContent pc, bool[] cov)
        {
            // cov must hold exactly one flag per glyph code in the show, in order; any mismatch
            // gives null.
            if (op == null || o == null || cov == null || op.Args.Count == 0) return null;
            if (op.Name != "Tj" && op.Name != "TJ" && op.Name != "'" && op.Name != "\"") return null;
            GlyphW g = Glyphs(pc, o.Font);
            if (g == null) return null;
            int[] s = op.Args[op.Args.Count - 1];
            List<int[]> parts = new List<int[]>();
            if (op.Name == "TJ")
            {
                if (b[s[0]] != '[') return null;
                int p = s[0] + 1;
                while (p < s[1])
                {
                    int[] t = Next(b, ref p);
                    if (t == null || t[2] == 99) break;
                    parts.Add(t);
                }
            }
            else parts.Add(s);
            List<string> seq = new List<string>();
            StringBuilder cur = new StringBuilder();
            int ci = 0;
            // Bytes per glyph code: 2 for Identity Type0 fonts, 1 otherwise.
            int cs = g.Wide ? 2 : 1;
            foreach (int[] t in parts)
            {
                if (t[2] == 110)
                {
                    FlushHex(cur, seq);
                    // Existing TJ numbers are kept, each as its own element.
                    seq.Add(F(Num(b, t)));
                    continue;
                }
                if (b[t[0]] != '(' && b[t[0]] != '<') return null;
                List<byte> raw = StrBytes(b, t[0], t[1]);
                if (cs == 2 && raw.Count % 2 == 1) return null;
                for (int i = 0; i + cs <= raw.Count; i += cs)
                {
                    if (ci >= cov.Length) return null;
                    int code = cs == 2 ? raw[i] * 256 + raw[i + 1] : raw[i];
                    if (cov[ci])
                    {
                        FlushHex(cur, seq);
                        // A removed glyph becomes a TJ number with the same advance, so the glyphs
                        // after it keep their positions.
                        double adv = GlyphAdv(o, g, code, cs == 1);
                        double prim = AdvToTJ(o, adv);
                        if (double.IsNaN(adv) || double.IsNaN(prim)) return null;
                        // A zero-width glyph is dropped without leaving a number.
                        if (Math.Abs(prim) > 1e-6) seq.Add(F(prim));
                    }
                    else
                        for (int q = 0; q < cs; q++) cur.Append(raw[i + q].ToString("X2"));
                    ci++;
                }
            }
            // Every flag must be used; a shorter show than cov gives null.
            if (ci != cov.Length) return null;
            FlushHex(cur, seq);
            // A show left without parts gives null instead of an empty array.
            if (seq.Count == 0) return null;
            string pre = "";
            // ' and " keep their line move, and '"' also its spacing, before the new TJ.
            if (op.Name == "'") pre = "T* ";
            else if (op.Name == "\"")
            {
                if (op.Args.Count < 3) return null;
                pre = Src(b, op.Args[0][0], op.Args[0][1]) + " Tw "
                    + Src(b, op.Args[1][0], op.Args[1][1]) + " Tc T* ";
            }
            return " " + pre + "[" + string.Join(" ", seq.ToArray()) + "] TJ ";
        }

        /// <summary>
        /// Moves the collected hex digits into parts as one hex string and empties the builder;
        /// does nothing when it is empty.
        /// </summary>
        private static void FlushHex(StringBuilder cur, List<string> parts)
        {
            if (cur.Length == 0) return;
            parts.Add("<" + cur + ">");
            cur.Clear();
        }

        // Horizontal "kerning" per glyph code: the TJ number that follows a code when it ends a string
        // segment (0 otherwise), over all shows of the font in objs. Per code the median is taken;
        // dflt is the median over all codes.
        private static Dictionary<int, double> Kern(byte[] b, List<Op> ops, List<Obj> objs, string font, bool wide, out double dflt)
        {
            // With objs null there is no kerning table: the result is null and dflt is 0.
            dflt = 0;
            Dictionary<int, List<double>> per = new Dictionary<int, List<double>>();
            List<double> all = new List<double>();
            if (objs == null) return null;
            foreach (Obj o in objs)
            {
                if (o.Type != 1 || o.Font != font) continue;
                Op op = ops[o.OpIndex];
                if (op.Args.Count == 0) continue;
                int[] s = op.Args[op.Args.Count - 1];
                List<int[]> ev = new List<int[]>();
                if (op.Name == "TJ")
                {
                    if (b[s[0]] != '[') continue;
                    int p = s[0] + 1;
                    while (p < s[1])
                    {
                        int[] t = Next(b, ref p);
                        if (t == null || t[2] == 99) break;
                        ev.Add(t);
                    }
                }
                else ev.Add(s);
                for (int x = 0; x < ev.Count; x++)
                {
                    int[] t = ev[x];
                    if (t[2] == 110) continue;
                    if (b[t[0]] != '(' && b[t[0]] != '<') continue;
                    List<byte> raw = StrBytes(b, t[0], t[1]);
                    int cs = wide ? 2 : 1;
                    for (int i = 0; i + cs <= raw.Count; i += cs)
                    {
                        int code = wide ? raw[i] * 256 + raw[i + 1] : raw[i];
                        double tj = 0;
                        // Only the last code of a string segment can carry a kern value: the TJ
                        // number right after the segment. Every other code records 0.
                        if (i + cs >= raw.Count && x + 1 < ev.Count && ev[x + 1][2] == 110) tj = Num(b, ev[x + 1]);
                        List<double> l;
                        if (!per.TryGetValue(code, out l)) per[code] = l = new List<double>();
                        l.Add(tj);
                        all.Add(tj);
                    }
                }
            }
            // Median, taking the upper middle for an even count: values -20, -20, 0 give -20, and
            // -20, 0 give 0.
            Func<List<double>, double> med = v => { List<double> s = new List<double>(v); s.Sort(); return s.Count > 0 ? s[s.Count / 2] : 0; };
            dflt = med(all);
            Dictionary<int, double> rs = new Dictionary<int, double>();
            foreach (KeyValuePair<int, List<double>> e in per) rs[e.Key] = med(e.Value);
            return rs;
        }

        // Replaces the text of a show with new text. Null when the font lacks a glyph or the change can't be made in place.
        public static List<Edit> ReplaceTextOp(byte[] b, List<Op> ops, Obj o, PageContent pc, string text)
        {
            return ReplaceTextOp(b, ops, o, pc, text, null);
        }

        // objs: objects on the page in stream order (needed for horizontal "kerning" of tight real text);
        // without them no kerning is applied.
        public static List<Edit> ReplaceTextOp(byte[] b, List<Op> ops, Obj o, PageContent pc, string text, List<Obj> objs)
        {
            // Only text shows can be replaced.
            if (o.Type != 1) return null;
            bool mid = !o.LastInRun;
            // Inside a run only Tj and TJ are handled, since ' and " would also move the line.
            if (mid && ops[o.OpIndex].Name != "Tj" && ops[o.OpIndex].Name != "TJ") return null;
            bool wide;
            // Each new character needs a code from the font, either by encoding or by ToUnicode.
            Dictionary<char, string> map = CodeMap(pc, o.Font, out wide);
            if (map == null) return null;
            List<string> seq = new List<string>();
            StringBuilder cur = new StringBuilder();
            // Horizontal "kerning": the page's per-glyph displacements for this font, shifted by the
            // median difference to the replaced show's own values, which take precedence.
            // Glyphs not seen anywhere use the (shifted) overall median.
            double mean;
            // Page-wide kern values per code for this font; null when objs was not given.
            Dictionary<int, double> adv = Kern(b, ops, objs, o.Font, wide, out mean);
            if (adv != null)
            {
                double mean2;
                // Kern values measured on the replaced show alone.
                Dictionary<int, double> nw = Kern(b, ops, new List<Obj> { o }, o.Font, wide, out mean2);
                List<double> ds = new List<double>();
                foreach (KeyValuePair<int, double> e in nw)
                {
                    double r;
                    if (adv.TryGetValue(e.Key, out r)) ds.Add(e.Value - r);
                }
                ds.Sort();
                // The shift is the median of the show's own values minus the page values over the
                // codes both contain. Example: show -30 and page -20 for one code gives a shift of
                // -10, added to every page value.
                double shift = ds.Count > 0 ? ds[ds.Count / 2] : 0;
                Dictionary<int, double> m = new Dictionary<int, double>();
                foreach (KeyValuePair<int, double> e in adv) m[e.Key] = e.Value + shift;
                // The show's own measured values take precedence over the shifted page values.
                foreach (KeyValuePair<int, double> e in nw) m[e.Key] = e.Value; // the show's own glyphs
                adv = m;
                // Codes not seen anywhere use the page median plus the same shift.
                mean += shift;
            }
            foreach (char ch in text)
            {
                string cod;
                // The code must have the font's width: four hex digits for wide fonts, two
                // otherwise.
                if (map.TryGetValue(ch, out cod) && cod.Length == (wide ? 4 : 2))
                {
                    cur.Append(cod);
                    double k = 0;
                    // Codes missing from the table fall back to the shifted median.
                    if (adv != null && !adv.TryGetValue(Convert.ToInt32(cod, 16), out k)) k = mean; // not seen -> default
                    // Values smaller than half a unit are left out, so the glyph joins the current
                    // hex run.
                    if (adv == null || Math.Abs(k) < 0.5) continue;
                    seq.Add("<" + cur + ">");
                    // The kern value goes after the glyph, rounded to one decimal, and a new hex
                    // run begins.
                    seq.Add(F(Math.Round(k, 1)));
                    cur.Clear();
                    continue;
                }
                if (ch == ' ')
                {
                    seq.Add("<" + cur + ">");
                    // A space without a glyph in the font becomes a TJ number of -250, a quarter
                    // of the font size to the right.
                    seq.Add("-250"); // no space glyph: a displacement instead
                    cur.Clear();
                    continue;
                }
                return null; // there is no such glyph in font
            }
            // The last hex run is closed. An empty text still gets one "<>" so that seq is never
            // empty.
            if (cur.Length > 0 || seq.Count == 0) seq.Add("<" + cur + ">");
            Op op = ops[o.OpIndex];
            List<Edit> es = new List<Edit>();
            if (mid)
            {
                // Not the last show of a run: replace it with a TJ of glyphs of the new text,
                // compensating its advance in text space with a displacement so that the text after the
                // insertion is unaffected.
                GlyphW gw = Glyphs(pc, o.Font);
                if (gw == null) return null; // advances unknown -> replacing the show would start shifting
                // target is the old show's advance, which the new content has to match.
                double target = Advance(b, op, o, gw);
                // Holds the advance of the new content, not of the old show.
                double old = 0;
                foreach (string sv in seq)
                {
                    if (sv[0] == '<')
                    {
                        string hx = sv.Substring(1, sv.Length - 2);
                        int cs = wide ? 4 : 2;
                        for (int i = 0; i + cs <= hx.Length; i += cs)
                        {
                            // Wide codes are measured as two-byte codes, without word spacing.
                            double w = GlyphAdv(o, gw, Convert.ToInt32(hx.Substring(i, cs), 16), cs == 2);
                            if (double.IsNaN(w)) return null; old += w;
                        }
                    }
                    else old += NumAdv(o, double.Parse(sv, IC));
                }
                // The difference is made up with a final TJ number. Example: target 30, new 24, Fs
                // 12, Tz 100 gives -500, moving 6 units on.
                double comp = AdvToTJ(o, target - old);
                if (double.IsNaN(target) || double.IsNaN(comp)) return null;
                if (Math.Abs(comp) > 1e-6) seq.Add(F(comp));
                es.Add(new Edit { Pos = op.Start, Len = op.End - op.Start, Text = "[" + string.Join(" ", seq) + "] TJ" });
                return es;
            }
            // A single element is a bare hex string; several need an array and TJ.
            string glyphs = seq.Count == 1 ? seq[0] : "[" + string.Join(" ", seq) + "]";
            bool arr = seq.Count > 1;
            if (op.Name == "TJ")
            {
                int[] a = op.Args[op.Args.Count - 1];
                // For TJ only the array operand is replaced, and a single string is wrapped in
                // brackets.
                es.Add(new Edit { Pos = a[0], Len = a[1] - a[0], Text = arr ? glyphs : "[" + glyphs + "]" });
                return es;
            }
            if (op.Name == "Tj")
            {
                int[] a = op.Args[op.Args.Count - 1];
                // A Tj with one string keeps its operator and gets the new string; with kerning it
                // becomes a TJ.
                if (!arr) es.Add(new Edit { Pos = a[0], Len = a[1] - a[0], Text = glyphs });
                else es.Add(new Edit { Pos = op.Start, Len = op.End - op.Start, Text = glyphs + " TJ" });
                return es;
            }
            if (op.Name == "\"" && op.Args.Count < 3) return null;
            // ' becomes T* and '"' becomes Tw, Tc and T*, followed by a plain show, so the line
            // move and spacing stay.
            string pre = op.Name == "'" ? "T* " : Src(b, op.Args[0][0], op.Args[0][1]) + " Tw "
                + Src(b, op.Args[1][0], op.Args[1][1]) + " Tc T* ";
            es.Add(new Edit { Pos = op.Start, Len = op.End - op.Start, Text = pre + (arr ? glyphs + " TJ" : glyphs + " Tj") });
            return es;
        }

        // --- Writing (incremental update) ------------------------------------

        public static byte[] Deflate(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            // zlib header bytes for default compression; DeflateStream writes only raw deflate
            // data.
            ms.WriteByte(0x78); ms.WriteByte(0x9C);
            // The stream is left open after the deflate writer is disposed, so the trailer can
            // still be appended.
            using (DeflateStream d = new DeflateStream(ms, CompressionMode.Compress, true)) d.Write(data, 0, data.Length);
            uint a = 1, c = 0;
            // Adler-32 of the uncompressed data, as the zlib format requires after the deflate
            // data, stored big-endian.
            foreach (byte x in data) { a = (a + x) % 65521; c = (c + a) % 65521; }
            uint adler = (c << 16) | a;
            ms.WriteByte((byte)(adler >> 24)); ms.WriteByte((byte)(adler >> 16)); ms.WriteByte((byte)(adler >> 8)); ms.WriteByte((byte)adler);
            return ms.ToArray();
        }

        /// <summary>
        /// Writes the string one byte per char, with the same code page Src reads with.
        /// </summary>
        private static void W(Stream s, string t)
        {
            byte[] r = Encoding.GetEncoding(28591).GetBytes(t);
            s.Write(r, 0, r.Length);
        }
        /// <summary>
        /// Builds an incremental update: the original file bytes followed by the new or replaced
        /// objects and a new cross-reference section whose Prev points to the old one. objects
        /// holds serialized dictionaries by object number, and streams holds the stream data of
        /// those numbers that are streams.
        /// </summary>
        public static byte[] Append(MiniPdf mp, SortedDictionary<int, string> objects, Dictionary<int, byte[]> streams, int next)
        {
            byte[] file = mp.B;
            PdfRef root = mp.Trailer["Root"] as PdfRef;
            if (root == null) throw new Exception(Lng.T("нет Root"));
            MemoryStream ms = new MemoryStream();
            ms.Write(file, 0, file.Length);
            // Makes sure the first new object starts on a new line.
            if (file.Length > 0 && file[file.Length - 1] != 10) W(ms, "\n");
            SortedDictionary<int, long> off = new SortedDictionary<int, long>();
            foreach (KeyValuePair<int, string> e in objects)
            {
                // The offset of each object is taken before it is written, for its cross-reference
                // entry.
                off[e.Key] = ms.Length;
                W(ms, e.Key + " 0 obj\n" + e.Value + "\n");
                byte[] st;
                if (streams.TryGetValue(e.Key, out st)) { W(ms, "stream\n"); ms.Write(st, 0, st.Length); W(ms, "\nendstream\n"); }
                W(ms, "endobj\n");
            }
            // Size must cover every new object number: next is the first number not used by Write.
            int size = Math.Max(mp.Size, next);
            string extra = "";
            // Info and ID are carried over into the new trailer.
            foreach (string k in new string[] { "Info", "ID" })
                if (mp.Trailer[k] != null) extra += " /" + k + " " + MiniPdf.Ser(mp.Trailer[k]);
            long xr = ms.Length;
            if (!mp.XrefStream)
            {
                StringBuilder xref = new StringBuilder("xref\n");
                foreach (KeyValuePair<int, long> e in off)
                    xref.Append(e.Key).Append(" 1\n").Append(e.Value.ToString("0000000000")).Append(" 00000 n\r\n");
                xref.Append("trailer\n<< /Size ").Append(size).Append(" /Root ").Append(root)
                    .Append(" /Prev ").Append(mp.StartXref).Append(extra).Append(" >>\n");
                xref.Append("startxref\n").Append(xr).Append("\n%%EOF\n");
                W(ms, xref.ToString());
            }
            else
            {
                // When the file uses a cross-reference stream, the new section is also one, under
                // the next free number, and it lists its own offset.
                int xn = size++;
                off[xn] = xr;
                MemoryStream data = new MemoryStream();
                StringBuilder idx = new StringBuilder();
                foreach (KeyValuePair<int, long> e in off)
                {
                    idx.Append(e.Key).Append(" 1 ");
                    // Each record: type 1 (in use) in one byte, the offset in four bytes, and
                    // generation 0 in two bytes, matching W [1 4 2].
                    data.WriteByte(1);
                    long o = e.Value;
                    data.WriteByte((byte)(o >> 24)); data.WriteByte((byte)(o >> 16));
                    data.WriteByte((byte)(o >> 8)); data.WriteByte((byte)o);
                    data.WriteByte(0); data.WriteByte(0);
                }
                byte[] xd = data.ToArray();
                W(ms, xn + " 0 obj\n<< /Type /XRef /Size " + size + " /W [1 4 2] /Index [" + idx.ToString().Trim()
                    + "] /Root " + root + " /Prev " + mp.StartXref + extra + " /Length " + xd.Length + " >>\nstream\n");
                ms.Write(xd, 0, xd.Length);
                W(ms, "\nendstream\nendobj\nstartxref\n" + xr + "\n%%EOF\n");
            }
            return ms.ToArray();
        }

        // --- Высокоуровневое ----------------------------------------------

        public class PageContent
        {
            public MiniPdf Mp;
            public PdfRef PageRef;
            public PdfDict Page;
            public List<PdfRef> Refs = new List<PdfRef>();
            /// <summary>
            /// Raw content of each stream of the page, in order, with Refs holding the matching
            /// references.
            /// </summary>
            public List<byte[]> Parts = new List<byte[]>();
            /// <summary>
            /// Offset of each part in All.
            /// </summary>
            public List<int> Starts = new List<int>();
            /// <summary>
            /// All parts joined, with one newline byte between neighbours; every offset in Ops and
            /// Edits points into this buffer.
            /// </summary>
            public byte[] All;
            /// <summary>
            /// Resource dictionaries for XObjects and fonts, taken from the page or the closest
            /// ancestor that has Resources.
            /// </summary>
            public PdfDict XObjects, Fonts;
        }

        public static PageContent Read(byte[] file, int pageIndex)
        {
            PageContent pc = new PageContent();
            MiniPdf mp = pc.Mp = new MiniPdf(file);
            // Encrypted files give null; so do a missing page object, Contents that is not a
            // reference or array of references, and a stream that cannot be read.
            if (mp.Trailer["Encrypt"] != null) return null;
            pc.PageRef = mp.PageRef(pageIndex);
            pc.Page = mp.Get(pc.PageRef.Num) as PdfDict;
            if (pc.Page == null) return null;
            object unres = mp.Resolve(pc.Page["Contents"]);
            List<PdfRef> lst = new List<PdfRef>();
            // Contents may be one stream reference, or a reference or direct array of stream
            // references.
            if (pc.Page["Contents"] is PdfRef && !(unres is PdfArr)) lst.Add((PdfRef)pc.Page["Contents"]);
            else if (unres is PdfArr) { foreach (object o in (PdfArr)unres) { PdfRef r = o as PdfRef; if (r == null) return null; lst.Add(r); } }
            else return null;
            MemoryStream all = new MemoryStream();
            foreach (PdfRef r in lst)
            {
                byte[] cn = mp.StreamOf(r.Num);
                if (cn == null) return null;
                // The separating newline keeps tokens at the end of one part from joining the
                // first token of the next.
                if (all.Length > 0) all.WriteByte(10);
                pc.Starts.Add((int)all.Length);
                all.Write(cn, 0, cn.Length);
                pc.Refs.Add(r); pc.Parts.Add(cn);
            }
            pc.All = all.ToArray();
            PdfDict n = pc.Page;
            // Climbs at most 64 Parent levels looking for inherited Resources, so a loop in the
            // page tree ends.
            for (int g = 0; n != null && g++ < 64; )
            {
                PdfDict res = mp.Resolve(n["Resources"]) as PdfDict;
                if (res != null) { pc.XObjects = mp.Resolve(res["XObject"]) as PdfDict; pc.Fonts = mp.Resolve(res["Font"]) as PdfDict; break; }
                n = mp.Resolve(n["Parent"]) as PdfDict;
            }
            return pc;
        }

        // Object type of a named XObject: 3 image, 5 Form, 0 other.
        public static int XType(PageContent pc, string name)
        {
            // Kinds for Analyze: 3 image, 5 form, 0 for anything unknown or unresolved.
            if (pc.XObjects == null) return 0;
            PdfRef rf = pc.XObjects[name] as PdfRef;
            if (rf == null) return 0;
            PdfDict o = pc.Mp.Get(rf.Num) as PdfDict;
            if (o == null) return 0;
            PdfName st = o["Subtype"] as PdfName;
            if (st == null) return 0;
            if (st.N == "Image") return 3;
            if (st.N == "Form") return 5;
            return 0;
        }

        /// <summary>
        /// Replace Len bytes of pc.All at Pos with Text; Len 0 inserts.
        /// </summary>
        public class Edit { public int Pos, Len; public string Text; }

        // Returns a new file: incremental update with modified content streams of the page.
        // Edit positions are offsets in pc.All, as produced by Lex. Edits must not overlap.
        public static byte[] Write(PageContent pc, List<Edit> edits)
        {
            // Sorting by position lets the splice below walk the buffer once; neighbouring edits
            // may touch but not overlap.
            edits.Sort((a, c) => a.Pos.CompareTo(c.Pos));
            for (int i = 1; i < edits.Count; i++)
                if (edits[i].Pos < edits[i - 1].Pos + edits[i - 1].Len) throw new Exception(Lng.T("правки пересекаются"));
            int n = pc.Parts.Count;
            List<byte[]> np = new List<byte[]>();
            bool[] dirty = new bool[n];
            for (int pi = 0; pi < n; pi++)
            {
                // Part pi covers [s0, s1) in All; the separator byte at s1 belongs to neither
                // part.
                int s0 = pc.Starts[pi], s1 = s0 + pc.Parts[pi].Length;
                int cur = s0;
                MemoryStream ms = new MemoryStream();
                foreach (Edit e in edits)
                {
                    int a = e.Pos, z = e.Pos + e.Len;
                    // The edits are sorted, so the first one after this part ends the loop. An
                    // insertion at exactly s1 goes to this part, while a replacement starting at
                    // s1 belongs to the next.
                    if (a > s1 || (a == s1 && z > a)) break;
                    // Skips edits that end before or at the part start.
                    if (!(a >= s0 || z > s0)) continue;
                    if (a > cur) { ms.Write(pc.All, cur, a - cur); cur = a; }
                    // Text is written only in the part where the edit starts. An edit that runs
                    // into the next part only removes bytes there.
                    if (a >= s0) W(ms, e.Text);
                    dirty[pi] = true;
                    // Continues after the replaced bytes, but not past the end of this part.
                    cur = Math.Max(cur, Math.Min(z, s1));
                }
                if (s1 > cur) ms.Write(pc.All, cur, s1 - cur);
                np.Add(ms.ToArray());
            }
            MiniPdf mp = pc.Mp;
            int next = mp.Size;
            SortedDictionary<int, string> objects = new SortedDictionary<int, string>();
            Dictionary<int, byte[]> streams = new Dictionary<int, byte[]>();
            PdfArr arr = new PdfArr();
            for (int pi = 0; pi < n; pi++)
            {
                // Unchanged parts keep their original stream objects.
                if (!dirty[pi]) { arr.Add(pc.Refs[pi]); continue; }
                byte[] def = Deflate(np[pi]);
                // Changed parts become new compressed streams with numbers above the file's
                // current size.
                int num = next++;
                objects[num] = "<< /Filter /FlateDecode /Length " + def.Length + " >>";
                streams[num] = def;
                arr.Add(new PdfRef(num, 0));
            }
            PdfDict np2 = MiniPdf.Clone(pc.Page);
            // The page is written again with the new Contents, as a single reference when only one
            // stream is left.
            np2["Contents"] = arr.Count == 1 ? arr[0] : (object)arr;
            objects[pc.PageRef.Num] = MiniPdf.Ser(np2);
            return Append(mp, objects, streams, next);
        }

        private static byte[] Sub(byte[] b, int s, int e)
        {
            // A range with its end before its start gives an empty array.
            byte[] r = new byte[Math.Max(0, e - s)];
            Array.Copy(b, s, r, 0, r.Length);
            return r;
        }
    }
}
