/* Stand-in for the Windows credential vault (advapi32.dll CredReadW / CredWriteW / CredDeleteW / CredFree),
 * which does not exist on Linux. The tests load this library in advapi32's place for src/Core/CredentialStore.cs.
 * The vault is in memory, for the life of the process: entries are keyed by type and target name (compared
 * case-insensitively, as Windows does), a write copies the blob and the strings, a read returns one malloc'd
 * block (CREDENTIALW, then its strings and blob) that CredFree frees, and a missing entry fails with
 * ERROR_NOT_FOUND (1168) in errno, which .NET's SetLastError reads on Unix. Strings are UTF-16 (uint16_t).
 * Build: cc -shared -fPIC -O2 -o libcredvault.so credvault.c */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_PARAMETER 87

typedef uint16_t wchar16;
typedef struct { uint32_t low, high; } FILETIME;

/* Field for field the CREDENTIALW CredentialStore.cs marshals (Sequential, 64-bit pointers). */
typedef struct {
    uint32_t Flags;
    uint32_t Type;
    wchar16 *TargetName;
    wchar16 *Comment;
    FILETIME LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    wchar16 *TargetAlias;
    wchar16 *UserName;
} CREDENTIALW;

typedef struct Entry { CREDENTIALW *cred; struct Entry *next; } Entry;

static Entry *vault;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static size_t wlen(const wchar16 *s) { size_t n = 0; if (s) while (s[n]) n++; return n; }

static wchar16 fold(wchar16 c) { return c >= 'a' && c <= 'z' ? (wchar16)(c - 32) : c; }

static int same(const wchar16 *a, const wchar16 *b)
{
    while (*a && fold(*a) == fold(*b)) a++, b++;
    return fold(*a) == fold(*b);
}

static Entry **find(const wchar16 *target, uint32_t type)
{
    Entry **e = &vault;
    while (*e && !((*e)->cred->Type == type && same((*e)->cred->TargetName, target))) e = &(*e)->next;
    return e;
}

/* One block: the struct, then each string and the blob, with the struct's pointers into it. */
static CREDENTIALW *copy(const CREDENTIALW *c)
{
    const wchar16 *strs[4] = { c->TargetName, c->Comment, c->TargetAlias, c->UserName };
    size_t size = sizeof(CREDENTIALW) + c->CredentialBlobSize;
    for (int i = 0; i < 4; i++) if (strs[i]) size += (wlen(strs[i]) + 1) * sizeof(wchar16);
    CREDENTIALW *out = malloc(size);
    if (!out) return NULL;
    *out = *c;
    out->AttributeCount = 0;
    out->Attributes = NULL;
    uint8_t *at = (uint8_t *)(out + 1);
    wchar16 **dst[4] = { &out->TargetName, &out->Comment, &out->TargetAlias, &out->UserName };
    for (int i = 0; i < 4; i++) {
        if (!strs[i]) { *dst[i] = NULL; continue; }
        size_t bytes = (wlen(strs[i]) + 1) * sizeof(wchar16);
        memcpy(at, strs[i], bytes);
        *dst[i] = (wchar16 *)at;
        at += bytes;
    }
    out->CredentialBlob = c->CredentialBlobSize ? at : NULL;
    if (c->CredentialBlobSize) memcpy(at, c->CredentialBlob, c->CredentialBlobSize);
    return out;
}

int CredWriteW(const CREDENTIALW *credential, uint32_t flags)
{
    (void)flags;
    if (!credential || !credential->TargetName || (credential->CredentialBlobSize && !credential->CredentialBlob)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    CREDENTIALW *stored = copy(credential);
    if (!stored) { errno = ENOMEM; return 0; }
    /* FILETIME: 100 ns ticks since 1601. */
    uint64_t ticks = ((uint64_t)time(NULL) + 11644473600ULL) * 10000000ULL;
    stored->LastWritten.low = (uint32_t)ticks;
    stored->LastWritten.high = (uint32_t)(ticks >> 32);
    pthread_mutex_lock(&lock);
    Entry **e = find(stored->TargetName, stored->Type);
    if (*e) { free((*e)->cred); (*e)->cred = stored; }
    else if ((*e = malloc(sizeof(Entry)))) { (*e)->cred = stored; (*e)->next = NULL; }
    else { free(stored); pthread_mutex_unlock(&lock); errno = ENOMEM; return 0; }
    pthread_mutex_unlock(&lock);
    return 1;
}

int CredReadW(const wchar16 *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    (void)flags;
    if (!target || !credential) { errno = ERROR_INVALID_PARAMETER; return 0; }
    pthread_mutex_lock(&lock);
    Entry *e = *find(target, type);
    CREDENTIALW *out = e ? copy(e->cred) : NULL;
    pthread_mutex_unlock(&lock);
    if (!out) { errno = e ? ENOMEM : ERROR_NOT_FOUND; return 0; }
    *credential = out;
    return 1;
}

int CredDeleteW(const wchar16 *target, uint32_t type, uint32_t flags)
{
    (void)flags;
    if (!target) { errno = ERROR_INVALID_PARAMETER; return 0; }
    pthread_mutex_lock(&lock);
    Entry **e = find(target, type), *gone = *e;
    if (gone) { *e = gone->next; free(gone->cred); free(gone); }
    pthread_mutex_unlock(&lock);
    if (!gone) { errno = ERROR_NOT_FOUND; return 0; }
    return 1;
}

void CredFree(void *buffer) { free(buffer); }
