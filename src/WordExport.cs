/*
 * Declares options and counters for an export to Word, plus a small in-memory ZIP writer. MiniZip
 * keeps each added entry with its CRC-32 and either Deflate-compressed or stored bytes. ToArray
 * then writes each local header followed by its data, a central directory whose records point back
 * to the recorded header offsets, and the end-of-central-directory record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor
{
    class WordOptions
    {
        public int Layout;
        public List<int> Pages;
        public bool PageBreaks = true;
        public bool Tables = true;
        public bool Images = true;
    }

    class WordResult
    { public int Pages, Paragraphs, Tables, Images, ScanPages, FramePages; }

    /// <summary>Минимальный записыватель ZIP.</summary>
    class MiniZip
    {
        /// <summary>
        /// Data gives the uncompressed size, Packed is what gets written, and Off is the local
        /// header position filled in by ToArray.
        /// </summary>
        class E { public string Name; public byte[] Data, Packed; public uint Crc; public bool Deflated; public long Off; }
        readonly List<E> items = new List<E>();
        static uint[] table;
        /// <summary>
        /// Standard reflected CRC-32 as ZIP uses it, with a 256-entry table built on first use, an
        /// all-ones start value and a final inversion.
        /// </summary>
        static uint Crc(byte[] d)
        {
            if (table == null)
            {
                table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
            }
            uint a = 0xFFFFFFFF;
            foreach (byte b in d) a = table[(a ^ b) & 0xFF] ^ (a >> 8);
            return a ^ 0xFFFFFFFF;
        }
        public void Add(string name, byte[] data) { Add(name, data, true); }
        public void Add(string name, byte[] data, bool deflate)
        {
            E e = new E { Name = name, Data = data, Crc = Crc(data), Deflated = deflate };
            if (deflate)
            {
                using (MemoryStream m = new MemoryStream())
                {
                    // leaveOpen keeps m usable after the DeflateStream is disposed, and disposing
                    // flushes the final compressed block before m.ToArray.
                    using (DeflateStream d = new DeflateStream(m, System.IO.Compression.CompressionMode.Compress, true))
                        d.Write(data, 0, data.Length);
                    e.Packed = m.ToArray();
                }
                // Data that does not shrink, such as already compressed images, is stored raw
                // instead.
                if (e.Packed.Length >= data.Length) { e.Deflated = false; e.Packed = data; }
            }
            else e.Packed = data;
            items.Add(e);
        }
        /// <summary>
        /// ZIP fields are little-endian, so the low byte goes first.
        /// </summary>
        static void U16(Stream s, int v) { s.WriteByte((byte)v); s.WriteByte((byte)(v >> 8)); }
        static void U32(Stream s, uint v) { s.WriteByte((byte)v); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 24)); }
        public byte[] ToArray()
        {
            MemoryStream m = new MemoryStream();
            foreach (E e in items)
            {
                e.Off = m.Position;
                byte[] nm = Encoding.UTF8.GetBytes(e.Name);
                // Local header: version 2.0, flag 0x0800 marking UTF-8 names, method 8 for Deflate
                // or 0 for stored, then fixed time and date fields.
                U32(m, 0x04034B50); U16(m, 20); U16(m, 0x0800); U16(m, e.Deflated ? 8 : 0); U16(m, 0); U16(m, 33);
                U32(m, e.Crc); U32(m, (uint)e.Packed.Length); U32(m, (uint)e.Data.Length);
                U16(m, nm.Length); U16(m, 0); m.Write(nm, 0, nm.Length); m.Write(e.Packed, 0, e.Packed.Length);
            }
            long start = m.Position;
            foreach (E e in items)
            {
                byte[] nm = Encoding.UTF8.GetBytes(e.Name);
                // Repeats the local fields, adds version made by, zero extra, comment, disk and
                // attribute fields, and the offset saved above.
                U32(m, 0x02014B50); U16(m, 20); U16(m, 20); U16(m, 0x0800); U16(m, e.Deflated ? 8 : 0); U16(m, 0); U16(m, 33);
                U32(m, e.Crc); U32(m, (uint)e.Packed.Length); U32(m, (uint)e.Data.Length);
                U16(m, nm.Length); U16(m, 0); U16(m, 0); U16(m, 0); U16(m, 0); U32(m, 0);
                U32(m, (uint)e.Off); m.Write(nm, 0, nm.Length);
            }
            long end = m.Position;
            // Disk numbers 0, the entry count twice, the directory size end - start, its start
            // offset and an empty comment.
            U32(m, 0x06054B50); U16(m, 0); U16(m, 0); U16(m, items.Count); U16(m, items.Count);
            U32(m, (uint)(end - start)); U32(m, (uint)start); U16(m, 0);
            return m.ToArray();
        }
    }
}
