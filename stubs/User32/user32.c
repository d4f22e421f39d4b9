// Stand-in for Windows' user32.dll (native, built by the build off Windows): LoadString of the message box button captions of its string table (ids 800-810), and kernel32's LoadLibrary of it.
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <strings.h>

// the message box button captions of user32's string table, ids 800-810
static const char *captions[] =
{
    "OK", "Cancel", "&Abort", "&Retry", "&Ignore", "&Yes", "&No", "&Close", "Help", "&Try Again", "&Continue"
};

int LoadString(void *hInstance, unsigned int uID, char *lpBuffer, int nBufferMax);

// the module handle is the library's base address, as on Windows
static void *module(void)
{
    Dl_info info;
    return dladdr((void *)&LoadString, &info) ? info.dli_fbase : NULL;
}

// LoadLibraryA: a handle for user32.dll (any folder), NULL for any other library
void *LoadLibrary(const char *lpFileName)
{
    const char *name = lpFileName;
    for (const char *p = lpFileName; *p; p++)
    {
        if (*p == '\\' || *p == '/')
        {
            name = p + 1;
        }
    }
    return strcasecmp(name, "user32.dll") == 0 ? module() : NULL;
}

// LoadStringA: copies the string at most nBufferMax - 1 chars long and ends it with a zero; returns the chars copied, 0 if there is no such string
int LoadString(void *hInstance, unsigned int uID, char *lpBuffer, int nBufferMax)
{
    if (lpBuffer == NULL || nBufferMax <= 0)
    {
        return 0;
    }
    int length = 0;
    if (hInstance == module() && uID >= 800 && uID < 800 + sizeof(captions) / sizeof(captions[0]))
    {
        length = strlen(captions[uID - 800]);
        if (length > nBufferMax - 1)
        {
            length = nBufferMax - 1;
        }
        memcpy(lpBuffer, captions[uID - 800], length);
    }
    lpBuffer[length] = '\0';
    return length;
}
