/*
 * Stand-in for GPU-Z, the card information and sensors tool. The GPU it stands in for is
 * described in a card file: card.txt beside this program, or the file that GPUZ_CARD_FILE names,
 * one "element=value" line per field (cardname, memorysize, memorytype, driverversion,
 * biosversion, numshadersunified). "-dump FILE" writes them as GPU-Z's XML dump and exits;
 * started otherwise (the sensors window, "-tab 2") it stays until it is ended (SIGTERM).
 */
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static const char *fields[] = { "cardname", "memorysize", "memorytype", "driverversion", "biosversion", "numshadersunified" };
#define FIELD_COUNT (sizeof fields / sizeof fields[0])

int main(int argc, char **argv)
{
    if (argc < 3 || strcmp(argv[1], "-dump"))
        for (;;) pause();
    char beside[PATH_MAX] = "", line[512], values[FIELD_COUNT][512] = { { 0 } }, partial[PATH_MAX];
    const char *card = getenv("GPUZ_CARD_FILE");
    if (!card) {
        readlink("/proc/self/exe", beside, sizeof beside - 16);
        strcpy(strrchr(beside, '/') + 1, "card.txt");
        card = beside;
    }
    FILE *in = fopen(card, "r");
    if (!in) { perror(card); return 1; }
    while (fgets(line, sizeof line, in)) {
        line[strcspn(line, "\r\n")] = 0;
        char *value = strchr(line, '=');
        if (!value) continue;
        *value++ = 0;
        for (size_t i = 0; i < FIELD_COUNT; i++)
            if (!strcmp(line, fields[i])) snprintf(values[i], sizeof values[i], "%s", value);
    }
    fclose(in);
    /* Written beside the target and renamed, so a reader never sees half a dump. */
    snprintf(partial, sizeof partial, "%s.partial", argv[2]);
    FILE *out = fopen(partial, "w");
    if (!out) { perror(partial); return 1; }
    fprintf(out, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<gpuz_dump>\n <card>\n");
    for (size_t i = 0; i < FIELD_COUNT; i++) {
        fprintf(out, "  <%s>", fields[i]);
        for (const char *c = values[i]; *c; c++)
            fputs(*c == '&' ? "&amp;" : *c == '<' ? "&lt;" : *c == '>' ? "&gt;" : (char[]) { *c, 0 }, out);
        fprintf(out, "</%s>\n", fields[i]);
    }
    fprintf(out, " </card>\n</gpuz_dump>\n");
    fclose(out);
    return rename(partial, argv[2]) == 0 ? 0 : 1;
}
