/*
 * Stand-in for the two window functions of Windows' user32.dll that the plug-in calls.
 * The windows it knows are the lines of the UTF-8 text file named by USER32_WINDOWS, each
 * "class<TAB>title"; a window's handle is its 1-based line number. The file is read afresh on
 * each call, so a changed file is a changed title. Strings are UTF-16, as CharSet.Unicode passes them.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Reads line number `handle` (1-based) of the window file into `line`; 0 when there is none. */
static int read_window(intptr_t handle, char *line, size_t size)
{
    const char *path = getenv("USER32_WINDOWS");
    FILE *file = path ? fopen(path, "r") : NULL;
    int found = 0;
    if (!file)
        return 0;
    for (intptr_t n = 1; fgets(line, (int)size, file); n++)
        if (n == handle) {
            line[strcspn(line, "\r\n")] = 0;
            found = strchr(line, '\t') != NULL;
            break;
        }
    fclose(file);
    return found;
}

static void utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* Writes at most max-1 UTF-16 units of `in` and a terminating zero; returns the units written. */
static int utf8_to_utf16(const unsigned char *in, uint16_t *out, int max)
{
    int n = 0;
    while (*in) {
        uint32_t c = *in++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        for (; more && (*in & 0xC0) == 0x80; more--)
            c = c << 6 | (*in++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > max - 1)
                break;
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 + (c >> 10));
            out[n++] = (uint16_t)(0xDC00 + (c & 0x3FF));
        } else {
            if (n + 1 > max - 1)
                break;
            out[n++] = (uint16_t)c;
        }
    }
    out[n] = 0;
    return n;
}

intptr_t FindWindow(const uint16_t *class_name, const uint16_t *window_name)
{
    char cls[1024] = "", name[1024] = "", line[4096];
    if (class_name)
        utf16_to_utf8(class_name, cls, sizeof cls);
    if (window_name)
        utf16_to_utf8(window_name, name, sizeof name);
    for (intptr_t handle = 1; read_window(handle, line, sizeof line); handle++) {
        char *title = strchr(line, '\t');
        *title++ = 0;
        if ((!class_name || strcmp(line, cls) == 0) && (!window_name || strcmp(title, name) == 0))
            return handle;
    }
    return 0;
}

int GetWindowText(intptr_t handle, uint16_t *buffer, int max)
{
    char line[4096];
    if (max <= 0 || !read_window(handle, line, sizeof line))
        return 0;
    return utf8_to_utf16((const unsigned char *)strchr(line, '\t') + 1, buffer, max);
}
