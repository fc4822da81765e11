/*
 * Describes the 100-byte worklist order frame, packed with no padding so that each field sits at a
 * fixed offset. SIZE must stay equal to the marshalled size of the struct. Under the default ANSI
 * marshalling, each char takes one byte, which gives 3 + 32 + 32 + 2 + 8 + 2 + 3 + 17 + 1 = 100.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX
{
    public class PKWORKLISTOCXConst
    {
        public const byte HD = 0xFD;
        public const byte TAIL = 0xEF;
        public const int SIZE = 100;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PKWORKLISTOCX
    {
        public byte header;
        public byte type;
        public byte length;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string id;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string name;
        /// <summary>
        /// These are read as one-byte codes and converted to int by MakeNewWorklist.
        /// </summary>
        public char age;
        public char gender;

        /// <summary>
        /// Marshalled as 4-byte integers in the machine's byte order.
        /// </summary>
        public int height;
        public int weight;
        public byte unit;
        public char race;

        /// <summary>
        /// Bit 0 of study must be set. orderType 1, 2 and 3 mean add, edit and delete. A nonzero
        /// orderForce is required for edit and delete.
        /// </summary>
        public byte study;
        public byte orderForce;
        public byte orderType;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string reserved;

        public byte tail;
    };

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class OCXWorklistPacket : OCXData<OCXWorklistPacket>
    {

        public PKWORKLISTOCX Data;
    }
}
