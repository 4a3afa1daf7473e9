/*
 * Shared constants: the name and comment length limits checked by DataTypeEntry.Name, header
 * sizes, version bounds, and type codes.
 */
namespace CYTANOR
{
    public class Define
    {
        public const int MaxNameLength = 40;
        public const int MaxDSNameLength = 32;
        public const int MaxCommentLength = 120;
        public const int SizeOfHeader = 152;
        public const int EXTFileHeaderSize = 8;
        public const ushort DefPLCVerMin = 13;
        public const ushort DefPLCVerMax = 16;
        /// <summary>
        /// Standard type codes run from 0 to 6, and STANDARD_COUNT equals the number of them.
        /// </summary>
        public const int INT = 0;
        public const int REAL = 1;
        public const int DINT = 2;
        public const int SINT = 3;
        public const int BOOL = 4;
        public const int STRING = 5;
        public const int LINT = 6;
        public const int STANDARD_COUNT = 7;
        public const string EXT_FILE_MODEL = "extfile@model";
        public const string DUMMY_NODE = "DummyNode";
        public const int MaxTagCount = 65536;
    }
}
