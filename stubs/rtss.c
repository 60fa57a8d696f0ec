/*
 * Stand-in for RivaTuner Statistics Server, the on-screen display that the suite restarts between
 * benchmarks. It draws nothing and stays until it is ended (SIGTERM); "-u" ends every running
 * copy of this same program and exits.
 */
#include <dirent.h>
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    if (argc < 2 || strcmp(argv[1], "-u"))
        for (;;) pause();
    char self[PATH_MAX] = "", other[PATH_MAX], link[64];
    readlink("/proc/self/exe", self, sizeof self - 1);
    DIR *processes = opendir("/proc");
    for (struct dirent *entry; processes && (entry = readdir(processes));) {
        int pid = atoi(entry->d_name);
        if (pid <= 0 || pid == getpid()) continue;
        snprintf(link, sizeof link, "/proc/%d/exe", pid);
        ssize_t length = readlink(link, other, sizeof other - 1);
        if (length <= 0) continue;
        other[length] = 0;
        if (!strcmp(other, self)) kill(pid, SIGTERM);
    }
    if (processes) closedir(processes);
    return 0;
}
