/* Stand-in for wndbridge.dll, the native Windows library that types the clipboard's text into a
   console window. Here the typing is recorded: each call appends the field and the clipboard's
   text (read with xclip) to the file that BRIVINIA_TYPED names, or /tmp/wndbridge.typed. */
#include <stdio.h>
#include <stdlib.h>

static int type_clipboard(const char *field)
{
    char text[1024];
    size_t length;
    FILE *clipboard = popen("xclip -selection clipboard -o", "r");
    FILE *typed;
    if (clipboard == NULL) return 0;
    length = fread(text, 1, sizeof(text) - 1, clipboard);
    text[length] = 0;
    pclose(clipboard);
    typed = fopen(getenv("BRIVINIA_TYPED") ? getenv("BRIVINIA_TYPED") : "/tmp/wndbridge.typed", "a");
    if (typed == NULL) return 0;
    fprintf(typed, "%s\t%s\n", field, text);
    fclose(typed);
    return 1;
}

int WndBridge_FillWindowLogin(void *hwnd) { return type_clipboard("login"); }
int WndBridge_FillWindowPass(void *hwnd) { return type_clipboard("password"); }
