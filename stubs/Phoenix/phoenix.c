/*
 * Stand-in for Phoenix.dll, the driver of the USB external mixer, and for the mixer behind it, which this
 * machine lacks. Built by stubs/Agilent/Agilent.Stubs.csproj into Phoenix.dll.so, the name .NET on Linux
 * loads for DllImport("Phoenix.dll").
 *
 * Conventions:
 * - A mixer is a device folder under the directory that USB_DEVICES names (default /sys/bus/usb/devices):
 *   idVendor 0957 or 2a8d and a mixer product ID (hex), serial (else the folder's name), product (the
 *   model), firmware, temperature (whole degrees C), detector_voltage (V), and one calibration file per
 *   data selection, named after ExternalMixerDataSelection (ExtMixInfoData.xml, ...). The files are read
 *   each time they are asked for; the LEDs are written as led_busy, led_power and led_error (1 on, 0 off).
 * - A handle is a slot number from 1. A firmware that does not start with "A." opens with
 *   PHOENIX_WARNING_UNSUPPORTED_FIRMWARE. Once the folder is gone, calls answer DEVICE_NOT_PRESENT.
 * - Attenuator, IF path, PLL and alarm threshold are held per open mixer. The driver numbers the IF paths
 *   as ExternalMixerIFPath does, its normal path being 1, the value a mixer opens with.
 * - getDetectorCount gives the detector voltage in ADC counts of one millivolt.
 * - waitForStateChange polls every 10 ms: it cannot wait on the abort handle, a Windows event.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define PHOENIX_ERROR_OK 0
#define PHOENIX_ERROR_DEVICE_NOT_PRESENT (-3)
#define PHOENIX_ERROR_NO_DEVICES_TO_OPEN (-4)
#define PHOENIX_ERROR_INVALID_ARGUMENT (-13)
#define PHOENIX_ERROR_INVALID_HANDLE (-15)
#define PHOENIX_ERROR_DEVICE_DISCONNECT (-16)
#define PHOENIX_WARNING_UNSUPPORTED_FIRMWARE (-20)

#define LO_POWERED 1
#define PLL_LOCKED 2
#define PLL_ENABLED 4

#define MAX_HANDLES 64

typedef struct
{
    volatile int open;
    char dir[PATH_MAX];
    int attenuator;
    int ifPath;
    volatile int pllEnabled;
    int pllFrequencyMHz;
    volatile double alarmThreshold;
    volatile int alarms;
} Mixer;

static Mixer mixers[MAX_HANDLES + 1];

static const char *calibrationFiles[] = {
    "ExtMixInfoData.xml", "HarmonicNumbers.xml", "RfFrequencies.xml", "RfCorrections.xml",
    "TargetDetVotages.xml", "IFCorrections.xml", "NormDualRFCorrections.xml", "AuxIFCorrections.xml"
};

static const char *devicesRoot(void)
{
    const char *root = getenv("USB_DEVICES");
    return (root != NULL && *root != '\0') ? root : "/sys/bus/usb/devices";
}

/* Reads a file of the device folder, trailing white space removed; 0 on success. */
static int readText(const char *dir, const char *name, char *text, size_t size)
{
    char path[PATH_MAX];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *file = fopen(path, "r");
    if (file == NULL)
        return -1;
    size_t length = fread(text, 1, size - 1, file);
    fclose(file);
    while (length > 0 && (text[length - 1] == '\n' || text[length - 1] == '\r' || text[length - 1] == ' '))
        length--;
    text[length] = '\0';
    return 0;
}

static double readNumber(const char *dir, const char *name)
{
    char text[64];
    return readText(dir, name, text, sizeof text) == 0 ? atof(text) : 0.0;
}

static int copyFile(const char *from, const char *to)
{
    FILE *in = fopen(from, "rb");
    if (in == NULL)
        return -1;
    FILE *out = fopen(to, "wb");
    if (out == NULL)
    {
        fclose(in);
        return -1;
    }
    char buffer[8192];
    size_t count;
    while ((count = fread(buffer, 1, sizeof buffer, in)) > 0)
        fwrite(buffer, 1, count, out);
    fclose(in);
    return fclose(out) == 0 ? 0 : -1;
}

/* A mixer's folder: a vendor of the maker and a product ID of a mixer; its serial is written out. */
static int isMixer(const char *dir, unsigned *vendor, unsigned *product, char *serial, size_t size)
{
    static const unsigned products[] = { 0x110B, 0x120B, 0x130B, 0x140B, 0xC118 };
    char text[32];
    if (readText(dir, "idVendor", text, sizeof text) != 0)
        return 0;
    *vendor = (unsigned)strtoul(text, NULL, 16);
    if (readText(dir, "idProduct", text, sizeof text) != 0)
        return 0;
    *product = (unsigned)strtoul(text, NULL, 16);
    if (*vendor != 0x0957 && *vendor != 0x2A8D)
        return 0;
    if (readText(dir, "serial", serial, size) != 0)
    {
        const char *slash = strrchr(dir, '/');
        snprintf(serial, size, "%s", slash != NULL ? slash + 1 : dir);
    }
    for (size_t i = 0; i < sizeof products / sizeof products[0]; i++)
        if (products[i] == *product)
            return 1;
    return 0;
}

static int openFolder(const char *dir, uint32_t *handle)
{
    for (uint32_t h = 1; h <= MAX_HANDLES; h++)
    {
        if (!__sync_bool_compare_and_swap(&mixers[h].open, 0, 1))
            continue;
        Mixer *mixer = &mixers[h];
        snprintf(mixer->dir, sizeof mixer->dir, "%s", dir);
        mixer->attenuator = 0;
        mixer->ifPath = 1;
        mixer->pllEnabled = 0;
        mixer->pllFrequencyMHz = 1860;
        mixer->alarmThreshold = 0.0;
        mixer->alarms = 0;
        *handle = h;
        char firmware[16];
        if (readText(dir, "firmware", firmware, sizeof firmware) != 0 || strncmp(firmware, "A.", 2) != 0)
            return PHOENIX_WARNING_UNSUPPORTED_FIRMWARE;
        return PHOENIX_ERROR_OK;
    }
    return PHOENIX_ERROR_DEVICE_NOT_PRESENT;
}

/* Opens the first mixer folder, in name order, that the filter accepts. */
static int openFirst(int (*accept)(unsigned, unsigned, const char *, const void *), const void *wanted, uint32_t *handle)
{
    struct dirent **entries;
    int count = scandir(devicesRoot(), &entries, NULL, alphasort);
    if (count < 0)
        return PHOENIX_ERROR_NO_DEVICES_TO_OPEN;
    int result = PHOENIX_ERROR_NO_DEVICES_TO_OPEN;
    for (int i = 0; i < count; i++)
    {
        char dir[PATH_MAX], serial[128];
        unsigned vendor, product;
        snprintf(dir, sizeof dir, "%s/%s", devicesRoot(), entries[i]->d_name);
        if (result == PHOENIX_ERROR_NO_DEVICES_TO_OPEN && entries[i]->d_name[0] != '.'
            && isMixer(dir, &vendor, &product, serial, sizeof serial) && accept(vendor, product, serial, wanted))
            result = openFolder(dir, handle);
        free(entries[i]);
    }
    free(entries);
    return result;
}

static int acceptAny(unsigned vendor, unsigned product, const char *serial, const void *wanted)
{
    return 1;
}

typedef struct
{
    unsigned vendor, product;
    char serial[128];
} DeviceId;

static int acceptId(unsigned vendor, unsigned product, const char *serial, const void *wanted)
{
    const DeviceId *id = wanted;
    return vendor == id->vendor && product == id->product && strcasecmp(serial, id->serial) == 0;
}

/* The open mixer of a handle, or NULL with the error in *error. */
static Mixer *mixerOf(uint32_t handle, int *error)
{
    if (handle == 0 || handle > MAX_HANDLES || !mixers[handle].open)
    {
        *error = PHOENIX_ERROR_INVALID_HANDLE;
        return NULL;
    }
    if (access(mixers[handle].dir, F_OK) != 0)
    {
        *error = PHOENIX_ERROR_DEVICE_NOT_PRESENT;
        return NULL;
    }
    return &mixers[handle];
}

#define MIXER_OR_RETURN(handle) \
    int error; \
    Mixer *mixer = mixerOf(handle, &error); \
    if (mixer == NULL) \
        return error

static int condition(Mixer *mixer)
{
    int state = 0;
    if (readNumber(mixer->dir, "detector_voltage") < mixer->alarmThreshold)
        state |= LO_POWERED;
    if (mixer->pllEnabled)
        state |= PLL_ENABLED | PLL_LOCKED;
    return state;
}

static int writeLed(uint32_t handle, const char *name, int on)
{
    MIXER_OR_RETURN(handle);
    char path[PATH_MAX];
    snprintf(path, sizeof path, "%s/%s", mixer->dir, name);
    FILE *file = fopen(path, "w");
    if (file == NULL)
        return PHOENIX_ERROR_DEVICE_NOT_PRESENT;
    fprintf(file, "%d\n", on);
    fclose(file);
    return PHOENIX_ERROR_OK;
}

int openMixer(uint32_t *devinst)
{
    return openFirst(acceptAny, NULL, devinst);
}

/* path: \\?\usb#vid_vvvv&pid_pppp#serial#{interface guid} */
int openMixerByPath(const char *path, uint32_t *handle)
{
    DeviceId id;
    const char *vid = strcasestr(path, "vid_");
    const char *pid = strcasestr(path, "pid_");
    const char *serial = pid != NULL ? strchr(pid, '#') : NULL;
    if (vid == NULL || pid == NULL || serial == NULL)
        return PHOENIX_ERROR_INVALID_ARGUMENT;
    id.vendor = (unsigned)strtoul(vid + 4, NULL, 16);
    id.product = (unsigned)strtoul(pid + 4, NULL, 16);
    snprintf(id.serial, sizeof id.serial, "%s", serial + 1);
    char *end = strchr(id.serial, '#');
    if (end != NULL)
        *end = '\0';
    int result = openFirst(acceptId, &id, handle);
    return result == PHOENIX_ERROR_NO_DEVICES_TO_OPEN ? PHOENIX_ERROR_DEVICE_NOT_PRESENT : result;
}

int closeMixer(uint32_t devinst)
{
    if (devinst == 0 || devinst > MAX_HANDLES || !mixers[devinst].open)
        return PHOENIX_ERROR_INVALID_HANDLE;
    mixers[devinst].open = 0;
    return PHOENIX_ERROR_OK;
}

int getDetectorVoltage(double *pDetV, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    *pDetV = readNumber(mixer->dir, "detector_voltage");
    return PHOENIX_ERROR_OK;
}

int getDetectorCount(int *detectorCount, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    double volts = readNumber(mixer->dir, "detector_voltage");
    *detectorCount = (int)(volts * 1000.0 + (volts < 0 ? -0.5 : 0.5));
    return PHOENIX_ERROR_OK;
}

int readCalDataXML(uint32_t settings, const char *fileNameAndPath, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    if (settings >= sizeof calibrationFiles / sizeof calibrationFiles[0])
        return PHOENIX_ERROR_INVALID_ARGUMENT;
    char path[PATH_MAX];
    snprintf(path, sizeof path, "%s/%s", mixer->dir, calibrationFiles[settings]);
    if (access(path, R_OK) != 0)
        return PHOENIX_ERROR_INVALID_ARGUMENT;
    return copyFile(path, fileNameAndPath) == 0 ? PHOENIX_ERROR_OK : PHOENIX_ERROR_INVALID_ARGUMENT;
}

int writeCalDataXML(uint32_t setting, const char *fileNameAndPath, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    if (setting >= sizeof calibrationFiles / sizeof calibrationFiles[0] || access(fileNameAndPath, R_OK) != 0)
        return PHOENIX_ERROR_INVALID_ARGUMENT;
    char path[PATH_MAX];
    snprintf(path, sizeof path, "%s/%s", mixer->dir, calibrationFiles[setting]);
    return copyFile(fileNameAndPath, path) == 0 ? PHOENIX_ERROR_OK : PHOENIX_ERROR_INVALID_ARGUMENT;
}

int driveAttenuator(int dac_count, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    if (dac_count < 0 || dac_count > 4095)
        return PHOENIX_ERROR_INVALID_ARGUMENT;
    mixer->attenuator = dac_count;
    return PHOENIX_ERROR_OK;
}

int getAttenuatorCount(int *dac_count, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    *dac_count = mixer->attenuator;
    return PHOENIX_ERROR_OK;
}

int getIFPath(int *ifPath, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    *ifPath = mixer->ifPath;
    return PHOENIX_ERROR_OK;
}

int setIFPath(int ifPath, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    if (ifPath < 0 || ifPath > 2)
        return PHOENIX_ERROR_INVALID_ARGUMENT;
    mixer->ifPath = ifPath;
    return PHOENIX_ERROR_OK;
}

int onBusyLED(uint32_t devInst) { return writeLed(devInst, "led_busy", 1); }
int offBusyLED(uint32_t devInst) { return writeLed(devInst, "led_busy", 0); }
int onPowerLED(uint32_t devInst) { return writeLed(devInst, "led_power", 1); }
int offPowerLED(uint32_t devInst) { return writeLed(devInst, "led_power", 0); }
int onErrorLED(uint32_t devInst) { return writeLed(devInst, "led_error", 1); }
int offErrorLED(uint32_t devInst) { return writeLed(devInst, "led_error", 0); }

int readTemperature(int *temperature, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    *temperature = (int)readNumber(mixer->dir, "temperature");
    return PHOENIX_ERROR_OK;
}

int getAlarmThreshold(double *pAlarmThreshold, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    *pAlarmThreshold = mixer->alarmThreshold;
    return PHOENIX_ERROR_OK;
}

int setAlarmThreshold(double alarmThreshold, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    mixer->alarmThreshold = alarmThreshold;
    return PHOENIX_ERROR_OK;
}

int clearAlarmThreshold(uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    mixer->alarmThreshold = 0.0;
    return PHOENIX_ERROR_OK;
}

int triggerAlarm(uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    __sync_fetch_and_add(&mixer->alarms, 1);
    return PHOENIX_ERROR_OK;
}

int triggerAlarmThreshold(uint32_t devInst)
{
    return triggerAlarm(devInst);
}

/* Returns once the condition differs from *state, or an alarm is triggered, with the condition; a lost mixer
   gives PHOENIX_ERROR_DEVICE_DISCONNECT. */
int waitForStateChange(int *state, uintptr_t abortHandle, uint32_t devInst)
{
    if (devInst == 0 || devInst > MAX_HANDLES || !mixers[devInst].open)
        return PHOENIX_ERROR_INVALID_HANDLE;
    Mixer *mixer = &mixers[devInst];
    int alarms = mixer->alarms;
    for (;;)
    {
        if (!mixer->open)
            return PHOENIX_ERROR_INVALID_HANDLE;
        if (access(mixer->dir, F_OK) != 0)
            return PHOENIX_ERROR_DEVICE_DISCONNECT;
        int now = condition(mixer);
        if (now != *state || alarms != mixer->alarms)
        {
            *state = now;
            return PHOENIX_ERROR_OK;
        }
        usleep(10000);
    }
}

int getPLLEnabled(int *enabled, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    *enabled = mixer->pllEnabled;
    return PHOENIX_ERROR_OK;
}

int setPLLEnabled(int enabled, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    mixer->pllEnabled = enabled != 0;
    return PHOENIX_ERROR_OK;
}

int getPLLState(int *pllState, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    *pllState = mixer->pllEnabled ? 1 : 0;
    return PHOENIX_ERROR_OK;
}

int getPLLFrequencyMHz(int *frequencyMHz, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    *frequencyMHz = mixer->pllFrequencyMHz;
    return PHOENIX_ERROR_OK;
}

int setPLLFrequencyMHz(int frequencyMHz, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    mixer->pllFrequencyMHz = frequencyMHz;
    return PHOENIX_ERROR_OK;
}

/* At most 10 ASCII bytes, the size of the caller's buffer. */
int getFWAlphaVersion(char *version, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    char firmware[64];
    if (readText(mixer->dir, "firmware", firmware, sizeof firmware) != 0)
        return PHOENIX_ERROR_DEVICE_NOT_PRESENT;
    size_t length = strlen(firmware);
    memcpy(version, firmware, length < 10 ? length : 10);
    return PHOENIX_ERROR_OK;
}

/* A USB string descriptor: its length, type 3, then the model in UTF-16LE; the caller's buffer is 255. */
int getDescriptorModel(unsigned char *model, uint32_t devInst)
{
    MIXER_OR_RETURN(devInst);
    char product[127];
    int result = readText(mixer->dir, "product", product, sizeof product) == 0 ? PHOENIX_ERROR_OK : PHOENIX_ERROR_DEVICE_NOT_PRESENT;
    size_t length = result == PHOENIX_ERROR_OK ? strlen(product) : 0;
    model[0] = (unsigned char)(2 + 2 * length);
    model[1] = 3;
    for (size_t i = 0; i < length; i++)
    {
        model[2 + 2 * i] = (unsigned char)product[i];
        model[3 + 2 * i] = 0;
    }
    return result;
}
