/* Stand-in for EPComDll.dll, the printer maker's Windows port library for a USB printer,
 * which cannot be had off Windows. It plays one USB printer:
 *   EPCOM_DEVICE_ID  the printer's IEEE 1284 device ID; unset, no printer is connected.
 *   EPCOM_OUTPUT     the file that receives every byte written to the printer. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static int printer;

int EPGetEPLPrnHandle(int iPort, void **hPrn)
{
	if (getenv("EPCOM_DEVICE_ID") == NULL)
		return -1;
	*hPrn = &printer;
	return 0;
}

int EPGetDeviceID(void *hPrn, char *devID)
{
	const char *id = getenv("EPCOM_DEVICE_ID");
	if (hPrn != &printer || id == NULL)
		return -1;
	strncpy(devID, id, 255);
	devID[255] = '\0';
	return 0;
}

int EPWriteComm(void *hPrn, const unsigned char *data, int dwDataLength)
{
	const char *path = getenv("EPCOM_OUTPUT");
	FILE *f;
	size_t written;
	if (hPrn != &printer || path == NULL || (f = fopen(path, "ab")) == NULL)
		return -1;
	written = fwrite(data, 1, (size_t)dwDataLength, f);
	return (fclose(f) == 0 && written == (size_t)dwDataLength) ? 0 : -1;
}
