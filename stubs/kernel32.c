/* Stands in for Windows' kernel32.dll: OutputDebugStringW writes its UTF-16 message to stderr as UTF-8,
   one line a call, where Windows would hand it to a debugger. */
#include <stdint.h>
#include <stdio.h>

void OutputDebugStringW(const uint16_t *message)
{
    flockfile(stderr);
    for (const uint16_t *s = message; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        if (c < 0x80) {
            putc_unlocked(c, stderr);
        } else if (c < 0x800) {
            putc_unlocked(0xC0 | c >> 6, stderr);
            putc_unlocked(0x80 | (c & 0x3F), stderr);
        } else if (c < 0x10000) {
            putc_unlocked(0xE0 | c >> 12, stderr);
            putc_unlocked(0x80 | (c >> 6 & 0x3F), stderr);
            putc_unlocked(0x80 | (c & 0x3F), stderr);
        } else {
            putc_unlocked(0xF0 | c >> 18, stderr);
            putc_unlocked(0x80 | (c >> 12 & 0x3F), stderr);
            putc_unlocked(0x80 | (c >> 6 & 0x3F), stderr);
            putc_unlocked(0x80 | (c & 0x3F), stderr);
        }
    }
    putc_unlocked('\n', stderr);
    funlockfile(stderr);
}
