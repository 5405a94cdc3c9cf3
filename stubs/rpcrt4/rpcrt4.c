/* Native stand-in for Windows' rpcrt4.dll: UuidCreateSequential, as 022's DatabaseGuidFactory calls it.
   Gives version-1 (time-based) UUIDs: 100 ns ticks since 1582-10-15 with a per-process random node;
   ticks never repeat within the process, so the ids stay unique and increasing. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <pthread.h>

typedef struct { uint32_t data1; uint16_t data2; uint16_t data3; uint8_t data4[8]; } GUID;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static uint64_t last_ticks;
static uint8_t node[6];
static uint16_t clock_seq;
static int initialised;

int UuidCreateSequential(GUID *guid)
{
    struct timespec now;
    uint64_t ticks;
    int i;

    clock_gettime(CLOCK_REALTIME, &now);
    ticks = (uint64_t)now.tv_sec * 10000000ULL + (uint64_t)now.tv_nsec / 100 + 0x01B21DD213814000ULL;

    pthread_mutex_lock(&lock);
    if (!initialised) {
        srand((unsigned)(now.tv_nsec ^ now.tv_sec));
        for (i = 0; i < 6; i++) node[i] = (uint8_t)rand();
        node[0] |= 0x01; /* multicast bit: not a real network address */
        clock_seq = (uint16_t)rand() & 0x3FFF;
        initialised = 1;
    }
    if (ticks <= last_ticks) ticks = last_ticks + 1;
    last_ticks = ticks;
    pthread_mutex_unlock(&lock);

    guid->data1 = (uint32_t)(ticks & 0xFFFFFFFFULL);
    guid->data2 = (uint16_t)((ticks >> 32) & 0xFFFF);
    guid->data3 = (uint16_t)(((ticks >> 48) & 0x0FFF) | 0x1000);
    guid->data4[0] = (uint8_t)(((clock_seq >> 8) & 0x3F) | 0x80);
    guid->data4[1] = (uint8_t)(clock_seq & 0xFF);
    memcpy(&guid->data4[2], node, 6);
    return 0; /* RPC_S_OK */
}
