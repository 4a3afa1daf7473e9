/*
 * Describes the shape of an array of up to three dimensions and serialises it. A dimension counts
 * as used when it is nonzero, and the number of dimensions is set by the highest nonzero one.
 * Every path that changes the dimensions first checks, through IsValidArray, that the total
 * element count fits in a uint, and rejects the change if it does not. GetArrayCount multiplies
 * the dimensions together. SizeOf and Save give and write a fixed twelve-byte record of the three
 * dimensions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace CYTANOR
{
    public class ArrayType
    {
        /// <summary>
        /// Zero means the dimension is unused; all three start unused.
        /// </summary>
        private uint m_Dim0 = 0;
        private uint m_Dim1 = 0;
        private uint m_Dim2 = 0;
        /// <summary>
        /// Returns only the result code; the suggested limit is discarded.
        /// </summary>
        public uint IsValidArray(uint dim0, uint dim1, uint dim2)
        {
            uint nMaxValue;
            return IsValidArray(dim0, dim1, dim2, out nMaxValue);
        }
        /// <summary>
        /// Returns 0 when the element count fits in a uint, otherwise the dimension count (2 or 3).
        /// nMaxValue then holds the largest value the last dimension could take. For example, dims
        /// 65536 and 65537 multiply to 4295032832, which exceeds 4294967295, so the result is 2 and
        /// nMaxValue is 4294967295/65536 = 65535.
        /// </summary>
        public uint IsValidArray(uint dim0, uint dim1, uint dim2, out uint nMaxValue)
        {
            // 1, 2 or 3 index limit
            uint uResult = 0;
            ulong nDim;
            nMaxValue = 0;

            // A one-dimensional array always fits, so cases 0 and 1 return 0.
            switch (GetNumOfDim(dim0, dim1, dim2))
            {
                case 2:
                    // The product is computed in ulong so that it cannot wrap before the
                    // comparison.
                    nDim = (ulong)dim0 * (ulong)dim1;
                    if (nDim > uint.MaxValue)
                    {
                        nMaxValue = uint.MaxValue / dim0;
                        uResult = 2;
                    }
                    break;
                case 3:
                    nDim = (ulong)dim0 * (ulong)dim1 * (ulong)dim2;
                    if (nDim > uint.MaxValue)
                    {
                        nMaxValue = (uint)(uint.MaxValue / ((ulong)dim0 * dim1));
                        uResult = 3;
                    }
                    break;
            }
            return uResult;
        }
        public bool AssignDimensions(uint dim0, uint dim1, uint dim2)
        {
            if (IsValidArray(dim0, dim1, dim2) != 0)
            {
                return false;
            }

            m_Dim0 = dim0;
            m_Dim1 = dim1;
            m_Dim2 = dim2;
            return true;
        }
        public uint Dim0
        {
            get { return m_Dim0; }
            set
            {
                // A size of 1 is treated like 0, so an unused dimension is stored as 0.
                if (value < 2)
                {
                    value = 0;
                }

                // An overflowing value is dropped silently and the old value stays.
                if (IsValidArray(value, Dim1, Dim2) == 0)
                {
                    m_Dim0 = value;
                }
            }
        }
        public uint Dim1
        {
            get { return m_Dim1; }
            set
            {
                if (value < 2)
                {
                    value = 0;
                }

                if (IsValidArray(Dim0, value, Dim2) == 0)
                {
                    m_Dim1 = value;
                }
            }
        }
        public uint Dim2
        {
            get { return m_Dim2; }
            set
            {
                if (value < 2)
                {
                    value = 0;
                }

                if (IsValidArray(Dim0, Dim1, value) == 0)
                {
                    m_Dim2 = value;
                }
            }
        }
        public uint NumOfDim
        {
            get { return GetNumOfDim(m_Dim0, m_Dim1, m_Dim2); }
            // Only removes trailing dimensions: 1 clears Dim1 and Dim2, 2 clears Dim2, 3 changes
            // nothing, and any other value clears all three.
            set
            {
                switch (value)
                {
                    case 1:
                        m_Dim1 = 0;
                        m_Dim2 = 0;
                        break;
                    case 2:
                        m_Dim2 = 0;
                        break;
                    case 3:
                        break;
                    default:
                        m_Dim0 = 0;
                        m_Dim1 = 0;
                        m_Dim2 = 0;
                        break;
                }
            }
        }
        /// <summary>
        /// For example, dims 4 and 5 give "[4,5]"; with no dimensions the result is an empty
        /// string.
        /// </summary>
        public string InfoString
        {
            get
            {
                string strInfo;

                switch (NumOfDim)
                {
                    case 1:
                        strInfo = "[" + m_Dim0 + "]";
                        break;
                    case 2:
                        strInfo = "[" + m_Dim0 + "," + m_Dim1 + "]";
                        break;
                    case 3:
                        strInfo = "[" + m_Dim0 + "," + m_Dim1 + "," + m_Dim2 + "]";
                        break;
                    default:
                        strInfo = "";
                        break;
                }
                return strInfo;
            }
        }
        /// <summary>
        /// Gaps are ignored, so (0, 0, 7) counts as three dimensions.
        /// </summary>
        public uint GetNumOfDim(uint dim0, uint dim1, uint dim2)
        {
            if (dim2 > 0)
            {
                return 3;
            }

            if (dim1 > 0)
            {
                return 2;
            }

            if (dim0 > 0)
            {
                return 1;
            }

            return 0;
        }
        public uint GetArrayCount()
        {
            switch (NumOfDim)
            {
                case 1:
                    return m_Dim0;
                case 2:
                    // The uint products do not wrap, because the setters and AssignDimensions
                    // reject any dimensions whose product exceeds uint.MaxValue.
                    return m_Dim0 * m_Dim1;
                case 3:
                    return m_Dim0 * m_Dim1 * m_Dim2;
                default:
                    return 0;
            }
        }
        public uint SizeOf()
        {
            // Three uints of four bytes each, 12 bytes in all, which matches what Save writes.
            return (uint)(Marshal.SizeOf(m_Dim0) * 3);
        }
        /// <summary>
        /// Writes Dim0, Dim1 and Dim2 at curPos in platform byte order and advances curPos by 12.
        /// The caller must leave room in tagDataBytes.
        /// </summary>
        public void Save(ref int curPos, ref byte[] tagDataBytes)
        {
            byte[] data;
            data = BitConverter.GetBytes(Dim0);
            data.CopyTo(tagDataBytes, curPos);
            curPos += data.Length;
            data = BitConverter.GetBytes(Dim1);
            data.CopyTo(tagDataBytes, curPos);
            curPos += data.Length;
            data = BitConverter.GetBytes(Dim2);
            data.CopyTo(tagDataBytes, curPos);
            curPos += data.Length;
        }
    }
}
