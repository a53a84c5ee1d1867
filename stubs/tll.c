/* Stand-in for the maker's native tool licensing library (libtll.so), which can't be had here.
   It exports the five calls that src/NativeMethods.cs declares and reads this machine's real numbers:
   type 1 /etc/machine-id, type 2 the address of the first network interface other than lo,
   in name order, type 3 the host name. */
#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* The codes of ToolLicensingLibrary.ErrorCode. */
enum { UnknownFailure, FulfillmentNotFound, FileOpenError, FileReadError, FileWriteError,
	ResourceAllocationError, SegmentNotInitialized, InvalidFile };
static const char *names[] = { "UnknownFailure", "FulfillmentNotFound", "FileOpenError", "FileReadError",
	"FileWriteError", "ResourceAllocationError", "SegmentNotInitialized", "InvalidFile" };
static const char *failures[] = { "Unknown failure", "Fulfillment not found", "Cannot open the source",
	"Cannot read the source", "Cannot write", "Cannot allocate resources", "Segment not initialized",
	"The source is empty" };

typedef struct { int major, minor, system; } tllError;

/* The library's state, from the first machine-number call until tllUnload. */
typedef struct { char number[256]; tllError error; int failed; } Segment;
static Segment *segment;
static tllError noSegment = { SegmentNotInitialized, 0, 0 };
static char text[512];

static void fail(int major, int kind)
{
	segment->error = (tllError){ major, kind, errno };
	segment->failed = 1;
}

/* Reads the first line of a file into the segment; an empty file leaves it empty. */
static void readLine(const char *path, int kind)
{
	FILE *file = fopen(path, "r");
	if (!file)
		fail(FileOpenError, kind);
	else
	{
		if (!fgets(segment->number, sizeof segment->number, file) && ferror(file))
			fail(FileReadError, kind);
		fclose(file);
	}
}

static void firstInterface(void)
{
	DIR *dir = opendir("/sys/class/net");
	if (!dir)
	{
		fail(FileOpenError, 2);
		return;
	}
	char first[256] = "", path[300];
	for (struct dirent *entry; (entry = readdir(dir));)
		if (entry->d_name[0] != '.' && strcmp(entry->d_name, "lo")
			&& (!first[0] || strcmp(entry->d_name, first) < 0))
			snprintf(first, sizeof first, "%s", entry->d_name);
	closedir(dir);
	if (!first[0])
		fail(UnknownFailure, 2);
	else
	{
		snprintf(path, sizeof path, "/sys/class/net/%s/address", first);
		readLine(path, 2);
	}
}

char *tllGetUniqueMachineNumber(int kind)
{
	if (!segment && !(segment = calloc(1, sizeof *segment)))
		return NULL;
	segment->failed = 0;
	segment->number[0] = 0;
	errno = 0;
	switch (kind)
	{
		case 1: readLine("/etc/machine-id", 1); break;
		case 2: firstInterface(); break;
		case 3: if (gethostname(segment->number, sizeof segment->number)) fail(UnknownFailure, 3); break;
		default: fail(UnknownFailure, kind);
	}
	segment->number[strcspn(segment->number, "\r\n")] = 0;
	if (!segment->failed && !segment->number[0])
		fail(InvalidFile, kind);
	return segment->failed ? NULL : segment->number;
}

tllError *tllGetLastError(void)
{
	if (!segment)
		return &noSegment;
	return segment->failed ? &segment->error : NULL;
}

char *tllGetLastErrorString(void)
{
	tllError *e = tllGetLastError();
	text[0] = 0;
	if (e)
		snprintf(text, sizeof text, "%s %d.%d.%d", names[e->major], e->major, e->minor, e->system);
	return text;
}

char *tllGetErrorDescription(tllError *e)
{
	int n = snprintf(text, sizeof text, "%s", failures[e->major]);
	if (e->minor)
		n += snprintf(text + n, sizeof text - n, " for machine number type %d", e->minor);
	snprintf(text + n, sizeof text - n, "%s%s.", e->system ? ": " : "", e->system ? strerror(e->system) : "");
	return text;
}

void tllUnload(void)
{
	free(segment);
	segment = NULL;
}
