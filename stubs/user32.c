/* Stand-in for Windows user32.dll key and mouse input, built as libuser32.so for mono.
 * Sends nothing to any window: it writes each keybd_event / mouse_event call as a line
 * to the file named by USER32_LOG (else stderr), so a run shows which keys and buttons went out. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

static FILE *open_log(void)
{
    const char *p = getenv("USER32_LOG");
    return (p && *p) ? fopen(p, "a") : NULL;
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned int flags, uintptr_t extra)
{
    FILE *f = open_log();
    fprintf(f ? f : stderr, "key %s vk=%u\n", (flags & 2) ? "up" : "down", vk);
    if (f) fclose(f);
}

void mouse_event(unsigned int flags, int dx, int dy, unsigned int data, uintptr_t extra)
{
    static const char *names[] = { "left down", "left up", "right down", "right up", "middle down", "middle up" };
    FILE *f = open_log();
    for (int i = 0; i < 6; i++)
        if (flags & (2u << i)) fprintf(f ? f : stderr, "mouse %s\n", names[i]);
    if (f) fclose(f);
}
