/*
 * Stand-in for winmm.dll, the Windows sound device that NAudio's WaveOutEvent opens and that
 * Linux lacks. It holds only the calls WaveOutEvent makes. Each buffer written is marked done at
 * once, so NAudio keeps pulling samples at its own playback pace; where the environment variable
 * WINMM_OUT names a file, the sample bytes of each buffer are appended to it.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE 0x10

typedef struct
{
    char *data;
    uint32_t length;
    uint32_t bytesRecorded;
    uintptr_t user;
    uint32_t flags;
    uint32_t loops;
    void *next;
    uintptr_t reserved;
} WaveHeader;

int waveOutOpen(void **handle, intptr_t device, const void *format, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    *handle = (void *)1;
    return 0;
}

int waveOutPrepareHeader(void *handle, WaveHeader *header, int size)
{
    header->flags |= WHDR_PREPARED;
    return 0;
}

int waveOutUnprepareHeader(void *handle, WaveHeader *header, int size)
{
    header->flags &= ~WHDR_PREPARED;
    return 0;
}

int waveOutWrite(void *handle, WaveHeader *header, int size)
{
    const char *path = getenv("WINMM_OUT");
    if (path != NULL && *path != '\0')
    {
        FILE *out = fopen(path, "ab");
        if (out != NULL)
        {
            fwrite(header->data, 1, header->length, out);
            fclose(out);
        }
    }
    header->flags = (header->flags | WHDR_DONE) & ~WHDR_INQUEUE;
    return 0;
}

int waveOutReset(void *handle)
{
    return 0;
}

int waveOutClose(void *handle)
{
    return 0;
}
