/* Stand-in for the Windows RPC runtime (rpcrt4.dll) function UuidCreateSequential, which part 022's
 * DatabaseGuidFactory imports to make database keys that sort by creation time. Gives RFC 4122 version-1
 * (time-based) UUIDs: 100 ns ticks since 1582-10-15, a clock sequence and a random node id (multicast bit
 * set, as RFC 4122 asks when no network card address is used). Successive calls never repeat or go back. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <pthread.h>
#include <fcntl.h>
#include <unistd.h>

typedef struct {
    uint32_t Data1;
    uint16_t Data2;
    uint16_t Data3;
    uint8_t Data4[8];
} GUID;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static uint64_t last_ticks;
static uint16_t clock_seq;
static uint8_t node[6];
static int initialised;

static void fill_random(uint8_t *buf, size_t len)
{
    int fd = open("/dev/urandom", O_RDONLY);
    if (fd >= 0) {
        ssize_t n = read(fd, buf, len);
        close(fd);
        if (n == (ssize_t)len)
            return;
    }
    for (size_t i = 0; i < len; i++)
        buf[i] = (uint8_t)(rand() >> 7);
}

/* RPC_S_OK (0) on success. */
int UuidCreateSequential(GUID *uuid)
{
    struct timespec ts;
    uint64_t ticks;
    uint8_t seq[2];

    if (uuid == NULL)
        return 1;
    clock_gettime(CLOCK_REALTIME, &ts);
    /* 0x01B21DD213814000 = 100 ns intervals between 1582-10-15 and 1970-01-01. */
    ticks = (uint64_t)ts.tv_sec * 10000000ULL + (uint64_t)ts.tv_nsec / 100ULL + 0x01B21DD213814000ULL;

    pthread_mutex_lock(&lock);
    if (!initialised) {
        fill_random(node, sizeof node);
        node[0] |= 0x01;
        fill_random(seq, sizeof seq);
        clock_seq = (uint16_t)(((seq[0] << 8) | seq[1]) & 0x3FFF);
        initialised = 1;
    }
    if (ticks <= last_ticks)
        ticks = last_ticks + 1;
    last_ticks = ticks;
    pthread_mutex_unlock(&lock);

    uuid->Data1 = (uint32_t)(ticks & 0xFFFFFFFFULL);
    uuid->Data2 = (uint16_t)((ticks >> 32) & 0xFFFF);
    uuid->Data3 = (uint16_t)(((ticks >> 48) & 0x0FFF) | 0x1000);
    uuid->Data4[0] = (uint8_t)(((clock_seq >> 8) & 0x3F) | 0x80);
    uuid->Data4[1] = (uint8_t)(clock_seq & 0xFF);
    memcpy(&uuid->Data4[2], node, sizeof node);
    return 0;
}
