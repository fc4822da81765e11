/*
 * Stand-in for the maker's vet ECG analysis library (the "BEV" engine behind the missing
 * BEV_NativeMethods class; used by ECG/src/VetEcgDiagnosis.cs). Built as an ELF shared
 * object named BEV.dll. A plain stand-in like libshuma.dll: it finds beats and measures per-beat
 * RR, HR, QRS, R/P amplitudes, ST levels, PR, QT and QTc (Bazett) on the one lead it is given,
 * and reports no diagnosis (num_diag = 0, no VE, arrhythmia condition 0 = none).
 *
 * Exports (cdecl). The C# side:
 *
 *   internal static class BEV_NativeMethods            // namespace ECG
 *   {
 *       const string Dll = "BEV.dll";
 *       [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
 *       public static extern void bev_open(out IntPtr context);
 *       [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
 *       public static extern void bev_initialize(IntPtr context);
 *       [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
 *       public static extern void bev_ecg_diagnosis_1ch(IntPtr context, IntPtr data, int count);
 *       [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
 *       public static extern void bev_ecg_process(IntPtr context, int ecg1, int ecg2, int ecg3, int ecg4, int ecg5);
 *       [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
 *       public static extern int bev_get_diagnosis(IntPtr context, int tag);
 *       [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
 *       public static extern void bev_close(IntPtr context);
 *   }
 *
 *   void bev_open(BEVContext **context)   allocates a zeroed context (*context = NULL on failure);
 *                                         version "STANDIN", qtc_formula "Bazett"
 *   void bev_initialize(BEVContext *ctx)  resets results and the live detector; the config that
 *                                         the C# side wrote is kept (not used otherwise)
 *   void bev_ecg_diagnosis_1ch(BEVContext *ctx, const int32_t *data, int count)
 *         whole-record analysis of one lead, 500 samples/s, each sample = uV << 8 (as
 *         VetEcgDiagnosis.Diagnose sends it); fills ctx->diagResult1Ch
 *   void bev_ecg_process(BEVContext *ctx, int ecg1, int ecg2, int ecg3, int ecg4, int ecg5)
 *         live: one sample of ecg1 (uV << 8, 500 samples/s); ecg2..ecg5 are ignored
 *   int  bev_get_diagnosis(BEVContext *ctx, int tag)
 *         1 BEV_DIAG_HEART_RATE: live HR (bpm, mean of the last 4 RR; 0 before 2 beats or
 *           after 3 s without a beat); 2 BEV_DIAG_ARRHYTHMIA_CONDITION: 0 (none);
 *           5 BEV_DIAG_PVC_COUNT: 0; 7 BEV_DIAG_DEBUG_INSTANT_HR: live HR of the last RR;
 *           other tags 0
 *   void bev_close(BEVContext *ctx)        frees the context
 *
 * BEVContext = VetEcgDiagnosis.BEVContext exactly as declared there (Sequential, CharSet.Ansi:
 * every char[] is 1 byte per char; default packing). Offsets on a 64-bit process:
 *   @0       BEVConfig config             20 bytes: 10 x Int16 species, breeds, body_size,
 *                                         trace1_select, baseline_filter, ac_filter,
 *                                         lowpass_filter, st_template_channel,
 *                                         iso_measure_time, st_measure_time
 *   @20      BEVDiagConfig diagConfig     10 bytes: 5 x Int16 request_id, command, level_diag,
 *                                         level_st, QTc_formula
 *   @32      BEVDiagResult1Ch diagResult1Ch, 640088 bytes (offsets below are within it):
 *              @0 Int16 avgHR, @2 minHR, @4 maxHR (bpm), @6 cntBeat, @8 cntVE (= 0)
 *              @12     Int32 VE[12000]            (all 0)
 *              @48012  Int16 cntPperBeat (1 if any P found, else 0), @48014 cntP, @48016 cntT
 *              @48018  Int16 HR[12000]      bpm, 60000 / RR (the first beat takes the next RR)
 *              @72018  Int16 intRR[12000]   ms (RR before the beat; the first beat the next RR)
 *              @96018  Int16 durQRS[12000]  ms
 *              @120018 Int16 ampR[12000]    uV, largest positive deflection in the QRS
 *              @144018 Int16 ampSTj[12000]  uV at QRS offset
 *              @168018 Int16 ampST60[12000] uV at QRS offset + 60 ms
 *              @192018 Int16 ampST80[12000] uV at QRS offset + 80 ms
 *              @216018 Int16 durP[12000]    ms (0 = no P)
 *              @240018 Int16 ampP[12000]    uV (0 = no P)
 *              @264018 Int16 intPR[12000]   ms (0 = no P)
 *              @288018 Int16 intQT[12000]   ms (0 = no T)
 *              @312018 Int16 intQTc[12000]  ms, Bazett with the beat's RR (0 = no T)
 *              @336020 Int32 Pon[12000], @384020 Poff, @432020 Qon, @480020 Qoff, @528020 Toff
 *                      sample indexes into the data given (0 = none)
 *              @576020 Int16 num_diag (= 0), @576022 Int16 diag_name_code[20]
 *              @576062 char diag_name[20000], @596062 diag_analysis[20000],
 *              @616062 diag_additional_study[20000], @636062 diag_VE_comment[1000],
 *              @637062 diag_VE_additional_study[1000]  (all empty)
 *              @638062 Int16 overall_severity (= 0), @638064 char severity_statement[1000],
 *              @639064 severity_comment[1000], @640064 char version[8] = "STANDIN",
 *              @640072 char qtc_formula[16] = "Bazett"; size 640088 (alignment 4)
 *   @640120  BEVDiagResultReference       22 bytes: 11 x Int16 (left 0)
 *   @640144  IntPtr handle                (points at the engine's private state)
 *   @640152  IntPtr callback              (NULL)
 *   size 640160 (alignment 8); the engine's private state follows it in the same allocation.
 * Only the first cntBeat entries of each per-beat array are filled; at most 12000 beats.
 */
#include <stdint.h>
#include <stddef.h>
#include <string.h>
#include "ecg_measure.h"

#define NUM_MAX_BEAT 12000
#define NUM_MAX_DIAG 20
#define LEN_MAX_DIAG 1000

typedef struct
{
    int16_t species, breeds, body_size, trace1_select, baseline_filter, ac_filter,
        lowpass_filter, st_template_channel, iso_measure_time, st_measure_time;
} BEVConfig;

typedef struct
{
    int16_t request_id, command, level_diag, level_st, QTc_formula;
} BEVDiagConfig;

typedef struct
{
    int16_t avgHR, minHR, maxHR, cntBeat, cntVE;
    int32_t VE[NUM_MAX_BEAT];
    int16_t cntPperBeat, cntP, cntT;
    int16_t HR[NUM_MAX_BEAT];
    int16_t intRR[NUM_MAX_BEAT];
    int16_t durQRS[NUM_MAX_BEAT];
    int16_t ampR[NUM_MAX_BEAT];
    int16_t ampSTj[NUM_MAX_BEAT];
    int16_t ampST60[NUM_MAX_BEAT];
    int16_t ampST80[NUM_MAX_BEAT];
    int16_t durP[NUM_MAX_BEAT];
    int16_t ampP[NUM_MAX_BEAT];
    int16_t intPR[NUM_MAX_BEAT];
    int16_t intQT[NUM_MAX_BEAT];
    int16_t intQTc[NUM_MAX_BEAT];
    int32_t Pon[NUM_MAX_BEAT];
    int32_t Poff[NUM_MAX_BEAT];
    int32_t Qon[NUM_MAX_BEAT];
    int32_t Qoff[NUM_MAX_BEAT];
    int32_t Toff[NUM_MAX_BEAT];
    int16_t num_diag;
    int16_t diag_name_code[NUM_MAX_DIAG];
    char diag_name[NUM_MAX_DIAG * LEN_MAX_DIAG];
    char diag_analysis[NUM_MAX_DIAG * LEN_MAX_DIAG];
    char diag_additional_study[NUM_MAX_DIAG * LEN_MAX_DIAG];
    char diag_VE_comment[LEN_MAX_DIAG];
    char diag_VE_additional_study[LEN_MAX_DIAG];
    int16_t overall_severity;
    char severity_statement[LEN_MAX_DIAG];
    char severity_comment[LEN_MAX_DIAG];
    char version[8];
    char qtc_formula[16];
} BEVDiagResult1Ch;

typedef struct
{
    int16_t ref_minHR, ref_maxHR, ref_intRR, ref_durQRS, ref_ampR, ref_ampSTj, ref_durP,
        ref_ampP, ref_intPR, ref_intQT, ref_intQTc;
} BEVDiagResultReference;

typedef struct
{
    BEVConfig config;
    BEVDiagConfig diagConfig;
    BEVDiagResult1Ch diagResult1Ch;
    BEVDiagResultReference diagResultReference;
    void *handle;
    void *callback;
} BEVContext;

_Static_assert(offsetof(BEVContext, diagConfig) == 20, "diagConfig");
_Static_assert(offsetof(BEVContext, diagResult1Ch) == 32, "diagResult1Ch");
_Static_assert(offsetof(BEVDiagResult1Ch, VE) == 12, "VE");
_Static_assert(offsetof(BEVDiagResult1Ch, HR) == 48018, "HR");
_Static_assert(offsetof(BEVDiagResult1Ch, Pon) == 336020, "Pon");
_Static_assert(offsetof(BEVDiagResult1Ch, num_diag) == 576020, "num_diag");
_Static_assert(offsetof(BEVDiagResult1Ch, overall_severity) == 638062, "overall_severity");
_Static_assert(offsetof(BEVDiagResult1Ch, version) == 640064, "version");
_Static_assert(sizeof(BEVDiagResult1Ch) == 640088, "BEVDiagResult1Ch size");
_Static_assert(offsetof(BEVContext, diagResultReference) == 640120, "diagResultReference");
_Static_assert(offsetof(BEVContext, handle) == 640144, "handle");
_Static_assert(sizeof(BEVContext) == 640160, "BEVContext size");

/* Live detector (bev_ecg_process): causal slope energy, moving-window integration, adaptive
 * threshold, 200 ms refractory. */
typedef struct
{
    float x[11];       /* last samples, uV */
    float e[EM_MWI];   /* last slope energies */
    double esum;
    long n;            /* samples seen */
    long sinceBeat;    /* samples since the last beat, -1 before the first */
    float level;       /* running estimate of a beat's integrated energy */
    float peak;        /* maximum of the current beat */
    int inBeat;
    int rr[4];         /* last RR intervals, samples */
    int nrr;
} BEVLive;

typedef struct
{
    BEVContext pub;
    BEVLive live;
} BEVEngine;

static int16_t clip16(double v)
{
    v = v >= 0 ? v + 0.5 : v - 0.5;
    if (v > 32767.0) return 32767;
    if (v < -32768.0) return -32768;
    return (int16_t)v;
}

static void reset_results(BEVContext *ctx)
{
    memset(&ctx->diagResult1Ch, 0, sizeof(ctx->diagResult1Ch));
    memcpy(ctx->diagResult1Ch.version, "STANDIN", 8);
    strcpy(ctx->diagResult1Ch.qtc_formula, "Bazett");
}

void bev_open(BEVContext **context)
{
    BEVEngine *e;
    if (context == NULL) return;
    e = (BEVEngine *)calloc(1, sizeof(BEVEngine));
    if (e != NULL)
    {
        e->pub.handle = &e->live;
        e->live.sinceBeat = -1;
        reset_results(&e->pub);
    }
    *context = e ? &e->pub : NULL;
}

void bev_initialize(BEVContext *ctx)
{
    BEVEngine *e = (BEVEngine *)ctx;
    if (ctx == NULL) return;
    reset_results(ctx);
    memset(&e->live, 0, sizeof(e->live));
    e->live.sinceBeat = -1;
    ctx->handle = &e->live;
}

void bev_close(BEVContext *ctx)
{
    free(ctx);
}

void bev_ecg_diagnosis_1ch(BEVContext *ctx, const int32_t *data, int count)
{
    BEVDiagResult1Ch *r;
    float *x;
    int *fid;
    int nb, maxfid;
    double rrsum = 0.0, minhr = 0.0, maxhr = 0.0;

    if (ctx == NULL) return;
    reset_results(ctx);
    r = &ctx->diagResult1Ch;
    if (data == NULL || count <= 0) return;

    x = (float *)malloc(sizeof(float) * (size_t)count);
    maxfid = count / EM_REFRACTORY + 2;
    fid = (int *)malloc(sizeof(int) * (size_t)maxfid);
    if (x == NULL || fid == NULL)
    {
        free(x); free(fid);
        return;
    }
    for (int k = 0; k < count; k++) x[k] = (float)data[k] / 256.0f;

    {
        const float *leads[1] = { x };
        nb = em_detect_beats(leads, 1, count, fid, maxfid);
        if (nb > NUM_MAX_BEAT) nb = NUM_MAX_BEAT;
        r->cntBeat = (int16_t)nb;

        for (int i = 0; i < nb; i++)
        {
            int rr = i > 0 ? fid[i] - fid[i - 1] : (nb > 1 ? fid[1] - fid[0] : 0);
            int lo = i > 0 ? fid[i] - (fid[i] - fid[i - 1]) * 45 / 100 : 0;
            int hi = i < nb - 1 ? fid[i] + (fid[i + 1] - fid[i]) * 65 / 100 : (fid[i] + 300 < count ? fid[i] + 300 : count);
            EmWaves w;
            float b, rmax = 0.0f, pamp = 0.0f;
            int j60, j80;

            em_measure(leads, 1, count, fid[i], lo, hi, &w);
            b = em_baseline(x, w.iso);

            if (rr > 0)
            {
                double hr = 60.0 * EM_FS / rr;
                r->intRR[i] = clip16(rr * 1000.0 / EM_FS);
                r->HR[i] = clip16(hr);
                if (i == 0 || hr < minhr) minhr = hr;
                if (i == 0 || hr > maxhr) maxhr = hr;
            }
            if (i > 0) rrsum += rr;

            for (int k = w.qon; k <= w.qoff; k++) if (x[k] - b > rmax) rmax = x[k] - b;
            j60 = w.qoff + 30 < count ? w.qoff + 30 : count - 1;
            j80 = w.qoff + 40 < count ? w.qoff + 40 : count - 1;
            r->durQRS[i] = clip16((w.qoff - w.qon) * 1000.0 / EM_FS);
            r->ampR[i] = clip16(rmax);
            r->ampSTj[i] = clip16(x[w.qoff] - b);
            r->ampST60[i] = clip16(x[j60] - b);
            r->ampST80[i] = clip16(x[j80] - b);
            r->Qon[i] = w.qon;
            r->Qoff[i] = w.qoff;
            if (w.pon >= 0)
            {
                for (int k = w.pon; k <= w.poff; k++) if (fabsf(x[k] - b) > fabsf(pamp)) pamp = x[k] - b;
                r->durP[i] = clip16((w.poff - w.pon) * 1000.0 / EM_FS);
                r->ampP[i] = clip16(pamp);
                r->intPR[i] = clip16((w.qon - w.pon) * 1000.0 / EM_FS);
                r->Pon[i] = w.pon;
                r->Poff[i] = w.poff;
                r->cntP++;
            }
            if (w.toff >= 0)
            {
                double qt = (w.toff - w.qon) * 1000.0 / EM_FS;
                r->intQT[i] = clip16(qt);
                if (rr > 0) r->intQTc[i] = clip16(qt / sqrt(rr / (double)EM_FS));
                r->Toff[i] = w.toff;
                r->cntT++;
            }
        }
    }

    if (nb > 1)
    {
        r->avgHR = clip16(60.0 * EM_FS / (rrsum / (nb - 1)));
        r->minHR = clip16(minhr);
        r->maxHR = clip16(maxhr);
    }
    r->cntPperBeat = r->cntP > 0 ? 1 : 0;

    free(x);
    free(fid);
}

void bev_ecg_process(BEVContext *ctx, int ecg1, int ecg2, int ecg3, int ecg4, int ecg5)
{
    BEVLive *s;
    float d, en, mwi;
    (void)ecg2; (void)ecg3; (void)ecg4; (void)ecg5;

    if (ctx == NULL) return;
    s = &((BEVEngine *)ctx)->live;

    memmove(s->x, s->x + 1, sizeof(float) * 10);
    s->x[10] = (float)ecg1 / 256.0f;
    d = (s->x[10] + s->x[9] + s->x[8] + s->x[7] + s->x[6] - s->x[4] - s->x[3] - s->x[2] - s->x[1] - s->x[0]) / 5.0f;
    en = s->n >= 11 ? d * d : 0.0f;
    s->esum += en - s->e[s->n % EM_MWI];
    s->e[s->n % EM_MWI] = en;
    mwi = (float)(s->esum / EM_MWI);
    s->n++;
    if (s->sinceBeat >= 0) s->sinceBeat++;

    if (s->n < 2 * EM_FS)
    {
        /* Learning: the first 2 s only set the level. */
        if (mwi > s->level) s->level = mwi;
        return;
    }

    if (s->inBeat)
    {
        if (mwi > s->peak) s->peak = mwi;
        if (mwi < 0.5f * s->peak)
        {
            s->inBeat = 0;
            s->level = 0.875f * s->level + 0.125f * s->peak;
        }
    }
    else if (mwi > 0.3f * s->level && (s->sinceBeat < 0 || s->sinceBeat >= EM_REFRACTORY))
    {
        if (s->sinceBeat > 0 && s->sinceBeat < 3 * EM_FS)
        {
            memmove(s->rr + 1, s->rr, sizeof(int) * 3);
            s->rr[0] = (int)s->sinceBeat;
            if (s->nrr < 4) s->nrr++;
        }
        else
        {
            s->nrr = 0;
        }
        s->sinceBeat = 0;
        s->inBeat = 1;
        s->peak = mwi;
    }

    /* Every 3 s without a beat: forget the rhythm and halve the level to find smaller beats. */
    if ((s->sinceBeat > 0 && s->sinceBeat % (3 * EM_FS) == 0) || (s->sinceBeat < 0 && s->n % (3 * EM_FS) == 0))
    {
        s->level *= 0.5f;
        s->nrr = 0;
    }
}

int bev_get_diagnosis(BEVContext *ctx, int tag)
{
    BEVLive *s;
    if (ctx == NULL) return 0;
    s = &((BEVEngine *)ctx)->live;
    switch (tag)
    {
    case 1: /* BEV_DIAG_HEART_RATE */
        if (s->nrr > 0)
        {
            int sum = 0;
            for (int i = 0; i < s->nrr; i++) sum += s->rr[i];
            return (int)(60.0 * EM_FS * s->nrr / sum + 0.5);
        }
        return 0;
    case 7: /* BEV_DIAG_DEBUG_INSTANT_HR */
        return s->nrr > 0 ? (int)(60.0 * EM_FS / s->rr[0] + 0.5) : 0;
    case 2: /* BEV_DIAG_ARRHYTHMIA_CONDITION: none */
    case 5: /* BEV_DIAG_PVC_COUNT */
    default:
        return 0;
    }
}
