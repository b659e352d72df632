/*
 * Stand-in for the USB spectrometer: declarations shared by winapi.c (the replacement of the
 * Windows SetupAPI, kernel32 and WinUSB functions) and spectrometer.c (the device behind them).
 */
#include <stdint.h>

typedef struct standin standin;

extern const char standin_manufacturer[], standin_product[];

int standin_count(void);            /* devices attached now, as STANDIN_DEVICES lists them */
standin *standin_get(int index);
const char *standin_path(standin *d);  /* \\?\usb#vid_354f&pid_....#serial#{guid} */
const char *standin_serial(standin *d);
int standin_pid(standin *d);
void standin_connect(standin *d);   /* a handle was opened: firmware as STANDIN_FIRMWARE says */
void standin_request(standin *d, const uint8_t *msg, int length);  /* one transfer on the OUT pipe */
int standin_reply(standin *d, uint8_t *buffer, int size);  /* next transfer on the IN pipe, -1: none */
