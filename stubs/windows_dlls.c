/*
 * Stand-in for the Windows DLL entries that XboxExt imports, for running its code under Mono on
 * Linux (mapped by XboxExt.exe.config beside XboxExt.exe):
 * - xinput1_4.dll / xinput1_3.dll: ordinal #100 (state with the Guide bit), ordinal #103 (turns
 *   a controller off) and XInputGetBatteryInformation; xinput9_1_0.dll: XInputGetState. The
 *   controllers are a device: each call reads the file named by XINPUT_STUB_FILE, one line a slot
 *   (0 to 3): "connected buttons battery", e.g. "1 0x0400 2". #103 writes that slot back as
 *   disconnected, as a controller that turns off disappears.
 * - kernel32.dll: LoadLibrary gives a handle for the xinput names served here and none for others.
 * - user32.dll / gdi32.dll: the DC and layered-window calls answer success; no compositor.
 *   GetGuiResources counts the DCs that GetDC and CreateCompatibleDC gave out and that ReleaseDC
 *   and DeleteDC have not yet taken back, as the process's GDI object count (flags 0).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_DEVICE_NOT_CONNECTED 1167
#define GUIDE_BUTTON 0x0400

typedef struct
{
    int connected;
    unsigned int buttons;
    int battery;
} Slot;

#pragma pack(push, 1)
typedef struct
{
    unsigned int packetNumber;
    unsigned short buttons;
    unsigned char leftTrigger;
    unsigned char rightTrigger;
    short thumbs[4];
} State;
#pragma pack(pop)

static void read_slots(Slot slots[4])
{
    const char *path = getenv("XINPUT_STUB_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    memset(slots, 0, sizeof(Slot) * 4);
    for (int i = 0; file && i < 4; i++)
    {
        if (fscanf(file, "%d %x %d", &slots[i].connected, &slots[i].buttons, &slots[i].battery) != 3)
        {
            break;
        }
    }
    if (file)
    {
        fclose(file);
    }
}

static int get_state(int index, State *state, unsigned int mask)
{
    Slot slots[4];
    read_slots(slots);
    if (index < 0 || index > 3 || !slots[index].connected)
    {
        return ERROR_DEVICE_NOT_CONNECTED;
    }
    memset(state, 0, sizeof(State));
    state->buttons = (unsigned short)(slots[index].buttons & mask);
    return 0;
}

/* XInputGetState leaves the Guide bit out, as the real call does. */
int XInputGetState(int index, State *state)
{
    return get_state(index, state, ~GUIDE_BUTTON);
}

int XInputGetStateEx(int index, State *state)
{
    return get_state(index, state, ~0u);
}

void XInputPowerOffController(int index)
{
    Slot slots[4];
    const char *path = getenv("XINPUT_STUB_FILE");
    read_slots(slots);
    if (index < 0 || index > 3 || !path)
    {
        return;
    }
    slots[index].connected = 0;
    FILE *file = fopen(path, "w");
    for (int i = 0; file && i < 4; i++)
    {
        fprintf(file, "%d 0x%04x %d\n", slots[i].connected, slots[i].buttons, slots[i].battery);
    }
    if (file)
    {
        fclose(file);
    }
}

int XInputGetBatteryInformation(int index, unsigned char deviceType, unsigned char *information)
{
    Slot slots[4];
    read_slots(slots);
    if (index < 0 || index > 3 || !slots[index].connected)
    {
        return ERROR_DEVICE_NOT_CONNECTED;
    }
    information[0] = 2; /* BATTERY_TYPE_ALKALINE */
    information[1] = (unsigned char)slots[index].battery;
    return 0;
}

void *LoadLibrary(const char *name)
{
    static const char *served[] = { "xinput1_4.dll", "xinput1_3.dll", "xinput9_1_0.dll" };
    for (int i = 0; name && i < 3; i++)
    {
        if (strcasecmp(name, served[i]) == 0)
        {
            return (void *)(long)(i + 1);
        }
    }
    return NULL;
}

int FreeLibrary(void *module)
{
    return module != NULL;
}

static int open_dcs;

void *GetDC(void *window) { open_dcs++; return (void *)1; }
int ReleaseDC(void *window, void *dc) { open_dcs--; return 1; }
void *CreateCompatibleDC(void *dc) { open_dcs++; return (void *)1; }
void *SelectObject(void *dc, void *object) { return (void *)1; }
int DeleteObject(void *object) { return 1; }
int DeleteDC(void *dc) { open_dcs--; return 1; }
int UpdateLayeredWindow(void *window, void *dst, void *point, void *size, void *src, void *srcPoint, int key, void *blend, int flags) { return 1; }
int GetGuiResources(void *process, int flags) { return flags == 0 ? open_dcs : 0; }
