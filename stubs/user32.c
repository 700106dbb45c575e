/* Windows の user32.dll の代役（libuser32.so）：本体が呼ぶ user32 の関数を受け、受け取った内容を
   1 呼び出し 1 行（SendInput は INPUT 1 つにつき 1 行）で USER32_LOG のファイル（無ければ stderr）へ書き、成功を返す。 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

/* Windows x64 の INPUT：type + MOUSEINPUT / KEYBDINPUT の共用体（40 バイト） */
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

static uintptr_t next_handle = 0x1000;

static FILE *open_log(void)
{
    const char *path = getenv("USER32_LOG");
    FILE *f = path && *path ? fopen(path, "a") : NULL;
    return f ? f : stderr;
}

static void close_log(FILE *f)
{
    if (f == stderr) fflush(f); else fclose(f);
}

int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, uint32_t flags)
{
    FILE *f = open_log();
    fprintf(f, "SetWindowPos hwnd=%p after=%ld %d %d %d %d flags=0x%X\n", hwnd, (long)(intptr_t)after, x, y, cx, cy, flags);
    close_log(f);
    return 1;
}

void *CreateCursor(void *inst, int hx, int hy, int w, int h, const uint8_t *and_plane, const uint8_t *xor_plane)
{
    void *cur = (void *)__atomic_add_fetch(&next_handle, 1, __ATOMIC_SEQ_CST);
    FILE *f = open_log();
    fprintf(f, "CreateCursor %dx%d hot=%d,%d and[0]=0x%02X xor[0]=0x%02X -> %p\n", w, h, hx, hy, and_plane[0], xor_plane[0], cur);
    close_log(f);
    return cur;
}

void *CopyIcon(void *icon)
{
    void *copy = (void *)__atomic_add_fetch(&next_handle, 1, __ATOMIC_SEQ_CST);
    FILE *f = open_log();
    fprintf(f, "CopyIcon %p -> %p\n", icon, copy);
    close_log(f);
    return copy;
}

int SetSystemCursor(void *cur, uint32_t id)
{
    FILE *f = open_log();
    fprintf(f, "SetSystemCursor %p id=%u\n", cur, id);
    close_log(f);
    return 1;
}

int DestroyCursor(void *cur)
{
    FILE *f = open_log();
    fprintf(f, "DestroyCursor %p\n", cur);
    close_log(f);
    return 1;
}

int SystemParametersInfo(uint32_t action, uint32_t param, void *pv, uint32_t winini)
{
    FILE *f = open_log();
    fprintf(f, "SystemParametersInfo action=0x%X param=%u pv=%p winini=%u\n", action, param, pv, winini);
    close_log(f);
    return 1;
}

int SystemParametersInfoW(uint32_t action, uint32_t param, void *pv, uint32_t winini)
{
    return SystemParametersInfo(action, param, pv, winini);
}

/* 1 行の形：SendInput key vk=0x27 down | SendInput key unicode=0x48 up |
   SendInput mouse move 12 -4 | SendInput mouse leftdown | SendInput mouse wheel 120 | SendInput mouse hwheel -120 */
uint32_t SendInput(uint32_t n, const INPUT *in, int cb)
{
    static const struct { uint32_t flag; const char *name; } btn[] = {
        { 0x0002, "leftdown" }, { 0x0004, "leftup" }, { 0x0008, "rightdown" }, { 0x0010, "rightup" },
        { 0x0020, "middledown" }, { 0x0040, "middleup" } };
    FILE *f = open_log();
    if (cb != (int)sizeof(INPUT)) {
        /* Windows と同じく、大きさの合わない INPUT は受け付けない */
        fprintf(f, "SendInput bad cbSize %d (expected %d)\n", cb, (int)sizeof(INPUT));
        close_log(f);
        return 0;
    }
    for (uint32_t i = 0; i < n; i++) {
        if (in[i].type == 1) {
            const KEYBDINPUT *k = &in[i].u.ki;
            const char *dir = (k->dwFlags & 0x0002) ? "up" : "down";
            if (k->dwFlags & 0x0004) fprintf(f, "SendInput key unicode=0x%02X %s\n", k->wScan, dir);
            else fprintf(f, "SendInput key vk=0x%02X %s\n", k->wVk, dir);
        } else if (in[i].type == 0) {
            const MOUSEINPUT *m = &in[i].u.mi;
            fprintf(f, "SendInput mouse");
            if (m->dwFlags & 0x0001) fprintf(f, " move %d %d", m->dx, m->dy);
            for (size_t b = 0; b < sizeof btn / sizeof btn[0]; b++)
                if (m->dwFlags & btn[b].flag) fprintf(f, " %s", btn[b].name);
            if (m->dwFlags & 0x0800) fprintf(f, " wheel %d", (int32_t)m->mouseData);
            if (m->dwFlags & 0x1000) fprintf(f, " hwheel %d", (int32_t)m->mouseData);
            fprintf(f, "\n");
        } else {
            fprintf(f, "SendInput type=%u\n", in[i].type);
        }
    }
    close_log(f);
    return n;
}
