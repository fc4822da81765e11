/*
 * Keeps a long-term ECG recording's analysis results and event lists in two dictionaries placed
 * under the JSON header, alongside the Wave samples. When a file is being built, the Set methods
 * copy values into the default objects in place. After loading, ParseDiagnosisInfo and
 * ParseEventData replace the dictionaries with JsonElement values, which the Get methods
 * deserialize on each call. Reanalysis filters one lead of Wave, runs either the vet diagnoser or
 * the native human diagnoser, and stores the results back as JsonElement entries. The remaining
 * methods cut leads and filtered windows from Wave, select events inside a time window and export
 * everything through an XML composer.
 */
using Force.Crc32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommonLibs;

namespace ECG.FileFormat
{
	public class LongtermFile : FileCommons
	{
        private const string kECGDiagnosis = "ECGDiagnosis";
		private const string kHRVParameter = "HRVParameter";
		private const string kResult1ch = "Result1ch";
		private const string kEvent = "Event";
		private const string kUserEvent = "UserEvent";
		private const string kArrythmiaEvent = "ArrythmiaEvent";

        /// <summary>
        /// Starts with default objects that the Set methods fill in place. After ParseDiagnosisInfo
        /// or an Update method the values are JsonElement instead, and every Get method casts to
        /// that type.
        /// </summary>
        public Dictionary<string, object> DiagnosisInfo = new() {
			{ kECGDiagnosis, new ECGDiagnosis() },
			{ kHRVParameter, new HRVParameter() },
			{ kResult1ch, new BEVResult1ch() },
		};

        /// <summary>
        /// Follows the same two-state arrangement as DiagnosisInfo: typed default objects until
        /// ParseEventData replaces the dictionary with one whose values are JsonElement.
        /// </summary>
        public Dictionary<string, object> Event = new() {
			{ kUserEvent, new LongtermUserEvent() },
			{ kArrythmiaEvent, new LongtermArrythmiaEvent() },
		};

        public LongtermFile()
        {
			StudyType = StudyEnum.Longterm;
			// The dictionaries are added by reference, so later in-place edits by the Set methods
			// show up in JsonHeader without adding them again.
			JsonHeader.Add(kDiagnosisInfo, DiagnosisInfo);
			JsonHeader.Add(kEvent, Event);
			var header = JsonHeader[kFile] as FileHeader;
			header.Version = "1.0.1";
			header.AppVersion = "1.02";
        }

		public void SetECGDiagnosis(ECGDiagnosis diagnosis)
		{
			// Copies field by field into the object already in the dictionary instead of replacing
			// it, so the JsonHeader reference stays valid. Arrays are cloned so that later changes
			// to the caller's arrays do not reach the stored data.
			var target = DiagnosisInfo[kECGDiagnosis] as ECGDiagnosis;
			target.Num = diagnosis.Num;
			target.NameCode = diagnosis.NameCode?.Clone() as int[];
			target.VECount = diagnosis.VECount;
			target.HeartRate = diagnosis.HeartRate;
			target.Ver = diagnosis.Ver;
		}

        public void SetHRVParameter(HRVParameter parameter)
		{
			var target = DiagnosisInfo[kHRVParameter] as HRVParameter;
			target.HeartRate = parameter.HeartRate;
			target.SDNN = parameter.SDNN;
			target.TP = parameter.TP;
			target.VLF = parameter.VLF;
			target.LF = parameter.LF;
			target.HF = parameter.HF;
			target.Level = parameter.Level;
			target.logTP = parameter.logTP;
			target.logVLF = parameter.logVLF;
			target.logLF = parameter.logLF;
			target.logHF = parameter.logHF;
			target.normLF = parameter.normLF;
			target.normHF = parameter.normHF;
			target.ratioLF_HF = parameter.ratioLF_HF;
			target.RRinterval = parameter.RRinterval;
			target.RMS_SD = parameter.RMS_SD;
        }
        
		public void SetBEVResult1ch(BEVResult1ch r)
		{
			// A null result drops the Result1ch entry completely, so the header has no such entry
			// rather than an empty one.
			if (r != null)
			{
				var result1ch = DiagnosisInfo[kResult1ch] as BEVResult1ch;
				result1ch.minHR = r.minHR;
				result1ch.maxHR = r.maxHR;
				result1ch.cntBeat = r.cntBeat;
				result1ch.VE = r.VE?.Clone() as int[];
				result1ch.cntPperBeat = r.cntPperBeat;
				result1ch.cntP = r.cntP;
				result1ch.cntT = r.cntT;
				result1ch.diagLead = r.diagLead;
				result1ch.HR = r.HR?.Clone() as short[];
				result1ch.intRR = r.intRR?.Clone() as short[];
				result1ch.durQRS = r.durQRS?.Clone() as short[];
				result1ch.ampR = r.ampR?.Clone() as short[];
				result1ch.ampSTj = r.ampSTj?.Clone() as short[];
				result1ch.ampST60 = r.ampST60?.Clone() as short[];
				result1ch.ampST80 = r.ampST80?.Clone() as short[];
				result1ch.durP = r.durP?.Clone() as short[];
				result1ch.ampP = r.ampP?.Clone() as short[];
				result1ch.intPR = r.intPR?.Clone() as short[];
				result1ch.intQT = r.intQT?.Clone() as short[];
				result1ch.intQTc = r.intQTc?.Clone() as short[];
				result1ch.Pon = r.Pon?.Clone() as int[];
				result1ch.Poff = r.Poff?.Clone() as int[];
				result1ch.Qon = r.Qon?.Clone() as int[];
				result1ch.Qoff = r.Qoff?.Clone() as int[];
				result1ch.Toff = r.Toff?.Clone() as int[];
				result1ch.DiagName = r.DiagName?.Clone() as string[];
				result1ch.DiagAnalysis = r.DiagAnalysis?.Clone() as string[];
				result1ch.DiagAdditionalStudy = r.DiagAdditionalStudy?.Clone() as string[];
				result1ch.DiagVEComment = r.DiagVEComment;
				result1ch.DiagVEAdditionalStudy = r.DiagVEAdditionalStudy;
				result1ch.OverallSeverity = r.OverallSeverity;
				result1ch.SeverityStatement = r.SeverityStatement;
				result1ch.SeverityComment = r.SeverityComment;
				result1ch.QTcFormula = r.QTcFormula;
			}
			else
			{
				DiagnosisInfo.Remove(kResult1ch);
			}
        }
		
		/// <summary>
		/// These replace the dictionary entry itself. After reanalysis of a human patient the
		/// result is null, so kResult1ch then holds a JSON null element.
		/// </summary>
		private void UpdateBEVResult1ch(BEVResult1ch result1ch)
		{
			DiagnosisInfo[kResult1ch] = JsonSerializer.SerializeToElement(result1ch);
		}
		private void UpdateECGDiagnosis(ECGDiagnosis diagnosis)
		{
			DiagnosisInfo[kECGDiagnosis] = JsonSerializer.SerializeToElement(diagnosis);
		}
		private void UpdateHRVParameter(HRVParameter parameter)
		{
			DiagnosisInfo[kHRVParameter] = JsonSerializer.SerializeToElement(parameter);
		}
		
		public void SetUserEvent(LongtermUserEvent events)
		{
			// Unlike the diagnosis setters there is no null check on the arrays, so a null Index
			// or Comment throws NullReferenceException.
			var target = Event[kUserEvent] as LongtermUserEvent;
			target.Count = events.Count;
			target.Index = events.Index.Clone() as int[];
			target.Comment = events.Comment.Clone() as string[];
        }

		public void SetArrythmiaEvent(LongtermArrythmiaEvent events)
		{
			var target = Event[kArrythmiaEvent] as LongtermArrythmiaEvent;
			target.Count = events.Count;
			target.Index = events.Index.Clone() as int[];
			target.Code = events.Code.Clone() as int[];
			target.Name = events.Name.Clone() as string[];
        }

		public void SetWaveData(List<int[]> list)
		{
			// Wave becomes the buffers joined in list order. For lengths 3 and 2 it has 5 values,
			// and the second buffer starts at index 3.
			int total = 0;
			foreach (var buffer in list)
			{
				total += buffer.Length;
			}

			int pos = 0;
			Wave = new int[total];
			foreach (var buffer in list)
			{
				Array.Copy(buffer, 0, Wave, pos, buffer.Length);
				pos += buffer.Length;
			}
        }

		/// <summary>
		/// Treats src as cntCh leads back to back, each Duration * 500 values long; with Duration
		/// 10, lead 2 is src[10000..14999]. The cast to short keeps only the low 16 bits of each
		/// value.
		/// </summary>
		public Dictionary<int, short[]> GetLeadData(int[] src, int cntCh = 12)
		{
			var ret = new Dictionary<int, short[]>();

			int testLength = GetWaveData().Duration;
			for (int i = 0; i < cntCh; i++)
			{
				int[] testData = new int[testLength * 500];
				Array.Copy(src, i * testLength * 500, testData, 0, testLength * 500);
				ret[i] = Array.ConvertAll(testData, (x) => { return (short)x; });
			}

			return ret;
        }

		public override void ParseDiagnosisInfo()
		{
			// The cast needs the header entry to be a JsonElement, as it is after loading. The new
			// dictionary replaces the one added in the constructor, so JsonHeader no longer shares
			// it until Reanalysis puts it back.
			var value = (JsonElement)JsonHeader[kDiagnosisInfo];
			DiagnosisInfo = JsonSerializer.Deserialize<Dictionary<string, object>>(value.ToString());
		}

		public ECGDiagnosis GetECGDiagnosis()
		{
			// Works only once the entries are JsonElement; on a newly constructed file the cast
			// throws. Unlike the event getters there is no fallback, so a missing key also throws.
			return JsonSerializer.Deserialize<ECGDiagnosis>(((JsonElement)DiagnosisInfo[kECGDiagnosis]).ToString());
		}

		public HRVParameter GetHRVParameter()
		{
			return JsonSerializer.Deserialize<HRVParameter>(((JsonElement)DiagnosisInfo[kHRVParameter]).ToString());
		}

		public BEVResult1ch GetBEVResult1Ch()
		{
			return JsonSerializer.Deserialize<BEVResult1ch>(((JsonElement)DiagnosisInfo[kResult1ch]).ToString());
		}
		
		public override void ParseEventData()
		{
			// Any failure leaves Event unchanged, so the getters then find non-JsonElement values
			// and return empty events.
			try
			{
				var value = (JsonElement)JsonHeader[kEvent];
				Event = JsonSerializer.Deserialize<Dictionary<string, object>>(value.ToString());
			}
			catch (Exception)
			{
			}
		}
		
		public LongtermUserEvent GetUserEvent()
		{
			try
			{
				var value = (JsonElement)Event[kUserEvent];
				return JsonSerializer.Deserialize<LongtermUserEvent>(value.ToString());
			}
			catch (Exception)
			{
				return new LongtermUserEvent();
			}
		}

		public LongtermUserEvent GetUserEvent(int start, int duration)
		{
			var src = GetUserEvent();
			var indexes = new List<int>();
			var comments = new List<string>();
			for (int i = 0; i < src.Count; i++)
			{
				// The position is cut to whole seconds before the window test, so sub-second
				// offsets are lost. With start 10 and duration 5, index 5600 gives sec 11, which
				// lies in (10, 15], and is stored as 500. Index 5000 gives sec 10 and is left out
				// because the lower bound is exclusive.
				int sec = src.Index[i] / 500;
				int targetSec = sec - start;
				if (start < sec && sec <= start + duration)
				{
					indexes.Add(targetSec * 500);
					comments.Add((string)src.Comment[i].Clone());
				}
			}
			var ret = new LongtermUserEvent
			{
				Count = indexes.Count,
				Index = indexes.ToArray(),
				Comment = comments.ToArray()
			};
			return ret;
		}
		
		public LongtermArrythmiaEvent GetArrythmiaEvent()
		{
			try
			{
				var value = (JsonElement)Event[kArrythmiaEvent];
				return JsonSerializer.Deserialize<LongtermArrythmiaEvent>(value.ToString());
			}
			catch (Exception)
			{
				return new LongtermArrythmiaEvent();
			}
		}

		public LongtermVEEvent GetVEEvent()
		{
            try
            {
                // When Result1ch holds a JSON null, result is null and result.VE throws. The catch
                // turns that case, and a missing key, into an empty event.
                var value = (JsonElement)DiagnosisInfo[kResult1ch];
                var result = JsonSerializer.Deserialize<BEVResult1ch>(value.ToString());
                var ret = new LongtermVEEvent
                {
                    Index = new int[result.VE.Length]
                };
                Array.Copy(result.VE, ret.Index, result.VE.Length);
                return ret;
            }
            catch (Exception)
            {
                return new LongtermVEEvent();
            }
        }

		public LongtermArrythmiaEvent GetArrythmiaEvent(int start, int duration)
		{
			var src = GetArrythmiaEvent();
			var indexes = new List<int>();
			var codes = new List<int>();
			var names = new List<string>();
            for (int i = 0; i < src.Count; i++)
			{
				// Uses the same windowing as GetUserEvent and keeps Code and Name aligned with
				// each kept index.
				int sec = src.Index[i] / 500;
				int targetSec = sec - start;
				if (start < sec && sec <= start + duration)
				{
					indexes.Add(targetSec * 500);
					codes.Add(src.Code[i]);
					names.Add((string)src.Name[i].Clone());
				}
			}
			var ret = new LongtermArrythmiaEvent()
			{
				Count = indexes.Count,
				Index = indexes.ToArray(),
				Code = codes.ToArray(),
				Name = names.ToArray()
			};
			return ret;
		}

		public void Reanalysis(CommonLibs.FilterSettings settings, int lead)
		{
			// Only the chosen lead is filtered and analysed; Wave itself is left unchanged.
			var targetWave = SingleChannelFiltering(settings, lead);
			// HRV analysis runs only when PaceMaker has at least 4500 entries, because 4500 / 25 =
			// 180; 4499 entries give 179.
			bool isHRVDiag = PaceMaker.Length / 25 >= 180;
			bool isPaceDetected = IsPaceMakerDetected();

			ECGDiagnosis diagnosis = null;
			HRVParameter parameter = null;
            BEVResult1ch result = null;

            if (IsVet())
			{
                (diagnosis, parameter, result) = DignosisBEV(targetWave, isHRVDiag);
            }
			else
			{
				(diagnosis, parameter) = DignosisBALRealTime(targetWave, isHRVDiag, isPaceDetected);
			}

			// Each Update replaces its own key, so their order is free. The last line puts
			// DiagnosisInfo back under the header because ParseDiagnosisInfo may have replaced the
			// dictionary the header first held.
			UpdateBEVResult1ch(result);
			UpdateECGDiagnosis(diagnosis);
			UpdateHRVParameter(parameter);
			JsonHeader[kDiagnosisInfo] = DiagnosisInfo;
		}

		private (ECGDiagnosis, HRVParameter) DignosisBALRealTime(int[] filteredWaveData, bool isHRVDiag, bool isPaceDetected)
		{
			var rtDiag = new BALLib.RTDiag();
			unsafe
			{
				// fixed pins the array during the native call. Taking &filteredWaveData[0] throws
				// IndexOutOfRangeException on an empty array.
				fixed (int* ptr = &filteredWaveData[0])
				{
					rtDiag.process(ptr, filteredWaveData.Length, isHRVDiag, isPaceDetected);
				}
			}

			var diagnosis = new ECGDiagnosis();
			var buffer = diagnosis.AllocateBuffer();
			unsafe
			{
				fixed (void* outputPtr = &buffer[0])
				{
					// The native side fills the buffer from AllocateBuffer, and ReadFrom then
					// decodes it into the diagnosis fields.
					rtDiag.getArrhythmiaAll(outputPtr);
				}
			}
			diagnosis.VECount = rtDiag.getVEcount();
			diagnosis.HeartRate = rtDiag.getHeartRate();
			diagnosis.ReadFrom(buffer);

			var parameter = new HRVParameter();
			var hrvParamBuffer = parameter.AllocateBuffer();
			unsafe
			{
				// Without HRV analysis the parameter stays a default-constructed HRVParameter, not
				// null.
				if (isHRVDiag)
				{
					fixed (void* outputPtr = &hrvParamBuffer[0])
					{
						rtDiag.getHRVResult(outputPtr);
					}
					parameter.ReadFrom(hrvParamBuffer);
				}
			}
			return (diagnosis, parameter);
		}

		private (ECGDiagnosis, HRVParameter, BEVResult1ch) DignosisBEV(int[] filteredWaveData, bool isHRVDiag)
		{
			var diagnoser = new VetEcgDiagnosis();
			diagnoser.Initialize(GetPetInfo());
			diagnoser.Diagnose(filteredWaveData);
			var (diagnosis, result) = diagnoser.GetECGDiagnosis();
			var parameter = diagnoser.GetHRVParameter(isHRVDiag);
			return (diagnosis, parameter, result);
		}

		private int[] SingleChannelFiltering(CommonLibs.FilterSettings settings, int lead)
		{
			// Wave is taken as 12 equal leads back to back. With 60000 values each lead has 5000,
			// and lead 3 starts at 15000. Filtering runs in place on the copy.
			int singleChannelLength = Wave.Length / 12;
			int[] targetWave = new int[singleChannelLength];
			Array.Copy(Wave, lead * singleChannelLength, targetWave, 0, singleChannelLength);

			var filter = new ECG.BAL.DSP500();
			filter.SingleChannel(targetWave, settings);

			return targetWave;
		}
		
		private int[] SingleChannelFiltering(CommonLibs.FilterSettings settings, int lead, int pos, int length)
		{
			int singleChannelLength = Wave.Length / 12;
			int[] targetWave = new int[length];
			// A window that runs past the end of the lead is clipped, and the rest of targetWave
			// stays zero before filtering. With 5000 values per lead, pos 4800 and length 500 copy
			// 200 values and leave 300 zeros. A pos beyond the end copies nothing.
			if (singleChannelLength < pos + length)
			{
				length = Math.Max(0, singleChannelLength - pos);
            }
			Array.Copy(Wave, lead * singleChannelLength + pos, targetWave, 0, length);

			var filter = new ECG.BAL.DSP500();
			filter.SingleChannel(targetWave, settings);

			return targetWave;
		}

		private bool IsPaceMakerDetected()
		{
			foreach (byte flag in PaceMaker)
			{
				if (flag == 1)
				{
					return true;
				}
			}
			return false;
		}

		public int[] GetFilteredWaveData(int lead)
		{
			// Both overloads build FilterSettings from the values GetFilter returns for this file,
			// not from any caller-supplied choice.
			var filter = GetFilter();
            FilterSettings settings = new() {
				BaseFilter = filter.Base,
				ACFilter = filter.Ac,
				LPFilter = filter.Lpf,
				MuscleFilter = filter.Muscle
			};
            return SingleChannelFiltering(settings, lead);
		}
		
		public int[] GetFilteredWaveData(int lead, int pos, int length)
		{
			var filter = GetFilter();
            FilterSettings settings = new() {
				BaseFilter = filter.Base,
				ACFilter = filter.Ac,
				LPFilter = filter.Lpf,
				MuscleFilter = filter.Muscle
			};
            return SingleChannelFiltering(settings, lead, pos, length);
		}

        public List<string> GetDiagnosisStatements(bool isVet)
        {
            var diag = GetECGDiagnosis();
			return GetDiagnosisStatements(diag.NameCode, isVet);
        }

        public bool ConvertXML(string filename)
		{
			// The getters used here expect the parsed JsonElement form, so this runs after
			// ParseDiagnosisInfo and ParseEventData. The vet branch adds pet info, the one-channel
			// result and VE events, exports 7 leads instead of 12 and uses the resting-long XML
			// layout.
			bool isVet = IsVet();
			var composer = new BIMXMLComposer(filename);
			composer.SetFileHeader(GetFileHeader());
			if (isVet)
				composer.SetPetInfo(GetPetInfo());
			else
				composer.SetPatientInfo(GetPatientInfo());
			composer.SetHospitalInfo(GetHospitalInfo());
			composer.SetDeviceInfo(GetDeviceInfo());
			composer.SetHRVParameter(GetHRVParameter());
			composer.SetECGDiagosis(GetECGDiagnosis());
			composer.SetStatements(GetDiagnosisStatements(isVet));
			if (isVet)
				composer.SetBEVResult1Ch(GetBEVResult1Ch());
			composer.SetUserEvent(GetUserEvent());
			composer.SetArrhythmiaEvent(GetArrythmiaEvent());
			if (isVet)
				composer.SetVEEvent(GetVEEvent());
			composer.SetWaveInfo(GetWaveData());
			composer.SetRawPacemakerData(GetPacemakerPositonData(PaceMaker));
			composer.SetRawLeadData(GetLeadData(Wave, isVet ? 7 : 12));
			
			return isVet ? composer.MakeRestingLongXML() : composer.MakeLongtermXML();
		}
		
		/// <summary>
		/// Nothing follows the base wave data here, so both overrides read and write nothing.
		/// </summary>
		public override void ReadAdditionalWaveData(BinaryReader reader)
		{
		}
		public override void WriteAdditionalWaveData(BinaryWriter writer)
		{
		}
	}
}
