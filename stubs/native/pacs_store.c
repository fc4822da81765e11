/*
 * Stand-in for the store part of PACS.dll, the maker's native DICOM network library (built into PACS.dll
 * with pacs.c). It makes a plain DICOM waveform object of the study with dcmtk's dump2dcm and sends it
 * to the store SCP with storescu (Debian package dcmtk), both started with an argument vector (no shell).
 *
 * Exports (cdecl), called by FileExporter (ECG/src/FileExporter.cs); wave holds `channels` runs of
 * `samples` values back to back (as the study file keeps them):
 *   int WriteDicomStudy(const char *path, tPACSStudyInfo *study, const short *wave,
 *                       int channels, int samples, int sampling);
 *       writes the study's waveform object (patient, study, waveform) as a DICOM file at path
 *       (the export of a study in DICOM format); 0 = written, 3 = the object could not be made.
 *   int StorePACSStudy(tPACSServerInfo *server, tPACSStudyInfo *study, const short *wave,
 *                      int channels, int samples, int sampling);
 *       the same object, sent to the store SCP; 0 = stored, 1 = the peer was not reached or refused
 *       the object, 3 = the object could not be made.
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>
#include <unistd.h>

#include "pacs.h"

typedef struct
{
    const char *id;
    const char *name;
    const char *birth;
    const char *gender;
    const char *accessNo;
    const char *date;
    const char *time;
    const char *description;
} tPACSStudyInfo;

/* A dump value: brackets and line ends would end it early, so they become spaces. */
static void value(FILE *f, const char *tag, const char *vr, const char *text)
{
    fprintf(f, "%s %s [", tag, vr);
    for (const char *c = text ? text : ""; *c; c++)
        fputc(*c == '[' || *c == ']' || *c == '\n' || *c == '\r' ? ' ' : *c, f);
    fputs("]\n", f);
}

int WriteDicomStudy(const char *path, tPACSStudyInfo *study, const short *wave, int channels, int samples, int sampling)
{
    char dir[] = "/tmp/pacs-storeXXXXXX";
    char dump[64], data[64], uid[3][64], rate[16];
    if (!mkdtemp(dir) || channels <= 0 || samples <= 0)
        return 3;
    snprintf(dump, sizeof dump, "%s/study.dump", dir);
    snprintf(data, sizeof data, "%s/wave.raw", dir);
    struct timeval now;
    gettimeofday(&now, NULL);
    for (int i = 0; i < 3; i++)
        snprintf(uid[i], sizeof uid[i], "2.25.%ld%06ld%d%d", (long)now.tv_sec, (long)now.tv_usec, (int)getpid() % 100000, i + 1);

    /* Waveform data is interleaved: sample by sample, every channel. */
    FILE *f = fopen(data, "wb");
    if (!f)
        return 3;
    for (int s = 0; s < samples; s++)
        for (int c = 0; c < channels; c++)
            fwrite(&wave[(long)c * samples + s], sizeof(short), 1, f);
    fclose(f);

    f = fopen(dump, "w");
    if (!f)
        return 3;
    value(f, "(0008,0016)", "UI", "1.2.840.10008.5.1.4.1.1.9.1.1");
    value(f, "(0008,0018)", "UI", uid[2]);
    value(f, "(0008,0020)", "DA", study->date);
    value(f, "(0008,0030)", "TM", study->time);
    value(f, "(0008,0050)", "SH", study->accessNo);
    value(f, "(0008,0060)", "CS", "ECG");
    value(f, "(0008,1030)", "LO", study->description);
    value(f, "(0010,0010)", "PN", study->name);
    value(f, "(0010,0020)", "LO", study->id);
    value(f, "(0010,0030)", "DA", study->birth);
    value(f, "(0010,0040)", "CS", study->gender);
    value(f, "(0020,000d)", "UI", uid[0]);
    value(f, "(0020,000e)", "UI", uid[1]);
    fputs("(5400,0100) SQ (Sequence with undefined length)\n(fffe,e000) na (Item with undefined length)\n", f);
    fprintf(f, "(003a,0005) US %d\n(003a,0010) UL %d\n", channels, samples);
    snprintf(rate, sizeof rate, "%d", sampling);
    value(f, "(003a,001a)", "DS", rate);
    fputs("(5400,1004) US 16\n(5400,1006) CS [SS]\n", f);
    fprintf(f, "(5400,1010) OW =%s\n", data);
    fputs("(fffe,e00d) na (ItemDelimitationItem)\n(fffe,e0dd) na (SequenceDelimitationItem)\n", f);
    fclose(f);

    char *make[] = {"dump2dcm", "-q", dump, (char *)path, NULL};
    int result = pacs_run(make) == 0 ? 0 : 3;
    unlink(dump);
    unlink(data);
    rmdir(dir);
    return result;
}

int StorePACSStudy(tPACSServerInfo *server, tPACSStudyInfo *study, const short *wave, int channels, int samples, int sampling)
{
    char dcm[] = "/tmp/pacs-storeXXXXXX.dcm", port[16];
    int fd = mkstemps(dcm, 4);
    if (fd < 0)
        return 3;
    close(fd);
    int result = WriteDicomStudy(dcm, study, wave, channels, samples, sampling);
    if (result == 0)
    {
        snprintf(port, sizeof port, "%d", server->peerPort);
        char *store[] = {"storescu", "-q", "-to", "10", "-aet", (char *)server->ownAE, "-aec", (char *)server->peerAE,
                         (char *)server->peerIP, port, dcm, NULL};
        result = pacs_run(store) == 0 ? 0 : 1;
    }
    unlink(dcm);
    return result;
}
