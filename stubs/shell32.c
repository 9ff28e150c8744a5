/* Stand-in for the Windows shell (shell32.dll) on Linux: only SHGetFolderPath,
   which answers with the common documents folder, $PUBLIC/Documents. */
#include <stdio.h>
#include <stdlib.h>

int SHGetFolderPath(void *hwndOwner, int nFolder, void *hToken, unsigned int dwFlags, char *pszPath)
{
    const char *publicFolder = getenv("PUBLIC");
    if (publicFolder == NULL)
    {
        return (int)0x80004005; /* E_FAIL */
    }
    snprintf(pszPath, 260 /* MAX_PATH */, "%s/Documents", publicFolder);
    return 0;
}
