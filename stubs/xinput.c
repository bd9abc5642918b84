/*
 * Stand-in for the Xbox pad driver (xinput1_4.dll), which this machine does not have. Pad 0 is
 * connected while TORRIVEX_PAD names a readable file with one line: buttons, right trigger, left
 * stick X and left stick Y, in decimal or 0x hex. Every other case answers "not connected".
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

enum { NOT_CONNECTED = 1167 };

typedef struct { uint16_t buttons; uint8_t left_trigger, right_trigger; int16_t lx, ly, rx, ry; } Gamepad;
typedef struct { uint32_t packet; Gamepad pad; } State;

static uint32_t packet;

uint32_t XInputGetState(uint32_t index, State *state)
{
    const char *path = getenv("TORRIVEX_PAD");
    FILE *file = index == 0 && path && *path ? fopen(path, "r") : NULL;
    if (!file) return NOT_CONNECTED;
    char line[256] = "";
    char *text = fgets(line, sizeof line, file) ? line : "";
    fclose(file);
    long value[4] = { 0 };
    for (int i = 0; i < 4; i++) value[i] = strtol(text, &text, 0);
    *state = (State){ ++packet, { (uint16_t)value[0], 0, (uint8_t)value[1], (int16_t)value[2], (int16_t)value[3], 0, 0 } };
    return 0;
}
