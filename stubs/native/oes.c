/*
 * STAND-IN for the GM electronic seal verification plug-in "oes.dll" (exports OES_Verify and
 * OES_GetErrMessage), as called by TGVerify.VerifySES_Signature (src/TGVerify.cs). It is not
 * the vendor's plug-in: it is a small verifier written for this project, built as an ELF shared
 * object that is literally named oes.dll and placed in <assembly dir>/plugins/seal/tgoes/.
 *
 * OES_Verify takes the whole DER SES_Signature (GM/T 0031, GB/T 38540) in puchSignValue.
 * Like the caller, it tells the two layouts apart by the outer SEQUENCE's element count:
 *   newer (>= 4): SEQUENCE { toSign TBS_Sign, cert OCTET STRING, signatureAlgorithm OID,
 *                            signature BIT STRING, ... }
 *                 TBS_Sign ::= SEQUENCE { version INTEGER, eseal SESeal, timeInfo GeneralizedTime,
 *                                         dataHash BIT STRING, propertyInfo IA5String, ... }
 *   older (< 4):  SEQUENCE { toSign TBS_Sign, signature BIT STRING, ... }
 *                 TBS_Sign ::= SEQUENCE { version INTEGER, eseal SESeal, timeInfo BIT STRING,
 *                                         dataHash BIT STRING, propertyInfo IA5String,
 *                                         cert OCTET STRING, signatureAlgorithm OID, ... }
 * It checks that dataHash equals the digest it is handed (puchDigestData) and that the
 * signature verifies over the DER of toSign with the public key of the certificate inside the
 * SES_Signature: SM2 with SM3 (user ID "1234567812345678", DER or raw 64-byte r||s signature),
 * RSA with SHA-256 or SHA-1. Bytes after the outer SEQUENCE (e.g. PDF zero padding) are ignored.
 * The seal data, document property, method, time and iOnline arguments are not checked (the
 * vendor plug-in's ini file and online checks are not reproduced). OpenSSL 3 libcrypto does the
 * cryptography; the DER walk is hand-written.
 */
#include <string.h>
#include <openssl/bn.h>
#include <openssl/ec.h>
#include <openssl/evp.h>
#include <openssl/x509.h>

enum {
    OES_OK = 0,
    OES_ERR_MALFORMED = 1,  /* input is missing or not the SES_Signature structure above */
    OES_ERR_DIGEST = 2,     /* dataHash differs from the digest handed in */
    OES_ERR_CERT = 3,       /* signer certificate unreadable, or its key does not fit the OID */
    OES_ERR_ALGORITHM = 4,  /* signatureAlgorithm is none of the three supported */
    OES_ERR_SIGNATURE = 5   /* signature does not verify */
};

static const char *const oes_messages[] = {
    "验证成功 (signature valid)",
    "电子签章数据格式错误 (malformed SES_Signature or input)",
    "原文摘要与签章中的摘要不一致 (digest mismatch)",
    "签章人证书无效或与签名算法不符 (bad signer certificate)",
    "不支持的签名算法 (unsupported signature algorithm)",
    "签名值验证失败 (signature invalid)",
};

/* Content bytes of the algorithm OIDs. */
static const unsigned char OID_SM2_SM3[] = { 0x2A, 0x81, 0x1C, 0xCF, 0x55, 0x01, 0x83, 0x75 };
static const unsigned char OID_RSA_SHA256[] = { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x0B };
static const unsigned char OID_RSA_SHA1[] = { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x05 };

static const char SM2_DEFAULT_ID[] = "1234567812345678";

/* One DER element: its tag byte, its whole encoding, and its content. */
typedef struct {
    int tag;
    const unsigned char *der, *val;
    size_t der_len, len;
} Der;

/* Reads the element starting at *p (ending no later than end) and moves *p past it. */
static int der_read(const unsigned char **p, const unsigned char *end, Der *d)
{
    const unsigned char *q = *p;
    size_t len, n;

    if (end - q < 2) return 0;
    d->der = q;
    d->tag = *q++;
    if ((d->tag & 0x1F) == 0x1F) return 0;      /* high tag numbers do not occur here */
    len = *q++;
    if (len & 0x80) {
        n = len & 0x7F;                         /* n == 0 is indefinite length: not DER */
        if (n == 0 || n > 4 || (size_t)(end - q) < n) return 0;
        for (len = 0; n > 0; n--) len = (len << 8) | *q++;
    }
    if ((size_t)(end - q) < len) return 0;
    d->val = q;
    d->len = len;
    d->der_len = (size_t)(q - d->der) + len;
    *p = q + len;
    return 1;
}

/* Splits a SEQUENCE into its elements, keeping the first max; returns the count, -1 if bad. */
static int der_children(const Der *seq, Der *kids, int max)
{
    const unsigned char *p = seq->val, *end = seq->val + seq->len;
    int n = 0;
    Der d;

    if (seq->tag != 0x30) return -1;
    while (p < end) {
        if (!der_read(&p, end, &d)) return -1;
        if (n < max) kids[n] = d;
        n++;
    }
    return n;
}

/* The bytes of a BIT STRING (after its unused-bits byte). */
static int der_bits(const Der *d, const unsigned char **bytes, size_t *n)
{
    if (d->tag != 0x03 || d->len < 1) return 0;
    *bytes = d->val + 1;
    *n = d->len - 1;
    return 1;
}

static int oid_is(const Der *d, const unsigned char *oid, size_t n)
{
    return d->len == n && memcmp(d->val, oid, n) == 0;
}

/* A 64-byte raw SM2 signature r||s re-encoded as a DER ECDSA-Sig-Value (caller frees). */
static unsigned char *sm2_raw_to_der(const unsigned char *sig, int *der_len)
{
    ECDSA_SIG *es = ECDSA_SIG_new();
    BIGNUM *r = BN_bin2bn(sig, 32, NULL), *s = BN_bin2bn(sig + 32, 32, NULL);
    unsigned char *der = NULL;

    *der_len = 0;
    if (es && r && s && ECDSA_SIG_set0(es, r, s)) {
        r = s = NULL;                           /* now owned by es */
        *der_len = i2d_ECDSA_SIG(es, &der);
    }
    BN_free(r);
    BN_free(s);
    ECDSA_SIG_free(es);
    return *der_len > 0 ? der : NULL;
}

/* Returns 1 when sig verifies over data with key. */
static int verify(EVP_PKEY *key, const EVP_MD *md, int sm2, const unsigned char *data,
                  size_t data_len, const unsigned char *sig, size_t sig_len)
{
    EVP_MD_CTX *mctx = EVP_MD_CTX_new();
    EVP_PKEY_CTX *pctx = NULL;
    unsigned char *der = NULL;
    int ok = 0;

    if (!mctx) return 0;
    if (sm2) {
        const unsigned char *p = sig;
        ECDSA_SIG *es = d2i_ECDSA_SIG(NULL, &p, (long)sig_len);
        if (sig_len == 64 && (!es || p != sig + sig_len)) {     /* raw r||s */
            int n;
            if ((der = sm2_raw_to_der(sig, &n)) != NULL) {
                sig = der;
                sig_len = (size_t)n;
            }
        }
        ECDSA_SIG_free(es);
        pctx = EVP_PKEY_CTX_new(key, NULL);
        if (!pctx || EVP_PKEY_CTX_set1_id(pctx, SM2_DEFAULT_ID, sizeof SM2_DEFAULT_ID - 1) <= 0)
            goto done;
        EVP_MD_CTX_set_pkey_ctx(mctx, pctx);
    }
    ok = EVP_DigestVerifyInit(mctx, NULL, md, NULL, key) == 1
         && EVP_DigestVerify(mctx, sig, sig_len, data, data_len) == 1;
done:
    EVP_MD_CTX_free(mctx);
    EVP_PKEY_CTX_free(pctx);
    OPENSSL_free(der);
    return ok;
}

int OES_Verify(unsigned char *puchSealData, int iSealDataLen,
               unsigned char *puchDocProperty, int iDocPropertyLen,
               unsigned char *puchDigestData, int iDigestDataLen,
               unsigned char *puchSignMethod, int iSignMethodLen,
               unsigned char *puchSignDateTime, int iSignDateTimeLen,
               unsigned char *puchSignValue, int iSignValueLen,
               int iOnline)
{
    Der outer, top[4], tbs[7], *cert, *alg, *sig;
    const unsigned char *p, *hash, *sigbytes;
    size_t hash_len, sig_len;
    const EVP_MD *md;
    EVP_PKEY *key;
    X509 *x509;
    int ntop, ntbs, sm2, rc;

    (void)puchSealData; (void)iSealDataLen; (void)puchDocProperty; (void)iDocPropertyLen;
    (void)puchSignMethod; (void)iSignMethodLen; (void)puchSignDateTime; (void)iSignDateTimeLen;
    (void)iOnline;

    if (!puchSignValue || iSignValueLen <= 0 || iDigestDataLen < 0
        || (!puchDigestData && iDigestDataLen > 0))
        return OES_ERR_MALFORMED;

    /* Locate the parts, as the caller does, by the outer element count. */
    p = puchSignValue;
    if (!der_read(&p, puchSignValue + iSignValueLen, &outer)) return OES_ERR_MALFORMED;
    ntop = der_children(&outer, top, 4);
    if (ntop < 2) return OES_ERR_MALFORMED;
    ntbs = der_children(&top[0], tbs, 7);
    if (ntop >= 4) {
        if (ntbs < 5 || tbs[2].tag != 0x18) return OES_ERR_MALFORMED;  /* GeneralizedTime */
        cert = &top[1], alg = &top[2], sig = &top[3];
    } else {
        if (ntbs < 7 || tbs[2].tag != 0x03) return OES_ERR_MALFORMED;  /* BIT STRING */
        cert = &tbs[5], alg = &tbs[6], sig = &top[1];
    }
    if (tbs[0].tag != 0x02 || tbs[1].tag != 0x30 || tbs[4].tag != 0x16
        || cert->tag != 0x04 || alg->tag != 0x06
        || !der_bits(&tbs[3], &hash, &hash_len) || !der_bits(sig, &sigbytes, &sig_len))
        return OES_ERR_MALFORMED;

    /* (a) the signed digest must be the digest the caller computed */
    if (hash_len != (size_t)iDigestDataLen || memcmp(hash, puchDigestData, hash_len) != 0)
        return OES_ERR_DIGEST;

    if (oid_is(alg, OID_SM2_SM3, sizeof OID_SM2_SM3)) md = EVP_sm3(), sm2 = 1;
    else if (oid_is(alg, OID_RSA_SHA256, sizeof OID_RSA_SHA256)) md = EVP_sha256(), sm2 = 0;
    else if (oid_is(alg, OID_RSA_SHA1, sizeof OID_RSA_SHA1)) md = EVP_sha1(), sm2 = 0;
    else return OES_ERR_ALGORITHM;

    /* (b) the signature over toSign, with the signer certificate's key */
    p = cert->val;
    x509 = d2i_X509(NULL, &p, (long)cert->len);
    key = x509 ? X509_get0_pubkey(x509) : NULL;
    if (!key || !EVP_PKEY_is_a(key, sm2 ? "SM2" : "RSA"))
        rc = OES_ERR_CERT;
    else if (!verify(key, md, sm2, top[0].der, top[0].der_len, sigbytes, sig_len))
        rc = OES_ERR_SIGNATURE;
    else
        rc = OES_OK;
    X509_free(x509);
    return rc;
}

/*
 * Writes the UTF-8 message for errCode, NUL-terminated, into the caller's buffer, whose size
 * comes in through *piErrMessageLen; the message length (without the NUL) goes back through it.
 * Returns 0; 1 for an unknown code (a generic message is still written); 2 when the buffer is
 * missing or too small (nothing written, *piErrMessageLen set to the size needed).
 */
int OES_GetErrMessage(int errCode, unsigned char *puchErrMessage, int *piErrMessageLen)
{
    int known = errCode >= 0 && errCode < (int)(sizeof oes_messages / sizeof oes_messages[0]);
    const char *msg = known ? oes_messages[errCode] : "未知错误码 (unknown error code)";
    size_t n = strlen(msg);

    if (!piErrMessageLen) return 2;
    if (!puchErrMessage || *piErrMessageLen < 0 || (size_t)*piErrMessageLen < n + 1) {
        *piErrMessageLen = (int)(n + 1);
        return 2;
    }
    memcpy(puchErrMessage, msg, n + 1);
    *piErrMessageLen = (int)n;
    return known ? 0 : 1;
}
