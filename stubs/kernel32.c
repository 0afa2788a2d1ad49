/* Stand-in for the Win32 file calls of kernel32 that sdkWrap makes, over POSIX calls: a handle is a file
   descriptor, INVALID_HANDLE_VALUE is -1, and GetLastError gives a Win32 code for the last failure. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <unistd.h>

static unsigned lastError;

static int fail(void)
{
	/* ERROR_FILE_NOT_FOUND, ERROR_PATH_NOT_FOUND, ERROR_ACCESS_DENIED, ERROR_INVALID_HANDLE, else ERROR_GEN_FAILURE */
	lastError = errno == ENOENT ? 2 : errno == ENOTDIR ? 3 : errno == EACCES ? 5 : errno == EBADF ? 6 : 31;
	return 0;
}

void *CreateFileA(const char *name, unsigned access, unsigned share, void *security, unsigned disposition, unsigned flags, void *templ)
{
	/* GENERIC_WRITE, CREATE_ALWAYS */
	int fd = open(name, (access & 0x40000000 ? O_WRONLY : O_RDONLY) | (disposition == 2 ? O_CREAT | O_TRUNC : 0), 0666);
	if (fd < 0)
		fail();
	return (void *)(intptr_t)fd;
}

int ReadFile(void *h, void *buf, unsigned n, unsigned *done, void *overlapped)
{
	ssize_t r = read((intptr_t)h, buf, n);
	return r < 0 ? fail() : (*done = r, 1);
}

int WriteFile(void *h, const void *buf, unsigned n, unsigned *done, void *overlapped)
{
	ssize_t r = write((intptr_t)h, buf, n);
	return r < 0 ? fail() : (*done = r, 1);
}

/* FILE_BEGIN, FILE_CURRENT and FILE_END are SEEK_SET, SEEK_CUR and SEEK_END */
unsigned SetFilePointer(void *h, int distance, int *distanceHigh, unsigned method)
{
	off_t r = lseek((intptr_t)h, distance, method);
	return r < 0 ? (fail(), 0xFFFFFFFF) : (unsigned)r;
}

int CloseHandle(void *h)
{
	return close((intptr_t)h) < 0 ? fail() : 1;
}

unsigned GetLastError(void)
{
	return lastError;
}
