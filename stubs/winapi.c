/* Stand-in for the four Windows process functions that ProcessMonitor imports from kernel32.dll and
 * ntdll.dll, used off Windows only. Not Windows: a handle is the process id, and answers come from /proc.
 * Built by stubs.targets as kernel32.dll.so and ntdll.dll.so beside HwKey. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define ERROR_INVALID_PARAMETER 87
#define STILL_ACTIVE 259
#define STATUS_INVALID_INFO_CLASS ((int)0xC0000003)

/* Reads the state and parent id of a process from /proc/<pid>/stat; 0 when there is no such process. */
static int read_stat(intptr_t pid, char *state, int *ppid)
{
    char path[64], line[1024];
    snprintf(path, sizeof path, "/proc/%ld/stat", (long)pid);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    size_t n = fread(line, 1, sizeof line - 1, f);
    fclose(f);
    line[n] = '\0';
    char *end = strrchr(line, ')'); /* the command name may hold spaces and parentheses */
    return end && sscanf(end + 1, " %c %d", state, ppid) == 2;
}

intptr_t OpenProcess(int desired_access, int inherit_handle, int pid)
{
    char state;
    int ppid;
    if (pid <= 0 || !read_stat(pid, &state, &ppid)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    return pid;
}

int GetExitCodeProcess(intptr_t handle, int *exit_code)
{
    char state;
    int ppid;
    *exit_code = read_stat(handle, &state, &ppid) && state != 'Z' && state != 'X' ? STILL_ACTIVE : 0;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}

int NtQueryInformationProcess(intptr_t handle, int info_class, intptr_t *info, int info_length, int *return_length)
{
    char state;
    int ppid;
    if (info_class != 0 || info_length < (int)(6 * sizeof(intptr_t)) || !read_stat(handle, &state, &ppid))
        return STATUS_INVALID_INFO_CLASS;
    memset(info, 0, 6 * sizeof(intptr_t));
    info[4] = handle;  /* UniqueProcessId */
    info[5] = ppid;    /* InheritedFromUniqueProcessId */
    *return_length = 6 * sizeof(intptr_t);
    return 0;
}
