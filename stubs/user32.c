/*
 * Stand-in for Windows' user32.dll: only SystemParametersInfo, and of it only the screen-saver
 * flag that CheckRegistry reads (SPI_GETSCREENSAVEACTIVE) and sets (SPI_SETSCREENSAVEACTIVE).
 * The flag is kept in this library; the screen saver is on until it is set.
 */
#define SPI_GETSCREENSAVEACTIVE 16
#define SPI_SETSCREENSAVEACTIVE 17

static int screenSaverActive = 1;

int SystemParametersInfo(int uAction, int uParam, void *lpvParam, int fuWinIni)
{
    switch (uAction)
    {
    case SPI_GETSCREENSAVEACTIVE:
        *(int *)lpvParam = screenSaverActive;
        return 1;
    case SPI_SETSCREENSAVEACTIVE:
        screenSaverActive = uParam != 0;
        return 1;
    }
    return 0;
}
