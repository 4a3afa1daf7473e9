/*
 * Represents one tag: name, element type code, scope index, up to three array dimensions kept in
 * an ArrayType, an alias flag and an optional list of comment strings. Type texts are parsed by
 * ParseDataTypeArray and names with bracketed indices by ParseLegacyName. Save writes the binary
 * record and SizeOf totals the same fields, so the two must change together.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;

namespace CYTANOR
{
    public class TagEntry
    {
        private ushort m_DataType = 2;
        private ushort m_ScopeIndex = 0;
        private string m_Name = "";
        private ArrayType m_ArrayData = new ArrayType();
        //Tag alias or not
        private Boolean m_IsAlias = false;
        //Array comment
        ArrayList m_ArrayComment = null;

        public ushort DataType
        {
            get { return m_DataType; }
            set { m_DataType = value; }
        }

        public ushort ScopeIndex
        {
            get { return m_ScopeIndex; }
            set { m_ScopeIndex = value; }
        }

        public string Name
        {
            set
            {
                // Null is accepted, but a name over the limit is ignored silently and the old name
                // stays.
                if (value == null || value.Length <= Define.MaxNameLength)
                    m_Name = value;
            }
            get { return m_Name; }
        }

        public string NameWithArray
        {
            get { return m_Name + ArrayData.InfoString; }
        }

        public ArrayType ArrayData
        {
            get { return m_ArrayData; }
            set { m_ArrayData = value; }
        }

        public Boolean IsAlias
        {
            get { return m_IsAlias; }
            set { m_IsAlias = value; }
        }

        public ArrayList Comment
        {
            get { return m_ArrayComment; }
            set { m_ArrayComment = value; }
        }

        public override string ToString()
        {
            return NameWithArray;
        }

        public Boolean ParseDataTypeArray(string strData, out string dataType)
        {
            // Handles type texts with up to three comma-separated dimensions: "DINT[4,5,6]" yields
            // "DINT" with dimensions 4, 5 and 6, while text without '[' sets zero dimensions.
            int ibracket = strData.IndexOf('[');
            if (ibracket == -1)
            {
                ArrayData.NumOfDim = 0;
                dataType = strData;
                return true;
            }
            dataType = strData.Substring(0, ibracket);
            string strArrData = strData.Substring(ibracket + 1);
            // Only dimensions that appear are assigned here. A missing ']' returns false after
            // dataType and any earlier dimensions were set, and non-numeric text makes
            // UInt32.Parse throw.
            if ((ibracket = strArrData.IndexOf(',')) == -1)
            {
                if ((ibracket = strArrData.IndexOf(']')) == -1)
                    return false;
                ArrayData.Dim0 = UInt32.Parse(strArrData.Substring(0, ibracket));
            }
            else
            {
                ArrayData.Dim0 = UInt32.Parse(strArrData.Substring(0, ibracket));
                strArrData = strArrData.Substring(ibracket + 1);
                if ((ibracket = strArrData.IndexOf(',')) == -1)
                {
                    if ((ibracket = strArrData.IndexOf(']')) == -1)
                        return false;
                    ArrayData.Dim1 = UInt32.Parse(strArrData.Substring(0, ibracket));
                }
                else
                {
                    ArrayData.Dim1 = UInt32.Parse(strArrData.Substring(0, ibracket));
                    strArrData = strArrData.Substring(ibracket + 1);
                    if ((ibracket = strArrData.IndexOf(']')) == -1)
                        return false;
                    ArrayData.Dim2 = UInt32.Parse(strArrData.Substring(0, ibracket));
                }
            }
            return true;
        }

        public Boolean ParseLegacyName()
        {
            // Converts a name with index brackets into a bare name plus dimensions, each being the
            // bracketed value plus one. For "Tag[3][7]" the name becomes "Tag"; the rest "3][7]"
            // still holds '[', so Dim0 = 3 + 1 = 4, and the remainder "7]" gives Dim1 = 7 + 1 = 8.
            int ibracket = m_Name.IndexOf('[');
            if (ibracket == -1)
            {
                return true;
            }

            string strInputString = m_Name;
            // The name is cut before the indices are checked, so a false return still leaves the
            // shortened name.
            m_Name = m_Name.Substring(0, ibracket);

            strInputString = strInputString.Substring(ibracket + 1);
            if ((ibracket = strInputString.IndexOf('[')) == -1)
            {
                if ((ibracket = strInputString.IndexOf(']')) == -1)
                    return false;
                ArrayData.Dim0 = UInt32.Parse(strInputString.Substring(0, ibracket)) + 1;
            }
            else
            {
                // The value ends at the first ']', while ibracket points at the next '[', where
                // the remainder starts.
                ArrayData.Dim0 = UInt32.Parse (strInputString.Substring(0, strInputString.IndexOf(']'))) + 1;
                strInputString = strInputString.Substring(ibracket + 1);
                if ((ibracket = strInputString.IndexOf('[')) == -1)
                {
                    if ((ibracket = strInputString.IndexOf(']')) == -1)
                        return false;
                    ArrayData.Dim1 = UInt32.Parse(strInputString.Substring(0, ibracket)) + 1;
                }
                else
                {
                    ArrayData.Dim1 = UInt32.Parse(strInputString.Substring(0, strInputString.IndexOf(']'))) + 1;
                    strInputString = strInputString.Substring(ibracket + 1);
                    if ((ibracket = strInputString.IndexOf(']')) == -1)
                        return false;
                    ArrayData.Dim2 = UInt32.Parse(strInputString.Substring(0, ibracket)) + 1;
                }
            }
            return true;
        }

        public UInt32 SizeOf()
        {
            // The fixed part is two bytes each for type and scope index, plus the name's written
            // length and ArrayData's own size.
            UInt32 iTotalSize = (UInt32)(Marshal.SizeOf(m_DataType) +
                            DriverStorage.GetStringWriteLength(Name.Length) +
                            ArrayData.SizeOf() + Marshal.SizeOf(m_ScopeIndex));

            //Array comment
            if (m_ArrayComment != null && m_ArrayComment.Count > 0)
            {
                // The four-byte count is added only when comments exist, matching the uint count
                // and the flag that Save writes in that case.
                iTotalSize += (uint)Marshal.SizeOf(m_ArrayComment.Count);
                foreach (string comment in m_ArrayComment)
                {
                    iTotalSize += (UInt32)DriverStorage.GetStringWriteLength(comment.Length);
                }
            }
            return iTotalSize;
        }

        public void Save(ref int curPos, ref byte[] tagDataBytes)
        {
            //Store the name
            DriverStorage.WriteString(Name, ref curPos, ref tagDataBytes);

            //Store the array data
            ArrayData.Save(ref curPos, ref tagDataBytes);

            //Store the dataType
            byte[] bytemem;
            bytemem = BitConverter.GetBytes(m_DataType);
            bytemem.CopyTo(tagDataBytes, curPos);
            curPos += bytemem.Length;

            //Store the scope index and alias flag together
            ushort scopeIndx = m_ScopeIndex;
            //Add alias flag in high bit
            if (m_IsAlias)
                scopeIndx |= 0x8000;

            //Add array comment flag in second high bit
            if (m_ArrayComment != null && m_ArrayComment.Count > 0)
                scopeIndx |= 0x4000;

            bytemem = BitConverter.GetBytes(scopeIndx);
            bytemem.CopyTo(tagDataBytes, curPos);
            curPos += bytemem.Length;

            //Store the array comment count and its content
            if (m_ArrayComment != null && m_ArrayComment.Count > 0)
            {
                // The stored count is half the list length, so 6 entries store 3, while every
                // entry is then written as a string.
                uint totalCommentCount = (uint)m_ArrayComment.Count / 2;
                bytemem = BitConverter.GetBytes(totalCommentCount);
                bytemem.CopyTo(tagDataBytes, curPos);
                curPos += bytemem.Length;

                foreach(string comment in m_ArrayComment)
                {
                    DriverStorage.WriteString(comment, ref curPos, ref tagDataBytes);
                }
            }
        }
    }
}
