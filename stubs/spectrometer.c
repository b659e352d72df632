/*
 * Stand-in spectrometer: a plain software device in place of the USB spectrometer, reached
 * through the WinUSB replacement in winapi.c. It answers the command protocol that
 * DeviceClasses.PridaZoSpectrometer speaks with values it computes: a synthetic lamp on a dark
 * offset, scaling with exposure time and clipped at full scale. Each spectrum takes exposure
 * time x averaging of real time.
 * STANDIN_DEVICES lists the attached devices by product id in hex, separated by commas (unset:
 * one device, 0101; empty: none). STANDIN_FIRMWARE sets the firmware version a device reports
 * from its next connection on, as major.minor.build.revision (unset: 4.3.2.0).
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "standin.h"

#define MAX_DEVICES 8
#define PIXELS 2048
#define FULL_SCALE 65535.0f
#define DARK_LEVEL 1000.0f
#define TEMPERATURE 25.0f
#define SUPPLY_VOLTAGE 5.0f
#define QUEUE_SIZE 64  /* spectra the device memory holds */
#define USER_DATA_MAX 4096
#define SLOTS 10  /* calibration slots, numbered as from firmware 4.2.7 on */
#define DAY 864000000LL  /* in 0.1 ms */
#define VERSION(major, minor, build, revision) ((uint32_t)(major) << 24 | (minor) << 16 | (build) << 8 | (revision))

enum { IDLE = 0x00, TAKING_SPECTRUM = 0x02, SLEEP_MODE = 0x09 };
enum { UNKNOWN_COMMAND = 0x0100, INVALID_PARAMETER = 0x0200, NOT_ALLOWED = 0x0400, INVALID_PASSCODE = 0x0600,
	MEMORY_EMPTY = 0x0A00, DARK_MISSING = 0x0B02, REFERENCE_MISSING = 0x0B03, SENSITIVITY_MISSING = 0x0B04 };
enum { COUNTS, COUNTS_PER_MS, TRANSMITTANCE, REFLECTANCE, ABSORBANCE, CALIBRATED };
enum { OFFSET_LOW_GAIN, FACTORY_DARK = 3, FACTORY_SENSITIVITY, DARK, SENSITIVITY, REFERENCE, REFLECTION_STANDARD };
static const char *unitNames[] = { "Counts", "Counts/ms", "Transmittance", "Reflectance", "Absorbance", "Calibrated" };

/* settings: get 0x10nn, set 0x11nn, minimum 0x12nn, maximum 0x13nn */
enum { EXPOSURE = 0x00, AVERAGING = 0x01, AUTO_EXPOSURE = 0x09, AUTO_EXPOSURE_TIME = 0x0A, SENSOR_GAIN = 0x0D,
	SUBTRACT_DARK = 0x0E, INTENSITY_UNIT = 0x0F, DATA_FORMAT = 0x14, SETTINGS };
static const struct { int known; int32_t value, min, max; } defaults[SETTINGS] = {
	[EXPOSURE] = { 1, 10000, 100, 60000000 },  /* in µs */
	[AVERAGING] = { 1, 1, 1, 1000 },
	[0x02] = { 1, 0, 0, 255 },  /* auxiliary voltage enable bits */
	[0x04] = { 1, 0, INT32_MIN, INT32_MAX },  /* trigger configuration */
	[0x05] = { 1, 0, 0, 10000000 },  /* trigger delay in µs */
	[0x06] = { 1, 0, 0, 1 },  /* trigger enable */
	[0x08] = { 1, 0, 0, 1 },  /* LEDs off during exposure */
	[AUTO_EXPOSURE] = { 1, 0, 0, 1 },
	[AUTO_EXPOSURE_TIME] = { 1, 200000, 1000, 60000000 },
	[SENSOR_GAIN] = { 1, 0, 0, 3 },
	[SUBTRACT_DARK] = { 1, 0, 0, 1 },
	[INTENSITY_UNIT] = { 1, COUNTS, COUNTS, CALIBRATED },
	[DATA_FORMAT] = { 1, 0, 0, 2 },
};
static const float coefficients[4] = { 200.0f, 0.4f, -1.5e-5f, 2.0e-9f };  /* wavelength polynomial in nm */

typedef struct __attribute__((packed))
{
	uint32_t exposureTime, averaging, time, date;
	float loadLevel, sensorTemperature;
	uint16_t pixelCount;
	uint8_t dataFormat, versionNumber;
	uint16_t exposureSettings, appliedProcessing;
	char name[24];  /* name, intensity unit and sample, each ended by a zero */
	float darkAvg, readoutNoise;
} header;
_Static_assert(sizeof(header) == 64, "the driver's SpectrumHeader has 64 bytes");

typedef struct { header head; float values[PIXELS]; int used; } slot;
typedef struct { uint32_t exposure, averaging, gain; int64_t done; int dropped; } taken;  /* a spectrum in memory */

struct standin
{
	int pid;
	uint32_t serialNumber;
	char serial[9], path[96];
	int ready;
	uint32_t firmware;
	int state;  /* IDLE or SLEEP_MODE when not acquiring */
	int32_t settings[SETTINGS];
	int acquiring;
	int64_t left, next, period;  /* spectra still to take (-1: until cancelled), when the next is done, its time in µs */
	taken run;  /* the settings of the current run */
	taken queue[QUEUE_SIZE];
	int first, count;
	int64_t clockBase, clockSetAt;  /* 0.1 ms since 1970 when clockSetAt (µs) was now; clockBase < 0: never set */
	slot slots[SLOTS];
	uint8_t userData[USER_DATA_MAX];
	int userDataLength;
	uint8_t reply[4 + 64 + 4 * PIXELS];
	int replyLength;  /* the reply waiting on the IN pipe, -1: none */
	int streaming;  /* spectra still to send after 0x000A */
};

static standin devices[MAX_DEVICES];
const char standin_manufacturer[] = "Stand-in Devices";
const char standin_product[] = "Stand-in Spectrometer";

int standin_count(void)
{
	const char *list = getenv("STANDIN_DEVICES");
	int count = 0;
	char *end;
	for (const char *p = list != NULL ? list : "0101"; *p && count < MAX_DEVICES; p = *end == ',' ? end + 1 : end)
	{
		long pid = strtol(p, &end, 16);
		if (end == p) break;
		standin *d = &devices[count];
		d->pid = (int)pid;
		d->serialNumber = 0x00510001 + count++;
		snprintf(d->serial, sizeof d->serial, "%08X", d->serialNumber);
		snprintf(d->path, sizeof d->path, "\\\\?\\usb#vid_354f&pid_%04x#%08X#{a5dcbf10-6530-11d2-901f-00c04fb951ed}", d->pid, d->serialNumber);
	}
	return count;
}

standin *standin_get(int index) { return &devices[index]; }
const char *standin_path(standin *d) { return d->path; }
const char *standin_serial(standin *d) { return d->serial; }
int standin_pid(standin *d) { return d->pid; }

static int64_t now_us(void)
{
	static int64_t start = -1;
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	int64_t now = (int64_t)t.tv_sec * 1000000 + t.tv_nsec / 1000;
	if (start < 0) start = now;
	return now - start;
}

static float wavelength(int i) { return coefficients[0] + (coefficients[1] + (coefficients[2] + coefficients[3] * i) * i) * i; }
static float dark(int i) { return DARK_LEVEL + 25.0f * sinf(0.37f * i); }

/* the lamp in counts per ms of exposure: a broad continuum with four lines */
static float lamp(float nm)
{
	static const float lines[] = { 436.0f, 546.0f, 611.0f, 760.0f };
	float x = (nm - 600.0f) / 150.0f, v = 1000.0f * expf(-0.5f * x * x);
	for (int k = 0; k < 4; k++)
	{
		x = (nm - lines[k]) / 1.5f;
		v += 1200.0f * expf(-0.5f * x * x);
	}
	return v;
}

static float raw(int i, const taken *t)
{
	float v = dark(i) + (1 + t->gain) * lamp(wavelength(i)) * t->exposure * 1e-3f;
	return v < FULL_SCALE ? v : FULL_SCALE;
}

static void power_on(standin *d)
{
	for (int i = 0; i < SETTINGS; i++) d->settings[i] = defaults[i].value;
	d->state = IDLE;
	d->acquiring = d->count = d->streaming = 0;
	d->clockBase = -1;
	d->replyLength = -1;
}

static void fill_header(standin *d, const taken *t, header *h, const char *name, const char *unit)
{
	memset(h, 0, sizeof *h);
	h->exposureTime = t->exposure;
	h->averaging = t->averaging;
	if (d->clockBase < 0)
		h->time = (uint32_t)(t->done / 1000);  /* clock never set: the ms tick */
	else
	{
		int64_t c = d->clockBase + (t->done - d->clockSetAt) / 100;
		h->date = (uint32_t)(c / DAY);
		h->time = (uint32_t)(c % DAY);
	}
	h->sensorTemperature = TEMPERATURE;
	h->pixelCount = PIXELS;
	h->exposureSettings = t->dropped ? 0x8000 : 0;
	strcpy(h->name, name);
	strcpy(h->name + strlen(name) + 1, unit);
	for (int i = 0; i < 12; i++) h->darkAvg += dark(i) / 12;  /* the first 12 pixels are dark pixels */
	for (int i = 0; i < 12; i++) h->readoutNoise += (dark(i) - h->darkAvg) * (dark(i) - h->darkAvg) / 12;
	h->readoutNoise = sqrtf(h->readoutNoise);
}

/* takes the spectrum in the intensity unit, with the dark spectrum subtracted or not */
static int process(standin *d, const taken *t, int unit, int subtract, const char *name, header *h, float *v)
{
	slot *darkSlot = &d->slots[DARK], *reference = &d->slots[REFERENCE];
	if (subtract && !darkSlot->used) return DARK_MISSING;
	if (unit >= TRANSMITTANCE && unit <= ABSORBANCE && !reference->used) return REFERENCE_MISSING;
	if (unit == CALIBRATED && !d->slots[SENSITIVITY].used) return SENSITIVITY_MISSING;
	fill_header(d, t, h, name, unitNames[unit]);
	float max = 0;
	for (int i = 0; i < PIXELS; i++)
	{
		float x = raw(i, t);
		if (x > max) max = x;
		if (subtract) x -= darkSlot->values[i];
		if (unit == COUNTS_PER_MS) x /= t->exposure * 1e-3f;
		if (unit >= TRANSMITTANCE && unit <= ABSORBANCE) x = reference->values[i] != 0 ? x / reference->values[i] : 0;
		if (unit == REFLECTANCE && d->slots[REFLECTION_STANDARD].used) x *= d->slots[REFLECTION_STANDARD].values[i];
		if (unit == ABSORBANCE) x = -log10f(x > 1e-6f ? x : 1e-6f);
		if (unit == CALIBRATED) x *= d->slots[SENSITIVITY].values[i];
		v[i] = x;
	}
	h->loadLevel = max / FULL_SCALE;
	h->appliedProcessing = unit | (subtract ? 0x10 : 0);
	return 0;
}

/* spectra done since the last look go into memory; when it is full the oldest is dropped, the
   next one kept is marked, and the run takes one spectrum more in its place */
static void advance(standin *d)
{
	int64_t now = now_us();
	while (d->acquiring && d->next <= now)
	{
		if (d->count == QUEUE_SIZE)
		{
			d->first = (d->first + 1) % QUEUE_SIZE;
			d->count--;
			d->queue[d->first].dropped = 1;
			if (d->left > 0) d->left++;
		}
		taken *t = &d->queue[(d->first + d->count++) % QUEUE_SIZE];
		*t = d->run;
		t->done = d->next;
		d->next += d->period;
		if (d->left > 0 && --d->left == 0) d->acquiring = 0;
	}
}

/* auto exposure: the exposure time that fills the highest pixel to three quarters, averaged as
   often as fits in the auto exposure time */
static void auto_exposure(standin *d)
{
	float peak = 0;
	for (int i = 0; i < PIXELS; i++)
		if (lamp(wavelength(i)) > peak) peak = lamp(wavelength(i));
	int64_t t = (int64_t)((0.75f * FULL_SCALE - DARK_LEVEL) / (peak * (1 + d->settings[SENSOR_GAIN]) * 1e-3f));
	if (t > d->settings[AUTO_EXPOSURE_TIME]) t = d->settings[AUTO_EXPOSURE_TIME];
	if (t < defaults[EXPOSURE].min) t = defaults[EXPOSURE].min;
	d->settings[EXPOSURE] = (int32_t)t;
	t = d->settings[AUTO_EXPOSURE_TIME] / t;
	d->settings[AVERAGING] = t < 1 ? 1 : t > defaults[AVERAGING].max ? defaults[AVERAGING].max : (int32_t)t;
}

static int start(standin *d, int32_t n)
{
	if (n == 0 || n < -1) return INVALID_PARAMETER;
	if (d->settings[AUTO_EXPOSURE]) auto_exposure(d);
	taken run = { d->settings[EXPOSURE], d->settings[AVERAGING], d->settings[SENSOR_GAIN], 0, 0 };
	d->run = run;
	d->period = (int64_t)run.exposure * run.averaging;
	d->next = now_us() + d->period;
	d->left = n;
	d->acquiring = 1;
	d->count = 0;
	d->state = IDLE;
	return 0;
}

/* the oldest spectrum in memory, in the data output format, as a reply from out on */
static int take_spectrum(standin *d, uint8_t *out, int *n)
{
	if (d->count == 0) return NOT_ALLOWED;
	taken t = d->queue[d->first];
	d->first = (d->first + 1) % QUEUE_SIZE;
	d->count--;
	header h;
	float v[PIXELS];
	int error = process(d, &t, d->settings[INTENSITY_UNIT], d->settings[SUBTRACT_DARK], "Spectrum", &h, v);
	if (error) return error;
	int format = d->settings[DATA_FORMAT], step = format == 2 ? 2 : 1;
	h.dataFormat = (uint8_t)format;
	memcpy(out, &h, sizeof h);
	if (format == 0)
	{
		memcpy(out + 64, v, sizeof v);
		*n = 64 + sizeof v;
		return 0;
	}
	/* 16-bit values with a float offset and coefficient; format 2 sends one per pixel pair */
	float lo = v[0], hi = v[0];
	for (int i = 1; i < PIXELS; i++)
	{
		if (v[i] < lo) lo = v[i];
		if (v[i] > hi) hi = v[i];
	}
	float coef = hi > lo ? (hi - lo) / 65535.0f : 1.0f;
	memcpy(out + 64, &lo, 4);
	memcpy(out + 68, &coef, 4);
	for (*n = 72; *n < 72 + 2 * PIXELS / step; *n += 2)
	{
		int i = (*n - 72) / 2 * step;
		uint16_t u = (uint16_t)lrintf(((step == 2 ? (v[i] + v[i + 1]) / 2 : v[i]) - lo) / coef);
		memcpy(out + *n, &u, 2);
	}
	return 0;
}

static void send_reply(standin *d, int status, int n)
{
	memcpy(d->reply, &status, 4);
	d->replyLength = 4 + (status ? 0 : n);
}

static int put(uint8_t *out, const void *value, int size)
{
	memcpy(out, value, size);
	return size;
}

static int status_word(standin *d) { return (d->acquiring ? TAKING_SPECTRUM : d->state) | d->count << 8; }

static int setting(standin *d, uint32_t cmd, const uint8_t *msg, int length, uint8_t *out, int *n)
{
	int id = cmd & 0xFF, op = (cmd >> 8) & 0x0F;
	if (id >= SETTINGS || !defaults[id].known || op > 3 || (id == SENSOR_GAIN && d->firmware < VERSION(4, 2, 7, 0)))
		return UNKNOWN_COMMAND;
	int32_t v = op == 0 ? d->settings[id] : op == 2 ? defaults[id].min : defaults[id].max;
	if (op != 1)
	{
		*n = put(out, &v, 4);
		return 0;
	}
	if (length < 8) return INVALID_PARAMETER;
	memcpy(&v, msg + 4, 4);
	if (v < defaults[id].min || v > defaults[id].max) return INVALID_PARAMETER;
	d->settings[id] = v;
	return 0;
}

/* calibration slots: get 0x4006 + slot, set 0x4106 + slot; before firmware 4.2.7 there is no
   high-gain offset and no PRNU slot, so slot 1 there is slot 3 here */
static int calibration(standin *d, uint32_t cmd, const uint8_t *msg, int length, uint8_t *out, int *n)
{
	int index = (int)(cmd & 0xFF) - 6;
	if (d->firmware < VERSION(4, 2, 7, 0) && index > 0) index += 2;
	if (d->firmware < VERSION(4, 1, 3, 0) || index >= SLOTS || (index == SLOTS - 1 && d->firmware < VERSION(4, 3, 1, 2)))
		return UNKNOWN_COMMAND;
	slot *s = &d->slots[index];
	if ((cmd & 0x0100) == 0)
	{
		if (s->used) *n = put(out, &s->head, sizeof s->head) + put(out + sizeof s->head, s->values, sizeof s->values);
		return 0;
	}
	if (index <= FACTORY_SENSITIVITY) return INVALID_PASSCODE;  /* factory slots: the stand-in knows no passcode */
	if (length == 4)
	{
		s->used = 0;
		return 0;
	}
	header h;
	if (length != 4 + (int)(sizeof h + sizeof s->values)) return INVALID_PARAMETER;
	memcpy(&h, msg + 4, sizeof h);
	if (h.pixelCount != PIXELS || h.dataFormat != 0 || h.versionNumber != 0) return INVALID_PARAMETER;
	s->head = h;
	memcpy(s->values, msg + 4 + sizeof h, sizeof s->values);
	s->used = 1;
	return 0;
}

static int take_calibration(standin *d, int index)
{
	taken t = { d->settings[EXPOSURE], d->settings[AVERAGING], d->settings[SENSOR_GAIN], now_us(), 0 };
	slot *s = &d->slots[index];
	int error = process(d, &t, COUNTS, index == REFERENCE && d->settings[SUBTRACT_DARK],
		index == DARK ? "Dark" : "Reference", &s->head, s->values);
	s->used = s->used || !error;
	return error;
}

void standin_connect(standin *d)
{
	unsigned v[4] = { 4, 3, 2, 0 };
	const char *firmware = getenv("STANDIN_FIRMWARE");
	if (firmware != NULL) sscanf(firmware, "%u.%u.%u.%u", &v[0], &v[1], &v[2], &v[3]);
	if (d->ready && d->firmware == VERSION(v[0], v[1], v[2], v[3])) return;
	d->firmware = VERSION(v[0], v[1], v[2], v[3]);  /* another firmware starts as after power-on */
	power_on(d);
	if (d->ready) return;
	d->ready = 1;
	/* factory memory: the offset and dark spectra, and a sensitivity calibration */
	taken t = { defaults[EXPOSURE].value, 1, 0, 0, 0 };
	int factory[3] = { OFFSET_LOW_GAIN, FACTORY_DARK, FACTORY_SENSITIVITY };
	for (int k = 0; k < 3; k++)
	{
		slot *s = &d->slots[factory[k]];
		fill_header(d, &t, &s->head, k < 2 ? "Dark" : "Sensitivity", unitNames[k < 2 ? COUNTS : CALIBRATED]);
		for (int i = 0; i < PIXELS; i++)
			s->values[i] = k < 2 ? dark(i) : 1e-3f / (0.2f + expf(-0.5f * powf((wavelength(i) - 550.0f) / 250.0f, 2)));
		s->used = 1;
	}
}

void standin_request(standin *d, const uint8_t *msg, int length)
{
	uint32_t cmd = 0xFFFFFFFF;
	int32_t arg[2] = { 0, 0 };
	if (length >= 4) memcpy(&cmd, msg, 4);
	memcpy(arg, msg + 4, length >= 12 ? 8 : length >= 8 ? 4 : 0);
	advance(d);
	d->streaming = 0;
	uint8_t *out = d->reply + 4;
	int n = 0, status = 0;
	switch (cmd)
	{
	case 0x0000:  /* reset: wakes up */
		d->acquiring = d->count = 0;
		d->state = IDLE;
		break;
	case 0x0001:  /* standby */
		d->acquiring = 0;
		d->state = SLEEP_MODE;
		break;
	case 0x0002:  /* restart, and 0x00FF: bootloader; the device drops off the bus and comes back */
	case 0x00FF:
		power_on(d);
		break;
	case 0x0004: status = length < 8 ? INVALID_PARAMETER : start(d, arg[0]); break;
	case 0x0005: d->acquiring = 0; break;
	case 0x0006: status = take_calibration(d, DARK); break;
	case 0x0007: status = take_calibration(d, REFERENCE); break;
	case 0x0008:  /* restore the factory dark spectrum, 0x0009: sensitivity calibration */
	case 0x0009:
		if (!d->slots[cmd == 0x0008 ? FACTORY_DARK : FACTORY_SENSITIVITY].used) status = MEMORY_EMPTY;
		else d->slots[cmd == 0x0008 ? DARK : SENSITIVITY] = d->slots[cmd == 0x0008 ? FACTORY_DARK : FACTORY_SENSITIVITY];
		break;
	case 0x000A:  /* all available spectra: the status, then one spectrum per read */
		n = put(out, &(int){ status_word(d) }, 4);
		d->streaming = d->count;
		break;
	case 0x2000: n = put(out, &(int){ 0x354F0000 | d->pid }, 4); break;
	case 0x2001: n = put(out, &d->serialNumber, 4); break;
	case 0x2002: n = put(out, standin_manufacturer, sizeof standin_manufacturer); break;
	case 0x2003: n = put(out, standin_product, sizeof standin_product); break;
	case 0x2004: n = put(out, &(uint32_t){ VERSION(1, 0, 0, 0) }, 4); break;
	case 0x2005: n = put(out, &d->firmware, 4); break;
	case 0x2007: n = put(out, &(int){ PIXELS }, 4); break;
	case 0x2014: n = put(out, &(int){ USER_DATA_MAX }, 4); break;
	case 0x201C: case 0x201D: case 0x201E: case 0x201F: n = put(out, &coefficients[cmd - 0x201C], 4); break;
	case 0x3000: n = put(out, &(int){ status_word(d) }, 4); break;
	case 0x3001: n = put(out, &(float){ TEMPERATURE }, 4); break;
	case 0x3003: n = put(out, &(int32_t){ (int32_t)(now_us() / 1000) }, 4); break;
	case 0x3008: n = put(out, &(float){ SUPPLY_VOLTAGE }, 4); break;
	case 0x4000: status = take_spectrum(d, out, &n); break;
	case 0x4003: n = put(out, d->userData, d->userDataLength); break;
	case 0x4103:
		if (length - 4 > USER_DATA_MAX) status = INVALID_PARAMETER;
		else d->userDataLength = put(d->userData, msg + 4, length - 4);
		break;
	case 0x4105:  /* device clock: 0.1 ms since midnight, days since 1970 */
		if (length < 12 || arg[0] < 0 || arg[0] >= DAY || arg[1] < 0) status = INVALID_PARAMETER;
		else d->clockBase = arg[1] * DAY + arg[0], d->clockSetAt = now_us();
		break;
	default:
		if ((cmd & 0xF000) == 0x1000) status = setting(d, cmd, msg, length, out, &n);
		else if ((cmd & 0xFEFF) >= 0x4006 && (cmd & 0xFEFF) <= 0x400F && cmd <= 0xFFFF) status = calibration(d, cmd, msg, length, out, &n);
		else status = UNKNOWN_COMMAND;
	}
	send_reply(d, status, n);
}

int standin_reply(standin *d, uint8_t *buffer, int size)
{
	if (d->replyLength < 0 && d->streaming > 0)
	{
		int n = 0, status = take_spectrum(d, d->reply + 4, &n);
		d->streaming--;
		send_reply(d, status, n);
	}
	int n = d->replyLength < size ? d->replyLength : size;
	if (n >= 0) memcpy(buffer, d->reply, n);
	d->replyLength = -1;
	return n;
}
