/*
 * Stand-in for Windows' user32.dll, for running the companion under Mono on Linux. It is not
 * user32: it holds only the functions that a run here reaches. Mono finds it as libuser32.so
 * on LD_LIBRARY_PATH (stubs/run builds it and sets that).
 */

/*
 * TrayApp.BuildIcon destroys the icon handle that Bitmap.GetHicon made. Under Mono that handle is
 * a libgdiplus image which System.Drawing keeps track of, not a user32 icon, so there is nothing
 * here to free: a handle succeeds, no handle fails, as on Windows.
 */
int DestroyIcon(void *icon)
{
    return icon != 0;
}
