/*
 * Stand-in for the MiviRa device libraries (libIOs_Module.so, libRTU_Module.so, libGPS2_Module.so),
 * which come with the device and no registry serves. This plain stand-in of the device exports the
 * functions that 005_mivira imports. The device's inputs are read from a text file of "name=value"
 * lines, named by the environment variable MIVIRA_DEVICE_STATE (default /tmp/mivira-device.state):
 *   ain0..ain3   analog inputs          din0..din9   digital inputs (0 or 1)
 *   irq0..irq9   interrupt counters     lat, lon     GPS position in decimal degrees (no fix without them)
 * Digital outputs and the CAN enable are kept in memory. build.sh builds the three libraries from this file.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <math.h>

typedef struct { uint16_t Degrees; uint8_t Minutes; double Seconds; uint8_t Dir; } TGPS_COORD;
typedef struct { TGPS_COORD Latitude; TGPS_COORD Longitude; int DataValid; } TGPS_POS;
typedef struct { uint8_t PosFixMode; } tGNSS_DOP_SV;

static int io_initialized, io_started, rtu_initialized, gps_initialized, gps_started, can_enabled;
static uint8_t outputs[12];
static int interrupt_service[10];

/* Reads one value of the state file; returns 0 when found. */
static int read_state(const char *name, double *value)
{
    const char *path = getenv("MIVIRA_DEVICE_STATE");
    FILE *f = fopen(path ? path : "/tmp/mivira-device.state", "r");
    char line[128];
    size_t n = strlen(name);
    int rc = -1;
    if (!f) return -1;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, name, n) == 0 && line[n] == '=') { *value = atof(line + n + 1); rc = 0; }
    fclose(f);
    return rc;
}

static int read_indexed(const char *prefix, int index, double *value)
{
    char name[16];
    snprintf(name, sizeof name, "%s%d", prefix, index);
    if (read_state(name, value) != 0) *value = 0;
    return 0;
}

/* libRTU_Module */
int RTUControl_Initialize(void *config) { (void)config; rtu_initialized = 1; return 0; }
int RTUControl_Start(void) { return rtu_initialized ? 0 : 1; }

/* libIOs_Module */
int IO_Initialize(void) { io_initialized = 1; return 0; }
int IO_Start(void) { if (!io_initialized) return 1; io_started = 1; return 0; }

int ANAGIO_GetAnalogIn(int input, int *value)
{
    double v;
    if (!io_started || input < 0 || input > 3) return 1;
    read_indexed("ain", input, &v);
    *value = (int)v;
    return 0;
}

int DIGIO_Get_DIN(uint8_t input, uint8_t *value)
{
    double v;
    if (!io_started || input > 9) return 1;
    read_indexed("din", input, &v);
    *value = v != 0;
    return 0;
}

int DIGIO_GetNumberOfInterrupts(uint8_t input, uint64_t *count)
{
    double v;
    if (!io_started || input > 9 || !interrupt_service[input]) return 1;
    read_indexed("irq", input, &v);
    *count = (uint64_t)v;
    return 0;
}

int DIGIO_Set_DOUT(uint8_t output, uint8_t value)
{
    if (!io_started || output > 11) return 1;
    outputs[output] = value;
    return 0;
}

int DIGIO_ConfigureInterruptService(uint8_t input, int edge, void *handler, int flags)
{
    (void)edge; (void)handler; (void)flags;
    if (!io_started || input > 9) return 1;
    interrupt_service[input] = 1;
    return 0;
}

int DIGIO_RemoveInterruptService(uint8_t input)
{
    if (input > 9) return 1;
    interrupt_service[input] = 0;
    return 0;
}

int DIGIO_Enable_Can(uint8_t enable) { can_enabled = enable != 0; return 0; }

/* libGPS2_Module */
int GPS_Initialize(void *config) { (void)config; if (gps_initialized) return 41; gps_initialized = 1; return 0; }
int GPS_Start(void) { if (!gps_initialized) return 1; if (gps_started) return 42; gps_started = 1; return 0; }
int GPS_IsActive(int *active) { *active = gps_started; return 0; }
int GPS_SetFixConfig(short flags, int max_hacc) { (void)flags; (void)max_hacc; return gps_started ? 0 : 1; }
int GPS_SetMeasurementRate(int hz) { return gps_started && hz > 0 ? 0 : 1; }

static void to_coord(double decimal, char positive, char negative, TGPS_COORD *c)
{
    double a = fabs(decimal);
    c->Degrees = (uint16_t)a;
    c->Minutes = (uint8_t)((a - c->Degrees) * 60);
    c->Seconds = (a - c->Degrees - c->Minutes / 60.0) * 3600;
    c->Dir = (uint8_t)(decimal < 0 ? negative : positive);
}

int GPS_GetPosition_Polling(TGPS_POS *pos)
{
    double lat, lon;
    if (!gps_started) return 1;
    memset(pos, 0, sizeof *pos);
    if (read_state("lat", &lat) != 0 || read_state("lon", &lon) != 0) return 0;
    to_coord(lat, 'N', 'S', &pos->Latitude);
    to_coord(lon, 'E', 'W', &pos->Longitude);
    pos->DataValid = 1;
    return 0;
}

int GPS_GetDOP_FixMode(tGNSS_DOP_SV *dop)
{
    double lat;
    if (!gps_started) return 1;
    dop->PosFixMode = read_state("lat", &lat) == 0 ? 3 : 0;
    return 0;
}

/* The full position record is not modelled: the device answers that no full record is ready. */
int GPS_GetAllPositionData(void *pos) { (void)pos; return 1; }
