/* Stand-in for Windows' shell32.dll: only SHGetSpecialFolderPath, for CSIDL_SYSTEMX86 (0x29),
 * which gives the folder SysWOW64 under the folder named by the SystemRoot environment variable.
 * Any other folder, or no SystemRoot, leaves the buffer empty and returns false.
 * Build: gcc -shared -fPIC -o stubs/libshell32.so stubs/shell32.c */
#include <stdio.h>
#include <stdlib.h>

#define CSIDL_SYSTEMX86 0x29
#define MAX_PATH 260

int SHGetSpecialFolderPath(void *hwndOwner, char *path, int nFolder, int fCreate)
{
    const char *root = getenv("SystemRoot");

    path[0] = '\0';
    if (nFolder != CSIDL_SYSTEMX86 || root == NULL)
    {
        return 0;
    }

    return snprintf(path, MAX_PATH, "%s/SysWOW64", root) < MAX_PATH;
}
