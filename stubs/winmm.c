/*
 * Stand-in for the Windows audio device (winmm.dll), which this machine does not have. It exports
 * only the functions WaveAudio calls. A header written to the device is played at once, so it is
 * "done" and out of the queue on return, as Windows leaves it, and the program's buffers are
 * reused. When TORRIVEX_AUDIO_OUT names a file, the PCM bytes of every write are appended to it.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

enum { DONE = 0x1, PREPARED = 0x2, IN_QUEUE = 0x10, STILL_PLAYING = 33, UNPREPARED = 34, INVALID_HANDLE = 5 };

typedef struct { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; void *next; uintptr_t reserved; } Header;
typedef struct { FILE *out; } Device;

uint32_t waveOutOpen(Device **handle, uint32_t device, const void *format, intptr_t callback, intptr_t instance, uint32_t flags)
{
    Device *opened = calloc(1, sizeof *opened);
    const char *path = getenv("TORRIVEX_AUDIO_OUT");
    if (path && *path) opened->out = fopen(path, "ab");
    *handle = opened;
    return 0;
}

uint32_t waveOutPrepareHeader(Device *handle, Header *header, uint32_t size)
{
    if (!handle) return INVALID_HANDLE;
    header->flags = (header->flags | PREPARED) & ~DONE;
    return 0;
}

uint32_t waveOutUnprepareHeader(Device *handle, Header *header, uint32_t size)
{
    if (!handle) return INVALID_HANDLE;
    if (header->flags & IN_QUEUE) return STILL_PLAYING;
    header->flags &= ~PREPARED;
    return 0;
}

uint32_t waveOutWrite(Device *handle, Header *header, uint32_t size)
{
    if (!handle) return INVALID_HANDLE;
    if (!(header->flags & PREPARED)) return UNPREPARED;
    if (handle->out) { fwrite(header->data, 1, header->length, handle->out); fflush(handle->out); }
    header->flags = (header->flags | DONE) & ~IN_QUEUE;
    return 0;
}

uint32_t waveOutReset(Device *handle) { return handle ? 0 : INVALID_HANDLE; }

uint32_t waveOutClose(Device *handle)
{
    if (!handle) return INVALID_HANDLE;
    if (handle->out) fclose(handle->out);
    free(handle);
    return 0;
}

uint32_t timeBeginPeriod(uint32_t period) { return 0; }
uint32_t timeEndPeriod(uint32_t period) { return 0; }
