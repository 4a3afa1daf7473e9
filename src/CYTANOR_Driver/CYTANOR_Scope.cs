/*
 * Describes one scope as a numeric type plus a list of names that callers fill through Names,
 * which has no setter, and reports the serialized byte size of both.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace CYTANOR
{
    public class Scope
    {
        #region Data Members (2) 

        private ushort m_Type;
        private ArrayList m_Names;

        #endregion Data Members 

        #region Constructors (1) 

        public Scope()
        {
            m_Type = 0;
            m_Names = new ArrayList();
        }

        #endregion Constructors 

        #region Properties (2) 

        public ushort Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }
        
        public ArrayList Names
        {
            get { return m_Names; }
        }
        
        #endregion Properties 

        #region Methods (1) 

        public UInt32 SizeOf()
        {
            // Type and name count are two ushorts, four fixed bytes; every list entry is cast to
            // string and adds its written length.
            UInt32 iTotalSize = (UInt32)(Marshal.SizeOf(m_Type) + Marshal.SizeOf((ushort)m_Names.Count));
            for (int iNamesInx = 0; iNamesInx < m_Names.Count; iNamesInx++)
            {
                iTotalSize += (UInt32)DriverStorage.GetStringWriteLength(((string)m_Names[iNamesInx]).Length);
            }
            return iTotalSize;
        }

        #endregion Methods 
    }
}
