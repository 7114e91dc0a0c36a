/*
 * Stand-in for the Win32 entry points that ZALVETIA Installer calls, for running under Mono on Linux,
 * which has no user32, uxtheme, dwmapi or kernel32. The engine's build compiles this file into
 * libuser32.so, libuxtheme.so, libdwmapi.so and libkernel32.so beside the exe; Mono loads
 * lib<name>.so for DllImport("<name>.dll"). Window chrome calls do nothing here.
 */
#include <stdint.h>

/* user32: the window drag of the borderless wizard, and edit/combo box messages of ThemeHelpers. */
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }
intptr_t SendMessageW(void *hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }
intptr_t SendMessageA(void *hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }

/* uxtheme and dwmapi: visual styles and dark title bars; S_OK. */
int SetWindowTheme(void *hwnd, const void *app, const void *idList) { return 0; }
int DwmSetWindowAttribute(void *hwnd, int attribute, const void *value, int size) { return 0; }

/* kernel32: the process already writes to its parent's terminal, so attaching succeeds. */
int AttachConsole(int processId) { return 1; }
