/*
 * Filters integer samples in place through a native chain of DC rejection, ACF, low-pass and
 * muscle stages, each stage's mode taken from a FilterSettings value. Creating an instance calls
 * the native initialize routine, and both public methods then overwrite the array with the
 * filtered values.
 */
using System.Runtime.InteropServices;

namespace ECG.BAL
{
    public class DSP500
    {
        [DllImport("BAL_DSP500.dll", EntryPoint = "DSP500_FilterInitialize")]
        static extern void DSP500_FilterInitialize();
        [DllImport("BAL_DSP500.dll", EntryPoint = "DSP500_FilterDC_Rejection_ECG")]
        static extern short DSP500_FilterDC_Rejection_ECG(short input, uint ch, uint filter_mode);
        [DllImport("BAL_DSP500.dll", EntryPoint = "DSP500_FilterDC_LPF")]
        static extern short DSP500_FilterDC_LPF(short input, uint ch, uint filter_mode);
        [DllImport("BAL_DSP500.dll", EntryPoint = "DSP500_FilterDC_ACF")]
        static extern short DSP500_FilterDC_ACF(short input, uint ch, uint filter_mode);
        [DllImport("BAL_DSP500.dll", EntryPoint = "DSP500_FilterDC_MUS")]
        static extern short DSP500_FilterDC_MUS(short input, uint ch, uint filter_mode);

        public DSP500() 
        {
            DSP500_FilterInitialize();
        }

        /// <summary>
        /// Treats each element as its own channel by passing its index as the channel number, so
        /// the array holds one sample per channel and its length sets how many channels are
        /// addressed.
        /// </summary>
        public void MultiChannel(int[] input, CommonLibs.FilterSettings settings)
        {
            for (var index = 0; index < input.Length; index++)
            {
                // Values outside the short range wrap on this cast, since the native calls take
                // and return short.
                var sample = (short)input[index];
                sample = DSP500_FilterDC_Rejection_ECG(sample, (uint)index, (uint)settings.BaseFilter);
                sample = DSP500_FilterDC_ACF(sample, (uint)index, (uint)settings.ACFilter);
                sample = DSP500_FilterDC_LPF(sample, (uint)index, (uint)settings.LPFilter);
                sample = DSP500_FilterDC_MUS(sample, (uint)index, (uint)(settings.MuscleFilter == true ? 1 : 0));
                input[index] = sample;
            }
        }

        /// <summary>
        /// Feeds every element through channel 0, so the array is processed as consecutive samples
        /// of one channel.
        /// </summary>
        public void SingleChannel(int[] input, CommonLibs.FilterSettings settings)
        {
            for (var index = 0; index < input.Length; index++)
            {
                var sample = (short)input[index];
                sample = DSP500_FilterDC_Rejection_ECG(sample, 0, (uint)settings.BaseFilter);
                sample = DSP500_FilterDC_ACF(sample, 0, (uint)settings.ACFilter);
                sample = DSP500_FilterDC_LPF(sample, 0, (uint)settings.LPFilter);
                sample = DSP500_FilterDC_MUS(sample, 0, (uint)(settings.MuscleFilter == true ? 1 : 0));
                input[index] = sample;
            }
        }
    }
}
