/*
 * Stand-in for the Windows DLLs that the core calls: built as user32.dll, shell32.dll, kernel32.dll
 * and winmm.dll, it exports only the functions that run on these Linux machines, answering from
 * environment variables:
 *   FOREGROUND_PID    the process that owns the foreground window (none when unset)
 *   FOREGROUND_TITLE  that window's title (empty when unset)
 *   MIDI_DEVICE_DIR   where the MIDI ports are counted (default /dev/snd)
 * Key presses are written to stderr, since stdout carries the wire format.
 */
#include <dirent.h>
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;

#define KEYEVENTF_KEYUP 0x0002
#define APPMODEL_ERROR_NO_PACKAGE 15700

/* The foreground window's handle is the pid of the process that owns it. */
void *GetForegroundWindow(void)
{
    const char *pid = getenv("FOREGROUND_PID");
    return pid ? (void *)(intptr_t)atoi(pid) : NULL;
}

uint32_t GetWindowThreadProcessId(void *hWnd, uint32_t *processId)
{
    if (processId)
        *processId = (uint32_t)(intptr_t)hWnd;
    return hWnd ? 1 : 0;
}

static const char *title(void *hWnd)
{
    const char *text = getenv("FOREGROUND_TITLE");
    return hWnd && text ? text : "";
}

int GetWindowTextLengthW(void *hWnd)
{
    return (int)strlen(title(hWnd));
}

/* Copies the title byte by byte: plain ASCII titles only. */
int GetWindowTextW(void *hWnd, WCHAR *text, int maxCount)
{
    const char *source = title(hWnd);
    int length = 0;
    if (maxCount < 1)
        return 0;
    while (source[length] && length < maxCount - 1) {
        text[length] = (unsigned char)source[length];
        length++;
    }
    text[length] = 0;
    return length;
}

void keybd_event(uint8_t virtualKey, uint8_t scanCode, uint32_t flags, uintptr_t extraInfo)
{
    fprintf(stderr, "keybd_event 0x%02X %s\n", virtualKey, (flags & KEYEVENTF_KEYUP) ? "up" : "down");
    fflush(stderr);
}

/* Linux executables carry no icons. */
uint32_t ExtractIconExW(const WCHAR *file, int index, void **large, void **small, uint32_t icons)
{
    if (large)
        *large = NULL;
    if (small)
        *small = NULL;
    return 0;
}

/* No icon is ever handed out, so there is none to destroy. */
int DestroyIcon(void *icon)
{
    return icon != NULL;
}

/* A process handle is its pid, for a process that exists. */
void *OpenProcess(uint32_t desiredAccess, int inheritHandle, uint32_t processId)
{
    if (processId == 0 || (kill((pid_t)processId, 0) != 0 && errno != EPERM))
        return NULL;
    return (void *)(uintptr_t)processId;
}

int CloseHandle(void *handle)
{
    return 1;
}

/* No process runs from a Store package here. */
int32_t GetPackageFullName(void *process, uint32_t *length, WCHAR *fullName)
{
    return APPMODEL_ERROR_NO_PACKAGE;
}

/* Each drive letter X: is \Device\HarddiskVolumeN, N its place in the alphabet (C: is 3). */
uint32_t QueryDosDeviceW(const WCHAR *deviceName, WCHAR *targetPath, uint32_t max)
{
    char target[32];
    int letter, length, i;
    if (!deviceName || !deviceName[0] || deviceName[1] != ':' || deviceName[2] != 0)
        return 0;
    letter = deviceName[0] | 0x20;
    if (letter < 'a' || letter > 'z')
        return 0;
    length = snprintf(target, sizeof target, "\\Device\\HarddiskVolume%d", letter - 'a' + 1);
    if ((uint32_t)length + 2 > max)
        return 0;
    for (i = 0; i < length; i++)
        targetPath[i] = (WCHAR)target[i];
    targetPath[length] = targetPath[length + 1] = 0;
    return (uint32_t)length + 2;
}

static uint32_t midiPorts(void)
{
    const char *folder = getenv("MIDI_DEVICE_DIR");
    DIR *dir = opendir(folder ? folder : "/dev/snd");
    struct dirent *entry;
    uint32_t count = 0;
    if (!dir)
        return 0;
    while ((entry = readdir(dir)))
        if (strncmp(entry->d_name, "midi", 4) == 0)
            count++;
    closedir(dir);
    return count;
}

uint32_t midiInGetNumDevs(void)
{
    return midiPorts();
}

uint32_t midiOutGetNumDevs(void)
{
    return midiPorts();
}
