/*
 * Declares the cdecl entry points of BEV.dll, all working through one native context handle that
 * bev_open hands out and the others take as their first argument; the runtime loads the library on
 * the first call, so a missing DLL shows up then as DllNotFoundException.
 */
using System;
using System.Runtime.InteropServices;

namespace ECG
{
    /// <summary>
    /// Entry points of the vet ECG analysis library (BEV.dll) that VetEcgDiagnosis calls on its context.
    /// </summary>
    internal static class BEV_NativeMethods
    {
        const string Dll = "BEV.dll";

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void bev_open(out IntPtr context);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void bev_initialize(IntPtr context);

        /// <summary>
        /// data must point at unmanaged memory holding count samples and stay valid for the whole
        /// call.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void bev_ecg_diagnosis_1ch(IntPtr context, IntPtr data, int count);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void bev_ecg_process(IntPtr context, int ecg1, int ecg2, int ecg3, int ecg4, int ecg5);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int bev_get_diagnosis(IntPtr context, int tag);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void bev_close(IntPtr context);
    }
}
