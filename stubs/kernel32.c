/* Stand-in for Windows' kernel32 GetLongPathNameW, which Mono lacks; stubs/run builds it and preloads it into mono.
   Linux has no short 8.3 names, so the long form of an existing path is the path itself. Strings are UTF-16, as Mono passes them for CharSet.Unicode. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

uint32_t GetLongPathNameW(const uint16_t *path, uint16_t *buffer, uint32_t size) {
    uint32_t n = 0, i;
    while (path[n]) n++;
    size_t in = 2 * n, out = 4 * n + 1;
    char *utf8 = malloc(out), *from = (char *)path, *to = utf8;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &from, &in, &to, &out);
    iconv_close(cd);
    *to = 0;
    int exists = access(utf8, F_OK) == 0;
    free(utf8);
    if (!exists) return 0;
    if (size <= n) return n + 1;
    for (i = 0; i <= n; i++) buffer[i] = path[i];
    return n;
}
