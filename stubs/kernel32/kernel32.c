/* Sustituto de kernel32 para los sistemas que no son Windows: Mono resuelve DllImport("kernel32")
 * a este libkernel32.so, que Pildora.csproj compila junto al exe. Solo lo que Program.cs llama.
 * La DLL de Windows no se mapea: nada aqui llama dentro de ella. */
#include <stdint.h>
#include <stdio.h>

/* LoadLibrary(LPCWSTR): un asa no nula si el fichero se puede abrir; si no, NULL y errno. */
void *LoadLibrary(const uint16_t *path)
{
    char p[4096];
    size_t n = 0;
    for (; *path && n < sizeof p - 4; path++) {
        uint16_t c = *path;
        if (c < 0x80) {
            p[n++] = (char)c;
        } else if (c < 0x800) {
            p[n++] = (char)(0xC0 | c >> 6);
            p[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            p[n++] = (char)(0xE0 | c >> 12);
            p[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            p[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    p[n] = 0;
    return fopen(p, "rb");
}

/* SetDllDirectory: nada que buscar aqui; TRUE como en Windows. */
int SetDllDirectory(const uint16_t *path)
{
    (void)path;
    return 1;
}
