/*
 * Reads a GDT file into a record and then extracts its header and patient values. Load parses each
 * text line. An object-ID line starts a block that reads the following lines up to its end line
 * from the same reader, and other lines become top-level items. identify then takes the file
 * number from the file name and the record type and length from top-level lines. ParseRecord,
 * called after Load, fills the header and patient properties, reading each field from its own
 * block when that block exists and from top-level lines otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CommonLibs;

namespace GDT
{
    public class GdtRecordReader : GdtRecord
    {
        public bool Load(string filename)
        {
            // Lines is not cleared, so calling Load again appends to what earlier calls read.
            StreamReader reader = new StreamReader(filename);
            while(!reader.EndOfStream)
            {
                GdtLine line = new GdtLine();
                // Lines of 7 or fewer characters fail Parse and are skipped.
                if(line.Parse(reader.ReadLine()))
                {
                    if(line.IsBlock())
                    {
                        // The block id comes from the object-ID line's content. block.Load keeps
                        // reading from the same reader position, so this loop resumes after the
                        // block's end line.
                        GdtBlock block = new GdtBlock(GdtDefines.GetBlockId(line.Content));
                        if (block.Load(reader))
                        {
                            // A block in which no line parsed is dropped.
                            Lines.Add(block);
                        }
                    }else
                    {
                        Lines.Add(new GdtLine(line));
                    }
                }
            }
            reader.Close();

            // identify returns true whenever none of its parsing throws.
            return identify(filename);
        }

        // identify the record components
        private bool identify(string path)
        {
            // determine the record number
            string fileName = Path.GetFileName(path);
            string extension = Path.GetExtension(fileName);
            // A ".GDT" name, in any case, carries its number after the last underscore; "X_12.gdt"
            // gives 12, and a name with no underscore gives 0.
            if (extension.ToUpper() == ".GDT")
            {
                string justName = Path.GetFileNameWithoutExtension(fileName);
                Regex regex = new Regex("_");
                string[] words = regex.Split(justName);
                FileNumber = (words.Length > 1) ? int.Parse(words.Last()) : 0;
            }
            else
            {
                // Any other extension is the number itself, so ".003" gives 3; int.Parse throws if
                // it isn't digits.
                FileNumber = int.Parse(extension.Substring(1, extension.Length - 1));
            }

            GdtLine line1 = FindLine(GDT_FIELD_ID.FIELD_RECORD_ID);
            if(line1!=null)
            {
                line1.GetContent(out string v1);
                // The record type is read as text and converted to the enum through its number.
                Id = (GDT_RECORD_ID)int.Parse(v1);
            }
            GdtLine line2 = FindLine(GDT_FIELD_ID.FIELD_RECORD_LENGTH);
            if(line2!=null)
            {
                line2.GetContent(out int v2);
                // Size takes the length stated in the file, not one computed from the lines.
                Size = v2;
            }
            return true;
        }
        /// <summary>
        /// Call after Load. Stops at the first stage that fails and sets ErrorCode to match; when
        /// both stages pass, ErrorCode is left unchanged.
        /// </summary>
        public void ParseRecord(DateFormatEnum format)
        {
            ParseHeader();
            if(!IsValid)
            {
                ErrorCode = GDT_RECORD_ERROR.NO_HEADER;
                return;
            }

            ParsePatient(format);
            if(!IsValid)
            {
                ErrorCode = GDT_RECORD_ERROR.NO_PATIENT;
                return;
            }
        }
        // parse record header
        private void ParseHeader()
        {
            // This stage only ever sets IsValid to true.
            IsValid = true;
            GdtBlock block = FindBlock(GDT_BLOCK_ID.OBJ_HEADER);
            // When a header block exists, only its lines are read; top-level lines are searched
            // only when there is no header block.
            if(block!=null)
            {
                GdtLine line = block.FindLine(GDT_FIELD_ID.FIELD_RECEIVER_ID);
                if(line!=null)
                {
                    line.GetContent(out string v1);
                    ReceiverId = v1;
                }
                line = block.FindLine(GDT_FIELD_ID.FIELD_SENDER_ID);
                if (line != null)
                {
                    line.GetContent(out string v2);
                    SenderId = v2;
                }
                line = block.FindLine(GDT_FIELD_ID.FIELD_GDT_VERSION);
                if (line != null)
                {
                    line.GetContent(out string v3);
                    GdtVersion = v3;
                }
            }else
            {
                GdtLine line = FindLine(GDT_FIELD_ID.FIELD_RECEIVER_ID);
                if (line != null)
                {
                    line.GetContent(out string v1);
                    ReceiverId = v1;
                }
                line = FindLine(GDT_FIELD_ID.FIELD_SENDER_ID);
                if (line != null)
                {
                    line.GetContent(out string v2);
                    SenderId = v2;
                }
                line = FindLine(GDT_FIELD_ID.FIELD_GDT_VERSION);
                if (line != null)
                {
                    line.GetContent(out string v3);
                    GdtVersion = v3;
                }
            }
        }
        private void ParsePatient(DateFormatEnum format)
        {
            IsValid = true;
            GdtBlock block1 = FindBlock(GDT_BLOCK_ID.OBJ_PATIENT);
            if(block1!=null)
            {
                GdtLine line1 = block1.FindLine(GDT_FIELD_ID.FIELD_PATIENT_ID);
                if(line1!=null)
                {
                    line1.GetContent(out string v1);
                    PatientId = v1;
                }
                line1 = block1.FindLine(GDT_FIELD_ID.FIELD_LAST_NAME);
                if(line1!=null)
                {
                    line1.GetContent(out string v2);
                    PatientNameLast = v2;
                }
                line1 = block1.FindLine(GDT_FIELD_ID.FIELD_FIRST_NAME);
                if(line1!=null)
                {
                    line1.GetContent(out string v3);
                    PatientNameFirst = v3;
                }
                line1 = block1.FindLine(GDT_FIELD_ID.FIELD_BIRTH_DATE);
                if(line1!=null)
                {
                    // If the date doesn't match format, v4 stays default(DateTime), and that
                    // default value is what gets formatted below.
                    line1.GetContent(out DateTime v4, format);
                    // Formatting again with the same format stores the birthday in that format's
                    // layout.
                    PatientBirthday = v4.ToString(Utils.DateFormatStringFrom(format));
                }
                line1 = block1.FindLine(GDT_FIELD_ID.FIELD_GENDER);
                if(line1!=null)
                {
                    line1.GetContent(out int v5);
                    PatientGender = v5;
                }
            }else
            {
                GdtLine line1 = FindLine(GDT_FIELD_ID.FIELD_PATIENT_ID);
                if(line1!=null)
                {
                    line1.GetContent(out string v1);
                    PatientId = v1;
                }
                line1 = FindLine(GDT_FIELD_ID.FIELD_LAST_NAME);
                if (line1 != null)
                {
                    line1.GetContent(out string v2);
                    PatientNameLast = v2;
                }
                line1 = FindLine(GDT_FIELD_ID.FIELD_FIRST_NAME);
                if (line1 != null)
                {
                    line1.GetContent(out string v3);
                    PatientNameFirst = v3;
                }
                line1 = FindLine(GDT_FIELD_ID.FIELD_BIRTH_DATE);
                if (line1 != null)
                {
                    line1.GetContent(out DateTime v4, format);
                    PatientBirthday = v4.ToString(Utils.DateFormatStringFrom(format));
                }
                line1 = FindLine(GDT_FIELD_ID.FIELD_GENDER);
                if (line1 != null)
                {
                    line1.GetContent(out int v5);
                    PatientGender = v5;
                }
                line1 = FindLine(GDT_FIELD_ID.FIELD_HEIGHT_IN_CM);
                if (line1 != null)
                {
                    line1.GetContent(out int v6);
                    PatientHeight = v6;
                }
                line1 = FindLine(GDT_FIELD_ID.FIELD_WEIGHT_IN_KG);
                if (line1 != null)
                {
                    line1.GetContent(out int v7);
                    PatientWeight = v7;
                }
                // This return skips the completeness check below, so a record without a patient
                // block keeps IsValid true.
                return;
            }

            // height and weight
            GdtBlock block2 = FindBlock(GDT_BLOCK_ID.OBJ_BASIC_DIAG);
            // Reached only when a patient block exists; height and weight then come from the
            // separate basic-diagnosis block and stay unchanged if that block is missing.
            if(block2!=null)
            {
                GdtLine line2 = block2.FindLine(GDT_FIELD_ID.FIELD_HEIGHT_IN_CM);
                if(line2!=null)
                {
                    line2.GetContent(out int v7);
                    PatientHeight = v7;
                }
                line2 = block2.FindLine(GDT_FIELD_ID.FIELD_WEIGHT_IN_KG);
                if (line2 != null)
                {
                    line2.GetContent(out int v7);
                    PatientWeight = v7;
                }
            }
            // A null-conditional comparison is false for a null property, so only a present but
            // empty value or a gender of 0 marks the record invalid; a missing first-name line,
            // for example, does not.
            if (PatientId?.Length == 0 || PatientNameLast?.Length == 0 || PatientNameFirst?.Length == 0 || PatientBirthday?.Length == 0 || PatientGender == 0)
                IsValid = false;
        }
        /// <summary>
        /// Reads the measurement request from the request block if there is one, otherwise from
        /// top-level lines, and maps it through GdtDefines.GetTestId.
        /// </summary>
        public GDT_TEST_ID GetOrderID()
        {
            GdtBlock block = FindBlock(GDT_BLOCK_ID.OBJ_REQUEST);
            if(block!=null)
            {
                GdtLine line = block.FindLine(GDT_FIELD_ID.FIELD_MEASURE_INFO);
                if(line!=null)
                {
                    line.GetContent(out string val);
                    return GdtDefines.GetTestId(val);
                }
            }else
            {
                GdtLine line = FindLine(GDT_FIELD_ID.FIELD_MEASURE_INFO);
                if (line != null)
                {
                    line.GetContent(out string val);
                    return GdtDefines.GetTestId(val);
                }
            }
            // Also reached when a request block exists without the line, even if a top-level line
            // has it.
            return GDT_TEST_ID.NONE;
        }
    }
}
