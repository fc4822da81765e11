/*
 * Represents one GDT text line as a field number plus content, and converts it to and from the
 * wire form: a 3-digit byte length, a 4-digit field number, then the content. Parse fills Id,
 * Content and Line from text that was read, while the typed SetContent overloads fill Content and
 * Compose rebuilds Line for writing. Each typed getter and setter first checks the field's
 * declared type through GdtDefines and returns false on a mismatch without touching Content.
 */
using System;
using System.Runtime.CompilerServices;
using CommonLibs;

namespace GDT
{
    // GDT line data
    public class GdtLine : GdtObject
    {
        public GDT_FIELD_ID Id { get; set; }        // record fields
        public string Content { get; private set; }
        public string Line { get; private set; }        // GDT record line string

        public GdtLine() { this.ObjType = ObjectType.LINE_OBJECT; }
        public GdtLine(GDT_FIELD_ID id)
        {
            this.ObjType = ObjectType.LINE_OBJECT;
            this.Id = id;
        }
        public GdtLine(GdtLine line)
        {
            this.ObjType = ObjectType.LINE_OBJECT;
            this.Id = line.Id;
            this.Content = line.Content;
            this.Line = line.Line;
        }
        public bool IsBlock() => Id == GDT_FIELD_ID.FIELD_OBJECT_ID;
        public bool IsBlockEnd() => Id == GDT_FIELD_ID.FIELD_OBJECT_END;
        public bool IsValidData(GDT_LINE_TYPE type) => GdtDefines.GetTypeOfField(Id) == type;
        /// <summary>
        /// The extra 9 covers the 3 length digits and 4 field digits that Compose writes, plus two
        /// more; content "3.01" gives 13 while Compose writes 11 characters. Content must be set,
        /// because its Length is read.
        /// </summary>
        public int GetSize() => Content.Length + 5 + 4;
        public bool GetContent(out string val)
        {
            val = null;
            if (!IsValidData(GDT_LINE_TYPE.STR))
                return false;
            val = Content;
            return true;
        }
        public bool GetContent(out int val)
        {
            val = 0;
            if (!IsValidData(GDT_LINE_TYPE.NUM))
                return false;
            // int.Parse throws on non-numeric content rather than returning false.
            val = int.Parse(Content);
            return true;
        }
        public bool GetContent(out double val)
        {
            val = 0.0;
            if (!IsValidData(GDT_LINE_TYPE.FLOAT))
                return false;
            val = double.Parse(Content);
            return true;
        }
        public bool GetContent(out DateTime val, GDT_LINE_TYPE type, DateFormatEnum dateFormat)
        {
            val = new DateTime();
            if (!IsValidData(type))
                return false;
            string format = Utils.DateFormatStringFrom(dateFormat);
            // Any type other than DATE that passes the check is read as a six-digit time; for
            // example, "140509" becomes 14:05:09.
            val = DateTime.ParseExact(Content, (type == GDT_LINE_TYPE.DATE) ? format : "HHmmss", null);
            return true;
        }
        public bool GetContent(out DateTime val, DateFormatEnum format)
        {
            val = new DateTime();
            if (!IsValidData(GDT_LINE_TYPE.DATE))
                return false;
            string format_string = Utils.DateFormatStringFrom(format);
            try
            {
                val = DateTime.ParseExact(Content, format_string, null);
            }
            catch (Exception) { }
            return true;
        }
        public bool SetContent(string val)
        {
            if (!IsValidData(GDT_LINE_TYPE.STR))
                return false;
            Content = val;
            return true;
        }
        public bool SetContent(int val, int digits)
        {
            if (!IsValidData(GDT_LINE_TYPE.NUM))
                return false;
            if (digits > 0)
            {
                // Pads with zeros to the given width, so 42 with 7 digits gives "0000042"; digits
                // of 0 or less give "42".
                Content = val.ToString(string.Format("D{0}", digits));
            }
            else
            {
                Content = val.ToString();
            }
            return true;
        }
        public bool SetContent(double val)
        {
            if (!IsValidData(GDT_LINE_TYPE.FLOAT))
                return false;
            // Uses the current culture, as double.Parse does in GetContent.
            Content = val.ToString();
            return true;
        }
        public bool SetContent(DateTime val, GDT_LINE_TYPE type, DateFormatEnum dateFormat)
        {
            if (!IsValidData(type))
                return false;
            string format = Utils.DateFormatStringFrom(dateFormat);
            Content = val.ToString((type == GDT_LINE_TYPE.DATE) ? format : "HHmmss");
            return true;
        }
        public bool Parse(string line)
        {
            // A line needs more than 7 characters so that at least one content character follows
            // the length and field number; shorter lines return false and leave this object
            // unchanged.
            if (line.Length > 7)
            {
                this.Line = line;
                // int.Parse throws if the first three characters aren't digits.
                int size = int.Parse(line.Substring(0, 3));
                this.Id = (GDT_FIELD_ID)int.Parse(line.Substring(3, 4));
                this.Content = line.Substring(7, line.Length - 7);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds Line from the given field number and content without changing Id or Content.
        /// </summary>
        public bool Compose(int id, string content)
        {
            int size = content.Length + 5 + 4;
            Line = size.ToString("D3");
            Line += id.ToString("D4");
            Line += content;
            return true;
        }
        public bool Compose()
        {
            int size = Content.Length + 5 + 4;
            Line = size.ToString("D3");
            Line += ((int)Id).ToString("D4");
            Line += Content;
            return true;
        }
    }
}
