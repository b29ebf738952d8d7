/* Stand-in for DemoDLL.dll, the native Windows library that watches the console windows and
   tells Brivinia the title of the one in front. Here the watched window's title is the setting
   BRIVINIA_CONSOLE_TITLE; it is given while watching runs. */
#include <stdlib.h>
#include <string.h>

static int processing;

int GetParentWindowDLL(void *hwnd) { return 1; }
int StartProcesing(void) { processing = 1; return 1; }
int StopProcesing(void) { processing = 0; return 1; }

char *GetWindowTextDLL(void)
{
    const char *title = getenv("BRIVINIA_CONSOLE_TITLE");
    return strdup(processing && title ? title : "");
}
