/* Stand-in for Windows CryptoAPI (crypt32.dll and advapi32.dll) off Windows, over OpenSSL's
 * libcrypto. It holds only the functions that src/Crypto.cs declares, with the same signatures and
 * the x64 struct layouts that Crypto.cs reads and fills. src/App.config maps crypt32.dll and
 * advapi32.dll to the libcryptoapi.so that the build makes from this file (see README).
 *
 * - The personal store "MY" is the PFX files (*.pfx, *.p12) without a password in the folder that
 *   CRYPT32_MY_DIR names, by default ~/.crypt32/MY. PFXImportCertStore reads one PFX from memory.
 * - CryptSignMessage makes a CMS SignedData (detached or not) with the signed attributes it is
 *   given; OpenSSL adds content-type, message-digest and, when absent, signing-time.
 * - CryptVerifyDetachedMessageSignature checks one signer's signature over the given bytes and
 *   hands back that signer's certificate.
 * - The advapi32 hash calls hash with the digests that OpenSSL has.
 * GOST algorithms and the CryptoPro provider types are not here: they are answered with
 * "algorithm not supported" / "provider type not defined".
 * Errors are returned as Windows codes in errno, where Mono takes its last error from after a
 * P/Invoke declared with SetLastError = true. */
#include <dirent.h>
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <openssl/cms.h>
#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/pkcs12.h>
#include <openssl/x509.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

/* CRYPT_DATA_BLOB, CRYPT_ATTR_BLOB and CRYPT_OBJID_BLOB */
typedef struct { DWORD cbData; unsigned char *pbData; } BLOB;
typedef struct { char *pszObjId; BLOB Parameters; } ALGORITHM_IDENTIFIER;
typedef struct { char *pszObjId; DWORD cValue; BLOB *rgValue; } ATTRIBUTE;

typedef struct STORE STORE;
/* CERT_CONTEXT is what callers see; the rest of CTX is this library's own. */
typedef struct {
    DWORD dwCertEncodingType;
    unsigned char *pbCertEncoded;
    DWORD cbCertEncoded;
    void *pCertInfo;
    STORE *hCertStore;
} CERT_CONTEXT;
typedef struct { CERT_CONTEXT pub; int refs; X509 *x; EVP_PKEY *key; } CTX;
struct STORE { int n; CTX **c; };

typedef struct {
    DWORD cbSize;
    DWORD dwMsgEncodingType;
    CTX *pSigningCert;
    ALGORITHM_IDENTIFIER HashAlgorithm;
    void *pvHashAuxInfo;
    DWORD cMsgCert;
    CTX **rgpMsgCert;
    DWORD cMsgCrl;
    void **rgpMsgCrl;
    DWORD cAuthAttr;
    ATTRIBUTE *rgAuthAttr;
    DWORD cUnauthAttr;
    ATTRIBUTE *rgUnauthAttr;
    DWORD dwFlags;
    DWORD dwInnerContentType;
} SIGN_MESSAGE_PARA;

typedef struct {
    DWORD cbSize;
    DWORD dwMsgAndCertEncodingType;
    uintptr_t hCryptProv;
    void *pfnGetSignerCertificate;
    void *pvGetArg;
} VERIFY_MESSAGE_PARA;

/* CRYPT_KEY_PROV_INFO: the key property's value */
typedef struct { WCHAR *container, *provider; DWORD provType, flags, cParam; void *param; DWORD keySpec; } KEY_PROV_INFO;

#if UINTPTR_MAX == 0xFFFFFFFFFFFFFFFFu
/* the offsets that Crypto.cs reads and fills on x64 */
_Static_assert(offsetof(CERT_CONTEXT, pbCertEncoded) == 8 && offsetof(CERT_CONTEXT, cbCertEncoded) == 16, "CERT_CONTEXT");
_Static_assert(sizeof(BLOB) == 16 && sizeof(ATTRIBUTE) == 24 && sizeof(ALGORITHM_IDENTIFIER) == 24, "blobs");
_Static_assert(offsetof(SIGN_MESSAGE_PARA, HashAlgorithm) == 16 && offsetof(SIGN_MESSAGE_PARA, cAuthAttr) == 80
               && offsetof(SIGN_MESSAGE_PARA, rgAuthAttr) == 88 && sizeof(SIGN_MESSAGE_PARA) == 120, "CRYPT_SIGN_MESSAGE_PARA");
_Static_assert(sizeof(VERIFY_MESSAGE_PARA) == 32, "CRYPT_VERIFY_MESSAGE_PARA");
#endif

#define ERROR_INVALID_PARAMETER   87u
#define ERROR_INVALID_PASSWORD    86u
#define ERROR_MORE_DATA           234u
#define NTE_BAD_SIGNATURE         0x80090006u
#define NTE_BAD_ALGID             0x80090008u
#define NTE_NO_KEY                0x8009000Du
#define NTE_PROV_TYPE_NOT_DEF     0x80090017u
#define NTE_FAIL                  0x80090020u
#define CRYPT_E_UNKNOWN_ALGO      0x80091002u
#define CRYPT_E_SIGNER_NOT_FOUND  0x8009100Eu
#define CRYPT_E_NO_KEY_PROPERTY   0x8009200Bu
#define CRYPT_E_NOT_FOUND         0x80092004u
#define CRYPT_E_BAD_ENCODE        0x80092002u
#define CERT_KEY_PROV_INFO_PROP_ID 2
#define HP_ALGID 1
#define HP_HASHVAL 2
#define HP_HASHSIZE 4

static BOOL fail(DWORD code) { ERR_clear_error(); errno = (int)code; return 0; }
static void *fail_null(DWORD code) { fail(code); return NULL; }

/* ---------- certificate contexts and stores ---------- */

static CTX *ctx_new(X509 *x, EVP_PKEY *key)
{
    CTX *c = calloc(1, sizeof *c);
    int n = i2d_X509(x, &c->pub.pbCertEncoded);
    c->pub.cbCertEncoded = n > 0 ? (DWORD)n : 0;
    c->pub.dwCertEncodingType = 1; /* X509_ASN_ENCODING */
    c->refs = 1;
    X509_up_ref(x); c->x = x;
    if (key) { EVP_PKEY_up_ref(key); c->key = key; }
    return c;
}

BOOL CertFreeCertificateContext(CTX *c)
{
    if (c && --c->refs == 0) {
        X509_free(c->x); EVP_PKEY_free(c->key); OPENSSL_free(c->pub.pbCertEncoded); free(c);
    }
    return 1;
}

CTX *CertDuplicateCertificateContext(CTX *c) { if (c) c->refs++; return c; }

static void store_add(STORE *s, X509 *x, EVP_PKEY *key)
{
    CTX *c = ctx_new(x, key);
    c->pub.hCertStore = s;
    s->c = realloc(s->c, (s->n + 1) * sizeof *s->c);
    s->c[s->n++] = c;
}

/* A PFX's certificates into the store: the one that matches the key with it, the others without. */
static int store_add_pfx(STORE *s, const unsigned char *der, long len, const char *pass)
{
    PKCS12 *p12 = d2i_PKCS12(NULL, &der, len);
    EVP_PKEY *key = NULL; X509 *cert = NULL; STACK_OF(X509) *ca = NULL;
    int ok = p12 && PKCS12_parse(p12, pass, &key, &cert, &ca);
    if (ok) {
        if (cert) store_add(s, cert, key);
        for (int i = 0; i < sk_X509_num(ca); i++) store_add(s, sk_X509_value(ca, i), NULL);
    }
    PKCS12_free(p12); EVP_PKEY_free(key); X509_free(cert); sk_X509_pop_free(ca, X509_free);
    return ok;
}

BOOL CertCloseStore(STORE *s, int flags)
{
    (void)flags;
    if (!s) return 1;
    /* contexts that callers still hold outlive the store */
    for (int i = 0; i < s->n; i++) { s->c[i]->pub.hCertStore = NULL; CertFreeCertificateContext(s->c[i]); }
    free(s->c); free(s);
    return 1;
}

static char *utf8(const WCHAR *w)
{
    size_t n = 0; while (w && w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t u = w[i];
        if (u >= 0xD800 && u < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            u = 0x10000 + ((u - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (u < 0x80) *o++ = (char)u;
        else if (u < 0x800) { *o++ = (char)(0xC0 | u >> 6); *o++ = (char)(0x80 | (u & 0x3F)); }
        else if (u < 0x10000) { *o++ = (char)(0xE0 | u >> 12); *o++ = (char)(0x80 | (u >> 6 & 0x3F)); *o++ = (char)(0x80 | (u & 0x3F)); }
        else { *o++ = (char)(0xF0 | u >> 18); *o++ = (char)(0x80 | (u >> 12 & 0x3F)); *o++ = (char)(0x80 | (u >> 6 & 0x3F)); *o++ = (char)(0x80 | (u & 0x3F)); }
    }
    *o = 0;
    return s;
}

/* "MY" is the folder's PFX files; any other system store opens empty. */
STORE *CertOpenSystemStore(void *prov, const WCHAR *name)
{
    (void)prov;
    STORE *s = calloc(1, sizeof *s);
    char *n = utf8(name);
    int my = strcasecmp(n, "MY") == 0;
    free(n);
    if (!my) return s;
    const char *env = getenv("CRYPT32_MY_DIR"), *home = getenv("HOME");
    char dir[4096];
    if (env && *env) snprintf(dir, sizeof dir, "%s", env);
    else snprintf(dir, sizeof dir, "%s/.crypt32/MY", home ? home : ".");
    DIR *d = opendir(dir);
    struct dirent *e;
    while (d && (e = readdir(d))) {
        size_t l = strlen(e->d_name);
        if (l < 5 || (strcasecmp(e->d_name + l - 4, ".pfx") && strcasecmp(e->d_name + l - 4, ".p12"))) continue;
        char path[8192];
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        BIO *f = BIO_new_file(path, "rb");
        PKCS12 *p12 = f ? d2i_PKCS12_bio(f, NULL) : NULL;
        unsigned char *der = NULL;
        int len = p12 ? i2d_PKCS12(p12, &der) : 0;
        if (len > 0) store_add_pfx(s, der, len, "");
        OPENSSL_free(der); PKCS12_free(p12); BIO_free(f);
    }
    if (d) closedir(d);
    ERR_clear_error();
    return s;
}

STORE *PFXImportCertStore(BLOB *pfx, const WCHAR *pass, int flags)
{
    (void)flags;
    const unsigned char *p = pfx->pbData;
    PKCS12 *p12 = d2i_PKCS12(NULL, &p, pfx->cbData);
    if (!p12) return fail_null(CRYPT_E_BAD_ENCODE);
    PKCS12_free(p12);
    STORE *s = calloc(1, sizeof *s);
    char *pw = utf8(pass);
    int ok = store_add_pfx(s, pfx->pbData, pfx->cbData, pw);
    free(pw);
    if (!ok) { CertCloseStore(s, 0); return fail_null(ERROR_INVALID_PASSWORD); }
    ERR_clear_error();
    return s;
}

CTX *CertEnumCertificatesInStore(STORE *s, CTX *prev)
{
    int i = 0;
    if (prev) {
        while (i < s->n && s->c[i] != prev) i++;
        i++;
        CertFreeCertificateContext(prev);
    }
    if (i >= s->n) return fail_null(CRYPT_E_NOT_FOUND);
    return CertDuplicateCertificateContext(s->c[i]);
}

/* Only the key property: a certificate has it when the store holds its private key. */
BOOL CertGetCertificateContextProperty(CTX *c, int prop, void *data, DWORD *size)
{
    if (prop != CERT_KEY_PROV_INFO_PROP_ID || !c->key) return fail(CRYPT_E_NOT_FOUND);
    if (data) {
        if (*size < sizeof(KEY_PROV_INFO)) { *size = sizeof(KEY_PROV_INFO); return fail(ERROR_MORE_DATA); }
        KEY_PROV_INFO k = { NULL, NULL, 24 /* PROV_RSA_AES */, 0, 0, NULL, 1 /* AT_KEYEXCHANGE */ };
        memcpy(data, &k, sizeof k);
    }
    *size = sizeof(KEY_PROV_INFO);
    return 1;
}

/* ---------- signing and checking ---------- */

static const EVP_MD *digest_of(const ASN1_OBJECT *o) { return o ? EVP_get_digestbyobj(o) : NULL; }

static BIO *joined(DWORD n, unsigned char **data, DWORD *sizes)
{
    BIO *b = BIO_new(BIO_s_mem());
    for (DWORD i = 0; i < n; i++) BIO_write(b, data[i], (int)sizes[i]);
    return b;
}

/* Each attribute value arrives DER-encoded, as CryptoAPI takes it. */
static int add_attrs(CMS_SignerInfo *si, DWORD n, ATTRIBUTE *a, int signed_)
{
    for (DWORD i = 0; i < n; i++) {
        ASN1_OBJECT *obj = OBJ_txt2obj(a[i].pszObjId, 1);
        X509_ATTRIBUTE *at = obj ? X509_ATTRIBUTE_create_by_OBJ(NULL, obj, 0, NULL, -1) : NULL;
        int ok = at != NULL;
        for (DWORD k = 0; ok && k < a[i].cValue; k++) {
            const unsigned char *p = a[i].rgValue[k].pbData;
            ASN1_TYPE *t = d2i_ASN1_TYPE(NULL, &p, a[i].rgValue[k].cbData);
            ok = t && X509_ATTRIBUTE_set1_data(at, t->type, t->type == V_ASN1_BOOLEAN ? NULL : t->value.ptr, -1);
            ASN1_TYPE_free(t);
        }
        ok = ok && (signed_ ? CMS_signed_add1_attr(si, at) : CMS_unsigned_add1_attr(si, at));
        X509_ATTRIBUTE_free(at); ASN1_OBJECT_free(obj);
        if (!ok) return 0;
    }
    return 1;
}

BOOL CryptSignMessage(SIGN_MESSAGE_PARA *p, BOOL detached, DWORD n, unsigned char **data, DWORD *sizes,
                      unsigned char *out, DWORD *outSize)
{
    CTX *c = p->pSigningCert;
    if (!c) return fail(ERROR_INVALID_PARAMETER);
    ASN1_OBJECT *mdo = OBJ_txt2obj(p->HashAlgorithm.pszObjId, 1);
    const EVP_MD *md = digest_of(mdo);
    ASN1_OBJECT_free(mdo);
    if (!md) return fail(NTE_BAD_ALGID);
    if (!c->key) return fail(CRYPT_E_NO_KEY_PROPERTY);
    if (X509_check_private_key(c->x, c->key) != 1) return fail(NTE_NO_KEY);

    const unsigned flags = CMS_PARTIAL | CMS_BINARY | CMS_NOCERTS | CMS_NOSMIMECAP;
    CMS_ContentInfo *cms = CMS_sign(NULL, NULL, NULL, NULL, flags);
    CMS_SignerInfo *si = cms ? CMS_add1_signer(cms, c->x, c->key, md, flags) : NULL;
    BIO *in = joined(n, data, sizes);
    int ok = si && add_attrs(si, p->cAuthAttr, p->rgAuthAttr, 1) && add_attrs(si, p->cUnauthAttr, p->rgUnauthAttr, 0);
    for (DWORD i = 0; ok && i < p->cMsgCert; i++) ok = CMS_add1_cert(cms, p->rgpMsgCert[i]->x);
    ok = ok && CMS_set_detached(cms, detached ? 1 : 0) && CMS_final(cms, in, NULL, CMS_BINARY);
    unsigned char *der = NULL;
    int len = ok ? i2d_CMS_ContentInfo(cms, &der) : -1;
    BIO_free(in); CMS_ContentInfo_free(cms);
    if (len <= 0) return fail(NTE_FAIL);

    /* The size asked for first is an upper bound: an ECDSA signature's length varies by a few
     * bytes from one signing to the next. */
    DWORD need = (DWORD)len + (EVP_PKEY_get_base_id(c->key) == EVP_PKEY_EC ? 16 : 0);
    BOOL r = 1;
    if (!out) *outSize = need;
    else if (*outSize < (DWORD)len) { *outSize = need; r = fail(ERROR_MORE_DATA); }
    else { memcpy(out, der, len); *outSize = (DWORD)len; }
    OPENSSL_free(der);
    return r;
}

BOOL CryptVerifyDetachedMessageSignature(VERIFY_MESSAGE_PARA *vp, DWORD signer, const unsigned char *sig, DWORD sigSize,
                                         DWORD n, unsigned char **data, DWORD *sizes, CTX **cert)
{
    (void)vp;
    *cert = NULL;
    const unsigned char *p = sig;
    CMS_ContentInfo *cms = d2i_CMS_ContentInfo(NULL, &p, sigSize);
    if (!cms || OBJ_obj2nid(CMS_get0_type(cms)) != NID_pkcs7_signed) { CMS_ContentInfo_free(cms); return fail(CRYPT_E_BAD_ENCODE); }
    STACK_OF(CMS_SignerInfo) *sis = CMS_get0_SignerInfos(cms);
    CMS_SignerInfo *si = (int)signer < sk_CMS_SignerInfo_num(sis) ? sk_CMS_SignerInfo_value(sis, (int)signer) : NULL;
    X509 *x = NULL; X509_ALGOR *dig = NULL;
    CMS_set1_signers_certs(cms, NULL, 0);
    if (si) CMS_SignerInfo_get0_algs(si, NULL, &x, &dig, NULL);
    if (!x) { CMS_ContentInfo_free(cms); return fail(CRYPT_E_SIGNER_NOT_FOUND); }
    *cert = ctx_new(x, NULL);
    const ASN1_OBJECT *mdo = NULL;
    X509_ALGOR_get0(&mdo, NULL, NULL, dig);
    DWORD err = 0;
    /* GOST digests and keys are not in OpenSSL */
    if (!digest_of(mdo) || !X509_get0_pubkey(x)) err = CRYPT_E_UNKNOWN_ALGO;
    else {
        /* The bytes run through the digest chain that the message names, then the signer's
         * message-digest and signature are checked against it. */
        BIO *in = joined(n, data, sizes), *chain = CMS_dataInit(cms, in);
        char buf[4096];
        if (chain) while (BIO_read(chain, buf, sizeof buf) > 0) {}
        int ok = chain != NULL;
        if (ok && CMS_signed_get_attr_count(si) > 0) ok = CMS_SignerInfo_verify(si) > 0;
        if (ok) ok = CMS_SignerInfo_verify_content(si, chain) > 0;
        if (!ok) err = NTE_BAD_SIGNATURE;
        if (chain) { BIO_pop(in); BIO_free_all(chain); }
        BIO_free(in);
    }
    CMS_ContentInfo_free(cms);
    if (err) return fail(err);
    ERR_clear_error();
    return 1;
}

/* ---------- advapi32: hashing ---------- */

typedef struct { EVP_MD_CTX *md; int alg; unsigned char val[EVP_MAX_MD_SIZE]; unsigned len; int done; } HASH;

BOOL CryptAcquireContext(uintptr_t *prov, const WCHAR *container, const WCHAR *provider, int type, DWORD flags)
{
    (void)container; (void)provider; (void)flags;
    *prov = 0;
    /* PROV_RSA_FULL, PROV_RSA_AES; the GOST provider types (75, 80, 81) are CryptoPro's */
    if (type != 1 && type != 24) return fail(NTE_PROV_TYPE_NOT_DEF);
    *prov = (uintptr_t)type;
    return 1;
}

BOOL CryptReleaseContext(uintptr_t prov, int flags) { (void)prov; (void)flags; return 1; }

BOOL CryptCreateHash(uintptr_t prov, int alg, uintptr_t key, int flags, HASH **out)
{
    (void)prov; (void)key; (void)flags;
    *out = NULL;
    const EVP_MD *md = alg == 0x8003 ? EVP_md5() : alg == 0x8004 ? EVP_sha1() : alg == 0x800C ? EVP_sha256()
                     : alg == 0x800D ? EVP_sha384() : alg == 0x800E ? EVP_sha512() : NULL;
    if (!md) return fail(NTE_BAD_ALGID);
    HASH *h = calloc(1, sizeof *h);
    h->md = EVP_MD_CTX_new(); h->alg = alg;
    EVP_DigestInit_ex(h->md, md, NULL);
    *out = h;
    return 1;
}

BOOL CryptHashData(HASH *h, const unsigned char *data, DWORD len, int flags)
{
    (void)flags;
    if (h->done) return fail(0x80090014u); /* NTE_BAD_HASH_STATE */
    return EVP_DigestUpdate(h->md, data, len) ? 1 : fail(NTE_FAIL);
}

BOOL CryptGetHashParam(HASH *h, int param, unsigned char *data, DWORD *len, int flags)
{
    (void)flags;
    DWORD v; const void *src = &v; DWORD n = 4;
    if (param == HP_ALGID) v = (DWORD)h->alg;
    else if (param == HP_HASHSIZE) v = (DWORD)EVP_MD_CTX_get_size(h->md);
    else if (param == HP_HASHVAL) {
        if (data && !h->done) { EVP_DigestFinal_ex(h->md, h->val, &h->len); h->done = 1; }
        src = h->val; n = h->done ? h->len : (DWORD)EVP_MD_CTX_get_size(h->md);
    } else return fail(0x80090015u); /* NTE_BAD_TYPE */
    if (data) {
        if (*len < n) { *len = n; return fail(ERROR_MORE_DATA); }
        memcpy(data, src, n);
    }
    *len = n;
    return 1;
}

BOOL CryptDestroyHash(HASH *h)
{
    if (h) { EVP_MD_CTX_free(h->md); free(h); }
    return 1;
}
