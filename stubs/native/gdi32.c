/*
 * Stand-in for the gdi32.dll graphics-driver calls (D3DKMT) that GpuTemperatures imports. The
 * graphics adapters are the stand-in machine's, one a line in $STANDIN_MACHINE/gpu.txt:
 * "name|temperature in tenths of a degree|fan rpm". Mono loads it through the App.config dllmap.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

struct AdapterInfo { uint32_t handle, luidLow; int32_t luidHigh; uint32_t sources; int32_t precise; };
struct EnumAdapters2 { uint32_t count; struct AdapterInfo *adapters; };
struct QueryAdapterInfo { uint32_t adapter; int32_t type; void *data; uint32_t size; };
struct AdapterPerfData {
    uint32_t index;
    uint64_t memoryFrequency, maxMemoryFrequency, maxMemoryFrequencyOC, memoryBandwidth, pcieBandwidth;
    uint32_t fanRpm, power, temperature;
    uint8_t powerStateOverride;
};

#define MAX_ADAPTERS 8
static struct { char name[260]; uint32_t temperature, fan; } adapters[MAX_ADAPTERS];

static uint32_t load(void)
{
    const char *machine = getenv("STANDIN_MACHINE");
    char path[4096], line[512];
    uint32_t count = 0;
    if (!machine) return 0;
    snprintf(path, sizeof path, "%s/gpu.txt", machine);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (count < MAX_ADAPTERS && fgets(line, sizeof line, f)) {
        char *name = strtok(line, "|"), *temperature = strtok(NULL, "|"), *fan = strtok(NULL, "|\n");
        if (!name || !temperature) continue;
        snprintf(adapters[count].name, sizeof adapters[count].name, "%s", name);
        adapters[count].temperature = (uint32_t)strtoul(temperature, NULL, 10);
        adapters[count].fan = fan ? (uint32_t)strtoul(fan, NULL, 10) : 0;
        count++;
    }
    fclose(f);
    return count;
}

/* Without a buffer only the count is given; with one, an entry per adapter (handle = index + 1). */
int32_t D3DKMTEnumAdapters2(struct EnumAdapters2 *data)
{
    uint32_t count = load();
    if (data->adapters)
        for (uint32_t k = 0; k < count && k < data->count; k++)
            data->adapters[k] = (struct AdapterInfo){ k + 1, 0x1000 + k, 0, 1, 0 };
    data->count = count;
    return 0;
}

int32_t D3DKMTQueryAdapterInfo(struct QueryAdapterInfo *query)
{
    uint32_t k = query->adapter - 1;
    if (k >= MAX_ADAPTERS || !adapters[k].name[0]) return (int32_t)0xC000000D; /* STATUS_INVALID_PARAMETER */
    if (query->type == 62 && query->size >= sizeof(struct AdapterPerfData)) {
        struct AdapterPerfData *perf = query->data;
        perf->temperature = adapters[k].temperature;
        perf->fanRpm = adapters[k].fan;
        return 0;
    }
    if (query->type == 8 && query->size >= 260 * 2) {
        uint16_t *text = query->data;
        size_t n = 0;
        memset(text, 0, query->size);
        for (; adapters[k].name[n] && n < 259; n++) text[n] = (uint8_t)adapters[k].name[n];
        return 0;
    }
    return (int32_t)0xC00000BB; /* STATUS_NOT_SUPPORTED */
}

int32_t D3DKMTCloseAdapter(uint32_t *adapter) { return 0; }
