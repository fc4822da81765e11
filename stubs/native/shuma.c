/*
 * Stand-in for libshuma.dll, the maker's 12-lead resting ECG interpretation engine
 * (Shuma_main, called from ECG/src/ECGRecorder.cs and FileFormat/RestingFile.cs).
 * Built as an ELF shared object named libshuma.dll. It computes only what is plain from the
 * input: beats, heart rate, RR, PR, QRS, QT/QTc (Bazett), frontal axes, and per-lead amplitudes
 * of a median beat. It reports no diagnostic statement: Num = 0.
 *
 * Export (cdecl):
 *   int Shuma_main(const void *input, void *output);
 *   returns 0 when analysed, 1 when fewer than 2 beats were found, -1 on a bad input header.
 *   The same value is written to output @0.
 *
 * All values little-endian. Sampling 500 samples/s. Amplitudes in uV (1 input unit = 1 uV),
 * durations and intervals in ms, positions in samples.
 *
 * INPUT, built by CommonLibs Utils.MakeShumaInputData(int startSecond, AnalysisSettings s,
 * List<int[]> waves, short[] pace) -> byte[], size = 32 + 24*N + 2*P:
 *   @0   Int16  startSecond      the first argument (ECGRecorder: _startTime.Second, reanalysis 0);
 *                                not used
 *   @2   UInt16 LevelDA          s.LevelDA; not used
 *   @4   UInt16 LevelST          s.LevelST; not used
 *   @6   Int16  ParamAge         (short)s.ParamAge; not used
 *   @8   Int16  leadCount        12
 *   @10  Int16  samplingRate     500
 *   @12  Int32  N                samples per lead = waves[0].Length (callers: 6000, i.e. 12 s)
 *   @16  Int32  windowStart      500: first sample of the analysed 10 s (the 1 s lead-in
 *                                both callers put before the stored Wave, RestingFile.SetWaveData
 *                                offset 1); 0 or a negative value = 500, clamped to N
 *   @20  Int32  windowLength     5000; 0 or less = 5000; clamped to N - windowStart
 *   @24  Int32  P                pace.Length
 *   @28  Int32  reserved         0
 *   @32  Int16  wave[12][N]      lead-major (lead 0's N samples, then lead 1's ...), lead order
 *                                I, II, III, aVR, aVL, aVF, V1..V6; each int sample clamped to
 *                                -32768..32767
 *   @32+24N Int16 pace[P]        pacemaker sample indexes on the same N-sample timeline; not used
 *
 * OUTPUT, Utils.AllocateShumaOutputBuffer() must return new byte[4096] (the engine writes all
 * 4096 bytes; unused bytes are 0). Read by RestingFile.GetResultFromShuma:
 *   @0    Int16 status (0 analysed, 1 fewer than 2 beats, -1 bad input)
 *   @2    Int16 samplingRate 500
 *   @4    Int16 leadCount 12
 *   @6    Int16 HeartRate bpm (60000 / mean RR of the 10 s)
 *   @8    Int16 PR ms        @10 Int16 QRS duration ms   @12 Int16 QT ms   @14 Int16 QTc ms (Bazett)
 *   @16   Int16 P axis deg   @18 Int16 QRS axis deg      @20 Int16 T axis deg
 *         (frontal, atan2(aVF * 2/sqrt 3, I) of the wave's net area, -180..180)
 *   @22   Int16 m = beat count in the 10 s (at most 66)
 *   @24   morphology, 24 parameters x 12 leads of Int16 (parameter-major: parameter p, lead l at
 *         24 + 24p + 2l), lead order as the input, parameters in this order:
 *          0 RepresentativeNo (index of the representative beat in the beat tables, 0-based)
 *          1 Start, 2 End    (representative beat window, samples into the 10 s = stored Wave)
 *          3 PRint ms, 4 Pamp uV, 5 Pdur ms, 6 Qamp uV (<= 0), 7 Qdur ms, 8 Ramp uV, 9 Rdur ms,
 *         10 Samp uV (<= 0), 11 Sdur ms, 12 QRSamp uV (peak to peak), 13 QRSdur ms, 14 Tamp uV,
 *         15 STamp uV (J point), 16 ST60amp uV (J+60 ms), 17 ST80amp uV (J+80 ms), 18 QTCint ms,
 *         19 Pon, 20 Poff, 21 QRSon, 22 QRSoff, 23 Toff (samples from Start; 0 when no P / T)
 *         Amplitudes are of the median beat against its baseline (the flattest 10 ms in the
 *         80 ms before QRS onset).
 *   @600  Int16 QRSon[66]    per beat, samples into the 10 s; first m used
 *   @732  Int16 QRSoff[66]
 *   @864  Int16 PBeatnum[66] P waves per beat (0 or 1)
 *   @996  Int16 Pon[66][10]  slot 0 of each beat's 10 used
 *   @2316 Int16 Poff[66][10]
 *   @3636 Int16 Toff[66]     (0 when no T)
 *   @3768..4041 zero
 *   @4042 Int16 Num = 0 (diagnosis count; end - 54)
 *   @4044 Int16 NameCode[20] = 0
 *   @4084 Int16 ImageCode = 0 (end - 12)
 *   @4086 8 ASCII bytes Ver = "STANDIN\0"
 *   @4094 2 bytes 0
 */
#include <stdint.h>
#include <string.h>
#include "ecg_measure.h"

#define OUT_SIZE 4096
#define MAX_BEATS 66
#define NLEADS 12
#define MAX_DETECT 1024

static const int kIndependent[8] = { 0, 1, 6, 7, 8, 9, 10, 11 }; /* I, II, V1..V6 */

static int16_t rd16(const uint8_t *p) { return (int16_t)(p[0] | (p[1] << 8)); }
static int32_t rd32(const uint8_t *p) { return (int32_t)((uint32_t)p[0] | ((uint32_t)p[1] << 8) | ((uint32_t)p[2] << 16) | ((uint32_t)p[3] << 24)); }

static void wr16(uint8_t *out, int offset, int value)
{
    if (value > 32767) value = 32767;
    if (value < -32768) value = -32768;
    out[offset] = (uint8_t)(value & 0xFF);
    out[offset + 1] = (uint8_t)((value >> 8) & 0xFF);
}

static int round_int(double v) { return (int)(v >= 0 ? v + 0.5 : v - 0.5); }

static int axis_of(const float *lead1, const float *leadavf, float b1, float bavf, int a, int b)
{
    double s1 = 0.0, sf = 0.0;
    if (a < 0 || b < a) return 0;
    for (int k = a; k <= b; k++)
    {
        s1 += lead1[k] - b1;
        sf += leadavf[k] - bavf;
    }
    if (s1 == 0.0 && sf == 0.0) return 0;
    return round_int(atan2(sf * 2.0 / sqrt(3.0), s1) * 180.0 / M_PI);
}

static void set_morph(uint8_t *out, int param, int lead, int value)
{
    wr16(out, 24 + 24 * param + 2 * lead, value);
}

int Shuma_main(const void *input, void *output)
{
    const uint8_t *in = (const uint8_t *)input;
    uint8_t *out = (uint8_t *)output;
    int n, ws, wl, count, m, status = 0;
    int fid[MAX_DETECT];
    float *data = NULL;
    const float *leads[NLEADS];
    const float *ind[8];
    double rrsum = 0.0;
    int rrn = 0;

    if (out == NULL) return -1;
    memset(out, 0, OUT_SIZE);
    wr16(out, 2, EM_FS);
    wr16(out, 4, NLEADS);
    memcpy(out + OUT_SIZE - 10, "STANDIN", 8);

    if (in == NULL || rd16(in + 8) != NLEADS || rd16(in + 10) != EM_FS || rd32(in + 12) <= 0 || rd32(in + 12) > 600000)
    {
        wr16(out, 0, -1);
        return -1;
    }
    n = rd32(in + 12);
    ws = rd32(in + 16);
    wl = rd32(in + 20);
    if (ws <= 0) ws = 500;
    if (ws > n) ws = n;
    if (wl <= 0) wl = 5000;
    if (wl > n - ws) wl = n - ws;

    data = (float *)malloc(sizeof(float) * (size_t)NLEADS * (size_t)(wl > 0 ? wl : 1));
    if (data == NULL)
    {
        wr16(out, 0, -1);
        return -1;
    }
    for (int l = 0; l < NLEADS; l++)
    {
        const uint8_t *src = in + 32 + 2 * ((size_t)l * n + ws);
        for (int k = 0; k < wl; k++) data[(size_t)l * wl + k] = rd16(src + 2 * k);
        leads[l] = data + (size_t)l * wl;
    }
    for (int i = 0; i < 8; i++) ind[i] = leads[kIndependent[i]];

    count = em_detect_beats(ind, 8, wl, fid, MAX_DETECT);
    m = count > MAX_BEATS ? MAX_BEATS : count;
    wr16(out, 22, m);
    for (int j = 1; j < count; j++)
    {
        rrsum += (fid[j] - fid[j - 1]) * 1000.0 / EM_FS;
        rrn++;
    }
    if (rrn == 0)
    {
        for (int j = 0; j < m; j++) { wr16(out, 600 + 2 * j, fid[j]); wr16(out, 732 + 2 * j, fid[j]); }
        free(data);
        wr16(out, 0, 1);
        return 1;
    }

    {
        double rrms = rrsum / rrn;
        int rrs = round_int(rrms * EM_FS / 1000.0);
        int pre = rrs * 45 / 100 < 150 ? rrs * 45 / 100 : 150;
        int post = rrs * 65 / 100 < 300 ? rrs * 65 / 100 : 300;
        int tlen = pre + post;
        int nt = 0, rep = -1;
        int tb[MAX_DETECT];
        float *tmpl = (float *)calloc((size_t)NLEADS * (size_t)tlen, sizeof(float));
        float *col = (float *)malloc(sizeof(float) * MAX_DETECT);
        const float *tl[NLEADS];
        const float *tind[8];
        EmWaves w;

        wr16(out, 6, round_int(60000.0 / rrms));

        for (int j = 0; j < count; j++)
        {
            if (fid[j] - pre >= 0 && fid[j] + post <= wl) tb[nt++] = j;
        }
        if (tmpl == NULL || col == NULL || nt == 0)
        {
            /* Heart rate only: no whole beat to measure. */
            for (int j = 0; j < m; j++) { wr16(out, 600 + 2 * j, fid[j]); wr16(out, 732 + 2 * j, fid[j]); }
            free(tmpl); free(col); free(data);
            return 0;
        }

        /* Median beat per lead, aligned on the fiducial points. */
        for (int l = 0; l < NLEADS; l++)
        {
            for (int t = 0; t < tlen; t++)
            {
                for (int i = 0; i < nt; i++) col[i] = leads[l][fid[tb[i]] - pre + t];
                qsort(col, (size_t)nt, sizeof(float), em_cmp_float);
                tmpl[(size_t)l * tlen + t] = nt % 2 ? col[nt / 2] : 0.5f * (col[nt / 2 - 1] + col[nt / 2]);
            }
            tl[l] = tmpl + (size_t)l * tlen;
        }
        for (int i = 0; i < 8; i++) tind[i] = tl[kIndependent[i]];

        /* Representative beat: the whole beat closest to the median beat. */
        {
            double best = -1.0;
            for (int i = 0; i < nt; i++)
            {
                double d = 0.0;
                for (int l = 0; l < 8; l++)
                {
                    for (int t = 0; t < tlen; t++)
                    {
                        double v = ind[l][fid[tb[i]] - pre + t] - tind[l][t];
                        d += v * v;
                    }
                }
                if (best < 0.0 || d < best) { best = d; rep = tb[i]; }
            }
        }

        em_measure(tind, 8, tlen, pre, 0, tlen, &w);

        {
            int hasP = w.pon >= 0, hasT = w.toff >= 0;
            int pr = hasP ? (w.qon - w.pon) * 1000 / EM_FS : 0;
            int qrsd = (w.qoff - w.qon) * 1000 / EM_FS;
            int qt = hasT ? (w.toff - w.qon) * 1000 / EM_FS : 0;
            int qtc = hasT ? round_int(qt / sqrt(rrms / 1000.0)) : 0;
            int start = fid[rep] - pre;
            float base[NLEADS];

            for (int l = 0; l < NLEADS; l++) base[l] = em_baseline(tl[l], w.iso);

            wr16(out, 8, pr);
            wr16(out, 10, qrsd);
            wr16(out, 12, qt);
            wr16(out, 14, qtc);
            wr16(out, 16, hasP ? axis_of(tl[0], tl[5], base[0], base[5], w.pon, w.poff) : 0);
            wr16(out, 18, axis_of(tl[0], tl[5], base[0], base[5], w.qon, w.qoff));
            wr16(out, 20, hasT ? axis_of(tl[0], tl[5], base[0], base[5], w.qoff, w.toff) : 0);

            for (int l = 0; l < NLEADS; l++)
            {
                const float *x = tl[l];
                float b = base[l];
                float pamp = 0.0f, rmax = 0.0f, qmin = 0.0f, smin = 0.0f, tamp = 0.0f;
                int imax = w.qon, rs = w.qon, re = w.qoff;
                int qdur = 0, rdur = 0, sdur = 0;
                int j60 = w.qoff + 30 < tlen ? w.qoff + 30 : tlen - 1;
                int j80 = w.qoff + 40 < tlen ? w.qoff + 40 : tlen - 1;

                if (hasP)
                {
                    for (int k = w.pon; k <= w.poff; k++)
                        if (fabsf(x[k] - b) > fabsf(pamp)) pamp = x[k] - b;
                }
                for (int k = w.qon; k <= w.qoff; k++)
                    if (x[k] - b > rmax) { rmax = x[k] - b; imax = k; }
                if (rmax >= 20.0f)
                {
                    /* R: the positive deflection around the maximum, Q before it, S after it. */
                    for (rs = imax; rs > w.qon && x[rs - 1] - b > 0.0f; rs--) { }
                    for (re = imax; re < w.qoff && x[re + 1] - b > 0.0f; re++) { }
                    rdur = (re - rs + 1) * 1000 / EM_FS;
                    for (int k = w.qon; k < rs; k++) if (x[k] - b < qmin) qmin = x[k] - b;
                    for (int k = re + 1; k <= w.qoff; k++) if (x[k] - b < smin) smin = x[k] - b;
                    if (qmin <= -20.0f) qdur = (rs - w.qon) * 1000 / EM_FS; else qmin = 0.0f;
                    if (smin <= -20.0f) sdur = (w.qoff - re) * 1000 / EM_FS; else smin = 0.0f;
                }
                else
                {
                    /* QS: no R wave. */
                    rmax = 0.0f;
                    for (int k = w.qon; k <= w.qoff; k++) if (x[k] - b < qmin) qmin = x[k] - b;
                    qdur = qrsd;
                }
                if (hasT)
                {
                    for (int k = w.qoff + 20; k <= w.toff; k++)
                        if (fabsf(x[k] - b) > fabsf(tamp)) tamp = x[k] - b;
                }

                set_morph(out, 0, l, rep);
                set_morph(out, 1, l, start);
                set_morph(out, 2, l, start + tlen);
                set_morph(out, 3, l, pr);
                set_morph(out, 4, l, round_int(pamp));
                set_morph(out, 5, l, hasP ? (w.poff - w.pon) * 1000 / EM_FS : 0);
                set_morph(out, 6, l, round_int(qmin));
                set_morph(out, 7, l, qdur);
                set_morph(out, 8, l, round_int(rmax));
                set_morph(out, 9, l, rdur);
                set_morph(out, 10, l, round_int(smin));
                set_morph(out, 11, l, sdur);
                set_morph(out, 12, l, round_int(rmax - (qmin < smin ? qmin : smin)));
                set_morph(out, 13, l, qrsd);
                set_morph(out, 14, l, round_int(tamp));
                set_morph(out, 15, l, round_int(x[w.qoff] - b));
                set_morph(out, 16, l, round_int(x[j60] - b));
                set_morph(out, 17, l, round_int(x[j80] - b));
                set_morph(out, 18, l, qtc);
                set_morph(out, 19, l, hasP ? w.pon : 0);
                set_morph(out, 20, l, hasP ? w.poff : 0);
                set_morph(out, 21, l, w.qon);
                set_morph(out, 22, l, w.qoff);
                set_morph(out, 23, l, hasT ? w.toff : 0);
            }

            /* Per-beat positions: the median beat's boundaries placed at each beat. */
            for (int j = 0; j < m; j++)
            {
                int off = fid[j] - pre;
#define CLIP(v) ((v) < 0 ? 0 : (v) >= wl ? wl - 1 : (v))
                wr16(out, 600 + 2 * j, CLIP(off + w.qon));
                wr16(out, 732 + 2 * j, CLIP(off + w.qoff));
                if (hasP && off + w.pon >= 0)
                {
                    wr16(out, 864 + 2 * j, 1);
                    wr16(out, 996 + 20 * j, off + w.pon);
                    wr16(out, 2316 + 20 * j, CLIP(off + w.poff));
                }
                wr16(out, 3636 + 2 * j, hasT ? CLIP(off + w.toff) : 0);
#undef CLIP
            }
        }

        free(tmpl);
        free(col);
    }

    free(data);
    wr16(out, 0, status);
    return status;
}
