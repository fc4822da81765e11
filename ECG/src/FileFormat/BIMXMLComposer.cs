/*
 * Builds an XML ECG record by holding the data objects passed to its Set methods and then
 * streaming them through one XmlWriter, which the constructor opens on the target path. Each of
 * the three Make methods writes its own root element and calls a fixed sequence of private Write
 * methods. Each Write method reads only the fields for its section, so the matching Set calls must
 * come before the Make call. Several sections write a filled block followed by a block with the
 * same element names and empty values. Waveform samples are stored as line-wrapped Base64 of the
 * raw bytes of short arrays, each followed by a CRC32 of those same bytes. Every Make method ends
 * by flushing and closing the writer, so an instance serves a single Make call.
 */
using CommonLibs;
using Database;
using Force.Crc32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using R = ECG.Properties;

namespace ECG.FileFormat
{
    /// <summary>
    /// Set methods only store what they are given; nothing is checked until a Make method reads it.
    /// The Make method chosen decides which fields must have been set, and an unset field that a
    /// called Write method reads fails at that point rather than earlier.
    /// </summary>
    public class BIMXMLComposer
    {
        /// <summary>
        /// Used only to create the writer in the constructor; nothing reads it afterwards.
        /// </summary>
        string _path;
        /// <summary>
        /// Every Write method appends to this writer in call order, so the element nesting stays
        /// correct only if each Write method closes exactly the elements it opened. It is closed at
        /// the end of each Make method.
        /// </summary>
        XmlWriter _writer;

        #region WaveForm
        /// <summary>
        /// Read by WriteRecordInfo for the acquisition time and by WriteDevice for the application
        /// version, so every Make method needs it.
        /// </summary>
        FileHeader _header;
        /// <summary>
        /// Written by MakeRestingXML when isVet is false and always by MakeLongtermXML.
        /// </summary>
        PatientInfo _patientInfo;
        /// <summary>
        /// Written by MakeRestingXML when isVet is true and always by MakeRestingLongXML.
        /// </summary>
        PetInfo _petInfo;
        HospitalInfo _hospitalInfo;
        DeviceInfo _deviceInfo;
        /// <summary>
        /// Read only by the filtered WaveData section; the raw section writes its own constant
        /// filter settings.
        /// </summary>
        Filter _filterInfo;
        RhythmParameter _rhythm;
        MorphologyParameter _morphology;
        DiagnosisName _diagnosisName;
        /// <summary>
        /// Shared by WriteInterpretation and WriteDiagnosis; each entry becomes one Statement
        /// element and the list's Count becomes the Count element.
        /// </summary>
        List<string> _diagnosisStatement;
        /// <summary>
        /// Resolution selects the amplitude scale written in WaveInfo, and Duration times Sampling
        /// gives the raw sample count in the two long formats.
        /// </summary>
        WaveData _waveData;
        /// <summary>
        /// Keyed by lead index starting at 0; WriteWaveData reads keys 0 up to leadCount minus 1,
        /// so each of those keys must be present.
        /// </summary>
        Dictionary<int, short[]> _leadDataMap;
        /// <summary>
        /// A null or empty array writes a PacemakerCount of "0" and an empty position list;
        /// otherwise the values are written comma-joined and their number is the count.
        /// </summary>
        short[] _pacemakerData;
        /// <summary>
        /// Keyed by lead index in the same way as the filtered map, and read only by
        /// WriteRawWaveData.
        /// </summary>
        Dictionary<int, short[]> _rawLeadDataMap;
        short[] _rawPacemakerData;
        #endregion WaveForm

        #region Holter
        /// <summary>
        /// Read only by WriteHRVParameter, which only MakeLongtermXML calls.
        /// </summary>
        HRVParameter _hrv;
        /// <summary>
        /// Supplies the version, diagnosis codes, heart rate and VE count for both long formats.
        /// </summary>
        ECGDiagnosis _ecgDiag;
        /// <summary>
        /// Feeds the position block, the long rhythm parameters and the long interpretation in
        /// MakeRestingLongXML.
        /// </summary>
        BEVResult1ch _bevResult1Ch;
        LongtermUserEvent _userEvent;
        LongtermArrythmiaEvent _arrhythmiaEvent;
        LongtermVEEvent _veEvent;
        #endregion

        /// <summary>
        /// XmlWriter.Create with a file name opens the file for writing at once and replaces any
        /// existing content, so creating an instance empties the target file even if no Make method
        /// is called afterwards.
        /// </summary>
        public BIMXMLComposer(string path)
        {
            // The encoding set here is the one named in the XML declaration that
            // WriteStartDocument emits.
            XmlWriterSettings setting = new XmlWriterSettings
            {
                // Indent は、読みやすくフォーマットするか
                Indent = true,
                Encoding = Encoding.UTF8
            };
            _path = path;
            _writer = XmlWriter.Create(_path, setting);
        }

        /// <summary>
        /// Needed before any Make method, because both WriteRecordInfo and WriteDevice read it.
        /// </summary>
        public void SetFileHeader(FileHeader header)
        {
            _header = header;
        }

        #region PatientInfo
        /// <summary>
        /// Needed for MakeRestingXML with isVet false and for MakeLongtermXML.
        /// </summary>
        public void SetPatientInfo(PatientInfo patientInfo)
        {
            _patientInfo = patientInfo;
        }

        /// <summary>
        /// Writes the person section in a fixed element order. Enum fields are turned into text by
        /// the Utils label helpers. Height and weight are always labelled cm and kg whatever the
        /// data holds, whereas the pet section takes its units from the data.
        /// </summary>
        void WritePatientInfo()
        {
            _writer.WriteStartElement("PatientInfo");
            _writer.WriteElementString("Id", _patientInfo.PatientId);
            _writer.WriteElementString("LastName", _patientInfo.LastName);
            _writer.WriteElementString("FirstName", _patientInfo.FirstName);
            _writer.WriteElementString("Gender", Utils.GenderLabelFrom(_patientInfo.Gender));
            _writer.WriteElementString("Age", _patientInfo.Age.ToString());
            _writer.WriteElementString("AgeUnit", Utils.CalendarUnit(_patientInfo.AgeUnit));
            // The custom pattern gives a four-digit year, then two-digit month and day separated
            // by hyphens, so the separators do not depend on the machine's short-date settings.
            _writer.WriteElementString("Birth", _patientInfo.Birthday.ToString("yyyy-MM-dd"));
            _writer.WriteElementString("Race", Utils.RaceLabelFrom(_patientInfo.Race));
            _writer.WriteElementString("Height", _patientInfo.Height.ToString());
            _writer.WriteElementString("HeightUnit", "cm");
            _writer.WriteElementString("Weight", _patientInfo.Weight.ToString());
            _writer.WriteElementString("WeightUnit", "kg");
            // Smoke is a wrapper element with a single Smoking child; the end call that follows
            // closes it, so Department becomes its sibling rather than its child.
            _writer.WriteStartElement("Smoke");
            // Only the Smoker value counts as "Yes"; every other value writes "No".
            _writer.WriteElementString("Smoking", _patientInfo.Smoke == SmokeEnum.Smoker ? "Yes" : "No");
            _writer.WriteEndElement();
            _writer.WriteElementString("Department", _patientInfo.Department);
            _writer.WriteElementString("RoomNumber", _patientInfo.RoomNum);
            _writer.WriteElementString("AccessNumber", _patientInfo.AccessNum);
            // StudyUId and AIstudy are always written as empty elements, so the section has the
            // same elements in every file.
            _writer.WriteElementString("StudyUId", "");
            _writer.WriteElementString("Description", _patientInfo.Description);
            _writer.WriteElementString("Physician", _patientInfo.Physician);
            _writer.WriteElementString("Comment", _patientInfo.Comment);
            _writer.WriteElementString("History", _patientInfo.History);
            // Boolean flags become the literal text Yes or No.
            _writer.WriteElementString("Urgent", _patientInfo.Urgent ? "Yes" : "No");
            _writer.WriteElementString("Pacemaker", _patientInfo.Pacemaker ? "Yes" : "No");
            _writer.WriteElementString("AIstudy", "");
            _writer.WriteEndElement();

        }

        #endregion PatientInfo

        #region PetInfo
        public void SetPetInfo(PetInfo petInfo)
        {
            _petInfo = petInfo;
        }

        /// <summary>
        /// Ends with the same run of elements as the person section, from Department to AIstudy.
        /// Unlike that section, the height and weight unit labels come from the pet's own unit
        /// fields through the Utils helpers, and the neutered, species, body type and breed fields
        /// have no counterpart on the person side.
        /// </summary>
        void WritePetInfo()
        {
            _writer.WriteStartElement("PetInfo");
            _writer.WriteElementString("Id", _petInfo.PetId);
            _writer.WriteElementString("Name", _petInfo.Name);
            _writer.WriteElementString("Client", _petInfo.Client);
            _writer.WriteElementString("Birth", _petInfo.Birthday.ToString("yyyy-MM-dd"));
            _writer.WriteElementString("Age", _petInfo.Age.ToString());
            _writer.WriteElementString("AgeUnit", Utils.CalendarUnit(_petInfo.AgeUnit));
            _writer.WriteElementString("Gender", Utils.GenderLabelFrom(_petInfo.Gender));
            _writer.WriteElementString("Neutered", Utils.NeuteredLabelFrom(_petInfo.Neutered));
            _writer.WriteElementString("Species", Utils.SpeciesLabelFrom(_petInfo.Species));
            _writer.WriteElementString("BodyType", Utils.BodyTypeLabelFrom(_petInfo.BodyType));
            _writer.WriteElementString("Breeds", Utils.BreedsLabelFrom(_petInfo.Breeds));
            _writer.WriteElementString("Height", _petInfo.Height.ToString());
            _writer.WriteElementString("HeightUnit", Utils.HeightUnitLabelFrom(_petInfo.HeightUnit));
            _writer.WriteElementString("Weight", _petInfo.Weight.ToString());
            _writer.WriteElementString("WeightUnit", Utils.WeightUnitLabelFrom(_petInfo.WeightUnit));
            _writer.WriteElementString("Department", _petInfo.Department);
            _writer.WriteElementString("RoomNumber", _petInfo.RoomNum);
            _writer.WriteElementString("AccessNumber", _petInfo.AccessNum);
            _writer.WriteElementString("StudyUId", "");
            _writer.WriteElementString("Description", _petInfo.Description);
            _writer.WriteElementString("Physician", _petInfo.Physician);
            _writer.WriteElementString("Comment", _petInfo.Comment);
            _writer.WriteElementString("History", _petInfo.History);
            _writer.WriteElementString("Urgent", _petInfo.Urgent ? "Yes" : "No");
            _writer.WriteElementString("Pacemaker", _petInfo.Pacemaker ? "Yes" : "No");
            _writer.WriteElementString("AIstudy", "");
            _writer.WriteEndElement();
        }
        #endregion PetInfo

        #region HospitalInfo
        public void SetHospitalInfo(HospitalInfo hospitalInfo)
        {
            _hospitalInfo = hospitalInfo;
        }

        /// <summary>
        /// HospitalCode is always written empty; the other four values come straight from the
        /// stored object.
        /// </summary>
        void WriteHospitalInfo()
        {
            _writer.WriteStartElement("HospitalInfo");
            _writer.WriteElementString("Hospital", _hospitalInfo.Hospital);
            _writer.WriteElementString("HospitalCode", "");
            _writer.WriteElementString("Location", _hospitalInfo.Location);
            _writer.WriteElementString("DeviceID", _hospitalInfo.DeviceID);
            _writer.WriteElementString("Doctor", _hospitalInfo.Doctor);
            _writer.WriteEndElement();
        }
        #endregion HospitalInfo

        #region RecordInfo
        /// <summary>
        /// Splits one header timestamp into separate date and time elements. DateTime.TryParse
        /// reads the text using the current culture. If the text does not parse, including when it
        /// is null or empty, the local clock at the moment of writing is used instead, so the two
        /// elements are always present but may hold the export time rather than the recording time.
        /// </summary>
        void WriteRecordInfo()
        {
            _writer.WriteStartElement("RecordInfo");

            DateTime recorded;
            if(DateTime.TryParse(_header.RecordTime, out recorded))
            {
                _writer.WriteElementString("AcqDate", recorded.ToString("yyyy-MM-dd"));
                // HH is the 24-hour clock, so afternoon times are not ambiguous without an AM/PM
                // marker.
                _writer.WriteElementString("AcqTime", recorded.ToString("HH:mm:ss"));
            }
            else
            {
                DateTime dtemp = DateTime.Now;
                _writer.WriteElementString("AcqDate", dtemp.ToString("yyyy-MM-dd"));
                _writer.WriteElementString("AcqTime", dtemp.ToString("HH:mm:ss"));
            }

            _writer.WriteEndElement();
        }
        #endregion RecordInfo

        #region DeviceInfo
        public void SetDeviceInfo(DeviceInfo info)
        {
            _deviceInfo = info;
        }
        /// <summary>
        /// Type is the same constant in all three document kinds. AppVer comes from the file header
        /// rather than from the device object.
        /// </summary>
        void WriteDevice()
        {
            _writer.WriteStartElement("DeviceInfo");
            // Only a null Company triggers the fallback name; an empty string passes through and
            // writes an empty element.
            _writer.WriteElementString("Manufacturer", _deviceInfo.Company != null ? _deviceInfo.Company : "Fenmetra Co., Ltd.");
            _writer.WriteElementString("Type", "12Ch Resting ECG");
            _writer.WriteElementString("Model", _deviceInfo.Model );
            _writer.WriteElementString("AppVer", _header.AppVersion);
            _writer.WriteEndElement();
        }
        #endregion DeviceInfo

        #region RhythmParameter
        /// <summary>
        /// Read only by WriteRhythmParameter and WriteParameterPosition, which only MakeRestingXML
        /// calls.
        /// </summary>
        public void SetRhythmParameter(RhythmParameter rhythmParameter)
        {
            _rhythm = rhythmParameter;
        }

        /// <summary>
        /// Zero counts as a valid value. Without allowNegative, any negative value becomes an empty
        /// string. For example, -1 gives "", 0 gives "0", and -30 with allowNegative gives "-30".
        /// </summary>
        string ToString(Int16 val, bool allowNegative = false)
        {
            if (allowNegative)
                return val.ToString();
            if (val >= 0)
                return val.ToString();
            return "";
        }

        /// <summary>
        /// The count only decides whether anything is written: when it is positive the whole array
        /// is joined, so the array length, not the count, sets how many values appear. For example,
        /// a count of 3 with data {10,20,30,0} gives "10,20,30,0", and a count of 0 gives ""
        /// whatever the array holds.
        /// </summary>
        string ToString(Int16 val, Int16[] data)
        {
            if (val > 0)
                return string.Join(",", data);
            return "";
        }

        /// <summary>
        /// Same gating as the Int16 version, for int counts and int arrays.
        /// </summary>
        string ToString(int val, int[] data)
        {
            if (val > 0)
                return string.Join(",", data);
            return "";
        }

        /// <summary>
        /// Null gives an empty string, and so does an empty array, since joining no items yields
        /// "". Otherwise the result is a comma-separated list with no spaces.
        /// </summary>
        string ToString(short[] data)
        {
            if (data != null)
                return string.Join(",", data);
            return "";
        }

        /// <summary>
        /// Interval, rate and amplitude values go through the non-negative filter, while the three
        /// axis values keep their sign. For example, a HeartRate of -1 writes an empty HeartRate
        /// element, and a Paxis of -45 writes "-45". A second Parameter block with the same element
        /// names and all values empty follows the filled one.
        /// </summary>
        void WriteRhythmParameter()
        {
            // start
            _writer.WriteStartElement("RhythmParameter");

            _writer.WriteStartElement("Parameter");

            _writer.WriteElementString("AlgorithmType", "Fenmetra");
            _writer.WriteElementString("HeartRate", ToString(_rhythm.HeartRate));//有効範囲内の値でなければ改竄されたと判断し関連情報を出力しない
            _writer.WriteElementString("MeanPRint", ToString(_rhythm.R_PRint));
            _writer.WriteElementString("MeanRRint", ToString(_rhythm.R_RRint));
            _writer.WriteElementString("MeanQRSdur", ToString(_rhythm.R_QRSdur));
            _writer.WriteElementString("MeanQTint", ToString(_rhythm.R_QTint));
            _writer.WriteElementString("MeanQTc", ToString(_rhythm.R_QTCint));
            _writer.WriteElementString("Paxis", ToString(_rhythm.R_Paxis, true));//極性のありうる値は書く。
            _writer.WriteElementString("QRSaxis", ToString(_rhythm.R_QRSaxis, true));
            _writer.WriteElementString("Taxis", ToString(_rhythm.R_Taxis, true));
            _writer.WriteElementString("SV1", ToString(_rhythm.R_SV1amp));
            _writer.WriteElementString("RV5", ToString(_rhythm.R_RV5amp));
            _writer.WriteElementString("SV1RV5", ToString(_rhythm.R_SV1RV5amp));
            _writer.WriteEndElement();

            _writer.WriteStartElement("Parameter");
            _writer.WriteElementString("AlgorithmType", "Glasgow");
            _writer.WriteElementString("HeartRate", "");
            _writer.WriteElementString("MeanPRint", "");
            _writer.WriteElementString("MeanRRint", "");
            _writer.WriteElementString("MeanQRSdur", "");
            _writer.WriteElementString("MeanQTint", "");
            _writer.WriteElementString("MeanQTc", "");
            _writer.WriteElementString("Paxis", "");
            _writer.WriteElementString("QRSaxis", "");
            _writer.WriteElementString("Taxis", "");
            _writer.WriteElementString("SV1", "");
            _writer.WriteElementString("RV5", "");
            _writer.WriteElementString("SV1RV5", "");
            _writer.WriteEndElement();

            // end
            _writer.WriteEndElement();
        }



        /// <summary>
        /// Each count is written as a single number. Its onset and offset lists are written only
        /// when that count is above zero, so a Pnum of 0 gives a Pcount of "0" and empty Pon and
        /// Poff even if the arrays hold values. Like the rhythm section, an empty second Position
        /// block follows.
        /// </summary>
        void WriteParameterPosition()
        {
            // start
            _writer.WriteStartElement("ParameterPosition");

            _writer.WriteStartElement("Position");
            _writer.WriteElementString("AlgorithmType", "Fenmetra");
            _writer.WriteElementString("Pcount", ToString(_rhythm.R_Pnum));
            _writer.WriteElementString("PcountPerBeat", ToString(_rhythm.R_PBeatnum));
            _writer.WriteElementString("Pon", ToString(_rhythm.R_Pnum, _rhythm.R_Pon));
            _writer.WriteElementString("Poff", ToString(_rhythm.R_Pnum, _rhythm.R_Poff));
            _writer.WriteElementString("QRScount", ToString(_rhythm.R_QRSnum));
            _writer.WriteElementString("QRSon", ToString(_rhythm.R_QRSnum, _rhythm.R_QRSon));
            _writer.WriteElementString("QRSoff", ToString(_rhythm.R_QRSnum, _rhythm.R_QRSoff));
            _writer.WriteElementString("Tcount", ToString(_rhythm.R_Tnum));
            _writer.WriteElementString("Toff", ToString(_rhythm.R_Tnum, _rhythm.R_Toff));
            _writer.WriteEndElement();

            _writer.WriteStartElement("Position");
            _writer.WriteElementString("AlgorithmType", "Glasgow");
            _writer.WriteElementString("Pcount", "");
            _writer.WriteElementString("PcountPerBeat", "");
            _writer.WriteElementString("Pon", "");
            _writer.WriteElementString("Poff","");
            _writer.WriteElementString("QRScount", "");
            _writer.WriteElementString("QRSon", "");
            _writer.WriteElementString("QRSoff", "");
            _writer.WriteElementString("Tcount", "");
            _writer.WriteElementString("Toff", "");
            _writer.WriteEndElement();

            // end
            _writer.WriteEndElement();
        }

        /// <summary>
        /// Uses the same element names as WriteParameterPosition but takes its values from the
        /// single-channel result. The QRS count comes from cntBeat. Only one Position block is
        /// written, with no empty second block.
        /// </summary>
        void WriteBEVParameterPosition()
        {
            // start
            _writer.WriteStartElement("ParameterPosition");

            _writer.WriteStartElement("Position");
            _writer.WriteElementString("AlgorithmType", "Fenmetra");
            _writer.WriteElementString("Pcount", ToString(_bevResult1Ch.cntP));
            _writer.WriteElementString("PcountPerBeat", ToString(_bevResult1Ch.cntPperBeat));
            _writer.WriteElementString("Pon", ToString(_bevResult1Ch.cntP, _bevResult1Ch.Pon));
            _writer.WriteElementString("Poff", ToString(_bevResult1Ch.cntP, _bevResult1Ch.Poff));
            _writer.WriteElementString("QRScount", ToString(_bevResult1Ch.cntBeat));
            _writer.WriteElementString("QRSon", ToString(_bevResult1Ch.cntBeat, _bevResult1Ch.Qon));
            _writer.WriteElementString("QRSoff", ToString(_bevResult1Ch.cntBeat, _bevResult1Ch.Qoff));
            _writer.WriteElementString("Tcount", ToString(_bevResult1Ch.cntT));
            _writer.WriteElementString("Toff", ToString(_bevResult1Ch.cntT, _bevResult1Ch.Toff));
            _writer.WriteEndElement();

            // end
            _writer.WriteEndElement();
        }
        #endregion RhythmParameter

        #region Morphology
        /// <summary>
        /// Read only by WriteRepresentiveBeat, which only MakeRestingXML calls.
        /// </summary>
        public void SetMorphologyParameter(MorphologyParameter param)
        {
            _morphology = param;
        }

        /// <summary>
        /// LeadCount and LeadName are constants naming twelve leads; they are written unchanged
        /// when MakeRestingXML runs with isVet true and seven leads. Each M_ value goes through
        /// whichever ToString overload matches its type. Like the other resting sections, a second
        /// Beats block with the same element names and empty values follows.
        /// </summary>
        void WriteRepresentiveBeat()
        {
            // start
            _writer.WriteStartElement("RepresentiveBeat");

            _writer.WriteStartElement("Beats");
            _writer.WriteElementString("AlgorithmType", "Fenmetra");
            _writer.WriteElementString("LeadCount", "12");
            _writer.WriteElementString("LeadName", "I,II,III,aVR,aVL,aVF,V1,V2,V3,V4,V5,V6");
            _writer.WriteElementString("No", ToString(_morphology.M_RepresentativeNo));
            _writer.WriteElementString("M_Start", ToString(_morphology.M_Start));
            _writer.WriteElementString("M_End", ToString(_morphology.M_End));
            _writer.WriteElementString("M_PRint", ToString(_morphology.M_PRint));
            _writer.WriteElementString("M_Pamp", ToString(_morphology.M_Pamp));
            _writer.WriteElementString("M_Pdur", ToString(_morphology.M_Pdur));
            _writer.WriteElementString("M_Qamp", ToString(_morphology.M_Qamp));
            _writer.WriteElementString("M_Qdur", ToString(_morphology.M_Qdur));
            _writer.WriteElementString("M_Ramp", ToString(_morphology.M_Ramp));
            _writer.WriteElementString("M_Rdur", ToString(_morphology.M_Rdur));
            _writer.WriteElementString("M_Samp", ToString(_morphology.M_Samp));
            _writer.WriteElementString("M_Sdur", ToString(_morphology.M_Sdur));
            _writer.WriteElementString("M_QRSdur", ToString(_morphology.M_QRSdur));
            _writer.WriteElementString("M_QRSamp", ToString(_morphology.M_QRSamp));
            _writer.WriteElementString("M_Tamp", ToString(_morphology.M_Tamp));
            _writer.WriteElementString("M_STamp", ToString(_morphology.M_STamp));
            _writer.WriteElementString("M_ST60amp", ToString(_morphology.M_ST60amp));
            _writer.WriteElementString("M_ST80amp", ToString(_morphology.M_ST80amp));
            _writer.WriteElementString("M_QTCint", ToString(_morphology.M_QTCint));
            _writer.WriteElementString("M_Pon", ToString(_morphology.M_Pon));
            _writer.WriteElementString("M_Poff", ToString(_morphology.M_Poff));
            _writer.WriteElementString("M_QRSon", ToString(_morphology.M_QRSon));
            _writer.WriteElementString("M_QRSoff", ToString(_morphology.M_QRSoff));
            _writer.WriteElementString("M_Toff", ToString(_morphology.M_Toff));
            _writer.WriteEndElement();

            _writer.WriteStartElement("Beats");
            _writer.WriteElementString("AlgorithmType", "Glasgow");
            _writer.WriteElementString("LeadCount", "");
            _writer.WriteElementString("LeadName", "");
            _writer.WriteElementString("No", "");
            _writer.WriteElementString("M_Start", "");
            _writer.WriteElementString("M_End", "");
            _writer.WriteElementString("M_PRint", "");
            _writer.WriteElementString("M_Pamp", "");
            _writer.WriteElementString("M_Pdur", "");
            _writer.WriteElementString("M_Qamp", "");
            _writer.WriteElementString("M_Qdur", "");
            _writer.WriteElementString("M_Ramp", "");
            _writer.WriteElementString("M_Rdur", "");
            _writer.WriteElementString("M_Samp", "");
            _writer.WriteElementString("M_Sdur", "");
            _writer.WriteElementString("M_QRSdur", "");
            _writer.WriteElementString("M_QRSamp", "");
            _writer.WriteElementString("M_Tamp", "");
            _writer.WriteElementString("M_STamp", "");
            _writer.WriteElementString("M_ST60amp", "");
            _writer.WriteElementString("M_ST80amp", "");
            _writer.WriteElementString("M_QTCint", "");
            _writer.WriteElementString("M_Pon", "");
            _writer.WriteElementString("M_Poff", "");
            _writer.WriteElementString("M_QRSon", "");
            _writer.WriteElementString("M_QRSoff", "");
            _writer.WriteElementString("M_Toff", "");
            _writer.WriteEndElement();
            // end
            _writer.WriteEndElement();
        }
        #endregion Morphology

        #region Interpretation

        /// <summary>
        /// Read by WriteInterpretation and by GetOverallSeverityString.
        /// </summary>
        public void SetDiagosisName(DiagnosisName name)
        {
            _diagnosisName = name;
        }

        /// <summary>
        /// The same list feeds both WriteInterpretation and WriteDiagnosis.
        /// </summary>
        public void SetStatements(List<string> statements)
        {
            _diagnosisStatement = statements;
        }

        /// <summary>
        /// When Num is above zero, it scans the code array in order and returns the statement text
        /// of the first code above 990; otherwise it returns an empty string. For example, codes
        /// {211, 992, 0} give the text for 992, and {211, 311} give "". Of the codes in the lookup
        /// table, only 991 to 994 lie above 990; a higher code reaches the table's default.
        /// </summary>
        string GetOverallSeverityString()
        {
            string common = "";
            if (_diagnosisName.Num > 0)
            {
                // The loop runs over the whole NameCode array, not only the first Num entries.
                for (short i = 0; i < _diagnosisName.NameCode.Length; i++)
                {
                    if (_diagnosisName.NameCode[i] > 990)
                    {
                        return GetDiagnosisStatements(_diagnosisName.NameCode[i]);
                    }
                }

            }
            return common;
        }
        /// <summary>
        /// Turns a numeric diagnosis code into text from the generated resource class, so the
        /// language follows the culture that class resolves. isVet picks one of two separate
        /// tables, so the same number can give different text: 112 maps to R112 in the human table
        /// and to V112 in the veterinary one. A code missing from the chosen table falls to that
        /// table's default.
        /// </summary>
        public static string GetDiagnosisStatements(int code, bool isVet = false)
        {
            string statement;
            // The human table is the default when isVet is omitted, which is how
            // GetOverallSeverityString calls it.
            if (!isVet)
            {
                switch (code)
                {
                    case 111:
                        statement = R.Resources.R111;
                        break;
                    case 112:
                        statement = R.Resources.R112;
                        break;
                    case 113:
                        statement = R.Resources.R113;
                        break;
                    case 114:
                        statement = R.Resources.R114;
                        break;
                    case 115:
                        statement = R.Resources.R115;
                        break;
                    case 116:
                        statement = R.Resources.R116;
                        break;
                    case 117:
                        statement = R.Resources.R117;
                        break;
                    case 121:
                        statement = R.Resources.R121;
                        break;
                    case 131:
                        statement = R.Resources.R131;
                        break;
                    case 132:
                        statement = R.Resources.R132;
                        break;
                    case 133:
                        statement = R.Resources.R133;
                        break;
                    case 135:
                        statement = R.Resources.R135;
                        break;
                    case 210:
                        statement = R.Resources.R210;
                        break;
                    case 211:
                        statement = R.Resources.R211;
                        break;
                    case 212:
                        statement = R.Resources.R212;
                        break;
                    case 213:
                        statement = R.Resources.R213;
                        break;
                    case 214:
                        statement = R.Resources.R214;
                        break;
                    case 215:
                        statement = R.Resources.R215;
                        break;
                    case 216:
                        statement = R.Resources.R216;
                        break;
                    case 217:
                        statement = R.Resources.R217;
                        break;
                    case 218:
                        statement = R.Resources.R218;
                        break;
                    case 219:
                        statement = R.Resources.R219;
                        break;
                    case 221:
                        statement = R.Resources.R221;
                        break;
                    case 222:
                        statement = R.Resources.R222;
                        break;
                    case 223:
                        statement = R.Resources.R223;
                        break;
                    case 231:
                        statement = R.Resources.R231;
                        break;
                    case 232:
                        statement = R.Resources.R232;
                        break;
                    case 233:
                        statement = R.Resources.R233;
                        break;
                    case 234:
                        statement = R.Resources.R234;
                        break;
                    case 241:
                        statement = R.Resources.R241;
                        break;
                    case 242:
                        statement = R.Resources.R242;
                        break;
                    case 243:
                        statement = R.Resources.R243;
                        break;
                    case 244:
                        statement = R.Resources.R244;
                        break;
                    case 251:
                        statement = R.Resources.R251;
                        break;
                    case 252:
                        statement = R.Resources.R252;
                        break;
                    case 253:
                        statement = R.Resources.R253;
                        break;
                    case 254:
                        statement = R.Resources.R254;
                        break;
                    case 261:
                        statement = R.Resources.R261;
                        break;
                    case 262:
                        statement = R.Resources.R262;
                        break;
                    case 311:
                        statement = R.Resources.R311;
                        break;
                    case 312:
                        statement = R.Resources.R312;
                        break;
                    case 313:
                        statement = R.Resources.R313;
                        break;
                    case 314:
                        statement = R.Resources.R314;
                        break;
                    case 315:
                        statement = R.Resources.R315;
                        break;
                    case 316:
                        statement = R.Resources.R316;
                        break;
                    case 321:
                        statement = R.Resources.R321;
                        break;
                    case 322:
                        statement = R.Resources.R322;
                        break;
                    case 323:
                        statement = R.Resources.R323;
                        break;
                    case 324:
                        statement = R.Resources.R324;
                        break;
                    case 331:
                        statement = R.Resources.R331;
                        break;
                    case 332:
                        statement = R.Resources.R332;
                        break;
                    case 411:
                        statement = R.Resources.R411;
                        break;
                    case 412:
                        statement = R.Resources.R412;
                        break;
                    case 413:
                        statement = R.Resources.R413;
                        break;
                    case 414:
                        statement = R.Resources.R414;
                        break;
                    case 415:
                        statement = R.Resources.R415;
                        break;
                    case 421:
                        statement = R.Resources.R421;
                        break;
                    case 422:
                        statement = R.Resources.R422;
                        break;
                    case 423:
                        statement = R.Resources.R423;
                        break;
                    case 424:
                        statement = R.Resources.R424;
                        break;
                    case 425:
                        statement = R.Resources.R425;
                        break;
                    case 431:
                        statement = R.Resources.R431;
                        break;
                    case 441:
                        statement = R.Resources.R441;
                        break;
                    case 511:
                        statement = R.Resources.R511;
                        break;
                    case 512:
                        statement = R.Resources.R512;
                        break;
                    case 513:
                        statement = R.Resources.R513;
                        break;
                    case 514:
                        statement = R.Resources.R514;
                        break;
                    case 521:
                        statement = R.Resources.R521;
                        break;
                    case 522:
                        statement = R.Resources.R522;
                        break;
                    case 523:
                        statement = R.Resources.R523;
                        break;
                    case 531:
                        statement = R.Resources.R531;
                        break;
                    case 611:
                        statement = R.Resources.R611;
                        break;
                    case 621:
                        statement = R.Resources.R621;
                        break;
                    case 630:
                        statement = R.Resources.R630;
                        break;
                    case 631:
                        statement = R.Resources.R631;
                        break;
                    case 641:
                        statement = R.Resources.R641;
                        break;
                    case 650:
                        statement = R.Resources.R650;
                        break;
                    case 651:
                        statement = R.Resources.R651;
                        break;
                    case 661:
                        statement = R.Resources.R661;
                        break;
                    case 710:
                        statement = R.Resources.R710;
                        break;
                    case 711:
                        statement = R.Resources.R711;
                        break;
                    case 712:
                        statement = R.Resources.R712;
                        break;
                    case 713:
                        statement = R.Resources.R713;
                        break;
                    case 714:
                        statement = R.Resources.R714;
                        break;
                    case 715:
                        statement = R.Resources.R715;
                        break;
                    case 720:
                        statement = R.Resources.R720;
                        break;
                    case 721:
                        statement = R.Resources.R721;
                        break;
                    case 722:
                        statement = R.Resources.R722;
                        break;
                    case 723:
                        statement = R.Resources.R723;
                        break;
                    case 724:
                        statement = R.Resources.R724;
                        break;
                    case 725:
                        statement = R.Resources.R725;
                        break;
                    case 730:
                        statement = R.Resources.R730;
                        break;
                    case 731:
                        statement = R.Resources.R731;
                        break;
                    case 732:
                        statement = R.Resources.R732;
                        break;
                    case 733:
                        statement = R.Resources.R733;
                        break;
                    case 734:
                        statement = R.Resources.R734;
                        break;
                    case 735:
                        statement = R.Resources.R735;
                        break;
                    case 741:
                        statement = R.Resources.R741;
                        break;
                    case 810:
                        statement = R.Resources.R810;
                        break;
                    case 811:
                        statement = R.Resources.R811;
                        break;
                    case 812:
                        statement = R.Resources.R812;
                        break;
                    case 813:
                        statement = R.Resources.R813;
                        break;
                    case 814:
                        statement = R.Resources.R814;
                        break;
                    case 815:
                        statement = R.Resources.R815;
                        break;
                    case 816:
                        statement = R.Resources.R816;
                        break;
                    case 817:
                        statement = R.Resources.R817;
                        break;
                    case 818:
                        statement = R.Resources.R818;
                        break;
                    case 911:
                        statement = R.Resources.R911;
                        break;
                    case 921:
                        statement = R.Resources.R921;
                        break;
                    case 922:
                        statement = R.Resources.R922;
                        break;
                    case 923:
                        statement = R.Resources.R923;
                        break;
                    case 924:
                        statement = R.Resources.R924;
                        break;
                    case 925:
                        statement = R.Resources.R925;
                        break;
                    case 926:
                        statement = R.Resources.R926;
                        break;
                    case 927:
                        statement = R.Resources.R927;
                        break;
                    case 931:
                        statement = R.Resources.R931;
                        break;
                    case 932:
                        statement = R.Resources.R932;
                        break;
                    case 933:
                        statement = R.Resources.R933;
                        break;
                    case 934:
                        statement = R.Resources.R934;
                        break;
                    case 971:
                        statement = R.Resources.R971;
                        break;
                    case 972:
                        statement = R.Resources.R972;
                        break;
                    case 973:
                        statement = R.Resources.R973;
                        break;
                    case 981:
                        statement = R.Resources.R981;
                        break;
                    case 982:
                        statement = R.Resources.R982;
                        break;
                    case 991:
                        statement = R.Resources.R991;
                        break;
                    case 992:
                        statement = R.Resources.R992;
                        break;
                    case 993:
                        statement = R.Resources.R993;
                        break;
                    case 994:
                        statement = R.Resources.R994;
                        break;
                    // An unknown human code yields a fixed literal rather than a resource string,
                    // so that text does not change with the culture.
                    default:
                        statement = "None";//未定義
                        break;
                }
            }
            else
            {
                // The veterinary codes form their own set, so a code listed only in the human
                // table, such as 111, ends at this table's default.
                switch (code)
                {
                    case 0:
                        statement = R.Resources.V0;
                        break;
                    case 4:
                        statement = R.Resources.V4;
                        break;
                    case 8:
                        statement = R.Resources.V8;
                        break;
                    case 16:
                        statement = R.Resources.V16;
                        break;
                    case 24:
                        statement = R.Resources.V24;
                        break;
                    case 32:
                        statement = R.Resources.V32;
                        break;
                    case 40:
                        statement = R.Resources.V40;
                        break;
                    case 48:
                        statement = R.Resources.V48;
                        break;
                    case 56:
                        statement = R.Resources.V56;
                        break;
                    case 64:
                        statement = R.Resources.V64;
                        break;
                    case 72:
                        statement = R.Resources.V72;
                        break;
                    case 80:
                        statement = R.Resources.V80;
                        break;
                    case 88:
                        statement = R.Resources.V88;
                        break;
                    case 96:
                        statement = R.Resources.V96;
                        break;
                    case 104:
                        statement = R.Resources.V104;
                        break;
                    case 112:
                        statement = R.Resources.V112;
                        break;
                    case 128:
                        statement = R.Resources.V128;
                        break;
                    // Unlike the human table, the veterinary fallback is a resource string and so
                    // follows the culture.
                    default:
                        statement = R.Resources.NONE;
                        break;
                }
            }

            return statement;
        }
        /// <summary>
        /// Version becomes "NoCode" when no diagnosis codes are present. Count and the Statement
        /// elements come from the statement list, while DiagCodeCount and DiagCode come from the
        /// diagnosis name object. The comma list of codes is written only when Num is positive. An
        /// empty second Interpretation block with a single empty Statement follows.
        /// </summary>
        void WriteInterpretation()
        {
            _writer.WriteStartElement("AutoInterpretation");

            _writer.WriteStartElement("Interpretation");
            _writer.WriteElementString("AlgorithmType", "Fenmetra");
            _writer.WriteElementString("Version", _diagnosisName.Num == 0 ? "NoCode" : _diagnosisName.Ver);

            _writer.WriteElementString("Count", _diagnosisStatement?.Count.ToString());
            foreach(var statement in _diagnosisStatement)
            {
                _writer.WriteElementString("Statement", statement);
            }
            _writer.WriteElementString("DiagCodeCount", _diagnosisName.Num.ToString());
            _writer.WriteElementString("DiagCode", ToString(_diagnosisName.Num, _diagnosisName.NameCode));
            // The severity text is derived from the codes by GetOverallSeverityString, not from
            // the statement list.
            _writer.WriteElementString("OverallSeverity", GetOverallSeverityString()); // map
            _writer.WriteEndElement();

            _writer.WriteStartElement("Interpretation");
            _writer.WriteElementString("AlgorithmType", "Glasgow");
            _writer.WriteElementString("Version", "");
            _writer.WriteElementString("Count", "");
            _writer.WriteElementString("Statement", "");
            _writer.WriteElementString("DiagCodeCount", "");
            _writer.WriteElementString("DiagCode", "");
            _writer.WriteElementString("OverallSeverity", "");
            _writer.WriteEndElement();

            _writer.WriteEndElement();
        }
        #endregion Interpretation

        #region WaveInfo
        /// <summary>
        /// Needed by every Make method: WaveInfo reads its Resolution, and both long formats
        /// multiply its Duration and Sampling.
        /// </summary>
        public void SetWaveInfo(WaveData data)
        {
            _waveData = data;
        }

        /// <summary>
        /// SampleRate and DataUnit are constants. The three amplitude elements are written only
        /// when Resolution equals one of two exact values, and any other value leaves WaveInfo with
        /// only SampleRate, DataUnit and FirstSampleBaseline.
        /// </summary>
        void WriteWaveInfo()
        {
            _writer.WriteStartElement("WaveInfo");
            _writer.WriteElementString("SampleRate", "500");//他の値の許容は今のところ取っていない
            _writer.WriteElementString("DataUnit", "MICROVOLTS");//他の値の許容は今のところ取っていない
            // The comparison is exact equality on the stored value, so only those two literals
            // select a branch.
            if (_waveData.Resolution == 0.01)
            {
                _writer.WriteElementString("AmplitudeUnitsPerBit", "1");
                _writer.WriteElementString("LeadHighLimit", "8191");
                _writer.WriteElementString("LeadLowLimit", "-8192");
            }
            else if (_waveData.Resolution == 2.4414)
            {
                _writer.WriteElementString("AmplitudeUnitsPerBit", "2.4414");
                _writer.WriteElementString("LeadHighLimit", "2047");
                _writer.WriteElementString("LeadLowLimit", "-2048");
            }
            _writer.WriteElementString("FirstSampleBaseline", "0");
            _writer.WriteEndElement();
        }
        #endregion Wave

        #region WaveData
        /// <summary>
        /// Read only by WriteWaveData, so only MakeRestingXML needs it.
        /// </summary>
        public void SetFilter(Filter filter)
        {
            _filterInfo = filter;
        }

        /// <summary>
        /// Needed by MakeRestingXML only, which reads one entry for each lead index.
        /// </summary>
        public void SetLeadData(Dictionary<int, short[]> data)
        {
            _leadDataMap = data;
        }

        /// <summary>
        /// Optional; both long formats and the resting format write their raw section from this
        /// map.
        /// </summary>
        public void SetRawLeadData(Dictionary<int, short[]> data)
        {
            _rawLeadDataMap = data;
        }

        public void SetPacemakerData(short[] data)
        {
            _pacemakerData = data;
        }

        public void SetRawPacemakerData(short[] data)
        {
            _rawPacemakerData = data;
        }

        /// <summary>
        /// Copies the samples into bytes in the process's native byte order, two bytes per sample,
        /// Base64-encodes them and wraps the text at 68 characters. For example, 60 samples give
        /// 120 bytes and 160 Base64 characters, written as two lines of 68 and one of 24. An empty
        /// array gives just two line breaks. Decoders that skip whitespace, such as
        /// Convert.FromBase64String, can read the wrapped text back.
        /// </summary>
        public static string EncodeToBase64(short[] data)
        {
            byte[] bytes = new byte[data.Length * sizeof(short)];
            Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);

            var strBase64 = Convert.ToBase64String(bytes);
            // The builder starts with a line break, so the Base64 text begins on its own line
            // inside the element.
            var sb = new StringBuilder(Environment.NewLine);
            // Integer division counts only the full 68-character lines; any remainder is handled
            // below.
            var lines = strBase64.Length / 68;
            for (int i = 0; i < lines; i++)
            {
                sb.AppendLine(strBase64.Substring(i * 68, 68));
            }
            // Writes the final shorter line only if the length is not a multiple of 68, so a
            // 136-character string gives exactly two lines.
            if (strBase64.Length % 68 != 0)
            {
                sb.AppendLine(strBase64.Substring(lines * 68));
            }
            // Adds one more line break after the last line's own, leaving an empty line before the
            // closing tag.
            sb.Append(Environment.NewLine);

            return sb.ToString();
        }

        /// <summary>
        /// Builds the same byte layout as EncodeToBase64, so the checksum covers exactly the bytes
        /// a reader gets by decoding ECGData. The caller writes the unsigned result in decimal.
        /// </summary>
        public static uint GetCRC32(short[] data)
        {
            byte[] bytes = new byte[data.Length * sizeof(short)];
            Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);

            return Crc32Algorithm.Compute(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// isVet selects which Utils helper turns the lead index into a name. When isEmpty is true,
        /// ECGData and CRC32 are written empty and dataMap is never indexed, so a null map is
        /// allowed in that case. Otherwise the map must contain the lead key, or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        void WriteLeadData(Dictionary<int, short[]> dataMap, int lead, bool isEmpty, bool isVet)
        {
            _writer.WriteStartElement("Lead");
            _writer.WriteElementString("Name", isVet? Utils.VetLeadLabel(lead) : Utils.LeadLabel(lead));
            _writer.WriteElementString("ECGData", isEmpty? "" : EncodeToBase64(dataMap[lead]));
            _writer.WriteElementString("CRC32", isEmpty ? "" : GetCRC32(dataMap[lead]).ToString());
            _writer.WriteEndElement();
        }

        /// <summary>
        /// Filter settings come from the stored filter object and pacemaker values from the
        /// filtered pacemaker array. The leads are written for indexes 0 up to leadCount minus 1,
        /// all from the filtered map.
        /// </summary>
        void WriteWaveData(int leadCount, bool isVet)
        {
            _writer.WriteStartElement("WaveData");
            // The total is a constant; it is not computed from the length of the lead arrays.
            _writer.WriteElementString("SampleCountTotal", "5000");
            _writer.WriteElementString("LeadCount", leadCount + "");
            _writer.WriteElementString("BaseLineFilter", Utils.GetFilterString(_filterInfo.Base));
            _writer.WriteElementString("LowpassFilter", Utils.GetFilterString(_filterInfo.Lpf));
            _writer.WriteElementString("ACFilter", Utils.GetFilterString(_filterInfo.Ac));
            _writer.WriteElementString("MuscleFilter", _filterInfo.Muscle ? "On" : "Off");
            _writer.WriteElementString("PacemakerCount", _pacemakerData != null && _pacemakerData.Length != 0? _pacemakerData.Length +"": "0");
            _writer.WriteElementString("PacemakerPosition", _pacemakerData != null && _pacemakerData.Length != 0 ? string.Join(",", _pacemakerData) : "");
            for (int i = 0; i < leadCount; i++)
            {
                WriteLeadData(_leadDataMap, i, false, isVet);
            }
            _writer.WriteEndElement();
        }

        /// <summary>
        /// This element always lists the same fixed filter settings and muscle filter "Off",
        /// whatever SetFilter was given. Samples come from the map set by SetRawLeadData, not from
        /// the filtered map; without that map the leads are written empty.
        /// </summary>
        void WriteRawWaveData(int sampleCount, int leadCount, bool isVet)
        {
            _writer.WriteStartElement("WaveRawData");
            // The caller supplies this number: 6000 for the resting format, and Duration times
            // Sampling for the long formats, where for example 60 and 500 give 30000.
            _writer.WriteElementString("SampleCountTotal", sampleCount + "");
            _writer.WriteElementString("LeadCount", leadCount + "");
            _writer.WriteElementString("BaseLineFilter", Utils.GetFilterString(DspBaseFilterEnum.F_operation));
            _writer.WriteElementString("LowpassFilter", Utils.GetFilterString(DspLowPassFilterEnum.R_operation));
            _writer.WriteElementString("ACFilter", Utils.GetFilterString(DspACFilterEnum.A_operation));
            _writer.WriteElementString("MuscleFilter", "Off");
            _writer.WriteElementString("PacemakerCount", _rawPacemakerData!=null && _rawPacemakerData.Length != 0 ? _rawPacemakerData.Length + "" : "0");
            _writer.WriteElementString("PacemakerPosition", _rawPacemakerData != null && _rawPacemakerData.Length != 0 ? string.Join(",", _rawPacemakerData) : "");
            for (int i = 0; i < leadCount; i++)
            {
                // The null test on the map is passed as isEmpty, so with no raw map every lead is
                // written with empty data and checksum.
                WriteLeadData(_rawLeadDataMap, i, _rawLeadDataMap == null, isVet);
            }
            _writer.WriteEndElement();
        }
        #endregion WaveData

        #region Holter

        /// <summary>
        /// Needed only by MakeLongtermXML.
        /// </summary>
        public void SetHRVParameter(HRVParameter param)
        {
            _hrv = param;
        }
        /// <summary>
        /// Needed by both long formats; WriteDiagnosis, WriteLongRhythmParameter and
        /// WriteLongAutoInterpretation all read it.
        /// </summary>
        public void SetECGDiagosis(ECGDiagnosis diag)
        {
            _ecgDiag = diag;
        }

        /// <summary>
        /// Needed only by MakeRestingLongXML.
        /// </summary>
        public void SetBEVResult1Ch(BEVResult1ch bevResult1Ch)
        {
            _bevResult1Ch = bevResult1Ch;
        }

        /// <summary>
        /// User and arrhythmia events are written by both long formats.
        /// </summary>
        public void SetUserEvent(LongtermUserEvent evt)
        {
            _userEvent = evt;
        }

        public void SetArrhythmiaEvent(LongtermArrythmiaEvent evt)
        {
            _arrhythmiaEvent = evt;
        }

        /// <summary>
        /// Written only by MakeRestingLongXML, through WriteEvent.
        /// </summary>
        public void SetVEEvent(LongtermVEEvent evt)
        {
            _veEvent = evt;
        }

        /// <summary>
        /// Each value is written with its plain ToString, with no negative filtering, so unlike the
        /// rhythm parameters a negative value appears as it is. An empty second Parameter block
        /// follows.
        /// </summary>
        void WriteHRVParameter()
        {
            _writer.WriteStartElement("HRVParamter");

            _writer.WriteStartElement("Parameter");
            _writer.WriteElementString("AlgorithmType", "Fenmetra");
            _writer.WriteElementString("HeartRate", _hrv.HeartRate.ToString());
            _writer.WriteElementString("SDNN", _hrv.SDNN.ToString());
            _writer.WriteElementString("TP", _hrv.TP.ToString());
            _writer.WriteElementString("LF", _hrv.LF.ToString());
            _writer.WriteElementString("HF", _hrv.HF.ToString());
            _writer.WriteElementString("logTP", _hrv.logTP.ToString());
            _writer.WriteElementString("logVLF", _hrv.logVLF.ToString());
            _writer.WriteElementString("logLF", _hrv.logLF.ToString());
            _writer.WriteElementString("logHF", _hrv.logHF.ToString());
            _writer.WriteElementString("normLF", _hrv.normLF.ToString());
            _writer.WriteElementString("normHF", _hrv.normHF.ToString());
            _writer.WriteElementString("ratioLFHF", _hrv.ratioLF_HF.ToString());
            _writer.WriteElementString("RRinterval", _hrv.RRinterval.ToString());
            _writer.WriteElementString("RMSSDNN", _hrv.RMS_SD.ToString());
            _writer.WriteEndElement();

            _writer.WriteStartElement("Parameter");
            _writer.WriteElementString("AlgorithmType", "Glasgow");
            _writer.WriteElementString("HeartRate", "");
            _writer.WriteElementString("SDNN", "");
            _writer.WriteElementString("TP", "");
            _writer.WriteElementString("LF", "");
            _writer.WriteElementString("HF", "");
            _writer.WriteElementString("logTP", "");
            _writer.WriteElementString("logVLF", "");
            _writer.WriteElementString("logLF", "");
            _writer.WriteElementString("logHF", "");
            _writer.WriteElementString("normLF", "");
            _writer.WriteElementString("normHF", "");
            _writer.WriteElementString("ratioLFHF", "");
            _writer.WriteElementString("RRinterval", "");
            _writer.WriteElementString("RMSSDNN", "");
            _writer.WriteEndElement();

            _writer.WriteEndElement();
        }

        /// <summary>
        /// Has the same shape as WriteInterpretation, but takes its version and codes from the
        /// diagnosis object and adds HeartRate and VECount in place of OverallSeverity. The
        /// Statement elements still come from the list given to SetStatements.
        /// </summary>
        void WriteDiagnosis()
        {
            _writer.WriteStartElement("AutoInterpretation");

            _writer.WriteStartElement("Interpretation");
            _writer.WriteElementString("AlgorithmType", "Fenmetra");
            _writer.WriteElementString("Version", _ecgDiag.Num == 0 ? "NoCode" : _ecgDiag.Ver);

            _writer.WriteElementString("Count", _diagnosisStatement?.Count.ToString());
            foreach (var statement in _diagnosisStatement)
            {
                _writer.WriteElementString("Statement", statement);
            }
            _writer.WriteElementString("DiagCodeCount", _ecgDiag.Num.ToString());
            _writer.WriteElementString("DiagCode", ToString(_ecgDiag.Num, _ecgDiag.NameCode));

            _writer.WriteElementString("HeartRate", _ecgDiag.HeartRate.ToString());
            _writer.WriteElementString("VECount", _ecgDiag.VECount.ToString());
            _writer.WriteEndElement();

            _writer.WriteStartElement("Interpretation");
            _writer.WriteElementString("AlgorithmType", "Glasgow");
            _writer.WriteElementString("Version", "");
            _writer.WriteElementString("Count", "");
            _writer.WriteElementString("Statement", "");
            _writer.WriteElementString("DiagCodeCount", "");
            _writer.WriteElementString("DiagCode", "");
            _writer.WriteElementString("HeartRate", "");
            _writer.WriteElementString("VECount", "");
            _writer.WriteEndElement();


            _writer.WriteEndElement();
        }
        /// <summary>
        /// Groups the three event sections under one Event element. MakeLongtermXML instead calls
        /// the user and arrhythmia writers directly under its root and writes no VE section.
        /// </summary>
        void WriteEvent()
        {
            _writer.WriteStartElement("Event");
            
            WriteUserEvent();
            WriteArrhymiaEvent();
            WriteVEEvent();

            _writer.WriteEndElement();
        }

        /// <summary>
        /// Count is always written as a number, and Index only when Count is positive. Each comment
        /// is wrapped in double quotes and the results are joined by commas, so {"start","walk"}
        /// becomes "start","walk", and an empty array becomes a pair of quote marks.
        /// </summary>
        void WriteUserEvent()
        {
            _writer.WriteStartElement("UserEvent");
            
            _writer.WriteElementString("Count", _userEvent.Count.ToString());
            _writer.WriteElementString("Index", ToString(_userEvent.Count, _userEvent.Index));

            _writer.WriteElementString("Comment", "\"" + string.Join("\",\"", _userEvent.Comment) + "\"");
            _writer.WriteEndElement();
        }

        /// <summary>
        /// Uses the same pattern as WriteUserEvent: a numeric Count, then Index and Code lists
        /// written only when Count is positive, and names quoted and joined with commas.
        /// </summary>
        void WriteArrhymiaEvent()
        {
            _writer.WriteStartElement("ArrhythmiaEvent");
            _writer.WriteElementString("Count", _arrhythmiaEvent.Count.ToString());
            _writer.WriteElementString("Index", ToString(_arrhythmiaEvent.Count, _arrhythmiaEvent.Index));
            _writer.WriteElementString("Code", ToString(_arrhythmiaEvent.Count, _arrhythmiaEvent.Code));
            _writer.WriteElementString("Name", "\"" + string.Join("\",\"", _arrhythmiaEvent.Name) + "\"");
            _writer.WriteEndElement();
        }

        /// <summary>
        /// There is no Count element here; the array's own length gates the list, so an empty Index
        /// array writes an empty element.
        /// </summary>
        void WriteVEEvent()
        {
            _writer.WriteStartElement("VEEvent");
            _writer.WriteElementString("Index", ToString(_veEvent.Index.Length, _veEvent.Index));
            _writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one Parameter block for a single lead, with no empty second block. The lead name
        /// comes from the application settings through the human lead-label helper. The average
        /// heart rate and the VE count come from the diagnosis object, while the minimum, maximum,
        /// beat count and per-measurement values come from the single-channel result.
        /// </summary>
        void WriteLongRhythmParameter()
        {
            _writer.WriteStartElement("LongRhythmParameter");

            _writer.WriteStartElement("Parameter");
            _writer.WriteElementString("AlgorithmType", "Fenmetra");
            _writer.WriteElementString("LeadCount", "1");
            _writer.WriteElementString("LeadName", Utils.LeadLabel(ECG.Properties.Settings.Default.longtermLead));
            _writer.WriteElementString("avgHR", _ecgDiag.HeartRate.ToString());
            _writer.WriteElementString("minHR", _bevResult1Ch.minHR.ToString());
            _writer.WriteElementString("maxHR", _bevResult1Ch.maxHR.ToString());
            _writer.WriteElementString("cntBeat", _bevResult1Ch.cntBeat.ToString());
            _writer.WriteElementString("VECount", _ecgDiag.VECount.ToString());
            // The gate is the VE count from the diagnosis object, but the joined array comes from
            // the single-channel result, so the two objects must describe the same recording.
            _writer.WriteElementString("VE", ToString(_ecgDiag.VECount, _bevResult1Ch.VE));
            _writer.WriteElementString("HR", ToString(_bevResult1Ch.HR));
            _writer.WriteElementString("intRR", ToString(_bevResult1Ch.intRR));
            _writer.WriteElementString("durQRS", ToString(_bevResult1Ch.durQRS));
            _writer.WriteElementString("ampR", ToString(_bevResult1Ch.ampR));
            _writer.WriteElementString("ampSTj", ToString(_bevResult1Ch.ampSTj));
            _writer.WriteElementString("ampST60", ToString(_bevResult1Ch.ampST60));
            _writer.WriteElementString("ampST80", ToString(_bevResult1Ch.ampST80));
            _writer.WriteElementString("durP", ToString(_bevResult1Ch.durP));
            _writer.WriteElementString("ampP", ToString(_bevResult1Ch.ampP));
            _writer.WriteElementString("intPR", ToString(_bevResult1Ch.intPR));
            _writer.WriteElementString("intQT", ToString(_bevResult1Ch.intQT));
            _writer.WriteElementString("intQTc", ToString(_bevResult1Ch.intQTc));
            _writer.WriteElementString("QTcFormula", _bevResult1Ch.QTcFormula);

            // The first call closes Parameter and the second closes LongRhythmParameter.
            _writer.WriteEndElement();
            _writer.WriteEndElement();
        }

        /// <summary>
        /// Count and DiagCodeCount both report the diagnosis code count, while the Statement
        /// elements come from the single-channel result's DiagName. The severity and comment texts
        /// also come from that result. The multi-line fields are joined with Environment.NewLine,
        /// so their line breaks follow the platform. There is no empty second block.
        /// </summary>
        void WriteLongAutoInterpretation()
        {
            _writer.WriteStartElement("LongAutoInterpretation");

            _writer.WriteStartElement("Interpretation");
            _writer.WriteElementString("AlgorithmType", "Fenmetra");
            _writer.WriteElementString("Version", _ecgDiag.Num == 0 ? "NoCode" : _ecgDiag.Ver);
            _writer.WriteElementString("Count", _ecgDiag.Num + "");
            foreach (var statement in _bevResult1Ch.DiagName)
            {
                _writer.WriteElementString("Statement", statement);
            }
            _writer.WriteElementString("DiagCodeCount", _ecgDiag.Num+"");
            _writer.WriteElementString("DiagCode", ToString(_ecgDiag.Num, _ecgDiag.NameCode));
            _writer.WriteElementString("OverallSeverity", _bevResult1Ch.SeverityStatement); // map
            _writer.WriteElementString("SeverityComment", _bevResult1Ch.SeverityComment);
            _writer.WriteElementString("DiagAnalysis", string.Join(Environment.NewLine, _bevResult1Ch.DiagAnalysis));
            _writer.WriteElementString("DiagAdditionalStudy", string.Join(Environment.NewLine, _bevResult1Ch.DiagAdditionalStudy));
            _writer.WriteElementString("DiagVEComment", _bevResult1Ch.DiagVEComment);
            _writer.WriteEndElement();

            _writer.WriteEndElement();
        }
        #endregion Holter

        /// <summary>
        /// isVet decides three things: whether pet or person data is written, the lead count (7 or
        /// 12), and which helper names the leads. Besides the file header, hospital, device,
        /// rhythm, morphology, diagnosis name, statements, wave info, filter and filtered lead data
        /// must all be set first. The filtered section states 5000 samples and the raw section
        /// 6000. The method has no path that returns false, so failures show up only as exceptions.
        /// </summary>
        public bool MakeRestingXML(bool isVet)
        {
            // Emits the XML declaration before the root element.
            _writer.WriteStartDocument();
            _writer.WriteStartElement("RestingECG");

            _writer.WriteElementString("Owner", "Fenmetra");
            _writer.WriteElementString("Version", "1.0");

            if (isVet)
                WritePetInfo();
            else
                WritePatientInfo();

            WriteHospitalInfo();
            WriteRecordInfo();
            WriteDevice();
            WriteRhythmParameter();
            WriteParameterPosition();
            WriteRepresentiveBeat();
            WriteInterpretation();

            WriteWaveInfo();
            WriteWaveData(isVet ? 7 : 12, isVet);
            WriteRawWaveData(6000, isVet ? 7 : 12, isVet);
            // Closes the root element; the sections above must all have closed their own elements
            // for this to close the root.
            _writer.WriteEndElement();

            // After Close the writer cannot take more output, so this instance cannot produce
            // another document.
            _writer.WriteEndDocument();
            _writer.Flush();
            _writer.Close();

            return true;
        }

        /// <summary>
        /// Always writes person data and twelve raw leads labelled with the human helper. It needs
        /// the file header, person, hospital and device data, plus the HRV parameters, diagnosis
        /// object, statements, user and arrhythmia events, and wave info. There is no filtered
        /// WaveData section, and no rhythm, morphology or filter data is read.
        /// </summary>
        public bool MakeLongtermXML()
        {
            _writer.WriteStartDocument();
            _writer.WriteStartElement("LongtermECG");

            _writer.WriteElementString("Owner", "Fenmetra");
            _writer.WriteElementString("Version", "1.0");

            WritePatientInfo();
            WriteHospitalInfo();
            WriteRecordInfo();
            WriteDevice();
            WriteHRVParameter();
            WriteDiagnosis();
            WriteUserEvent();
            WriteArrhymiaEvent();
            WriteWaveInfo();
            // The raw sample count is the recording duration times the sampling value from the
            // wave info, not a constant.
            WriteRawWaveData(_waveData.Duration * _waveData.Sampling, 12, false);
            _writer.WriteEndElement();

            _writer.WriteEndDocument();
            _writer.Flush();
            _writer.Close();

            return true;
        }

        /// <summary>
        /// Always writes pet data and seven raw leads labelled with the veterinary helper. Besides
        /// the file header, pet, hospital, device and wave info, it needs the single-channel
        /// result, the diagnosis object and all three event objects. Its events are grouped under
        /// one Event wrapper, and like the long-term format it has no filtered WaveData section.
        /// </summary>
        public bool MakeRestingLongXML()
        {
            _writer.WriteStartDocument();
            _writer.WriteStartElement("RestingLongECG");

            _writer.WriteElementString("Owner", "Fenmetra");
            _writer.WriteElementString("Version", "1.0");

            WritePetInfo();
            WriteHospitalInfo();
            WriteRecordInfo();
            WriteDevice();
            WriteBEVParameterPosition();
            WriteEvent();
            WriteLongRhythmParameter();
            WriteLongAutoInterpretation();
            WriteWaveInfo();
            // The third argument is true so that the raw leads get veterinary names, matching the
            // pet data written at the start of the document.
            WriteRawWaveData(_waveData.Duration * _waveData.Sampling, 7, true);
            
            _writer.WriteEndElement();

            _writer.WriteEndDocument();
            _writer.Flush();
            _writer.Close();

            return true;
        }
    }
}
