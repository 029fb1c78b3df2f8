/*
 * Stand-in for Windows Credential Manager (advapi32.dll) on Linux, loaded by Mono as libadvapi32.so.
 * It keeps each generic credential (target name, user name, secret blob) in one file under
 * $CLEARPOST_CREDENTIAL_DIR, or ~/.clearpost-credentials when that is not set. Only the calls that
 * WindowsCredentialStore makes are here: CredWriteW, CredReadW, CredDeleteW and CredFree.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t wchar16;

typedef struct {
    uint32_t low, high;
} FILETIME16;

typedef struct {
    int32_t Flags;
    int32_t Type;
    wchar16 *TargetName;
    wchar16 *Comment;
    FILETIME16 LastWritten;
    int32_t CredentialBlobSize;
    unsigned char *CredentialBlob;
    int32_t Persist;
    int32_t AttributeCount;
    void *Attributes;
    wchar16 *TargetAlias;
    wchar16 *UserName;
} CREDENTIALW;

#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_PARAMETER 87

static size_t wlen(const wchar16 *s) {
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

/* The file name is the target name's UTF-16 code units in hex, so any target maps to a safe name. */
static int credential_path(const wchar16 *target, char *path, size_t size) {
    const char *dir = getenv("CLEARPOST_CREDENTIAL_DIR");
    char fallback[4096];
    if (!dir || !*dir) {
        const char *home = getenv("HOME");
        snprintf(fallback, sizeof fallback, "%s/.clearpost-credentials", home ? home : ".");
        dir = fallback;
    }
    mkdir(dir, 0700);
    size_t n = wlen(target);
    if (n == 0 || strlen(dir) + 2 + n * 4 + 8 > size) return 0;
    int used = snprintf(path, size, "%s/", dir);
    for (size_t i = 0; i < n; i++) used += snprintf(path + used, size - used, "%04x", target[i]);
    snprintf(path + used, size - used, ".cred");
    return 1;
}

static int write_block(FILE *f, const void *data, uint32_t size) {
    return fwrite(&size, sizeof size, 1, f) == 1 && (size == 0 || fwrite(data, 1, size, f) == size);
}

static unsigned char *read_block(FILE *f, uint32_t *size) {
    if (fread(size, sizeof *size, 1, f) != 1 || *size > (64u << 20)) return NULL;
    unsigned char *data = calloc(1, *size + 2);
    if (data && *size && fread(data, 1, *size, f) != *size) {
        free(data);
        return NULL;
    }
    return data;
}

int CredWriteW(CREDENTIALW *credential, uint32_t flags) {
    char path[8192];
    (void)flags;
    if (!credential || !credential_path(credential->TargetName, path, sizeof path) || credential->CredentialBlobSize < 0) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    char temp[8200];
    snprintf(temp, sizeof temp, "%s.tmp", path);
    FILE *f = fopen(temp, "wb");
    if (!f) return 0;
    chmod(temp, 0600);
    int ok = fwrite(&credential->Type, sizeof credential->Type, 1, f) == 1
        && write_block(f, credential->UserName, (uint32_t)(wlen(credential->UserName) * 2))
        && write_block(f, credential->CredentialBlob, (uint32_t)credential->CredentialBlobSize);
    if (fclose(f) != 0) ok = 0;
    if (!ok || rename(temp, path) != 0) {
        remove(temp);
        return 0;
    }
    return 1;
}

int CredReadW(const wchar16 *target, uint32_t type, uint32_t flags, CREDENTIALW **out) {
    char path[8192];
    (void)flags;
    if (!out || !credential_path(target, path, sizeof path)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    *out = NULL;
    FILE *f = fopen(path, "rb");
    if (!f) {
        errno = ERROR_NOT_FOUND;
        return 0;
    }
    int32_t storedType = 0;
    uint32_t userSize = 0, blobSize = 0;
    unsigned char *user = NULL, *blob = NULL;
    int ok = fread(&storedType, sizeof storedType, 1, f) == 1 && (uint32_t)storedType == type
        && (user = read_block(f, &userSize)) != NULL && (blob = read_block(f, &blobSize)) != NULL;
    fclose(f);
    size_t targetSize = (wlen(target) + 1) * 2;
    /* One allocation holds the structure and everything it points to, so CredFree is one free(). */
    CREDENTIALW *credential = ok ? calloc(1, sizeof(CREDENTIALW) + targetSize + userSize + 2 + blobSize) : NULL;
    if (credential) {
        unsigned char *cursor = (unsigned char *)(credential + 1);
        credential->Type = storedType;
        credential->TargetName = (wchar16 *)cursor;
        memcpy(cursor, target, targetSize);
        cursor += targetSize;
        credential->UserName = (wchar16 *)cursor;
        memcpy(cursor, user, userSize);
        cursor += userSize + 2;
        credential->CredentialBlob = blobSize ? cursor : NULL;
        memcpy(cursor, blob, blobSize);
        credential->CredentialBlobSize = (int32_t)blobSize;
        credential->Persist = 2;
        *out = credential;
    } else {
        errno = ERROR_NOT_FOUND;
    }
    free(user);
    free(blob);
    return credential != NULL;
}

int CredDeleteW(const wchar16 *target, uint32_t type, uint32_t flags) {
    char path[8192];
    (void)type;
    (void)flags;
    if (!credential_path(target, path, sizeof path) || remove(path) != 0) {
        errno = ERROR_NOT_FOUND;
        return 0;
    }
    return 1;
}

void CredFree(void *buffer) {
    free(buffer);
}
