/*
 * Plain record for one predefined data type: a version range, attribute and conversion values, a
 * name and a member list, all public fields that start at zero or null.
 */
using System.Collections;

namespace CYTANOR
{
    public class PredefinedDataType
    {
        /// <summary>
        /// associated predefined datatype information
        /// </summary>
        public ushort versionMin;
        public ushort versionMax;
        public uint attribute;
        public uint conversionIndex;

        public ArrayList memberList;

        public string name;

        public PredefinedDataType()
        {
            versionMin = 0;
            versionMax = 0;
            attribute = 0;
            conversionIndex = 0;

            memberList = null;

            name = null;
        }
    }
}
