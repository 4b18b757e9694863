/* Stand-in for the Windows print spooler (winspool.drv) with a RenreVo Rogue
   printer on each port, so that RogueFirmwareUpdater runs on Linux under Mono.
   A printer is a folder under $ROGUE_PRINTERS, named as the printer; its
   printer.cfg holds DRIVER, MODEL, SERIALNUMBER, FWPRIMARY, FWSECONDARY,
   FWBOOTLOADER, LANGUAGE and OFFLINE=1 as KEY=VALUE lines. What is written is
   the printer's PJL stream: FSDOWNLOAD files land under the folder (a:/x as
   a/x), other commands in its pjl.log, and answers wait for ReadPrinter.
   Build: gcc -shared -fPIC -o libwinspool.Drv.so winspool.c */
#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef unsigned int DWORD;
typedef int BOOL;

typedef struct
{
    char *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    char *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_PRINTER_NAME 1801
#define PRINTER_ATTRIBUTE_WORK_OFFLINE 0x400
#define UEL "\x1b%-12345X"

typedef struct Printer
{
    char name[256], dir[4096];
    FILE *download;         /* file an FSDOWNLOAD is filling */
    long left;              /* its bytes still to come */
    char line[4096];        /* PJL line coming in */
    size_t len;
    char answer[4096];      /* what ReadPrinter hands back */
    struct Printer *next;
} Printer;

static Printer *printers;

/* KEY's value in the printer's printer.cfg, "" when absent */
static char *cfg(Printer *p, const char *key, char *val, size_t size)
{
    char buf[4608];
    size_t n = strlen(key);
    snprintf(buf, sizeof buf, "%s/printer.cfg", p->dir);
    FILE *f = fopen(buf, "r");
    val[0] = 0;
    while (f && fgets(buf, sizeof buf, f))
    {
        if (!strncmp(buf, key, n) && buf[n] == '=')
        {
            buf[strcspn(buf, "\r\n")] = 0;
            snprintf(val, size, "%s", buf + n + 1);
            break;
        }
    }
    if (f)
        fclose(f);
    return val;
}

static int offline(Printer *p)
{
    char val[8];
    return !strcmp(cfg(p, "OFFLINE", val, sizeof val), "1");
}

/* the path in the printer's folder of NAME="a:/path" */
static int pjlName(Printer *p, const char *line, char *path, size_t size)
{
    const char *s = strstr(line, "NAME=\""), *e;
    if (!s || s[6] == 0 || s[7] != ':' || !(e = strchr(s + 8, '"')))
        return 0;
    snprintf(path, size, "%s/%c%.*s", p->dir, s[6], (int)(e - s - 8), s + 8);
    return 1;
}

static void command(Printer *p, const char *line)
{
    static const char *keys[] = { "MODEL", "SERIALNUMBER", "FWPRIMARY", "FWSECONDARY", "FWBOOTLOADER" };
    char out[sizeof p->answer], val[256], path[8192], entry[8448];
    size_t n = snprintf(out, sizeof out, "%s\r\n", line);
    struct stat st;
    struct dirent *e;
    DIR *d;

    if (!strcmp(line, "@PJL INFO VERSIONS"))
    {
        for (int i = 0; i < 5; i++)
            n += snprintf(out + n, sizeof out - n, "%s=%s\r\n", keys[i], cfg(p, keys[i], val, sizeof val));
    }
    else if (!strncmp(line, "@PJL DINQUIRE ", 14))
    {
        n += snprintf(out + n, sizeof out - n, "%s\r\n", cfg(p, line + 14, val, sizeof val));
    }
    else if (!strncmp(line, "@PJL FSDIRLIST ", 15) && pjlName(p, line, path, sizeof path))
    {
        for (d = opendir(path); d && (e = readdir(d)) && n < sizeof out - 1; )
        {
            snprintf(entry, sizeof entry, "%s/%s", path, e->d_name);
            if (strcmp(e->d_name, ".") && strcmp(e->d_name, "..") && !stat(entry, &st))
                n += S_ISDIR(st.st_mode) ? snprintf(out + n, sizeof out - n, "%s TYPE=DIR\r\n", e->d_name)
                    : snprintf(out + n, sizeof out - n, "%s TYPE=FILE SIZE=%ld\r\n", e->d_name, (long)st.st_size);
        }
        if (d)
            closedir(d);
    }
    else if (!strncmp(line, "@PJL FSDOWNLOAD ", 16) && pjlName(p, line, path, sizeof path))
    {
        for (char *s = strchr(path + 1, '/'); s; s = strchr(s + 1, '/'))
        {
            *s = 0;
            mkdir(path, 0755);
            *s = '/';
        }
        const char *size = strstr(line, "SIZE=");
        p->download = fopen(path, "wb");
        p->left = size ? atol(size + 5) : 0;
        if (p->left <= 0 && p->download)
        {
            fclose(p->download);
            p->download = NULL;
        }
        return;
    }
    else
    {
        snprintf(path, sizeof path, "%s/pjl.log", p->dir);
        FILE *f = fopen(path, "a");
        if (f)
        {
            fprintf(f, "%s\n", line);
            fclose(f);
        }
        return;
    }
    /* an unplugged printer never answers */
    if (!offline(p) && n < sizeof out - 1)
        snprintf(p->answer, sizeof p->answer, "%s\f", out);
}

/* the byte stream as the printer's port sees it */
static void receive(Printer *p, const unsigned char *buf, size_t size)
{
    for (size_t i = 0; i < size; i++)
    {
        if (p->left > 0)
        {
            size_t k = size - i < (size_t)p->left ? size - i : (size_t)p->left;
            if (p->download)
                fwrite(buf + i, 1, k, p->download);
            p->left -= k;
            i += k - 1;
            if (p->left == 0 && p->download)
            {
                fclose(p->download);
                p->download = NULL;
            }
        }
        else if (buf[i] == '\n')
        {
            p->line[p->len] = 0;
            if (p->len > 0 && p->line[p->len - 1] == '\r')
                p->line[p->len - 1] = 0;
            p->len = 0;
            if (!strncmp(p->line, "@PJL", 4))
                command(p, p->line);
        }
        else if (p->len < sizeof p->line - 1)
        {
            p->line[p->len++] = buf[i];
            /* UEL: a new PJL line, what came before was print data */
            if (p->len >= 9 && !memcmp(p->line + p->len - 9, UEL, 9))
                p->len = 0;
        }
    }
}

BOOL OpenPrinterA(const char *name, Printer **phPrinter, void *pDefault)
{
    char dir[4096];
    const char *root = getenv("ROGUE_PRINTERS");
    struct stat st;
    Printer *p;
    snprintf(dir, sizeof dir, "%s/%s", root ? root : ".", name ? name : "");
    if (!name || !*name || stat(dir, &st) || !S_ISDIR(st.st_mode))
    {
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    for (p = printers; p && strcmp(p->dir, dir); p = p->next)
        ;
    if (!p)
    {
        p = calloc(1, sizeof *p);
        snprintf(p->name, sizeof p->name, "%s", name);
        snprintf(p->dir, sizeof p->dir, "%s", dir);
        p->next = printers;
        printers = p;
    }
    *phPrinter = p;
    return 1;
}

BOOL GetPrinterA(Printer *p, DWORD level, unsigned char *buf, DWORD cbBuf, DWORD *pcbNeeded)
{
    char driver[256];
    size_t nameSize = strlen(p->name) + 1, driverSize = strlen(cfg(p, "DRIVER", driver, sizeof driver)) + 1;
    PRINTER_INFO_2 *info = (PRINTER_INFO_2 *)buf;
    *pcbNeeded = sizeof *info + nameSize + driverSize;
    if (level != 2 || !buf || cbBuf < *pcbNeeded)
    {
        errno = level != 2 ? ERROR_INVALID_LEVEL : ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memset(info, 0, sizeof *info);
    info->pPrinterName = memcpy(buf + sizeof *info, p->name, nameSize);
    info->pDriverName = memcpy(buf + sizeof *info + nameSize, driver, driverSize);
    info->Attributes = offline(p) ? PRINTER_ATTRIBUTE_WORK_OFFLINE : 0;
    return 1;
}

DWORD StartDocPrinterA(Printer *p, DWORD level, void *pDocInfo)
{
    return 1;
}

BOOL StartPagePrinter(Printer *p)
{
    return 1;
}

BOOL WritePrinter(Printer *p, const unsigned char *buf, DWORD cbBuf, DWORD *pcWritten)
{
    receive(p, buf, cbBuf);
    *pcWritten = cbBuf;
    return 1;
}

BOOL ReadPrinter(Printer *p, char *buf, DWORD cbBuf, DWORD *pNoBytesRead)
{
    size_t n = strlen(p->answer);
    *pNoBytesRead = n < cbBuf ? n : cbBuf;
    memcpy(buf, p->answer, *pNoBytesRead);
    p->answer[0] = 0;
    return 1;
}

BOOL EndPagePrinter(Printer *p)
{
    return 1;
}

BOOL EndDocPrinter(Printer *p)
{
    return 1;
}

BOOL ClosePrinter(Printer *p)
{
    return 1;
}
