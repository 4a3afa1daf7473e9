/*
 * Models a named data type that holds a list of sub-entries, and writes it into a byte buffer.
 * Save writes the name, leaf count, sub-entry count, conversion index and attribute, then an
 * optional comment, then each sub-entry. SizeOf adds up the same pieces so that callers can size
 * the buffer first. Both methods decide in the same way whether comments are included: they are
 * included when this entry or any sub-entry has one.
 */
using System;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;

namespace CYTANOR
{
    public class DataTypeEntry
    {
        private string m_Name = "";
        private ushort m_LeafCount = 0;
        /// <summary>
        /// Elements are cast to SubEntry when enumerated, so any other element type throws during
        /// the foreach.
        /// </summary>
        private ArrayList m_SubItemsArray = new ArrayList();
        private ushort m_usConvertTblIndex = 0;
        private ushort m_usAttribute = 0;
        private string m_strComment = string.Empty;
        public string Name
        {
            get { return m_Name; }
            set
            {
                // Text after the first '!' becomes the comment. Each part is kept only if it is
                // within its length limit, otherwise the old value stays. Input without '!' leaves
                // the comment unchanged.
                int pos = value.IndexOf('!');
                if (pos != -1)
                {
                    string sub_str = value.Substring(0, pos);
                    if (sub_str.Length <= Define.MaxNameLength)
                        m_Name = sub_str;
                    sub_str = value.Substring(pos + 1);
                    if (sub_str.Length <= Define.MaxCommentLength)
                        m_strComment = sub_str;
                }
                else
                {
                    if (value.Length <= Define.MaxNameLength)
                        m_Name = value;
                }
            }
        }
        public ushort LeafCount
        {
            get { return m_LeafCount; }
            set { m_LeafCount = value; }
        }
        public ushort Attribute
        {
            get { return m_usAttribute; }
            set { m_usAttribute = value; }
        }
        public ushort ConvertTblIndex
        {
            get { return m_usConvertTblIndex; }
            set { m_usConvertTblIndex = value; }
        }
        public ArrayList SubItems
        {
            get { return m_SubItemsArray; }
            set { m_SubItemsArray = value; }
        }
        public string Comment
        { get { return m_strComment; } }
        /// <summary>
        /// Returns the data type of the first sub-entry whose name matches exactly. dataTypeIndex
        /// is left untouched when there is no match.
        /// </summary>
        public bool GetSubItem(string name, ref ushort dataTypeIndex)
        {
            foreach (SubEntry sub in m_SubItemsArray)
            {
                if (sub.Name == name)
                {
                    dataTypeIndex = sub.DataType;
                    return true;
                }
            }

            return false;
        }
        public override string ToString()
        {
            return Name;
        }
        public uint SizeOf()
        {
            // Name bytes plus four ushort fields of 2 bytes each; the sub-entry count is counted
            // as a ushort, as Save writes it.
            uint uSize = (uint)(DriverStorage.GetStringWriteLength(Name.Length) + Marshal.SizeOf(LeafCount)
                            + Marshal.SizeOf((ushort)SubItems.Count) + Marshal.SizeOf(m_usConvertTblIndex) + Marshal.SizeOf(Attribute));

            bool bHaveSubComment = (m_strComment != string.Empty);
            if (!bHaveSubComment)
            {
                foreach (SubEntry sub in m_SubItemsArray)
                {
                    if (sub.Comment != string.Empty)
                    {
                        bHaveSubComment = true;
                        break;
                    }
                }
            }

            foreach (SubEntry sub in m_SubItemsArray)
            {
                // Each sub-entry's size depends on the shared comment flag, so the flag must be
                // settled before this loop.
                uSize += sub.SizeOf(bHaveSubComment);
            }

            if (bHaveSubComment)
            {
                uSize += (uint)DriverStorage.GetStringWriteLength(Comment.Length);
            }
            return uSize;
        }
        /// <summary>
        /// Must write exactly SizeOf() bytes; any change to the field order or to a condition has
        /// to be repeated in SizeOf.
        /// </summary>
        public void Save(ref int curPos, ref byte[] tagDataBytes)
        {
            DriverStorage.WriteString(m_Name, ref curPos, ref tagDataBytes);

            byte[] data;

            data = BitConverter.GetBytes(m_LeafCount);
            data.CopyTo(tagDataBytes, curPos);
            curPos += data.Length;

            data = BitConverter.GetBytes((ushort)SubItems.Count);
            data.CopyTo(tagDataBytes, curPos);
            curPos += data.Length;

            data = BitConverter.GetBytes(m_usConvertTblIndex);
            data.CopyTo(tagDataBytes, curPos);
            curPos += data.Length;

            bool bHaveSubComment = (m_strComment != string.Empty);
            if (!bHaveSubComment)
            {
                foreach (SubEntry sub in m_SubItemsArray)
                {
                    if (sub.Comment != string.Empty)
                    {
                        bHaveSubComment = true;
                        break;
                    }
                }
            }

            if (bHaveSubComment)
            {
                // The high bit marks that comments follow. It stays set on the object after Save,
                // and this class never clears it.
                m_usAttribute |= 0x8000;
            }

            data = BitConverter.GetBytes(m_usAttribute);
            data.CopyTo(tagDataBytes, curPos);
            curPos += data.Length;

            if (bHaveSubComment)
            {
                // The entry's own comment is written even when it is empty, as long as some
                // sub-entry has a comment, so that the layout stays uniform.
                DriverStorage.WriteString(m_strComment, ref curPos, ref tagDataBytes);
            }

            foreach (SubEntry sub in SubItems)
            {
                sub.Save(bHaveSubComment, ref curPos, ref tagDataBytes);
            }
        }
    }
}
