/* Linux stand-in for Windows system DLLs (stubs/win32): shared Win32 types and UTF-16 helpers.
   Built by src/ChromaGuard.csproj with gcc into the app folder as iphlpapi.dll, kernel32.dll,
   user32.dll and wintrust.dll. Calls use the platform C ABI, which is what .NET's DllImport uses here. */
#ifndef WIN32_STUB_H
#define WIN32_STUB_H

#include <stddef.h>
#include <stdint.h>

typedef uint32_t DWORD;
typedef int32_t BOOL;            /* DllImport marshals bool as a 4-byte BOOL */
typedef uint16_t WCHAR;
typedef void *HANDLE;
typedef uintptr_t HWND;

#define EXPORT __attribute__((visibility("default")))

#define ERROR_SUCCESS 0u
#define ERROR_NOT_SUPPORTED 50u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_INSUFFICIENT_BUFFER 122u
#define ERROR_NO_DATA 232u

/* UTF-8 -> UTF-16 into out[cap]; returns units written (no terminator), or -1 when it doesn't fit. */
static inline long utf8_to_utf16(const char *s, WCHAR *out, size_t cap)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0x80 && c < 0xC0) c = 0xFFFD;          /* stray continuation byte */
        int more = c == 0xFFFD ? 0 : c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = (c << 6) | (*p++ & 0x3F);
        if (more || c > 0x10FFFF) c = 0xFFFD;           /* truncated or invalid sequence */
        if (c >= 0x10000) {
            if (n + 2 > cap) return -1;
            c -= 0x10000;
            out[n++] = (WCHAR)(0xD800 | (c >> 10));
            out[n++] = (WCHAR)(0xDC00 | (c & 0x3FF));
        } else {
            if (n + 1 > cap) return -1;
            out[n++] = (WCHAR)c;
        }
    }
    return (long)n;
}

/* NUL-terminated UTF-16 -> NUL-terminated UTF-8 into out[cap]; returns 0, or -1 when it doesn't fit. */
static inline int utf16_to_utf8(const WCHAR *s, char *out, size_t cap)
{
    size_t n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        unsigned char b[4];
        int len;
        if (c < 0x80) { b[0] = (unsigned char)c; len = 1; }
        else if (c < 0x800) { b[0] = 0xC0 | c >> 6; b[1] = 0x80 | (c & 0x3F); len = 2; }
        else if (c < 0x10000) { b[0] = 0xE0 | c >> 12; b[1] = 0x80 | ((c >> 6) & 0x3F); b[2] = 0x80 | (c & 0x3F); len = 3; }
        else { b[0] = 0xF0 | c >> 18; b[1] = 0x80 | ((c >> 12) & 0x3F); b[2] = 0x80 | ((c >> 6) & 0x3F); b[3] = 0x80 | (c & 0x3F); len = 4; }
        if (n + len + 1 > cap) return -1;
        for (int i = 0; i < len; i++) out[n++] = (char)b[i];
    }
    out[n] = 0;
    return 0;
}

#endif
