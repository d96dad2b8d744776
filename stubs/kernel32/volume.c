/* Stand-in for the one kernel32.dll function the agent calls, GetVolumePathNameW, which Mono
 * lacks; vcdbaPSlib.dll.config maps kernel32.dll to this library. Strings are UTF-16, as on
 * Windows. The volume of a path inside a VV folder of the array stand-in
 * ($RMSQL_STANDIN/inserv/vv/<VV>/) is that VV folder, with its closing separator; the volume of
 * any other path is the root "/". Returns non-zero on success, 0 when the path is empty or the
 * volume does not fit in the buffer. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static int is_separator(uint16_t c) { return c == '/' || c == '\\'; }

int GetVolumePathNameW(const uint16_t *path, uint16_t *volume, int length)
{
    const char *standin = getenv("RMSQL_STANDIN");
    char vvs[4096];
    size_t n = 0, i, end = 1;

    if (path == NULL || path[0] == 0 || volume == NULL)
        return 0;
    if (standin != NULL && standin[0] != 0)
    {
        n = strlen(standin);
        while (n > 1 && standin[n - 1] == '/')
            n--;
        if (n + sizeof "/inserv/vv/" > sizeof vvs)
            return 0;
        memcpy(vvs, standin, n);
        strcpy(vvs + n, "/inserv/vv/");
        n = strlen(vvs);
        /* The path lies in a VV folder when it starts with the VV folders' parent, followed by
         * a VV name and a separator (or the end of the path). */
        for (i = 0; i < n && path[i] != 0; i++)
            if (!(path[i] == (uint16_t)vvs[i] || (vvs[i] == '/' && is_separator(path[i]))))
                break;
        if (i == n && path[n] != 0 && !is_separator(path[n]))
        {
            for (end = n; path[end] != 0 && !is_separator(path[end]); end++)
                ;
            end++;
        }
    }
    if ((int)end + 1 > length)
        return 0;
    memcpy(volume, path, (end - 1) * sizeof *volume);
    volume[end - 1] = '/';
    volume[end] = 0;
    return 1;
}
