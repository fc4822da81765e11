/*
 * Base type whose ObjType lets records tell lines from blocks before casting.
 */
namespace GDT
{
    public class GdtObject
    {
        public enum ObjectType
        {
            UNKNOWN, LINE_OBJECT, BLOCK_OBJECT,
        }
        public ObjectType ObjType { get; protected set; } = 0;
        public GdtObject() { }
    }
}
