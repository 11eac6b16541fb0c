/*
 * Stand-in for the Windows DLLs that Zip calls through DllImport (shell32, comctl32, user32 and
 * shlwapi), which do not exist outside Windows. Zip.exe.config maps them onto this library.
 * StrCmpLogicalW does the real work; the shell icon calls answer "no icon" and the Explorer
 * shell and menu calls answer with a failure, as the Explorer shell is not rebuilt here.
 */
#include <stdint.h>

#define E_FAIL ((int32_t)0x80004005)

typedef uint16_t wchar16;

static wchar16 klein(wchar16 c)
{
    if ((c >= 'A' && c <= 'Z') || (c >= 0xC0 && c <= 0xDE && c != 0xD7)) return c + 32;
    return c;
}

static int cijfer(wchar16 c) { return c >= '0' && c <= '9'; }

/* Explorer's order: digit runs by value, the rest without regard to case. */
int32_t StrCmpLogicalW(const wchar16 *a, const wchar16 *b)
{
    while (*a && *b) {
        if (cijfer(*a) && cijfer(*b)) {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const wchar16 *ea = a, *eb = b;
            while (cijfer(*ea)) ea++;
            while (cijfer(*eb)) eb++;
            if (ea - a != eb - b) return ea - a < eb - b ? -1 : 1;
            for (; a < ea; a++, b++)
                if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        wchar16 x = klein(*a), y = klein(*b);
        if (x != y) return x < y ? -1 : 1;
        a++, b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}

/* shell32 / comctl32 / user32: no icons and no type names. */
intptr_t SHGetFileInfo(const wchar16 *pad, uint32_t attr, void *info, uint32_t grootte, uint32_t vlaggen) { return 0; }
int32_t SHGetStockIconInfo(uint32_t id, uint32_t vlaggen, void *info) { return E_FAIL; }
int32_t SHGetImageList(int32_t lijst, void *riid, void **ppv) { *ppv = 0; return E_FAIL; }
intptr_t ImageList_GetIcon(intptr_t lijst, int32_t i, int32_t vlaggen) { return 0; }
int32_t DestroyIcon(intptr_t icoon) { return 1; }

/* The Explorer shell and its context menus: every call fails. */
int32_t SHParseDisplayName(const wchar16 *naam, intptr_t bc, intptr_t *pidl, uint32_t in, uint32_t *uit) { *pidl = 0; *uit = 0; return E_FAIL; }
int32_t SHBindToParent(intptr_t pidl, void *riid, intptr_t *ppv, intptr_t *laatste) { *ppv = 0; *laatste = 0; return E_FAIL; }
intptr_t ILFindLastID(intptr_t pidl) { return 0; }
intptr_t CreatePopupMenu(void) { return 0; }
int32_t DestroyMenu(intptr_t menu) { return 0; }
int32_t GetMenuItemCount(intptr_t menu) { return -1; }
uint32_t GetMenuItemID(intptr_t menu, int32_t plek) { return 0xFFFFFFFF; }
intptr_t GetSubMenu(intptr_t menu, int32_t plek) { return 0; }
int32_t GetMenuString(intptr_t menu, uint32_t item, char *tekst, int32_t max, uint32_t vlag) { if (tekst && max > 0) tekst[0] = 0; return 0; }
