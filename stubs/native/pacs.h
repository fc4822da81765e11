/*
 * Shared part of the PACS.dll stand-in (pacs.c, pacs_store.c): the server block the program passes and
 * the runner of dcmtk's tools.
 */
#ifndef PACS_H
#define PACS_H

typedef struct
{
    const char *ownAE;
    const char *peerAE;
    const char *peerIP;
    int peerPort;
} tPACSServerInfo;

/* Runs a tool with an argument vector (no shell), its output on /dev/null; its exit status, or -1. */
int pacs_run(char *const argv[]);

#endif
