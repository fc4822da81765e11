/*
 * Holds a resting study's morphology values, diagnosis codes, wave buffers and pacemaker flags,
 * and moves them between the native analysis library, the JSON header and the binary tail of the
 * file. Reanalysis turns Wave and PaceMaker into padded per-channel arrays and pacemaker
 * positions. It runs Shuma_main on unmanaged copies of them and parses the output buffer with the
 * three ReadFromStream methods. The Update* methods store each result back as a JsonElement, the
 * same form ParseDiagnosisInfo produces, and the diagnosis getters and ConvertXML cast to that
 * form. UpdateDiagnosisInfo must run afterwards so that JsonHeader points at the current
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using CommonLibs;

namespace ECG.FileFormat
{
    /// <summary>
    /// Per-lead morphology values from the analysis output. When ReadFromStream fills these arrays,
    /// each has 12 entries in the lead order of Ch.
    /// </summary>
    public class MorphologyParameter
    {
        public short []M_RepresentativeNo {get;set;}
        public short []M_Start {get;set;}
        public short []M_End {get;set;}
        public short []M_PRint {get;set;}
        public short []M_Pamp {get;set;}
        public short []M_Pdur {get;set;}
        public short []M_Qamp {get;set;}
        public short []M_Qdur {get;set;}
        public short []M_Ramp {get;set;}
        public short []M_Rdur {get;set;}
        public short []M_Samp {get;set;}
        public short []M_Sdur {get;set;}
        public short []M_QRSdur {get;set;}
        public short []M_QRSamp {get;set;}
        public short []M_Tamp {get;set;}
        public short []M_STamp {get;set;}
        public short []M_ST60amp {get;set;}
        public short []M_ST80amp {get;set;}
        public short []M_QTCint {get;set;}
        public short []M_Pon {get;set;}
        public short []M_Poff {get;set;}
        public short []M_QRSon {get;set;}
        public short []M_QRSoff {get;set;}
        public short []M_Toff {get;set;}
        /// <summary>
        /// Ch gives the 12 lead names in the index order of the morphology arrays, so index 6 is
        /// "V1" and index 10 is "V5", the two indexes GetResultFromShuma reads. VetCh is a separate
        /// 7-name list.
        /// </summary>
        public string[] Ch { get { return _ch; } }
        public string[] VetCh { get { return _VetCh; } }

        public void ReadFromStream(BinaryReader reader)
        {
            // The seek is absolute, so this block is found at the same place whatever the reader
            // read before. It holds 24 arrays of 12 Int16 values, 576 bytes in all, ending at byte
            // 600 of the buffer.
            reader.BaseStream.Seek(24, SeekOrigin.Begin); // headerの後ろ
            M_RepresentativeNo = ReadParameter(reader);
            M_Start = ReadParameter(reader);
            M_End = ReadParameter(reader);
            M_PRint = ReadParameter(reader);
            M_Pamp = ReadParameter(reader);
            M_Pdur = ReadParameter(reader);
            M_Qamp = ReadParameter(reader);
            M_Qdur = ReadParameter(reader);
            M_Ramp = ReadParameter(reader);
            M_Rdur = ReadParameter(reader);
            M_Samp = ReadParameter(reader);
            M_Sdur = ReadParameter(reader);
            // The stream stores QRS amplitude before QRS duration, the reverse of the property
            // order above, so this read order, not the declaration order, must match the buffer.
            M_QRSamp = ReadParameter(reader);
            M_QRSdur = ReadParameter(reader);
            M_Tamp = ReadParameter(reader);
            M_STamp = ReadParameter(reader);
            M_ST60amp = ReadParameter(reader);
            M_ST80amp = ReadParameter(reader);
            M_QTCint = ReadParameter(reader);
            M_Pon = ReadParameter(reader);
            M_Poff = ReadParameter(reader);
            M_QRSon = ReadParameter(reader);
            M_QRSoff = ReadParameter(reader);
            M_Toff = ReadParameter(reader);
        }
        /// <summary>
        /// Reads 12 consecutive Int16 values, one per lead, so each call moves the reader forward
        /// by 24 bytes.
        /// </summary>
        short[] ReadParameter(BinaryReader reader)
        {
            short[] param = new short[12];
            for (int i = 0; i < 12; ++i)
            {
                param[i] = reader.ReadInt16();
            }
            return param;
        }

        private string[] _ch = new string[12] { "I", "II", "III", "aVR", "aVL", "aVF", "V1", "V2", "V3", "V4", "V5", "V6" };
        private string[] _VetCh = new string[7] { "I", "II", "III", "aVR", "aVL", "aVF", "V" };
    }

    public class DiagnosisName
    {
        public Int16 Num { get; set; } // 診断名個数
        public Int16[] NameCode { get; set; } // 診断名コード番号
        public Int16 ImageCode { get; set; } // 心電図画像形式時の診断名コード
        public string Ver { get; set; } // 心電図画像形式時のBIMXMLVer

        public void ReadFromStream(BinaryReader reader)
        {
            // The seek is relative to the end of the stream, so the block's place depends on the
            // length of the whole buffer. The count and the codes start 54 bytes before the end,
            // and Num decides how many codes follow; a count of zero gives an empty array.
            reader.BaseStream.Seek(-54, SeekOrigin.End);
            Num = reader.ReadInt16();
            NameCode = new Int16[Num];
            for (int i = 0; i < Num; ++i)
            {
                NameCode[i] = reader.ReadInt16();
            }
            // However many codes were read, the image code sits 12 bytes before the end, with the
            // 8-byte version string right after it. Trailing NUL bytes are cut from the string.
            reader.BaseStream.Seek(-12, SeekOrigin.End);
            ImageCode = reader.ReadInt16();
            Ver = Encoding.ASCII.GetString(reader.ReadBytes(8)).TrimEnd('\0');
        }

    }

    public class RestingFile : FileCommons
    {
        /// <summary>
        /// Raw copies kept next to the base class's Wave and PaceMaker. RawWave holds 12 channels
        /// of 6000 values laid end to end, and RawPaceMaker holds 25 flag bytes per block. Both
        /// stay null unless they are set or read from a version "1.0.2" file.
        /// </summary>
        public int[] RawWave { get; set; }
        public byte[] RawPaceMaker { get; set; }
        private const string kRhythmParameter = "RhythmParameter";
        private const string kMorphologyParameter = "MorphologyParameter";
        private const string kDiagnosisName = "DiagnosisName";

        /// <summary>
        /// Starts with typed objects that the Set* methods fill in place. ParseDiagnosisInfo and
        /// the Update* methods replace these values with JsonElements, and after that the as-casts
        /// in the Set* methods yield null.
        /// </summary>
        public Dictionary<string, object> DiagnosisInfo = new Dictionary<string, object>()
        {
            {kRhythmParameter, new RhythmParameter()},
            {kMorphologyParameter, new MorphologyParameter() },
            {kDiagnosisName, new DiagnosisName() }
        };

        public RestingFile() : base()
        {
            StudyType = StudyEnum.Resting;
            // The dictionary object itself goes into the header, so changes to its entries show in
            // JsonHeader until ParseDiagnosisInfo swaps in a new dictionary. Version "1.0.2" is
            // the value ReadAdditionalWaveData checks before it reads the raw blocks.
            JsonHeader.Add(kDiagnosisInfo, DiagnosisInfo);
            FileHeader header = JsonHeader[kFile] as FileHeader;
            header.Version = "1.0.2";
            header.AppVersion = "1.02";
        }
        public void SetRhythmParameter(RhythmParameter parameter)
        {
            // Copies field by field into the object already in the dictionary. The arrays are
            // cloned so that later changes to the caller's object don't reach the stored one, and
            // a null source array throws here.
            RhythmParameter set = DiagnosisInfo[kRhythmParameter] as RhythmParameter;
            set.HeartRate = parameter.HeartRate;
            set.R_PRint = parameter.R_PRint;
            set.R_RRint = parameter.R_RRint;
            set.R_QRSdur = parameter.R_QRSdur;
            set.R_QTint = parameter.R_QTint;
            set.R_QTCint = parameter.R_QTCint;
            set.R_Paxis = parameter.R_Paxis;
            set.R_QRSaxis = parameter.R_QRSaxis;
            set.R_Taxis = parameter.R_Taxis;
            set.R_SV1amp = parameter.R_SV1amp;
            set.R_RV5amp = parameter.R_RV5amp;
            set.R_SV1RV5amp = parameter.R_SV1RV5amp;
            set.R_Pnum = parameter.R_Pnum;
            set.R_PBeatnum = parameter.R_PBeatnum;
            set.R_Pon = parameter.R_Pon.Clone() as short[];
            set.R_Poff = parameter.R_Poff.Clone() as short[];
            set.R_QRSnum = parameter.R_QRSnum;
            set.R_QRSon = parameter.R_QRSon.Clone() as short[];
            set.R_QRSoff = parameter.R_QRSoff.Clone() as short[];
            set.R_Tnum = parameter.R_Tnum;
            set.R_Toff = parameter.R_Toff.Clone() as short[];
        }
        public void UpdateRhythmParameter(RhythmParameter parameter)
        {
            // Puts in a fresh object before copying. This also covers the case where the entry
            // holds a JsonElement after ParseDiagnosisInfo, which the cast in SetRhythmParameter
            // would turn into null. The copy is then kept as a JsonElement, as ParseDiagnosisInfo
            // leaves it, so the Get* methods read it.
            DiagnosisInfo[kRhythmParameter] = new RhythmParameter();
            SetRhythmParameter(parameter);
            DiagnosisInfo[kRhythmParameter] = JsonSerializer.SerializeToElement(DiagnosisInfo[kRhythmParameter]);
        }

        public void SetMorphologyParameter(MorphologyParameter parameter)
        {
            // All 24 arrays are cloned, so none of them may be null in the source.
            MorphologyParameter set = DiagnosisInfo[kMorphologyParameter] as MorphologyParameter;
            set.M_RepresentativeNo = parameter.M_RepresentativeNo.Clone() as short[];
            set.M_Start = parameter.M_Start.Clone() as short[];
            set.M_End = parameter.M_End.Clone() as short[];
            set.M_PRint = parameter.M_PRint.Clone() as short[];
            set.M_Pamp = parameter.M_Pamp.Clone() as short[];
            set.M_Pdur = parameter.M_Pdur.Clone() as short[];
            set.M_Qamp = parameter.M_Qamp.Clone() as short[];
            set.M_Qdur = parameter.M_Qdur.Clone() as short[];
            set.M_Ramp = parameter.M_Ramp.Clone() as short[];
            set.M_Rdur = parameter.M_Rdur.Clone() as short[];
            set.M_Samp = parameter.M_Samp.Clone() as short[];
            set.M_Sdur = parameter.M_Sdur.Clone() as short[];
            set.M_QRSdur = parameter.M_QRSdur.Clone() as short[];
            set.M_QRSamp = parameter.M_QRSamp.Clone() as short[];
            set.M_Tamp = parameter.M_Tamp.Clone() as short[];
            set.M_STamp = parameter.M_STamp.Clone() as short[];
            set.M_ST60amp = parameter.M_ST60amp.Clone() as short[];
            set.M_ST80amp = parameter.M_ST80amp.Clone() as short[];
            set.M_QTCint = parameter.M_QTCint.Clone() as short[];
            set.M_Pon = parameter.M_Pon.Clone() as short[];
            set.M_Poff = parameter.M_Poff.Clone() as short[];
            set.M_QRSon = parameter.M_QRSon.Clone() as short[];
            set.M_QRSoff = parameter.M_QRSoff.Clone() as short[];
            set.M_Toff = parameter.M_Toff.Clone() as short[];
        }
        public void UpdateMorphologyParameter(MorphologyParameter parameter)
        {
            // Same replace, copy and serialize sequence as UpdateRhythmParameter, here for the
            // morphology entry.
            DiagnosisInfo[kMorphologyParameter] = new MorphologyParameter();
            SetMorphologyParameter(parameter);
            DiagnosisInfo[kMorphologyParameter] = JsonSerializer.SerializeToElement(DiagnosisInfo[kMorphologyParameter]);
        }

        public void SetDiagnosisName(DiagnosisName name)
        {
            // NameCode is cloned, while Num is copied as given and is not checked against the
            // length of NameCode.
            DiagnosisName set = DiagnosisInfo[kDiagnosisName] as DiagnosisName;
            set.Num = name.Num;
            set.NameCode = name.NameCode.Clone() as Int16[];
            set.ImageCode = name.ImageCode;
            set.Ver = name.Ver;
        }
        public void UpdateDiagnosisName(DiagnosisName name)
        {
            // Same replace, copy and serialize sequence, so the diagnosis entry ends up as a
            // JsonElement.
            DiagnosisInfo[kDiagnosisName] = new DiagnosisName();
            SetDiagnosisName(name);
            DiagnosisInfo[kDiagnosisName] = JsonSerializer.SerializeToElement(DiagnosisInfo[kDiagnosisName]);
        }
        public void SetWaveData(List<int []>list, int offset = 1)
        {
            // Wave holds 12 channels of 5000 values back to back, 60000 in all. From each source
            // channel, 5000 values starting at offset*500 are copied: with the default offset 1,
            // elements 500..5499 of list[3] land at Wave 15000..19999. Each source array therefore
            // needs at least offset*500+5000 values.
            Wave = new int[60000];
            for (int ch = 0; ch < 12; ++ch)
            {
                Array.Copy(list[ch], offset * 500, Wave, ch * 10 * 500, 5000);
            }
        }

        public void UpdateDiagnosisInfo()
        {
            // Needed after ParseDiagnosisInfo, which puts a new dictionary into DiagnosisInfo
            // while JsonHeader still holds the element that dictionary was parsed from.
            JsonHeader[kDiagnosisInfo] = DiagnosisInfo;
        }

        public override void ParseDiagnosisInfo()
        {
            // The header entry must be a JsonElement, as it is after loading; the cast throws
            // while the entry is still the dictionary set in the constructor. Deserializing into
            // Dictionary<string, object> gives JsonElement values, which is the form the getters
            // cast to.
            JsonElement d = (JsonElement)JsonHeader[kDiagnosisInfo];
            DiagnosisInfo = JsonSerializer.Deserialize<Dictionary<string, object>>(d.ToString());
        }

        public RhythmParameter GetRhythmParameter()
        {
            // Round-trips the stored JsonElement through its text, so each call returns a new
            // object. It throws if the entry has not yet become a JsonElement.
            return JsonSerializer.Deserialize<RhythmParameter>(((JsonElement)DiagnosisInfo[kRhythmParameter]).ToString());
        }
        public MorphologyParameter GetMorphologyParameter()
        {
            return JsonSerializer.Deserialize<MorphologyParameter>(((JsonElement)DiagnosisInfo[kMorphologyParameter]).ToString());
        }

        public DiagnosisName GetDiagnosisName()
        {
            return JsonSerializer.Deserialize<DiagnosisName>(((JsonElement)DiagnosisInfo[kDiagnosisName]).ToString());
        }
        public List<string> GetDiagnosisStatements()
        {
            // Only the stored NameCode decides the result. It is read as an int array and passed,
            // with false, to the base overload.
            var dict = JsonSerializer.Deserialize<Dictionary<string, object>>(((JsonElement)DiagnosisInfo[kDiagnosisName]).ToString());
            var name = GetDiagnosisName();
            name.Num = ((JsonElement)dict["Num"]).GetInt16();
            int[] nameCode = JsonSerializer.Deserialize<int[]>(((JsonElement)dict["NameCode"]).ToString());
            return GetDiagnosisStatements(nameCode, false);
        }

        public override void ParseEventData()
        {
            // 不整脈用なので
        }

        /// <summary>
        /// 再解析
        /// </summary>
        public void Reanalysis(AnalysisSettings settings)
        {
            // Runs the native analysis on the current Wave and PaceMaker and stores the results.
            // Both lists cover 12 blocks of 500 positions, with a zero block before and after the
            // copied data, so the pacemaker positions line up with the padded waves.
            List<int[]> waveList = GetWaveList();
            List<bool[]> paceList = GetPaceMakers();
            short[] paceIndexes = GetPacemakerIndexes(paceList);
            byte[] input = Utils.MakeShumaInputData(0, settings, waveList, paceIndexes);
            byte[] output = Utils.AllocateShumaOutputBuffer();
            // Shuma_main takes raw pointers, so the input and output bytes are copied into
            // unmanaged memory. The output size comes from Utils.AllocateShumaOutputBuffer, and
            // the results are copied back before both blocks are freed.
            IntPtr outBuffer = Marshal.AllocHGlobal(output.Length);
            IntPtr inBuffer = Marshal.AllocHGlobal(input.Length);
            Marshal.Copy(input, 0, inBuffer, input.Length);
            Shuma_main(inBuffer, outBuffer);
            Marshal.Copy(outBuffer, output, 0, output.Length);
            Marshal.FreeHGlobal(inBuffer); 
            Marshal.FreeHGlobal(outBuffer);
            (RhythmParameter rhythmParam, MorphologyParameter morphologyParam, DiagnosisName diagName) = GetResultFromShuma(output);
            // Each Update call leaves its entry as a JsonElement. UpdateDiagnosisInfo then hands
            // the dictionary back to JsonHeader, so ConvertXML and the getters see the new
            // results.
            UpdateRhythmParameter(rhythmParam);
            UpdateMorphologyParameter(morphologyParam);
            UpdateDiagnosisName(diagName);
            UpdateDiagnosisInfo();
        }
        /// <summary>
        /// 結果取得 12ch
        /// </summary>
        public Dictionary<int, short[]> GetLeadData(int[] src, int duration)
        {
            // Cuts src into 12 consecutive channel slices of duration*500 values. A duration of 10
            // matches the 5000-value layout of Wave, and 12 matches the 6000-value layout of
            // RawWave. Values are narrowed to short, so in an unchecked context 40000 becomes
            // -25536.
            Dictionary<int, short[]> retDict = new Dictionary<int, short[]>();
            for ( int ch = 0; ch < 12; ++ch)
            {
                int[] tmp = new int[duration*500];
                Array.Copy(src, ch * duration * 500, tmp, 0, duration*500);
                retDict[ch] = Array.ConvertAll(tmp, (int x) => (short)x);
            }
            return retDict;
        }

        /// <summary>
        /// 取得したshuma解析結果から情報を抜き出す
        /// </summary>
        public static (RhythmParameter, MorphologyParameter, DiagnosisName) GetResultFromShuma(byte[] output)
        {
            // Reads the rhythm, morphology and diagnosis data from one reader in that order; the
            // morphology and diagnosis readers seek to fixed places themselves. Four rhythm fields
            // are then overwritten. R_RRint comes from the heart rate via Utils.CalcRR, and SV1
            // and RV5 are the absolute values of S amplitude index 6 and R amplitude index 10.
            // Example: M_Samp[6] = -120 and M_Ramp[10] = 250 give 120, 250 and a sum of 370.
            var rhythmParam = new RhythmParameter();
            var morphologyParam = new MorphologyParameter();
            var diagName = new DiagnosisName();
            using (var stream = new BinaryReader(new MemoryStream(output)))
            {
                rhythmParam.ReadFromStream(stream);
                morphologyParam.ReadFromStream(stream);
                diagName.ReadFromStream(stream);
                rhythmParam.R_RRint = (Int16)Utils.CalcRR(rhythmParam.HeartRate);
                rhythmParam.R_SV1amp = (Int16)Math.Abs(morphologyParam.M_Samp[6]);
                rhythmParam.R_RV5amp = (Int16)Math.Abs(morphologyParam.M_Ramp[10]);
                rhythmParam.R_SV1RV5amp = (Int16)(rhythmParam.R_SV1amp + rhythmParam.R_RV5amp);
                return (rhythmParam, morphologyParam, diagName);
            }
        }

        /// <summary>
        /// 波形データ取得
        /// </summary>
        private List<int[]> GetWaveList(int offset = 1)
        {
            // Rebuilds 6000-value arrays per channel from Wave, placing each 5000-value slice at
            // offset*500. With the default offset of 1, the slice fills 500..5499 and both ends
            // stay zero.
            List<int[]> waveLIst = new List<int[]>();
            for (int i = 0; i < 12; ++i)
            {
                int[] wave = new int[6000];
                Array.Copy(Wave, i * 10 * 500, wave, offset * 500, 5000);
                waveLIst.Add(wave);
            }
            return waveLIst;
        }
        /// <summary>
        /// ペースメーカー取得
        /// </summary>
        private List<bool[]> GetPaceMakers()
        {
            // Turns PaceMaker into 12 blocks of 25 flags: an empty block, then 10 blocks from the
            // first 250 bytes, then another empty block. Only a byte equal to 1 counts as a mark.
            List<bool[]> paceList = new List<bool[]>();
            paceList.Add(new bool[25]);
            for (int i = 0; i < 10; ++i)
            {
                byte[] tmp = new byte[25];
                Array.Copy(PaceMaker, i * 25, tmp, 0, 25);
                var retArray = Array.ConvertAll(tmp, (byte p) => p == 1);
                paceList.Add(retArray);
            }
            paceList.Add(new bool[25]);
            return paceList;
        }
        /// <summary>
        /// ペースメーカー取得
        /// </summary>
        private Int16[] GetPacemakerIndexes(List<bool[]> paceList)
        {
            // Each flag covers a step of 20 positions inside its 500-position block, so block i,
            // flag j gives i*500+j*20; for example, block 1, flag 3 gives 560. The largest
            // possible value, 11*500+24*20 = 5980, fits in an Int16.
            List<Int16> indexes = new List<short>();
            for (int i = 0; i < paceList.Count; ++i)
            {
                bool[] pace = paceList[i];
                for (int j = 0; j < pace.Length; ++j)
                {
                    if (pace[j])
                    {
                        indexes.Add((Int16)(i*500+j*20));
                    }
                }
            }
            return indexes.ToArray();
        }
        /// <summary>
        /// 不整脈用DLL
        /// </summary>
        [DllImport("libshuma.dll", EntryPoint = "Shuma_main", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Shuma_main(IntPtr input, IntPtr output);

        public bool ConvertXML(string filename)
        {
            // The vet flag decides both whether pet or patient info is written and which layout
            // MakeRestingXML builds.
            bool isVet = IsVet();
            BIMXMLComposer composer = new BIMXMLComposer(filename);
            composer.SetFileHeader(GetFileHeader());
            if (isVet)
            {
                composer.SetPetInfo(GetPetInfo());
            }
            else
            {
                composer.SetPatientInfo(GetPatientInfo());
            }
            composer.SetHospitalInfo(GetHospitalInfo());
            composer.SetDeviceInfo(GetDeviceInfo());
            // These getters cast the diagnosis entries to JsonElement, so this needs either a
            // loaded file or a prior Reanalysis or Update call.
            composer.SetDiagosisName(GetDiagnosisName());
            composer.SetRhythmParameter(GetRhythmParameter());
            composer.SetMorphologyParameter(GetMorphologyParameter());
            composer.SetStatements(GetDiagnosisStatements());
            composer.SetWaveInfo(GetWaveData());
            composer.SetFilter(GetFilter());
            composer.SetPacemakerData(GetPacemakerPositonData(PaceMaker));
            composer.SetLeadData(GetLeadData(Wave, 10));
            // Raw pacemaker and raw lead data are added only when present, and the raw leads are
            // cut into 12-unit slices to match the layout of RawWave.
            if (RawPaceMaker != null)
                composer.SetRawPacemakerData(GetPacemakerPositonData(RawPaceMaker));
            if (RawWave != null)
                composer.SetRawLeadData(GetLeadData(RawWave, 12));
            return composer.MakeRestingXML(isVet);
        }
        public override void ReadAdditionalWaveData(BinaryReader reader)
        {
            // The raw blocks are read only for version "1.0.2", the version the constructor sets.
            // The file header entry must be a JsonElement here.
            var fileHeader = JsonSerializer.Deserialize<FileHeader>(((JsonElement)JsonHeader[kFile]).ToString());
            if (fileHeader?.Version == "1.0.2")
            {
                // Each block is an Int32 byte count followed by that many bytes, in the order
                // WriteAdditionalWaveData writes them. The wave bytes become ints in the machine's
                // byte order, 4 bytes per value.
                var rawWaveSize = reader.ReadInt32();
                var rawWaveData = reader.ReadBytes(rawWaveSize);
                RawWave = new int[rawWaveData.Length / 4];
                Buffer.BlockCopy(rawWaveData, 0, RawWave, 0, rawWaveData.Length);

                rawWaveSize = reader.ReadInt32();
                RawPaceMaker = reader.ReadBytes(rawWaveSize);
            }
        }
        public override void WriteAdditionalWaveData(BinaryWriter writer)
        {
            // Writes both length-prefixed blocks, wave first and pacemaker second, or writes
            // neither unless both arrays exist.
            if (RawWave != null && RawPaceMaker != null)
            {
                var rawWaveBytes = new byte[RawWave.Length * 4];
                Buffer.BlockCopy(RawWave, 0, rawWaveBytes, 0, rawWaveBytes.Length);
                writer.Write(rawWaveBytes.Length);
                writer.Write(rawWaveBytes);

                writer.Write(RawPaceMaker.Length);
                writer.Write(RawPaceMaker);
            }
        }

        public void SetRawWaveData(List<int[]> list, int offset = 0)
        {
            // RawWave holds 12 channels of 6000 values, 72000 in all. With the default offset 0,
            // the first 6000 values of each channel are copied, and channel ch lands at ch*6000.
            // Each source array needs offset*500+6000 values.
            RawWave = new int[72000];
            for (int ch = 0; ch < 12; ++ch)
            {
                Array.Copy(list[ch], offset * 500, RawWave, ch * 12 * 500, 6000);
            }
        }
        public void SetRawPaceMakers(List<bool[]> list, int offset = 0)
        {
            // Skips the first offset blocks and flattens the rest, one byte per flag (1 or 0). The
            // array is sized for 25 flags per block, so 12 blocks with an offset of 1 give 11
            // blocks and 275 bytes.
            int idx = 0;
            int num = list.Count - offset;
            RawPaceMaker = new byte[num * 25];
            for (int i = 0; i < num; ++i)
            {
                var pace = Array.ConvertAll(list[i+offset], (bool p) => (byte)(p ? 1 : 0));
                foreach (var p in pace)
                {
                    RawPaceMaker[idx++] = p; 
                }
            }
        }
    }
}
