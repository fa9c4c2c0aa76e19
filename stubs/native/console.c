/* Stand-in for Windows' console calls, which Linux does not have: kernel32 GetConsoleWindow and
   user32 ShowWindow. Built into both native libraries; the console itself cannot be hidden here,
   so ShowWindow only keeps the shown state and answers, as Windows does, whether the window was
   visible before. */
static int console_handle;
static int visible = 1;

void *GetConsoleWindow(void)
{
    return &console_handle;
}

int ShowWindow(void *window, int command)
{
    int was = visible;
    if (window == &console_handle)
        visible = command != 0;
    return was;
}
