/*
 * Holds one GDT record as a list of top-level items in file order, each one a GdtLine or a
 * GdtBlock, told apart by ObjType. It also holds the header and patient values that the reader
 * subclass extracts. The lookups search only this top level. The counting and sizing methods walk
 * it to produce the values the writer subclass stores in the record's end and length lines.
 */
using System.Collections.Generic;
using System.Runtime;
using CommonLibs;

namespace GDT
{
    public class GdtRecord
    {
        // file
        public int FileNumber { get; set; } = 0;
        // file header
        public GDT_RECORD_ID Id { get; protected set; }
        public string ReceiverId { get; protected set; }
        public string SenderId { get; protected set; }
        public string GdtVersion { get; protected set; }

        // patient data
        public string PatientId { get; protected set; }
        public string PatientNameFirst { get; protected set; }
        public string PatientNameLast { get; protected set; }
        public string PatientBirthday { get; protected set; }
        public int PatientGender { get; protected set; }
        public int PatientHeight { get; protected set; }
        public int PatientWeight { get; protected set; }

        // for other data types
        public List<GdtObject> Lines { get; protected set; } = new List<GdtObject>();

        public List<string> AnnexFiles { get; protected set; } = new List<string>();
        public bool IsValid { get; protected set; } = false;
        public GDT_RECORD_ERROR ErrorCode { get; protected set; }

        // common
        public int Size { get; protected set; } = 0;

        public GdtRecord() { }

        /// <summary>
        /// Returns the first matching top-level line; lines inside blocks are not searched.
        /// </summary>
        public GdtLine FindLine(GDT_FIELD_ID id)
        {
            foreach(GdtObject obj in Lines)
            {
                if(obj.ObjType == GdtObject.ObjectType.LINE_OBJECT)
                {
                    GdtLine line = obj as GdtLine;
                    if (line.Id == id)
                        return line;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the first block with this Id, so a later duplicate is never found.
        /// </summary>
        public GdtBlock FindBlock(GDT_BLOCK_ID id)
        {
            foreach (GdtObject obj in Lines)
            {
                if (obj.ObjType == GdtObject.ObjectType.BLOCK_OBJECT)
                {
                    GdtBlock block = obj as GdtBlock;
                    if (block.Id == id)
                        return block;
                }
            }
            return null;
        }
        /// <summary>
        /// A block adds the number of its lines and each top-level line adds one; for example, two
        /// lines and a five-line block give 7.
        /// </summary>
        public int GetRecordCount()
        {
            int count = 0;
            foreach(GdtObject obj in Lines)
            {
                if(obj.ObjType == GdtObject.ObjectType.BLOCK_OBJECT)
                {
                    GdtBlock block = obj as GdtBlock;
                    count += block.Count;
                }else
                {
                    count++;
                }
            }
            return count;
        }
        /// <summary>
        /// Every line, including those inside blocks, must have Content set, because GetSize reads
        /// its Length.
        /// </summary>
        public void UpdateRecordSize()
        {
            int s = 0;
            foreach (GdtObject obj in Lines)
            {
                if (obj.ObjType == GdtObject.ObjectType.BLOCK_OBJECT)
                {
                    GdtBlock block = obj as GdtBlock;
                    s += block.Size;
                }
                else
                {
                    GdtLine line = obj as GdtLine;
                    s += line.GetSize();
                }
            }
            Size = s;
        }
    }
}
