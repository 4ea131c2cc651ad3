/*
 * Stand-in for the two Win32 calls that 003's GetSmartWareVersion makes through DllImport:
 * shell32's SHGetSpecialFolderPath and kernel32's GetFileAttributes. Mono maps both DLL names to
 * this library with the dllmap in Upgrader.dll.config.
 *
 * The Program Files folders come from the environment variables Windows itself sets:
 * ProgramFiles(x86) for CSIDL_PROGRAM_FILESX86 and ProgramFiles for CSIDL_PROGRAM_FILES.
 * Paths handed to GetFileAttributes may hold backslashes, the Windows separator; they are read
 * as '/'.
 */
#include <limits.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MAX_PATH 260
#define CSIDL_PROGRAM_FILES 0x26
#define CSIDL_PROGRAM_FILESX86 0x2A
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define INVALID_FILE_ATTRIBUTES (-1)

/*
 * Copies the folder of the CSIDL number into path (MAX_PATH characters). Returns nonzero on
 * success, and 0 where the folder is not set, as Windows does for the x86 folder on a 32-bit
 * system. fCreate is not needed: the folder is never created.
 */
int SHGetSpecialFolderPath(void *hwndOwner, char *path, int nFolder, int fCreate)
{
    const char *folder = NULL;
    (void)hwndOwner;
    (void)fCreate;
    if (nFolder == CSIDL_PROGRAM_FILESX86)
        folder = getenv("ProgramFiles(x86)");
    else if (nFolder == CSIDL_PROGRAM_FILES)
        folder = getenv("ProgramFiles");
    if (folder == NULL || folder[0] == '\0' || strlen(folder) >= MAX_PATH)
        return 0;
    strcpy(path, folder);
    return 1;
}

/*
 * Returns FILE_ATTRIBUTE_DIRECTORY for a folder, FILE_ATTRIBUTE_NORMAL for a file and
 * INVALID_FILE_ATTRIBUTES for a path that does not exist.
 */
int GetFileAttributes(const char *lpFileName)
{
    char name[PATH_MAX];
    struct stat st;
    char *c;
    if (strlen(lpFileName) >= sizeof name)
        return INVALID_FILE_ATTRIBUTES;
    strcpy(name, lpFileName);
    for (c = name; *c; c++)
        if (*c == '\\')
            *c = '/';
    if (stat(name, &st) != 0)
        return INVALID_FILE_ATTRIBUTES;
    if (S_ISDIR(st.st_mode))
        return FILE_ATTRIBUTE_DIRECTORY;
    return FILE_ATTRIBUTE_NORMAL;
}
