/*
 * Stand-in for the Windows host functions the resource monitor calls (kernel32 GetSystemTimes,
 * GetTickCount64, GlobalMemoryStatusEx; ntdll NtQuerySystemInformation; iphlpapi GetIfTable).
 * Each one answers from Linux's own figures in /proc and /sys, in the units and byte layouts the
 * widget reads. Built as one library: loaded through LD_PRELOAD for kernel32 and found under the
 * names libntdll.so and libiphlpapi.so for the other two (see the run script beside this file).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef unsigned long long u64;

/* FILETIME counts 100 ns units; /proc/stat counts clock ticks. */
static u64 ticks_to_filetime(u64 ticks)
{
    return ticks * (10000000ULL / (u64)sysconf(_SC_CLK_TCK));
}

int GetSystemTimes(u64 *idle, u64 *kernel, u64 *user)
{
    u64 usr = 0, nic = 0, sys = 0, idl = 0, iow = 0, irq = 0, sirq = 0, steal = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &usr, &nic, &sys, &idl, &iow, &irq, &sirq, &steal);
    fclose(f);
    if (n < 4) return 0;
    /* As on Windows, kernel time includes the idle time. */
    *idle = ticks_to_filetime(idl + iow);
    *kernel = ticks_to_filetime(sys + irq + sirq + steal + idl + iow);
    *user = ticks_to_filetime(usr + nic);
    return 1;
}

u64 GetTickCount64(void)
{
    double up = 0;
    FILE *f = fopen("/proc/uptime", "r");
    if (!f) return 0;
    if (fscanf(f, "%lf", &up) != 1) up = 0;
    fclose(f);
    return (u64)(up * 1000);
}

typedef struct
{
    unsigned dwLength, dwMemoryLoad;
    u64 ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    char line[256];
    u64 v, total = 0, avail = 0;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
    {
        if (sscanf(line, "MemTotal: %llu", &v) == 1) total = v * 1024;
        else if (sscanf(line, "MemAvailable: %llu", &v) == 1) avail = v * 1024;
    }
    fclose(f);
    if (total == 0) return 0;
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    return 1;
}

/* SystemPerformanceInformation (class 2): cumulative bytes read at offset 8, written at 16,
 * summed over the physical disks (those with a device link; partitions and loop, zram or
 * device-mapper disks would count the same bytes twice). */
int NtQuerySystemInformation(int infoClass, unsigned char *info, int length, int *returnLength)
{
    char line[512], name[64], path[128];
    u64 rd, wr, sectorsRead = 0, sectorsWritten = 0;
    if (infoClass != 2) return (int)0xC0000003;   /* STATUS_INVALID_INFO_CLASS */
    *returnLength = 24;
    if (length < 24) return (int)0xC0000004;     /* STATUS_INFO_LENGTH_MISMATCH */
    FILE *f = fopen("/proc/diskstats", "r");
    if (!f) return (int)0xC0000001;              /* STATUS_UNSUCCESSFUL */
    while (fgets(line, sizeof line, f))
    {
        if (sscanf(line, "%*u %*u %63s %*u %*u %llu %*u %*u %*u %llu", name, &rd, &wr) != 3) continue;
        snprintf(path, sizeof path, "/sys/block/%s/device", name);
        if (access(path, F_OK) != 0) continue;
        sectorsRead += rd; sectorsWritten += wr;
    }
    fclose(f);
    memset(info, 0, 24);
    /* diskstats counts 512-byte sectors whatever the disk's own sector size. */
    u64 readBytes = sectorsRead * 512, writeBytes = sectorsWritten * 512;
    memcpy(info + 8, &readBytes, 8);
    memcpy(info + 16, &writeBytes, 8);
    return 0;
}

/* GetIfTable: a 4-byte row count, then 860-byte MIB_IFROW rows (index at 512, type at 516,
 * operational status at 544, 32-bit in- and out-octets at 552 and 576). */
#define IF_ROW_SIZE 860

/* The first word of /sys/class/net/<ifName>/<file>, or "" when it cannot be read. */
static void read_sys_net(const char *ifName, const char *file, char *text, int len)
{
    char path[192];
    snprintf(path, sizeof path, "/sys/class/net/%.31s/%s", ifName, file);
    text[0] = 0;
    FILE *f = fopen(path, "r");
    if (!f) return;
    if (!fgets(text, len, f)) text[0] = 0;
    fclose(f);
}

/* Linux ARPHRD_* hardware type to the Windows IF_TYPE_* the widget tells apart. */
static unsigned if_type(unsigned arphrd)
{
    if (arphrd == 772) return 24;                                      /* loopback */
    if (arphrd == 768 || arphrd == 776 || arphrd == 778 || arphrd == 65534) return 131;   /* tunnel */
    return 6;                                                          /* ethernet */
}

unsigned GetIfTable(unsigned char *table, unsigned *size, int order)
{
    char line[512], names[64][32];
    u64 inOct[64], outOct[64];
    unsigned n = 0;
    (void)order;
    FILE *f = fopen("/proc/net/dev", "r");
    if (!f) return 1;                                /* ERROR_INVALID_FUNCTION */
    while (n < 64 && fgets(line, sizeof line, f))
    {
        char *colon = strchr(line, ':');
        if (!colon) continue;                        /* the two header lines */
        *colon = ' ';
        if (sscanf(line, " %31s %llu %*u %*u %*u %*u %*u %*u %*u %llu", names[n], &inOct[n], &outOct[n]) == 3) n++;
    }
    fclose(f);
    unsigned need = 4 + n * IF_ROW_SIZE;
    if (table == NULL || *size < need) { *size = need; return 122; }   /* ERROR_INSUFFICIENT_BUFFER */
    memset(table, 0, need);
    memcpy(table, &n, 4);
    for (unsigned i = 0; i < n; i++)
    {
        unsigned char *row = table + 4 + i * IF_ROW_SIZE;
        char text[32];
        read_sys_net(names[i], "ifindex", text, sizeof text);
        unsigned idx = (unsigned)strtoul(text, NULL, 10);
        read_sys_net(names[i], "type", text, sizeof text);
        unsigned typ = if_type((unsigned)strtoul(text, NULL, 10));
        read_sys_net(names[i], "operstate", text, sizeof text);
        unsigned status = strncmp(text, "up", 2) == 0 ? 5 : 0;   /* operational : non-operational */
        unsigned in32 = (unsigned)inOct[i], out32 = (unsigned)outOct[i];   /* MIB_IFROW counters wrap at 32 bits */
        memcpy(row + 512, &idx, 4);
        memcpy(row + 516, &typ, 4);
        memcpy(row + 544, &status, 4);
        memcpy(row + 552, &in32, 4);
        memcpy(row + 576, &out32, 4);
    }
    *size = need;
    return 0;
}
