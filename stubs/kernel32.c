/* Stand-in for Windows kernel32.dll's LoadLibraryW under Mono on Linux: loads the library at the given UTF-16 path with dlopen. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibraryW(const uint16_t *path)
{
    size_t n = 0, o = 0;
    while (path[n]) n++;
    char *s = malloc(n * 3 + 1);
    if (!s) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) s[o++] = (char)c;
        else if (c < 0x800) { s[o++] = (char)(0xC0 | c >> 6); s[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { s[o++] = (char)(0xE0 | c >> 12); s[o++] = (char)(0x80 | (c >> 6 & 0x3F)); s[o++] = (char)(0x80 | (c & 0x3F)); }
        else { s[o++] = (char)(0xF0 | c >> 18); s[o++] = (char)(0x80 | (c >> 12 & 0x3F)); s[o++] = (char)(0x80 | (c >> 6 & 0x3F)); s[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    s[o] = 0;
    void *h = dlopen(s, RTLD_NOW | RTLD_GLOBAL);
    free(s);
    return h;
}
