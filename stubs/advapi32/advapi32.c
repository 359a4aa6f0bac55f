/*
 * Stand-in for advapi32.dll's Windows Credential Manager calls (CredWriteW, CredReadW, CredDeleteW,
 * CredFree) off Windows. Built into libadvapi32.dll.so, where .NET looks for "advapi32.dll" on
 * Linux. Each target is kept in a file under $XDG_DATA_HOME (else ~/.local/share)
 * /advapi32-credentials, so a saved account outlasts the process. A missing target sets errno to
 * 1168 (ERROR_NOT_FOUND), which .NET reports as the last Win32 error.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_NOT_FOUND 1168

typedef uint16_t wchar16;

typedef struct {
    uint32_t Flags;
    uint32_t Type;
    wchar16 *TargetName;
    wchar16 *Comment;
    uint32_t LastWritten[2];
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    wchar16 *TargetAlias;
    wchar16 *UserName;
} CREDENTIALW;

static size_t wide_length(const wchar16 *text)
{
    size_t length = 0;
    while (text && text[length]) length++;
    return length;
}

/* The file of a target: its UTF-16 code units in hex, so any target is a safe file name. */
static int target_path(const wchar16 *target, char *path, size_t size)
{
    const char *data = getenv("XDG_DATA_HOME");
    char base[4096];
    if (data && *data) snprintf(base, sizeof base, "%s", data);
    else snprintf(base, sizeof base, "%s/.local/share", getenv("HOME") ? getenv("HOME") : ".");
    size_t length = wide_length(target);
    if (length == 0 || strlen(base) + 32 + length * 4 >= size) { errno = EINVAL; return 0; }
    mkdir(base, 0700);
    int used = snprintf(path, size, "%s/advapi32-credentials", base);
    mkdir(path, 0700);
    used += snprintf(path + used, size - used, "/");
    for (size_t i = 0; i < length; i++)
        used += snprintf(path + used, size - used, "%04x", target[i]);
    return 1;
}

int CredWriteW(const CREDENTIALW *credential, uint32_t flags)
{
    char path[8192], temporary[8300];
    (void)flags;
    if (!credential || !target_path(credential->TargetName, path, sizeof path)) return 0;
    uint32_t user = (uint32_t)(wide_length(credential->UserName) * sizeof(wchar16));
    snprintf(temporary, sizeof temporary, "%s.tmp", path);
    FILE *file = fopen(temporary, "wb");
    if (!file) return 0;
    chmod(temporary, 0600);
    int ok = fwrite(&credential->Type, 4, 1, file) == 1 && fwrite(&credential->Persist, 4, 1, file) == 1
        && fwrite(&user, 4, 1, file) == 1 && (user == 0 || fwrite(credential->UserName, user, 1, file) == 1)
        && fwrite(&credential->CredentialBlobSize, 4, 1, file) == 1
        && (credential->CredentialBlobSize == 0
            || fwrite(credential->CredentialBlob, credential->CredentialBlobSize, 1, file) == 1);
    if (fclose(file) != 0) ok = 0;
    if (!ok || rename(temporary, path) != 0) { remove(temporary); return 0; }
    return 1;
}

int CredReadW(const wchar16 *target, uint32_t type, uint32_t flags, CREDENTIALW **result)
{
    char path[8192];
    uint32_t stored_type, persist, user, blob;
    (void)flags;
    *result = NULL;
    if (!target_path(target, path, sizeof path)) return 0;
    FILE *file = fopen(path, "rb");
    if (!file) { errno = ERROR_NOT_FOUND; return 0; }
    if (fread(&stored_type, 4, 1, file) != 1 || fread(&persist, 4, 1, file) != 1
        || fread(&user, 4, 1, file) != 1 || user > 65536) {
        fclose(file);
        errno = EIO;
        return 0;
    }
    if (stored_type != type) { fclose(file); errno = ERROR_NOT_FOUND; return 0; }
    size_t target_bytes = (wide_length(target) + 1) * sizeof(wchar16);
    /* One block holds the structure, the target, the user name and the secret; CredFree frees it. */
    uint8_t *block = calloc(1, sizeof(CREDENTIALW) + target_bytes + user + sizeof(wchar16) + 65536);
    if (!block) { fclose(file); errno = ENOMEM; return 0; }
    CREDENTIALW *credential = (CREDENTIALW *)block;
    credential->Type = stored_type;
    credential->Persist = persist;
    credential->TargetName = (wchar16 *)(block + sizeof(CREDENTIALW));
    memcpy(credential->TargetName, target, target_bytes);
    credential->UserName = (wchar16 *)((uint8_t *)credential->TargetName + target_bytes);
    credential->CredentialBlob = (uint8_t *)credential->UserName + user + sizeof(wchar16);
    if ((user && fread(credential->UserName, user, 1, file) != 1) || fread(&blob, 4, 1, file) != 1
        || blob > 65536 || (blob && fread(credential->CredentialBlob, blob, 1, file) != 1)) {
        fclose(file);
        free(block);
        errno = EIO;
        return 0;
    }
    fclose(file);
    credential->CredentialBlobSize = blob;
    *result = credential;
    return 1;
}

int CredDeleteW(const wchar16 *target, uint32_t type, uint32_t flags)
{
    char path[8192];
    (void)type;
    (void)flags;
    if (!target_path(target, path, sizeof path)) return 0;
    if (remove(path) != 0) {
        if (errno == ENOENT) errno = ERROR_NOT_FOUND;
        return 0;
    }
    return 1;
}

void CredFree(void *buffer)
{
    free(buffer);
}
