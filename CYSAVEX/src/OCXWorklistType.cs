/*
 * Values of the type byte, the second byte of every frame, that identify the kind of frame.
 */
namespace CYSAVEX
{
    public class OCXWorklistType
    {
        public const byte ALIVE = 0xA0;
        public const byte ORDER = 0xC0;
        public const byte ORDER_ACK = 0xC1;
        public const byte COMPLETE = 0xC2;
        public const byte COMPLETE_ACK = 0xC3;
    }
}
