/*
 * Shared part of the stand-ins for the maker's interpretation engines (libshuma.dll, from
 * shuma.c, and the vet analysis library BEV.dll, from bev.c): plain beat detection and wave
 * boundaries at 500 samples/s, nothing more. Included by both C files; it exports nothing.
 *
 * Signals are float arrays in uV. All positions are sample indexes, -1 meaning "not found".
 */
#ifndef ECG_MEASURE_H
#define ECG_MEASURE_H

#include <math.h>
#include <stdlib.h>
#include <string.h>

#define EM_FS 500
#define EM_REFRACTORY 100 /* 200 ms: at most 300 beats/min */
#define EM_MWI 61         /* 122 ms moving-window integration */

typedef struct
{
    int qon, qoff;    /* QRS onset and offset */
    int pon, poff;    /* P onset and offset, -1 = no P wave */
    int tpeak, toff;  /* T peak and end, -1 = no T wave */
    int iso;          /* start of the 10 ms isoelectric window before QRS onset */
} EmWaves;

static int em_cmp_float(const void *a, const void *b)
{
    float x = *(const float *)a, y = *(const float *)b;
    return x < y ? -1 : x > y ? 1 : 0;
}

/* Sum over the leads of the squared slope of the 10 ms smoothed signal. */
static void em_energy(const float *const *leads, int nleads, int n, float *e)
{
    memset(e, 0, sizeof(float) * (size_t)n);
    for (int l = 0; l < nleads; l++)
    {
        const float *x = leads[l];
        for (int k = 5; k < n - 5; k++)
        {
            /* (mean of x[k+1..k+5]) - (mean of x[k-5..k-1]) */
            float d = (x[k + 1] + x[k + 2] + x[k + 3] + x[k + 4] + x[k + 5]
                       - x[k - 1] - x[k - 2] - x[k - 3] - x[k - 4] - x[k - 5]) / 5.0f;
            e[k] += d * d;
        }
    }
}

/* Centred moving average of width w (odd). */
static void em_smooth(const float *in, int n, int w, float *out)
{
    double sum = 0.0;
    int h = w / 2;
    for (int k = 0; k < n; k++)
    {
        int lo = k - h, hi = k + h;
        if (k == 0)
        {
            sum = 0.0;
            for (int j = 0; j <= h && j < n; j++) sum += in[j];
        }
        else
        {
            if (hi < n) sum += in[hi];
            if (lo - 1 >= 0) sum -= in[lo - 1];
        }
        out[k] = (float)(sum / w);
    }
}

/*
 * QRS detection over a whole record: slope energy, moving-window integration, a threshold of
 * 0.25 x the median of the 2-s maxima, 200 ms refractory. The fiducial point of a beat is the
 * peak of the 30 ms smoothed slope energy, i.e. the middle of the steep part of the QRS.
 * Returns the number of beats written to fid (ascending).
 */
static int em_detect_beats(const float *const *leads, int nleads, int n, int *fid, int maxfid)
{
    float *e, *mwi, *es, *segmax;
    int nseg, count = 0;
    float thr;

    if (n < 2 * EM_FS / 5)
    {
        return 0;
    }
    e = (float *)malloc(sizeof(float) * (size_t)n);
    mwi = (float *)malloc(sizeof(float) * (size_t)n);
    es = (float *)malloc(sizeof(float) * (size_t)n);
    nseg = (n + 2 * EM_FS - 1) / (2 * EM_FS);
    segmax = (float *)calloc((size_t)nseg, sizeof(float));
    if (!e || !mwi || !es || !segmax)
    {
        free(e); free(mwi); free(es); free(segmax);
        return 0;
    }

    em_energy(leads, nleads, n, e);
    em_smooth(e, n, EM_MWI, mwi);
    em_smooth(e, n, 15, es);

    for (int k = 0; k < n; k++)
    {
        int s = k / (2 * EM_FS);
        if (mwi[k] > segmax[s]) segmax[s] = mwi[k];
    }
    qsort(segmax, (size_t)nseg, sizeof(float), em_cmp_float);
    thr = 0.25f * segmax[nseg / 2];

    if (thr > 0.0f)
    {
        for (int k = 1; k < n && count < maxfid; k++)
        {
            int lo, hi, best, ok = 1;
            if (mwi[k] <= thr || mwi[k] <= mwi[k - 1]) continue;
            /* k must be the largest value within +-200 ms (ties resolve to the left). */
            lo = k - EM_REFRACTORY < 0 ? 0 : k - EM_REFRACTORY;
            hi = k + EM_REFRACTORY >= n ? n - 1 : k + EM_REFRACTORY;
            for (int j = lo; j <= hi && ok; j++)
            {
                if ((j < k && mwi[j] >= mwi[k]) || (j > k && mwi[j] > mwi[k])) ok = 0;
            }
            if (!ok) continue;
            /* Fiducial: peak of the smoothed slope energy within +-80 ms. */
            lo = k - 40 < 0 ? 0 : k - 40;
            hi = k + 40 >= n ? n - 1 : k + 40;
            best = lo;
            for (int j = lo; j <= hi; j++)
            {
                if (es[j] > es[best]) best = j;
            }
            if (count > 0 && best - fid[count - 1] < EM_REFRACTORY) continue;
            fid[count++] = best;
        }
    }

    free(e); free(mwi); free(es); free(segmax);
    return count;
}

/* Baseline of one lead: mean of the 10 ms isoelectric window starting at iso (EmWaves.iso). */
static float em_baseline(const float *x, int iso)
{
    double s = 0.0;
    for (int k = iso; k < iso + 5; k++) s += x[k];
    return (float)(s / 5.0);
}

/* Spatial velocity: length over all leads of the 8 ms difference x[k+2] - x[k-2]. */
static float em_vel(const float *const *leads, int nleads, int k)
{
    float s = 0.0f;
    for (int l = 0; l < nleads; l++)
    {
        float d = leads[l][k + 2] - leads[l][k - 2];
        s += d * d;
    }
    return sqrtf(s);
}

/* Summed absolute deviation from each lead's baseline. */
static float em_act(const float *const *leads, int nleads, const float *base, int k)
{
    float s = 0.0f;
    for (int l = 0; l < nleads; l++)
    {
        s += fabsf(leads[l][k] - base[l]);
    }
    return s;
}

/*
 * One wave (P or T) in act[a..b]: the largest interior local maximum, present when above
 * minimum; its bounds are where act falls to 15 % of the peak or reaches a valley.
 */
static void em_wave(const float *act, int a, int b, float minimum, int *on, int *peak, int *off)
{
    int p = -1;
    *on = *peak = *off = -1;
    for (int k = a + 1; k < b; k++)
    {
        if (act[k] > act[k - 1] && act[k] >= act[k + 1] && (p < 0 || act[k] > act[p])) p = k;
    }
    if (p < 0 || act[p] <= minimum) return;
    *peak = p;
    for (*on = p; *on > a && act[*on] > 0.15f * act[p] && act[*on - 1] <= act[*on]; (*on)--) { }
    for (*off = p; *off < b && act[*off] > 0.15f * act[p] && act[*off + 1] <= act[*off]; (*off)++) { }
}

/*
 * Wave boundaries of one beat around fiducial fid, searched within [lo, hi).
 * QRS: walking out from the fiducial, 3 samples in a row of spatial velocity below
 *   4 x its lower quartile over [lo, hi), kept within 2..5 % of its peak; at most 150 ms each
 *   way.
 * Isoelectric window: the flattest 10 ms within the 80 ms before QRS onset; baseline per lead
 *   = its mean. Deviations from the baseline, summed over the leads, give the activity.
 * P: the largest activity peak 300..20 ms before QRS onset, above 10 uV per lead and 3 % of
 *   the QRS. T: the largest activity peak from 40 ms after QRS offset to hi, above 10 uV per
 *   lead. Both in the activity smoothed over 18 ms; wave bounds at 15 % of the peak or at a
 *   valley.
 */
static void em_measure(const float *const *leads, int nleads, int n, int fid, int lo, int hi, EmWaves *w)
{
    float vmax = 0.0f, qrsact = 0.0f, th, q25, best = -1.0f;
    float base[16];
    float *vel, *act;
    int k, below, len, a, b, dummy;

    w->qon = w->qoff = w->iso = fid;
    w->pon = w->poff = w->tpeak = w->toff = -1;
    if (lo < 2) lo = 2;
    if (hi > n - 2) hi = n - 2;
    if (nleads > 16) nleads = 16;
    if (fid <= lo + 5 || fid >= hi - 1) return;

    len = hi - lo;
    vel = (float *)malloc(sizeof(float) * (size_t)len * 2);
    act = (float *)malloc(sizeof(float) * (size_t)len);
    if (vel == NULL || act == NULL)
    {
        free(vel); free(act);
        return;
    }
    for (k = lo; k < hi; k++) vel[k - lo] = em_vel(leads, nleads, k);
    memcpy(vel + len, vel, sizeof(float) * (size_t)len);
    qsort(vel + len, (size_t)len, sizeof(float), em_cmp_float);
    q25 = vel[len + len / 4];
#define VEL(kk) vel[(kk) - lo]
    for (k = fid - 30; k <= fid + 30; k++)
    {
        if (k >= lo && k < hi && VEL(k) > vmax) vmax = VEL(k);
    }
    th = 4.0f * q25;
    if (th > 0.05f * vmax) th = 0.05f * vmax;
    if (th < 0.02f * vmax) th = 0.02f * vmax;

    below = 0;
    for (k = fid; k > lo && k > fid - 75; k--)
    {
        below = VEL(k) < th ? below + 1 : 0;
        if (below == 3) { k += 2; break; }
    }
    w->qon = k;
    below = 0;
    for (k = fid; k < hi - 1 && k < fid + 75; k++)
    {
        below = VEL(k) < th ? below + 1 : 0;
        if (below == 3) { k -= 2; break; }
    }
    w->qoff = k;

    /* Isoelectric window: the 5 samples with the least summed velocity. */
    w->iso = w->qon - 5 < lo ? lo : w->qon - 5;
    for (k = w->qon - 40 < lo ? lo : w->qon - 40; k + 5 <= w->qon + 1 && k + 5 <= hi; k++)
    {
        float s = VEL(k) + VEL(k + 1) + VEL(k + 2) + VEL(k + 3) + VEL(k + 4);
        if (best < 0.0f || s < best) { best = s; w->iso = k; }
    }
#undef VEL

    for (int l = 0; l < nleads; l++) base[l] = em_baseline(leads[l], w->iso);
    for (k = lo; k < hi; k++) vel[k - lo] = em_act(leads, nleads, base, k);
    for (k = w->qon; k <= w->qoff; k++)
    {
        if (vel[k - lo] > qrsact) qrsact = vel[k - lo];
    }
    /* P and T are looked for in the activity smoothed over 18 ms, so noise makes no valleys. */
    em_smooth(vel, len, 9, act);

    /* P wave */
    a = w->qon - 150 < lo ? lo : w->qon - 150;
    b = w->qon - 10;
    if (b - a > 4)
    {
        float minimum = 10.0f * nleads > 0.03f * qrsact ? 10.0f * nleads : 0.03f * qrsact;
        em_wave(act, a - lo, b - lo, minimum, &w->pon, &dummy, &w->poff);
        if (w->pon >= 0) { w->pon += lo; w->poff += lo; }
    }

    /* T wave */
    a = w->qoff + 20;
    b = hi - 1;
    if (b - a > 4)
    {
        em_wave(act, a - lo, b - lo, 10.0f * nleads, &dummy, &w->tpeak, &w->toff);
        if (w->toff >= 0) { w->tpeak += lo; w->toff += lo; }
    }

    free(vel);
    free(act);
}

#endif
