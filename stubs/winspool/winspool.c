/* SUPLENTE de la cola de impresión de Windows (winspool.drv), sólo con lo que declara RawPrinter.
   Las impresoras son las carpetas de $MELRIVAN_IMPRESORAS (si no, ~/Impresoras): abrir una que
   no tiene carpeta falla, como en Windows con una impresora desconocida, y cada documento queda
   byte a byte en un archivo nuevo de esa carpeta con el nombre del documento.
   Mono pasa las cadenas en UTF-16 y busca los nombres …W de las funciones con CharSet.Unicode. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { char dir[4096]; FILE *doc; } printer;
typedef struct { const uint16_t *name, *output, *type; } doc_info_1;

/* UTF-16 a UTF-8; las barras no pasan, para que el nombre no salga de la carpeta. */
static void utf8(const uint16_t *s, char *out, size_t size) {
  size_t n = 0;
  for (; s && *s && n + 5 < size; s++) {
    uint32_t c = *s;
    if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
    if (c == '/') c = '_';
    if (c < 0x80) out[n++] = (char)c;
    else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
    else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
  }
  out[n] = 0;
}

int OpenPrinterW(const uint16_t *name, printer **handle, void *defaults) {
  char nm[1024];
  const char *root = getenv("MELRIVAN_IMPRESORAS");
  printer *p = calloc(1, sizeof *p);
  struct stat st;
  utf8(name, nm, sizeof nm);
  if (root && *root) snprintf(p->dir, sizeof p->dir, "%s/%s", root, nm);
  else snprintf(p->dir, sizeof p->dir, "%s/Impresoras/%s", getenv("HOME"), nm);
  if (!*nm || strcmp(nm, ".") == 0 || strcmp(nm, "..") == 0 || stat(p->dir, &st) != 0 || !S_ISDIR(st.st_mode)) {
    free(p);
    *handle = NULL;
    errno = ENOENT;
    return 0;
  }
  *handle = p;
  return 1;
}

int ClosePrinter(printer *p) {
  if (p && p->doc) fclose(p->doc);
  free(p);
  return 1;
}

int StartDocPrinterW(printer *p, int level, doc_info_1 *info) {
  char nm[1024], path[8192];
  static int job;
  utf8(info->name, nm, sizeof nm);
  if (!*nm) strcpy(nm, "documento");
  snprintf(path, sizeof path, "%s/%s", p->dir, nm);
  for (int i = 2; access(path, F_OK) == 0; i++) snprintf(path, sizeof path, "%s/%s (%d)", p->dir, nm, i);
  if (!(p->doc = fopen(path, "wb"))) return 0;
  return ++job;
}

int StartPagePrinter(printer *p) { return 1; }
int EndPagePrinter(printer *p) { return 1; }

int WritePrinter(printer *p, const void *bytes, int count, int *written) {
  *written = p->doc ? (int)fwrite(bytes, 1, count, p->doc) : 0;
  return *written == count;
}

int EndDocPrinter(printer *p) {
  int ok = p->doc && fclose(p->doc) == 0;
  p->doc = NULL;
  return ok;
}
