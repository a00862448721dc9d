/*
 * Stand-in for Windows' user32, which Linux does not have. It is built by SyvaRel.csproj on
 * Linux only and copied beside the program under the names that Mono looks for. It holds one
 * cursor position, takes mouse input without acting on it, acts on no window, and prints each
 * call to standard error.
 */
#include <stdio.h>

typedef struct
{
    int x;
    int y;
} POINT;

static POINT cursor;

int GetCursorPos(POINT *point)
{
    *point = cursor;
    fprintf(stderr, "user32: GetCursorPos %d %d\n", cursor.x, cursor.y);
    return 1;
}

int SetCursorPos(int x, int y)
{
    cursor.x = x;
    cursor.y = y;
    fprintf(stderr, "user32: SetCursorPos %d %d\n", x, y);
    return 1;
}

/* Each input is a type followed by a MOUSEINPUT (dx, dy, mouseData, dwFlags, ...), so dwFlags
 * lies 16 bytes into it; size is the length of one input. */
unsigned int SendInput(unsigned int count, const unsigned char *inputs, int size)
{
    unsigned int i;

    fprintf(stderr, "user32: SendInput %u", count);
    for (i = 0; i < count; i++)
        fprintf(stderr, " type %d flags 0x%x", *(const int *)(inputs + i * size),
                *(const int *)(inputs + i * size + 16));
    fprintf(stderr, "\n");
    return count;
}

int ShowWindow(void *window, int command)
{
    fprintf(stderr, "user32: ShowWindow %p %d\n", window, command);
    return 1;
}

int SetForegroundWindow(void *window)
{
    fprintf(stderr, "user32: SetForegroundWindow %p\n", window);
    return 1;
}

int GetWindowText(void *window, char *text, int size)
{
    if (size > 0)
        text[0] = '\0';
    fprintf(stderr, "user32: GetWindowText %p %d\n", window, size);
    return 0;
}
