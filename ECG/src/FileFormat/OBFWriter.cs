/*
 * Writes a RestingFile to a binary file at TargetPath in two sections. The first holds the 12
 * leads of wave data, each rescaled to shorts and followed by 200 zero bytes. The second is a
 * 10500-byte parameter block held in the param field, which four writers fill with patient, study,
 * rhythm, statement, pacemaker, filter and morphology values at fixed offsets before it is written
 * out whole. IsInterpretation and IsRhythmParameter decide whether statements, rhythm values and
 * the morphology section are written, and IsCapsLock upper-cases the statements. Multi-byte
 * numbers go high byte first except pacemaker positions; strings are UTF-8, most with a length
 * byte in front.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using CommonLibs;
using static CommonLibs.Utils;

namespace ECG.FileFormat
{
    using Resource = Properties.Resources;

    public class OBFWriter
    {
        /// <summary>
        /// All the Write methods share this buffer and each fills its own fixed offsets. It is a
        /// field reused across WriteFrom calls and never cleared, so bytes that a call does not
        /// overwrite keep their earlier values.
        /// </summary>
        byte[] param = new byte[10500];
        private ResourceDictionary resources;

        public bool IsRhythmParameter { get; set; }
        public bool IsInterpretation { get; set; }
        public bool IsCapsLock {  get; set; }
        public string? TargetPath { get; set; }
        
        public OBFWriter() {
            // Loads the label dictionary used for the demo statement and the gender strings.
            resources = new()
            {
                Source = new Uri("pack://application:,,,/ECG;component/DiagnosisDictionary.xaml", UriKind.Absolute)
            };
        }

        public void WriteFrom(RestingFile src)
        {
            // File.Create truncates any existing file at TargetPath. The wave section comes first
            // and the parameter block follows directly after it.
            using (var fs = File.Create(TargetPath))
            {
                WriteWaveData(fs, src);
                WriteParamData(fs, src);
            }
        }

        private void WriteWaveData(FileStream fs, RestingFile src)
        {
            var pad = new byte[200];
            // Integer scaling truncates: a value of 1000 becomes 4096000 / 10000 = 409. The cast
            // to short keeps only the low 16 bits.
            var wave = Array.ConvertAll(src.Wave, (d) => { return (short)(d * 4096 / 10000); });
            // Each lead is written as its raw short bytes in the platform's byte order, followed
            // by 200 zero bytes.
            int samplesPerLead = wave.Length / 12;

            for (int i = 0; i < 12; i++)
            {
                // This count is in bytes, two per short sample, so lead i starts at byte i *
                // bytesPerLead in the short array.
                int bytesPerLead = samplesPerLead * 2;
                var lead_wave = new byte[bytesPerLead];
                Buffer.BlockCopy(wave, i * bytesPerLead, lead_wave, 0, bytesPerLead);
                fs.Write(lead_wave, 0, bytesPerLead);
                fs.Write(pad, 0, pad.Length);
            }
        }
        
        private void WriteParamData(FileStream fs, RestingFile src)
        {
            // All four only fill param. The whole block, including bytes none of them touched,
            // goes out in one write.
            WriteRhythmParameter(src);
            WritePatientInfo(src);
            WriteMorphologyParameter(src);
            WriteEtcInfoParameter(src);

            fs.Write(param, 0, param.Length);
        }

        private void WriteRhythmParameter(RestingFile src)
        {
            // 리듬분석
            var rhythm = src.GetRhythmParameter();

            // The doubled count, capped at 80, goes into bytes 3, 5, 7, 9 and 11. Halving it
            // afterwards gives the number of entries per boundary list. With R_Pnum 12 those bytes
            // hold 24 and each list has 12 entries; with R_Pnum 50 they hold 80 and each list has
            // 40.
            int P = Math.Min(rhythm.R_Pnum * 2, 80);
            param[0] = 0x18;
            param[1] = 0x10;
            param[2] = 0x30;
            param[3] = (byte)P;
            param[4] = 0x31;
            param[5] = (byte)P;
            param[6] = 0x32;
            param[7] = (byte)P;
            param[8] = 0x33;
            param[9] = (byte)P;
            param[10] = 0x34;
            param[11] = (byte)P;
            P >>= 1;

            short val = 0;
            // Five lists of P big-endian shorts follow one another from 3024. At the 40-entry cap
            // they end at 3424, and offset is left there, so the statement text starts right after
            // the lists.
            int offset = 3024;

            for (int i = 0; i < P; i++)
            {
                val = rhythm.R_Pon[i];
                WriteHighLowByte(val, offset);
                offset += 2;
            }
            for (int i = 0; i < P; i++)
            {
                val = rhythm.R_Poff[i];
                WriteHighLowByte(val, offset);
                offset += 2;
            }
            for (int i = 0; i < P; i++)
            {
                val = rhythm.R_QRSon[i];
                WriteHighLowByte(val, offset);
                offset += 2;
            }
            for (int i = 0; i < P; i++)
            {
                val = rhythm.R_QRSoff[i];
                WriteHighLowByte(val, offset);
                offset += 2;
            }
            for (int i = 0; i < P; i++)
            {
                val = rhythm.R_Toff[i];
                WriteHighLowByte(val, offset);
                offset += 2;
            }

            if (IsInterpretation)
            {
                // 해석문
                var diagnosisNames = new List<string>();
                // The demo label is added first so that it becomes the first statement entry.
                if (src.GetSetting().Demo)
                    diagnosisNames.Add(resources["DEMO"] as string);
                
                var diagnoses = src.GetDiagnosisName();
                for (int i = 0; i < diagnoses.Num; i++)
                {
                    if (IsCapsLock)
                        diagnosisNames.Add(RestingDiagnosisLabel(diagnoses.NameCode[i]).ToUpper());
                    else
                        diagnosisNames.Add(RestingDiagnosisLabel(diagnoses.NameCode[i]));
                }
                // Statement texts are packed back to back from the current offset. From byte 12
                // on, each statement gets a two-byte entry whose second byte is its UTF-8 length.
                // With two statements the entries fill 12 to 15, and the zero pair at 16 and 17
                // ends the list.
                foreach (var diagName in diagnosisNames) {
                    var diagNameBytes = System.Text.Encoding.UTF8.GetBytes(diagName);
                    Buffer.BlockCopy(diagNameBytes, 0, param, offset, diagNameBytes.Length);
                    param[12 + diagnosisNames.IndexOf(diagName) * 2] = (byte)0x19;
                    param[13 + diagnosisNames.IndexOf(diagName) * 2] = (byte)diagNameBytes.Length;
                    offset += diagNameBytes.Length;
                }
                param[12 + diagnosisNames.Count * 2] = 0;
                param[13 + diagnosisNames.Count * 2] = 0;
                param[198] = 0x61;
                param[199] = 0;
            }
            if (IsRhythmParameter)
            {
                // 리듬분석
                offset = 3000;

                val = rhythm.HeartRate; WriteHighLowByte(val, offset); offset += 2;
                val = rhythm.R_PRint; WriteHighLowByte(val, offset); offset += 2;
                val = rhythm.R_QRSdur; WriteHighLowByte(val, offset); offset += 2;
                val = rhythm.R_QTint; WriteHighLowByte(val, offset); offset += 2;
                val = rhythm.R_QTCint; WriteHighLowByte(val, offset); offset += 2;
                val = rhythm.R_Paxis; WriteHighLowByte(val, offset); offset += 2;
                val = rhythm.R_QRSaxis; WriteHighLowByte(val, offset); offset += 2;
                val = rhythm.R_Taxis; WriteHighLowByte(val, offset); offset += 2;
                val = rhythm.R_RRint; WriteHighLowByte(val, offset); offset += 2;
                val = rhythm.R_SV1amp; WriteHighLowByte(val, offset); offset += 2;
                val = rhythm.R_RV5amp; WriteHighLowByte(val, offset); offset += 2;
                val = rhythm.R_SV1RV5amp; WriteHighLowByte(val, offset); 
            }

            // Pacemaker 위치
            offset = 4000;
            param[offset++] = 0x37;
            List<int> paceToInclude;
            var pace = Array.ConvertAll(src.PaceMaker, (v) => { return v == 1; });
            // Pace marks become booleans, with only the value 1 counting, and GetIndexesFrom picks
            // positions using the argument 20. The count byte comes before the positions, which
            // are written low byte first, unlike the rest of the block.
            paceToInclude = Utils.GetIndexesFrom(pace, 20);

            param[offset++] = (byte)paceToInclude.Count;
            
            foreach (var position in paceToInclude)
            {
                WriteLowHighByte((short)position, offset); offset += 2;
            }
        }

        private string RestingDiagnosisLabel(short code)
        {
            // Looks up the resource named R followed by the code, for example R5 for code 5.
            // ResourceManager.GetString returns null for a missing name, and ToUpper on that
            // result would throw.
            return Resource.ResourceManager.GetString($"R{code}");
        }

        private void WritePatientInfo(RestingFile src)
        {
            // From byte 52 on, strings are length-prefixed: the length byte sits at offset, the
            // bytes follow, and offset then moves past both. A patient id of 4 bytes sets
            // param[52] to 4, fills 53 to 56 and leaves offset at 57.
            int offset = 50;
            param[offset++] = 0x16;
            param[offset++] = 58;

            var pat = src.GetPatientInfo();
            var targetBytes = System.Text.Encoding.UTF8.GetBytes(pat.PatientId);
            var targetLength = Math.Min(16, targetBytes.Length);
            Buffer.BlockCopy(targetBytes, 0, param, offset + 1, targetLength);
            param[offset++] = (byte)targetLength;
            offset += targetLength;

            targetBytes = System.Text.Encoding.UTF8.GetBytes(ECGSettings.MaskingPatient ? pat.FirstName.GetMaskedString() : pat.FirstName);
            targetLength = Math.Min(16, targetBytes.Length);
            Buffer.BlockCopy(targetBytes, 0, param, offset + 1, targetLength);
            param[offset++] = (byte)targetLength;
            offset += targetLength;

            var ageString = pat.Age.ToString("D");
            // A negative age is written as a single space, which makes a field of length 1.
            if (pat.Age < 0)
                ageString = " ";
            var ageBytes = System.Text.Encoding.UTF8.GetBytes(ageString);
            targetLength = ageBytes.Length;
            Buffer.BlockCopy(ageBytes, 0, param, offset + 1, targetLength);
            param[offset++] = (byte)targetLength;
            offset += targetLength;

            param[offset++] = (byte)pat.AgeUnit;

            targetBytes = System.Text.Encoding.UTF8.GetBytes(pat.Gender == GenderEnum.Male ? resources["MALE"] as string : resources["FEMALE"] as string);
            targetLength = Math.Min(6, targetBytes.Length);
            Buffer.BlockCopy(targetBytes, 0, param, offset + 1, targetLength);
            // offset is not advanced after the gender field. From here on, fields use absolute
            // positions starting at 98.
            param[offset++] = (byte)targetLength;

            var ht = (int)pat.Height;
            targetBytes = System.Text.Encoding.UTF8.GetBytes(ht.ToString("D"));
            targetLength = targetBytes.Length;
            // Height and weight digits go to 99 and 104, with their byte lengths at 98 and 103.
            param[98] = (byte)targetLength;
            Buffer.BlockCopy(targetBytes, 0, param, 99, targetLength);
            
            var wt = (int)pat.Weight;
            targetBytes = System.Text.Encoding.UTF8.GetBytes(wt.ToString("D"));
            targetLength = targetBytes.Length;
            param[103] = (byte)targetLength;
            Buffer.BlockCopy(targetBytes, 0, param, 104, targetLength);
            param[107] = (byte)(pat.Urgent ? 1 : 0 );

            var study = src.GetStudyInfo();
            param[110] = 0x21;
            param[111] = 10;
            // The year is written as four ASCII digits at 112 to 115, then month, day, hour and
            // minute as single bytes at 116 to 119. Seconds are written separately, at 2967.
            Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(study.RecordTime.Year.ToString("D4")), 0, param, 112, 4);
            param[116] = (byte)study.RecordTime.Month;
            param[117] = (byte)study.RecordTime.Day;
            param[118] = (byte)study.RecordTime.Hour;
            param[119] = (byte)study.RecordTime.Minute;

            var hospital = src.GetHospitalInfo();
            targetBytes = System.Text.Encoding.UTF8.GetBytes(ECGSettings.MaskingHospital ? hospital.Hospital.GetMaskedString() : hospital.Hospital);
            // Hospital, doctor, location and device id use fixed slots at 120, 150, 190 and 220.
            // Each slot is a length byte followed by at most 29, 38, 28 or 14 bytes, so no slot
            // spills into the next.
            targetLength = Math.Min(29, targetBytes.Length);
            Buffer.BlockCopy(targetBytes, 0, param, 120 + 1, targetLength);
            param[120] = (byte)targetLength;

            targetBytes = System.Text.Encoding.UTF8.GetBytes(ECGSettings.MaskingHospital ? hospital.Doctor.GetMaskedString() : hospital.Doctor);
            targetLength = Math.Min(38, targetBytes.Length);
            Buffer.BlockCopy(targetBytes, 0, param, 150 + 1, targetLength);
            param[150] = (byte)targetLength;

            targetBytes = System.Text.Encoding.UTF8.GetBytes(ECGSettings.MaskingHospital ? hospital.Location.GetMaskedString() : hospital.Location);
            targetLength = Math.Min(28, targetBytes.Length);
            Buffer.BlockCopy(targetBytes, 0, param, 190 + 1, targetLength);
            param[190] = (byte)targetLength;

            targetBytes = System.Text.Encoding.UTF8.GetBytes(ECGSettings.MaskingHospital ? hospital.DeviceID.GetMaskedString() : hospital.DeviceID);
            targetLength = Math.Min(14, targetBytes.Length);
            Buffer.BlockCopy(targetBytes, 0, param, 220 + 1, targetLength);
            param[220] = (byte)targetLength;


            offset = 2982;
            param[offset++] = 0x69;
            // offset is not advanced here, so the length goes to 2983 and the name to 2984 onward.
            // At most 16 bytes are written, ending at 2999, before the rhythm values at 3000.
            targetBytes = System.Text.Encoding.UTF8.GetBytes(ECGSettings.MaskingPatient ? pat.LastName.GetMaskedString() : pat.LastName);
            targetLength = Math.Min(16, targetBytes.Length);
            Buffer.BlockCopy(targetBytes, 0, param, offset + 1, targetLength);
            param[offset] = (byte)targetLength;

            // Bytes 2965 to 2969 hold five single-byte fields, just ahead of the bytes
            // WriteEtcInfoParameter writes at 2970.
            offset = 2965;
            param[offset++] = 0x6a;
            param[offset++] = (byte)(pat.Pacemaker ? 1 : 0);
            param[offset++] = (byte)study.RecordTime.Second;
            param[offset++] = CommonLibs.Utils.GetLegacyValueFrom(pat.Race);
            param[offset++] = (byte)pat.Smoke;
        }
        
        private void WriteMorphologyParameter(RestingFile src)
        {
            // With rhythm parameters off, the morphology section is skipped completely and its
            // bytes keep whatever they held.
            if (!IsRhythmParameter)
                return;

            // Twelve leads of 18 shorts take 36 bytes per lead. Lead 1 therefore starts at 10038,
            // and the section ends at 10433, inside the 10500-byte block.
            int offset = 10000;
            param[offset++] = 0x60;
            param[offset++] = (byte)0xc;
            var morphology = src.GetMorphologyParameter();
            for (int i = 0; i < 12; i++)
            {
                short val = morphology.M_RepresentativeNo[i];
                WriteHighLowByte(val, offset); offset += 2;
                val = morphology.M_Start[i];
                WriteHighLowByte(val, offset); offset += 2;
                val = morphology.M_End[i];
                WriteHighLowByte(val, offset); offset += 2;
                val = morphology.M_PRint[i];
                WriteHighLowByte(val, offset); offset += 2;
                val = morphology.M_Pamp[i];
                WriteHighLowByte(val, offset); offset += 2;
                val = morphology.M_Pdur[i];
                WriteHighLowByte(val, offset); offset += 2;
                val = morphology.M_Qamp[i];
                WriteHighLowByte(val, offset); offset += 2;
                val = morphology.M_Qdur[i];
                WriteHighLowByte(val, offset); offset += 2;
                val = morphology.M_Ramp[i];
                WriteHighLowByte(val, offset); offset += 2;
                val = morphology.M_Rdur[i];
                WriteHighLowByte(val, offset); offset += 2;
                val = morphology.M_Samp[i];
                WriteHighLowByte(val, offset); offset += 2;
                val = morphology.M_Sdur[i];
                WriteHighLowByte(val, offset); offset += 2;
                // This slot keeps its place in the layout but is always written as zero.
                val = 0; // toff
                WriteHighLowByte(val, offset); offset += 2;
                val = morphology.M_QRSdur[i];
                WriteHighLowByte(val, offset); offset += 2;
                val = morphology.M_QRSamp[i];
                WriteHighLowByte(val, offset); offset += 2;
                val = morphology.M_Tamp[i];
                WriteHighLowByte(val, offset); offset += 2;
                val = morphology.M_STamp[i];
                WriteHighLowByte(val, offset); offset += 2;
                val = morphology.M_QTCint[i];
                WriteHighLowByte(val, offset); offset += 2;
            }
        }
        
        private void WriteEtcInfoParameter(RestingFile src)
        {
            var filter = src.GetFilter();
            param[240] = 0x22;
            param[241] = 4;
            param[242] = (byte)filter.Ac;
            param[243] = (byte)filter.Lpf;
            param[244] = Utils.GetLegacyValueFrom(filter.Base);
            param[245] = (byte)(filter.Muscle ? 1 : 0);

            param[2970] = 0x24;
            param[2971] = 7;

            var diagnoses = src.GetDiagnosisName();
            param[2972] = 0x1a;
            param[2973] = 8;
            // The version text is copied from 2974 onward at its full UTF-8 length.
            var targetBytes = System.Text.Encoding.UTF8.GetBytes(diagnoses.Ver);
            Buffer.BlockCopy(targetBytes, 0, param, 2974, targetBytes.Length);

            var pat = src.GetPatientInfo();
            param[299] = 0x62;
            param[300] = 0;
            if (pat.Comment != null)
            {
                targetBytes = System.Text.Encoding.UTF8.GetBytes(pat.Comment);
                Buffer.BlockCopy(targetBytes, 0, param, 301, targetBytes.Length);
            }

            param[9000] = 0x50;
            param[9001] = 0;
            if (pat.History != null)
            {
                targetBytes = System.Text.Encoding.UTF8.GetBytes(pat.History);
                // History is capped at 998 bytes so that it ends at 9999, before the morphology
                // section at 10000.
                Buffer.BlockCopy(targetBytes, 0, param, 9002, Math.Min(10000 - 9002, targetBytes.Length));
            }
        }

        /// <summary>
        /// Writes the short big-endian: 0x1234 becomes 0x12 then 0x34, and -1 becomes 0xFF then
        /// 0xFF.
        /// </summary>
        private void WriteHighLowByte(short value, int offset)
        {
            param[offset] = (byte)((value & 0xff00) >> 8);
            param[offset + 1] = (byte)(value & 0xff);
        }
        /// <summary>
        /// This is the little-endian counterpart, used only for pacemaker positions: 0x1234 becomes
        /// 0x34 then 0x12.
        /// </summary>
        private void WriteLowHighByte(short value, int offset)
        {
            param[offset] = (byte)(value & 0xff);
            param[offset+1] = (byte)((value & 0xff00) >> 8);
        }
    }
}
