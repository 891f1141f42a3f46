/* Stand-in for the desktop app that starts HwKey, used off Windows only: only its part of starting it.
 * Starts HwKey from its own folder with the same standard input, output, error and arguments, waits for
 * it and exits with its exit code. Built by stubs.targets as parent-app beside HwKey. */
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <sys/wait.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char self[PATH_MAX], hwkey[PATH_MAX + 8];
    ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
    if (n < 0) {
        perror("parent-app");
        return 1;
    }
    self[n] = '\0';
    snprintf(hwkey, sizeof hwkey, "%s/HwKey", dirname(self));

    pid_t child = fork();
    if (child < 0) {
        perror("parent-app");
        return 1;
    }
    if (child == 0) {
        argv[0] = hwkey;
        execv(hwkey, argv);
        perror("parent-app: HwKey");
        _exit(127);
    }

    int status;
    if (waitpid(child, &status, 0) < 0) {
        perror("parent-app");
        return 1;
    }
    return WIFEXITED(status) ? WEXITSTATUS(status) : 128 + WTERMSIG(status);
}
