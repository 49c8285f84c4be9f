/*
 * Stand-in for HSPSMART.DLL, the Windows-only DLL that reads drives through Windows device I/O.
 * It reads them from the file named by SMART_DISKS: "[disk]" starts a drive, "NAME=value" gives
 * its value for an INFO name, "#" starts a comment. IDENTIFYDEVICE, SMARTREADDATA and
 * SMARTREADTHRESHOLD are hex bytes (spaces allowed) that begin the 512-byte sector.
 */
#include <iconv.h>
#include <limits.h>
#include <spawn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define CHECKDLL_VALUE 1
#define MAX_HANDLES 16
#define SECTOR 512
#define TABLE_END (2 + 30 * 12)   /* 30 entries of 12 bytes from offset 2 */
#define NULL_HANDLE (-1)
#define OUT_OF_RANGE (-2)
#define NOT_FOUND (-3)

enum { UNKNOWN, GOOD, CAUTION, BAD };

/* The INFO ids, in the wrapper's order. */
static const char *const names[] =
{
    "MODEL", "SERIALNUMBER", "FIRMWAREREV", "INTERFACE", "ENCLOSURE", "COMMANDTYPESTRING", "DRIVEMAP",
    "TOTALDISKSIZE", "TEMPERATURE", "LIFE", "ISSSD", "ISNVME",
    "INTERFACETYPE", "COMMANDTYPE", "PHYSICALDRIVEID", "SCSIPORT", "SCSITARGETID", "SCSIBUS", "BUFFERSIZE",
    "NOMINALMEDIAROTATIONRATE", "IS_LOGICALSECTORSIZE", "PHYSICALSECTORSIZE",
    "ISVOLATILEWRITECACHEPRESENT", "ISTRIMSUPPORTED", "ISNVMETHRESHOLDSUPPORTED",
    "ISNVMETHERMALMANAGEMENTSUPPORTED", "ISSTREAMINGSUPPORTED", "ISGPLSUPPORTED", "ISDEVICESLEEPSUPPORTED",
    "HOSTREADSWRITESUNIT", "NANDWRITESUNIT", "HOSTREADS", "HOSTWRITES", "NANDWRITES", "WEARLEVELINGCOUNT",
    "POWERONCOUNT", "DETECTEDPOWERONHOURS", "MEASUREDPOWERONHOURS",
    "NUMBEROFSECTORS", "SECTOR48", "NVCACHESIZE", "TEMPERATUREMULTIPLIER",
    "MAXTRANSFERMODE", "CURRENTTRANSFERMODE", "MAJORVERSION", "MINORVERSION", "SSDVENDORSTRING",
    "DEVICENOMINALFORMFACTOR", "SMARTKEYNAME", "PNPDEVICEID",
    "IDENTIFYDEVICE", "SMARTREADDATA", "SMARTREADTHRESHOLD"
};
#define INFO_MAX ((int)(sizeof names / sizeof names[0]))

struct drive
{
    char *val[INFO_MAX];    /* NULL where the entry has no line */
    int thr[4];             /* SetThreshold's 05, C5, C6 and life; 0 is off */
};

struct context
{
    int used;
    int usb;
    int flags[5];           /* the last DiskScan's */
    int count;
    struct drive *drives;
};

static struct context contexts[MAX_HANDLES];

static int info_id(const char *name)
{
    for (int k = 0; k < INFO_MAX; k++) if (strcmp(names[k], name) == 0) return k;
    return -1;
}

static const char *get(const struct drive *d, const char *name)
{
    return d->val[info_id(name)];
}

static int is_nvme(const struct drive *d)
{
    return get(d, "ISNVME") && atoi(get(d, "ISNVME")) == 1;
}

/* Decodes a sector's hex bytes; the rest stays zero. */
static void sector(const char *hex, unsigned char *s)
{
    int n = 0, used;
    memset(s, 0, SECTOR);
    while (hex && n < SECTOR && sscanf(hex, " %2hhx%n", &s[n], &used) == 1)
    {
        n++;
        hex += used;
    }
}

static void free_drives(struct drive *d, int n)
{
    for (int i = 0; i < n; i++) for (int k = 0; k < INFO_MAX; k++) free(d[i].val[k]);
    free(d);
}

/* Reads the file afresh and keeps the drives a scan finds: USB ones only with a USB mask. */
static int read_disks(const struct context *c, struct drive **out)
{
    const char *path = getenv("SMART_DISKS");
    FILE *f = path ? fopen(path, "r") : NULL;
    struct drive *d = NULL;
    int n = 0, kept = 0;
    char line[8192];
    while (f && fgets(line, sizeof line, f))
    {
        char *eq = strchr(line, '=');
        line[strcspn(line, "\r\n")] = 0;
        if (strcmp(line, "[disk]") == 0)
        {
            d = realloc(d, (n + 1) * sizeof *d);
            memset(&d[n++], 0, sizeof *d);
        }
        else if (line[0] != '#' && eq && n > 0)
        {
            *eq = 0;
            int k = info_id(line);
            if (k >= 0)
            {
                free(d[n - 1].val[k]);
                d[n - 1].val[k] = strdup(eq + 1);
            }
        }
    }
    if (f) fclose(f);
    for (int i = 0; i < n; i++)
    {
        const char *iface = get(&d[i], "INTERFACE");
        if (iface && strcmp(iface, "USB") == 0 && !c->usb)
        {
            for (int k = 0; k < INFO_MAX; k++) free(d[i].val[k]);
        }
        else
        {
            d[kept++] = d[i];
        }
    }
    *out = d;
    return kept;
}

static struct context *context(int h)
{
    return (h >= 0 && h < MAX_HANDLES && contexts[h].used) ? &contexts[h] : NULL;
}

static struct drive *drive(int h, int disk, int *ret)
{
    struct context *c = context(h);
    *ret = !c ? NULL_HANDLE : (disk < 0 || disk >= c->count) ? OUT_OF_RANGE : 0;
    return *ret ? NULL : &c->drives[disk];
}

static const char *value(int h, int disk, int info, int *ret)
{
    struct drive *d = drive(h, disk, ret);
    if (d && (info < 0 || info >= INFO_MAX || !d->val[info])) *ret = NOT_FOUND;
    return *ret ? NULL : d->val[info];
}

static void convert(const char *to, const char *from, char *in, size_t inleft, char *out, size_t outleft)
{
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &in, &inleft, &out, &outleft);
    iconv_close(cd);
}

int CheckDLL(void)
{
    return CHECKDLL_VALUE;
}

int GetHSPSMARTBits(void)
{
    return (int)sizeof(void *) * 8;
}

int GetInfoMax(void)
{
    return INFO_MAX;
}

int IsCurrentUserLocalAdministrator(void)
{
    return geteuid() == 0;
}

/* Restarts this program through sudo with the given arguments, passing SMART_DISKS on. */
int ShellExecuteExAdminW(const unsigned short *args)
{
    extern char **environ;
    char exe[PATH_MAX] = "", text[4096] = "";
    char *argv[64] = { "sudo", "-n", "--preserve-env=SMART_DISKS", exe };
    int argc = 4;
    size_t len = 0;
    pid_t pid;
    while (args[len]) len++;
    convert("UTF-8", "UTF-16LE", (char *)args, len * 2, text, sizeof text - 1);
    if (readlink("/proc/self/exe", exe, sizeof exe - 1) < 0) return -1;
    for (char *a = strtok(text, " "); a && argc < 63; a = strtok(NULL, " ")) argv[argc++] = a;
    return posix_spawnp(&pid, "sudo", NULL, NULL, argv, environ) == 0 ? 0 : -1;
}

int Open(void)
{
    for (int h = 0; h < MAX_HANDLES; h++)
    {
        if (!contexts[h].used)
        {
            memset(&contexts[h], 0, sizeof contexts[h]);
            contexts[h].used = 1;
            return h;
        }
    }
    return NULL_HANDLE;
}

int Close(int h)
{
    struct context *c = context(h);
    if (!c) return NULL_HANDLE;
    free_drives(c->drives, c->count);
    c->used = 0;
    return 0;
}

int SetUSB1394(int h, int flag)
{
    struct context *c = context(h);
    if (!c) return NULL_HANDLE;
    c->usb = flag;
    return 0;
}

/* No RAID or pass-through here: both only check the handle. */
int SetCsmiType(int h, int type)
{
    return context(h) ? 0 : NULL_HANDLE;
}

int SetAtaPassThroughSmart(int h, int flag)
{
    return context(h) ? 0 : NULL_HANDLE;
}

/* Returns the count of drives found. */
int DiskScan(int h, int wmi, int advanced, int hd204ui, int adata, int hide)
{
    struct context *c = context(h);
    int flags[5] = { wmi, advanced, hd204ui, adata, hide };
    if (!c) return NULL_HANDLE;
    memcpy(c->flags, flags, sizeof flags);
    free_drives(c->drives, c->count);
    c->count = read_disks(c, &c->drives);
    return c->count;
}

int GetScanFlag(int h, int index)
{
    struct context *c = context(h);
    return c ? c->flags[index] : 0;
}

int GetCount(int h)
{
    struct context *c = context(h);
    return c ? c->count : 0;
}

int SetThreshold(int h, int disk, int reallocated, int pending, int uncorrectable, int life)
{
    int ret, v[4] = { reallocated, pending, uncorrectable, life };
    struct drive *d = drive(h, disk, &ret);
    for (int k = 0; d && k < 4; k++) if (v[k] >= 0 && v[k] <= 255) d->thr[k] = v[k];
    return ret;
}

int GetInfoString(int h, int disk, int info, unsigned short *buf, int size)
{
    int ret;
    const char *v = value(h, disk, info, &ret);
    memset(buf, 0, size * sizeof *buf);
    if (v) convert("UTF-16LE", "UTF-8", (char *)v, strlen(v), (char *)buf, (size - 1) * sizeof *buf);
    return ret;
}

int GetInfoInt64(int h, int disk, int info, long long *out)
{
    int ret;
    const char *v = value(h, disk, info, &ret);
    *out = v ? strtoll(v, NULL, 10) : 0;
    return ret;
}

int GetInfoDouble(int h, int disk, int info, double *out)
{
    int ret;
    const char *v = value(h, disk, info, &ret);
    *out = v ? strtod(v, NULL) : 0;
    return ret;
}

/* Returns the sector size; copies the sector when buf is given. */
int GetInfoStruct(int h, int disk, int info, unsigned char *buf, int size)
{
    int ret;
    unsigned char s[SECTOR];
    const char *v = value(h, disk, info, &ret);
    if (!v) return ret;
    sector(v, s);
    if (buf) memcpy(buf, s, size < SECTOR ? size : SECTOR);
    return SECTOR;
}

/* ATA: BAD when an attribute is below its threshold; CAUTION when 05, C5 or C6 reaches its set
   count or life its set %; UNKNOWN with no attribute. NVMe: BAD on a critical warning. */
int CheckDiskStatus(int h, int disk)
{
    int ret, found = 0;
    unsigned char data[SECTOR], thr[SECTOR];
    struct drive *d = drive(h, disk, &ret);
    if (!d) return ret;
    sector(get(d, "SMARTREADDATA"), data);
    sector(get(d, "SMARTREADTHRESHOLD"), thr);
    int life = get(d, "LIFE") ? atoi(get(d, "LIFE")) : -1;
    int caution = life >= 0 && d->thr[3] && life <= d->thr[3];
    if (is_nvme(d)) return data[0] ? BAD : caution ? CAUTION : GOOD;
    for (const unsigned char *a = data + 2; a < data + TABLE_END; a += 12)
    {
        if (!a[0]) continue;
        found = 1;
        for (const unsigned char *t = thr + 2; t < thr + TABLE_END; t += 12)
        {
            if (t[0] == a[0] && t[1] && a[3] < t[1]) return BAD;
        }
        long long raw = 0;
        memcpy(&raw, a + 5, 6);   /* six bytes, little-endian */
        int limit = a[0] == 0x05 ? d->thr[0] : a[0] == 0xC5 ? d->thr[1] : a[0] == 0xC6 ? d->thr[2] : 0;
        if (limit && raw >= limit) caution = 1;
    }
    return !found ? UNKNOWN : caution ? CAUTION : GOOD;
}

/* Both read the drive's entry again; the thresholds stay. */
static int update(int h, int disk)
{
    int ret;
    struct drive *d = drive(h, disk, &ret), *fresh;
    if (!d) return ret;
    int n = read_disks(context(h), &fresh);
    for (int k = 0; disk < n && k < INFO_MAX; k++)
    {
        char *v = d->val[k];
        d->val[k] = fresh[disk].val[k];
        fresh[disk].val[k] = v;
    }
    free_drives(fresh, n);
    return disk < n ? 0 : NOT_FOUND;
}

int UpdateIdInfo(int h, int disk)
{
    return update(h, disk);
}

int UpdateSmartInfo(int h, int disk)
{
    return update(h, disk);
}
