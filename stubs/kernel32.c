/*
 * Stand-in for Windows' kernel32.dll GetLongPathName, which Atualizador.JogoAberto calls through
 * DllImport. Under Mono, kernel32.dll resolves to the running process, so this library is put in
 * with LD_PRELOAD. Linux has no 8.3 short names: the long name of a path is the path itself.
 * Build: gcc -shared -fPIC -o stubs/kernel32.so stubs/kernel32.c
 */
#include <stdint.h>

/* UTF-16 in, UTF-16 out. Returns the length written (without the terminator), or, when the
 * buffer is too small, the size needed (with the terminator), as Windows does. */
uint32_t GetLongPathName(const uint16_t *curto, uint16_t *longo, uint32_t tamanho)
{
    uint32_t n = 0;
    if (curto == 0) return 0;
    while (curto[n]) n++;
    if (n + 1 > tamanho) return n + 1;
    for (uint32_t i = 0; i <= n; i++) longo[i] = curto[i];
    return n;
}
