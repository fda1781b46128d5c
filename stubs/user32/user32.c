/* Stand-in for Windows' user32.dll under Mono: MessageBoxW writes the caption and the text to
   standard error as UTF-8 instead of showing a dialog, and answers IDOK.
   Built with gcc as libuser32.dll.so; LD_LIBRARY_PATH=stubs/user32 lets Mono find it. */
#include <stdint.h>
#include <stdio.h>

static void 写出(const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80)
            fputc(c, stderr);
        else if (c < 0x800)
            fprintf(stderr, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            fprintf(stderr, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else
            fprintf(stderr, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

int MessageBoxW(void *hWnd, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    写出(caption);
    fputs(": ", stderr);
    写出(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1; /* IDOK */
}
