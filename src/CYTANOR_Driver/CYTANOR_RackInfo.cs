/*
 * Carries a pair of prefix strings, one for configuration and one for I/O, as a simple mutable
 * holder.
 */
namespace CYTANOR
{
    public class RackInfo
    {
        #region Data Members (2) 

        private string m_strConfigPrefix;
        private string m_strIOPrefix;

        #endregion Data Members 

        #region Constructors (2) 

        /// <summary>
        /// Both prefixes start as null, so readers must handle a missing prefix until the
        /// two-argument constructor or a setter supplies one.
        /// </summary>
        public RackInfo()
        {
            m_strConfigPrefix = null;
            m_strIOPrefix = null;
        }

        public RackInfo(string configPre, string ioPre)
        {
            m_strConfigPrefix = configPre;
            m_strIOPrefix = ioPre;
        }

        #endregion Constructors 

        #region Properties (2) 

        public string ConfigPrefix
        {
            get { return m_strConfigPrefix; }
            set { m_strConfigPrefix = value; }
        }

        public string IOPrefix
        {
            get { return m_strIOPrefix; }
            set { m_strIOPrefix = value; }
        }
        #endregion Properties 
    }
}
