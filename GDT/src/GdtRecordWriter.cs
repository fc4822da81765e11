/*
 * Builds a GDT record in memory and writes it to a file. SetRecordType puts the record-type line
 * first and a placeholder length line second. The Set and Add methods append header, patient,
 * annex and other blocks or lines. Save then completes the end line and the length before
 * composing every item in order, and it rejects a record whose first item isn't the record-type
 * line, so SetRecordType must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonLibs;

namespace GDT
{
    public class GdtRecordWriter : GdtRecord
    {
        public bool Save(string filename)
        {
            GdtLine idLine = Lines.First() as GdtLine;
            if (idLine?.Id != GDT_FIELD_ID.FIELD_RECORD_ID)
            {
                ErrorCode = GDT_RECORD_ERROR.WRONG_FORMAT;
                return false;
            }
            // An end line is appended only if the last item isn't one already, and GetRecordCount
            // counts it too; two lines plus a five-line block report 8.
            GdtLine endLine = Lines.Last() as GdtLine;
            if(endLine?.Id != GDT_FIELD_ID.FIELD_RECORD_END)
            {
                endLine = new GdtLine(GDT_FIELD_ID.FIELD_RECORD_END);
                Lines.Add(endLine);
            }
            endLine.SetContent(GetRecordCount(), 0);

            // Size is computed after the end line is filled, so its bytes are included. The length
            // line already holds 7 digits from addRecordSizeLine, so the real value, such as 1234
            // written as "0001234", keeps the same width and the total stays consistent.
            UpdateRecordSize();
            GdtLine lengthLine = FindLine(GDT_FIELD_ID.FIELD_RECORD_LENGTH);
            lengthLine?.SetContent(Size, 7);
            // FileMode.Create replaces any existing file.
            StreamWriter writer = new StreamWriter(new FileStream(filename, FileMode.Create));
            foreach(GdtObject obj in Lines)
            {
                if(obj.ObjType == GdtObject.ObjectType.BLOCK_OBJECT)
                {
                    GdtBlock block = obj as GdtBlock;
                    // Block.Save fails when the block's first line isn't an object-ID line; it
                    // also appends or updates that block's end line.
                    if (!block.Save(writer))
                    {
                        ErrorCode = GDT_RECORD_ERROR.WRONG_BLOCK;
                        return false;
                    }
                        
                }else
                {
                    GdtLine line = obj as GdtLine;
                    if (line.Compose())
                        writer.WriteLine(line.Line);
                    else
                    {
                        ErrorCode = GDT_RECORD_ERROR.WRONG_LINE;
                        return false;
                    }

                }
            }
            writer.Close();
            ErrorCode = GDT_RECORD_ERROR.NO_ERROR;
            return true;
        }

        /// <summary>
        /// Stores a copy, so later changes to the caller's line don't reach the record; returns the
        /// copy's index.
        /// </summary>
        public int AddLine(GdtLine line)
        {
            Lines.Add(new GdtLine(line));
            return Lines.Count - 1;
        }
        public GdtLine NewLine(GDT_FIELD_ID id)
        {
            Lines.Add(new GdtLine(id));
            return Lines.Last() as GdtLine;
        }
        public void NewLineValue(GDT_FIELD_ID id, string value)
        {
            NewLine(id).SetContent(value);
        }
        /// <summary>
        /// Stores a deep copy of the block's lines and returns its index.
        /// </summary>
        public int AddBlock(GdtBlock block)
        {
            GdtBlock newBlock = new GdtBlock();
            newBlock.Copy(block);
            Lines.Add(newBlock);
            return Lines.Count - 1;
        }
        public GdtBlock NewBlock(GDT_BLOCK_ID id)
        {
            Lines.Add(new GdtBlock(id));
            return Lines.Last() as GdtBlock;
        }

        public bool SetRecordType(GDT_RECORD_ID id)
        {
            int type = (int)id;
            // Only record types inside the two enum ranges are accepted; any other id returns
            // false and leaves Lines unchanged.
            if ((type >= (int)GDT_RECORD_ID.REQUEST_MASTER_DATA && type <= (int)GDT_RECORD_ID.CANCEL_REQUESTED_EXAM) || (type >= (int)GDT_RECORD_ID.TRANSMISSION_EXAM_DATA && type <= (int)GDT_RECORD_ID.DISPLAY_EXAM_DATA))
            {
                GdtLine idLine = FindLine(GDT_FIELD_ID.FIELD_RECORD_ID);
                if (idLine != null)
                    Lines.Remove(idLine);
                idLine = new GdtLine(GDT_FIELD_ID.FIELD_RECORD_ID);
                // The record type is stored as its decimal number, which takes effect only if this
                // field's declared type is STR.
                idLine.SetContent(((int)id).ToString());
                Lines.Insert(0, idLine);
                // Runs after the insert at index 0, so a new length line lands at index 1, right
                // after the record type.
                addRecordSizeLine();
                return true;
            }
            return false;
        }
        private void addRecordSizeLine()
        {
            // check existed
            if (FindLine(GDT_FIELD_ID.FIELD_RECORD_LENGTH) == null)
            {
                GdtLine lengthLine = new GdtLine(GDT_FIELD_ID.FIELD_RECORD_LENGTH);
                lengthLine.SetContent(0, 7);
                Lines.Insert(1, lengthLine);
            }
        }
        public void SetRecordHeader(string receiverId, string senderId)
        {
            GdtLine line1 = new GdtLine(GDT_FIELD_ID.FIELD_RECEIVER_ID);
            line1.SetContent(receiverId);
            GdtLine line2 = new GdtLine(GDT_FIELD_ID.FIELD_SENDER_ID);
            line2.SetContent(senderId);
            GdtLine line3 = new GdtLine(GDT_FIELD_ID.FIELD_GDT_VERSION);
            // The version content is fixed.
            line3.SetContent("3.01");

            // check existed
            GdtBlock block = FindBlock(GDT_BLOCK_ID.OBJ_HEADER);
            // Any existing header block is removed, and the new one is appended at the end of
            // Lines rather than put back at the old position.
            if (block != null)
                Lines.Remove(block);

            block = new GdtBlock(GDT_BLOCK_ID.OBJ_HEADER);
            // The new block has no end line yet, so AddLine appends each copy in order;
            // AssertBlockEnd then closes it with a count of 5.
            block.AddLine(line1);
            block.AddLine(line2);
            block.AddLine(line3);
            block.AssertBlockEnd();
            Lines.Add(block);
        }
        // set patient data
        public void SetPatient(string id, string firstName, string lastName, DateTime birthday, DateFormatEnum dateFormat, int sex)
        {
            // Each call appends another patient block without removing an earlier one, and
            // FindBlock returns the first.
            GdtBlock patient = new GdtBlock(GDT_BLOCK_ID.OBJ_PATIENT);
            GdtLine line1 = new GdtLine(GDT_FIELD_ID.FIELD_PATIENT_ID);
            line1.SetContent(id);
            patient.AddLine(line1);

            // Null names are left out; the id, birth date and gender lines are always added.
            if(lastName!=null)
            {
                GdtLine line11 = new GdtLine(GDT_FIELD_ID.FIELD_LAST_NAME);
                line11.SetContent(lastName);
                patient.AddLine(line11);
            }
            if(firstName!=null)
            {
                GdtLine line12 = new GdtLine(GDT_FIELD_ID.FIELD_FIRST_NAME);
                line12.SetContent(firstName);
                patient.AddLine(line12);
            }
            GdtLine line2 = new GdtLine(GDT_FIELD_ID.FIELD_BIRTH_DATE);
            line2.SetContent(birthday, GDT_LINE_TYPE.DATE, dateFormat);
            patient.AddLine(line2);
            GdtLine line3 = new GdtLine(GDT_FIELD_ID.FIELD_GENDER);
            line3.SetContent(sex, 0);
            patient.AddLine(line3);
            patient.AssertBlockEnd();

            this.Lines.Add(patient);
        }
        public GdtBlock AddAnnexFile(string file, string ext)
        {
            GdtBlock annex = new GdtBlock(GDT_BLOCK_ID.OBJ_ANNEX);
            if (annex != null)
            {
                GdtLine line1 = annex.NewLine(GDT_FIELD_ID.FIELD_ARCHIVE_PATH);
                line1.SetContent(file);
                Lines.Add(annex);

                // Drops the first character of ext, expecting a leading dot, so ".pdf" gives
                // "PDF". The block was already added to Lines by reference, so these lines still
                // reach the record.
                annex.NewLineValue(GDT_FIELD_ID.FIELD_ARCHIVE_FORMAT, (ext.Substring(1)).ToUpper());
                annex.AssertBlockEnd();
                AnnexFiles.Add(file);
            }
            return annex;
        }
    }
}
