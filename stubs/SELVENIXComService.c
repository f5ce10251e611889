/*
 * Stand-in for the data link adapter driver SELVENIXComService.dll, the native library through
 * which DataLinkAccess reaches the adapter and the ECM behind it. The device is not rebuilt here:
 * this stand-in offers one adapter, and its ECM is a text file named by the environment variable
 * SELVENIX_ECM, read when a connection opens. Each line is a parameter, "name=t:value" with t one
 * of s, i, u, f, d (string, int32, uint32, float, double), or a fault, "fault=code,count,status".
 * Built with gcc by the test project as SELVENIXComService.dll.so, the file .NET on Linux loads
 * for that DllImport name.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_PARAMETERS 128
#define MAX_FAULTS 64
#define MAX_NAME 128
#define MAX_VALUE 256
#define MAX_MESSAGE 2560

typedef struct {
    char name[MAX_NAME];
    char type;
    unsigned char value[MAX_VALUE];
    int length;
} Parameter;

typedef struct {
    int32_t code;
    int32_t count;
    unsigned char status;
    unsigned char unused[3];
} FaultRecord;

typedef struct {
    uint16_t channel;
    char driverName[256];
    char deviceName[256];
    char deviceDescription[256];
    char driverPrefix[16];
} InstalledDevice;

typedef struct {
    short errorState;
    short errorCode;
    char message[MAX_MESSAGE];
} ErrorInformation;

_Static_assert(sizeof(FaultRecord) == 12, "a fault record is 12 bytes");
_Static_assert(sizeof(InstalledDevice) == 786, "an installed device record is 786 bytes");

static int connected;
static Parameter parameters[MAX_PARAMETERS];
static int parameterCount;
static FaultRecord faults[MAX_FAULTS];
static int faultCount;
static short lastErrorCode;
static char lastError[MAX_MESSAGE];
static char *monitorNames[MAX_PARAMETERS];
static int monitorCount;
static char monitorLog[1024];
static int monitorId;

static int fail(short code, const char *format, const char *detail)
{
    lastErrorCode = code;
    snprintf(lastError, sizeof lastError, format, detail);
    return -1;
}

static Parameter *find(const char *name)
{
    for (int i = 0; i < parameterCount; i++) {
        if (strcmp(parameters[i].name, name) == 0) {
            return &parameters[i];
        }
    }
    return NULL;
}

static void parseParameter(const char *name, const char *text)
{
    Parameter *p = &parameters[parameterCount];
    if (parameterCount == MAX_PARAMETERS || strlen(name) >= MAX_NAME || text[0] == '\0' || text[1] != ':') {
        return;
    }
    const char *value = text + 2;
    int32_t i32;
    uint32_t u32;
    float f;
    double d;
    switch (text[0]) {
    case 's':
        p->length = (int)strnlen(value, MAX_VALUE - 1) + 1;
        memcpy(p->value, value, p->length - 1);
        p->value[p->length - 1] = '\0';
        break;
    case 'i':
        i32 = (int32_t)strtol(value, NULL, 10);
        memcpy(p->value, &i32, p->length = 4);
        break;
    case 'u':
        u32 = (uint32_t)strtoul(value, NULL, 10);
        memcpy(p->value, &u32, p->length = 4);
        break;
    case 'f':
        f = strtof(value, NULL);
        memcpy(p->value, &f, p->length = 4);
        break;
    case 'd':
        d = strtod(value, NULL);
        memcpy(p->value, &d, p->length = 8);
        break;
    default:
        return;
    }
    strcpy(p->name, name);
    p->type = text[0];
    parameterCount++;
}

static void loadEcm(FILE *file)
{
    char line[MAX_NAME + MAX_VALUE + 8];
    parameterCount = 0;
    faultCount = 0;
    while (fgets(line, sizeof line, file) != NULL) {
        line[strcspn(line, "\r\n")] = '\0';
        char *separator = strchr(line, '=');
        if (separator == NULL) {
            continue;
        }
        *separator = '\0';
        if (strcmp(line, "fault") == 0) {
            int code, count, status;
            if (faultCount < MAX_FAULTS && sscanf(separator + 1, "%d,%d,%d", &code, &count, &status) == 3) {
                FaultRecord record = { code, count, (unsigned char)status, { 0, 0, 0 } };
                faults[faultCount++] = record;
            }
        } else {
            parseParameter(line, separator + 1);
        }
    }
}

static void writeValue(FILE *log, const char *name)
{
    Parameter *p = find(name);
    if (p == NULL) {
        return;
    }
    int32_t i32;
    uint32_t u32;
    float f;
    double d;
    switch (p->type) {
    case 's':
        fputs((const char *)p->value, log);
        break;
    case 'i':
        memcpy(&i32, p->value, 4);
        fprintf(log, "%d", i32);
        break;
    case 'u':
        memcpy(&u32, p->value, 4);
        fprintf(log, "%u", u32);
        break;
    case 'f':
        memcpy(&f, p->value, 4);
        fprintf(log, "%g", f);
        break;
    case 'd':
        memcpy(&d, p->value, 8);
        fprintf(log, "%g", d);
        break;
    }
}

static int writeMonitorLine(int header)
{
    if (monitorLog[0] == '\0') {
        return 0;
    }
    FILE *log = fopen(monitorLog, "a");
    if (log == NULL) {
        return fail(5, "Cannot open the EDM log file %s.", monitorLog);
    }
    for (int i = 0; i < monitorCount; i++) {
        if (i > 0) {
            fputc(',', log);
        }
        if (header) {
            fputs(monitorNames[i], log);
        } else {
            writeValue(log, monitorNames[i]);
        }
    }
    fputc('\n', log);
    fclose(log);
    return 0;
}

static void clearMonitor(void)
{
    for (int i = 0; i < monitorCount; i++) {
        free(monitorNames[i]);
    }
    monitorCount = 0;
    monitorLog[0] = '\0';
    monitorId = 0;
}

static int requireConnection(void)
{
    return connected ? 0 : fail(1, "%s", "No connection is open.");
}

signed char ClipOpenConnection(unsigned char startConnectionParam, short channelNumber, const char *driverName,
                               const char *deviceName, const char *connectParam, const unsigned char *accessCode,
                               int length)
{
    const char *path = getenv("SELVENIX_ECM");
    FILE *file = (path == NULL) ? NULL : fopen(path, "r");
    if (file == NULL) {
        connected = 0;
        return (signed char)fail(2, "No ECM answers: the ECM file %s cannot be read.", path == NULL ? "(SELVENIX_ECM unset)" : path);
    }
    loadEcm(file);
    fclose(file);
    clearMonitor();
    connected = 1;
    return 1;
}

void CloseConnection(signed char deviceID)
{
    clearMonitor();
    connected = 0;
}

int GetDevicesCount(void)
{
    return 1;
}

int RetrieveInstalledDevices(void *address)
{
    InstalledDevice device;
    memset(&device, 0, sizeof device);
    device.channel = 1;
    strcpy(device.driverName, "SELVENIX stand-in driver");
    strcpy(device.deviceName, "SIM1");
    strcpy(device.deviceDescription, "Simulated data link adapter");
    strcpy(device.driverPrefix, "SIM");
    memcpy(address, &device, sizeof device);
    return 1;
}

int ReadSyncData(signed char deviceID, const char *paraName, unsigned char *returnValue, int timeoutMs)
{
    if (requireConnection() != 0) {
        return -1;
    }
    Parameter *p = find(paraName);
    if (p == NULL) {
        return fail(3, "The ECM has no parameter %s.", paraName);
    }
    memcpy(returnValue, p->value, p->length);
    return p->length;
}

signed char WriteData(signed char deviceID, const char *scanPara, const unsigned char *scanWhere, unsigned short dataFormat)
{
    if (requireConnection() != 0) {
        return -1;
    }
    Parameter *p = find(scanPara);
    if (p == NULL) {
        return (signed char)fail(3, "The ECM has no parameter %s.", scanPara);
    }
    if (dataFormat > MAX_VALUE) {
        return (signed char)fail(4, "The value written to %s is too long.", scanPara);
    }
    memcpy(p->value, scanWhere, dataFormat);
    p->length = dataFormat;
    return 0;
}

int GetFaultData(signed char deviceID, unsigned char *faultCode, unsigned int *count)
{
    if (requireConnection() != 0) {
        return -1;
    }
    memcpy(faultCode, faults, faultCount * sizeof(FaultRecord));
    *count = (unsigned int)faultCount;
    return faultCount * (int)sizeof(FaultRecord);
}

signed char ExecuteOperation(signed char deviceID, const char *operationName, const unsigned char *inputData,
                             unsigned int inputDataSize)
{
    return (signed char)requireConnection();
}

int SetupEDMMon(signed char deviceID, const char **edmNames, int listLength, const char *logFile)
{
    if (requireConnection() != 0) {
        return -1;
    }
    if (listLength > MAX_PARAMETERS) {
        return fail(4, "%s", "Too many parameters to monitor.");
    }
    clearMonitor();
    for (int i = 0; i < listLength; i++) {
        monitorNames[i] = strdup(edmNames[i]);
    }
    monitorCount = listLength;
    snprintf(monitorLog, sizeof monitorLog, "%s", logFile == NULL ? "" : logFile);
    monitorId = 1;
    return monitorId;
}

int StartEDMMon(signed char deviceID, int startEndId)
{
    if (requireConnection() != 0) {
        return -1;
    }
    if (monitorId == 0 || startEndId != monitorId) {
        return fail(6, "%s", "No such event monitor is set up.");
    }
    if (writeMonitorLine(1) != 0) {
        return -1;
    }
    return writeMonitorLine(0);
}

void StopEDMMon(signed char deviceID, int handle)
{
    if (connected && monitorId != 0 && handle == monitorId) {
        writeMonitorLine(0);
        clearMonitor();
    }
}

void GetLastErrorInformation(ErrorInformation *info)
{
    info->errorState = (short)(lastErrorCode == 0 ? 0 : -1);
    info->errorCode = lastErrorCode;
    snprintf(info->message, sizeof info->message, "%s", lastError);
}

unsigned char GetMarketingName(signed char deviceID, char *result, int maxLength)
{
    Parameter *p = connected ? find("Marketing Name") : NULL;
    if (maxLength <= 0) {
        return 0;
    }
    result[0] = '\0';
    if (p == NULL || p->type != 's') {
        return 0;
    }
    snprintf(result, (size_t)maxLength, "%s", (const char *)p->value);
    return 1;
}
