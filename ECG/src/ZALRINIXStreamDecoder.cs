/*
 * Turns one encoded packet into two flag bytes and eight lead values. Set clears earlier state and
 * collects the payload bits from each input byte into a 16-byte block. Every byte except the last
 * gives six bits, through mask 0x7e; the last gives two, through mask 0x60. A 22-byte packet
 * therefore fills exactly 21 × 6 + 2 = 128 bits. The block is decrypted with AES-128 in CBC mode
 * without padding. Segmentation then splits it into Flag1, Flag2 and Lead. Results stay valid
 * until the next Set call.
 */
using System;
using System.Security.Cryptography;

namespace ECG
{
    public class ZALRINIXStreamDecoder
    {
        private readonly byte[] _KeyArray = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private RijndaelManaged _rijndael;
        private byte[] _decoded = new byte[16];
        private byte[] _decrypted = new byte[16];
        private byte[] _msb = new byte[8];
        private byte[] _lsb = new byte[8];
        /// <summary>
        /// Write position in _decoded, and the count of low bits still free in that byte.
        /// </summary>
        private int _index;
        private int _remaining;

        public ZALRINIXStreamDecoder()
        {
            _rijndael = new RijndaelManaged()
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.None,
                KeySize = 128,
                BlockSize = 128,
                Key = _KeyArray,
                IV = new byte[16]
            };

            Lead = new int[8];
        }

        public byte Flag1 { get; private set; }
        public byte Flag2 { get; private set; }
        public int[] Lead { get; private set; }

        public void Set(byte[] encrypted)
        {
            Clear();

            for (int i = 0; i < encrypted.Length - 1; i++)
            {
                Decode(encrypted[i], 0x7e, 6);
            }
            Decode(encrypted[encrypted.Length - 1], 0x60, 2);

            // A fresh decryptor on every call means each packet decrypts independently of the
            // previous one.
            _decrypted = _rijndael.CreateDecryptor().TransformFinalBlock(_decoded, 0, 16);

            Segmentation();
        }

        private void Clear()
        {
            _index = 0;
            _remaining = 0;
            Array.Clear(_decoded, 0, 16);
            Array.Clear(_decrypted, 0, 16);
            Flag2 = Flag1 = 0;
            Array.Clear(Lead, 0, 8);
        }

        private void Decode(byte raw, byte mask, int length)
        {
            byte pilot;

            // Shifting left by 1 moves the payload bits to the top of the byte: 0x7e becomes 0xfc
            // for six bits, and 0x60 becomes 0xc0 for two bits.
            byte b = (byte)((raw & mask) << 1);

            // Trace: first byte stores six bits, leaving 2 free; the second byte's top two bits
            // fill those, _index moves to 1, and its other four bits start byte 1 with 4 free.
            if (_remaining > 0)
            {
                pilot = _decoded[_index];
                if (length > _remaining)
                {
                    pilot |= (byte)(((b) & (byte.MaxValue << 8 - _remaining)) >> 8 - _remaining);
                    b <<= _remaining;
                    length -= _remaining;
                    _remaining = 0;
                }
                else
                {
                    pilot |= (byte)(((b) & (byte.MaxValue << 8 - _remaining)) >> 8 - _remaining);
                    length = 0;
                    _remaining = 0;
                }
                _decoded[_index++] = pilot;
            }

            if (length > _remaining)
            {
                _decoded[_index] = b;
                _remaining = 8 - (length - _remaining);
            }
        }

        private void Segmentation()
        {
            Flag1 = _decrypted[0];
            Flag2 = _decrypted[1];
            for (int i = 0; i < 2; i++)
            {
                _msb[i * 4 + 0] = (byte)(((_decrypted[i * 7 + 2] & 0xfe)) >> 1);
                _lsb[i * 4 + 0] = (byte)(((_decrypted[i * 7 + 2] & 0x01) << 6) | ((_decrypted[i * 7 + 3] & 0xfc) >> 2));
                _msb[i * 4 + 1] = (byte)(((_decrypted[i * 7 + 3] & 0x03) << 5) | ((_decrypted[i * 7 + 4] & 0xf8) >> 3));
                _lsb[i * 4 + 1] = (byte)(((_decrypted[i * 7 + 4] & 0x07) << 4) | ((_decrypted[i * 7 + 5] & 0xf0) >> 4));
                _msb[i * 4 + 2] = (byte)(((_decrypted[i * 7 + 5] & 0x0f) << 3) | ((_decrypted[i * 7 + 6] & 0xe0) >> 5));
                _lsb[i * 4 + 2] = (byte)(((_decrypted[i * 7 + 6] & 0x1f) << 2) | ((_decrypted[i * 7 + 7] & 0xc0) >> 6));
                _msb[i * 4 + 3] = (byte)(((_decrypted[i * 7 + 7] & 0x3f) << 1) | ((_decrypted[i * 7 + 8] & 0x80) >> 7));
                _lsb[i * 4 + 3] = (byte)((_decrypted[i * 7 + 8] & 0x7f));
            }
            for (int i = 0; i < 8; i++)
            {
                // Each half of bytes 2 to 15 is seven bytes, 56 bits, holding four 7-bit high and
                // low pairs. Each lead is high << 7 | low, ranging from 0 to 16383.
                Lead[i] = (ushort)(_msb[i] << 7) | _lsb[i];
            }
        }
    }
}
