/*
 * Stand-in for BAL_DSP500.dll, the maker's native ECG filter library at 500 samples/s
 * (wrapped by ECG/src/BAL/DSP500.cs). Built as an ELF shared object named BAL_DSP500.dll.
 * Small real filters, state kept per channel (0..31; a higher channel is passed through).
 * DSP500_FilterInitialize resets every channel. A changed mode resets that filter's state.
 *
 * Exports (cdecl), exactly as DSP500.cs declares them:
 *   void  DSP500_FilterInitialize(void);
 *   short DSP500_FilterDC_Rejection_ECG(short input, unsigned int ch, unsigned int filter_mode);
 *   short DSP500_FilterDC_ACF(short input, unsigned int ch, unsigned int filter_mode);
 *   short DSP500_FilterDC_LPF(short input, unsigned int ch, unsigned int filter_mode);
 *   short DSP500_FilterDC_MUS(short input, unsigned int ch, unsigned int filter_mode);
 *
 * Modes (the settings' combo-box indexes, ECGSetupPage.xaml):
 *   Rejection_ECG (baseline, filterBase): 0 off, 1 0.05 Hz, 2 0.15 Hz, 3 0.5 Hz
 *                  first-order high-pass; the first sample after a reset is taken as the DC level.
 *   ACF (filterAC): 0 off, 1 50 Hz notch, 2 60 Hz notch (second-order IIR notch, r = 0.985).
 *   LPF (filterLPF): 0 40 Hz, 1 100 Hz, 2 150 Hz (second-order Butterworth), 3 250 Hz = off.
 *   MUS (muscle): 0 off, 1 25 Hz, 2 35 Hz low-pass (second-order Butterworth). DSP500.cs passes 1
 *                  for on.
 * Unknown modes pass the sample through. Outputs are rounded and saturated to short.
 */
#include <math.h>
#include <string.h>

#define FS 500.0
#define MAX_CH 32

typedef struct
{
    double b0, b1, b2, a1, a2; /* y = b0 x + b1 x1 + b2 x2 - a1 y1 - a2 y2 */
    double x1, x2, y1, y2;
    unsigned int mode;
    int primed;
} Biquad;

typedef struct
{
    double a;  /* pole */
    double xp; /* previous input */
    double yp; /* previous output */
    unsigned int mode;
    int primed;
} HighPass;

static HighPass s_base[MAX_CH];
static Biquad s_ac[MAX_CH];
static Biquad s_lpf[MAX_CH];
static Biquad s_mus[MAX_CH];

static short Saturate(double v)
{
    v = v >= 0 ? floor(v + 0.5) : ceil(v - 0.5);
    if (v > 32767.0) return 32767;
    if (v < -32768.0) return -32768;
    return (short)v;
}

static void DesignLowPass(Biquad *f, double fc)
{
    /* Butterworth (Q = 1/sqrt 2), bilinear transform. */
    double w0 = 2.0 * M_PI * fc / FS;
    double alpha = sin(w0) / (2.0 * M_SQRT1_2);
    double c = cos(w0);
    double a0 = 1.0 + alpha;
    f->b0 = (1.0 - c) / 2.0 / a0;
    f->b1 = (1.0 - c) / a0;
    f->b2 = (1.0 - c) / 2.0 / a0;
    f->a1 = -2.0 * c / a0;
    f->a2 = (1.0 - alpha) / a0;
}

static void DesignNotch(Biquad *f, double f0)
{
    double r = 0.985;
    double c = cos(2.0 * M_PI * f0 / FS);
    /* Unity gain at DC. */
    double g = (1.0 - 2.0 * r * c + r * r) / (2.0 - 2.0 * c);
    f->b0 = g;
    f->b1 = -2.0 * c * g;
    f->b2 = g;
    f->a1 = -2.0 * r * c;
    f->a2 = r * r;
}

static double RunBiquad(Biquad *f, double x)
{
    double y;
    if (!f->primed)
    {
        /* Start in the steady state of a constant input x. */
        double dc = (f->b0 + f->b1 + f->b2) / (1.0 + f->a1 + f->a2);
        f->x1 = f->x2 = x;
        f->y1 = f->y2 = x * dc;
        f->primed = 1;
    }
    y = f->b0 * x + f->b1 * f->x1 + f->b2 * f->x2 - f->a1 * f->y1 - f->a2 * f->y2;
    f->x2 = f->x1;
    f->x1 = x;
    f->y2 = f->y1;
    f->y1 = y;
    return y;
}

void DSP500_FilterInitialize(void)
{
    memset(s_base, 0, sizeof(s_base));
    memset(s_ac, 0, sizeof(s_ac));
    memset(s_lpf, 0, sizeof(s_lpf));
    memset(s_mus, 0, sizeof(s_mus));
}

short DSP500_FilterDC_Rejection_ECG(short input, unsigned int ch, unsigned int filter_mode)
{
    static const double cutoff[] = { 0.0, 0.05, 0.15, 0.5 };
    HighPass *f;
    double y;

    if (ch >= MAX_CH || filter_mode == 0 || filter_mode > 3)
    {
        return input;
    }
    f = &s_base[ch];
    if (!f->primed || f->mode != filter_mode)
    {
        f->a = exp(-2.0 * M_PI * cutoff[filter_mode] / FS);
        f->xp = input;
        f->yp = 0.0;
        f->mode = filter_mode;
        f->primed = 1;
    }
    y = f->a * (f->yp + (double)input - f->xp);
    f->xp = input;
    f->yp = y;
    return Saturate(y);
}

short DSP500_FilterDC_ACF(short input, unsigned int ch, unsigned int filter_mode)
{
    Biquad *f;

    if (ch >= MAX_CH || (filter_mode != 1 && filter_mode != 2))
    {
        return input;
    }
    f = &s_ac[ch];
    if (!f->primed || f->mode != filter_mode)
    {
        memset(f, 0, sizeof(*f));
        DesignNotch(f, filter_mode == 1 ? 50.0 : 60.0);
        f->mode = filter_mode;
    }
    return Saturate(RunBiquad(f, input));
}

short DSP500_FilterDC_LPF(short input, unsigned int ch, unsigned int filter_mode)
{
    static const double cutoff[] = { 40.0, 100.0, 150.0 };
    Biquad *f;

    if (ch >= MAX_CH || filter_mode > 2)
    {
        return input;
    }
    f = &s_lpf[ch];
    if (!f->primed || f->mode != filter_mode)
    {
        memset(f, 0, sizeof(*f));
        DesignLowPass(f, cutoff[filter_mode]);
        f->mode = filter_mode;
    }
    return Saturate(RunBiquad(f, input));
}

short DSP500_FilterDC_MUS(short input, unsigned int ch, unsigned int filter_mode)
{
    Biquad *f;

    if (ch >= MAX_CH || (filter_mode != 1 && filter_mode != 2))
    {
        return input;
    }
    f = &s_mus[ch];
    if (!f->primed || f->mode != filter_mode)
    {
        memset(f, 0, sizeof(*f));
        DesignLowPass(f, filter_mode == 1 ? 25.0 : 35.0);
        f->mode = filter_mode;
    }
    return Saturate(RunBiquad(f, input));
}
