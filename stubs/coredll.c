/*
 * Stand-in for the handheld's system library (CoreDll.dll), which does not exist on this machine.
 * It holds only what the server calls: GetDiskFreeSpaceEx, answered from statvfs. Built by
 * ftps/ftps.csproj as libCoreDll.so, which Mono loads for DllImport("CoreDll.dll").
 */
#include <sys/statvfs.h>

int GetDiskFreeSpaceEx(const char *dir, unsigned long long *free_to_caller,
	unsigned long long *total, unsigned long long *total_free)
{
	struct statvfs info;

	if (dir == 0 || statvfs(dir, &info) != 0)
		return 0;
	if (free_to_caller)
		*free_to_caller = (unsigned long long)info.f_bavail * info.f_frsize;
	if (total)
		*total = (unsigned long long)info.f_blocks * info.f_frsize;
	if (total_free)
		*total_free = (unsigned long long)info.f_bfree * info.f_frsize;
	return 1;
}
