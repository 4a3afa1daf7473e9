/*
 * Holds one driver's data types, tags and program scopes in memory and writes them to a binary
 * file. Static tables describe predefined data types per PLC version, module data types, and
 * module definitions keyed by catalog number. The constructor fills these from three text streams,
 * so every instance shares them and each new construction replaces them. Adding a type adds its
 * member types first, recursively. Types are referenced everywhere by list position, so deleting
 * one renumbers tags, members and the name map. Save sizes a buffer with CalculateByteLength, then
 * writes a header, the data types, the tags and the scopes in that order.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Globalization;

namespace CYTANOR
{
    /// <summary>
    /// The constructor places the base types in the first m_BaseDataTypes.Length positions of the
    /// data type list, and DeleteDataType refuses to remove anything there.
    /// </summary>
    public class DriverStorage
    {
        /// <summary>
        /// Predefined types whose version range covers the version last passed to
        /// BuildPredefinedDT, mapping each name to its member name/type pairs. It is built lazily
        /// on first need and is not rebuilt when PLCVersion changes.
        /// </summary>
        private static Hashtable m_PredefinedDT;  //Hashtable<String, ArrayList>
        /// <summary>
        /// Every predefined type read from the predefined stream, across all version ranges; the
        /// same name may appear more than once with different ranges.
        /// </summary>
        private static ArrayList m_PredefinedDTAll;  //ArrayList (PredefinedDataType)
        /// <summary>
        /// Module data types by name; each value holds only the member name/type pairs, without the
        /// type name itself.
        /// </summary>
        private static Hashtable m_ModuleDT;
        /// <summary>
        /// Module definitions keyed by catalog number, or by catalog number, '!' and revision for
        /// revision-specific entries. Several keys can share one Module object.
        /// </summary>
        private static Hashtable m_ModuleDefine;
        /// <summary>
        /// Catalog numbers from the IGNORE section, used as a set with null values; AddModuleDefine
        /// reports IGNORE for them.
        /// </summary>
        private static Hashtable m_ModuleIgnore;
        /// <summary>
        /// Their order fixes data type indices 0 to 6 in every instance. Code compares indices with
        /// PREDEFINED_DT values and with this array's length, so reordering changes what those
        /// comparisons mean.
        /// </summary>
        private static string[] m_BaseDataTypes = new string[] { "INT", "REAL", "DINT", "SINT", "BOOL", "STRING", "LINT" };
        /// <summary>
        /// Save stores this in the low byte of the version word, with the PLC version above it;
        /// GetInitTagDataBytes writes it alone.
        /// </summary>
        private static uint m_CurrentVersion = 3;

        #region Member Variables

        private string m_Name;		// controller name
        private string m_TimeStamp;	//time and date when storage is saved.
        private uint m_RefCount;		// number of import from other driver
        /// <summary>
        /// Indexed by data type id: tags and sub entries store positions in this list, so new types
        /// are appended and a deletion renumbers every later reference.
        /// </summary>
        private ArrayList m_DataTypeList;
        /// <summary>
        /// Name to index, with the values boxed as ushort, so reads need a (ushort) unboxing cast;
        /// unboxing straight to int would throw InvalidCastException. Keys compare
        /// case-sensitively.
        /// </summary>
        private Hashtable m_DataTypeNameToIndex;
        /// <summary>
        /// Keyed by the scope index as four hex digits, then '!' and the tag name (0002!Speed),
        /// compared case-insensitively through UpperCompare.
        /// </summary>
        private DriverTagList m_TagList;
        private Hashtable m_RackList;
        /// <summary>
        /// Scope objects. A program scope's index is its 1-based position across their Names; 0
        /// means the controller scope.
        /// </summary>
        private ArrayList m_ScopeList;
        /// <summary>
        /// Limits the total leaf count, not the number of tag entries; see CheckTagCount.
        /// </summary>
        private uint m_MaxTagCount;
        /// <summary>
        /// Loading copies these into any predefined entry whose VersionMin or VersionMax is zero,
        /// and DetectPreDefinedVersionChange treats an entry with exactly this range as unchanged.
        /// </summary>
        private ushort m_DefVersionMin; //current predefined datatype version range for this driver storage class
        private ushort m_DefVersionMax; //current predefined datatype version range for this driver storage class
        /// <summary>
        /// Zero until a caller sets it. It chooses the version range BuildPredefinedDT filters on
        /// and decides whether LINT is accepted (16 or above).
        /// </summary>
        private ushort m_PLCVersion;

        #endregion Member Variables

        #region Properties

        public string Name
        {
            get
            {
                return m_Name;
            }
            // Keeps at most Define.MaxDSNameLength characters, the fixed slot count WriteName
            // writes, so a longer name is cut rather than rejected.
            set
            {
                m_Name = value;
                if (value.Length > Define.MaxDSNameLength)
                {
                    //Name length should not long than 32 characters
                    m_Name = m_Name.Substring(0, Define.MaxDSNameLength);
                }
            }
        }

        public string TimeStamp
        {
            get
            {
                return m_TimeStamp;
            }

            // A value over 32 characters is ignored and the previous stamp kept, matching the
            // 32-character slot WriteTimeStamp writes.
            set
            {
                if (value.Length > 0x20)
                {
                    return;
                }
                m_TimeStamp = value;
            }
        }

        /// <summary>
        /// The number of fixed base types, which does not depend on the list contents.
        /// </summary>
        public uint BaseTypeCount
        {
            get
            {
                return (uint)m_BaseDataTypes.Length;
            }
        }

        public uint DataTypeCount
        {
            get
            {
                return (uint)m_DataTypeList.Count;
            }
        }

        /// <summary>
        /// Counts tag entries; leaf totals come from GetTagCount.
        /// </summary>
        public uint TagCount
        {
            get
            {
                return (uint)m_TagList.Count;
            }
        }

        public uint ScopeCount
        {
            get
            {
                return (uint)m_ScopeList.Count;
            }
        }

        /// <summary>
        /// Save writes this into the file header; no method of this class changes it.
        /// </summary>
        public uint RefCount
        {
            get
            {
                return m_RefCount;
            }
            set
            {
                m_RefCount = value;
            }
        }
        public Hashtable RackList
        {
            get
            {
                return m_RackList;
            }
        }

        /// <summary>
        /// Get/Set the PLC version.
        /// </summary>
        public ushort PLCVersion
        {
            get
            {
                return m_PLCVersion;
            }
            set
            {
                m_PLCVersion = value;
            }
        }

        public uint MaxTagCount
        {
            get
            {
                return m_MaxTagCount;
            }
        }
        public ArrayList ScopeList
        {
            get
            {
                return m_ScopeList;
            }
        }

        #endregion Properties

        #region Static Methods

        /// <summary>
        /// Write a null terminated string in the format ETIP likes it.
        /// Null terminated strings are padded to 32 bit boundaries in which the first
        /// reserved element is the string size.
        /// </summary>
        /// <param name="strData">The string to write</param>
        /// <param name="curPos">The initial position in the array to write the string</param>
        /// <param name="tagDataBytes">The array to write the string into</param>
        public static void WriteString(string strData, ref int curPos, ref Byte[] tagDataBytes)
        {
            // The byte cast keeps only the low eight bits of the length, and each character below
            // likewise keeps only its low byte.
            int write_len = strData.Length;
            tagDataBytes[curPos++] = (Byte)write_len;
            // The padded size minus the count byte already written: for "ABCD",
            // GetStringWriteLength(4) is 8, so 7 bytes follow: A, B, C, D and three zeros.
            write_len = GetStringWriteLength(write_len) - 1;

            // Once past the text the loop writes zero padding, so the caller's buffer must have
            // room for the full padded length.
            for (int cur = 0; cur < write_len; ++cur)
            {
                if (cur < strData.Length)
                {
                    tagDataBytes[curPos++] = (Byte)strData[cur];
                }
                else
                {
                    tagDataBytes[curPos++] = (Byte)0;
                }
            }
        }

        /// <summary>
        /// Read a null terminated string in the format ETIP likes it.
        /// Null terminated strings are padded to 32 bit boundaries in which the first
        /// reserved element is the string size.
        /// </summary>
        /// <param name="strData">The string to write</param>
        /// <param name="curPos">The initial position in the array to read the string</param>
        /// <param name="tagDataBytes">The array to read the string from</param>
        public static void ReadString(out string strData, ref int curPos, ref Byte[] tagDataBytes)
        {
            strData = "";
            int i = curPos;
            // The first byte is the character count, as WriteString stores it.
            Byte cnt = tagDataBytes[i++];

            for (int j = 0; j < cnt; ++j)
            {
                // Each byte becomes one char, the reverse of the byte cast in WriteString.
                strData += (char)tagDataBytes[i++];
            }
            // Advances by the padded size rather than cnt + 1, so the next field starts on the
            // same boundary WriteString used.
            curPos = curPos + GetStringWriteLength(cnt);
        }

        /// <summary>
        /// Get the length of a null terminated string in the format ETIP likes it.
        /// Null terminated strings are padded to 32 bit boundaries in which the first
        /// reserved element is the string size.
        /// </summary>
        /// <param name="length">Length of the string to write</param>
        /// <return>
        ///		Length of a string in the format that ETIP likes it.
        ///		32bit boundary + 1 reserved size element
        /// </return>
        public static int GetStringWriteLength(int length)
        {
            // Adds one for the count byte, then rounds up to a multiple of four. 3 becomes 4 with
            // no padding; 4 becomes 5 and is padded to 8; 0 becomes 1 and is padded to 4.
            ++length;
            Byte pad = (byte)(length % 4);

            if (pad != 0)
            {
                length += (byte)(4 - pad);
            }
            return length;
        }

        /// <summary>
        /// Remove the array information from an array data type or an array tag.
        /// </summary>
        /// <param name="name">The string to remove array infomation, in the form of
        /// DataType[10] or Tag[0,1,2]</param>
        /// <return>
        /// 	The name with the array info removed
        /// </return>
        public static string RemoveArrayData(string name)
        {
            // Drops the text from the first '[' on: DINT[10] gives DINT, and Tag[0,1,2] gives Tag.
            int pos = name.IndexOf('[');

            // The test is pos > 0 rather than >= 0, so a name that begins with '[' is returned
            // whole.
            if (pos > 0)
                name = name.Substring(0, pos);
            return name;
        }
        #endregion Static Methods

        /// <summary>
        /// Constructor, load default driver data.
        /// </summary>
        public DriverStorage(Stream preDefine, Stream moduleDefine, Stream moduleDT)
        {
            // The collections exist before any loader runs, so the loaders and AddDataType can use
            // them.
            m_DataTypeList = new ArrayList();
            m_DataTypeNameToIndex = new Hashtable();
            m_RackList = new Hashtable();
            m_ScopeList = new ArrayList();

            m_TagList = new DriverTagList(new UpperCompare());  //for case insensitive comparison

            m_MaxTagCount = Define.MaxTagCount;                

            //Load data in old version, previous verson is 13, should be ok
            m_DefVersionMin = Define.DefPLCVerMin;   //for Drive, it is 11
            // Both defaults must be set before LoadPreDefinedDataTypes, which copies them into
            // entries that give no version range.
            m_DefVersionMax = Define.DefPLCVerMax;

            // These loaders replace static tables, so every existing instance sees the tables from
            // the latest construction.
            LoadPreDefinedDataTypes(preDefine);
            LoadModuleDataTypes(moduleDT);
            LoadModuleDefine(moduleDefine);
            
            m_PLCVersion = 0; // this is not known when the driver is constucted(ccw 8.x and future)

            // The base types are added last and in array order, taking indices 0 onward, the
            // positions the PREDEFINED_DT comparisons and DeleteDataType's lower bound work
            // against.
            for (int i = 0; i < m_BaseDataTypes.Length; i++)
            {
                DataTypeEntry dt = new DataTypeEntry();
                dt.Name = m_BaseDataTypes[i];
                AddDataType(dt, true);
            }
        }

        #region File IO
        /// <summary>
        /// Builds an empty file header of Define.SizeOfHeader bytes: its own length, the format
        /// version with no PLC version above it, and a zero reference count. The remaining bytes
        /// stay zero.
        /// </summary>
        public static byte[] GetInitTagDataBytes()
        {
            Byte[] tagDataBytes = new byte[Define.SizeOfHeader];

            Byte[] val;
            uint curPos = 0;

            // tagDataBytes.Length is an int, so this writes four bytes in machine byte order.
            val = BitConverter.GetBytes(tagDataBytes.Length);
            val.CopyTo(tagDataBytes, (int)curPos);
            curPos += (uint)val.Length;

            val = BitConverter.GetBytes(m_CurrentVersion);
            val.CopyTo(tagDataBytes, (int)curPos);
            curPos += (uint)val.Length;

            uint reference_counter = 0;
            val = BitConverter.GetBytes(reference_counter);
            val.CopyTo(tagDataBytes, (int)curPos);
            curPos += (uint)val.Length;

            return tagDataBytes;
        }

        /// <summary>
        /// Keeps the entries of m_PredefinedDTAll whose inclusive range covers usVersion. When one
        /// name has overlapping ranges, the entry read first wins. With ranges 11..15 and 16..20
        /// for one name, version 16 picks the second.
        /// </summary>
        public static void BuildPredefinedDT(ushort usVersion)
        {
            if (m_PredefinedDT != null)
            {
                if (m_PredefinedDT.Count != 0)
                {
                    m_PredefinedDT.Clear();
                }
            }
            m_PredefinedDT = new Hashtable(40);
            for (int i = 0; i < m_PredefinedDTAll.Count; i++)
            {
                PredefinedDataType dt = m_PredefinedDTAll[i] as PredefinedDataType;
                if (dt.versionMin <= usVersion && dt.versionMax >= usVersion)
                {
                    if (m_PredefinedDT.Contains(dt.name) == false)
                    {
                        m_PredefinedDT.Add(dt.name, dt.memberList);
                    }
                }
            }
        }

        public ushort GetScopeNumber()
        {
            ushort sc_num = 1;//one for Columns in the Controller Scope list

            // Each program name adds one column: scopes holding 3 and 2 names give 6.
            foreach (Scope sc in m_ScopeList)
            {
                sc_num += (ushort)sc.Names.Count;
            }
            return sc_num;
        }

        /// <summary>
        /// A linear count of tags whose ScopeIndex matches; 0 is the controller scope.
        /// </summary>
        public int GetScopeTagCount(ushort scopeIndex)
        {
            int nTagCount = 0;

            for (int i = 0; i < m_TagList.Count; i++)
            {
                if (((TagEntry)m_TagList.GetByArrayIndex(i)).ScopeIndex == scopeIndex)
                {
                    nTagCount++;
                }
            }
            return nTagCount;
        }

        /// <summary>
        /// Return true, if the tag count is less than the maximum tag count.
        /// </summary>
        /// <returns></returns>
        public bool CheckTagCount()
        {
            // Totals leaves, so one tag of a structure with ten leaves counts as ten. A total
            // equal to the maximum still passes.
            uint nTotalLeafCount = GetTagCount();

            if (nTotalLeafCount > m_MaxTagCount)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Save the contents of the Driver Storage into the passed in file.
        /// </summary>
        /// <param name="strFileName">Full Path to where to save file</param>
        /// <returns>
        ///		true, if saved successfully, 
        ///		false, otherwise
        /// </returns>
        public bool Save(string strFileName)
        {
            // The size is computed first and must match what the writes below produce: CopyTo
            // throws if a write runs past the end, and the final padding bytes stay zero.
            uint nSize = CalculateByteLength();
            Byte[] tagDataBytes = new Byte[nSize];
            Byte[] val;
            int curPos = 0;

            val = BitConverter.GetBytes(nSize);
            val.CopyTo(tagDataBytes, curPos);
            curPos += val.Length;

            // Puts the PLC version in the bits above the low byte: PLC version 20 and format 3
            // give 0x1403, which is 5123.
            uint nVersions = ((uint)m_PLCVersion << 8) | m_CurrentVersion;

            val = BitConverter.GetBytes(nVersions);
            val.CopyTo(tagDataBytes, curPos);
            curPos += val.Length;

            val = BitConverter.GetBytes(m_RefCount);
            val.CopyTo(tagDataBytes, curPos);
            curPos += val.Length;

            WriteName(ref curPos, ref tagDataBytes);

            // Save stamps the object itself, so TimeStamp holds the time of the last attempt even
            // when the file write fails.
            DateTime tm = DateTime.Now;
            // The "u" pattern yields 20 characters, within the 32 the setter accepts.
            TimeStamp = tm.ToString("u", DateTimeFormatInfo.InvariantInfo);

            WriteTimeStamp(ref curPos, ref tagDataBytes);

            // The counts come before the records so a reader knows how many of each follow, in
            // this same order.
            val = BitConverter.GetBytes(DataTypeCount);
            val.CopyTo(tagDataBytes, curPos);
            curPos += val.Length;

            val = BitConverter.GetBytes(TagCount);
            val.CopyTo(tagDataBytes, curPos);
            curPos += val.Length;

            val = BitConverter.GetBytes(ScopeCount);
            val.CopyTo(tagDataBytes, curPos);
            curPos += val.Length;

            // Records are written in list order, the index order that tags and members refer to.
            foreach (DataTypeEntry dt in m_DataTypeList)
            {
                dt.Save(ref curPos, ref tagDataBytes);
            }
            int i;

            for (i = 0; i < TagCount; i++)
            {
                ((TagEntry)m_TagList.GetByArrayIndex(i)).Save(ref curPos, ref tagDataBytes);
            }
            // Each scope writes its type, a ushort name count, and the names in WriteString
            // format.
            foreach (Scope sc in m_ScopeList)
            {
                val = BitConverter.GetBytes(sc.Type);
                val.CopyTo(tagDataBytes, curPos);
                curPos += val.Length;

                val = BitConverter.GetBytes((ushort)sc.Names.Count);
                val.CopyTo(tagDataBytes, curPos);
                curPos += val.Length;

                for (i = 0; i < sc.Names.Count; ++i)
                {
                    WriteString(sc.Names[i] as string, ref curPos, ref tagDataBytes);
                }
            }

            // Only the file write is guarded. A failure while filling the buffer propagates as an
            // exception rather than returning false.
            try
            {

                // FileMode.Create truncates an existing file.
                using (BinaryWriter writer =
                new BinaryWriter(File.Open(strFileName, FileMode.Create)))
                {
                    writer.Write(tagDataBytes);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
        #endregion File IO

        #region Data Type Managment
        /// <summary>
        /// Expects the type name followed by member name/type pairs, such as MyDT, a, DINT, b,
        /// BOOL[32]: five items, two members. A failure is recorded in invalidDataTypes under the
        /// type name and returned. On success the type is appended, or replaces in place an
        /// existing type of that name.
        /// </summary>
        public DATATYPE_ERR AddDataType(ArrayList dtMembersList, Hashtable invalidDataTypes)
        {
            DataTypeEntry dt = new DataTypeEntry();
            dt.Name = dtMembersList[0].ToString();

            if (IsValidDataTypeName(dt.Name) == false)
            {
                // These Add calls expect the name not to be recorded yet; Hashtable.Add throws
                // ArgumentException on a duplicate key.
                invalidDataTypes.Add(dt.Name, DATATYPE_ERR.ERR_NAME);
                return DATATYPE_ERR.ERR_NAME;
            }

            // An even count means some member name lacks its type, so the list is rejected.
            if (((dtMembersList.Count % 2) != 1))
            {
                invalidDataTypes.Add(dt.Name, DATATYPE_ERR.ERR_NUM_SUB_ITEM);
                return DATATYPE_ERR.ERR_NUM_SUB_ITEM;
            }

            // For the example above, (5 - 1) / 2 gives 2 members.
            int nsubItems = (dtMembersList.Count - 1) / 2;
            dt.SubItems = new ArrayList(nsubItems);
            int i;

            for (i = 0; i < nsubItems; i++)
            {
                SubEntry sub = new SubEntry();

                sub.Name = dtMembersList[i * 2 + 1].ToString();
                if (IsValidDataTypeName(sub.Name) == false)
                {
                    invalidDataTypes.Add(dt.Name, DATATYPE_ERR.ERR_SUB_NAME);
                    return DATATYPE_ERR.ERR_SUB_NAME;
                }
                // Member names must be unique ignoring case. Only earlier members are compared,
                // since each member is added after its checks.
                foreach (SubEntry subTemp in dt.SubItems)
                {
                    if (sub.Name.ToUpper() == subTemp.Name.ToUpper())
                    {
                        invalidDataTypes.Add(dt.Name, DATATYPE_ERR.ERR_SUB_NAME);
                        return DATATYPE_ERR.ERR_SUB_NAME;
                    }
                }
                // Parsing may append other data types through ConfirmDataType before this one is
                // added, so those take lower indices.
                DATATYPE_ERR err = ParseDataTypeString(dt.Name, dtMembersList[i * 2 + 2].ToString(),
                    ref sub);

                if (err != DATATYPE_ERR.VALID)
                {
                    // Only the first error recorded for a name is kept here.
                    if (invalidDataTypes.ContainsKey(dt.Name) == false)
                    {
                        invalidDataTypes.Add(dt.Name, err);
                    }
                    return err;
                }
                dt.SubItems.Add(sub);
            }

            // Replacing keeps the index, so tags and members that already point at it now use the
            // new definition. Only this entry's leaf count is recomputed.
            if (m_DataTypeNameToIndex.ContainsKey(dt.Name) == true)
            {
                ushort index = (ushort)m_DataTypeNameToIndex[dt.Name];

                m_DataTypeList[index] = dt;
                SetLeafCount(index);
            }
            else
            {
                // A new type is appended with its leaf count set.
                AddDataType(dt, true);
            }

            return DATATYPE_ERR.VALID;
        }

        /// <summary>
        /// Reports through NewDataTypeIndex where the type will be: its current index when it
        /// already exists and bNoPrompt allows overwriting, otherwise the list count before the
        /// add. Returns false for an existing type without bNoPrompt, or when validation fails.
        /// </summary>
        public bool AddDataType(ArrayList dtMembersList, bool bNoPrompt, out uint NewDataTypeIndex)
        {
            // A throwaway error table; only success or failure matters here.
            Hashtable tmp = new Hashtable(1);

            NewDataTypeIndex = 0;
            if (m_DataTypeNameToIndex.ContainsKey(dtMembersList[0].ToString()) == true)
            {
                if (bNoPrompt == true)
                {
                    NewDataTypeIndex = (ushort)m_DataTypeNameToIndex[dtMembersList[0].ToString()];
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // Taken before the call, so it matches the new entry only if nothing else is
                // appended during validation; AddPredefined and AddModuleDT add member types
                // first.
                NewDataTypeIndex = DataTypeCount;
            }

            if (AddDataType(dtMembersList, tmp) != DATATYPE_ERR.VALID)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Add a new module and it's related many data types into the data type list,
        /// return new TagEntry configured for this module.Each new DataType or Tag added may in
        /// further add it sub data types or tags.
        /// </summary>
        /// <param name="strCatNum">Module catalog number</param>
        /// <param name="strRevision">Module revision number</param>
        /// <param name="strConn">Connection type required for this module</param>
        /// <param name="bTryAll">
        /// if true, access the module check list to find a possible connection;
        /// if false, find the connection based on strConn
        /// </param>
        /// <param name="tagArray">
        /// Output ArrayList.
        /// if not null, return all index of new added module tag in field TagArray[0]
        /// and extra connection tag in TagArray[1];
        /// if null, do not find the connection tag index.
        /// if tagArray.count ==0, generate an error, not tag added
        /// </param>
        /// <returns>
        /// MODULE_ERR
        ///    VALID,         success
        ///    FAIL,          Error
        ///    IGNORE,        cat number in ignore list
        /// </returns>
        public MODULE_ERR AddModuleDefine(string strCatNum, string strRevision,
            string strConn, bool bTryAll, out ArrayList tagArray)
        {
            // tagArray stays null on every FAIL or IGNORE return before the tags are requested.
            tagArray = null;
            Module module = null;

            // A revision-specific definition, keyed by catalog number, '!' and revision, takes
            // precedence over the plain catalog entry.
            if (strRevision != null)
            {
                string str = strCatNum + "!" + strRevision;
                module = (Module)m_ModuleDefine[str];
            }
            if (module == null)
            {
                module = (Module)m_ModuleDefine[strCatNum];
                if (module == null)
                {
                    // The ignore list is consulted only for an unknown catalog number, so a
                    // defined module is never reported as IGNORE.
                    if (m_ModuleIgnore.ContainsKey(strCatNum) == true)
                    {
                        return MODULE_ERR.IGNORE;
                    }
                    else
                    {
                        return MODULE_ERR.FAIL;
                    }
                }
            }

            // All of the module's data types, with their member types, must be added before the
            // tags are requested. The first one that cannot be found fails the whole call, and any
            // already added stay in place.
            foreach (string dt in module.DataTypes)
            {
                if (AddModuleDT(dt) == false)
                {
                    return MODULE_ERR.FAIL;
                }
            }

            bool bFound;

            // bFound, not the returned list, decides success.
            tagArray = module.GetTags(strConn, bTryAll, out bFound);

            if (bFound == false)
            {
                return MODULE_ERR.FAIL;
            }
            return MODULE_ERR.VALID;
        }

        /// <summary>
        /// The single-argument queries look up the plain catalog key only and return false for an
        /// unknown module.
        /// </summary>
        public bool ModuleIgnoreConn(string strCatNum)
        {
            Module module = (Module)m_ModuleDefine[strCatNum];

            if (module == null)
            {
                return false;
            }
            return module.IgnoreCONN;
        }

        public bool ModuleHaveConm(string strCatNum)
        {
            Module module = (Module)m_ModuleDefine[strCatNum];

            if (module == null)
            {
                return false;
            }
            return module.HaveCONM;
        }

        public bool ModuleHaveVDT(string strCatNum)
        {
            Module module = (Module)m_ModuleDefine[strCatNum];

            if (module == null)
            {
                return false;
            }
            return module.HaveVDT;
        }

        public bool ModuleHaveRack(string strCatNum)
        {
            Module module = (Module)m_ModuleDefine[strCatNum];
            
            if (module == null)
            {
                return false;
            }
            return module.HaveRack;
        }

        public bool ModuleHaveDNet(string strCatNum)
        {
            Module module = (Module)m_ModuleDefine[strCatNum];

            if (module == null)
            {
                return false;
            }
            return module.HaveDNet;
        }

        public bool ModuleHaveGeneric(string strCatNum)
        {
            Module module = (Module)m_ModuleDefine[strCatNum];

            if (module == null)
            {
                return false;
            }
            return module.HaveGeneric;
        }

        public bool ModuleHaveRIO(string strCatNum) //added for scanner to support RIO
        {
            Module module = (Module)m_ModuleDefine[strCatNum];

            if (module == null)
            {
                return false;
            }
            return module.HaveRIO;
        }
        public bool ModuleHaveRevision(string strCatNum)
        {
            Module module = (Module)m_ModuleDefine[strCatNum];

            if (module == null)
            {
                return false;
            }
            return module.HaveRevision;
        }

        /// <summary>
        /// The two-argument forms try the revision key first and fall back to the plain catalog
        /// key, the same order AddModuleDefine uses; they return false when neither exists.
        /// </summary>
        public bool ModuleIgnoreConn(string strCatNum, string strRevision)
        {
            string str = strCatNum + "!" + strRevision;
            Module module = (Module)m_ModuleDefine[str];

            if (module == null)
            {
                module = (Module)m_ModuleDefine[strCatNum];
                if (module == null)
                {
                    return false;
                }
                else
                {
                    return module.IgnoreCONN;
                }
            }
            else
            {
                return module.IgnoreCONN;
            }
        }

        public bool ModuleHaveConm(string strCatNum, string strRevision)
        {
            string str = strCatNum + "!" + strRevision;
            Module module = (Module)m_ModuleDefine[str];

            if (module == null)
            {
                module = (Module)m_ModuleDefine[strCatNum];
                if (module == null)
                {
                    return false;
                }
                else
                {
                    return module.HaveCONM;
                }
            }
            else
            {
                return module.HaveCONM;
            }
        }

        public bool ModuleHaveVDT(string strCatNum, string strRevision)
        {
            string str = strCatNum + "!" + strRevision;
            Module module = (Module)m_ModuleDefine[str];

            if (module == null)
            {
                module = (Module)m_ModuleDefine[strCatNum];
                if (module == null)
                {
                    return false;
                }
                else
                {
                    return module.HaveVDT;
                }
            }
            else
            {
                return module.HaveVDT;
            }
        }

        public bool ModuleHaveRack(string strCatNum, string strRevision)
        {
            string str = strCatNum + "!" + strRevision;
            Module module = (Module)m_ModuleDefine[str];

            if (module == null)
            {
                module = (Module)m_ModuleDefine[strCatNum];
                if (module == null)
                {
                    return false;
                }
                else
                {
                    return module.HaveRack;
                }
            }
            else
            {
                return module.HaveRack;
            }
        }

        public bool ModuleHaveDNet(string strCatNum, string strRevision)
        {
            string str = strCatNum + "!" + strRevision;
            Module module = (Module)m_ModuleDefine[str];

            if (module == null)
            {
                module = (Module)m_ModuleDefine[strCatNum];
                if (module == null)
                {
                    return false;
                }
                else
                {
                    return module.HaveDNet;
                }
            }
            else
            {
                return module.HaveDNet;
            }
        }

        public bool ModuleHaveGeneric(string strCatNum, string strRevision)
        {
            string str = strCatNum + "!" + strRevision;
            Module module = (Module)m_ModuleDefine[str];

            if (module == null)
            {
                module = (Module)m_ModuleDefine[strCatNum];
                if (module == null)
                {
                    return false;
                }
                else
                {
                    return module.HaveGeneric;
                }
            }
            else
            {
                return module.HaveGeneric;
            }
        }

        public bool ModuleHaveRIO(string strCatNum, string strRevision)  //added for scanner to support RIO
        {
            string str = strCatNum + "!" + strRevision;
            Module module = (Module)m_ModuleDefine[str];

            if (module == null)
            {
                module = (Module)m_ModuleDefine[strCatNum];
                if (module == null)
                {
                    return false;
                }
                else
                {
                    return module.HaveRIO;
                }
            }
            else
            {
                return module.HaveRIO;
            }
        }

        /// <summary>
        /// Looks up the plain catalog key only. True means the module exists, and rackInfo is
        /// whatever RackInfos holds for that number.
        /// </summary>
        public bool GetModuleRackInfo(string strCatNum, out RackInfo rackInfo)
        {
            rackInfo = null;
            Module module = (Module)m_ModuleDefine[strCatNum];

            if (module == null)
            {
                return false;
            }
            rackInfo = (RackInfo)module.RackInfos[strCatNum];
            return true;
        }

        /// <summary>
        /// Maps a name to its index and passes bForce on; an unknown name gives ERR_NOT_VALID.
        /// </summary>
        public DATATYPE_ERR DeleteDataType(string dataType, bool bForce)
        {
            if (m_DataTypeNameToIndex.ContainsKey(dataType) == false)
            {
                return DATATYPE_ERR.ERR_NOT_VALID;
            }
            string strParent;

            return DeleteDataType((ushort)m_DataTypeNameToIndex[dataType],
                out strParent, bForce);
        }

        /// <summary>
        /// Removes one data type by index. Without bForce it refuses when a tag or another type
        /// uses it, returning that code with strParent. With bForce it first deletes the users: the
        /// tags of this type, or the parent data types, recursively.
        /// </summary>
        public DATATYPE_ERR DeleteDataType(ushort dataType, out string strParent, bool bForce)
        {
            strParent = "";
            // Refuses base types, which sit below m_BaseDataTypes.Length, and indices past the
            // end.
            if (dataType >= DataTypeCount || dataType < m_BaseDataTypes.Length)
            {
                return DATATYPE_ERR.ERR_NOT_VALID;
            }

            DATATYPE_ERR ret = IsDataTypeInUse(dataType, out strParent);

            if (bForce == true)
            {
                //if Error, try to recursively remove the predefine data type side by side
                if (ret != DATATYPE_ERR.VALID)
                {
                    if (ret == DATATYPE_ERR.ERR_IN_USE) //used by a tag
                    {
                        // The keys are collected before any deletion, because each deletion shifts
                        // tag positions.
                        ArrayList AllTags = new ArrayList();
                         
                        for (int i = 0; i < m_TagList.Count; ++i)
                        {
                            TagEntry tag = (TagEntry)m_TagList.GetByIndex(i);

                            if (tag.DataType == dataType)
                            {
                                string str;

                                // Rebuilds the tag list key: scope 2 and tag Speed give
                                // 0002!Speed.
                                str = tag.ScopeIndex.ToString("X4") + "!" + tag.Name;
                                AllTags.Add(str);
                            }
                        }
                        foreach (string str in AllTags)
                        {
                            //delete tags may cause module DT to be removed!
                            DeleteTag(str);
                        }
                    }
                    else //used by a data type
                    {
                        // Deleting a parent may remove other types as well, so the usage check is
                        // repeated until the type is free or only tags use it.
                        do
                        {
                            //parent may has already be deleted, but it is ok
                            //eg. we delete a tag, remove it DT, but its sub DT is still used by
                            //another data type, however, its parent data types is removed as well
                            DeleteDataType(strParent, true);
                            //may remove multiple datatype even only delete one datatype. 
                            //eg. {dt1, dt2} only delet one including one, the other is also removed
                            //because it is not used any more
                            ret = IsDataTypeInUse(dataType, out strParent);
                        } while (ret != DATATYPE_ERR.VALID && ret != DATATYPE_ERR.ERR_IN_USE);
                        if (ret == DATATYPE_ERR.ERR_IN_USE) //still used by a tag
                        {
                            // Starts again with force, which now takes the tag branch.
                            return DeleteDataType(dataType, out strParent, true);
                        }
                    }
                    // From here on, force treats the type as free.
                    ret = DATATYPE_ERR.VALID;
                }
            }
            else
            {
                if (ret != DATATYPE_ERR.VALID)
                {
                    return ret;
                }
            }

            DataTypeEntry dt = (DataTypeEntry)m_DataTypeList[dataType];

            m_DataTypeNameToIndex.Remove(dt.Name);
            // RemoveAt moves every later entry down one, so the three passes below renumber the
            // references. Deleting index 9 makes 10 into 9, and a tag pointing at 12 now points at
            // 11.
            m_DataTypeList.RemoveAt(dataType);

            //update data structure index
            int tagPos;

            // Tag data type indices above the removed one move down.
            for (tagPos = 0; tagPos < TagCount; tagPos++)
            {
                TagEntry tag = (TagEntry)m_TagList.GetByIndex(tagPos);

                if (tag.DataType > dataType)
                {
                    tag.DataType -= 1;
                }
            }

            // Member references in the remaining types move down the same way.
            foreach (DataTypeEntry dtTemp in m_DataTypeList)
            {
                foreach (SubEntry sub in dtTemp.SubItems)
                {
                    if (sub.DataType > dataType)
                    {
                        sub.DataType -= 1;
                    }
                }
            }

            // The name map is updated last. The removed name is already gone, so every remaining
            // name has an entry to adjust.
            foreach (DataTypeEntry dtTemp in m_DataTypeList)
            {
                ushort idx = (ushort)m_DataTypeNameToIndex[dtTemp.Name];

                if (idx > dataType)
                {
                    m_DataTypeNameToIndex[dtTemp.Name] = (ushort)(idx - 1);
                }
            }
            return DATATYPE_ERR.VALID;
        }

        /// <summary>
        /// Deletes each name without force and collects those that fail, for any reason, into
        /// errNames; earlier successes stay deleted.
        /// </summary>
        public void DeleteDataTypes(IEnumerator er, ArrayList errNames)
        {
            while (er.MoveNext() == true)
            {
                if (DeleteDataType(er.Current.ToString(), false) != DATATYPE_ERR.VALID)
                {
                    errNames.Add(er.Current.ToString());
                }
            }
        }

        public bool IsDataTypeInUse(ushort dataType)
        {
            string strParentDataType;

            // True for either kind of use.
            if (IsDataTypeInUse(dataType, out strParentDataType) != DATATYPE_ERR.VALID)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks member references before tags, so a type used both ways reports ERR_SUB_DT,
        /// naming only the first parent found in list order.
        /// </summary>
        public DATATYPE_ERR IsDataTypeInUse(ushort dataType, out string strParentDataType)
        {
            strParentDataType = "";
            foreach (DataTypeEntry dt in m_DataTypeList)
            {
                foreach (SubEntry sub in dt.SubItems)
                {
                    if (sub.DataType == dataType)
                    {
                        strParentDataType = dt.Name;
                        return DATATYPE_ERR.ERR_SUB_DT;
                    }
                }
            }

            int i;

            for (i = 0; i < TagCount; i++)
            {
                if (((TagEntry)m_TagList.GetByIndex(i)).DataType == dataType)
                {
                    return DATATYPE_ERR.ERR_IN_USE;
                }
            }
            return DATATYPE_ERR.VALID;
        }

        /// <summary>
        /// Returns the entry's ToString for a valid index, and null past the end.
        /// </summary>
        public string DataTypeName(int index)
        {
            if (index >= DataTypeCount)
            {
                return null;
            }

            return m_DataTypeList[index].ToString();
        }

        /// <summary>
        /// Returns -1 for an unknown name. Names compare case-sensitively here, unlike tag keys.
        /// </summary>
        public int DataTypeIndex(string name)
        {
            if (m_DataTypeNameToIndex.Contains(name) == false)
            {
                return -1;
            }
            return (ushort)m_DataTypeNameToIndex[name];
        }

        public DataTypeEntry GetDataType(int index)
        {
            if (index >= DataTypeCount)
            {
                return null;
            }
            return (DataTypeEntry)m_DataTypeList[index];
        }

        public DataTypeEntry GetDataType(string strDataType)
        {
            if (m_DataTypeNameToIndex.ContainsKey(strDataType) == false)
            {
                return null;
            }
            return GetDataType((ushort)m_DataTypeNameToIndex[strDataType]);
        }

        /// <summary>
        /// Lists the names of the non-base types in index order. Returns null, not an empty list,
        /// when only the base types exist.
        /// </summary>
        public void GetDataTypeNames(out ArrayList aDTNames)//get all DataType names
        {
            int nCount = m_DataTypeList.Count - m_BaseDataTypes.Length;

            if (nCount == 0)
            {
                aDTNames = null;   //if nothing in Data Type List, return empty
                return;
            }

            aDTNames = new ArrayList(nCount);

            for (int i = 0; i < nCount; ++i)
            {
                aDTNames.Add(((DataTypeEntry)m_DataTypeList[i + m_BaseDataTypes.Length]).Name);
            }
        }

        /// <summary>
        /// Names come without the scope prefix, so a name used in several scopes appears once for
        /// each. Returns null when there are no tags.
        /// </summary>
        public void GetTagNames(out ArrayList aTagNames)
        {
            int nCount = m_TagList.Count;

            if (nCount == 0)
            {
                aTagNames = null;
                return;
            }

            aTagNames = new ArrayList(nCount);

            for (int i = 0; i < nCount; ++i)
            {
                TagEntry tag = (TagEntry)m_TagList.GetByIndex(i);
                
                aTagNames.Add(tag.Name);
            }
        }

        /// <summary>
        /// Return a DT list which is related to replaced DataType
        /// </summary>
        /// <param name="relatedDTList">Return a DT List using it</param>
        /// <param name="strDTName">a DT may changed</param>
        /// <param name="oldDTNames">a list of all changed DTs</param>
        public void CollectRelatedDT(ArrayList relatedDTList, string strDTName, ArrayList oldDTNames)
        {
            // Walks upward from strDTName: adds it, then every type in oldDTNames that has a
            // member of that type, recursively. If B has an X member and A has a B member, both in
            // oldDTNames, starting from X yields X, B, A.
            if (relatedDTList.Contains(strDTName) == false)
            {
                relatedDTList.Add(strDTName);
            }

            foreach (DataTypeEntry dt in m_DataTypeList)
            {
                if (oldDTNames.Contains(dt.Name) == true)//only consider changed DT, because they may be used
                {
                    for (int i = 0; i < dt.SubItems.Count; ++i)
                    {
                        SubEntry sub = (SubEntry)dt.SubItems[i];
                        DataTypeEntry subDT = GetDataType(sub.DataType);

                        if (subDT.Name == strDTName)
                        {
                            CollectRelatedDT(relatedDTList, dt.Name, oldDTNames);
                            // One matching member is enough, so the loop stops before recursing
                            // again for the same parent.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Return a tag list which may be related to changed DataType
        /// </summary>
        /// <param name="replacedTagList">List to store the changed tags</param>
        /// <param name="replacedDTList">The list of changed DataType</param>
        /// <param name="oldTagNames">a list of all tag which may be changed</param>
        public void CollectRelatedTag(ArrayList replacedTagList, ArrayList replacedDTList, ArrayList oldTagNames)
        {
            // Appends two items per tag, its name and then its scope index in decimal, so the list
            // reads name, scope, name, scope.
            for (int i = 0; i < TagCount; ++i)
            {
                TagEntry tag = (TagEntry)m_TagList.GetByIndex(i);

                if (oldTagNames.Contains(tag.Name) == true) //if we don't have a new tag, cannot access new tag in list
                {
                    DataTypeEntry dt = GetDataType(tag.DataType);

                    // Duplicates are checked by name alone, so a same-named tag in another scope
                    // is skipped once the first has been added.
                    if (replacedDTList.Contains(dt.Name) == true && replacedTagList.Contains(tag.Name) == false)
                    {
                        replacedTagList.Add(tag.Name);
                        replacedTagList.Add(tag.ScopeIndex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Return the pre-defined attribute for specified DataType
        /// </summary>
        /// <param name="dataType">The pre-defined DataType name</param>
        /// <return> The attirbure for the specified DT in the m_PredefinedDTAll list </return>
        private ushort GetPredefinedAttr(string dataType)
        {
            // Searches all versions and takes the first entry with the name, not the entry the
            // current PLC version selects; returns 0 when none matches.
            for (int i = 0; i < m_PredefinedDTAll.Count; i++)
            {
                PredefinedDataType dt = m_PredefinedDTAll[i] as PredefinedDataType;
                if (dt.name == dataType)
                {
                    return ((ushort)dt.attribute);
                }
            }
            return 0;
        }

        /// <summary>
        /// Append the dataType if it is preinstall
        /// </summary>
        /// <param name="dataType">The preinstall datatype</param>
        /// <returns></returns>
        public bool AddPredefined(string dataType)
        {
            // Any type already present counts as success, including user types and base types.
            if (m_DataTypeNameToIndex.ContainsKey(dataType) == true)
            {
                return true;
            }
            // The version table is built once, on first need, from the current PLCVersion; after a
            // later version change it needs an explicit BuildPredefinedDT.
            if (m_PredefinedDT == null)
            {
                BuildPredefinedDT(m_PLCVersion);
            }
            if (m_PredefinedDT.ContainsKey(dataType) == false)
            {
                return false;
            }

            // Works on a copy, because inserting the type name below would otherwise change the
            // shared table entry.
            ArrayList al = new ArrayList((ArrayList)m_PredefinedDT[dataType]);

            // Odd positions hold the member types. Each is added first, without its array suffix,
            // so AddDataType finds it present.
            for (int i = 1; i < al.Count; i += 2)
            {
                if (AddPredefined(RemoveArrayData(al[i].ToString())) == false)
                {
                    return false;
                }
            }
            // The list is now in AddDataType's format: the name followed by the member pairs.
            al.Insert(0, dataType);

            uint index;

            // With bNoPrompt false an existing name would fail, but the check at the top has
            // already returned for that case.
            if (AddDataType(al, false, out index) == false)
            {
                return false;
            }
            DataTypeEntry dt = m_DataTypeList[(int)index] as DataTypeEntry;
            dt.ConvertTblIndex = GetPredefinedAttr(dataType);

            return true;
        }

        /// <summary>
        /// Like AddPredefined, but for types from the module stream. Each member type is tried
        /// first as predefined and then as a module type, recursing as needed.
        /// </summary>
        public bool AddModuleDT(string dataType)
        {
            if (m_DataTypeNameToIndex.ContainsKey(dataType) == true)
            {
                return true;
            }
            if (m_ModuleDT.ContainsKey(dataType) == false)
            {
                return false;
            }
            // A copy, for the same reason as in AddPredefined.
            ArrayList al = new ArrayList((ArrayList)m_ModuleDT[dataType]);

            for (int i = 1; i < al.Count; i += 2)
            {
                string strTempDT = RemoveArrayData(al[i].ToString());

                if (AddPredefined(strTempDT) == false)
                {
                    if (AddModuleDT(strTempDT) == false)
                    {
                        return false;
                    }
                }
            }
            al.Insert(0, dataType);

            uint index;

            if (AddDataType(al, false, out index) == false)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Add Variable length Data type, it has a byte length in strDataType.
        /// </summary>
        /// <param name="strCatNum">Must Module Catalog Number</param>
        /// <param name="strRevision">if not null, must be a Module Revision number, or null</param>
        /// <param name="strFormat">Data type to Add</param>
        /// <param name="iSize">byte size of this data type</param>
        /// <returns></returns>
        public bool AddModuleVDTByte(string strCatNum, string strRevision,
            string strFormat, int iSize)
        {
            // strFormat is a composite format whose {0} takes the byte size. The formatted name is
            // both the key in the name map and the new type's name.
            string strDTName = string.Format(strFormat, iSize);

            if (m_DataTypeNameToIndex.ContainsKey(strDTName) == true)
            {
                return true;
            }

            Module module = null;

            // Same lookup order as AddModuleDefine: the revision key first, then the plain catalog
            // key.
            if (strRevision != null)
            {
                string str = strCatNum + "!" + strRevision;
                module = (Module)m_ModuleDefine[str];
            }
            if (module == null)
            {
                module = (Module)m_ModuleDefine[strCatNum];
                if (module == null)
                {
                    return false;
                }
            }

            // Variable definitions are keyed by the unformatted strFormat.
            Hashtable vdt = module.DataTypesVar;

            if (vdt.ContainsKey(strFormat) == false)
            {
                return false;
            }
            VarDataType vdtDef = (VarDataType)vdt[strFormat];

            // One name slot plus one name/type pair for each sub entry.
            int n = vdtDef.SubEntries.Count * 2 + 1;
            ArrayList newArray = new ArrayList(n);
            int i = 1;
            int j = 0;

            while (i < n)
            {
                string strDef = vdtDef.SubEntries[j].ToString(); //DT def and name
                // Each sub entry must be exactly a type and a name separated by one space, such as
                // DINT[{0}] Data; any other split fails the whole add.
                string[] vsDef = strDef.Split(new char[] { ' ' });

                if (vsDef.Length != 2)
                {
                    return false;
                }
                newArray.Add(vsDef[1]);

                string strSubDT;
                string strTempDT;

                if (vsDef[0].IndexOf("{0}") == -1)//no replace, (data type without size)                   
                {
                    strSubDT = vsDef[0];
                    strTempDT = RemoveArrayData(strSubDT);
                }
                else
                {
                    strTempDT = RemoveArrayData(vsDef[0]);
                    // Turns bytes into an element count. With iSize 24 and iSizeOffset 4, the 20
                    // bytes become 5 elements for DINT or REAL and 10 for INT, and stay 20 for any
                    // other type.
                    int size = iSize - vdtDef.iSizeOffset;

                    switch (strTempDT)
                    {
                        default: //target @ BOOL
                            break;
                        case "DINT":// the string is more than 32 bit 
                        case "REAL":
                            size /= 4;
                            break;
                        case "INT":// the string is more than 16 bit 
                            size /= 2;
                            break;
                    }

                    // DINT[{0}] formatted with 5 gives DINT[5].
                    strSubDT = string.Format(vsDef[0], size);
                }
                newArray.Add(strSubDT);
                // Member types are added before the new type so AddDataType finds them.
                if (AddPredefined(strTempDT) == false)
                {
                    if (AddModuleDT(strTempDT) == false)
                    {
                        return false;
                    }
                }
                i += 2;
                ++j;
            }
            // The name goes in front last, completing AddDataType's list format.
            newArray.Insert(0, strDTName);
            uint index;
            if (AddDataType(newArray, false, out index) == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Add Variable length Data type, it has SI in strDataType.
        /// </summary>
        /// <param name="strCatNum">Must Module Catalog Number</param>
        /// <param name="strRevision">if not null, must be a Module Revision number, or null</param>
        /// <param name="strFormat">Data type to Add</param>
        /// <param name="strDTName">RIO Data Type Name</param>
        /// <returns></returns>
        public bool AddModuleVDTRIO(string strCatNum, string strRevision,
            string strFormat, string strChassis, out string strDTName)
        {
            // Builds a RIO variable type whose {0} size comes from strChassis. The chassis number
            // divided by four must be 1 to 4 and is then doubled: 12 gives 3 and then 6, while 2
            // gives 0 and fails. strDTName is set before the existence check, so an existing type
            // returns true along with its name.
            Module module = null;
            strDTName = null;

            if (strRevision != null)
            {
                string str = strCatNum + "!" + strRevision;
                module = (Module)m_ModuleDefine[str];
            }
            if (module == null)
            {
                module = (Module)m_ModuleDefine[strCatNum];
                if (module == null)
                {
                    return false;
                }
            }

            // Int32.Parse throws FormatException on non-numeric text, and this method does not
            // catch it.
            int iSize = Int32.Parse(strChassis);

            iSize = iSize / 4; //should be 4, 8, 12, 16
            
            if (iSize < 1 || iSize > 4)
            {
                return false;
            }
            iSize *= 2;
            strDTName = string.Format(strFormat, iSize);

            if (m_DataTypeNameToIndex.ContainsKey(strDTName) == true)
            {
                return true;
            }

            Hashtable vdt = module.DataTypesVar;

            if (vdt.ContainsKey(strFormat) == false)
            {
                return false;
            }
            VarDataType vdtDef = (VarDataType)vdt[strFormat];

            int n = vdtDef.SubEntries.Count * 2 + 1;
            ArrayList newArray = new ArrayList(n);
            int i = 1;
            int j = 0;

            while (i < n)
            {
                string strDef = vdtDef.SubEntries[j].ToString(); //DT def and name
                string[] vsDef = strDef.Split(new char[] { ' ' });

                if (vsDef.Length != 2)
                {
                    return false;
                }
                newArray.Add(vsDef[1]);

                string strSubDT;

                if (vsDef[0].IndexOf("{0}") == -1)//no replace, (data type without size)                   
                {
                    strSubDT = vsDef[0];
                }
                else
                {
                    // Unlike the byte variant, the doubled value is used for every member type,
                    // with no per-type division.
                    strSubDT = string.Format(vsDef[0], iSize);
                }

                // The array part is removed from the raw definition, so INT[{0}] yields INT as the
                // type to add.
                string strTempDT = RemoveArrayData(vsDef[0]); //remove array info

                newArray.Add(strSubDT);
                if (AddPredefined(strTempDT) == false)
                {
                    if (AddModuleDT(strTempDT) == false)
                    {
                        return false;
                    }
                }
                i += 2;
                ++j;
            }
            newArray.Insert(0, strDTName);
            uint index;
            if (AddDataType(newArray, false, out index) == false)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Add Variable length Data type, it has SI in strDataType.
        /// </summary>
        /// <param name="strCatNum">Must Module Catalog Number</param>
        /// <param name="strRevision">if not null, must be a Module Revision number, or null</param>
        /// <param name="strFormat">Data type name to Add</param>
        /// <param name="strDTName">Full data type name added</param>
        /// <returns></returns>
		public bool AddModuleVDTRack(string strCatNum, string strRevision,
			string strFormat, string strChassis, out string strDTName)
		{
			// Names the type from the module's rack IOPrefix and strChassis, and returns true at
			// once if that type exists. Requires a RackInfo stored for this exact catalog number.
			Module module = null;
			strDTName = null;

			if (strRevision != null)
			{
				string str = strCatNum + "!" + strRevision;
				module = (Module)m_ModuleDefine[str];
			}
			if (module == null)
			{
				module = (Module)m_ModuleDefine[strCatNum];
				if (module == null)
				{
					return false;
				}
			}

			if (module.RackInfos.ContainsKey(strCatNum) == false)
			{
				return false;
			}
			RackInfo rackInfo = (RackInfo)module.RackInfos[strCatNum];

			strDTName = string.Format(strFormat, rackInfo.IOPrefix,  strChassis);
			if (m_DataTypeNameToIndex.ContainsKey(strDTName) == true)
			{
				return true;
			}

			Hashtable vdt = module.DataTypesVar;

			if (vdt.ContainsKey(strFormat) == false)
			{
				return false;
			}
			VarDataType vdtDef = (VarDataType)vdt[strFormat];

			int n = vdtDef.SubEntries.Count * 2 + 1;
			ArrayList newArray = new ArrayList(n);
			int i = 1;
			int j = 0;

			while (i < n)
			{
				string strDef = vdtDef.SubEntries[j].ToString(); //DT def and name
				string[] vsDef = strDef.Split(new char[] { ' ' });

				if (vsDef.Length != 2)
				{
					return false;
				}
				newArray.Add(vsDef[1]);

				string strSubDT;
				string strTempDT;

				if (vsDef[0].IndexOf("{0}") == -1)//no replace, (data type without size)                   
				{
					strSubDT = vsDef[0];
					strTempDT = RemoveArrayData(strSubDT);
				}
				else
				{
					// int.Parse throws on non-numeric chassis text.
					int iSize = int.Parse(strChassis);

					strTempDT = RemoveArrayData(vsDef[0]);
					// iSizeOffset selects the format shape here. 1 fills {0} with the chassis
					// number. 2 fills {0} with IOPrefix and {1} with the chassis, and also applies
					// IOPrefix to the member type name. Any other value fails.
					switch (vdtDef.iSizeOffset)
					{
						case 1:
							strSubDT = string.Format(vsDef[0], iSize);
							break;
						case 2:
							strSubDT = string.Format(vsDef[0], rackInfo.IOPrefix, iSize);
							strTempDT = string.Format(strTempDT, rackInfo.IOPrefix);
							break;
						default:
							return false;
					}
				}

				newArray.Add(strSubDT);
				if (AddPredefined(strTempDT) == false)
				{
					if (AddModuleDT(strTempDT) == false)
					{
						return false;
					}
				}
				i += 2;
				++j;
			}
			newArray.Insert(0, strDTName);
			uint index;
			if (AddDataType(newArray, false, out index) == false)
			{
				return false;
			}
			return true;
		}

		#endregion Data Type Managment

        #region Type and Tag Add/Delete
        /// <summary>
        /// Will try to add specified Type into DataTypeList, including its base types.
        /// </summary>
        /// <param name="strDataType"></param>
        /// <param name="dataTypeIndex"></param>
        /// <returns></returns>
        public bool ConfirmDataType(string strDataType, out uint dataTypeIndex)
        {
            dataTypeIndex = 0;
            if (strDataType == ("LINT")) //Verify a valid controller version for LINT_TC
            {
                // Below version 16, including the unset version 0, LINT is refused; otherwise it
                // is looked up as LINT_TC.
                if (m_PLCVersion < 16)
                {
                    return false;
                }
                strDataType = "LINT_TC";
            }           
            // Succeeds for any type already present, and for predefined types in the current
            // version table.
            if (AddPredefined(strDataType) == false)
            {
                return false;
            }
            // After a successful AddPredefined the name is in the map.
            dataTypeIndex = (ushort)m_DataTypeNameToIndex[strDataType];
            return true;
        }

        //remove data in []
        private string RemoveBrackets(string str)
        {
            // Removes every bracket pair together with its contents: tag[1].sub[2,3] becomes
            // tag.sub. Each pass pairs the first '[' with the first ']'.
            int pos = -1;
            while ((pos = str.IndexOf("[")) != -1)
            {
                str = str.Remove(pos, str.IndexOf("]") - pos + 1);
            }

            return str;
        }
       
        /// <summary>
        /// Return the data type of the tagName based upon the scopeIndex passed in
        /// </summary>
        /// <param name="tagName">Full path of the tag to look for.  for example tag1.dt1.subdt1[23]</param>
        /// <param name="scopeIndex">Tag's scope</param>
        /// <param name="dataType">[out] The data type of the tag requested</param>
        /// <returns></returns>
        public bool GetDataTypeForAlias(string tagName, ushort scopeIndex, out string dataType)
        {
            dataType = "";

            char[] splitter = { '.' };

            // Brackets are dropped, so a bit reference must be a dotted number such as MyDint.5
            // rather than an index.
            string[] subName = RemoveBrackets(tagName).Split(splitter);
            // Builds the same key as the tag list: the scope index in four hex digits, '!', and
            // the base name.
            string name = scopeIndex.ToString("X4") + "!" + subName[0];

            TagEntry tagEntry = GetTag(name);

            if (tagEntry == null && scopeIndex != 0) //May be Program Scoped tags, try controller Scoped
            {
                scopeIndex = 0;
                name = scopeIndex.ToString("X4") + "!" + subName[0];
                tagEntry = GetTag(name);
            }

            if (tagEntry == null)
            {
                return false;
            }

            int arrayPos = -1;

            // Only the last segment is tried as a bit number; -1 means there is none.
            try
            {
                arrayPos = int.Parse(subName[subName.Length - 1]);
            }
            catch
            {
                arrayPos = -1;
            }

            ushort index = tagEntry.DataType;
            DataTypeEntry newDT = GetDataType(index);


            // LINT_TC bits 0 to 63 resolve to BOOL; anything else resolves to the type itself.
            if (newDT.Name == "LINT_TC")
            {
                if ((arrayPos >= 0) && (arrayPos < 64))
                {
                    dataType = "BOOL";
                }
                else
                {
                    dataType = newDT.Name;
                }
                return true;
            }

            // Each later segment is first tried as a member of the current type.
            for (int i = 1; i < subName.Length; ++i)
            {
                if (newDT.GetSubItem(subName[i], ref index) == true)
                {
                    newDT = GetDataType(index);

                    if (newDT.Name == "LINT_TC")
                    {
                        if ((arrayPos >= 0) && (arrayPos < 64))
                        {
                            dataType = "BOOL";
                        }
                        else
                        {
                            dataType = newDT.Name;
                        }
                        return true;
                    }
                    continue;
                }

                // A segment that is not a member can still be a bit of SINT, INT, DINT or LINT,
                // within 0 to 7, 15, 31 or 63, and then answers BOOL; MyDint.5 on a DINT tag gives
                // BOOL. The switch compares index with PREDEFINED_DT values.
                bool bBOOLArray = false;

                switch (index)
                {
                    case (ushort)PREDEFINED_DT.SINT:
                        if (arrayPos >= 0 && arrayPos <= 7)
                        {
                            bBOOLArray = true;
                        }
                        break;

                    case (ushort)PREDEFINED_DT.INT:
                        if (arrayPos >= 0 && arrayPos <= 15)
                        {
                            bBOOLArray = true;
                        }
                        break;

                    case (ushort)PREDEFINED_DT.DINT:
                        if (arrayPos >= 0 && arrayPos <= 31)
                        {
                            bBOOLArray = true;
                        }
                        break;

                    case (ushort)PREDEFINED_DT.LINT:
                        if (arrayPos >= 0 && arrayPos <= 63)
                        {
                            bBOOLArray = true;
                        }
                        break;

                    // STRING members are looked up through STRING_LEGACY, which is added on
                    // demand; a member found there ends the walk with its type.
                    case (ushort)PREDEFINED_DT.STRING:
                        AddPredefined("STRING_LEGACY");
                        index = (ushort)m_DataTypeNameToIndex["STRING_LEGACY"];
                        newDT = GetDataType(index);
                        if (newDT.GetSubItem(subName[i], ref index) == true)
                        {
                            newDT = GetDataType(index);
                            dataType = newDT.Name;
                            return true;
                        }
                        break;
                }
                if (bBOOLArray == true)
                {
                    dataType = "BOOL";
                    return true;
                }
                else
                {
                    // Any other unmatched segment fails the lookup.
                    return false;
                }
            }
            // Every segment matched a member, so the last type reached is the answer.
            dataType = newDT.Name;

            return true;
        }

        /// <summary>
        /// Stores the tag under its scoped key and returns true regardless; duplicates are left to
        /// DriverTagList.
        /// </summary>
        public bool AddTag(TagEntry tagEntry)
        {
            string name = tagEntry.ScopeIndex.ToString("X4") + "!" + tagEntry.Name;

            m_TagList.Add(name, tagEntry);
            return true;
        }

        /// <summary>
        /// Consults only the first scope in m_ScopeList. Index 1 is its first name; 0, or an index
        /// past the end, gives null.
        /// </summary>
        public string GetProgramScopeNameByIndex(ushort scopeIndex)
        {
            Scope sc = null;

            foreach (Scope scope in m_ScopeList)
            {
                sc = scope;
                break;
            }

            if (sc == null)
            {
                return null;
            }

            if (scopeIndex == 0 || scopeIndex - 1 >= sc.Names.Count)
            {
                return null;
            }

            return sc.Names[scopeIndex - 1] as string;
        }

        /// <summary>
        /// Returns the 1-based position of progName in the first scope, creating that scope if
        /// needed and appending the name when absent. With names Main and Sub, Sub gives 2 and a
        /// new name gives 3. Matching is case-sensitive.
        /// </summary>
        public ushort GetProgramScopeIndex(string progName)
        {
            Scope sc = null;

            foreach (Scope scope in m_ScopeList)
            {
                sc = scope;
                break;
            }

            if (sc == null)
            {
                sc = new Scope();
                m_ScopeList.Add(sc);
            }

            bool bFoundNamed = false;
            ushort nIndex = 1;

            foreach (string progNameTemp in sc.Names)
            {
                if (progNameTemp == progName)
                {
                    bFoundNamed = true;
                    break;
                }
                ++nIndex;
            }

            if (bFoundNamed == false)
            {
                sc.Names.Add(progName);
            }

            return nIndex;
        }

        /// <summary>
        /// Returns the tag now at the removed position, or the new last tag when the last one was
        /// removed; null when the position falls below zero. Removing C from A, B, C: old index 2
        /// equals the new count, steps back to 1, and B is returned.
        /// </summary>
        public TagEntry DeleteTag(string name)
        {
            int oldIndex = m_TagList.IndexOfKey(name);

            m_TagList.Remove(name);

            if (oldIndex == m_TagList.Count)
            {
                oldIndex--;
            }

            if (oldIndex < 0)
            {
                return null;
            }
            return m_TagList.GetByIndex(oldIndex) as TagEntry;
        }

        /// <summary>
        /// Rekeys the entry, because a change of scope or name changes its key.
        /// </summary>
        public void EditTag(string name, TagEntry tagEntry)
        {
            string newTagName = tagEntry.ScopeIndex.ToString("X4") + "!" + tagEntry.Name;

            m_TagList.Edit(name, newTagName, tagEntry);
        }

        public void DeleteTag(ushort tagIndex)
        {
            m_TagList.RemoveAt(tagIndex);
        }

        /// <summary>
        /// Delete a batch of tags passed in in a name list.
        /// </summary>
        /// <param name="er">An enemurator of a name lsit of the each tags</param>
        public TagEntry DeleteTags(IEnumerator er)
        {
            // Rebuilds the tag list in one pass, keeping the tags whose keys are not named. The
            // enumerator must hold at least one key, in scope-prefixed format and in the list's
            // own order. A name out of order is never matched, and no later name is matched after
            // it.
            TagEntry entry = null;
            DriverTagList newTagList = new DriverTagList(new UpperCompare());
            
            // The result of the first MoveNext is not checked.
            er.MoveNext();            

            string curName = er.Current.ToString();
            string name;
            TagEntry tagEntry;
            bool bFoundFirst = false;
            
            for (int i = 0; i < TagCount; i++)
            {
                tagEntry = (TagEntry)m_TagList.GetByIndex(i);
                name = tagEntry.ScopeIndex.ToString("X4") + "!" + tagEntry.Name;

                if (name != curName) //if not deleted
                {                    
                    newTagList.Add(name, tagEntry);
                    // entry marks the first kept tag after a deleted one, but only while more
                    // names remain. For tags A to E and names B and D, C follows B and becomes
                    // entry. After D the names are exhausted, so E is copied without being chosen,
                    // and C is returned.
                    if (bFoundFirst == true)
                    {
                        bFoundFirst = false;
                        entry = tagEntry;
                    }
                }
                else
                {                    
                    if (er.MoveNext() == true)
                    {
                        curName = er.Current.ToString();
                        bFoundFirst = true;
                    }
                    else
                    {
                        // With no names left, the remaining tags are copied directly.
                        ++i;
                        for (; i < TagCount; i++)
                        {
                            tagEntry = (TagEntry)m_TagList.GetByIndex(i);
                            name = tagEntry.ScopeIndex.ToString("X4") + "!" + tagEntry.Name;                            
                            newTagList.Add(name, tagEntry);
                            if (bFoundFirst == true)
                            {
                                bFoundFirst = false;
                                entry = tagEntry;
                            }
                        }
                    }
                }
            }           
            // The old list is replaced, not edited.
            m_TagList = newTagList;
            
            return entry;
        }

        public int GetTagIndex(string tagName)
        {
            return m_TagList.IndexOfKey(tagName);
        }

        public TagEntry GetTag(string name)
        {
            return (TagEntry)m_TagList[name];
        }

        public TagEntry GetTag(int tagIndex)
        {
            return (TagEntry)m_TagList.GetByIndex(tagIndex);
        }

        /// <summary>
        /// Returns the table's own member list, not a copy, so a caller that changes it changes the
        /// table.
        /// </summary>
        public bool GetPredefined(string dataType, out ArrayList arrayList)
        {
            arrayList = null;
            if (m_PredefinedDT == null)
            {
                BuildPredefinedDT(m_PLCVersion);
            }
            if (m_PredefinedDT.ContainsKey(dataType) == false)
            {
                return false;
            }
            arrayList = (ArrayList)m_PredefinedDT[dataType];
            return true;
        }

        /// <summary>
        /// Answers from the version table as built, which may come from an earlier PLCVersion.
        /// </summary>
        public bool IsPredefined(string dataType)
        {
            if (m_PredefinedDT == null)
            {
                BuildPredefinedDT(m_PLCVersion);
            }
            if (m_PredefinedDT.ContainsKey(dataType) == false)
            {
                return false;
            }

            return true;
        }

        #endregion Type and Tag Add/Delete

        #region Utils
        /// <summary>
        /// Calculate the length in bytes of all the tags/data types contained in the driver storage.
        /// </summary>
        /// <returns>Length in bytes of all the tags/data types contained in the driver storage</returns>
        public uint CalculateByteLength()
        {
            // The header plus each data type's, tag's and scope's SizeOf, then padded to four:
            // 1001 rounds to 1004. Save depends on this matching what it writes.
            uint size = Define.SizeOfHeader;

            foreach (DataTypeEntry dt in m_DataTypeList)
            {
                size += dt.SizeOf();
            }

            int i;


            for (i = 0; i < TagCount; i++)
            {
                size += ((TagEntry)m_TagList.GetByIndex(i)).SizeOf();
            }

            foreach (Scope sc in m_ScopeList)
            {
                size += sc.SizeOf();
            }
            uint pad = size % 4;

            if (pad != 0)
            {
                size = size + (4 - pad);
            }
            return size;
        }

        /// <summary>
        /// Sums leaf counts over all tags; CheckTagCount compares the total with m_MaxTagCount.
        /// </summary>
        public uint GetTagCount()
        {
            uint nSum = 0;

            for (int i = 0; i < TagCount; ++i)
            {
                nSum += GetTagLeafCount((TagEntry)m_TagList.GetByIndex(i));
            }
            return nSum;
        }

        /// <summary>
        /// An array of a structured type multiplies its leaf count by the element count, but an
        /// array of an atomic type stays one leaf. A 10-element array of a 3-leaf structure counts
        /// 30, while DINT[10] counts 1.
        /// </summary>
        public uint GetTagLeafCount(TagEntry tagEntry)
        {
            ushort nDtSum = 0;

            GetDataTypeLeafCount(ref nDtSum, tagEntry.DataType);

            uint dims = tagEntry.ArrayData.GetArrayCount();

            if (dims > 0 && GetDataType(tagEntry.DataType).SubItems.Count > 0)
            {
                return nDtSum * dims;
            }
            return nDtSum;
        }

        /// <summary>
        /// Same as the TagEntry form, for the tag at that position.
        /// </summary>
        public uint GetTagLeafCount(int tagIndex)
        {
            TagEntry tagEntry = (TagEntry)m_TagList.GetByIndex(tagIndex);
            ushort nDtSum = 0;

            GetDataTypeLeafCount(ref nDtSum, tagEntry.DataType);

            uint dims = tagEntry.ArrayData.GetArrayCount();

            if (dims > 0 && GetDataType(tagEntry.DataType).SubItems.Count > 0)
            {
                return nDtSum * dims;
            }
            return nDtSum;
        }

        /// <summary>
        /// Walks the scopes with a running 1-based start. With one scope holding Main and Sub,
        /// index 2 gives start 1 and end 3, so Names[1] is returned as PRG:Sub. An index past all
        /// names gives null.
        /// </summary>
        public string GetScopeNameWithPrefix(ushort index)
        {
            if (index == 0)
            {
                return "Controller";
            }

            ushort nCount = 1;
            foreach (Scope sc in m_ScopeList)
            {
                ushort nTemp = (ushort)(nCount + sc.Names.Count);

                if (nTemp > index)
                {
                    return "PRG:" + sc.Names[index - nCount];
                }
                nCount += (ushort)sc.Names.Count;
            }
            return null;
        }

        /// <summary>
        /// Return all scope names in the current driver
        /// </summary>
        /// <param name="scopeList">Receives the controller scope name followed by the program scope names</param>
        public void GetScopeNameList(out ArrayList scopeList)
        {
            // Positions in the result equal scope indices: Controller at 0, then the program names
            // in scope order.
            scopeList = new ArrayList();
            scopeList.Add("Controller");

            foreach (Scope s in m_ScopeList)
            {
                foreach (string name in s.Names)
                {
                    scopeList.Add("PRG:" + name);
                }
            }
        }

        /// <summary>
        /// The inverse of GetScopeNameWithPrefix. Only the first PROGRAM-type scope is searched,
        /// case-sensitively, and an unknown name returns 0, the same as Controller.
        /// </summary>
        public ushort GetScopeIndex(string nameWithPrefix)
        {
            if (nameWithPrefix == "Controller")
            {
                return 0;
            }

            if (nameWithPrefix.IndexOf("PRG:") == 0)
            {
                string name = nameWithPrefix.Substring(4);
                ushort t = 1;

                foreach (Scope sc in m_ScopeList)
                {
                    if (sc.Type == (ushort)SCOPE_TYPE.PROGRAM)
                    {
                        foreach (string progName in sc.Names)
                        {
                            if (progName == name)
                            {
                                return t;
                            }
                            t++;
                        }
                        return 0;
                    }
                    // Non-program scopes before it still advance the numbering.
                    t += (ushort)sc.Names.Count;
                }
            }
            return 0;
        }
        #endregion utils

        #region private Methods
        /// <summary>
        /// Adds a type's leaf count to count. A type without members is one leaf. Among members, an
        /// array of a structure multiplies and an array of an atomic type does not. DINT a,
        /// BOOL[32] b, and c as four elements of a 2-leaf type give 1 + 1 + 8 = 10. Sums are ushort
        /// and wrap past 65535.
        /// </summary>
        private void GetDataTypeLeafCount(ref ushort count, ushort dataTypeIndex)
        {
            DataTypeEntry dt = (DataTypeEntry)m_DataTypeList[dataTypeIndex];

            if (dt.SubItems.Count == 0)
            {
                count = (ushort)(count + 1);
                return;
            }

            foreach (SubEntry sub in dt.SubItems)
            {
                ushort nSub = 0;

                GetDataTypeLeafCount(ref nSub, sub.DataType);
                if (sub.ArrayDim > 0 &&
                    GetDataType(sub.DataType).SubItems.Count > 0)
                {
                    count = (ushort)(count + nSub * sub.ArrayDim);
                }
                else
                {
                    count = (ushort)(count + nSub);
                }
            }
        }

        /// <summary>
        /// The new index is the count before the append, so the map and the list agree. An existing
        /// name in the map is overwritten to point at the new entry.
        /// </summary>
        private void AddDataType(DataTypeEntry dtEntry, bool bLeafCount)
        {
            ushort nIndex = (ushort)DataTypeCount;
            
            m_DataTypeNameToIndex[dtEntry.Name] = nIndex;
            m_DataTypeList.Add(dtEntry);
            if (bLeafCount == true)
            {
                SetLeafCount(nIndex);
            }
        }

        private void SetLeafCount(ushort dataTypeIndex)
        {
            ushort dtSum = 0;

            GetDataTypeLeafCount(ref dtSum, dataTypeIndex);
            ((DataTypeEntry)m_DataTypeList[dataTypeIndex]).LeafCount = dtSum;
        }


        /// <summary>
        /// Resolves one member type string into subEntry. ParseDataTypeArray separates the array
        /// part, ConfirmDataType finds or adds the base type, and then BOOL arrays and recursion
        /// are checked. Any other failure maps to ERR_SUB_DT.
        /// </summary>
        private DATATYPE_ERR ParseDataTypeString(string strName, string strDataType, ref SubEntry subEntry)
        {
            if (subEntry.ParseDataTypeArray(strDataType, out strDataType) == false)
            {
                return DATATYPE_ERR.ERR_SUB_DT;
            }

            uint nDataTypeIndex;

            if (ConfirmDataType(strDataType, out nDataTypeIndex) == false)
            {
                return DATATYPE_ERR.ERR_SUB_DT;
            }
            if ((ushort)PREDEFINED_DT.BOOL == (ushort)m_DataTypeNameToIndex[strDataType])
            {
                // BOOL arrays need a dimension that is a multiple of 32: BOOL[32] passes, BOOL[16]
                // gives ERR_ARRAY_DIM, and a dimension of 0 also passes.
                if (subEntry.ArrayDim % 32 != 0)
                {
                    return DATATYPE_ERR.ERR_ARRAY_DIM;
                }
            }

            //Avoid infinite recursion.
            if (IsValidSubElementDataType(strName, strDataType) == false)
            {
                return DATATYPE_ERR.ERR_RECURSION;
            }
            subEntry.DataType = (ushort)nDataTypeIndex;
            return DATATYPE_ERR.VALID;
        }

        /// <summary>
        /// Length 1 to Define.MaxNameLength. ASCII letters, underscore and brackets may start the
        /// name; colon and ASCII digits may also follow.
        /// </summary>
        public bool IsValidTagName(string strTagName)
        {
            if ((strTagName.Length <= 0) || (strTagName.Length > Define.MaxNameLength))
            {
                return false;
            }

            if (IsValidFirstTagNameChar(strTagName[0]) == false)
            {
                return false;
            }

            for (int i = 1; i < strTagName.Length; ++i)
            {
                if (IsValidTagNameChar(strTagName[i]) == false)
                {
                    return false;
                }
            }
            return true;
        }

        private bool IsValidTagNameChar(char c)
        {
            return IsValidFirstTagNameChar(c) || (':' == c) || IsAsciiDigit(c);
        }

        private bool IsValidFirstTagNameChar(char c)
        {
            return ('_' == c || '[' == c || ']' == c || (('A' <= c) && (c <= 'Z')) || (('a' <= c) && (c <= 'z')));
        }

        private bool IsAsciiDigit(char c)
        {
            return ('0' <= c) && (c <= '9');
        }

        /// <summary>
        /// Rejects empty and overlong names, and any name containing a double underscore.
        /// Char.IsLetter and IsLetterOrDigit accept non-ASCII letters and digits, unlike the tag
        /// name checks.
        /// </summary>
        public bool IsValidDataTypeName(string strDTName)
        {
            if (strDTName.Length <= 0 || strDTName.Length > Define.MaxNameLength || -1 != strDTName.IndexOf("__"))
            {
                return false;
            }
            if (IsValidFirstDataTypeNameChar(strDTName[0]) == false)
            {
                return false;
            }
            for (int i = 1; i < strDTName.Length; ++i)
            {
                if (IsValidDataTypeNameChar(strDTName[i]) == false)
                {
                    return false;
                }
            }
            return true;
        }

        private bool IsValidDataTypeNameChar(char c)
        {
            return IsValidFirstDataTypeNameChar(c) || (':' == c) || (Char.IsLetterOrDigit(c));
        }

        private bool IsValidFirstDataTypeNameChar(char c)
        {
            return (('_' == c) || (Char.IsLetter(c)));
        }

        /// <summary>
        /// False when strDataType is the structure itself, is unknown, or contains the structure at
        /// any depth. While A is being defined, if B has a member of type A, giving A a member of
        /// type B is refused.
        /// </summary>
        private bool IsValidSubElementDataType(string strStructureName, string strDataType)
        {
            if (strStructureName == strDataType)
            {
                return false;
            }

            if (m_DataTypeNameToIndex.ContainsKey(strDataType) == false)
            {
                return false;
            }
            ushort index = (ushort)m_DataTypeNameToIndex[strDataType];
            DataTypeEntry dt = (DataTypeEntry)m_DataTypeList[index];

            foreach (SubEntry sub in dt.SubItems)
            {
                if (IsValidSubElementDataType(strStructureName,
                    ((DataTypeEntry)m_DataTypeList[sub.DataType]).Name) == false)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Appends trimmed following lines to curLine until the joined text ends with endMark, and
        /// returns it. A line that ends with the mark and contains it nowhere earlier is returned
        /// as is.
        /// </summary>
        private string InsureLineEndsWith(StreamReader sr, string curLine, char endMark)
        {
            if (curLine.IndexOf(endMark) != curLine.Length - 1)
            {
                while ((curLine = curLine + sr.ReadLine().Trim()) != null)
                {
                    if (curLine.LastIndexOf(endMark) == curLine.Length - 1)
                    {
                        break;
                    }
                }
            }
            return curLine;
        }

        /// <summary>
        /// Skips lines until one ends with endMark. Only the reader moves forward; curLine is a
        /// local copy.
        /// </summary>
        private void ReadUntillLineEndsWith(StreamReader sr, string curLine, char endMark)
        {
            if (curLine.IndexOf(endMark) != curLine.Length - 1)
            {
                while ((curLine = sr.ReadLine().Trim()) != null)
                {
                    if (curLine.LastIndexOf(endMark) == curLine.Length - 1)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes Define.MaxDSNameLength chars, zero-filled past the name. BitConverter turns each
        /// char into two bytes in machine byte order, so the field takes twice that many bytes.
        /// </summary>
        private void WriteName(ref int curPos, ref Byte[] tagDataBytes)
        {
            int head = Define.MaxDSNameLength;

            Byte[] val;
            char c = '\0';

            for (int i = 0; i < head; ++i)
            {
                if (i < Name.Length)
                {
                    c = Name[i];
                }
                else
                {
                    c = '\0';
                }
                val = BitConverter.GetBytes(c);
                val.CopyTo(tagDataBytes, curPos);
                curPos += val.Length;
            }
        }

        private void WriteTimeStamp(ref int curPos, ref Byte[] tagDataBytes)
        {
            int head = 32;							// reserve 32 chars
            Byte[] val;
            char c = '\0';
            //TimeStamp need to truncated to 32 chars (32 bytes) only in case it is longer then 32 chars

            for (int i = 0; i < head; ++i)
            {
                if (i < TimeStamp.Length)
                {
                    c = TimeStamp[i];
                }
                else
                {
                    c = '\0';
                }

                // Two bytes per char, as in WriteName, so the field takes 64 bytes.
                val = BitConverter.GetBytes(c);
                val.CopyTo(tagDataBytes, curPos);
                curPos += val.Length;
            }
        }

        /// <summary>
        /// Sorts sortList in place with CompareClass, then adds the items whose uppercased text
        /// starts with strFilter. The filter itself is not uppercased, so letters match only when
        /// it is given in upper case. A null filter adds every item.
        /// </summary>
        private void SortAndAddArrayToCollection(ArrayList sortList, IList list, string strFilter)
        {
            sortList.Sort(new CompareClass());
            for (int i = 0; i < sortList.Count; ++i)
            {
                if (strFilter == null || sortList[i].ToString().ToUpper().IndexOf(strFilter) == 0)
                {
                    list.Add(sortList[i]);
                }
            }
        }
        #endregion Private Methods

        #region DataTypes.in file access methods
        /// <summary>
        /// Populate instance variables from DataTypes.in file
        /// </summary>
        /// <param name="moduleDT">The stream of the DataTypes.in to read</param>
        private void LoadModuleDataTypes(Stream moduleDT)
        {
            m_ModuleDT = new Hashtable(47 + 36);
            // Any exception ends loading silently and keeps the entries read so far. A repeated
            // type name makes Hashtable.Add throw, which stops the load at that point.
            try
            {
                StreamReader sr = new StreamReader(moduleDT);
                string curLine;

                while ((curLine = sr.ReadLine()) != null)
                {
                    ArrayList dt;

                    if ((dt = ReadDataType(sr, curLine)) != null)
                    {
                        // The first item is the name; the rest, the member pairs, is what gets
                        // stored.
                        string key = (string)dt[0];

                        dt.RemoveAt(0);
                        m_ModuleDT.Add(key, dt);
                    }
                }
                sr.Close();
            }
            catch
            {
            }
        }

        private void LoadPreDefinedDataTypes(Stream preDefine)
        {
            m_PredefinedDTAll = new ArrayList(47 + 36);
            // As in LoadModuleDataTypes, an exception stops loading silently. Repeated names are
            // allowed here because entries go into a list.
            try
            {
                StreamReader sr = new StreamReader(preDefine);
                string curLine;

                while ((curLine = sr.ReadLine()) != null)
                {
                    PredefinedDataType dt;

                    if ((dt = ReadPredefinedDataType(sr, curLine)) != null)
                    {
                        if (dt.versionMin == 0) //ok to not provide a minimum. Default to Drive definition
                        {
                            dt.versionMin = m_DefVersionMin;
                        }
                        if (dt.versionMax == 0) //ok to not provide a maximum. Default to Drive definition
                        {
                            dt.versionMax = m_DefVersionMax;
                        }

                        m_PredefinedDTAll.Add(dt);
                    }
                }
                sr.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads one option of the form Title:=Value, such as VersionMin:=16. Text without := is
        /// ignored, and unknown titles change nothing. A non-numeric value throws, and the loader's
        /// catch then ends the load.
        /// </summary>
        private static void ParseDTHeaderInfo(string info, PredefinedDataType dt)
        {
            string strTitle = null;
            int nValue = 0;
            int pos = info.IndexOf(":=");

            if (pos == -1)
            {
                return;
            }
            strTitle = info.Substring(0, pos);
            nValue = Int32.Parse(info.Substring(pos + 2));

            if (strTitle == "VersionMin") //Getting for V2 not relevant for V1
            {
                dt.versionMin = (ushort)nValue;
                return;
            }

            if (strTitle == "VersionMax") //Getting for V2 not relevant for V1
            {
                dt.versionMax = (ushort)nValue;
                return;
            }

            if (strTitle == "Attribute") //Getting for V2 not relevant for V1
            {
                dt.attribute = (ushort)nValue;                
            }
        }

        /// <summary>
        /// Read a declared predefined datatype definition from the stream
        /// </summary>
        /// <param name="sr">The stream to read the ASCII datatype definition from</param>
        /// <param name="curLine">The current header line</param>
        /// <return>
        ///		The datatype found in the header - or null if not found
        /// </return>
        private static PredefinedDataType ReadPredefinedDataType(StreamReader sr, string curLine)
        {
            // Any line containing "DATATYPE " counts as a header, but the name is read from a
            // fixed offset after the keyword, so the keyword must start the line.
            if (curLine.IndexOf("DATATYPE ") == -1)
            {
                return null;
            }

            PredefinedDataType retTagDT = new PredefinedDataType();
            int pos = 0;

            //read datatype name
            pos = curLine.IndexOf(" ", "DATATYPE ".Length);

            if (pos == -1)
            {
                pos = curLine.Length;
            }

            // DATATYPE MyType (...) gives MyType, ending at the next space or at the line end.
            retTagDT.name = curLine.Substring("DATATYPE ".Length, pos - "DATATYPE ".Length);

            //read and split options
            pos = curLine.IndexOf("(");

            if (pos != -1)
            {
                int pos1 = curLine.IndexOf(")");

                if (pos1 != -1 && pos < pos1)
                {
                    // Keeps the options between the first '(' and the first ')', with spaces
                    // removed.
                    curLine = curLine.Substring(pos + 1, pos1 - pos - 1);
                    curLine = curLine.Replace(" ", ""); //strip spaces from options
                    char[] seperators = new char[1];
                    seperators[0] = ',';
                    pos = curLine.IndexOfAny(seperators);
                    // Splits on commas. VersionMin:=16,VersionMax:=20,Attribute:=3 first yields
                    // VersionMin:=16; the rest then starts with a comma, which the next piece
                    // skips to give VersionMax:=20. When no comma follows, the leading comma is
                    // dropped and Attribute:=3 is handled after the loop.
                    while (pos != -1)
                    {
                        string info;

                        if (curLine[0] == ',')
                        {
                            info = curLine.Substring(1, pos - 1);
                        }
                        else
                        {
                            info = curLine.Substring(0, pos);
                        }
                        ParseDTHeaderInfo(info, retTagDT);

                        curLine = curLine.Remove(0, pos);
                        pos = curLine.IndexOfAny(seperators, 1);
                        if (pos == -1 && curLine[0] == ',')
                        {
                            curLine = curLine.Remove(0, 1);
                        }
                    }
                    // Handles the last option, or the only one.
                    ParseDTHeaderInfo(curLine, retTagDT);
                }
            }

            //read data members
            retTagDT.memberList = new ArrayList();
            // The member lines follow the header line directly.
            ReadDTMembers(sr, retTagDT.memberList);
            return retTagDT;
        }

        /// <summary>
        /// Reads member lines up to END_DATATYPE and appends each visible member as a name, then a
        /// type. SINT Flags; gives Flags and SINT; DINT Data[10]; gives Data and DINT[10], because
        /// the array part moves from the name to the type.
        /// </summary>
        private static void ReadDTMembers(StreamReader sr, ArrayList dtMembersList)
        {
            string curLine;

            int pos = 0;

            while ((curLine = sr.ReadLine()) != null)			// Read the file and display it line by line.
            {
                curLine = curLine.Trim();

                //If at end, done
                if (curLine.IndexOf("END_DATATYPE") != -1)
                {
                    return;
                }

                //if member is not hidden
                if (curLine.IndexOf("Hidden := 1") == -1)
                {
                    //Read the data type
                    pos = curLine.IndexOf(" ");

                    // The type ends at the first space, so every member line needs one.
                    string dataType = curLine.Substring(0, pos);

                    //Change any data type to BOOL
                    if (dataType == "BIT")
                    {
                        dataType = "BOOL";
                    }

                    //Remove the data type from the string
                    curLine = curLine.Remove(0, pos + 1);

                    //Read the data name (stopping at the first space or semi-colon)
                    pos = curLine.IndexOf(" ");
                    if (pos == -1)
                    {
                        pos = curLine.IndexOf(";");
                    }
                    if (pos == -1)
                    {
                        pos = curLine.Length;
                    }

                    string item = curLine.Substring(0, pos);

                    pos = item.IndexOf("[");

                    if (pos != -1)
                    {
                        dataType = dataType + item.Substring(pos);

                        item = item.Remove(pos, item.Length - pos);
                    }

                    dtMembersList.Add(item);
                    dtMembersList.Add(dataType);
                }
            }
        }

        /// <summary>
        /// Read a declared datatype from a datatype definition from the stream
        /// </summary>
        /// <param name="sr">The stream to read the ASCII datatype definition from</param>
        /// <param name="curLine">The current header line</param>
        /// <return>
        ///		The datatype name followed by its members - or null if not found
        /// </return>
        private static ArrayList ReadDataType(StreamReader sr, string curLine)
        {
            // Returns the name followed by the member pairs, the layout LoadModuleDataTypes
            // splits. Headers are recognized as in ReadPredefinedDataType, but options after the
            // name are not read.
            if (curLine.IndexOf("DATATYPE ") == -1)
            {
                return null;
            }

            ArrayList dtMembersList = new ArrayList();
            int pos = curLine.IndexOf(" ", "DATATYPE ".Length);

            if (pos == -1)
            {
                pos = curLine.Length;
            }
            dtMembersList.Add(curLine.Substring("DATATYPE ".Length, pos - "DATATYPE ".Length));
            ReadDTMembers(sr, dtMembersList);
            return dtMembersList;
        }

        private void LoadModuleDefine(Stream moduleDefine)
        {
            m_ModuleDefine = new Hashtable(83);
            // Expects an optional IGNORE block and then MODULE blocks. A malformed block or an
            // exception ends loading and keeps the modules read so far.
            try
            {
                StreamReader sr = new StreamReader(moduleDefine);
                string curLine;

                if (ReadModuleIgnore(sr) == false)
                {
                    return;
                }
                while ((curLine = sr.ReadLine()) != null)
                {
                    if (ReadModule(sr, curLine) == false)
                    {
                        return;
                    }
                }
                sr.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the first line. If it opens an IGNORE block, each trimmed line up to END_IGNORE
        /// becomes a key; otherwise the line is passed to ReadModule. Reaching the end of the
        /// stream is not an error.
        /// </summary>
        private bool ReadModuleIgnore(StreamReader sr)
        {
            string curLine = sr.ReadLine();

            m_ModuleIgnore = new Hashtable();
            if (curLine == null || curLine.IndexOf("IGNORE") == -1)
            {
                //no ignore section: the line may start the first module
                return curLine == null || ReadModule(sr, curLine);
            }

            while ((curLine = sr.ReadLine()) != null)
            {
                curLine = curLine.Trim();
                if (curLine.IndexOf("END_IGNORE") != -1)
                {
                    return true;
                }
                m_ModuleIgnore.Add(curLine, null);
            }
            return true;
        }

        /// <summary>
        /// Skips lines without MODULE and reports success. A block is a CAT_NUMBER section, then
        /// the data type section read by Module.ReadDTDefine, then connection lines until
        /// END_MODULE, when the one Module object is stored under each catalog key.
        /// </summary>
        private bool ReadModule(StreamReader sr, string curLine)
        {
            if (curLine.IndexOf("MODULE") == -1)
            {
                return true;
            }

            ArrayList catNumList = new ArrayList();
            ArrayList revisionList;

            if (ReadCatNumber(sr, catNumList, out revisionList) == false)
            {
                return false;
            }
            Module module = new Module();
            if (module.ReadDTDefine(sr) == false)
            {
                return false;
            }

            //Read until we find END_MODULE
            while ((curLine = sr.ReadLine()) != null)
            {
                if (curLine.IndexOf("END_MODULE") != -1)
                {
                    foreach (string catNum in catNumList)
                    {
                        string key;
                        string[] vsCatNum = catNum.Split(new char[] { ' ' });

                        if (vsCatNum.Length == 3) //cat Num + Rack Vendor + Module Type
                        {
                            key = vsCatNum[0];
                            RackInfo rackInfo = new RackInfo(vsCatNum[1], vsCatNum[2]);
                            module.RackInfos.Add(key, rackInfo);
                            module.HaveRack = true;
                        }
                        else if (vsCatNum.Length == 1) //cat Num
                        {
                            key = catNum;
                        }
                        else
                        {
                            return false;
                        }

                        // A revision block needs its catalog number already defined by an earlier
                        // block without revisions. That earlier module is marked HaveRevision, and
                        // this one is stored only under catalog!revision keys.
                        if (revisionList != null)
                        {
                            Module moduleTemp = (Module)m_ModuleDefine[key];

                            if (moduleTemp == null)
                            {
                                return false;
                            }
                            moduleTemp.HaveRevision = true;
                            foreach (string revision in revisionList)
                            {
                                string keyRevision = key + "!" + revision;

                                // Hashtable.Add throws on a key seen before, and the loader's
                                // catch then ends loading.
                                m_ModuleDefine.Add(keyRevision, module);
                            }
                        }
                        else
                        {
                            m_ModuleDefine.Add(key, module);
                        }
                    }
                    return true;
                }
                // Any other line is passed to the module as a connection line.
                module.ReadConn(sr, curLine);
            }
            // The stream ending inside a module block fails.
            return false;
        }
        
        /// <summary>
        /// The line after MODULE must contain CAT_NUMBER. Each following trimmed line is a catalog
        /// entry until END_CAT_NUMBER, and an optional REVISION to END_REVISION block fills
        /// revisionList. The stream ending before END_CAT_NUMBER fails.
        /// </summary>
        private bool ReadCatNumber(StreamReader sr, ArrayList catNumList, out ArrayList revisionList)
        {
            string curLine = sr.ReadLine();
            
            revisionList = null;
            if (curLine == null || curLine.IndexOf("CAT_NUMBER") == -1)
            {
                return false;
            }

            while ((curLine = sr.ReadLine()) != null)			// Read the file and display it line by line.
            {
                curLine = curLine.Trim();

                if (curLine.IndexOf("END_CAT_NUMBER") != -1)
                {
                    return true;
                }

                if (curLine.IndexOf("REVISION") != -1)
                {
                    revisionList = new ArrayList();
                    while ((curLine = sr.ReadLine()) != null)
                    {
                        curLine = curLine.Trim();
                        if (curLine.IndexOf("END_REVISION") != -1)
                        {
                            break;
                        }
                        revisionList.Add(curLine);
                    }
                    continue;
                }
                
                catNumList.Add(curLine);
            }
            return false;
        }

        /// <summary>
        /// Compares a type's predefined entries between usOldVersion and the current PLCVersion. An
        /// entry with exactly the default range gives UNCHANGED, one covering the old version is
        /// passed over, and one covering only the new version gives CHANGED. No entry with the name
        /// gives NOT_PREDEFINE, and any other outcome gives REMOVED. With ranges 11..15 and 16..20,
        /// neither the default, old 15 and new 16 give CHANGED.
        /// </summary>
        private PREDEFINED_VERSION_STATUS DetectPreDefinedVersionChange(DataTypeEntry dt, ushort usOldVersion)
        {
            bool bFoundDefine = false;
            for (int i = 0; i < m_PredefinedDTAll.Count; i++)
            {
                PredefinedDataType predDt = (PredefinedDataType)m_PredefinedDTAll[i];
                if (predDt.name == dt.Name)
                {
                    bFoundDefine = true;
                    if (predDt.versionMin == m_DefVersionMin &&
                        predDt.versionMax == m_DefVersionMax)
                    {
                        //no change
                        return (PREDEFINED_VERSION_STATUS.UNCHANGED);
                    }
                    else if (predDt.versionMin <= usOldVersion && usOldVersion <= predDt.versionMax)
                    {
                        //included in old version
                    }
                    else if (predDt.versionMin <= m_PLCVersion && m_PLCVersion <= predDt.versionMax)
                    {
                        //inlcude in new version
                        return (PREDEFINED_VERSION_STATUS.CHANGED);
                    }
                }
            }
            if (bFoundDefine == false)
            {
                return (PREDEFINED_VERSION_STATUS.NOT_PREDEFINE);
            }

            return (PREDEFINED_VERSION_STATUS.REMOVED);
        }

        #endregion
    }
}
