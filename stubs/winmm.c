/* Stand-in for Windows winmm.dll (system MIDI synth), built as libwinmm.so for mono.
 * Not a synth: it accepts the midiOut* calls MidiOut makes and writes each one as a line
 * to the file named by WINMM_LOG (else stderr), so a run shows which notes went out. */
#include <stdio.h>
#include <stdlib.h>
#include <stdarg.h>

static void logf_(const char *fmt, ...)
{
    const char *p = getenv("WINMM_LOG");
    FILE *f = (p && *p) ? fopen(p, "a") : NULL;
    va_list ap;
    va_start(ap, fmt);
    vfprintf(f ? f : stderr, fmt, ap);
    va_end(ap);
    if (f) fclose(f);
}

int midiOutOpen(void **h, int dev, void *cb, void *inst, int flags)
{
    static int handle = 1;
    *h = &handle;
    logf_("midiOutOpen dev=%d flags=%d\n", dev, flags);
    return 0;
}

int midiOutClose(void *h) { logf_("midiOutClose\n"); return 0; }
int midiOutReset(void *h) { logf_("midiOutReset\n"); return 0; }
int midiOutSetVolume(void *h, int vol) { logf_("midiOutSetVolume 0x%08x\n", (unsigned)vol); return 0; }

int midiOutShortMsg(void *h, int msg)
{
    unsigned st = msg & 0xF0, ch = msg & 0x0F, d1 = (msg >> 8) & 0x7F, d2 = (msg >> 16) & 0x7F;
    if (st == 0x90 && d2 > 0) logf_("note_on ch=%u pitch=%u vel=%u\n", ch, d1, d2);
    else if (st == 0x80 || st == 0x90) logf_("note_off ch=%u pitch=%u\n", ch, d1);
    else if (st == 0xC0) logf_("program ch=%u prog=%u\n", ch, d1);
    else logf_("short 0x%06x\n", (unsigned)msg);
    return 0;
}
