/*
 * Stand-in for PACS.dll, the maker's native DICOM network library. Built as an ELF shared object
 * named PACS.dll. It hands the work on to Debian's dcmtk command-line tools (package dcmtk):
 * echoscu for C-ECHO, findscu for the Modality Worklist C-FIND and dcmdump to read the answers.
 * The tools are started with posix_spawnp and an argument vector (no shell); their output goes
 * to /dev/null.
 *
 * Exports (cdecl):
 *   int RunDcmEcho(const char *ownAE, const char *ip, int port, const char *peerAE);
 *       // FileFormat/PACSSetupWindow.xaml.cs:21. 0 = the peer answered the echo, 1 = it did not.
 *   int QueryPACSWorklist(const char *rcsid, tPACSServerInfo *server, tPACSSearchInfo *search,
 *                         void (*callback)(tPACSWorklist *item));
 *       // WorklistPage.xaml.cs:56, VetWorklistPage.xaml.cs:692. Calls callback once per worklist
 *       // entry, on the calling thread, before it returns. 0 = done (also with no entries),
 *       // 1 = no association (peer not reached or it refused), 3 = other failure (dcmtk missing,
 *       // no temporary folder, C-FIND failed). The callers report 1 and 2 as network errors.
 *       // rcsid (the caller's process name) is not used.
 *
 * The structs, C# side in ECG/src/tPACSWorklist.cs (namespace ECG), Sequential with strings
 * as LPStr (UTF-8 on Linux). Search strings that are NULL or empty match everything; modality,
 * name, id and access number are sent as the worklist's matching keys as given (DICOM matching:
 * exact, or * and ? wildcards), startDay-endDay (yyyyMMdd) as the scheduled start date range.
 * Every string of an entry is non-NULL ("" when the peer left it empty): name is DICOM PN
 * (Family^Given), birth and date are yyyyMMdd, time is HHmmss (the DICOM TM value's first six
 * digits, zero-padded), gender is PatientSex's first letter ('M', 'F', 'O') or 0. The entry's
 * strings are malloc'ed and freed after the callback returns (whatever the struct holds then).
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <spawn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#include "pacs.h"

extern char **environ;


typedef struct
{
    const char *startDay;
    const char *endDay;
    const char *id;
    const char *name;
    const char *accessNo;
    const char *modality;
} tPACSSearchInfo;

typedef struct
{
    char *id;
    char *name;
    char *birth;
    char gender;
    char *modality;
    char *studyUid;
    char *accessNo;
    char *physician;
    char *description;
    char *date;
    char *time;
} tPACSWorklist;

/* Starts argv[0] with stdin and stderr on /dev/null, stdout on out_fd (or /dev/null when -1). */
static pid_t spawn(char *const argv[], int out_fd)
{
    posix_spawn_file_actions_t fa;
    pid_t pid;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_addopen(&fa, 0, "/dev/null", O_RDONLY, 0);
    posix_spawn_file_actions_addopen(&fa, 2, "/dev/null", O_WRONLY, 0);
    if (out_fd >= 0)
        posix_spawn_file_actions_adddup2(&fa, out_fd, 1);
    else
        posix_spawn_file_actions_addopen(&fa, 1, "/dev/null", O_WRONLY, 0);
    if (posix_spawnp(&pid, argv[0], &fa, NULL, argv, environ) != 0)
        pid = -1;
    posix_spawn_file_actions_destroy(&fa);
    return pid;
}

/* Exit status of the child, or -1 when it did not start or did not end normally. */
static int wait_exit(pid_t pid)
{
    int status;
    if (pid < 0)
        return -1;
    while (waitpid(pid, &status, 0) < 0)
    {
        if (errno != EINTR)
            return -1;
    }
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

int pacs_run(char *const argv[])
{
    return wait_exit(spawn(argv, -1));
}

static const char *str(const char *s)
{
    return s ? s : "";
}

int RunDcmEcho(const char *ownAE, const char *ip, int port, const char *peerAE)
{
    char portText[16];
    snprintf(portText, sizeof portText, "%d", port);
    char *argv[] = { "echoscu", "-aet", (char *)str(ownAE), "-aec", (char *)str(peerAE),
                     "-to", "5", "-ta", "5", "-td", "5", (char *)str(ip), portText, NULL };
    return pacs_run(argv) == 0 ? 0 : 1;
}

/* The attributes read from a response, in the order of tPACSWorklist's fields. */
enum { ID, NAME, BIRTH, GENDER, MODALITY, STUDYUID, ACCESSNO, PHYSICIAN, DESCRIPTION, DATE, TIME, FIELDS };
static const unsigned _tags[FIELDS] =
{
    0x00100020, 0x00100010, 0x00100030, 0x00100040, 0x00080060, 0x0020000D,
    0x00080050, 0x00080090, 0x00321060, 0x00400002, 0x00400003
};

/*
 * Reads the attributes of one response file from dcmdump's listing (lines such as
 * "    (0008,0060) CS [ECG]   #   4, 1 Modality"); the first instance of a tag wins, so the first
 * scheduled procedure step gives modality, date and time. Returns dcmdump's exit status.
 */
static int read_response(const char *path, int utf8, char *val[FIELDS])
{
    int fds[2];
    if (pipe(fds) != 0)
        return -1;
    /* Without utf8, the fourth argument only repeats -q. */
    char *argv[] = { "dcmdump", "-q", "+L", utf8 ? "+U8" : "-q", (char *)path, NULL };
    pid_t pid = spawn(argv, fds[1]);
    close(fds[1]);
    FILE *f = fdopen(fds[0], "r");
    char *line = NULL;
    size_t cap = 0;
    while (f && getline(&line, &cap, f) > 0)
    {
        unsigned group, element;
        char *open = strchr(line, '['), *end = strrchr(line, ']');
        if (sscanf(line, " (%4x,%4x)", &group, &element) != 2 || !open || end < open)
            continue;
        for (int i = 0; i < FIELDS; i++)
        {
            if (_tags[i] == (group << 16 | element) && !val[i])
                val[i] = strndup(open + 1, end - open - 1);
        }
    }
    free(line);
    if (f)
        fclose(f);
    else
        close(fds[0]);
    return wait_exit(pid);
}

static char *take(char *s)
{
    return s ? s : strdup("");
}

/* DICOM TM (HHMM, HHMMSS.FFFFFF, old HH:MM:SS) as HHmmss; "" stays "". */
static char *hhmmss(char *tm)
{
    char t[7];
    int n = 0;
    for (const char *p = str(tm); *p && *p != '.' && n < 6; p++)
    {
        if (*p >= '0' && *p <= '9')
            t[n++] = *p;
    }
    while (n > 0 && n < 6)
        t[n++] = '0';
    t[n] = 0;
    free(tm);
    return strdup(t);
}

static void report(const char *path, void (*callback)(tPACSWorklist *))
{
    char *val[FIELDS] = { 0 };
    if (read_response(path, 1, val) != 0)
    {
        /* Values that cannot be converted to UTF-8 (an undeclared character set) go as they are. */
        for (int i = 0; i < FIELDS; i++)
        {
            free(val[i]);
            val[i] = NULL;
        }
        read_response(path, 0, val);
    }
    tPACSWorklist item =
    {
        take(val[ID]), take(val[NAME]), take(val[BIRTH]), val[GENDER] ? val[GENDER][0] : 0,
        take(val[MODALITY]), take(val[STUDYUID]), take(val[ACCESSNO]), take(val[PHYSICIAN]),
        take(val[DESCRIPTION]), take(val[DATE]), hhmmss(val[TIME])
    };
    free(val[GENDER]);
    callback(&item);
    /* The marshaller may have put its own copies (malloc'ed) in place of the originals. */
    char *strings[] = { item.id, item.name, item.birth, item.modality, item.studyUid, item.accessNo,
                        item.physician, item.description, item.date, item.time };
    for (size_t i = 0; i < sizeof strings / sizeof strings[0]; i++)
        free(strings[i]);
}

static int is_response(const struct dirent *e)
{
    return strncmp(e->d_name, "rsp", 3) == 0;
}

int QueryPACSWorklist(const char *rcsid, tPACSServerInfo *server, tPACSSearchInfo *search,
                      void (*callback)(tPACSWorklist *item))
{
    (void)rcsid;
    const char *tmp = getenv("TMPDIR");
    char dir[4096], port[16], *keys[5];
    snprintf(dir, sizeof dir, "%s/pacs-XXXXXX", tmp && *tmp ? tmp : "/tmp");
    if (!mkdtemp(dir))
        return 3;
    snprintf(port, sizeof port, "%d", server->peerPort);
    const char *start = str(search->startDay), *end = str(search->endDay);
    asprintf(&keys[0], "PatientName=%s", str(search->name));
    asprintf(&keys[1], "PatientID=%s", str(search->id));
    asprintf(&keys[2], "AccessionNumber=%s", str(search->accessNo));
    asprintf(&keys[3], "ScheduledProcedureStepSequence[0].Modality=%s", str(search->modality));
    asprintf(&keys[4], "ScheduledProcedureStepSequence[0].ScheduledProcedureStepStartDate=%s%s%s",
             start, *start || *end ? "-" : "", end);
    char *argv[] = { "findscu", "-W", "-aet", (char *)str(server->ownAE), "-aec", (char *)str(server->peerAE),
                     "-to", "10", "-ta", "10", "-td", "30", "-X", "-od", dir,
                     "-k", keys[0], "-k", keys[1], "-k", keys[2], "-k", keys[3], "-k", keys[4],
                     "-k", "SpecificCharacterSet=", "-k", "PatientBirthDate=", "-k", "PatientSex=",
                     "-k", "StudyInstanceUID=", "-k", "ReferringPhysicianName=", "-k", "RequestedProcedureDescription=",
                     "-k", "ScheduledProcedureStepSequence[0].ScheduledProcedureStepStartTime=",
                     (char *)str(server->peerIP), port, NULL };
    int rc = pacs_run(argv);
    for (int i = 0; i < 5; i++)
        free(keys[i]);
    /* findscu exits with 2 when the association fails (peer not reached, or it refused us). */
    int result = rc == 0 ? 0 : rc == 2 ? 1 : 3;
    struct dirent **files;
    int n = scandir(dir, &files, is_response, alphasort);
    for (int i = 0; i < n; i++)
    {
        char path[8192];
        snprintf(path, sizeof path, "%s/%s", dir, files[i]->d_name);
        if (result == 0)
            report(path, callback);
        unlink(path);
        free(files[i]);
    }
    if (n >= 0)
        free(files);
    rmdir(dir);
    return result;
}
