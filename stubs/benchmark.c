/*
 * Stand-in for the five benchmarks the suite drives (Heaven, Valley, Superposition, FurMark 2 and
 * GravityMark), built once and installed under each program's name. It renders nothing: it prints
 * the arguments it got and runs until it is ended (SIGTERM) or until the time limit its own
 * arguments give (Superposition's -stress_duration S, FurMark's --max-time S), then exits with 0.
 */
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static void stop(int signal_number) { _exit(0); }

int main(int argc, char **argv)
{
    long limit = -1;
    signal(SIGTERM, stop);
    printf("%s", argv[0]);
    for (int i = 1; i < argc; i++) {
        printf(" %s", argv[i]);
        if (i + 1 < argc && (!strcmp(argv[i], "-stress_duration") || !strcmp(argv[i], "--max-time")))
            limit = atol(argv[i + 1]);
    }
    printf("\n");
    fflush(stdout);
    for (long elapsed = 0; limit < 0 || elapsed < limit; elapsed++) sleep(1);
    return 0;
}
