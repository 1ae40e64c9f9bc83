/* Stand-in of the Windows kernel32 calls that TorleTor makes, for Mono on Linux (built as libkernel32.so; TorleTor.dll.config
   maps "kernel32.dll" to it). GlobalAlloc/Lock/Unlock/Free hand out plain heap memory. SetLocalTime never sets this
   machine's clock: it records the time as an offset, which GetLocalTime adds to the machine's time. */
#include <stdlib.h>
#include <time.h>

typedef struct { unsigned short Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds; } SYSTEMTIME;

static time_t offset;

void *GlobalAlloc(int flags, int bytes)
{
	return (flags & 0x40) ? calloc(1, bytes) : malloc(bytes);
}

void *GlobalLock(void *memory)
{
	return memory;
}

int GlobalUnlock(void *memory)
{
	return 0;
}

void *GlobalFree(void *memory)
{
	free(memory);
	return NULL;
}

int SetLocalTime(const SYSTEMTIME *value)
{
	struct tm t = { .tm_sec = value->Second, .tm_min = value->Minute, .tm_hour = value->Hour, .tm_mday = value->Day,
	                .tm_mon = value->Month - 1, .tm_year = value->Year - 1900, .tm_isdst = -1 };
	time_t set = mktime(&t);
	if (set == (time_t)-1)
		return 0;
	offset = set - time(NULL);
	return 1;
}

void GetLocalTime(SYSTEMTIME *value)
{
	time_t now = time(NULL) + offset;
	struct tm t;
	localtime_r(&now, &t);
	*value = (SYSTEMTIME){ t.tm_year + 1900, t.tm_mon + 1, t.tm_wday, t.tm_mday, t.tm_hour, t.tm_min, t.tm_sec, 0 };
}
