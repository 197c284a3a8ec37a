/*
 * Stand-in for SiUSBXp.dll, the USBXpress driver library through which 008 SoundSign
 * (SolvoZoSoundSign/src/SiUSBXP.cs) reaches its CR203 sound-level logger. It exports the
 * seven SI_* calls that file imports, with its 32-bit handles and status codes, and emulates one
 * logger speaking the protocol written at the top of SolvoZoSoundSign/src/CR203.cs.
 * The logger is plugged in while the file SIUSBXP_LOGGER_FILE names exists. The file is the
 * logger's memory: the configuration record, then the stored levels (float32).
 * Build: cc -shared -fPIC -o stubs/SiUSBXp/bin/SiUSBXp.dll.so stubs/SiUSBXp/SiUSBXp.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum { SI_SUCCESS = 0, SI_INVALID_HANDLE = 1, SI_WRITE_ERROR = 4, SI_DEVICE_NOT_FOUND = 255 };
enum { SI_RX_READY = 2, HANDLE = 1 };
enum { NORMAL, DELAY_START, STOPPED };

#pragma pack(push, 1)
struct record
{
	uint8_t state, unread;
	uint16_t rate;
	int32_t offset;
	int64_t start;
	float trigger;
	char serial[16], name[32], location[64], notes[256];
};
#pragma pack(pop)

static int opened;
static unsigned char *reply;
static uint32_t replyLength, replyRead;

static FILE *logger(const char *mode)
{
	const char *path = getenv("SIUSBXP_LOGGER_FILE");
	return path ? fopen(path, mode) : NULL;
}

/* Opens the logger's memory and reads its record; NULL when the logger is not plugged in. */
static FILE *load(struct record *r)
{
	FILE *f = logger("r+b");
	if (f && fread(r, sizeof *r, 1, f) != 1)
	{
		fclose(f);
		f = NULL;
	}
	return f;
}

static void queue(const void *data, uint32_t length)
{
	if (replyRead == replyLength)
		replyRead = replyLength = 0;
	reply = realloc(reply, replyLength + length);
	memcpy(reply + replyLength, data, length);
	replyLength += length;
}

uint32_t SI_GetNumDevices(uint32_t *numDevices)
{
	struct record r;
	FILE *f = load(&r);
	*numDevices = f != NULL;
	if (f)
		fclose(f);
	return SI_SUCCESS;
}

uint32_t SI_GetProductString(uint32_t devId, void *devString, uint32_t flags)
{
	struct record r;
	FILE *f = devId == 0 ? load(&r) : NULL;
	if (!f)
		return SI_DEVICE_NOT_FOUND;
	fclose(f);
	/* the description, which SiUSBXP.cs asks for (flags 1) */
	strcpy(devString, "CR203 logger");
	return SI_SUCCESS;
}

uint32_t SI_Open(uint32_t devId, uint32_t *handle)
{
	uint32_t count;
	SI_GetNumDevices(&count);
	if (devId >= count)
		return SI_DEVICE_NOT_FOUND;
	opened = 1;
	replyRead = replyLength = 0;
	*handle = HANDLE;
	return SI_SUCCESS;
}

uint32_t SI_Close(uint32_t handle)
{
	if (!opened || handle != HANDLE)
		return SI_INVALID_HANDLE;
	opened = 0;
	return SI_SUCCESS;
}

uint32_t SI_CheckRXQueue(uint32_t handle, uint32_t *bytesInQueue, uint32_t *queueStatus)
{
	if (!opened || handle != HANDLE)
		return SI_INVALID_HANDLE;
	*bytesInQueue = replyLength - replyRead;
	*queueStatus = *bytesInQueue ? SI_RX_READY : 0;
	return SI_SUCCESS;
}

uint32_t SI_Read(uint32_t handle, void *buffer, uint32_t bytesToRead, uint32_t *bytesRead, int32_t overlapped)
{
	if (!opened || handle != HANDLE)
		return SI_INVALID_HANDLE;
	*bytesRead = replyLength - replyRead < bytesToRead ? replyLength - replyRead : bytesToRead;
	memcpy(buffer, reply + replyRead, *bytesRead);
	replyRead += *bytesRead;
	return SI_SUCCESS;
}

/* Takes one whole request and queues its reply. */
uint32_t SI_Write(uint32_t handle, void *buffer, uint32_t bytesToWrite, uint32_t *bytesWritten, int32_t overlapped)
{
	const unsigned char *request = buffer;
	struct record r, w;
	FILE *f;
	if (!opened || handle != HANDLE)
		return SI_INVALID_HANDLE;
	if (!(f = load(&r)))
		return SI_WRITE_ERROR;
	*bytesWritten = bytesToWrite;
	if (r.state == DELAY_START && time(NULL) >= r.start)
		r.state = NORMAL;
	if (bytesToWrite == 1 && request[0] == 'C')
	{
		queue("C", 1);
		queue(&r, sizeof r);
	}
	else if (bytesToWrite == 1 + sizeof w && request[0] == 'W')
	{
		memcpy(&w, request + 1, sizeof w);
		memcpy(w.serial, r.serial, sizeof w.serial);
		w.unread = r.unread;
		if (r.state == STOPPED && w.state != STOPPED)
		{
			/* a new recording: the stored levels go */
			fclose(f);
			if (!(f = logger("wb")))
				return SI_WRITE_ERROR;
			w.unread = 0;
		}
		r = w;
		queue("W", 1);
	}
	else if (bytesToWrite == 1 && request[0] == 'D')
	{
		long size;
		uint32_t count;
		float *levels;
		fseek(f, 0, SEEK_END);
		size = ftell(f) - (long)sizeof r;
		count = (uint32_t)(size / sizeof *levels);
		levels = malloc(size + 1);
		fseek(f, sizeof r, SEEK_SET);
		count = (uint32_t)fread(levels, sizeof *levels, count, f);
		queue("D", 1);
		queue(&count, sizeof count);
		queue(levels, count * sizeof *levels);
		free(levels);
		r.unread = 0;
	}
	fseek(f, 0, SEEK_SET);
	fwrite(&r, sizeof r, 1, f);
	fclose(f);
	return SI_SUCCESS;
}
