/*
 * Stand-in for Windows' SetupAPI, kernel32 and WinUSB: exactly the functions that
 * DeviceClasses.WinUsbInterface calls, for Linux under Mono. They reach the stand-in
 * spectrometers of spectrometer.c instead of USB devices. A failing call returns FALSE (or
 * INVALID_HANDLE_VALUE) and leaves the Win32 error code in errno, where Mono's
 * Marshal.GetLastWin32Error finds it.
 */
#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "standin.h"

typedef int32_t BOOL;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID interfaceClassGuid; uint32_t flags; uintptr_t reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t cbSize; uint16_t devicePath[1]; } SP_DEVICE_INTERFACE_DETAIL_DATA_W;
typedef struct { uint8_t bLength, bDescriptorType, bInterfaceNumber, bAlternateSetting, bNumEndpoints,
	bInterfaceClass, bInterfaceSubClass, bInterfaceProtocol, iInterface; } USB_INTERFACE_DESCRIPTOR;
typedef struct { int32_t pipeType; uint8_t pipeId; uint16_t maximumPacketSize; uint8_t interval; } WINUSB_PIPE_INFORMATION;

#define INVALID_HANDLE_VALUE ((void *)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_SEM_TIMEOUT 121
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define DIGCF_DEVICEINTERFACE 0x10
#define PIPE_OUT 0x01
#define PIPE_IN 0x81

/* GUID_DEVINTERFACE_USB_DEVICE: every attached stand-in offers this interface */
static const GUID usbDeviceInterface = { 0xA5DCBF10, 0x6530, 0x11D2, { 0x90, 0x1F, 0x00, 0xC0, 0x4F, 0xB9, 0x51, 0xED } };

enum { DEVINFO_MAGIC = 0x44494E46, FILE_MAGIC = 0x46494C45, USB_MAGIC = 0x57555342 };
typedef struct { uint32_t magic; int count; standin *devices[16]; } devinfo;
typedef struct { uint32_t magic; standin *device; } file;
typedef struct { uint32_t magic; file *file; } usb;

static BOOL fail(int error)
{
	errno = error;
	return 0;
}

void *SetupDiGetClassDevsW(const GUID *classGuid, const uint16_t *enumerator, void *hwndParent, uint32_t flags)
{
	if (classGuid == NULL || !(flags & DIGCF_DEVICEINTERFACE)) { fail(ERROR_INVALID_PARAMETER); return INVALID_HANDLE_VALUE; }
	devinfo *set = calloc(1, sizeof(devinfo));
	set->magic = DEVINFO_MAGIC;
	int count = standin_count();
	if (memcmp(classGuid, &usbDeviceInterface, sizeof(GUID)) == 0)
		for (int i = 0; i < count && i < 16; i++)
			set->devices[set->count++] = standin_get(i);
	return set;
}

static devinfo *get_devinfo(void *handle)
{
	devinfo *set = handle;
	return (set != NULL && set != INVALID_HANDLE_VALUE && set->magic == DEVINFO_MAGIC) ? set : NULL;
}

BOOL SetupDiEnumDeviceInterfaces(void *deviceInfoSet, void *deviceInfoData, const GUID *interfaceClassGuid,
	uint32_t memberIndex, SP_DEVICE_INTERFACE_DATA *data)
{
	devinfo *set = get_devinfo(deviceInfoSet);
	if (set == NULL) return fail(ERROR_INVALID_HANDLE);
	if (data == NULL || data->cbSize != sizeof(SP_DEVICE_INTERFACE_DATA)) return fail(ERROR_INVALID_PARAMETER);
	if (memberIndex >= (uint32_t)set->count) return fail(ERROR_NO_MORE_ITEMS);
	data->interfaceClassGuid = usbDeviceInterface;
	data->flags = 1;  /* SPINT_ACTIVE */
	data->reserved = memberIndex;
	return 1;
}

BOOL SetupDiGetDeviceInterfaceDetailW(void *deviceInfoSet, SP_DEVICE_INTERFACE_DATA *data,
	SP_DEVICE_INTERFACE_DETAIL_DATA_W *detail, uint32_t detailSize, uint32_t *requiredSize, void *deviceInfoData)
{
	devinfo *set = get_devinfo(deviceInfoSet);
	if (set == NULL) return fail(ERROR_INVALID_HANDLE);
	if (data == NULL || data->reserved >= (uintptr_t)set->count) return fail(ERROR_INVALID_PARAMETER);
	const char *path = standin_path(set->devices[data->reserved]);
	uint32_t size = sizeof(uint32_t) + 2 * (strlen(path) + 1);
	if (requiredSize != NULL) *requiredSize = size;
	if (detail == NULL || detailSize < size) return fail(ERROR_INSUFFICIENT_BUFFER);
	if (detail->cbSize != sizeof(SP_DEVICE_INTERFACE_DETAIL_DATA_W)) return fail(ERROR_INVALID_USER_BUFFER);
	for (size_t i = 0; i <= strlen(path); i++)
		detail->devicePath[i] = (uint8_t)path[i];
	return 1;
}

BOOL SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
	devinfo *set = get_devinfo(deviceInfoSet);
	if (set == NULL) return fail(ERROR_INVALID_HANDLE);
	set->magic = 0;
	free(set);
	return 1;
}

void *CreateFileW(const uint16_t *fileName, uint32_t access, uint32_t shareMode, void *security,
	uint32_t creation, uint32_t flags, void *templateFile)
{
	char path[256];
	int n = 0;
	for (; fileName != NULL && fileName[n] != 0 && n < 255; n++)
		path[n] = fileName[n] < 128 ? (char)fileName[n] : '?';
	path[n] = 0;
	int count = standin_count();
	for (int i = 0; i < count; i++)
		if (strcasecmp(path, standin_path(standin_get(i))) == 0)
		{
			file *f = malloc(sizeof(file));
			f->magic = FILE_MAGIC;
			f->device = standin_get(i);
			standin_connect(f->device);
			return f;
		}
	fail(ERROR_FILE_NOT_FOUND);
	return INVALID_HANDLE_VALUE;
}

BOOL CloseHandle(void *handle)
{
	file *f = handle;
	if (f == NULL || f == INVALID_HANDLE_VALUE || f->magic != FILE_MAGIC) return fail(ERROR_INVALID_HANDLE);
	f->magic = 0;
	free(f);
	return 1;
}

BOOL WinUsb_Initialize(void *deviceHandle, void **interfaceHandle)
{
	file *f = deviceHandle;
	if (f == NULL || f == INVALID_HANDLE_VALUE || f->magic != FILE_MAGIC) return fail(ERROR_INVALID_HANDLE);
	usb *u = malloc(sizeof(usb));
	u->magic = USB_MAGIC;
	u->file = f;
	*interfaceHandle = u;
	return 1;
}

static standin *get_device(void *interfaceHandle)
{
	usb *u = interfaceHandle;
	if (u == NULL || u->magic != USB_MAGIC || u->file->magic != FILE_MAGIC) return NULL;
	return u->file->device;
}

BOOL WinUsb_Free(void *interfaceHandle)
{
	usb *u = interfaceHandle;
	if (u == NULL || u->magic != USB_MAGIC) return fail(ERROR_INVALID_HANDLE);
	u->magic = 0;
	free(u);
	return 1;
}

BOOL WinUsb_GetDescriptor(void *interfaceHandle, uint8_t descriptorType, uint8_t index, uint16_t languageId,
	uint8_t *buffer, uint32_t bufferLength, uint32_t *lengthTransferred)
{
	standin *d = get_device(interfaceHandle);
	if (d == NULL) return fail(ERROR_INVALID_HANDLE);
	uint8_t desc[128] = { 0 };
	int size;
	if (descriptorType == 1 && index == 0)
	{
		/* device descriptor: USB 2.0, vendor class, vendor 354f; strings 1, 2 and 3 */
		const uint8_t device[18] = { 18, 1, 0x00, 0x02, 0xFF, 0, 0, 64, 0x4F, 0x35,
			(uint8_t)standin_pid(d), (uint8_t)(standin_pid(d) >> 8), 0x00, 0x01, 1, 2, 3, 1 };
		memcpy(desc, device, size = 18);
	}
	else if (descriptorType == 3 && index == 0)
	{
		const uint8_t languages[4] = { 4, 3, 0x09, 0x04 };  /* English (United States) */
		memcpy(desc, languages, size = 4);
	}
	else if (descriptorType == 3 && index <= 3)
	{
		const char *text = index == 1 ? standin_manufacturer : index == 2 ? standin_product : standin_serial(d);
		size = 2;
		for (; *text && size < (int)sizeof(desc) - 1; text++, size += 2)
			desc[size] = (uint8_t)*text;
		desc[0] = (uint8_t)size;
		desc[1] = 3;
	}
	else
		return fail(ERROR_GEN_FAILURE);  /* the device stalls the request */
	size = (uint32_t)size < bufferLength ? size : (int)bufferLength;
	memcpy(buffer, desc, size);
	*lengthTransferred = size;
	return 1;
}

BOOL WinUsb_QueryInterfaceSettings(void *interfaceHandle, uint8_t alternateInterfaceNumber, USB_INTERFACE_DESCRIPTOR *descriptor)
{
	if (get_device(interfaceHandle) == NULL) return fail(ERROR_INVALID_HANDLE);
	if (alternateInterfaceNumber != 0) return fail(ERROR_NO_MORE_ITEMS);
	const USB_INTERFACE_DESCRIPTOR settings = { 9, 4, 0, 0, 2, 0xFF, 0, 0, 0 };
	*descriptor = settings;
	return 1;
}

BOOL WinUsb_QueryPipe(void *interfaceHandle, uint8_t alternateInterfaceNumber, uint8_t pipeIndex, WINUSB_PIPE_INFORMATION *pipe)
{
	if (get_device(interfaceHandle) == NULL) return fail(ERROR_INVALID_HANDLE);
	if (alternateInterfaceNumber != 0 || pipeIndex > 1) return fail(ERROR_NO_MORE_ITEMS);
	pipe->pipeType = 2;  /* UsbdPipeTypeBulk */
	pipe->pipeId = pipeIndex == 0 ? PIPE_OUT : PIPE_IN;
	pipe->maximumPacketSize = 512;
	pipe->interval = 0;
	return 1;
}

BOOL WinUsb_WritePipe(void *interfaceHandle, uint8_t pipeId, const uint8_t *buffer, uint32_t bufferLength,
	uint32_t *lengthTransferred, void *overlapped)
{
	standin *d = get_device(interfaceHandle);
	if (d == NULL) return fail(ERROR_INVALID_HANDLE);
	if (pipeId != PIPE_OUT) return fail(ERROR_INVALID_PARAMETER);
	standin_request(d, buffer, (int)bufferLength);
	*lengthTransferred = bufferLength;
	return 1;
}

BOOL WinUsb_ReadPipe(void *interfaceHandle, uint8_t pipeId, uint8_t *buffer, uint32_t bufferLength,
	uint32_t *lengthTransferred, void *overlapped)
{
	standin *d = get_device(interfaceHandle);
	if (d == NULL) return fail(ERROR_INVALID_HANDLE);
	if (pipeId != PIPE_IN) return fail(ERROR_INVALID_PARAMETER);
	int n = standin_reply(d, buffer, (int)bufferLength);
	if (n < 0) return fail(ERROR_SEM_TIMEOUT);  /* nothing to send: the transfer times out */
	*lengthTransferred = (uint32_t)n;
	return 1;
}
