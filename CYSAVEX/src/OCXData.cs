/*
 * Base for packet classes that converts the derived class's sequential fields to raw bytes and
 * back through a temporary unmanaged buffer of Marshal.SizeOf(T) bytes, so each packet object maps
 * directly onto its wire frame.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class OCXData<T> where T : class
    {
        public byte[] Serialize()
        {
            var SIZE = Marshal.SizeOf(typeof(T));

            var array = new byte[SIZE];

            var pointer = Marshal.AllocHGlobal(SIZE);

            Marshal.StructureToPtr(this, pointer, true);

            Marshal.Copy(pointer, array, 0, SIZE);

            Marshal.FreeHGlobal(pointer);

            return array;
        }

        /// <summary>
        /// Reads exactly SIZE bytes from the start of the array, so the array must hold at least
        /// that many.
        /// </summary>
        public static T Deserialize(byte[] array)
        {
            var SIZE = Marshal.SizeOf(typeof(T));

            var pointer = Marshal.AllocHGlobal(SIZE);

            Marshal.Copy(array, 0, pointer, SIZE);

            var packet = (T)Marshal.PtrToStructure(pointer, typeof(T));

            Marshal.FreeHGlobal(pointer);

            return packet;
        }
    }
}
