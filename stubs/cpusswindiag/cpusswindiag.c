/*
 * Stand-in for the Snapdragon CPU test library cpusswindiag.dll: only the functions the plug-in
 * calls. Each writes its name and arguments to standard error. The tests pass (0); the core count
 * is this machine's own, and the frequencies are read from this machine's cpufreq files (0 where
 * it has none).
 */
#include <stdio.h>
#include <stdint.h>
#include <unistd.h>

int QcPDGetNumOfCores(void)
{
    int cores = (int)sysconf(_SC_NPROCESSORS_ONLN);
    fprintf(stderr, "QcPDGetNumOfCores() = %d\n", cores);
    return cores;
}

#define ALL_CORES_TEST(name)                          \
    int name(int runtime)                             \
    {                                                 \
        fprintf(stderr, #name "(%d)\n", runtime);     \
        return 0;                                     \
    }

ALL_CORES_TEST(QcPDTestPrimeNumAllCores)
ALL_CORES_TEST(QcPDTestFloatAllCores)
ALL_CORES_TEST(QcPDTestCacheAllCores)
ALL_CORES_TEST(QcPDTestCryptoAllCores)
ALL_CORES_TEST(QcPDTestRegisterAllCores)
ALL_CORES_TEST(QcPDTestMMU)
ALL_CORES_TEST(QcPDTestMemoryStabilityAllCores)
ALL_CORES_TEST(QcPDTestSquareRootAllCores)
ALL_CORES_TEST(QcPDTestLoadAllCores)

int QcPDTestStress(uint32_t mask, int cycles, int runtime_ms, int delay_ms)
{
    fprintf(stderr, "QcPDTestStress(0x%x, %d, %d, %d)\n", mask, cycles, runtime_ms, delay_ms);
    return 0;
}

/* A core's frequency in MHz from its cpufreq file (given in kHz), or 0. */
static uint32_t read_frequency(int core, const char *file)
{
    char path[128];
    unsigned long khz = 0;
    snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/cpufreq/%s", core, file);
    FILE *f = fopen(path, "r");
    if (f != NULL)
    {
        if (fscanf(f, "%lu", &khz) != 1)
        {
            khz = 0;
        }
        fclose(f);
    }
    return (uint32_t)(khz / 1000);
}

/* Fills one value per core in each buffer. */
int QcPDGetProcessorFreq(uint32_t *dataMax, uint32_t *dataCur)
{
    int cores = (int)sysconf(_SC_NPROCESSORS_ONLN);
    fprintf(stderr, "QcPDGetProcessorFreq(%p, %p)\n", (void *)dataMax, (void *)dataCur);
    for (int core = 0; core < cores; core++)
    {
        dataMax[core] = read_frequency(core, "cpuinfo_max_freq");
        dataCur[core] = read_frequency(core, "scaling_cur_freq");
    }
    return 0;
}
