/* Stand-in for Windows' shell32.dll on this machine (Linux, Mono): only
 * SHGetKnownFolderPath, only for FOLDERID_Downloads, which it answers with
 * $HOME/Downloads (created if missing). Mono loads it as libshell32.so from
 * beside the exe and frees the returned UTF-16 string with free(). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

static const GUID FOLDERID_Downloads =
    { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B } };

int SHGetKnownFolderPath(const GUID *rfid, uint32_t flags, void *token, uint16_t **path)
{
    const char *home = getenv("HOME");
    char folder[4096];
    size_t i, n, o = 0;

    (void)flags;
    (void)token;
    *path = NULL;
    if (rfid == NULL || memcmp(rfid, &FOLDERID_Downloads, sizeof(GUID)) != 0 || home == NULL)
        return (int)0x80070057; /* E_INVALIDARG */
    n = (size_t)snprintf(folder, sizeof(folder), "%s/Downloads", home);
    mkdir(folder, 0755);
    *path = malloc((n + 1) * sizeof(uint16_t));
    for (i = 0; i <= n; i++) /* UTF-8 to UTF-16, one to three bytes a character */
    {
        unsigned char c = (unsigned char)folder[i];
        if (c >= 0xE0 && i + 2 <= n)
            (*path)[o++] = (uint16_t)(((c & 0x0F) << 12) | ((folder[i + 1] & 0x3F) << 6) | (folder[i + 2] & 0x3F)), i += 2;
        else if (c >= 0xC0 && i + 1 <= n)
            (*path)[o++] = (uint16_t)(((c & 0x1F) << 6) | (folder[i + 1] & 0x3F)), i += 1;
        else
            (*path)[o++] = c;
    }
    return 0;
}
