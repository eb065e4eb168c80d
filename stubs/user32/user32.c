/* Stand-in for the Windows user32 calls the launcher makes, for running on Linux under Mono.
 * EnumDisplaySettings reports one display mode, WIDTHxHEIGHT from the CYLERIO_DISPLAY variable
 * (1920x1080 when unset). EnumWindows, GetWindowThreadProcessId, GetClassName and IsWindowVisible
 * report each running stand-in client (a process whose command line names aion.bin, found
 * through /proc) as one visible window of the client's class, its handle being its process id. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int (*EnumCallback)(void *window, void *parameter);

static int client(long pid) {
    char path[64], line[4096];
    snprintf(path, sizeof path, "/proc/%ld/cmdline", pid);
    FILE *file = fopen(path, "rb");
    if (!file) return 0;
    size_t length = fread(line, 1, sizeof line - 1, file);
    fclose(file);
    for (size_t i = 0; i < length; i++) if (!line[i]) line[i] = ' ';
    line[length] = 0;
    return strstr(line, "aion.bin") != NULL;
}

int EnumWindows(EnumCallback callback, void *parameter) {
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    if (!proc) return 0;
    while ((entry = readdir(proc))) {
        char *end;
        long pid = strtol(entry->d_name, &end, 10);
        if (*end || pid <= 0 || !client(pid)) continue;
        if (!callback((void *)(intptr_t)pid, parameter)) break;
    }
    closedir(proc);
    return 1;
}

unsigned GetWindowThreadProcessId(void *window, unsigned *pid) {
    if (pid) *pid = (unsigned)(intptr_t)window;
    return (unsigned)(intptr_t)window;
}

int GetClassNameW(void *window, uint16_t *name, int count) {
    const char *text = "AIONClientWndClass1.0";
    int i = 0;
    if (!client((long)(intptr_t)window) || count <= 0) return 0;
    for (; text[i] && i < count - 1; i++) name[i] = (uint16_t)text[i];
    name[i] = 0;
    return i;
}

int GetClassName(void *window, uint16_t *name, int count) { return GetClassNameW(window, name, count); }

int IsWindowVisible(void *window) { return client((long)(intptr_t)window); }

/* DEVMODEW as the launcher marshals it: dmPelsWidth at byte 172, dmPelsHeight at 176. */
int EnumDisplaySettingsW(const uint16_t *device, int mode, unsigned char *devmode) {
    int width = 1920, height = 1080;
    const char *setting = getenv("CYLERIO_DISPLAY");
    (void)device; (void)mode;
    if (setting && sscanf(setting, "%dx%d", &width, &height) != 2) return 0;
    memcpy(devmode + 172, &width, 4);
    memcpy(devmode + 176, &height, 4);
    return 1;
}

int EnumDisplaySettings(const uint16_t *device, int mode, unsigned char *devmode) {
    return EnumDisplaySettingsW(device, mode, devmode);
}
