/* Stand-in for Windows' kernel32 CreateHardLinkW, for running the installer under Mono on
 * Linux (tests and CI only). Converts the UTF-16 paths to UTF-8, turns backslashes into
 * slashes and calls link(existing, new). Returns 1 on success, 0 on failure (errno kept,
 * so Marshal.GetLastWin32Error sees it). Mono reaches it through BrilaLix-Installer.exe.config.
 * Build: gcc -shared -fPIC -o libhardlink.so hardlink.c */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

/* UTF-16 (surrogate pairs included) to UTF-8, '\\' to '/'; NULL on bad input or no memory. */
static char *to_utf8(const uint16_t *w)
{
    size_t n = 0, i = 0;
    char *s, *p;
    if (!w) { errno = EINVAL; return NULL; }
    while (w[n]) n++;
    if (!(s = p = malloc(n * 3 + 1))) return NULL;
    while (i < n) {
        uint32_t c = w[i++];
        if (c >= 0xD800 && c <= 0xDBFF && i < n && w[i] >= 0xDC00 && w[i] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[i++] - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF) { free(s); errno = EINVAL; return NULL; }
        if (c == '\\') c = '/';
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

int CreateHardLinkW(const uint16_t *lpFileName, const uint16_t *lpExistingFileName, void *lpSecurityAttributes)
{
    char *newp = to_utf8(lpFileName), *oldp = newp ? to_utf8(lpExistingFileName) : NULL;
    int ok = 0, err;
    (void)lpSecurityAttributes;
    if (newp && oldp) ok = link(oldp, newp) == 0;
    err = errno;
    free(newp);
    free(oldp);
    errno = err;
    return ok;
}
