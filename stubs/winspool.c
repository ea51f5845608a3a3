/* Stand-in for the Windows spooler's raw API (winspool.Drv) on Debian: the calls
 * that PrintService makes to send ESC/POS bytes, handed to CUPS as a raw job.
 * Built by with-stubs.sh into libwinspool.Drv.so, found through LD_LIBRARY_PATH. */
#include <cups/cups.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *doc_name; char *output_file; char *data_type; } DOC_INFO_1;
typedef struct { char *name; int job; } printer;

int OpenPrinterA(const char *name, void **handle, void *defaults)
{
    cups_dest_t *dest = name ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL) : NULL;
    if (!dest)
        return 0;
    cupsFreeDests(1, dest);
    printer *p = calloc(1, sizeof *p);
    p->name = strdup(name);
    *handle = p;
    return 1;
}

int StartDocPrinterA(printer *p, int level, DOC_INFO_1 *info)
{
    const char *title = info && info->doc_name ? info->doc_name : "raw";
    p->job = cupsCreateJob(CUPS_HTTP_DEFAULT, p->name, title, 0, NULL);
    if (p->job > 0 && cupsStartDocument(CUPS_HTTP_DEFAULT, p->name, p->job, title,
                                        CUPS_FORMAT_RAW, 1) == HTTP_STATUS_CONTINUE)
        return p->job;
    return p->job = 0;
}

int StartPagePrinter(printer *p) { return p->job > 0; }

int WritePrinter(printer *p, const void *bytes, int count, int *written)
{
    *written = 0;
    if (p->job <= 0 || cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, count) != HTTP_STATUS_CONTINUE)
        return 0;
    *written = count;
    return 1;
}

int EndPagePrinter(printer *p) { return p->job > 0; }

int EndDocPrinter(printer *p)
{
    return p->job > 0 && cupsFinishDocument(CUPS_HTTP_DEFAULT, p->name) == IPP_STATUS_OK;
}

int ClosePrinter(printer *p)
{
    free(p->name);
    free(p);
    return 1;
}
