/* UTF-16 to UTF-8 conversion shared by the native stand-ins (Windows passes wide-character paths). */
#include <stddef.h>
#include <stdint.h>
#include <uchar.h>

/* UTF-16 (with surrogate pairs) to UTF-8; returns 0 when the text did not fit. */
static int utf8(char *out, size_t size, const char16_t *in)
{
    size_t n = 0;
    for (; in && *in; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (n + 5 > size) { out[n] = 0; return 0; }
        if (c < 0x80) out[n++] = c;
        else {
            static const unsigned char lead[] = { 0, 0xC0, 0xE0, 0xF0 };
            int extra = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
            out[n++] = lead[extra] | (c >> 6 * extra);
            while (extra--) out[n++] = 0x80 | ((c >> 6 * extra) & 0x3F);
        }
    }
    out[n] = 0;
    return 1;
}
