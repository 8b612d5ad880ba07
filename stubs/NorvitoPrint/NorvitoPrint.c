/* Stand-in for the NorvitoPrint HTML printing library (hc-print-dll/NorvitoPrint.dll, not served here), for Linux:
   the print calls write the HTML they receive to the requested output file, or to <program folder>/spool/ when none is given,
   and GetComputerID returns this machine's /etc/machine-id. Build (from this folder):
   gcc -shared -fPIC -O2 -o NorvitoPrint.dll NorvitoPrint.c -ldl
   and place the result at <app output folder>/hc-print-dll/NorvitoPrint.dll. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

/* The C# side marshals bool as a 4-byte BOOL and strings as UTF-16 (CharSet.Unicode); wchar_t is 4 bytes here, so uint16_t. */
typedef int32_t BOOL32;
typedef uint16_t wchar16;

typedef struct { int16_t sWidth, sHeight; BOOL32 bLandscape; } PAGE_SETTING;
typedef struct { int32_t left, top, right, bottom; } RECT32;
typedef struct { int32_t cx, cy; } SIZE32;
typedef struct {
    const wchar16 *printerName, *documentName, *outputFile;
    PAGE_SETTING pageSetting;
    RECT32 margin, padding;
    SIZE32 offset;
    BOOL32 clip, singlePage;
    int32_t thumbnail;
} PRINT_SETTING;
typedef struct { const wchar16 *mainHtml, *foregroundHtml; } PRINT_DOC_HTML;

/* UTF-16 to a malloc'd UTF-8 string ("" for NULL). */
static char *utf8(const wchar16 *s)
{
    size_t n = 0, o = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 0x3F); out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

/* A BSTR as .NET allocates and frees it on Unix: malloc'd block, pointer-sized header whose last 4 bytes hold the byte length,
   then the UTF-16 text and a 0. Only ASCII is needed here. */
static wchar16 *bstr(const char *ascii)
{
    size_t n = strlen(ascii);
    char *block = malloc(sizeof(void *) + (n + 1) * 2);
    if (!block) return NULL;
    wchar16 *s = (wchar16 *)(block + sizeof(void *));
    ((uint32_t *)s)[-1] = (uint32_t)(n * 2);
    for (size_t i = 0; i <= n; i++) s[i] = (unsigned char)ascii[i];
    return s;
}

/* <folder holding hc-print-dll>/spool/<document>-<time>-<n>.html */
static char *spool_path(const char *document)
{
    static int counter;
    Dl_info info;
    char base[4096] = ".";
    if (dladdr((void *)spool_path, &info) && info.dli_fname) {
        snprintf(base, sizeof base, "%s", info.dli_fname);
        for (int up = 0; up < 2; up++) { char *slash = strrchr(base, '/'); if (slash) *slash = 0; else strcpy(base, "."); }
    }
    strcat(base, "/spool");
    mkdir(base, 0777);
    char name[128];
    snprintf(name, sizeof name, "%.80s", document);
    for (char *p = name; *p; p++) if (*p == '/' || *p == '\\' || *p == ':') *p = '_';
    char *path = malloc(strlen(base) + 200);
    sprintf(path, "%s/%s-%ld-%d.html", base, name, (long)time(NULL), __sync_fetch_and_add(&counter, 1));
    return path;
}

/* Opens the output file (or a spool file) and writes a header comment naming the printer and job. */
static FILE *open_output(const wchar16 *printer, const wchar16 *document, const wchar16 *outputFile,
                         const PAGE_SETTING *page, int thumbnail, wchar16 **error)
{
    char *p = utf8(printer), *d = utf8(document), *o = utf8(outputFile);
    char *path = *o ? strdup(o) : spool_path(d);
    FILE *f = fopen(path, "wb");
    if (f) {
        fprintf(f, "<!-- NorvitoPrint stand-in: printer=\"%s\" document=\"%s\" page=%dx%d landscape=%d thumbnail=%d -->\n",
                p, d, page ? page->sWidth : 0, page ? page->sHeight : 0, page ? page->bLandscape : 0, thumbnail);
    } else if (error) {
        char msg[256];
        snprintf(msg, sizeof msg, "cannot write output file: %s", strerror(errno));
        *error = bstr(msg);
    }
    free(p); free(d); free(o); free(path);
    return f;
}

/* Writes the bodies up to the first NULL or empty one; fails when there is none (nothing to print). */
static BOOL32 print_bodies(const wchar16 *printer, const wchar16 *document, const wchar16 *outputFile,
                           const PAGE_SETTING *page, int thumbnail, const wchar16 **bodies, wchar16 **error)
{
    if (error) *error = NULL;
    if (!bodies || !bodies[0] || !bodies[0][0]) {
        if (error) *error = bstr("nothing to print");
        return 0;
    }
    FILE *f = open_output(printer, document, outputFile, page, thumbnail, error);
    if (!f) return 0;
    for (int i = 0; bodies && bodies[i] && bodies[i][0]; i++) {
        char *html = utf8(bodies[i]);
        fprintf(f, "%s\n", html);
        free(html);
    }
    fclose(f);
    return 1;
}

BOOL32 InitPrintLib(void) { return 1; }

void FreePrintLib(void) { }

BOOL32 PrintDocument(const wchar16 *printerName, const wchar16 *documentName, PAGE_SETTING *pageSetting,
                     RECT32 *margin, RECT32 *padding, SIZE32 *offset, BOOL32 clip, BOOL32 singlePage, int32_t thumbnail,
                     const wchar16 **printHtmlBodys, wchar16 **errorMsg)
{
    return print_bodies(printerName, documentName, NULL, pageSetting, thumbnail, printHtmlBodys, errorMsg);
}

BOOL32 PrintDocumentEx(const wchar16 *printerName, const wchar16 *documentName, const wchar16 *outputFile,
                       PAGE_SETTING *pageSetting, RECT32 *margin, RECT32 *padding, SIZE32 *offset,
                       BOOL32 clip, BOOL32 singlePage, int32_t thumbnail, const wchar16 **printHtmlBodys, wchar16 **errorMsg)
{
    return print_bodies(printerName, documentName, outputFile, pageSetting, thumbnail, printHtmlBodys, errorMsg);
}

/* Writes each document (main HTML, then its foreground after a marker) up to the first entry without main HTML. */
BOOL32 PrintDocumentEx2(PRINT_SETTING *ps, PRINT_DOC_HTML *printDocs, wchar16 **errorMsg)
{
    if (errorMsg) *errorMsg = NULL;
    FILE *f = open_output(ps->printerName, ps->documentName, ps->outputFile, &ps->pageSetting, ps->thumbnail, errorMsg);
    if (!f) return 0;
    for (int i = 0; printDocs && printDocs[i].mainHtml; i++) {
        char *html = utf8(printDocs[i].mainHtml);
        fprintf(f, "%s\n", html);
        free(html);
        if (printDocs[i].foregroundHtml) {
            html = utf8(printDocs[i].foregroundHtml);
            fprintf(f, "<!-- foreground -->\n%s\n", html);
            free(html);
        }
    }
    fclose(f);
    return 1;
}

BOOL32 GetComputerID(wchar16 **computerId)
{
    char id[128] = "";
    FILE *f = fopen("/etc/machine-id", "r");
    if (!f) f = fopen("/var/lib/dbus/machine-id", "r");
    if (f) { if (!fgets(id, sizeof id, f)) id[0] = 0; fclose(f); }
    id[strcspn(id, "\r\n")] = 0;
    *computerId = id[0] ? bstr(id) : NULL;
    return *computerId != NULL;
}
