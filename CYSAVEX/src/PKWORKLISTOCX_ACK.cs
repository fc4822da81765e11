/*
 * Defines the 40-byte acknowledgement sent for every order that is answered: 3 header bytes, a
 * 32-byte id, then study, orderType, result, reserved and tail, packed with no padding. Its header
 * and tail come from PKWORKLISTOCXConst, so it shares the 0xFD header of order frames and is told
 * apart by the ORDER_ACK type byte.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX
{
    public class PKWORKLISTOCX_ACKConst
    {

        public const byte HD = 0xFD;
        public const byte TAIL = 0xEF;
        public const int SIZE = 40;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PKWORKLISTOCX_ACK
    {
        public byte header;
        public byte type;
        public byte length;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string id;

        public byte study;
        public byte orderType;
        public byte result;
        public byte reserved;
        public byte tail;
    };

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class OCXWorklistAckPacket : OCXData<OCXWorklistAckPacket>
    {
        public PKWORKLISTOCX_ACK Data;

        /// <summary>
        /// The length byte is set to the 40-byte frame size, and reserved is left at zero.
        /// </summary>
        public OCXWorklistAckPacket(string id, byte study, byte orderType, byte result)
        {
            Data.header = PKWORKLISTOCXConst.HD;
            Data.type = OCXWorklistType.ORDER_ACK;
            Data.length = PKWORKLISTOCX_ACKConst.SIZE;
            Data.id = id;
            Data.study = study;
            Data.orderType = orderType;
            Data.result = result;
            Data.tail = PKWORKLISTOCXConst.TAIL;
        }
    }
}
