/*
 * Stand-in for MSI Afterburner's hardware monitoring. It publishes the monitoring block in POSIX
 * shared memory named MAHMSharedMemory, laid out as MahmHeader and MahmEntry in
 * TelemetryClasses.cs, and refreshes it every second from a readings file: readings.txt beside
 * this program, or the file that AFTERBURNER_READINGS_FILE names, one "source id;gpu;value;name;
 * units" line per reading, e.g. "0;0;67;GPU temperature;C". When it is ended (SIGTERM) it marks
 * the block dead (0xDEAD), as the monitoring reader expects.
 */
#include <fcntl.h>
#include <limits.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

#pragma pack(push, 4)
typedef struct {
    uint32_t signature, version, header_size, entry_count, entry_size;
    int32_t polling_time;
    uint32_t gpu_entry_count, gpu_entry_size;
} Header;

typedef struct {
    char source_name[260], source_units[260], localized_source_name[260], localized_source_units[260], recommended_format[260];
    float data, min_limit, max_limit;
    uint32_t flags, gpu, source_id;
} Entry;
#pragma pack(pop)

#define MAX_ENTRIES 64

static volatile sig_atomic_t ended;

static void stop(int signal_number) { ended = 1; }

int main(void)
{
    char beside[PATH_MAX] = "", line[600];
    const char *readings = getenv("AFTERBURNER_READINGS_FILE");
    if (!readings) {
        readlink("/proc/self/exe", beside, sizeof beside - 16);
        strcpy(strrchr(beside, '/') + 1, "readings.txt");
        readings = beside;
    }
    size_t size = sizeof(Header) + MAX_ENTRIES * sizeof(Entry);
    int memory = shm_open("/MAHMSharedMemory", O_CREAT | O_RDWR, 0644);
    if (memory < 0 || ftruncate(memory, size) != 0) { perror("MAHMSharedMemory"); return 1; }
    Header *header = mmap(0, size, PROT_READ | PROT_WRITE, MAP_SHARED, memory, 0);
    if (header == MAP_FAILED) { perror("mmap"); return 1; }
    Entry *entries = (Entry *)(header + 1);
    signal(SIGTERM, stop);
    signal(SIGINT, stop);
    while (!ended) {
        uint32_t count = 0;
        FILE *in = fopen(readings, "r");
        while (in && count < MAX_ENTRIES && fgets(line, sizeof line, in)) {
            Entry entry = { { 0 } };
            if (sscanf(line, "%u;%u;%f;%259[^;];%259[^\r\n]", &entry.source_id, &entry.gpu, &entry.data,
                       entry.source_name, entry.source_units) < 4) continue;
            entries[count++] = entry;
        }
        if (in) fclose(in);
        header->header_size = sizeof(Header);
        header->entry_size = sizeof(Entry);
        header->polling_time = 1000;
        header->version = 0x20000;
        header->entry_count = count;
        header->signature = 0x4D41484D; /* MAHM */
        sleep(1);
    }
    header->signature = 0xDEAD;
    return 0;
}
