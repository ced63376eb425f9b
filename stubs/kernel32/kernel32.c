/*
 * Stand-in for the Windows kernel32 calls that SystemInfo and UpdateMaster make (GetSystemInfo,
 * GlobalMemoryStatus), which Linux does not have. Built as libkernel32.so beside Updater.exe, where
 * Mono finds it for [DllImport("kernel32")]. It fills the same 32-bit layouts from this machine.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <sys/sysinfo.h>

typedef struct
{
    uint32_t dwOemId, dwPageSize, lpMinimumApplicationAddress, lpMaximumApplicationAddress,
        dwActiveProcessorMask, dwNumberOfProcessors, dwProcessorType, dwAllocationGranularity;
    uint16_t wProcessorLevel, wProcessorRevision;
} CPU_INFO;

typedef struct
{
    uint32_t dwLength, dwMemoryLoad, dwTotalPhys, dwAvailPhys, dwTotalPageFile, dwAvailPageFile,
        dwTotalVirtual, dwAvailVirtual;
} MEMORY_INFO;

/* Like GlobalMemoryStatus, a figure past 32 bits reads as 0xFFFFFFFF. */
static uint32_t clamp32(unsigned long long value)
{
    return value > 0xFFFFFFFFull ? 0xFFFFFFFFu : (uint32_t)value;
}

void GetSystemInfo(CPU_INFO *info)
{
    char line[256];
    unsigned family;
    long processors = sysconf(_SC_NPROCESSORS_ONLN);
    FILE *cpuinfo = fopen("/proc/cpuinfo", "r");

    memset(info, 0, sizeof *info);
    info->dwPageSize = (uint32_t)sysconf(_SC_PAGESIZE);
    info->dwNumberOfProcessors = (uint32_t)processors;
    info->dwActiveProcessorMask = processors >= 32 ? 0xFFFFFFFFu : (1u << processors) - 1;
    while (cpuinfo != NULL && fgets(line, sizeof line, cpuinfo) != NULL)
    {
        if (sscanf(line, "cpu family : %u", &family) == 1)
        {
            info->wProcessorLevel = (uint16_t)family;
            break;
        }
    }
    if (cpuinfo != NULL)
    {
        fclose(cpuinfo);
    }
}

void GlobalMemoryStatus(MEMORY_INFO *info)
{
    struct sysinfo si;
    unsigned long long total, avail;

    memset(info, 0, sizeof *info);
    info->dwLength = sizeof *info;
    if (sysinfo(&si) != 0)
    {
        return;
    }
    total = (unsigned long long)si.totalram * si.mem_unit;
    avail = (unsigned long long)(si.freeram + si.bufferram) * si.mem_unit;
    info->dwMemoryLoad = total == 0 ? 0 : (uint32_t)((total - avail) * 100 / total);
    info->dwTotalPhys = clamp32(total);
    info->dwAvailPhys = clamp32(avail);
    info->dwTotalPageFile = clamp32(total + (unsigned long long)si.totalswap * si.mem_unit);
    info->dwAvailPageFile = clamp32(avail + (unsigned long long)si.freeswap * si.mem_unit);
}
