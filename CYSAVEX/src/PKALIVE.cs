/*
 * Defines the 4-byte keep-alive frame, laid out as header 0xFC, type, value and tail 0xEF. The
 * session matches incoming frames by header byte and SIZE, and it answers each one by serializing
 * an OCXAlivePacket.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX
{
    public class PKALIVEConst
    {
        public const byte HD = 0xFC;
        public const byte TAIL = 0xEF;
        /// <summary>
        /// Must equal the marshalled size of PKALIVE, which is four single bytes.
        /// </summary>
        public const int SIZE = 4;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PKALIVE
    {
        public byte header;
        public byte type;
        public byte value;
        public byte tail;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class OCXAlivePacket : OCXData<OCXAlivePacket>
    {

        public PKALIVE Data;

        /// <summary>
        /// Fills in the header, ALIVE type and tail so the caller supplies only the value byte.
        /// </summary>
        public OCXAlivePacket(byte value)
        {
            Data.header = PKALIVEConst.HD;
            Data.type = OCXWorklistType.ALIVE;
            Data.value = value;
            Data.tail = PKALIVEConst.TAIL;
        }
    }
}
