/*
 * Creates and checks detached CMS signatures over byte ranges of a file, using CryptoAPI through
 * P/Invoke with GOST or SHA digests. Certs collects certificates that report a non-empty property
 * 2, taken from the personal store or from a PFX named by CPDF_TEST_PFX. It wraps each one as a
 * Cert that holds a duplicated native context. Sign passes that context to SignOnce, which
 * hand-encodes the signed attributes and calls CryptSignMessage twice, once for the size and once
 * for the data. Verify joins the signed ranges, verifies them natively, fills a Check from the
 * signer certificate or from the CMS itself, and then cross-checks the message-digest attribute.
 * The same environment variable switches both certificate listing and signing to a .NET CMS path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;

namespace PdfEditor
{
    // Усиленная подпись ГОСТ Р 34.11-2012 и ГОСТ Р 34.10-2012 через КриптоПро CSP (CAdES-BES)
    static class Crypto
    {
        const int Enc = 65537; // X509_ASN_ENCODING | PKCS_7_ASN_ENCODING

        // ---------- CryptoAPI ----------
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CertOpenSystemStore(IntPtr prov, string name);
        [DllImport("crypt32.dll", SetLastError = true)]
        static extern IntPtr CertEnumCertificatesInStore(IntPtr store, IntPtr prev);
        /// <summary>
        /// Duplicating adds a reference to the context; each duplicate wrapped by Make must be
        /// released with CertFreeCertificateContext, which Fill does for verified signers.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        static extern IntPtr CertDuplicateCertificateContext(IntPtr ctx);
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr ctx);
        [DllImport("crypt32.dll", SetLastError = true)]
        static extern bool CertCloseStore(IntPtr store, int flags);
        [DllImport("crypt32.dll", SetLastError = true)]
        static extern bool CertGetCertificateContextProperty(IntPtr ctx, int prop, IntPtr data, ref int size);
        [DllImport("crypt32.dll", SetLastError = true)]
        static extern IntPtr PFXImportCertStore(ref Blob pfx, [MarshalAs(UnmanagedType.LPWStr)] string pass, int flags);
        /// <summary>
        /// Called first with a null output buffer to learn the size, then with an array of that
        /// size; with detached set, the output holds only the signature, not the content.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        static extern bool CryptSignMessage(ref SignPara p, bool detached, int n, IntPtr[] data, int[] sizes, byte[] outBlob, ref int outSize);
        /// <summary>
        /// signer is the signer index; cert receives the signer's context, which the caller is
        /// responsible for freeing.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        static extern bool CryptVerifyDetachedMessageSignature(ref VerifyPara p, int signer, byte[] sig, int sigSize, int n, IntPtr[] data, int[] sizes, out IntPtr cert);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CryptAcquireContext(out IntPtr prov, string container, string provider, int type, uint flags);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool CryptReleaseContext(IntPtr prov, int flags);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool CryptCreateHash(IntPtr prov, int alg, IntPtr key, int flags, out IntPtr hash);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool CryptHashData(IntPtr hash, byte[] data, int len, int flags);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool CryptGetHashParam(IntPtr hash, int param, byte[] data, ref int len, int flags);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool CryptDestroyHash(IntPtr hash);

        /// <summary>
        /// Looks in the native and the 32-bit registry view for the provider's version key, and
        /// returns ProductVersion, else Version, else the localized installed text. The first key
        /// that exists ends the search even if it holds no value. Otherwise an existing
        /// provider-type key or provider registration key still yields the installed text. Returns
        /// null when nothing is found or when any registry access throws.
        /// </summary>
        public static string CryptoProVersion()
        {
            try
            {
                string[] keys = { @"SOFTWARE\Crypto Pro\Cryptography\CurrentVersion", @"SOFTWARE\WOW6432Node\Crypto Pro\Cryptography\CurrentVersion" };
                foreach (var k in keys)
                {
                    // WOW6432Node is where 64-bit Windows keeps keys written by 32-bit installers,
                    // so both views are checked.
                    using (var key = Registry.LocalMachine.OpenSubKey(k))
                        if (key != null) { var v = key.GetValue("ProductVersion") ?? key.GetValue("Version"); return v != null ? v.ToString() : Lng.T("установлен"); }
                }
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Defaults\Provider Types\Type 080"))
                    if (key != null) return Lng.T("установлен");
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Defaults\Provider\Crypto-Pro GOST R 34.10-2012 Cryptographic Service Provider"))
                    if (key != null) return Lng.T("установлен");
            }
            catch { }
            return null;
        }

        // Имя части Subject сертификата
        static string Rdn(X509Certificate2 c, string key)
        {
            // Decodes the subject one attribute per line without plus-joined multi-valued entries.
            // For each key=value line it compares the key case-insensitively and returns the first
            // value with surrounding spaces and double quotes removed, so O="Example, Ltd" gives
            // Example, Ltd. Lines with no '=' or starting with '=' are skipped, and no match
            // returns an empty string, which callers test with Length.
            foreach (string part in c.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines | X500DistinguishedNameFlags.DoNotUsePlusSign).Split('\n'))
            {
                string p = part.Trim('\r', ' ');
                int i = p.IndexOf('=');
                if (i <= 0) continue;
                string k = p.Substring(0, i).Trim(), v = p.Substring(i + 1).Trim().Trim('"');
                if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return v;
            }
            return "";
        }

        /// <summary>
        /// Builds a Cert around ctx without duplicating it, so the Cert now owns that reference.
        /// The encoded-certificate pointer and length are read from the native CERT_CONTEXT at
        /// offsets of one and two pointer sizes, because the leading encoding-type field is padded
        /// to pointer width. The bytes are copied into a managed X509Certificate2 so all name
        /// parsing is done in .NET.
        /// </summary>
        static Cert Make(IntPtr ctx)
        {
            IntPtr p = Marshal.ReadIntPtr(ctx, IntPtr.Size);
            int n = Marshal.ReadInt32(ctx, IntPtr.Size * 2);
            byte[] raw = new byte[n];
            Marshal.Copy(p, raw, 0, n);
            var x = new X509Certificate2(raw);

            var c = new Cert { Ctx = ctx, X = x };
            // Owner prefers surname plus given name and falls back to CN; a surname with no G
            // yields just the surname after Trim.
            string fam = Rdn(x, "SN"), given = Rdn(x, "G"), cn = Rdn(x, "CN");
            c.Owner = fam.Length > 0 ? (fam + " " + given).Trim() : cn;
            c.Org = Rdn(x, "O");
            // For a certificate without a surname whose O equals its CN, Org is cleared, so
            // ToString does not print the same name twice.
            if (c.Org == cn && fam.Length == 0) c.Org = "";
            c.Title = Rdn(x, "T");
            // ИНН / СНИЛС: OID ФНС (1.2.643.3.131.1.1 = ИНН, 1.2.643.100.3 = СНИЛС) или по-русски (ИНН/СНИЛС)
            c.Inn = Rdn(x, "OID.1.2.643.3.131.1.1"); if (c.Inn.Length == 0) c.Inn = Rdn(x, Lng.T("ИНН"));
            c.Snils = Rdn(x, "OID.1.2.643.100.3"); if (c.Snils.Length == 0) c.Snils = Rdn(x, Lng.T("СНИЛС"));
            // Issuer starts as the full distinguished name and is replaced by the issuer's simple
            // name when that lookup succeeds and returns non-empty text.
            c.Issuer = x.IssuerName.Name;
            string iss = "";
            try { iss = x.GetNameInfo(X509NameType.SimpleName, true); } catch { }
            if (iss.Length > 0) c.Issuer = iss;
            c.Serial = x.SerialNumber;
            c.From = x.NotBefore;
            c.To = x.NotAfter;
            // Digest is chosen from the public-key algorithm OID; Sign may later overwrite it on
            // this same object.
            c.KeyAlg = x.PublicKey.Oid.Value ?? "";
            c.Digest = DigestFor(c.KeyAlg);
            return c;
        }

        /// <summary>
        /// Maps the two GOST 2012 key OIDs and the 2001 key OID to their hash OIDs, so key
        /// 1.2.643.7.1.1.1.2 yields hash 1.2.643.7.1.1.2.3, which Hash sends to the native
        /// provider. Any other key algorithm, including an empty string, gets the SHA-256 OID.
        /// </summary>
        public static string DigestFor(string keyAlg)
        {
            if (keyAlg == "1.2.643.7.1.1.1.1") return "1.2.643.7.1.1.2.2";
            if (keyAlg == "1.2.643.7.1.1.1.2") return "1.2.643.7.1.1.2.3";
            if (keyAlg == "1.2.643.2.2.19") return "1.2.643.2.2.9"; // старый ГОСТ R 34.10-2001
            return "2.16.840.1.101.3.4.2.1"; // для остальных сертификатов — SHA-256
        }

        /// <summary>
        /// Asks only for the size of certificate property 2, passing a null buffer; the certificate
        /// counts when that call succeeds and reports a positive size.
        /// </summary>
        static bool HasKey(IntPtr ctx)
        {
            int n = 0;
            return CertGetCertificateContextProperty(ctx, 2, IntPtr.Zero, ref n) && n > 0;
        }

        public static List<Cert> Certs()
        {
            var list = new List<Cert>();
            IntPtr st = IntPtr.Zero;

            // Служебный режим: CPDF_TEST_PFX="путь[;пароль]" — сертификат из файла вместо хранилища Windows
            string pfx = Environment.GetEnvironmentVariable("CPDF_TEST_PFX");
            if (!string.IsNullOrEmpty(pfx))
            {
                // The value splits on ';' into a path and an optional password, with an empty
                // password when none is given; a missing file throws out of Certs.
                var parts = pfx.Split(';');
                var data = File.ReadAllBytes(parts[0]);
                // The PFX bytes are pinned just for the import call and unpinned right after.
                var gc = GCHandle.Alloc(data, GCHandleType.Pinned);
                var blob = new Blob { Size = data.Length, Data = gc.AddrOfPinnedObject() };
                st = PFXImportCertStore(ref blob, parts.Length > 1 ? parts[1] : "", 0);
                gc.Free();
            }
            else
                st = CertOpenSystemStore(IntPtr.Zero, "MY");
            // Returns an empty list when neither the PFX import nor the personal store yields a
            // handle.
            if (st == IntPtr.Zero) return list;
            IntPtr c = IntPtr.Zero;
            // Each call frees the context passed in as prev, so only duplicated contexts outlive
            // the loop; a certificate whose Make throws is left out of the list.
            while ((c = CertEnumCertificatesInStore(st, c)) != IntPtr.Zero)
                if (HasKey(c))
                {
                    try { list.Add(Make(CertDuplicateCertificateContext(c))); } catch { }
                }
            // Closing the store with flags 0 leaves the duplicated contexts alive for the returned
            // Cert objects.
            CertCloseStore(st, 0);
            // с ключом; действующие — в начало; среди них предпочитаем ГОСТ
            list.Sort((a, b) =>
            {
                // All three keys sort descending: currently valid certificates first, then GOST
                // keys, then the latest expiry. Two valid GOST certificates with different
                // NotAfter values list the later-expiring one first.
                int k = b.Valid.CompareTo(a.Valid); if (k != 0) return k;
                k = b.Gost.CompareTo(a.Gost); if (k != 0) return k;
                return b.To.CompareTo(a.To);
            });
            return list;
        }

        // ---------- DER-кодирование ----------
        static byte[] Der(byte tag, params byte[][] parts)
        {
            // Writes the tag, a definite length and the concatenated parts. Lengths under 128 use
            // one byte; longer ones use 0x81, 0x82 or 0x83 followed by one to three big-endian
            // bytes. So 200 becomes 81 C8 and 300 becomes 82 01 2C. The encoder covers lengths
            // below 2^24.
            int len = parts.Sum(p => p.Length);
            var m = new MemoryStream();
            m.WriteByte(tag);
            if (len < 128) m.WriteByte((byte)len);
            else if (len < 256) { m.WriteByte(0x81); m.WriteByte((byte)len); }
            else if (len < 65536) { m.WriteByte(0x82); m.WriteByte((byte)(len >> 8)); m.WriteByte((byte)len); }
            else { m.WriteByte(0x83); m.WriteByte((byte)(len >> 16)); m.WriteByte((byte)(len >> 8)); m.WriteByte((byte)len); }
            foreach (var p in parts) m.Write(p, 0, p.Length);
            return m.ToArray();
        }
        /// <summary>
        /// Encodes an object identifier as DER content bytes, then wraps them under tag 0x06.
        /// </summary>
        static byte[] OidDer(string oid)
        {
            string[] a = oid.Split('.');
            var m = new MemoryStream();
            // The first two arcs share one byte as 40*first+second, so 1.2 gives 42 (0x2A).
            m.WriteByte((byte)(int.Parse(a[0]) * 40 + int.Parse(a[1])));
            for (int i = 2; i < a.Length; i++)
            {
                // Each later arc is written base-128 with the high bit set on every byte but the
                // last; 643 = 5*128+3 gives 0x85 0x03.
                long v = long.Parse(a[i]);
                // The stack receives the 7-bit groups lowest first, so enumerating it emits them
                // highest first, as DER requires.
                var tmp = new Stack<byte>();
                tmp.Push((byte)(v & 0x7F)); v >>= 7;
                while (v > 0) { tmp.Push((byte)(0x80 | (v & 0x7F))); v >>= 7; }
                foreach (var b in tmp) m.WriteByte(b);
            }
            return Der(0x06, m.ToArray());
        }

        // ---------- хеш данных через CryptoAPI ----------
        static byte[] Hash(byte[] data, string digestOid)
        {
            // Returns the raw digest, or null when no provider could produce one. Identifiers in
            // this first test are hashed in .NET with SHA-256 without touching CryptoAPI.
            if (digestOid == "2.16.840.1.101.3.4.2.1" || digestOid == "1.3.14.3.2.26")
                using (var s = System.Security.Cryptography.SHA256.Create()) return s.ComputeHash(data);

            // Any identifier other than the two GOST 2012 hashes falls through to the last
            // algorithm id, which is the one used for the 2001 hash OID.
            int calg = digestOid == "1.2.643.7.1.1.2.2" ? 0x00008021 :     // CALG_GR3411_2012_256
                       digestOid == "1.2.643.7.1.1.2.3" ? 0x00008022 : 0x0000801E; // 512 / ГОСТ Р 34.11-94
            // Provider types are tried in the listed order for each digest; a type whose context
            // cannot be acquired is skipped.
            int[] types = digestOid == "1.2.643.7.1.1.2.3" ? new[] { 81, 80 }
                        : digestOid == "1.2.643.2.2.9" ? new[] { 75, 80 }
                        : new[] { 80, 81 };
            foreach (int t in types)
            {
                IntPtr prov;
                if (!CryptAcquireContext(out prov, null, null, t, 0xF0000000)) continue;
                try
                {
                    IntPtr h;
                    // A continue inside these try blocks still runs the finally clauses, so the
                    // hash and the context are released before the next provider type is tried.
                    if (!CryptCreateHash(prov, calg, IntPtr.Zero, 0, out h)) continue;
                    try
                    {
                        if (!CryptHashData(h, data, data.Length, 0)) continue;
                        int sz = 0;
                        // Parameter 2 is read twice: first with a null buffer to get the size,
                        // then into an array of that size.
                        CryptGetHashParam(h, 2, null, ref sz, 0);
                        var res = new byte[sz];
                        if (CryptGetHashParam(h, 2, res, ref sz, 0)) return res;
                    }
                    finally { CryptDestroyHash(h); }
                }
                finally { CryptReleaseContext(prov, 0); }
            }
            // Reached only when every provider type failed; SignOnce then omits its certificate
            // attribute and DigestMatches returns null.
            return null;
        }

        // ---------- подпись ----------
        // CAdES-BES: сертификат внутри подписи; атрибуты content-type и message-digest добавляет CryptSignMessage;
        // дополнительно — signing-time (по желанию) и signing-certificate-v2
        public static byte[] Sign(Cert c, IntPtr[] parts, int[] sizes, bool withTime)
        {
            // тестовый режим: вместо криптопровайдера — .NET CMS
            if (c.Ctx == IntPtr.Zero && Environment.GetEnvironmentVariable("CPDF_TEST_PFX") != null)
                return TestSign(parts, sizes);
            // The loop retries SignOnce at most once. The retry happens only for a non-GOST
            // certificate whose failure code is one of the three listed and whose digest is not
            // already the SHA-1 identifier. In that case c.Digest is switched on the Cert object
            // itself, so later signings with the same Cert start from SHA-1. In test mode any
            // remaining failure falls back to TestSign; otherwise the CryptoFail propagates.
            int attempt = 0;
            for (;;)
            {
                try
                {
                    return SignOnce(c, parts, sizes, withTime);
                }
                catch (CryptoFail ex)
                {
                    // не-ГОСТ сертификат: алгоритм хеша не принят провайдером — повторяем один раз с SHA-1
                    if (attempt == 0 && !c.Gost &&
                        (ex.Code == 0x80090008 || ex.Code == 0x80091002 || ex.Code == 0x80090027)
                        && c.Digest != "1.3.14.3.2.26")
                    { c.Digest = "1.3.14.3.2.26"; attempt++; continue; }
                    // в тестовом режиме — подпись через .NET CMS
                    if (Environment.GetEnvironmentVariable("CPDF_TEST_PFX") != null)
                        return TestSign(parts, sizes);
                    throw;
                }
            }
        }

        /// <summary>
        /// Re-reads the PFX named by CPDF_TEST_PFX with its optional password and copies each
        /// native part into one buffer in order. It then produces a detached CMS signature with
        /// SHA-256 and a signing-time attribute. The time is added whatever withTime was, since
        /// that flag is not passed here, and no signing-certificate-v2 attribute is built.
        /// </summary>
        static byte[] TestSign(IntPtr[] parts, int[] sizes)
        {
            var pp = Environment.GetEnvironmentVariable("CPDF_TEST_PFX").Split(';');
            var cert = new X509Certificate2(pp[0], pp.Length > 1 ? pp[1] : "", X509KeyStorageFlags.Exportable);
            var ms = new MemoryStream();
            // sizes[i] must describe the memory at parts[i]; parts are concatenated in array
            // order, the same order Verify joins ranges.
            for (int i = 0; i < parts.Length; i++) { var b = new byte[sizes[i]]; Marshal.Copy(parts[i], b, 0, sizes[i]); ms.Write(b, 0, b.Length); }
            var signed = new System.Security.Cryptography.Pkcs.SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(ms.ToArray()), true);
            var sgn = new System.Security.Cryptography.Pkcs.CmsSigner(cert) { DigestAlgorithm = new System.Security.Cryptography.Oid("2.16.840.1.101.3.4.2.1") };
            sgn.SignedAttributes.Add(new System.Security.Cryptography.Pkcs.Pkcs9SigningTime(DateTime.UtcNow));
            // The true argument signs silently, without prompting the user.
            signed.ComputeSignature(sgn, true);
            return signed.Encode();
        }

        static byte[] SignOnce(Cert c, IntPtr[] parts, int[] sizes, bool withTime)
        {
            // Every pinned managed array and every HGlobal string or block made for the native
            // call is recorded in these lists. All of them are released in finally after both
            // CryptSignMessage calls, so pointers inside the attribute blobs stay valid for the
            // whole call.
            var free = new List<IntPtr>();
            var pins = new List<GCHandle>();
            Func<byte[], IntPtr> bytes = b => { var g = GCHandle.Alloc(b, GCHandleType.Pinned); pins.Add(g); return g.AddrOfPinnedObject(); };
            Func<string, IntPtr> str = s => { var p = Marshal.StringToHGlobalAnsi(s); free.Add(p); return p; };
            try
            {
                var attrs = new List<Attr>();
                if (withTime)
                {
                    var now = DateTime.UtcNow;
                    // The format yyMMddHHmmss plus Z gives 13 ASCII bytes, so the encoded UTCTime
                    // starts 17 0D.
                    byte[] t = Der(0x17, Encoding.ASCII.GetBytes(now.ToString("yyMMddHHmmss") + "Z")); // UTCTime
                    var b = new Blob { Size = t.Length, Data = bytes(t) };
                    // CryptoAPI expects Values to point at an array of Count blobs, so the Blob
                    // struct itself is serialized and pinned, and its Data points at the pinned
                    // DER value.
                    attrs.Add(new Attr { Oid = str("1.2.840.113549.1.9.5"), Count = 1, Values = bytes(StructBytes(b)) });
                }
                // атрибут signing-certificate-v2: хеш сертификата подписанта
                byte[] ch = Hash(c.X.RawData, c.Digest);
                // The signer certificate is hashed with the same digest as the message; when Hash
                // returns null the signing-certificate-v2 attribute is left out.
                if (ch != null)
                {
                    // For identifiers in the first test the algorithm field is omitted, as SHA-256
                    // is this structure's default. Other digests get an AlgorithmIdentifier
                    // holding only the OID.
                    byte[] alg = c.Digest == "2.16.840.1.101.3.4.2.1" || c.Digest == "1.3.14.3.2.26" ? new byte[0] : Der(0x30, OidDer(c.Digest));
                    // id is one certificate identifier holding the optional algorithm and the
                    // OCTET STRING hash, with no issuer-serial part.
                    byte[] id = alg.Length != 0 ? Der(0x30, alg, Der(0x04, ch)) : Der(0x30, Der(0x04, ch));
                    // Wraps id as SEQUENCE { SEQUENCE OF { id } }, the shape of the attribute
                    // value.
                    byte[] v = Der(0x30, Der(0x30, id));
                    var b = new Blob { Size = v.Length, Data = bytes(v) };
                    attrs.Add(new Attr { Oid = str("1.2.840.113549.1.9.16.2.47"), Count = 1, Values = bytes(StructBytes(b)) });
                }

                int attrSize = Marshal.SizeOf(typeof(Attr));
                // Math.Max keeps the allocation at least one byte when no attributes were added;
                // AuthCount is then 0.
                var authp = Marshal.AllocHGlobal(Math.Max(1, attrSize * attrs.Count));
                free.Add(authp);
                for (int i = 0; i < attrs.Count; i++)
                    Marshal.StructureToPtr(attrs[i], new IntPtr(authp.ToInt64() + i * attrSize), false);

                // A one-element native array holding the signer context, passed with CertCount 1
                // so the certificate is placed inside the signature.
                var certsp = Marshal.AllocHGlobal(IntPtr.Size);
                free.Add(certsp);
                Marshal.WriteIntPtr(certsp, c.Ctx);

                // Fields not set here stay zero: no auxiliary hash info, CRLs, unauthenticated
                // attributes, flags or inner content type.
                var p = new SignPara
                {
                    Size = Marshal.SizeOf(typeof(SignPara)),
                    Encoding = Enc,
                    Cert = c.Ctx,
                    Hash = new AlgId { Oid = str(c.Digest) },
                    CertCount = 1, Certs = certsp,
                    AuthCount = attrs.Count, Auth = authp
                };
                int sz = 0;
                // Fail must run right after a failed call so the last Win32 error is still the one
                // set by CryptSignMessage.
                if (!CryptSignMessage(ref p, true, parts.Length, parts, sizes, null, ref sz))
                    throw Fail(Lng.T("подпись не создана"));
                var outp = new byte[sz];
                if (!CryptSignMessage(ref p, true, parts.Length, parts, sizes, outp, ref sz))
                    throw Fail(Lng.T("подпись не создана"));
                // фактический размер подписи может быть меньше первой оценки — обрезаем хвост
                if (sz < outp.Length) Array.Resize(ref outp, sz);
                return outp;
            }
            finally
            {
                foreach (var g in pins) g.Free();
                foreach (var x in free) Marshal.FreeHGlobal(x);
            }
        }

        /// <summary>
        /// Returns the in-memory bytes of a Blob: the Size int, padding to pointer alignment, then
        /// the Data pointer, which is 16 bytes in a 64-bit process and 8 in a 32-bit one. The
        /// copied pointer still refers to the pinned array, which must stay pinned until the native
        /// call ends.
        /// </summary>
        static byte[] StructBytes(Blob b)
        {
            int sz = Marshal.SizeOf(typeof(Blob));
            var arr = new byte[sz];
            var p = Marshal.AllocHGlobal(sz);
            try { Marshal.StructureToPtr(b, p, false); Marshal.Copy(p, arr, 0, sz); }
            finally { Marshal.FreeHGlobal(p); }
            return arr;
        }

        /// <summary>
        /// Reads the last Win32 error kept by the SetLastError flag and wraps it in a CryptoFail
        /// whose Code holds the same bits as unsigned, so Sign can compare it with the hex
        /// constants.
        /// </summary>
        static Exception Fail(string what)
        {
            int e = Marshal.GetLastWin32Error();
            return new CryptoFail(FailText(what, e), (uint)e);
        }

        /// <summary>
        /// Turns known error codes into user messages and prefixes the operation text. Any other
        /// code gets the system text plus eight hex digits, so code 5 ends in (0x00000005).
        /// </summary>
        static string FailText(string what, int e)
        {
            string msg;
            switch ((uint)e)
            {
                case 0x8009200B: msg = Lng.T("нет доступа к закрытому ключу (вставьте токен / флешку с ключом)"); break;
                case 0x80090016: msg = Lng.T("ключ не найден — вставьте носитель с ключом (Рутокен, eToken, флешку)"); break;
                case 0x800704C7: case 0x80090010: case 0x8010006E: msg = Lng.T("отменено"); break;
                case 0x80090008: case 0x80090027: case 0x80091002: msg = Lng.T("алгоритм ГОСТ не поддерживается — нужен КриптоПро CSP"); break;
                case 0x8009000D: msg = Lng.T("ключ не подходит к сертификату"); break;
                case 0x8010000C: msg = Lng.T("носитель ключа не найден в считывателе"); break;
                default: msg = new System.ComponentModel.Win32Exception(e).Message + " (0x" + e.ToString("X8") + ")"; break;
            }
            return what + ": " + msg;
        }

        /// <summary>
        /// Ctx is the native context reference this object holds. Gost is true for any key OID
        /// under the 1.2.643 arc. Valid compares local now with From and To, both ends inclusive.
        /// ToString joins Owner, Org when non-empty, and the expiry as dd.MM.yyyy.
        /// </summary>
        public class Cert
        {
            public IntPtr Ctx;
            public X509Certificate2 X;
            public string Owner, Org, Title, Inn, Snils, Issuer, Serial, KeyAlg, Digest;
            public DateTime From, To;
            public bool Gost { get { return KeyAlg.StartsWith("1.2.643"); } }
            public bool Valid { get { var now = DateTime.Now; return now >= From && now <= To; } }
            public override string ToString()
            {
                return Owner + (Org.Length > 0 ? " · " + Org : "") + Lng.T(" · до ") + To.ToString("dd.MM.yyyy");
            }
        }

        /// <summary>
        /// Carries the raw error code beside the message, so Sign can decide on its retry without
        /// parsing text.
        /// </summary>
        class CryptoFail : Exception
        {
            public uint Code;
            public CryptoFail(string m, uint code) : base(m) { Code = code; }
        }

        // ---------- проверка отсоединённой подписи по диапазонам байтов файла ----------
        public class Check
        {
            /// <summary>
            /// Ok and Error describe the outcome, and NoGost marks failures whose codes are treated
            /// as a missing GOST provider. Time stays null when no signing-time is found. Covered
            /// starts true and is not changed in this class.
            /// </summary>
            public bool Ok, NoGost;
            public string Error, Owner, Org, Issuer, Serial, Kind, Where, Chain;
            public DateTime? Time;
            public bool Covered = true;
            public DateTime From, To;
        }

        /// <summary>
        /// Never throws: any exception, such as a range past the end of the file, sets Ok false
        /// with the exception message. ranges are offset and length pairs joined in list order, so
        /// (0, 100) and (300, 50) yield 150 bytes: file[0..99] then file[300..349].
        /// </summary>
        public static Check Verify(byte[] sig, List<KeyValuePair<long, long>> ranges, byte[] file)
        {
            var r = new Check();
            var pins = new List<GCHandle>();
            try
            {
                long total = 0;
                foreach (var rg in ranges) total += rg.Value;
                var data = new byte[total];
                long p = 0;
                foreach (var rg in ranges) { Array.Copy(file, rg.Key, data, p, rg.Value); p += rg.Value; }

                var g = GCHandle.Alloc(data, GCHandleType.Pinned);
                pins.Add(g);
                var ptrs = new IntPtr[] { g.AddrOfPinnedObject() };
                var szs = new int[] { data.Length };

                var vp = new VerifyPara { Size = Marshal.SizeOf(typeof(VerifyPara)), Encoding = Enc };
                IntPtr ctx;
                bool ok = CryptVerifyDetachedMessageSignature(ref vp, 0, sig, sig.Length, 1, ptrs, szs, out ctx);
                // The error is read immediately, before any other call can overwrite it.
                int err = ok ? 0 : Marshal.GetLastWin32Error();
                if (ctx != IntPtr.Zero)
                {
                    // If Make or Fill throws, the context is freed here; on success Fill frees it.
                    try { Fill(r, Make(ctx)); }
                    catch { CertFreeCertificateContext(ctx); }
                }
                else
                    FillFromCms(r, sig); // сертификат не получен от CryptoAPI — достаём из контейнера подписи
                r.Ok = ok;
                if (!ok)
                {
                    // A mismatch code gives the file-changed text, the four algorithm codes set
                    // NoGost, and any other code gives the system text with its hex value.
                    switch ((uint)err)
                    {
                        case 0x80090006: r.Error = Lng.T("подпись НЕ совпадает с документом — после подписания файл изменён"); break;
                        case 0x80090008: case 0x80090027: case 0x80091002: case 0x80091004:
                            r.NoGost = true;
                            r.Error = Lng.T("не проверить: подпись по ГОСТ, а КриптоПро CSP на этом компьютере не установлен"); break;
                        default: r.Error = new System.ComponentModel.Win32Exception(err).Message + " (0x" + err.ToString("X8") + ")"; break;
                    }
                }
                // Signing time is read even for failed signatures, so the result can still show
                // it.
                ReadTime(r, sig);

                // дополнительно сверяем хеш подписанных байтов с атрибутом message-digest
                if (r.Ok)
                {
                    // Only a definite false from DigestMatches overturns a native success; null
                    // leaves Ok as CryptoAPI reported.
                    long cover = 0; foreach (var rg in ranges) cover += rg.Value;
                    var dat = new byte[cover]; p = 0;
                    foreach (var rg in ranges) { Array.Copy(file, rg.Key, dat, p, rg.Value); p += rg.Value; }
                    var chk = DigestMatches(sig, dat);
                    if (chk == false) { r.Ok = false; r.Error = Lng.T("подпись НЕ совпадает с документом — после подписания файл изменён"); }
                }
            }
            catch (Exception ex) { r.Ok = false; r.Error = ex.Message; }
            finally { foreach (var g in pins) g.Free(); }
            return r;
        }

        // Независимая проверка: хеш подписанных байтов против хеша в атрибуте message-digest
        static bool? DigestMatches(byte[] sig, byte[] data)
        {
            // Decodes the signature in .NET, takes the first signer, and keeps the last
            // message-digest value found. The signed bytes are hashed with that signer's
            // algorithm, using .NET for SHA-256, SHA-1 and SHA-512 and the native Hash for the
            // three GOST identifiers. Returns null when the attribute is absent, the algorithm is
            // unknown, hashing fails or decoding throws.
            try
            {
                var cms = new System.Security.Cryptography.Pkcs.SignedCms();
                cms.Decode(sig);
                var si = cms.SignerInfos[0];
                byte[] want = null;
                foreach (var a in si.SignedAttributes)
                    if (a.Oid.Value == "1.2.840.113549.1.9.4")
                        foreach (var v in a.Values)
                            want = (v as System.Security.Cryptography.Pkcs.Pkcs9MessageDigest)?.MessageDigest;
                if (want == null) return null;
                byte[] got;
                switch (si.DigestAlgorithm.Value)
                {
                    case "2.16.840.1.101.3.4.2.1": using (var s = System.Security.Cryptography.SHA256.Create()) got = s.ComputeHash(data); break;
                    case "1.3.14.3.2.26": using (var s = System.Security.Cryptography.SHA1.Create()) got = s.ComputeHash(data); break;
                    case "2.16.840.1.101.3.4.2.3": using (var s = System.Security.Cryptography.SHA512.Create()) got = s.ComputeHash(data); break;
                    case "1.2.643.7.1.1.2.2": case "1.2.643.7.1.1.2.3": case "1.2.643.2.2.9": got = Hash(data, si.DigestAlgorithm.Value); break;
                    default: got = null; break;
                }
                if (got == null) return null;
                // A length difference alone is enough to report a mismatch before comparing bytes.
                if (got.Length != want.Length) return false;
                for (int i = 0; i < got.Length; i++) if (got[i] != want[i]) return false;
                return true;
            }
            catch { return null; }
        }

        /// <summary>
        /// Copies the identity fields, then builds a chain without revocation checks and ignoring
        /// expiry, recording the trusted text or the first chain status message. It frees c.Ctx at
        /// the end, so the Cert passed in must not be used for native calls afterwards.
        /// </summary>
        static void Fill(Check r, Cert c)
        {
            r.Owner = c.Owner; r.Org = c.Org; r.Issuer = c.Issuer; r.Serial = c.Serial; r.From = c.From; r.To = c.To;
            try
            {
                var chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
                bool trusted = chain.Build(c.X);
                r.Chain = trusted ? Lng.T("цепочка до корневого сертификата УЦ — доверенная")
                    : Lng.T("цепочка не подтверждена") + (chain.ChainStatus.Length > 0 ? ": " + chain.ChainStatus[0].StatusInformation.Trim() : "") + Lng.T(" (нужен корневой сертификат УЦ)");
            }
            catch { r.Chain = Lng.T("цепочка не проверялась"); }
            CertFreeCertificateContext(c.Ctx);
        }

        // Запасной разбор подписи, когда CryptoAPI не вернул сертификат подписанта
        static void FillFromCms(Check r, byte[] sig)
        {
            // Reads the first signer's embedded certificate with the same Owner rule as Make, but
            // without clearing Org. Issuer falls back to the full issuer name if the simple-name
            // lookup throws, and any decode failure leaves the fields unset.
            try
            {
                var cms = new System.Security.Cryptography.Pkcs.SignedCms();
                cms.Decode(sig);
                if (cms.SignerInfos.Count > 0 && cms.SignerInfos[0].Certificate != null)
                {
                    var x = cms.SignerInfos[0].Certificate;
                    r.Owner = (Rdn(x, "SN").Length > 0 ? Rdn(x, "SN") + " " + Rdn(x, "G") : Rdn(x, "CN")).Trim();
                    r.Org = Rdn(x, "O"); r.Serial = x.SerialNumber; r.From = x.NotBefore; r.To = x.NotAfter;
                    try { r.Issuer = x.GetNameInfo(X509NameType.SimpleName, true); } catch { r.Issuer = x.Issuer; }
                }
            }
            catch { }
        }

        // Время подписания из подписанного атрибута signing-time
        static void ReadTime(Check r, byte[] sig)
        {
            // Scans the first signer's signed attributes for signing-time; the last value found
            // wins and is converted to local time, and any failure leaves Time null.
            try
            {
                var cms = new System.Security.Cryptography.Pkcs.SignedCms();
                cms.Decode(sig);
                foreach (var a in cms.SignerInfos[0].SignedAttributes)
                    if (a.Oid.Value == "1.2.840.113549.1.9.5")
                        foreach (var v in a.Values)
                            if (v is System.Security.Cryptography.Pkcs.Pkcs9SigningTime st) r.Time = st.SigningTime.ToLocalTime();
            }
            catch { }
        }

        // ---------- структуры CryptoAPI ----------
        struct AlgId
        {
            /// <summary>
            /// Field order mirrors CRYPT_ALGORITHM_IDENTIFIER: a pointer to an ANSI OID string and
            /// a parameter blob, left empty here.
            /// </summary>
            public IntPtr Oid;
            public Blob Params;
        }

        /// <summary>
        /// Mirrors CRYPT_ATTRIBUTE: Values points at Count consecutive blob structures.
        /// </summary>
        struct Attr
        {
            public IntPtr Oid;
            public int Count;
            public IntPtr Values;
        }

        /// <summary>
        /// Mirrors the CryptoAPI blob as a byte count then a data pointer; StructBytes relies on
        /// this default sequential layout.
        /// </summary>
        struct Blob
        {
            public int Size;
            public IntPtr Data;
        }

        /// <summary>
        /// Mirrors CRYPT_SIGN_MESSAGE_PARA field for field; Size must hold its marshalled size, and
        /// reordering fields would misplace every value the native call reads.
        /// </summary>
        struct SignPara
        {
            public int Size;
            public int Encoding;
            public IntPtr Cert;
            public AlgId Hash;
            public IntPtr HashAux;
            public int CertCount;
            public IntPtr Certs;
            public int CrlCount;
            public IntPtr Crls;
            public int AuthCount;
            public IntPtr Auth;
            public int UnauthCount;
            public IntPtr Unauth;
            public int Flags;
            public int InnerType;
        }

        /// <summary>
        /// Mirrors CRYPT_VERIFY_MESSAGE_PARA; Verify sets only Size and Encoding and leaves the
        /// provider, callback and argument zero.
        /// </summary>
        struct VerifyPara
        {
            public int Size;
            public int Encoding;
            public IntPtr Prov;
            public IntPtr GetCert;
            public IntPtr Arg;
        }
    }
}
