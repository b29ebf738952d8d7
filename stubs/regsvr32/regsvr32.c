/*
 * Stand-in for Windows' regsvr32.exe, which cannot run here. Brivinia's Maxthon plug-in install
 * starts it in the plug-in's folder as "regsvr32.exe /s netidtoolbandmaxthon.dll". It registers
 * nothing: it records the full path of each DLL it is asked to register, a line each, in the
 * file that BRIVINIA_REGISTERED names (else /tmp/regsvr32.registered), and ends with 3, as
 * regsvr32 does for a DLL it cannot load, when the DLL is not there.
 */
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int main(int argc, char **argv)
{
    const char *record = getenv("BRIVINIA_REGISTERED");
    char path[PATH_MAX];
    FILE *file;
    int i;
    for (i = 1; i < argc; i++)
    {
        if (strcmp(argv[i], "/s") == 0) continue;
        if (realpath(argv[i], path) == NULL) return 3;
        file = fopen(record != NULL ? record : "/tmp/regsvr32.registered", "a");
        if (file == NULL) return 1;
        fprintf(file, "%s\n", path);
        fclose(file);
    }
    return 0;
}
