/* A stand-in for Windows' setupapi.dll, which these machines lack: the SetupAPI and configuration
   manager calls that DiskCore makes, over a disk list file instead of the system's devices.
   The file is the one that the environment variable TINYDISK_DISKS names: one disk a line, four
   tab-separated fields: devInst, parent's devInst, friendly name, description (empty: no such
   property). Errors go to errno, which Mono hands on as the last Win32 error.
   Build: cc -shared -fPIC -o stubs/libsetupapi.so stubs/setupapi.c */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* SP_DEVICE_INTERFACE_DATA (value: flags) and SP_DEVINFO_DATA (value: devInst) share a layout; as in
   Windows, reserved is pointer-sized and a cbSize other than the struct's size is refused. */
struct sp_data { int cbSize; unsigned char guid[16]; int value; intptr_t reserved; };
struct disk { int inst, parent; char *name, *desc; };
struct snapshot { int count; struct disk *disks; unsigned char guid[16]; };

#define MAX_SETS 64
static struct snapshot *sets[MAX_SETS];
/* GUID_DEVCLASS_DISKDRIVE {4d36e967-e325-11ce-bfc1-08002be10318} as it lies in memory. */
static const unsigned char disk_class[16] =
	{ 0x67, 0xe9, 0x36, 0x4d, 0x25, 0xe3, 0xce, 0x11, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18 };

/* Reads the disk list into *disks; returns the count, or -1 when the file can't be read. */
static int load(struct disk **disks)
{
	const char *path = getenv("TINYDISK_DISKS");
	FILE *f = path ? fopen(path, "r") : NULL;
	char *line = NULL;
	size_t cap = 0;
	int n = 0;

	*disks = NULL;
	if (!f)
		return -1;
	while (getline(&line, &cap, f) > 0)
	{
		char *rest = line, *inst = strsep(&rest, "\t"), *parent = strsep(&rest, "\t"),
			*name = strsep(&rest, "\t"), *desc = strsep(&rest, "\r\n");
		if (!desc)
			continue;
		*disks = realloc(*disks, (n + 1) * sizeof **disks);
		(*disks)[n++] = (struct disk){ atoi(inst), atoi(parent), strdup(name), strdup(desc) };
	}
	free(line);
	fclose(f);
	return n;
}

static void free_disks(struct disk *disks, int n)
{
	for (int i = 0; i < n; i++)
	{
		free(disks[i].name);
		free(disks[i].desc);
	}
	free(disks);
}

intptr_t SetupDiGetClassDevs(const unsigned char *guid, int enumerator, intptr_t hwnd, int flags)
{
	int slot = 0;
	while (slot < MAX_SETS && sets[slot])
		slot++;
	struct snapshot *s = calloc(1, sizeof *s);
	if (slot == MAX_SETS || (s->count = load(&s->disks)) < 0)
	{
		free(s);
		errno = slot == MAX_SETS ? 8 : 2; /* ERROR_NOT_ENOUGH_MEMORY, ERROR_FILE_NOT_FOUND */
		return -1; /* INVALID_HANDLE_VALUE */
	}
	memcpy(s->guid, guid, 16);
	sets[slot] = s;
	return slot + 1;
}

int SetupDiEnumDeviceInterfaces(intptr_t set, struct sp_data *devinfo, const unsigned char *guid,
	int index, struct sp_data *iface)
{
	struct snapshot *s = sets[set - 1];
	if (iface->cbSize != sizeof *iface)
	{
		errno = 1784; /* ERROR_INVALID_USER_BUFFER */
		return 0;
	}
	if (index >= s->count)
	{
		errno = 259; /* ERROR_NO_MORE_ITEMS */
		return 0;
	}
	memcpy(iface->guid, s->guid, 16);
	iface->reserved = index;
	return 1;
}

int SetupDiGetDeviceInterfaceDetail(intptr_t set, struct sp_data *iface, char *detail, int size,
	int *required, struct sp_data *devinfo)
{
	if (devinfo && devinfo->cbSize != sizeof *devinfo)
	{
		errno = 1784; /* ERROR_INVALID_USER_BUFFER */
		return 0;
	}
	if (devinfo)
	{
		memcpy(devinfo->guid, disk_class, 16);
		devinfo->value = sets[set - 1]->disks[iface->reserved].inst;
	}
	*required = sizeof(int) + 1; /* cbSize and an empty device path */
	if (size < *required)
	{
		errno = 122; /* ERROR_INSUFFICIENT_BUFFER */
		return 0;
	}
	detail[sizeof(int)] = 0;
	return 1;
}

int SetupDiGetDeviceRegistryProperty(intptr_t set, struct sp_data *devinfo, int property,
	int *type, char *buffer, int size, int *required)
{
	struct snapshot *s = sets[set - 1];
	const char *value = NULL;
	for (int i = 0; i < s->count; i++)
		if (s->disks[i].inst == devinfo->value)
			value = property == 0x0C ? s->disks[i].name : property == 0 ? s->disks[i].desc : NULL;
	if (!value || !*value)
	{
		errno = 13; /* ERROR_INVALID_DATA */
		return 0;
	}
	*type = 1; /* REG_SZ */
	*required = strlen(value) + 1;
	if (*required > size)
	{
		errno = 122; /* ERROR_INSUFFICIENT_BUFFER */
		return 0;
	}
	memcpy(buffer, value, *required);
	return 1;
}

unsigned int SetupDiDestroyDeviceInfoList(intptr_t set)
{
	free_disks(sets[set - 1]->disks, sets[set - 1]->count);
	free(sets[set - 1]);
	sets[set - 1] = NULL;
	return 1;
}

int CM_Get_Parent(int *parent, int inst, int flags)
{
	struct disk *disks;
	int n = load(&disks), result = 0x0D; /* CR_NO_SUCH_DEVNODE */
	for (int i = 0; i < n; i++)
		if (disks[i].inst == inst)
		{
			*parent = disks[i].parent;
			result = 0; /* CR_SUCCESS */
		}
	free_disks(disks, n);
	return result;
}

/* Unplugs: rewrites the list without the disks whose parent is inst. */
int CM_Request_Device_Eject(int inst, intptr_t veto_type, char *veto_name, int name_length, int flags)
{
	struct disk *disks;
	int n = load(&disks), result = 0x0D; /* CR_NO_SUCH_DEVNODE */
	FILE *f = n < 0 ? NULL : fopen(getenv("TINYDISK_DISKS"), "w");
	for (int i = 0; f && i < n; i++)
		if (disks[i].parent == inst)
			result = 0; /* CR_SUCCESS */
		else
			fprintf(f, "%d\t%d\t%s\t%s\n", disks[i].inst, disks[i].parent, disks[i].name, disks[i].desc);
	if (f)
		fclose(f);
	free_disks(disks, n);
	return result;
}
