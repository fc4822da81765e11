/*
 * Stand-in for ZALRINIXDecoder.dll, the maker's native packet decoder of the P1 USB ECG module.
 * Built as an ELF shared object named ZALRINIXDecoder.dll. It unpacks the packets of the
 * stand-in device (stubs/ecg-device/ecg_device.py): plain 7-bit packing, no cipher. Files
 * encrypted with GetP1Key's stand-in key cannot be read by the real program, nor the reverse.
 *
 * Exports (cdecl):
 *   void  ProcessZALRINIXStream(tZALRINIXStreamInfo *info);   // ECGAcquisitor.cs:27-28
 *   void *GetP1Key(void);                                       // FileFormat/AES256.cs:14
 *
 * tZALRINIXStreamInfo, C# side (namespace ECG), must be exactly:
 *
 *   [StructLayout(LayoutKind.Sequential, Pack = 1)]
 *   public struct tZALRINIXStreamInfo
 *   {
 *       [MarshalAs(UnmanagedType.ByValArray, SizeConst = 19)]
 *       public byte[] stream;   // offset  0, 19 bytes: payload after the 0x81 header (in)
 *       public byte flag1;      // offset 19, 1 byte  (out)
 *       public byte flag2;      // offset 20, 1 byte  (out)
 *       [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
 *       public UInt16[] lead;   // offset 21, 8 x 2 bytes, no padding (out): 14-bit codes
 *                               //   0..16383, offset binary (8192 = 0 uV, 1 code = 1 uV),
 *                               //   order I, II, V1, V2, V3, V4, V5, V6
 *   }                           // size 37 bytes (Pack = 1)
 *
 * Packet (19 payload bytes after 0x81): the 16-byte plaintext
 *   P[0] = flag1, P[1] = flag2,
 *   P[2..8]  = leads 0..3, P[9..15] = leads 4..7, each lead 14 bits, MSB first, back to back,
 * is read as 128 bits MSB first and spread 7 bits per byte, MSB first, into payload bits 6..0:
 * payload[i] bits 6..0 = plaintext bits 7i..7i+6 for i = 0..17 (126 bits); payload[18] bits 6,5
 * = plaintext bits 126,127, bits 4..0 = 0. Bit 7 of every payload byte is 0 (never 0x81).
 *
 * GetP1Key returns malloc'ed 16 bytes (the C# side copies 16 bytes and frees them with
 * Marshal.FreeHGlobal, which is free() on Linux): the fixed ASCII text "STAND-IN P1 KEY!".
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stddef.h>

typedef struct __attribute__((packed))
{
    uint8_t stream[19];
    uint8_t flag1;
    uint8_t flag2;
    uint16_t lead[8];
} tZALRINIXStreamInfo;

_Static_assert(offsetof(tZALRINIXStreamInfo, flag1) == 19, "flag1 offset");
_Static_assert(offsetof(tZALRINIXStreamInfo, flag2) == 20, "flag2 offset");
_Static_assert(offsetof(tZALRINIXStreamInfo, lead) == 21, "lead offset");
_Static_assert(sizeof(tZALRINIXStreamInfo) == 37, "struct size");

void ProcessZALRINIXStream(tZALRINIXStreamInfo *info)
{
    uint8_t plain[16];
    int bit = 0;

    if (info == NULL)
    {
        return;
    }

    /* 7-bit unpacking: bits 6..0 of each payload byte, MSB first, 128 bits in all. */
    memset(plain, 0, sizeof(plain));
    for (int i = 0; i < 19 && bit < 128; i++)
    {
        for (int b = 6; b >= 0 && bit < 128; b--, bit++)
        {
            if (info->stream[i] & (1u << b))
            {
                plain[bit >> 3] |= (uint8_t)(0x80u >> (bit & 7));
            }
        }
    }

    info->flag1 = plain[0];
    info->flag2 = plain[1];

    /* Two groups of 4 leads, 56 bits each, starting at plaintext bytes 2 and 9. */
    for (int g = 0; g < 2; g++)
    {
        uint64_t v = 0;
        for (int k = 0; k < 7; k++)
        {
            v = (v << 8) | plain[2 + g * 7 + k];
        }
        for (int l = 0; l < 4; l++)
        {
            uint16_t code = (uint16_t)((v >> (42 - 14 * l)) & 0x3FFF);
            memcpy(&info->lead[g * 4 + l], &code, sizeof(code)); /* unaligned in the packed struct */
        }
    }
}

void *GetP1Key(void)
{
    static const uint8_t key[16] = { 'S', 'T', 'A', 'N', 'D', '-', 'I', 'N', ' ', 'P', '1', ' ', 'K', 'E', 'Y', '!' };
    uint8_t *p = (uint8_t *)malloc(sizeof(key));
    if (p != NULL)
    {
        memcpy(p, key, sizeof(key));
    }
    return p;
}
