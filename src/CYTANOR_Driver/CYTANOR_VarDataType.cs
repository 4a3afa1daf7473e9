/*
 * Holds one data type definition: its name, a size offset, three option flags for rack, byte and
 * RIO handling, and a list of sub entries. Everything except the list contents is fixed by the
 * constructor, because the properties have no setters.
 */
using System.Collections;

namespace CYTANOR
{
    /// <summary>
    /// Holds all data relevant to a RSLogix Datatype
    /// </summary>
    public class VarDataType
    {
        #region Data Members (6) 

        private int m_iSizeOffset;
        private bool m_bIsRackOpt;
        private bool m_bIsByte;
        private bool m_bIsRIO;
        private string m_strName;
        private ArrayList m_subEntries;

        #endregion Data Members 

        #region Constructors (1) 

        public VarDataType(string name, int sizeOffset, bool rackOpt, bool byteOpt, bool rioOpt)
        {
            m_strName = name;
            m_iSizeOffset = sizeOffset;
            m_bIsRackOpt = rackOpt;
            m_bIsByte = byteOpt;
            m_bIsRIO = rioOpt;
            m_subEntries = new ArrayList();
        }

        #endregion Constructors 

        #region Properties (5) 

        public int iSizeOffset
        {
            get { return m_iSizeOffset; }
        }

        public bool IsRackOpt
        {
            get { return m_bIsRackOpt; }
        }

        public bool IsRIOOpt
        {
            get { return m_bIsRIO; }
        }

        public bool IsByteOpt
        {
            get { return m_bIsByte; }
        }

        /// <summary>
        /// The same list instance is returned, so callers add or remove members directly; it is
        /// untyped and accepts any object.
        /// </summary>
        public ArrayList SubEntries
        {
            get { return m_subEntries; }
        }
        #endregion Properties 
    }
}
