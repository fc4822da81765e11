/*
 * Holds one GDT object as an ordered list of field lines that begins with an object-ID line and
 * ends with an object-end line whose content is the block's line count. Writers build the list
 * with the constructor, AddLine or NewLine and close it with AssertBlockEnd, which Save also calls
 * before composing each line. Readers fill it with Load, which reads raw lines from a shared
 * StreamReader. Size adds up each line's byte length for the record's length field.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonLibs;

namespace GDT
{
    public class GdtBlock : GdtObject
    {
        public GDT_BLOCK_ID Id { get; private set; }
        public List<GdtLine> Lines { get; private set; } = new List<GdtLine>();
        public string Block { get; private set; }
        public int Count => Lines.Count;
        /// <summary>
        /// Adds up the byte length of every line; for example, contents of 4 and 10 characters give
        /// 13 + 19 = 32.
        /// </summary>
        public int Size => Lines.ConvertAll(line => { return line.GetSize(); }).ToArray().Sum();

        public GdtBlock() { ObjType = ObjectType.BLOCK_OBJECT; }
        public GdtBlock(GDT_BLOCK_ID id)
        {
            this.ObjType = ObjectType.BLOCK_OBJECT;
            this.Id = id;
            GdtLine line = new GdtLine(GDT_FIELD_ID.FIELD_OBJECT_ID);
            line.SetContent(GdtDefines.GetStringOfObject(id, false));
            // Inserting at index 0 keeps the object-ID line first, which Save checks, and it gives
            // AddLine and AssertBlockEnd a non-empty list to call Last on.
            Lines.Insert(0, line);
        }
        /// <summary>
        /// Appends deep copies of the other block's lines without clearing this block, so the
        /// result is an exact copy only when this block starts empty, as it does in AddBlock.
        /// </summary>
        public void Copy(GdtBlock block)
        {
            Block = block.Block;
            Id = block.Id;
            foreach(GdtLine line in block.Lines)
            {
                Lines.Add(new GdtLine(line));
            }
        }
        public GdtLine FindLine(GDT_FIELD_ID fId)
        {
            foreach (GdtLine line in Lines)
            {
                if (line.Id == fId)
                    return line;
            }
            return null;
        }
        /// <summary>
        /// Appends at the very end, after any end line, like NewLineValue and NewTestValue do, so
        /// call these before AssertBlockEnd.
        /// </summary>
        public GdtLine NewLine(GDT_FIELD_ID fId)
        {
            Lines.Add(new GdtLine(fId));
            return Lines.Last();
        }
        public void NewLineValue(GDT_FIELD_ID fId, string value)
        {
            GdtLine line = new GdtLine(fId);
            line.SetContent(value);
            Lines.Add(line);
        }
        /// <summary>
        /// Inserts before the end line once an end line exists, so the end line stays
        /// last.
        /// </summary>
        public int AddLine(GdtLine line)
        {
            GdtLine newline = new GdtLine(line);
            GdtLine lastLine = Lines.Last();
            if (lastLine?.Id == GDT_FIELD_ID.FIELD_OBJECT_END)
            {
                Lines.Insert(Lines.Count - 1, newline);
                lastLine.SetContent(Lines.Count);
            }
            else
            {
                Lines.Add(newline);
            }
            // When the new line went in before the end line, this value is that line's index.
            return Lines.Count - 2;
        }
        public void NewTestValue(string testId, double val)
        {
            NewLine(GDT_FIELD_ID.FIELD_TEST_ID).SetContent(testId);
            NewLine(GDT_FIELD_ID.FIELD_TEST_VALUE).SetContent(val);
        }
        public void NewTestValue(string testId, double val, string unit)
        {
            NewTestValue(testId, val);
            NewLine(GDT_FIELD_ID.FIELD_TEST_UNIT).SetContent(unit);
        }

        public bool Load(StreamReader reader)
        {
            // Clearing removes the object-ID line that the constructor inserted; the caller has
            // already read that line, and Id keeps the constructor's value.
            Lines.Clear();
            GdtLine line;
            // Reading stops right after an end line is added or when the stream runs out; lines
            // that fail Parse are skipped.
            do
            {
                string str = reader.ReadLine();
                line = new GdtLine();
                if (line.Parse(str))
                {
                    Lines.Add(line);
                    // Block joins the raw text of the parsed lines with no separators.
                    Block += str;
                }
            } while (!(line.IsBlockEnd() || reader.EndOfStream));
            // With no parsed line there is no block; the size read here is discarded.
            if (Lines.Count == 0)
                return false;
            Lines.Last().GetContent(out int size);
            return true;
        }
        public bool Save(StreamWriter writer)
        {
            if (Lines.First()?.Id != GDT_FIELD_ID.FIELD_OBJECT_ID)
                return false;
            AssertBlockEnd();
            foreach (GdtLine line in Lines)
            {
                if (line.Compose())
                    writer.WriteLine(line.Line);
            }
            return true;
        }
        public void AssertBlockEnd()
        {
            GdtLine line = Lines.Last();
            if (line?.Id != GDT_FIELD_ID.FIELD_OBJECT_END)
            {
                line = new GdtLine(GDT_FIELD_ID.FIELD_OBJECT_END);
                Lines.Add(line);
            }
            // The count includes the end line itself; for example, the ID line, three fields and
            // the end line give content "5".
            line.SetContent(Lines.Count, 0);
        }
    }
}
