/*
 * Stand-in for the FIDO applet library (libFidoAppletDLL.so): the applet's side of the
 * provisioning exchange with the backend, and the check of a sealed blob. The applet keeps a
 * 32-byte sealing secret in $HOME/.local/share/fido-applet/seal.key, so sealed data stays valid
 * across starts. H() is SHA-256; Na and Nb are 32 random bytes of the applet and the backend.
 *
 *   S1 (104 bytes, applet)  "FIDOAPS1" | Na | applet id = H(secret | "id") | 32 zero bytes
 *   S2 (64 bytes, backend)  Nb | H(Na | Nb | "S2")
 *   M3 (40 bytes, applet)   "FIDOAPM3" | H(Na | Nb | "M3")
 *   M4 (backend)            H(Na | Nb | "M4") | blob
 *   blob                    80-byte header, then the applet certificate, the chain, the
 *                           attestation certificate, the CMAC certificate and the signature,
 *                           whose sizes are little-endian int32 at offsets 12, 48, 52, 56, 60;
 *                           "FIDOBLOB" at offset 0. The applet seals it by writing
 *                           H(secret | blob with bytes 16..47 zeroed) at offset 16.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define BAD_KEY_BLOB 1403
#define CMD_NOT_SUPPORTED 6
#define HEADER 80
#define SEAL_AT 16

typedef struct
{
    uint8_t na[32];
    uint8_t nb[32];
    int has_s2;
} session_t;

static uint8_t g_secret[32];

/* ---- SHA-256 ---- */
static const uint32_t K[64] = {
    0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
    0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
    0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
    0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
    0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
    0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
    0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
    0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2};

typedef struct
{
    uint32_t h[8];
    uint8_t buf[64];
    uint64_t len;
} sha_t;

#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha_block(sha_t *s, const uint8_t *p)
{
    uint32_t w[64], a[8], i;
    for (i = 0; i < 16; i++)
        w[i] = (uint32_t)p[4 * i] << 24 | (uint32_t)p[4 * i + 1] << 16 | (uint32_t)p[4 * i + 2] << 8 | p[4 * i + 3];
    for (i = 16; i < 64; i++)
        w[i] = w[i - 16] + (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ (w[i - 15] >> 3)) + w[i - 7] +
               (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ (w[i - 2] >> 10));
    memcpy(a, s->h, sizeof a);
    for (i = 0; i < 64; i++)
    {
        uint32_t t1 = a[7] + (ROR(a[4], 6) ^ ROR(a[4], 11) ^ ROR(a[4], 25)) + ((a[4] & a[5]) ^ (~a[4] & a[6])) + K[i] + w[i];
        uint32_t t2 = (ROR(a[0], 2) ^ ROR(a[0], 13) ^ ROR(a[0], 22)) + ((a[0] & a[1]) ^ (a[0] & a[2]) ^ (a[1] & a[2]));
        memmove(a + 1, a, 7 * sizeof a[0]);
        a[4] += t1;
        a[0] = t1 + t2;
    }
    for (i = 0; i < 8; i++)
        s->h[i] += a[i];
}

static void sha_init(sha_t *s)
{
    static const uint32_t h0[8] = {0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19};
    memcpy(s->h, h0, sizeof h0);
    s->len = 0;
}

static void sha_update(sha_t *s, const void *data, size_t n)
{
    const uint8_t *p = data;
    while (n--)
    {
        s->buf[s->len++ % 64] = *p++;
        if (s->len % 64 == 0)
            sha_block(s, s->buf);
    }
}

static void sha_final(sha_t *s, uint8_t out[32])
{
    uint64_t bits = s->len * 8;
    uint8_t pad = 0x80, zero = 0;
    int i;
    sha_update(s, &pad, 1);
    while (s->len % 64 != 56)
        sha_update(s, &zero, 1);
    for (i = 7; i >= 0; i--)
    {
        uint8_t b = (uint8_t)(bits >> (8 * i));
        sha_update(s, &b, 1);
    }
    for (i = 0; i < 32; i++)
        out[i] = (uint8_t)(s->h[i / 4] >> (24 - 8 * (i % 4)));
}

/* H(Na | Nb | label) */
static void proof(const session_t *s, const char *label, uint8_t out[32])
{
    sha_t h;
    sha_init(&h);
    sha_update(&h, s->na, 32);
    sha_update(&h, s->nb, 32);
    sha_update(&h, label, 2);
    sha_final(&h, out);
}

/* H(secret | blob with the seal field zeroed) */
static void seal_of(const uint8_t *blob, uint32_t len, uint8_t out[32])
{
    static const uint8_t zeros[32];
    sha_t h;
    sha_init(&h);
    sha_update(&h, g_secret, 32);
    sha_update(&h, blob, SEAL_AT);
    sha_update(&h, zeros, 32);
    sha_update(&h, blob + SEAL_AT + 32, len - SEAL_AT - 32);
    sha_final(&h, out);
}

static int random_bytes(uint8_t *out, size_t n)
{
    FILE *f = fopen("/dev/urandom", "rb");
    int ok = f && fread(out, 1, n, f) == n;
    if (f)
        fclose(f);
    return ok;
}

/* Loads the sealing secret, making it on first use. */
int fidoAppletInit(int protocol)
{
    char path[4096];
    const char *home = getenv("HOME");
    FILE *f;
    (void)protocol;
    snprintf(path, sizeof path, "%s/.local/share/fido-applet/seal.key", home ? home : "/tmp");
    f = fopen(path, "rb");
    if (f && fread(g_secret, 1, 32, f) == 32)
    {
        fclose(f);
        return 1;
    }
    if (f)
        fclose(f);
    if (!random_bytes(g_secret, 32))
        return 0;
    snprintf(path, sizeof path, "%s/.local", home ? home : "/tmp");
    mkdir(path, 0700);
    strcat(path, "/share");
    mkdir(path, 0700);
    strcat(path, "/fido-applet");
    mkdir(path, 0700);
    strcat(path, "/seal.key");
    f = fopen(path, "wb");
    if (!f)
        return 0;
    fwrite(g_secret, 1, 32, f);
    fclose(f);
    return 1;
}

void fidoAppletDeInit(void)
{
    memset(g_secret, 0, sizeof g_secret);
}

void *fidoAppletOpenSession(int protocol)
{
    (void)protocol;
    return calloc(1, sizeof(session_t));
}

void fidoAppletCloseSession(void *session)
{
    free(session);
}

int fidoAppletGetS1(session_t *s, uint8_t *s1)
{
    sha_t h;
    if (!random_bytes(s->na, 32))
        return 0;
    memset(s1, 0, 104);
    memcpy(s1, "FIDOAPS1", 8);
    memcpy(s1 + 8, s->na, 32);
    sha_init(&h);
    sha_update(&h, g_secret, 32);
    sha_update(&h, "id", 2);
    sha_final(&h, s1 + 40);
    return 1;
}

static int accept_s2(session_t *s, const uint8_t *s2, uint32_t len)
{
    uint8_t expected[32];
    if (len != 64)
        return 0;
    memcpy(s->nb, s2, 32);
    proof(s, "S2", expected);
    s->has_s2 = memcmp(expected, s2 + 32, 32) == 0;
    return s->has_s2;
}

int fidoAppletGetM3Size(session_t *s, const uint8_t *s2, uint32_t len, uint32_t *m3_len)
{
    if (!accept_s2(s, s2, len))
        return 0;
    *m3_len = 40;
    return 1;
}

int fidoAppletGetM3(session_t *s, const uint8_t *s2, uint32_t len, uint8_t *m3, uint32_t *m3_len)
{
    if (*m3_len < 40 || !accept_s2(s, s2, len))
        return 0;
    memcpy(m3, "FIDOAPM3", 8);
    proof(s, "M3", m3 + 8);
    *m3_len = 40;
    return 1;
}

static int accept_m4(const session_t *s, const uint8_t *m4, uint32_t len)
{
    uint8_t expected[32];
    if (!s->has_s2 || len <= 32 + HEADER)
        return 0;
    proof(s, "M4", expected);
    return memcmp(expected, m4, 32) == 0 && memcmp(m4 + 32, "FIDOBLOB", 8) == 0;
}

int fidoAppletGetSealedDataSize(session_t *s, const uint8_t *m4, uint32_t len, uint32_t *size)
{
    if (!accept_m4(s, m4, len))
        return 0;
    *size = len - 32;
    return 1;
}

int fidoAppletProcessM4(session_t *s, const uint8_t *m4, uint32_t len, uint8_t *sealed, uint32_t *size)
{
    if (!accept_m4(s, m4, len) || *size < len - 32)
        return 0;
    *size = len - 32;
    memcpy(sealed, m4 + 32, *size);
    seal_of(sealed, *size, sealed + SEAL_AT);
    return 1;
}

/* 0 when this applet sealed the blob, BAD_KEY_BLOB otherwise. */
int fidoAppletVerifySealedData(session_t *s, const uint8_t *blob, uint32_t len)
{
    uint8_t expected[32];
    (void)s;
    if (len <= HEADER || memcmp(blob, "FIDOBLOB", 8) != 0)
        return BAD_KEY_BLOB;
    seal_of(blob, len, expected);
    return memcmp(expected, blob + SEAL_AT, 32) == 0 ? 0 : BAD_KEY_BLOB;
}

/* The counter blob: the applet's MAC over a zero counter, then the counter itself. */
int fidoAppletGenerateInitialCounterBlob(session_t *s, uint8_t *blob)
{
    sha_t h;
    (void)s;
    memset(blob, 0, 64);
    sha_init(&h);
    sha_update(&h, g_secret, 32);
    sha_update(&h, blob + 32, 32);
    sha_final(&h, blob);
    return 1;
}

/* Only FidoApplet, which nothing creates, sends UAF commands to the applet. */
int fidoAppletSendUAFCommand(session_t *s, const uint8_t *counter, uint32_t counter_len, const uint8_t *command,
                             uint32_t command_len, uint8_t *response, uint32_t *response_len)
{
    (void)s, (void)counter, (void)counter_len, (void)command, (void)command_len, (void)response, (void)response_len;
    return CMD_NOT_SUPPORTED;
}
