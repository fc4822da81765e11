/*
 * Reads rhythm measurements and per-beat wave positions from a binary record at fixed byte offsets
 * into Int16 properties and arrays. ReadFromStream seeks to absolute positions, so it does not
 * depend on where the reader stands, and the count read at byte 22 sizes every array. The two
 * helpers consume their whole block and keep only the leading entries, which keeps the stream
 * aligned for the next read.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace ECG.FileFormat
{
    public class RhythmParameter
    {
        public Int16 HeartRate { get; set; }

        public Int16 R_PRint { get; set; }
        public Int16 R_RRint { get; set; }
        public Int16 R_QRSdur { get; set; }
        public Int16 R_QTint { get; set; }
        public Int16 R_QTCint { get; set; }
        public Int16 R_Paxis { get; set; }
        public Int16 R_QRSaxis { get; set; }
        public Int16 R_Taxis { get; set; }
        public Int16 R_SV1amp { get; set; }
        public Int16 R_RV5amp { get; set; }
        public Int16 R_SV1RV5amp { get; set; }

        public Int16 R_Pnum { get; set; }
        public short[] R_PBeatnum { get; set; }
        public short[] R_Pon { get; set; }
        public short[] R_Poff { get; set; }

        public Int16 R_QRSnum { get; set; }
        public short[] R_QRSon { get; set; }
        public short[] R_QRSoff { get; set; }

        public Int16 R_Tnum { get; set; }
        public short[] R_Toff { get; set; }

        public void ReadFromStream(BinaryReader reader)
        {
            reader.BaseStream.Seek(6, SeekOrigin.Begin);
            HeartRate = reader.ReadInt16();
            R_PRint = reader.ReadInt16();
            R_QRSdur = reader.ReadInt16();
            R_QTint = reader.ReadInt16();
            R_QTCint = reader.ReadInt16();
            R_Paxis = reader.ReadInt16();
            R_QRSaxis = reader.ReadInt16();
            R_Taxis = reader.ReadInt16();

            // m, read at byte 22, sets the size of the QRS, P-beat and T arrays. The 576-byte skip
            // puts the QRS onset block at byte 600.
            Int16 m = reader.ReadInt16();
            reader.BaseStream.Seek(576, SeekOrigin.Current);

            R_QRSnum = m;
            // Each of these blocks is 66 shorts (132 bytes) wide, so QRSoff starts at 732 and
            // PBeatnum at 864. PBeatnum holds how many P entries each beat has, and R_Pnum is
            // their total.
            R_QRSon = ReadParameter(reader, 66, R_QRSnum);
            R_QRSoff = ReadParameter(reader, 66, R_QRSnum);
            R_PBeatnum = ReadParameter(reader, 66, R_QRSnum);
            R_Pnum = (Int16)R_PBeatnum.Sum(v => v);

            // Pon is m groups of 10 shorts starting at byte 996. For example, m = 2 with PBeatnum
            // [1, 2] reads 40 bytes and keeps 3 values.
            R_Pon = ReadArrayParameter(reader, m, R_PBeatnum);
            reader.BaseStream.Seek(2316, SeekOrigin.Begin);
            R_Poff = ReadArrayParameter(reader, m, R_PBeatnum);

            R_Tnum = m;
            reader.BaseStream.Seek(3636, SeekOrigin.Begin);
            R_Toff = ReadParameter(reader, 66, R_Tnum);
        }

        /// <summary>
        /// Reads srcCount shorts and keeps the first margin of them. With margin 3 and srcCount 66
        /// it returns 3 values but still advances 132 bytes. A margin of zero or below returns an
        /// empty array.
        /// </summary>
        private short[] ReadParameter(BinaryReader reader, int srcCount, short margin)
        {
            List<short> parameters = new List<short>();
            for (var j = 0; j < srcCount; j++)
            {
                var r = reader.ReadInt16();
                if (j < margin)
                {
                    parameters.Add(r);
                }
            }
            return parameters.ToArray();
        }

        /// <summary>
        /// Reads srcCount groups of 10 shorts, keeps margins[j] values from group j, and joins the
        /// kept values in group order.
        /// </summary>
        private short[] ReadArrayParameter(BinaryReader reader, int srcCount, short[] margins)
        {
            List<short> parameters = new List<short>();
            for (var j = 0; j < srcCount; j++)
            {
                foreach (var r in ReadParameter(reader, 10, margins[j]))
                {
                    parameters.Add(r);
                }
            }

            return parameters.ToArray();
        }
    }
}
