/*
 * Reads and rewrites stored ECG files, and decides with the user whether an export may go ahead.
 * Each file method opens the path, lets FileCommons.ReadHeader pick the study type, rewinds to 0
 * and loads the whole file as a RestingFile, or as a LongtermFile for any other type. Update
 * methods then change that object and write it back to the same path. Bulk updates fetch the study
 * list for a patient key from ECGModule.DB and run the per-file update on each, after
 * MessageWindow dialogs choose between full and mandatory-only updates. Export checks read the
 * transfer settings to find the target format and count the files it cannot convert completely.
 */
namespace ECG.FileFormat
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Windows;
    using CommonLibs;
    using Database;

    /// <summary>
    /// ECGファイル関連のユーティリティメソッド集
    /// </summary>
    public class FileUtils
    {
        #region Fileから情報を読み込む

        /// <summary>
        /// ファイルが緊急かどうか
        /// </summary>
        public static bool GetUrgentInfoFrom(string filePath)
        {
            // Any failure, from a missing file to an unreadable header or body, is swallowed and
            // ends in false. So false means either not urgent or not readable.
            try
            {
                using (var fs = File.OpenRead(filePath))
                {
                    var ftype = FileCommons.ReadHeader(fs);
                    // The stream is rewound after the header check so that ReadStream sees the
                    // whole file from byte 0.
                    fs.Position = 0;
                    // Only StudyEnum.Resting selects RestingFile; every other header value,
                    // including unrecognized ones, is parsed as a long-term file.
                    if (ftype == StudyEnum.Resting)
                    {
                        var resting = new RestingFile();
                        resting.ReadStream(fs);
                        return resting.GetPatientInfo().Urgent;
                    }
                    else
                    {
                        var longterm = new LongtermFile();
                        longterm.ReadStream(fs);
                        return longterm.GetPatientInfo().Urgent;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// 患者情報を読み込む
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        public static PatientInfo GetPatientInfo(string filePath)
        {
            try
            {
                using (var fs = File.OpenRead(filePath))
                {
                    var ftype = FileCommons.ReadHeader(fs);
                    fs.Position = 0;
                    if (ftype == StudyEnum.Resting)
                    {
                        var resting = new RestingFile();
                        resting.ReadStream(fs);
                        return resting.GetPatientInfo();
                    }
                    else
                    {
                        var longterm = new LongtermFile();
                        longterm.ReadStream(fs);
                        return longterm.GetPatientInfo();
                    }
                }
            }
            catch (Exception)
            {
            }

            // On any failure an empty PatientInfo is returned rather than null, so callers can't
            // tell a failed read from a blank record.
            return new PatientInfo();
        }

        /// <summary>
        /// ペット情報を読み込む
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        public static PetInfo GetPetInfo(string filePath)
        {
            try
            {
                using (var fs = File.OpenRead(filePath))
                {
                    var ftype = FileCommons.ReadHeader(fs);
                    fs.Position = 0;
                    if (ftype == StudyEnum.Resting)
                    {
                        var resting = new RestingFile();
                        resting.ReadStream(fs);
                        return resting.GetPetInfo();
                    }
                    else
                    {
                        var longterm = new LongtermFile();
                        longterm.ReadStream(fs);
                        return longterm.GetPetInfo();
                    }
                }
            }
            catch (Exception)
            {
            }

            // As with patients, a failed read yields an empty PetInfo, not null.
            return new PetInfo();
        }
        #endregion

        #region 医師コメント更新

        /// <summary>
        /// 医師コメントの更新
        /// </summary>
        public static bool UpdateDoctorComment(string filePath, string comment)
        {
            // ReadStream closes the read stream before the file is rewritten; any error returns
            // false and the file is left as it was or partly written.
            try
            {
                using (var fs = File.OpenRead(filePath))
                {
                    var ftype = FileCommons.ReadHeader(fs);
                    fs.Position = 0;
                    if (ftype == StudyEnum.Resting)
                    {
                        var resting = new RestingFile();
                        resting.ReadStream(fs);
                        resting.UpdateDoctorComment(comment);
                        // The vet flag is taken from the loaded file itself. The patient and pet
                        // updaters below instead fix it to false or true.
                        resting.WriteStream(File.OpenWrite(filePath), resting.IsVet());
                    }
                    else
                    {
                        var longterm = new LongtermFile();
                        longterm.ReadStream(fs);
                        longterm.UpdateDoctorComment(comment);
                        longterm.WriteStream(File.OpenWrite(filePath), longterm.IsVet());
                    }
                }
                // True only means that no exception was thrown while reading, updating or writing.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region ファイル出力可能チェック

        /// <summary>
        /// エクスポートで変換が完全に出来ないファイルの数を返す
        /// </summary>
        public static (int failedConversion, FileFormatEnum convertTo) CountOfUnsupportedConversion(FileCollection list)
        {
            var mode = Properties.Settings.Default.fileServer;
            // mode starts as the fileServer setting. When the file-export setting is USB export,
            // mode becomes 0, so the switch falls to its default branch and fileExportFormat
            // decides the target.
            if (Properties.Settings.Default.fileExport == (int)DataTransferType.Export_USB) mode = 0; //'File Export' setting '1' means using it like a FileServer
            FileFormatEnum convertTo;
            // Modes 2, 4 and the default cast a stored integer setting straight to FileFormatEnum;
            // the other modes pick a fixed format.
            switch (mode)
            {
                case 1: // DICOM
                    convertTo = FileFormatEnum.HDD_DICOM;
                    break;
                case 2: // GDT
                    convertTo = (FileFormatEnum)Properties.Settings.Default.gdtFormat;
                    break;
                case 3: // Web server (KOSMOS XML)
                    convertTo = FileFormatEnum.HDD_KOSMOS;
                    break;
                case 4: // EMR/HIS
                    convertTo = (FileFormatEnum)Properties.Settings.Default.emrFormat;
                    break;
                case 5: // OpenCardio IQ (XMLCLOUD)
                    convertTo = FileFormatEnum.HDD_XMLCLOUD;
                    break;
                default: // FileServer
                    convertTo = (FileFormatEnum)Properties.Settings.Default.fileExportFormat;
                    break;
            }

            // The DICOM image format matters only when the target is DICOM.
            var dicomImageFormat = (DicomImageFormatEnum)Properties.Settings.Default.fileDicomImageFormat;

            var failedConversion = 0; // 完全変換できないファイル数, 記録時間が最短(10秒)より長いファイルが対象
            foreach (var item in list)
            {
                // Files recorded for Q10Sec or less are never counted, whatever the target.
                if (item.Period > RecordPeriodEnum.Q10Sec)
                {
                    // && binds tighter than ||, so a file counts when the target is DICOM with
                    // GSPS images, or when the target is KOSMOS or MFER whatever the image format.
                    // Example: five files, three of them longer than 10 s, target MFER gives (3,
                    // HDD_MFER). With target DICOM and a non-GSPS image format, the same files
                    // give (0, HDD_DICOM).
                    if (convertTo == FileFormatEnum.HDD_DICOM && dicomImageFormat == DicomImageFormatEnum.Gsps ||   // DICOM Supplement 28 (2003)
                       (convertTo == FileFormatEnum.HDD_KOSMOS || convertTo == FileFormatEnum.HDD_MFER))           // 読込のみ
                    {
                        failedConversion++;
                    }
                }
            }
            // The target is returned with the count so that IsExportable can name it without
            // reading the settings again.
            return (failedConversion, convertTo);
        }

        /// <summary>
        /// 変換対象ファイルのうち、現在の設定（エクスポート）で変換が完全に出来ないファイルが含まれているか（足りない情報があるかを）確認
        /// </summary>
        public static bool IsExportable(FileCollection list, bool isAutoKey = false)
        {
            var (failedConversion, convertTo) = CountOfUnsupportedConversion(list);

            // いずれかの変換エラーがあれば確認する
            if (failedConversion > 0)
            {
                string format = null;

                // Only DICOM, KOSMOS and MFER targets can produce a nonzero count, so one of these
                // cases always matches here and format is set.
                switch (convertTo)
                {
                    case FileFormatEnum.HDD_DICOM:
                        format = "DICOM(Raw)";
                        break;
                    case FileFormatEnum.HDD_KOSMOS:
                        format = "XML";
                        break;
                    case FileFormatEnum.HDD_MFER:
                        format = "MFER";
                        break;
                }
                // detailSpecs is appended to both dialog texts below.
                var detailSpecs = Properties.Resources.FILEFORMAT + ": " + format + Properties.Resources.STUDYTYPE + " LTECG"; // どの形式が対象か

                // 処理に続けて、進めて良いかどうかをユーザーに確認する形式の表示        ※ GDT/xDTでは一括指定で使用している
                if (isAutoKey)
                {
                    // In auto mode the dialog is modal, and the user's answer becomes the result.
                    var msg = Properties.Resources.WRONGSTUDY + "\n" + Properties.Resources.WANTCONTINUE + "\n\n" + Properties.Resources.UNSUPPORTEDFORMAT + "\n" + detailSpecs;
                    var mw = new MessageWindow()
                    {
                        Title = Properties.Resources.CONFIRM,
                        Message = msg,
                        Image = MessageBoxImage.Exclamation,
                        Button = MessageWindowButton.YesNo,
                        Width = 600,
                        Height = 420,
                    };
                    mw.ShowDialog();
                    // Any result but Yes, including closing the window, returns false.
                    return (mw.Result == MessageBoxResult.Yes ? true : false);
                }
                else
                {
                    // ファイル選択直後の確認メッセージ（手動エクスポート操作で使用）
                    var msg = Properties.Resources.CHNAGEFORMAT + "\n\n" + Properties.Resources.UNSUPPORTEDFORMAT + "\n" + detailSpecs;
                    // In manual mode the message only informs. It stays topmost, closes itself
                    // after 7000 ms and does not block.
                    var mw = new MessageWindow()
                    {
                        Topmost = true,
                        TimeOutMs = 7000,
                        Title = Properties.Resources.NOFILES,
                        Image = MessageBoxImage.Information,
                        Button = MessageWindowButton.Close,
                        Message = msg,
                        Height = 360,
                    };
                    // Show returns at once, so the method goes on while the message is still
                    // visible. Only a list where every file failed is then stopped: 3 failed of 5
                    // returns true, 5 of 5 returns false.
                    mw.Show();

                    // 全てのファイルがエクスポートに対応していない（完全に変換できない）場合は処理を止める（エラーになる）
                    if (failedConversion == list.Count) return false;
                }
            }

            // それ以外は変換可能であるのでエクスポートする
            return true;
        }

        #endregion

        #region Fileの情報を更新する

        /// <summary>
        /// 患者情報を更新するか確認
        /// </summary>
        /// <param name="info">更新情報</param>
        /// <param name="msg">更新を確認するメッセージ(全てor一部のみ)</param>
        public static void UpdateFilePatientInfo(PatientInfo info, string msg)
        {
            // When the database has no study rows for info.Key, no dialog is shown and nothing is
            // written. The key is inserted into the WHERE text as it is.
            if (ECGModule.DB.ReadRecordCountFrom("StudyTable", $"WHERE PatientKey={info.Key}") <= 0) return;

            var mw = new MessageWindow()
            {
                Title = Properties.Resources.CONFIRM,
                Message = msg,
                Image = MessageBoxImage.Exclamation,
                Button = MessageWindowButton.YesNo,
                Height = 410
            };
            mw.ShowDialog();
            // Yes rewrites every file of the key with all fields. Any other answer, including
            // closing the dialog, still rewrites them, but with mandatory fields only.
            if (mw.Result == MessageBoxResult.Yes)
            {
                UpdateAllFilesPatientInfo(info, false);
            }
            else
            {
                UpdateAllFilesPatientInfo(info, true);
            }
        }

        /// <summary>
        /// ペット情報を更新するか確認
        /// </summary>
        /// <param name="info">更新情報</param>
        /// <param name="msg">更新を確認するメッセージ(全てor一部のみ)</param>
        public static void UpdateFilePetInfo(PetInfo info, string msg)
        {
            // Same flow as UpdateFilePatientInfo, using the pet updaters.
            if (ECGModule.DB.ReadRecordCountFrom("StudyTable", $"WHERE PatientKey={info.Key}") <= 0) return;

            var mw = new MessageWindow()
            {
                Title = Properties.Resources.CONFIRM,
                Message = msg,
                Image = MessageBoxImage.Exclamation,
                Button = MessageWindowButton.YesNo,
                Height = 410
            };
            mw.ShowDialog();
            if (mw.Result == MessageBoxResult.Yes)
            {
                UpdateAllFilesPetInfo(info, false);
            }
            else
            {
                UpdateAllFilesPetInfo(info, true);
            }
        }

        /// <summary>
        /// ファイル選択で情報更新を確認するか
        /// </summary>
        /// <param name="info">更新情報</param>
        public static bool UpdateFilePatientInfoByUserOption(FileListItem file, PatientInfo info)
        {
            var mw = new MessageWindow()
            {
                Title = Properties.Resources.CONFIRM,
                Message = Properties.Resources.APPLYALLORONE,
                Image = MessageBoxImage.Exclamation,
                Button = MessageWindowButton.YesNo,
                Button1Content = Properties.Resources.CHANGEALL,
                Button2Content = Properties.Resources.CHANGEONE,
                Height = 410,
                Width = 700,
            };
            mw.ShowDialog();
            // Yes comes from the button labelled CHANGEALL and updates every file of the key
            // fully.
            if (mw.Result == MessageBoxResult.Yes)
            {
                UpdateAllFilesPatientInfo(info, false);
            }
            else
            {
                // Otherwise the chosen file gets the full update first. Then every file of the
                // key, which may include this one again, gets the mandatory-only pass.
                UpdatePatientInfo(file.FileName, info, false);
                UpdateAllFilesPatientInfo(info, true);
            }
            // The method returns true for either answer; save failures show only through the
            // warning in UpdateAllFilesPatientInfo.
            return true;
        }

        /// <summary>
        /// ファイル選択で情報更新を確認するか
        /// </summary>
        /// <param name="info">更新情報</param>
        public static bool UpdateFilePetInfoByUserOption(FileListItem file, PetInfo info)
        {
            var mw = new MessageWindow()
            {
                Title = Properties.Resources.CONFIRM,
                Message = Properties.Resources.APPLYALLORONE,
                Image = MessageBoxImage.Exclamation,
                Button = MessageWindowButton.YesNo,
                Button1Content = Properties.Resources.CHANGEALL,
                Button2Content = Properties.Resources.CHANGEONE,
                Height = 410,
                Width = 700,
            };
            mw.ShowDialog();
            if (mw.Result == MessageBoxResult.Yes)
            {
                UpdateAllFilesPetInfo(info, false);
            }
            else
            {
                // Same order as the patient version: a full update of the chosen file, then the
                // mandatory-only pass over all files of the key.
                UpdatePetInfo(file.FileName, info, false);
                UpdateAllFilesPetInfo(info, true);
            }
            return true;
        }

        /// <summary>
        /// (指定Keyの)ECGファイルの患者情報を更新する
        /// </summary>
        /// <param name="info">変更する患者情報</param>
        public static void UpdateAllFilesPatientInfo(PatientInfo info, bool mandatoryOnly)
        {
            // The progress window is built on every call, but it is shown and closed only when the
            // key has more than 30 studies: shown for 31, not for 30.
            var progress = new ProgressWindow()
            {
                Title = Properties.Resources.UPDATE,
                Message = Properties.Resources.PLEASEWAIT,
                Topmost = true
            };
            // ReadStudyCollection supplies the studies whose FileName paths are rewritten below.
            var list = ECGModule.DB.ReadStudyCollection(info.Key, ECGSettings.DateFormat);
            if (list.Count > 30) progress.Show();
            // saved is combined with &=, which unlike && still makes every call after a failure.
            // It ends false if any one file failed.
            var saved = true;
            foreach (var file in list)
            {
                // Each file is updated alone, so one bad file does not stop the rest; a failure is
                // reported once at the end.
                saved &= UpdatePatientInfo(file.FileName, info, mandatoryOnly);
            }
            if (list.Count > 30) progress.Close();
            // At most one warning is shown, after the progress window has closed, however many
            // files failed.
            if (!saved) ShowFileWarning(Properties.Resources.SAVEFAIL);
        }

        /// <summary>
        /// (指定Keyの)ECGファイルのペット情報を更新する
        /// </summary>
        /// <param name="info">変更するペット情報</param>
        public static void UpdateAllFilesPetInfo(PetInfo info, bool mandatoryOnly)
        {
            var progress = new ProgressWindow()
            {
                Title = Properties.Resources.UPDATE,
                Message = Properties.Resources.PLEASEWAIT,
                Topmost = true
            };
            // Same list, threshold and warning rules as the patient version.
            var list = ECGModule.DB.ReadStudyCollection(info.Key, ECGSettings.DateFormat);
            if (list.Count > 30) progress.Show();
            var saved = true;
            foreach (var file in list)
            {
                saved &= UpdatePetInfo(file.FileName, info, mandatoryOnly);
            }
            if (list.Count > 30) progress.Close();
            if (!saved) ShowFileWarning(Properties.Resources.SAVEFAIL);
        }

        /// <summary>
        /// ファイルを保存または読み込みできなかったことを知らせる
        /// </summary>
        public static void ShowFileWarning(string message)
        {
            // The dialog is modal, so the caller waits until OK is pressed.
            new MessageWindow()
            {
                Title = Properties.Resources.WARNING,
                Message = message,
                Image = MessageBoxImage.Warning,
                Button = MessageWindowButton.OK,
            }.ShowDialog();
        }

        /// <summary>
        /// ECGファイルの患者情報を更新する
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        /// <param name="info">変更する患者情報</param>
        public static bool UpdatePatientInfo(string filePath, PatientInfo info, bool mandatoryOnly)
        {
            // Any exception returns false; the file may then be unchanged or only partly
            // rewritten.
            try
            {
                using (var fs = File.OpenRead(filePath))
                {
                    var ftype = FileCommons.ReadHeader(fs);
                    fs.Position = 0;
                    if (ftype == StudyEnum.Resting)
                    {
                        var resting = new RestingFile();
                        resting.ReadStream(fs);
                        // mandatoryOnly picks UpdatePatientMandatory over UpdatePatientInfo; both
                        // paths then rewrite the whole file.
                        if (mandatoryOnly)
                        {
                            resting.UpdatePatientMandatory(info);
                        }
                        else
                        {
                            resting.UpdatePatientInfo(info);
                        }
                        // Patient files are written with the vet flag false.
                        resting.WriteStream(File.OpenWrite(filePath), false);
                    }
                    else
                    {
                        var longterm = new LongtermFile();
                        longterm.ReadStream(fs);
                        if (mandatoryOnly)
                        {
                            longterm.UpdatePatientMandatory(info);
                        }
                        else
                        {
                            longterm.UpdatePatientInfo(info);
                        }
                        longterm.WriteStream(File.OpenWrite(filePath), false);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// ECGファイルのペット情報を更新する
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        /// <param name="info">変更するペット情報</param>
        public static bool UpdatePetInfo(string filePath, PetInfo info, bool mandatoryOnly)
        {
            // Mirrors UpdatePatientInfo, but calls the pet updaters.
            try
            {
                using (var fs = File.OpenRead(filePath))
                {
                    var ftype = FileCommons.ReadHeader(fs);
                    fs.Position = 0;
                    if (ftype == StudyEnum.Resting)
                    {
                        var resting = new RestingFile();
                        resting.ReadStream(fs);
                        if (mandatoryOnly)
                        {
                            resting.UpdatePetMandatory(info);
                        }
                        else
                        {
                            resting.UpdatePetInfo(info);
                        }
                        // Pet files are written with isVet set so the pet layout is kept.
                        resting.WriteStream(File.OpenWrite(filePath), isVet: true);
                    }
                    else
                    {
                        var longterm = new LongtermFile();
                        longterm.ReadStream(fs);
                        if (mandatoryOnly)
                        {
                            longterm.UpdatePetMandatory(info);
                        }
                        else
                        {
                            longterm.UpdatePetInfo(info);
                        }
                        longterm.WriteStream(File.OpenWrite(filePath), isVet: true);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region 再解析を行う

        /// <summary>
        /// 再解析を行う
        /// </summary>
        /// <param name="item">ファイルパス</param>
        public static void ReanalysisFile(FileListItem item, PatientInfo info, AnalysisSettings aSettings,
                                            FilterSettings fSettings, int longtermLead)
        {
            // Failures are swallowed and nothing is returned, so a caller can't tell whether the
            // file was reanalysed.
            try
            {
                using (var fs = File.OpenRead(item.FileName))
                {
                    var ftype = FileCommons.ReadHeader(fs);
                    fs.Position = 0;
                    if (ftype == StudyEnum.Resting)
                    {
                        var resting = new RestingFile();
                        resting.ReadStream(fs);
                        // Patient info is applied before Reanalysis, so both changes reach the
                        // single write that follows.
                        resting.UpdatePatientInfo(info);
                        // Resting files use only aSettings; fSettings and longtermLead are ignored
                        // on this path.
                        resting.Reanalysis(aSettings);
                        resting.WriteStream(File.OpenWrite(item.FileName), false);
                    }
                    else
                    {
                        var longterm = new LongtermFile();
                        longterm.ReadStream(fs);
                        longterm.UpdatePatientInfo(info);
                        // Long-term files use fSettings and the lead number; aSettings is ignored
                        // here.
                        longterm.Reanalysis(fSettings, longtermLead);
                        longterm.WriteStream(File.OpenWrite(item.FileName), false);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 再解析を行う（ペット用）
        /// </summary>
        /// <param name="item">ファイルパス</param>
        public static void ReanalysisFile(FileListItem item, PetInfo info, AnalysisSettings aSettings,
                                            FilterSettings fSettings, int longtermLead)
        {
            // Pet overload: same order as the patient one, but the file is written with isVet set.
            try
            {
                using (var fs = File.OpenRead(item.FileName))
                {
                    var ftype = FileCommons.ReadHeader(fs);
                    fs.Position = 0;
                    if (ftype == StudyEnum.Resting)
                    {
                        var resting = new RestingFile();
                        resting.ReadStream(fs);
                        resting.UpdatePetInfo(info);
                        resting.Reanalysis(aSettings);
                        resting.WriteStream(File.OpenWrite(item.FileName), isVet: true);
                    }
                    else
                    {
                        var longterm = new LongtermFile();
                        longterm.ReadStream(fs);
                        longterm.UpdatePetInfo(info);
                        longterm.Reanalysis(fSettings, longtermLead);
                        longterm.WriteStream(File.OpenWrite(item.FileName), isVet: true);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region ファイルのハッシュ値を計算する

        /// <summary>
        /// ファイルのMD5を計算する
        /// </summary>
        /// <param name="path">ファイルパス</param>
        /// <returns>計算した値</returns>
        public static string CalcMD5(string path)
        {
            // ComputeHash reads the stream to its end. Unlike the other methods here, errors such
            // as a missing file are not caught and reach the caller.
            using (var md5 = MD5.Create())
            using (var fs = File.OpenRead(path))
            {
                // BitConverter yields uppercase hex pairs joined by hyphens. Removing the hyphens
                // and lowercasing gives 32 hex characters; for example, bytes 0x0A, 0xFF become
                // "0A-FF" and then "0aff".
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }
        #endregion
    }
}
