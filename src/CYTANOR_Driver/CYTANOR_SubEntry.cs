/*
 * Models one member of a structured data type: its name and optional comment, element type code
 * and a single array dimension. Text input is parsed by the Name setter and ParseDataTypeArray.
 * Save produces the binary form, and SizeOf computes its byte count from the same fields, so the
 * two must change together.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace CYTANOR
{
    public class SubEntry
    {
        #region Data Members (4) 

        private ushort m_DataType = 2;
        private string m_Name = "";
        private ushort m_Dim = 0;
        private string m_strComment = string.Empty;

        #endregion Data Members 

        #region Methods (9) 

        // Public Methods (9) 

        public ushort DataType
        {
            get { return m_DataType; }
            set { m_DataType = value; }
        }

        public string Name
        {
            set
            {
                // A '!' splits the text into name and comment: "Speed!motor rpm" gives name
                // "Speed" and comment "motor rpm". Each part is stored only if it is within its
                // length limit; otherwise the previous value stays and nothing reports it. Without
                // '!' the comment is left as it was.
                int iCommentIndex = value.IndexOf('!');
                if (iCommentIndex != -1)
                {
                    string strPart = value.Substring(0, iCommentIndex);
                    if (strPart.Length <= Define.MaxNameLength)
                        m_Name = strPart;

                    strPart = value.Substring(iCommentIndex + 1);
                    if (strPart.Length <= Define.MaxCommentLength)
                        m_strComment = strPart;
                }
                else
                {
                    if (value.Length <= Define.MaxNameLength)
                        m_Name = value;
                }
            }
            get { return m_Name; }
        }

        public string NameWithArray
        {
            get
            {
                string strFullName = Name;
                // A zero dimension means a scalar, so no brackets are added; dimension 8 turns
                // "Speed" into "Speed[8]".
                if (m_Dim > 0)
                {
                    strFullName = strFullName + "[" + m_Dim + "]";
                }

                return strFullName;
            }
        }

        public ushort ArrayDim
        {
            get { return m_Dim; }
            set { m_Dim = value; }
        }

        public string Comment
        {
            get { return m_strComment; }
        }

        public override string ToString()
        {
            return NameWithArray;
        }

        public Boolean ParseDataTypeArray(string strData, out string dataTypeOnly)
        {
            // Accepts a type text with at most one dimension: "DINT[10]" yields "DINT" and
            // dimension 10, while text without '[' clears the dimension.
            int ibracket = strData.IndexOf('[');
            if (ibracket == -1)
            {
                m_Dim = 0;
                dataTypeOnly = strData;
                return true;
            }
            dataTypeOnly = strData.Substring(0, ibracket);

            string strArrData = strData.Substring(ibracket + 1);
            // A comma means two or more dimensions, which members reject; on this and every later
            // false return dataTypeOnly is already set and the dimension is left unchanged.
            if ((ibracket = strArrData.IndexOf(',')) != -1)
            {
                //Not Support 2-Dimensions array for DataType
                return false;
            }

            if ((ibracket = strArrData.IndexOf(']')) == -1)
                return false;

            int arrayDim = Int32.Parse(strArrData.Substring(0, ibracket));
            // The bound keeps the value within ushort and excludes 0xFFFF itself, so 65534 is the
            // largest accepted dimension.
            if (arrayDim >= 0xFFFF || arrayDim < 0)
                return false;

            m_Dim = (ushort)arrayDim;

            return true;
        }

        public UInt32 SizeOf(Boolean bExpComment)
        {
            UInt32 iTotalSize = (UInt32)(Marshal.SizeOf(m_DataType) + Marshal.SizeOf(m_Dim) +
                            DriverStorage.GetStringWriteLength(Name.Length));

            // The comment is counted only when Save is told to write it, so both lengths stay
            // equal.
            if (bExpComment == true)
            {
                iTotalSize += (UInt32)DriverStorage.GetStringWriteLength(m_strComment.Length);
            }
            return iTotalSize;
        }

        public void Save(Boolean bExpComment, ref int curPos, ref byte[] tagDataBytes)
        {
            //Store the name
            DriverStorage.WriteString(m_Name, ref curPos, ref tagDataBytes);

            //Store the dataType
            byte[] bytemem;
            bytemem = BitConverter.GetBytes(DataType);
            bytemem.CopyTo(tagDataBytes, curPos);
            curPos += bytemem.Length;

            //Store dim
            bytemem = BitConverter.GetBytes(m_Dim);
            bytemem.CopyTo(tagDataBytes, curPos);
            curPos += bytemem.Length;

            if (bExpComment)
            {
                DriverStorage.WriteString(m_strComment, ref curPos, ref tagDataBytes);
            }
        }
        #endregion Methods 
    }
}
