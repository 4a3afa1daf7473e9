/*
 * Reads a controller export text file line by line and loads its data types, module tags,
 * controller and program tags and aliases into the DriverStorage passed to the constructor.
 * ImportFile checks the extension and, when the storage holds no tags yet, names the storage after
 * the file; ImportL5K then walks a section state machine: general info, data types, modules,
 * controller tags, programs and program tags, and stops at the first task line. Data types whose
 * member types are not yet known are held back and retried when the module section starts. Aliases
 * are collected with their scope and resolved only after the whole file is read, in repeated
 * passes. Problems are gathered into local flat lists of fixed-size records instead of being
 * thrown.
 */
using System.Collections;
using System.IO;
using System.Globalization;

namespace CYTANOR
{   
    /// <summary>
    /// Imports L5K controller export files into the driver storage.
    /// </summary>
    public class ParserEngine
    {
        /// <summary>
        /// Storage that receives every parsed item and is also queried for existing data types,
        /// tags, scopes, racks and module definitions; set once by the constructor and shared by
        /// all methods.
        /// </summary>
        DriverStorage m_DriverStorage;
        /// <summary>
        /// Constructor
        /// </summary>
        public ParserEngine(DriverStorage driverStorage)
        {
            m_DriverStorage = driverStorage;
        }

        /// <summary>
        /// Sets the storage version only while it is still 0, so the first imported file decides it
        /// and later files leave it alone. The value is clamped into
        /// Define.DefPLCVerMin..DefPLCVerMax. For example, a file at v20 with 20 in range stores
        /// 20. A file version of 0 leaves the storage version at 0, because the first test fails
        /// when both are 0.
        /// </summary>
        private bool VersionValidation(ushort versionNew)
        {
            if(m_DriverStorage.PLCVersion != versionNew && m_DriverStorage.PLCVersion == 0)
            {
                if(versionNew > Define.DefPLCVerMax)
                    m_DriverStorage.PLCVersion = Define.DefPLCVerMax;
                else if(versionNew < Define.DefPLCVerMin)
                    m_DriverStorage.PLCVersion = Define.DefPLCVerMin;
                else if(versionNew == 14)
                    m_DriverStorage.PLCVersion = 15;
                else
                    m_DriverStorage.PLCVersion = versionNew;
            }

            return true;
        }

        /// <summary>
        /// Returns the result of ImportL5K for a case-insensitive "L5K" extension and false for any
        /// other extension. The storage name is taken from the file only when the storage has no
        /// tags, so importing into a filled storage keeps its name.
        /// </summary>
        public bool ImportFile(string strFileName)
        {
            string strExt = strFileName.Substring(strFileName.LastIndexOf(".") + 1);
           
            if(m_DriverStorage.TagCount == 0)
            {	
                // Both separators are searched so backslash and forward-slash paths both work;
                // with no separator, -1 + 1 gives 0 and the name starts at the beginning. Example:
                // "C:\proj\Line1.L5K" gives start 8 and length 5, so the name is "Line1".
                int start = strFileName.LastIndexOfAny(new char[] { '\\', '/' }) + 1;
                int end = strFileName.LastIndexOf(".") - start;
                string strName = strFileName.Substring(start, end);
                m_DriverStorage.Name = strName;
            }

            bool ret = true;

            // The third argument of string.Compare turns on ignoreCase, so "l5k" and "L5k" are
            // accepted too.
            if(string.Compare(strExt, "L5K", true) == 0)
            {
                ret = ImportL5K(strFileName);
            }
            else
                ret = false;

            return ret;
        }


        /// <summary>
        /// Decodes dollar escapes in quoted export text: "$$" gives "$", "$Q" gives a double quote,
        /// "$T" a tab and "$N" a newline. Any other "$x" keeps the "$" and handles x on the next
        /// pass, and a lone trailing "$" is kept. Example: "A$QB$$C" becomes A"B$C.
        /// </summary>
        private string ProcessDollarEscape(string strOrg)
        {
            // Fast path: text with no "$" is returned as is, without building a new string.
            if(strOrg.IndexOf('$') == -1)
                return strOrg;
            else
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(strOrg.Length);
                for(int i=0; i < strOrg.Length; i++)
                {
                    if(strOrg[i] != '$')
                        sb.Append(strOrg[i]);
                    else if(i + 1 == strOrg.Length)
                        sb.Append(strOrg[i]);
                    else
                    {
                        switch(strOrg[i+1])
                        {
                            case '$':
                                sb.Append('$');
                                // Skips the escape letter that was just used, so it is not copied
                                // again on the next pass.
                                i++;
                                break;
                            case 'Q':
                                sb.Append('"');
                                i++;
                                break;
                            case 'T':
                                sb.Append('\t');
                                i++;
                                break;
                            case 'N':
                                sb.Append('\n');
                                i++;
                                break;
                            // The next character is not consumed here, so an unknown escape such
                            // as "$X" comes out as "$X".
                            default:
                                sb.Append(strOrg[i]);
                                break;
                        }
                    }
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Builds a flat list of key/text pairs from the attribute block of a tag line. The data
        /// description comes first under the key "!Top", then each COMMENT.key entry in the order
        /// it appears. Example: (Description := "Motor", COMMENT.#00007 := "READ COUNTER") gives
        /// ["!Top", "Motor", "#00007", "READ COUNTER"]. Returns null when nothing is found, and
        /// ImportTag treats that as no comment.
        /// </summary>
        private ArrayList GetCommentListForTagAlias(string curLine)
        {
            //COMMENT.#00007 := "READ COUNTER";

            ArrayList commentList = new ArrayList();

            int start = curLine.IndexOf('(');
            // Lines without "(" have no attribute block, so the method skips to the end and
            // returns null.
            if(start != -1) // attribute exists
            {
                string strAttr = curLine.Substring(start + 1);
                // The last ")" closes the block, so parentheses inside quoted text before it stay
                // in the attribute string.
                start = strAttr.LastIndexOf(')');
                if(start != -1)
                    strAttr = strAttr.Substring(0, start);

                //Data Description first
                start = strAttr.IndexOf("Description := \"");
                if(start != -1)
                {
                    strAttr = strAttr.Substring(start + "Description := \"".Length);
                    start = strAttr.IndexOf('"');
                    if(start != -1)
                    {
                        // The "!Top" key marks the tag's own description, as opposed to member
                        // comments keyed by their member path.
                        commentList.Add("!Top");
                        commentList.Add(ProcessDollarEscape(strAttr.Substring(0, start)));
                        strAttr = strAttr.Substring(start + 1);
                    }
                }
            
                //find comment 
                while(true)
                {
                    // Each match cuts strAttr past the marker, so the text shrinks on every pass
                    // and the loop ends once no "COMMENT." is left. When the ":= \"" part is
                    // missing, the key is dropped and the search goes on.
                    start = strAttr.IndexOf("COMMENT.");
                    if(start == -1)
                        break;
                    strAttr = strAttr.Substring(start + "COMMENT.".Length);
                    start = strAttr.IndexOf(" ");
                    // The key is the text between "COMMENT." and the next space, such as "#00007".
                    string strKey = strAttr.Substring(0, start);
                    start = strAttr.IndexOf(":= \"");
                    if(start != -1)
                    {
                        strAttr = strAttr.Substring(start + ":= \"".Length);
                        start = strAttr.IndexOf('"');
                        if(start != -1)
                        {
                            commentList.Add(strKey);
                            commentList.Add(ProcessDollarEscape(strAttr.Substring(0, start)));
                            strAttr = strAttr.Substring(start + 1);
                        }
                    }
                }
            }

            if(commentList.Count == 0)
                return null;
            else
                return commentList;
        }

        /// <summary>
        /// Drives the whole import through a FILE_SECTION state machine. Each trimmed line is
        /// checked against the section blocks in order, so a line that switches section can also be
        /// handled by the next block in the same pass unless a continue stops it. Helpers such as
        /// ReadDataType, ImportModuleDefine and InsureLineEndsWith read further lines from the same
        /// reader, which moves the loop forward. Returns false on any exception, and whatever was
        /// added to the storage before the failure stays there.
        /// </summary>
        private bool ImportL5K(string strFile)
        {
            StreamReader sr = null;	
            try
            {
                sr = new StreamReader(strFile);
                string curLine, strInst;
                
                // Aliases are held back as flat records of four entries: alias name, target text,
                // scope index as a string, and the comment list (which may be null).
                ArrayList aliasList = new ArrayList();
                // Unresolved aliases, stored as triples of name, target and scope.
                ArrayList aliasFailedList = new ArrayList();
                // Module failures, stored as pairs of device name and reason or catalog number.
                ArrayList moduleFailedList = new ArrayList();
                // Pairs of tag name and scope index for existing tags whose array size or data
                // type changed on import.
                ArrayList tagReplacedList = new ArrayList();
                // Triples of tag name, data type name and scope index for tags that could not be
                // added.
                ArrayList tagFailedList = new ArrayList();
                // Passed to ImportDataType as its replaced list, where CollectRelatedDT fills it
                // when an existing data type changes shape; later used to collect tags affected by
                // those changes.
                ArrayList tagMemberAppliedList = new ArrayList();
                // Data type lists that could not be added yet because a member type was missing or
                // the name is an internal one; retried when the module section begins.
                ArrayList failedStructList = new ArrayList();
                // Shared with every AddDataType call of this import.
                Hashtable invalidDataTypes = new Hashtable(47);
                FILE_SECTION curSection = FILE_SECTION.GENERALINFO;
                int dataTypeImportCount = 0;
                int tagImportCount = 0;
                int aliasImportCount = 0;
                int moduleImportCount = 0;
                // Scope index 0 is the controller scope; the PROGRAM section switches
                // programScopeIndex to the index of the current program.
                Scope programScope = null;
                int programScopeIndex = 0;            

                ArrayList oldDTNames;
                // Existing names are captured before anything is added, so the replacement
                // tracking can compare against what was there before this file.
                m_DriverStorage.GetDataTypeNames(out oldDTNames);
                ArrayList oldTagNames;
                m_DriverStorage.GetTagNames(out oldTagNames);

                while ((curLine=sr.ReadLine())!=null)
                {
                    curLine=curLine.Trim();

                    if(curSection == FILE_SECTION.GENERALINFO)
                    {
                        // Must match the header exactly, including the three spaces before ":=";
                        // lines before it are ignored.
                        const string versionHead = "Version   := RSLogix 5000 v";
                        int pos = curLine.IndexOf(versionHead);
                        if(pos != -1)
                        {
                            curLine = curLine.Substring(versionHead.Length);
                            // InvariantCulture makes "." the decimal point whatever the machine's
                            // locale. The cast then drops the fraction, so "20.11" becomes version
                            // 20. Any extra text after the number makes Parse throw, and the catch
                            // turns that into false.
                            float fVersion = float.Parse(curLine, CultureInfo.InvariantCulture);
                            ushort version = (ushort)fVersion;
                            if(!VersionValidation(version))
                            {
                                sr.Close();
                                return false; // version compatible issue
                            }

                            // After the version line, data types are expected next.
                            curSection = FILE_SECTION.DATATYPES;
                            continue;
                            //jump to next line
                        }
                    }

                    //FILE_SECTION.DATATYPES
                    if(curSection == FILE_SECTION.DATATYPES)
                    {
                        ArrayList dataTypeList;
                        
                        // ReadDataType returns null for lines that do not start a data type and
                        // otherwise consumes lines up to END_DATATYPE.
                        if((dataTypeList = ReadDataType(sr, curLine)) != null)
                        {
                            // ALL imports both new types and types that already exist in the
                            // storage.
                            ImportDataType(dataTypeList, tagMemberAppliedList, failedStructList, oldDTNames, invalidDataTypes, IMPORT_DATA_RANGE.ALL, true, ref dataTypeImportCount);
                        }

                        // The first line that mentions MODULE ends the data type section. The
                        // deferred types are retried once here, so types that depend on later
                        // types still get added before any module or tag needs them. Without
                        // continue, the same line falls through to the module block and is parsed
                        // as the first module.
                        if(curLine.IndexOf("MODULE") != -1)
                        {
                            curSection = FILE_SECTION.MODULES;
                            failedStructList = RetryFailedDataType(failedStructList, invalidDataTypes, true, ref dataTypeImportCount);
                        }
                    }

                    ArrayList tagArray;
                    
                    //FILE_SECTION.MODULES
                    if(curSection == FILE_SECTION.MODULES)
                    {
                        // ImportModuleDefine reads ahead to END_MODULE and returns tag templates
                        // as name/type pairs; a leading "!" on a name marks an alias.
                        if(ImportModuleDefine(sr, curLine, out tagArray, moduleFailedList))
                        {
                            moduleImportCount++;
                        }

                        if(tagArray != null)
                        {
                            for(int ti = 0; ti < tagArray.Count; ti+=2)
                            {
                                string name = tagArray[ti].ToString();
                                bool bIsAlias;
                                // The marker is the first character, and Substring(1) strips it
                                // before the tag is added as an alias.
                                if(name.IndexOf("!") != -1)
                                {
                                    name = name.Substring(1);
                                    bIsAlias = true;
                                }
                                else
                                    bIsAlias = false;

                                // Tags made from modules always go into controller scope 0.
                                if(ImportTag(name, tagArray[ti + 1].ToString(), 0, tagFailedList, tagReplacedList, IMPORT_DATA_RANGE.ALL, true, bIsAlias, null))
                                    tagImportCount ++;
                            }
                        }

                        //coming to tag section
                        if(curLine == "TAG")
                        {
                            curSection = FILE_SECTION.TAGS;
                            continue;
                        }
                    }

                    //FILE_SECTION.TAGS
                    if(curSection == FILE_SECTION.TAGS)
                    {
                        string strType;
                        
                        // END_TAG closes the controller tags; program headers are expected next.
                        if(curLine == "END_TAG")
                        {
                            curSection = FILE_SECTION.PROGRAM;
                            continue;
                        }

                        // The tag name is everything before the first space. Example: "Alarm OF
                        // Local:1:I.Data (…" gives "Alarm" with target "Local:1:I.Data", and
                        // "Count : DINT (…" gives "Count" with type "DINT" after skipping " : ".
                        int pos = curLine.IndexOf(" ");
                        strInst = curLine.Substring(0, pos);

                        if(curLine.IndexOf(" OF ") != -1)
                        {
                            // Skips " OF " (four characters) to reach the alias target, which runs
                            // up to the next space.
                            pos += 4;
                            strType = curLine.Substring(pos, curLine.IndexOf(" ", pos) - pos);
                            // Joins continuation lines until the statement ends with ";", so
                            // attribute blocks spread over several lines can be scanned for
                            // comments.
                            curLine = InsureLineEndsWith(sr, curLine, ';');
                            // Aliases are not imported yet because their targets may be defined
                            // later in the file or in another scope; they are resolved after
                            // reading ends.
                            aliasList.Add(strInst);
                            aliasList.Add(strType);
                            aliasList.Add(programScopeIndex.ToString());
                            ArrayList commentList = GetCommentListForTagAlias(curLine);
                            aliasList.Add(commentList);
                        }
                        else
                        {
                            // Skips " : " (three characters) to reach the data type name.
                            pos += 3;
                            strType = curLine.Substring(pos, curLine.IndexOf(" ", pos) - pos);
                            curLine = InsureLineEndsWith(sr, curLine, ';');
                            ArrayList commentList = GetCommentListForTagAlias(curLine);

                            if(ImportTag(strInst, strType, 0, tagFailedList, tagReplacedList, IMPORT_DATA_RANGE.ALL, true, false, commentList))
                                tagImportCount ++;
                        }
                        continue;
                    }

                    //FILE_SECTION.PROGRAM
                    if(curSection == FILE_SECTION.PROGRAM)
                    {
                        // A line starting with TASK ends the read loop; nothing after it is
                        // parsed.
                        if(curLine.IndexOf("TASK") == 0)
                            break; //Task section not needed.

                        // Example: "PROGRAM MainProgram (MAIN := …" is cut after "PROGRAM " and
                        // before " (", which leaves "MainProgram".
                        int pos = curLine.IndexOf("PROGRAM ");
                        if(pos != -1)
                        {
                            //Remove Program Comment
                            pos += "PROGRAM ".Length;
                            curLine = curLine.Substring(pos, curLine.Length - pos);
                            pos = curLine.IndexOf(" (");
                            if(pos != -1)
                                curLine = curLine.Substring(0, pos);

                            // make one program to one scope first
                            programScopeIndex = 1;
                            // With no scopes yet, a new scope is created and the index stays at 1.
                            if(m_DriverStorage.ScopeCount == 0)
                            {
                                programScope = new Scope();
                                m_DriverStorage.ScopeList.Add(programScope);
                            }
                            else
                            {
                                bool bFind = false;
                                foreach(Scope scope in m_DriverStorage.ScopeList)
                                {
                                    if(scope.Type == (ushort)SCOPE_TYPE.PROGRAM)
                                    {
                                        bFind = true;
                                        programScope = scope;
                                        break;
                                    }
                                    // Only scopes before the program scope add to the index; the
                                    // loop stops at the first PROGRAM-type scope.
                                    programScopeIndex += scope.Names.Count;
                                }
                                if(!bFind)
                                {
                                    programScope = new Scope();
                                    m_DriverStorage.ScopeList.Add(programScope);
                                }
                            }

                            bool bFoundName = false;
                            foreach(string name in programScope.Names)
                            {
                                if(name == curLine)
                                {
                                    bFoundName = true;
                                    break;
                                }
                                programScopeIndex ++;
                            }

                            // A program name that is already present keeps its existing index and
                            // is not added twice.
                            if(bFoundName)
                                continue;

                            programScope.Names.Add(curLine);
                            continue;
                            
                        }

                        //coming to program section
                        if(curLine == "TAG")
                        {
                            curSection = FILE_SECTION.PROGRAMTAGS;
                            continue;
                        }
                    }

                    //FILE_SECTION.PROGRAMTAGS
                    if(curSection == FILE_SECTION.PROGRAMTAGS)
                    {
                        string strType;
                        
                        if(curLine == "END_TAG")
                        {
                            // After a program's tags, the state goes back to PROGRAM so the next
                            // program header can be read.
                            curSection = FILE_SECTION.PROGRAM;
                            continue;
                        }

                        int pos = curLine.IndexOf(" ");
                        strInst = curLine.Substring(0, pos);

                        if(curLine.IndexOf(" OF ") != -1)
                        {
                            pos += 4;
                            strType = curLine.Substring(pos, curLine.IndexOf(" ", pos) - pos);
                            curLine = InsureLineEndsWith(sr, curLine, ';');
                            aliasList.Add(strInst);
                            aliasList.Add(strType);
                            aliasList.Add(programScopeIndex.ToString());
                            ArrayList commentList = GetCommentListForTagAlias(curLine);
                            aliasList.Add(commentList);
                        }
                        else
                        {
                            pos += 3;
                            strType = curLine.Substring(pos, curLine.IndexOf(" ", pos) - pos);
                            curLine = InsureLineEndsWith(sr, curLine, ';');
                            ArrayList commentList = GetCommentListForTagAlias(curLine);

                            // Program tags are stored under the current program's scope index,
                            // cast to ushort.
                            if(ImportTag(strInst, strType, (ushort)programScopeIndex, tagFailedList, tagReplacedList, IMPORT_DATA_RANGE.ALL, true, false, commentList))
                                tagImportCount ++;
                        }
                        continue;
                        
                    }
                }

                // The reader is closed before the post-processing, which only works on the
                // collected lists.
                sr.Close();

                // Aliases are resolved only now, when every tag from every scope is present, so
                // targets that appear later in the file can still be found.
                if(aliasList.Count > 0)
                    aliasImportCount += ImportAliasList(aliasList, aliasFailedList, tagFailedList, tagReplacedList, true, IMPORT_DATA_RANGE.ALL);

                // Related tags are collected only when an existing data type changed shape and the
                // storage had tags before this import.
                if(tagMemberAppliedList.Count != 0 && oldTagNames != null)
                {
                    m_DriverStorage.CollectRelatedTag(tagReplacedList, tagMemberAppliedList, oldTagNames);
                }
            }
            catch     
            {
                // Any exception during parsing, including parse failures in helpers, ends the
                // import with false after closing the reader.
                if(sr != null)
                    sr.Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Appends the following trimmed lines, with no separator, until the text ends with
        /// endMark. Example: "A : DINT (Description := \"x\"," followed by ") := 0;" becomes "A :
        /// DINT (Description := \"x\",) := 0;". LastIndexOf equals Length - 1 only when the last
        /// character is the mark.
        /// </summary>
        private string InsureLineEndsWith(StreamReader sr, string curLine, char endMark)
        {
            if(curLine.LastIndexOf(endMark) != curLine.Length - 1)
            {
                while((curLine = curLine + sr.ReadLine().Trim()) != null)
                {
                    if(curLine.LastIndexOf(endMark) == curLine.Length - 1)
                        break;
                }
            }

            return curLine;
        }

        /// <summary>
        /// Reads and throws away lines until one ends with endMark; nothing is returned, and only
        /// the reader position changes.
        /// </summary>
        private void ReadUntillLineEndsWith(StreamReader sr, string curLine, char endMark)
        {
            if(curLine.LastIndexOf(endMark) != curLine.Length - 1)
            {
                while((curLine = sr.ReadLine().Trim()) != null)
                {
                    if(curLine.LastIndexOf(endMark) == curLine.Length - 1)
                        break;
                }
            }
            return;
        }

        /// <summary>
        /// Returns null for lines that are not a DATATYPE header. Otherwise it returns a flat list:
        /// entry 0 is the type name (with "!" and the description if one exists), followed by a
        /// member name and member type for each member. Example: "DATATYPE Recipe (Description :=
        /// \"Mix\", …)" and the member "DINT Steps[10] (Description := \"Count\");" give
        /// ["Recipe!Mix", "Steps!Count", "DINT[10]"].
        /// </summary>
        private ArrayList ReadDataType(StreamReader sr, string curLine)
        {
            if(curLine.IndexOf("DATATYPE ") == -1)
                return null;

            int start;
            ArrayList dataTypeList = new ArrayList();

            // Data type name
            string strDataTypeName = curLine.Substring("DATATYPE ".Length, curLine.IndexOf(" ", "DATATYPE ".Length)- "DATATYPE ".Length);
            // The header's attribute block can span several lines; it is joined until the text
            // ends with ")".
            curLine = InsureLineEndsWith(sr, curLine, ')');
            
            start = curLine.IndexOf("Description := \"");
            if(start != -1)
            {
                curLine = curLine.Substring(start + "Description := \"".Length);
                start = curLine.IndexOf('"');
                if(start != -1)
                {
                    strDataTypeName = strDataTypeName + "!" + ProcessDollarEscape(curLine.Substring(0, start));
                }
            }

            dataTypeList.Add(strDataTypeName);
            
            // Sub items
            string strSubName, strSubType;
            while((curLine = sr.ReadLine()) != null)
            {
                curLine = curLine.Trim();

                // END_DATATYPE stops the member loop, so the reader is left just after the type.
                if(curLine.IndexOf("END_DATATYPE") != -1)
                    break;

                curLine = InsureLineEndsWith(sr, curLine, ';');

                // Hidden members are left out of the list completely, so member counts and
                // positions cover only visible members.
                if(curLine.IndexOf("Hidden := 1") != -1)
                {
                    continue;
                }
                            
                start = curLine.IndexOf(" ");
                strSubType = curLine.Substring(0, start);
                // BIT members are stored under the BOOL type.
                if(strSubType == "BIT")
                    strSubType = "BOOL";
                // Removes the type and its following space, so the member name is at the start.
                curLine = curLine.Remove(0, start + 1);
                
                start = curLine.IndexOf(" ");
                // A member with no attributes, such as "DINT Value;", has no space after its name,
                // so the name ends at ";".
                if(start == -1)
                    start = curLine.IndexOf(";");
                strSubName = curLine.Substring(0, start);
                
                // The array suffix moves from the name to the type: "Steps[10]" gives name "Steps"
                // and type "DINT[10]"; the bracket text is copied as is.
                start = strSubName.IndexOf("[");
                if(start != -1)
                {
                    strSubType += strSubName.Substring(start);
                    strSubName = strSubName.Remove(start, strSubName.Length - start);
                }

                // Data description
                start = curLine.IndexOf("Description := \"");
                if(start != -1)
                {
                    curLine = curLine.Substring(start + "Description := \"".Length);
                    start = curLine.IndexOf('"');
                    if(start != -1)
                    {
                        strSubName = strSubName + "!" + ProcessDollarEscape(curLine.Substring(0, start));
                    }
                }

                dataTypeList.Add(strSubName);
                dataTypeList.Add(strSubType);
            }

            return dataTypeList;
        }


        /// <summary>
        /// Adds one tag, or replaces it, in the given scope. It fails with a (name, data type,
        /// scope) triple in tagFailedList when the type text cannot be parsed, when the from-export
        /// flag is set and the base type is internal, or when the storage does not know the type.
        /// The range limits the import: NEW skips tags that already exist and EXISTING skips tags
        /// that do not. The return value tells callers whether the tag was actually stored.
        /// </summary>
        private bool ImportTag(string strTagName, string strDataType, ushort scopeIndex, 
            ArrayList tagFailedList, ArrayList tagReplacedList,
            IMPORT_DATA_RANGE range, bool bFromRSLogix, bool bIsAlias, 
            ArrayList cmtLst)
        {
            TagEntry tagEntry = new TagEntry();
            tagEntry.Name = strTagName;
            tagEntry.ScopeIndex = scopeIndex;
            
            if(bIsAlias)
                tagEntry.IsAlias = true;
	
            string strDTName;
            // ParseDataTypeArray splits the type text into array information on the entry and the
            // base type name in strDTName, which is the name used for all later lookups.
            if(!tagEntry.ParseDataTypeArray(strDataType, out strDTName))
            {
                tagFailedList.Add(tagEntry.Name);
                tagFailedList.Add(strDTName);
                tagFailedList.Add(scopeIndex.ToString());
                return false;
            }

            if(bFromRSLogix && CheckInternalDTName(strDTName))
            {
                tagFailedList.Add(tagEntry.Name);
                tagFailedList.Add(strDTName);
                tagFailedList.Add(scopeIndex.ToString());
                return false;
            }

            uint nDTIndex;
            if(!m_DriverStorage.ConfirmDataType(strDTName, out nDTIndex))
            {
                tagFailedList.Add(strTagName);
                tagFailedList.Add(strDTName);
                tagFailedList.Add(scopeIndex.ToString());
                return false;
            }
            // The storage index of the data type is kept as a ushort on the tag.
            tagEntry.DataType = (ushort)nDTIndex;

            // Confirm existing tag with the same name
            string strKey = scopeIndex.ToString("X4") + "!" + tagEntry.Name;
            int indexTag = m_DriverStorage.GetTagIndex(strKey);
            if(indexTag != -1)
            {
                if(range == IMPORT_DATA_RANGE.NEW)
                {
                    return false;
                }                

                TagEntry existingTag = m_DriverStorage.GetTag(strKey);
                DataTypeEntry existingDT = m_DriverStorage.GetDataType(existingTag.DataType);
                // A replacement is recorded only when the array form or the base type changes; an
                // identical redefinition is deleted and added again without being listed.
                if(tagEntry.NameWithArray != existingTag.NameWithArray
                    || strDTName != existingDT.Name)
                {
                    // Contains looks only at names, so a name that is already listed for any scope
                    // is not added again.
                    if(!tagReplacedList.Contains(existingTag.Name))
                    {
                        tagReplacedList.Add(existingTag.Name);
                        tagReplacedList.Add(scopeIndex.ToString());
                    }
                }
            
                // The old tag is removed before AddTag, so the new definition replaces it instead
                // of sitting beside it.
                m_DriverStorage.DeleteTag((ushort)indexTag);
            }
            else if(range == IMPORT_DATA_RANGE.EXISTING)
            {
                return false;
            }

            // Comments are attached only when the list has entries; a null or empty list leaves
            // the entry's comment untouched.
            if(cmtLst != null && cmtLst.Count > 0)
                tagEntry.Comment = cmtLst;

            m_DriverStorage.AddTag(tagEntry);
            return true;            
        }

		/// <summary>
		/// Resolves aliases in repeated passes until a pass imports none, so aliases whose targets
		/// only resolve after another alias is added still succeed in any file order. Example: with
		/// A OF B listed before B OF Tag1, and A resolvable only once B exists, pass 1 adds B, pass
		/// 2 adds A and pass 3 adds nothing and stops. Returns the number of aliases resolved.
		/// </summary>
		private int ImportAliasList(ArrayList aliasList, ArrayList aliasFailedList, ArrayList tagFailedList, ArrayList tagReplacedList, bool bFromRSLogix, IMPORT_DATA_RANGE range)
		{
			// Each alias takes four entries in aliasList, so the record count is Count / 4.
			int aliasCount = aliasList.Count / 4;
			bool[] aliasResolved = new bool[aliasCount];
			for(int i = 0; i < aliasCount; ++i)
				aliasResolved[i] = false;

			string instName, alias, dtName;
			ushort parentScope;

			// Repeat until no more aliases can be resolved.
			int importedAliasCount, count;
			do
			{
				importedAliasCount = 0;
				for(int i=0; i < aliasCount; ++i)
				{
					if(!aliasResolved[i])
					{
						instName = aliasList[i * 4].ToString();
						alias = aliasList[i * 4 + 1].ToString();
						// The scope index was stored as a decimal string when the alias was
						// collected and is parsed back here.
						parentScope = ushort.Parse(aliasList[i * 4 + 2].ToString());
						// GetDataTypeForAlias finds the data type text of the target in the parent
						// scope; aliases it cannot resolve yet wait for the next pass.
						if(m_DriverStorage.GetDataTypeForAlias(alias, parentScope, out dtName))
						{
							// The list size is noted first, so the triple added by a failed
							// ImportTag can be spotted and removed.
							count = tagFailedList.Count;
							if(ImportTag(instName, dtName, parentScope, tagFailedList, tagReplacedList, range, bFromRSLogix, true, (ArrayList)aliasList[i * 4 + 3]))
							{
								aliasResolved[i] = true;
								importedAliasCount++;
							}
							else if(count != tagFailedList.Count)
							{
								// Removes the failure triple just added, since the alias may still
								// succeed in a later pass; only aliases that never resolve are
								// reported, through aliasFailedList.
								tagFailedList.RemoveAt(tagFailedList.Count-1);
								tagFailedList.RemoveAt(tagFailedList.Count-1);
								tagFailedList.RemoveAt(tagFailedList.Count-1);
							}
						}
					}
				}

			}while(importedAliasCount != 0);

			// Add unresolved aliases into aliasFailedList
			importedAliasCount = 0;
			for(int i=0; i < aliasCount; ++i)
			{
				if(aliasResolved[i])
					importedAliasCount++;
				else if(range != IMPORT_DATA_RANGE.NEW) // aliases in new tags shouldn't be put into failed list
				{
					aliasFailedList.Add(aliasList[i * 4]);
					aliasFailedList.Add(aliasList[i * 4 + 1]);
					aliasFailedList.Add(aliasList[i * 4 + 2]);
				}
			}			
			return importedAliasCount;
		}

        // return valid dataType list
        private ArrayList RetryFailedDataType(ArrayList failedStructList, Hashtable invalidDataTypes, bool bFromRSLogix, ref int addCount)
        {
            int failedCount = failedStructList.Count;
            ArrayList newFailedList = new ArrayList();
            for(int i = 0; i < failedCount; i ++)
            {
                if(bFromRSLogix && CheckInternalDTName((string)((ArrayList)failedStructList[i])[0]))
                {
                    newFailedList.Add(failedStructList[i]);
                }
                else if(m_DriverStorage.AddDataType((ArrayList)failedStructList[i], invalidDataTypes) == DATATYPE_ERR.ERR_SUB_DT)
                {
                    newFailedList.Add(failedStructList[i]);
                }
                else
                    addCount ++;
            }
            // Recursion goes on only while a pass made progress, so it ends after at most one
            // level more than the number of deferred entries.
            if(failedCount != newFailedList.Count)
                newFailedList = RetryFailedDataType(newFailedList, invalidDataTypes, bFromRSLogix, ref addCount);

            return newFailedList;
        }

        /// <summary>
        /// Adds or updates one data type read by ReadDataType, or defers it into failedStructList.
        /// For an existing type, the member count and each member's type are compared with the new
        /// list; if either differs, CollectRelatedDT records the dependents in
        /// dataTypeReplacedList. The new definition is still passed to AddDataType unless the range
        /// skips it. dataTypeImportCount goes up only when AddDataType does not report a missing
        /// member type.
        /// </summary>
        private void ImportDataType(ArrayList dataTypeList, ArrayList dataTypeReplacedList, ArrayList failedStructList, ArrayList oldDTNames, Hashtable invalidDataTypes, IMPORT_DATA_RANGE range, bool bFromRSLogix, ref int dataTypeImportCount)
        {
	        string strDataTypeName = (string)dataTypeList[0];
	
	        // take out Data type name Description
	        int start = strDataTypeName.IndexOf('!');
	        // The description after "!" is dropped for the lookup, while the full entry stays in
	        // the list given to AddDataType.
	        if(start != -1)
		        strDataTypeName = strDataTypeName.Substring(0, start);

            // Internal type names are deferred rather than added; RetryFailedDataType keeps them
            // failed too when the from-export flag is set.
            if(bFromRSLogix && CheckInternalDTName(strDataTypeName))
            {
                failedStructList.Add(dataTypeList);
                return;
            }

            bool bImportData = true;
	    
	        DataTypeEntry existingDT = m_DriverStorage.GetDataType(strDataTypeName);
	        if(existingDT != null)
            {
                // already exist
                if(range == IMPORT_DATA_RANGE.NEW)
                {                                  
                    bImportData = false;
                }
                else
                {
                    bool bReplace = false;
                    // The list holds the name plus two entries per member, so 5 entries give 2
                    // members.
                    int numOfItems = (dataTypeList.Count-1)/2;

                    if(numOfItems != existingDT.SubItems.Count)
                    {
		                bReplace = true;
                    }

                    if(!bReplace)
                    {
                        for(int i = 0; i < numOfItems; i++)
			            {
                            SubEntry subEntry = (SubEntry)existingDT.SubItems[i];
                            DataTypeEntry dtEntry = m_DriverStorage.GetDataType(subEntry.DataType);

                            string strType;
                            // Only one dimension is formatted, giving "DINT[10]", the same form
                            // ReadDataType produces for a member array.
                            if(subEntry.ArrayDim != 0)
                            {
                                strType = string.Format("{0}[{1}]", dtEntry.Name, subEntry.ArrayDim);
                            }
                            else
                                strType = dtEntry.Name;

                            // Member i's type is at index (i+1)*2: member 0 at 2, member 1 at 4.
                            // Only types are compared, not member names.
                            if(strType != (string)dataTypeList[(i+1)*2])
                            {
				                bReplace = true;
				                break;
                            }
                        }
                    }

                    if(bReplace)
                    {
                        m_DriverStorage.CollectRelatedDT(dataTypeReplacedList, existingDT.Name, oldDTNames);
                    }
                }
            }
            else if(range == IMPORT_DATA_RANGE.EXISTING)
            {
                bImportData = false;
            }

            if(bImportData)
            {
                // ERR_SUB_DT defers the type so it can be retried once its member types exist; the
                // import count is not increased.
                if(m_DriverStorage.AddDataType(dataTypeList, invalidDataTypes) == DATATYPE_ERR.ERR_SUB_DT)
                {
                    failedStructList.Add(dataTypeList);
                    return;
                }
                dataTypeImportCount ++;
            }
        }

        /// <summary>
        /// Finds strItem in the line and returns the value after it. A value starting with a quote
        /// runs to the last quote on the line, and the quotes are then stripped. Any other value
        /// runs to the next space or, if there is none, to the last comma. Examples: "Parent :=
        /// \"Local\"," gives Local, and "Slot := 3," gives 3. Returns false when the key is missing
        /// or no end is found.
        /// </summary>
        private bool ReadItem(string curLine, string strItem, out string strValue)
        {
            strValue = null;
            int start = curLine.IndexOf(strItem);
            if(start != -1)
            {
                start += strItem.Length;
                
                int end;
                if(curLine[start] == '"')
                {
                    end = curLine.LastIndexOf('"');
                    if(end != -1)
                        end ++;
                }
                else
                {
                    end = curLine.IndexOf(' ', start);
                    if(end == -1)
                        end = curLine.LastIndexOf(',');
                }

                if(end == -1)
                    return false;

                strValue = curLine.Substring(start, end - start);

                // Strips a surrounding pair of quotes; unquoted values are returned as they are.
                if(strValue[0] == '"' && strValue[strValue.Length - 1] == '"')
                    strValue = strValue.Substring(1, strValue.Length - 2);

                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Parses one MODULE block and returns, through tagArray, the tags its definition produces
        /// as name/type pairs, with a "!" on alias names. The catalog number (and the revision when
        /// the storage has revision data for it) selects a definition, which is tried in this
        /// order: remote I/O, module in a known rack, rack adapter, port connection, generic.
        /// Returns true with a null tagArray for modules the storage says to ignore. Failures add a
        /// (device name, reason or catalog number) pair to failedModules.
        /// </summary>
        private bool ImportModuleDefine(StreamReader sr, string curLine, out ArrayList tagArray, ArrayList failedModules)
        {
            string strParent = null, strCatNum = null, 
                strCommMethod = null, strConn = null, strRevision = null, 
                strSlot = null, strPrimInput = null, strPrimOutput = null,
                strSecInput = null, strChassis = null, strNodeAddress = null;

            tagArray = null;

            if(curLine.IndexOf("MODULE ") == -1)
                return false;
            // The module name is the second word: "MODULE Local (Parent := …" gives "Local".
            string [] moduleInst = curLine.Split(new char[]{' '});
            string deviceName = moduleInst[1];
            // Parent can appear on the MODULE line itself, before the loop reads further lines.
            ReadItem(curLine, "Parent := ", out strParent);

            while((curLine = sr.ReadLine()) != null)
            {
                // Each attribute is read only while it is still null, so its first occurrence
                // wins; continue lets each line set at most one attribute. Lines are not trimmed,
                // which ReadItem's substring search allows.
                if(strParent == null && ReadItem(curLine, "Parent := ", out strParent))
                    continue;
                if(strCatNum == null && ReadItem(curLine, "CatalogNumber := ", out strCatNum))
                    continue;
                if(strRevision == null && ReadItem(curLine, "Major := ", out strRevision))
                    continue;
                if(strCommMethod == null && ReadItem(curLine, "CommMethod := ", out strCommMethod))
                    continue;
                if(strConn == null && ReadItem(curLine, "CONNECTION ", out strConn))
                    continue;
                if(strChassis == null && ReadItem(curLine, "ChassisSize := ", out strChassis))
                    continue;
                if(strSlot == null && ReadItem(curLine, "Slot := ", out strSlot))
                    continue;
                if(strPrimInput == null && ReadItem(curLine, "PrimCxnInputSize := ", out strPrimInput))
                    continue;
                if(strPrimOutput == null && ReadItem(curLine, "PrimCxnOutputSize := ", out strPrimOutput))
                    continue;
                if(strSecInput == null && ReadItem(curLine, "SecCxnInputSize := ", out strSecInput))
                    continue;
                if(strNodeAddress == null && ReadItem(curLine, "NodeAddress := ", out strNodeAddress))
                    continue;

                if(curLine.IndexOf("END_MODULE") != -1)
                    break;
            }

            // Without a catalog number no definition can be looked up, so the module is reported
            // as unknown.
            if(strCatNum == null)
            {
                failedModules.Add(deviceName);
                failedModules.Add("Unknown Module");
                return false;
            }

            if(strParent == null)
            {
                failedModules.Add(deviceName);
                failedModules.Add("Parent undefined");
                return false;
            }

            // RackList maps rack names to rack ids. Adapters add themselves further down, so a
            // child module is treated as in a rack only when its adapter was imported earlier, or
            // the storage already listed it.
            bool bParentIsRack = m_DriverStorage.RackList.ContainsKey(strParent);
            bool bHaveRevMatch = m_DriverStorage.ModuleHaveRevision(strCatNum);
            bool bIgnoreCN, bHaveCN, bHaveRack, bHaveDNet, bHaveGeneric, bHaveRIO;
            // Revision-specific lookups are used only when the storage has revision data for the
            // catalog number and the block had a Major value.
            if(bHaveRevMatch && strRevision != null)
            {
                // Try Catalog Number + Revision first
                bIgnoreCN = m_DriverStorage.ModuleIgnoreConn(strCatNum, strRevision);
                bHaveCN = m_DriverStorage.ModuleHaveConm(strCatNum, strRevision);
                m_DriverStorage.ModuleHaveVDT(strCatNum, strRevision);
                bHaveRack = m_DriverStorage.ModuleHaveRack(strCatNum, strRevision);
                bHaveDNet = m_DriverStorage.ModuleHaveDNet(strCatNum, strRevision);
                bHaveGeneric = m_DriverStorage.ModuleHaveGeneric(strCatNum, strRevision);
                bHaveRIO = m_DriverStorage.ModuleHaveRIO(strCatNum, strRevision);
                // A generic definition always takes the communication method path.
                if(bHaveGeneric)
                    bIgnoreCN = true;
            }
            else
            {
                // Try only Catalog Number
                bIgnoreCN = m_DriverStorage.ModuleIgnoreConn(strCatNum);
                bHaveCN = m_DriverStorage.ModuleHaveConm(strCatNum);
                //Right now Port and Adapter IO rely on Comm Method only, no VDT CN
                m_DriverStorage.ModuleHaveVDT(strCatNum);
                bHaveRack = m_DriverStorage.ModuleHaveRack(strCatNum);
                bHaveDNet = m_DriverStorage.ModuleHaveDNet(strCatNum);
                bHaveGeneric = m_DriverStorage.ModuleHaveGeneric(strCatNum);
                bHaveRIO = m_DriverStorage.ModuleHaveRIO(strCatNum);
                if(bHaveGeneric)
                    bIgnoreCN = true;
            }

            // DNet modules use CommMethod as their connection name.
            if(bHaveDNet)
            {
                strConn = strCommMethod;
            }

            // When the connection is to be ignored, the communication method becomes the
            // connection, and the module fails without one.
            if(bIgnoreCN)
            {
                // Use Communication Method
                if(strCommMethod == null)
                {
                    failedModules.Add(deviceName);
                    failedModules.Add("CommMethod not found");
                    return false;
                }

                strConn = strCommMethod;
            }

            //RIO Module
            if(bHaveRIO)
            {
                if(strChassis == null)
                    return true;

                // FAIL records the module and leaves through the failure label, UNKNOWN leaves
                // quietly, IGNORE accepts the module with no tags, and any other result goes on to
                // build the tags.
                switch(m_DriverStorage.AddModuleDefine(strCatNum, strRevision, strCommMethod, true, out tagArray))
                {
                    case MODULE_ERR.FAIL:
                        failedModules.Add(deviceName);
                        failedModules.Add(strCatNum);
                        goto IMPORT_MODULE_END;
                    case MODULE_ERR.UNKNOWN:
                        tagArray = null;
                        goto IMPORT_MODULE_END;
                    case MODULE_ERR.IGNORE:
                        tagArray = null;
                        return true;
                }

                ArrayList indexedTagArray = new ArrayList();
                foreach(string line in tagArray)
                {
                    string [] defaultTagInfo = line.Split(new char[]{' '});
                    
                    // Templates are "name type [ALIAS]" separated by spaces. The name gets the
                    // device name as {0}, so a template such as "{0}:I T ALIAS" for device "Rio1"
                    // gives "!Rio1:I".
                    string instName = string.Format(defaultTagInfo[0], deviceName);
                    if(defaultTagInfo.Length > 2 && defaultTagInfo[2] == "ALIAS")
                        instName = "!" + instName;

                    indexedTagArray.Add(instName);

                    string newDescription;
                    // The storage supplies the data type for this chassis size in newDescription;
                    // if it cannot, the whole module fails.
                    if(!m_DriverStorage.AddModuleVDTRIO(strCatNum, strRevision, defaultTagInfo[1], strChassis, out newDescription))
                    {
                        goto IMPORT_MODULE_END;
                    }
                    indexedTagArray.Add(newDescription);
                }
                tagArray = indexedTagArray;
                return true;

            }

            // A module whose parent is a known rack and which has no connection name gets
            // slot-based tags from its rack.
            if(bParentIsRack && strCommMethod != null && strConn == null)
            {
                switch(m_DriverStorage.AddModuleDefine(strCatNum, strRevision, strCommMethod, true, out tagArray))
                {
                    case MODULE_ERR.FAIL:
                        failedModules.Add(deviceName);
                        failedModules.Add(strCatNum);
                        goto IMPORT_MODULE_END;
                    case MODULE_ERR.UNKNOWN:
                        tagArray = null;
                        goto IMPORT_MODULE_END;
                    case MODULE_ERR.IGNORE:
                        tagArray = null;
                        return true;
                }

                // Slot-based names need a slot, and the definition must have produced templates.
                if(strSlot == null || tagArray == null)
                {
                    failedModules.Add(deviceName);
                    failedModules.Add(strCatNum);
                    tagArray = null;
                    return false;
                }

                // The rack id stored for the parent selects the prefixes used in the type
                // templates below.
                string rackID = (string)m_DriverStorage.RackList[strParent];
                RackInfo rackInfo;
                if(!m_DriverStorage.GetModuleRackInfo(rackID, out rackInfo))
                {
                    failedModules.Add(deviceName);
                    failedModules.Add(strCatNum);
                    tagArray = null;
                    return false;
                }

                {
     
                    ArrayList indexedTagArray = new ArrayList();
                    foreach(string line in tagArray)
                    {
                        string [] defaultTagInfo = line.Split(new char[]{' '});

                        // Each template needs at least a name and a type part.
                        if(defaultTagInfo.Length < 2)
                        {
                            failedModules.Add(deviceName);
                            failedModules.Add(strCatNum);
                            tagArray = null;
                            return false;
                        }

                        // The parent is {0} and the slot {1}: "{0}:{1}:I" with parent "Rack1" and
                        // slot "3" gives "Rack1:3:I".
                        string instName = string.Format(defaultTagInfo[0], strParent, strSlot);
                        if(defaultTagInfo.Length > 2 && defaultTagInfo[2] == "ALIAS")
                            instName = "!" + instName;

                        indexedTagArray.Add(instName);

                        // Names whose template ends in "C" get the rack's config prefix, and all
                        // others the I/O prefix.
                        if(defaultTagInfo[0][defaultTagInfo[0].Length-1] == 'C')
                             indexedTagArray.Add(string.Format(defaultTagInfo[1], rackInfo.ConfigPrefix));
                        else
                            indexedTagArray.Add(string.Format(defaultTagInfo[1], rackInfo.IOPrefix));
                    }
                    tagArray = indexedTagArray;
                    return true;
                    
                }
            }

            //Try Adapter IO Connection
            if(bHaveRack && strChassis != null && strCommMethod != null)
            {

                switch(m_DriverStorage.AddModuleDefine(strCatNum, strRevision, strCommMethod, true, out tagArray))
                {
                    case MODULE_ERR.FAIL:
                        failedModules.Add(deviceName);
                        failedModules.Add(strCatNum);
                        goto IMPORT_MODULE_END;
                    case MODULE_ERR.UNKNOWN:
                        tagArray = null;
                        goto IMPORT_MODULE_END;
                    case MODULE_ERR.IGNORE:
                        tagArray = null;
                        return true;
                }

                ArrayList indexedTagArray = new ArrayList();
                foreach(string line in tagArray)
                {
                    string [] defaultTagInfo = line.Split(new char[]{' '});
                    string instName = string.Format(defaultTagInfo[0], deviceName);
                    if(defaultTagInfo.Length > 2 && defaultTagInfo[2] == "ALIAS")
                        instName = "!" + instName;

                    indexedTagArray.Add(instName);

                    string newDescription;
                    if(!m_DriverStorage.AddModuleVDTRack(strCatNum, strRevision, defaultTagInfo[1], strChassis, out newDescription))
                    {
                        goto IMPORT_MODULE_END;
                    }
                    indexedTagArray.Add(newDescription);
                }
                tagArray = indexedTagArray;
                // Registers this adapter as a rack, so later modules naming it as Parent take the
                // slot-based branch above.
                m_DriverStorage.RackList[deviceName] = strCatNum;
                return true;
            }

            // Try Port Connection
            if(bHaveCN)
            {
                // Parent not Rack
                if(strCommMethod == null || strConn == null)
                {
                    return false;
                }
                string strConnOrg = strConn;
                // First tries the definition keyed by "connection method"; if it is not found, the
                // connection name alone is tried below.
                strConn += " " + strCommMethod;
                switch(m_DriverStorage.AddModuleDefine(strCatNum, strRevision, strConn, false, out tagArray))
                {
                    // Can't find mixed-case definition
                    case MODULE_ERR.FAIL:
                    case MODULE_ERR.UNKNOWN:
                    case MODULE_ERR.IGNORE:
                    {
                        switch(m_DriverStorage.AddModuleDefine(strCatNum, strRevision, strConnOrg, true, out tagArray))
                        {
                            case MODULE_ERR.FAIL:
                                failedModules.Add(deviceName);
                                failedModules.Add(strCatNum);
                                goto IMPORT_MODULE_END;
                            case MODULE_ERR.UNKNOWN:
                                tagArray = null;
                                goto IMPORT_MODULE_END;
                            case MODULE_ERR.IGNORE:
                                tagArray = null;
                                return true;
                        }

                        break;
                    }
                    default:
                        // break out, mixed-case definition found
                        break;
                }
            }
            else
            {
                // Try Generic Connection
                switch(m_DriverStorage.AddModuleDefine(strCatNum, strRevision, strConn, true, out tagArray))
                {
                    case MODULE_ERR.FAIL:                
                    {
                        if(strCommMethod != null)
                        {
                            switch(m_DriverStorage.AddModuleDefine(strCatNum, strRevision, strCommMethod, true, out tagArray))
                            {
                                case MODULE_ERR.FAIL:
                                    failedModules.Add(deviceName);
                                    failedModules.Add(strCatNum);
                                    goto IMPORT_MODULE_END;
                                case MODULE_ERR.UNKNOWN:
                                    tagArray = null;
                                    goto IMPORT_MODULE_END;
                                case MODULE_ERR.IGNORE:
                                    tagArray = null;
                                    return true;
                            }
                        }
                        else
                        {
                            failedModules.Add(deviceName);
                            failedModules.Add(strCatNum);
                            goto IMPORT_MODULE_END;
                        }
                        break;
                    }
                    case MODULE_ERR.UNKNOWN:
                        tagArray = null;
                        goto IMPORT_MODULE_END;
                    case MODULE_ERR.IGNORE:
                        tagArray = null;
                        return true;
                }
            }

            // Builds the final name/type pairs. A name template without "{1}" is per device, with
            // the device name as {0}; otherwise {1} is the slot, or for DNet the node address. A
            // module with neither fails.
            if(tagArray != null)
            {
                if(strParent == null)
                {
                    failedModules.Add(deviceName);
                    failedModules.Add(strCatNum);
                    tagArray = null;
                    return false;
                }

                ArrayList indexedTagArray = new ArrayList();
                foreach(string line in tagArray)
                {
                    string [] defaultTagInfo = line.Split(new char[]{' '});
                    if(defaultTagInfo[0].IndexOf("{1}") == -1) // Device
                    {
                        string instName = string.Format(defaultTagInfo[0], deviceName);
                        if(defaultTagInfo.Length > 2 && defaultTagInfo[2] == "ALIAS")
                            instName = "!" + instName;

                        indexedTagArray.Add(instName);
                    }
                    else if(strSlot != null) // Rack
                    {
                        string instName = string.Format(defaultTagInfo[0], strParent, strSlot);
                        if(defaultTagInfo.Length > 2 && defaultTagInfo[2] == "ALIAS")
                            instName = "!" + instName;

                        indexedTagArray.Add(instName);
                    }
                    else if(strNodeAddress != null) //DNet
                    {
                        string instName = string.Format(defaultTagInfo[0], strParent, strNodeAddress);
                        if(defaultTagInfo.Length > 2 && defaultTagInfo[2] == "ALIAS")
                            instName = "!" + instName;

                        indexedTagArray.Add(instName);
                    }
                    else
                    {
                        failedModules.Add(deviceName);
                        failedModules.Add(strCatNum);
                        tagArray = null;
                        return false;
                    }

                    if(bHaveDNet || bHaveGeneric)
                    {
                        if(defaultTagInfo[1].IndexOf("{0}") != -1)
                        {
                            switch(defaultTagInfo[0][defaultTagInfo[0].Length - 1])
                            {
                                case 'I':
                                {
                                    if(strPrimInput == null || !m_DriverStorage.AddModuleVDTByte(strCatNum, strRevision, defaultTagInfo[1], int.Parse(strPrimInput)))
                                    {
                                        failedModules.Add(deviceName);
                                        failedModules.Add(strCatNum);
                                        tagArray = null;
                                        return false;
                                    }
                                    indexedTagArray.Add(string.Format(defaultTagInfo[1], int.Parse(strPrimInput)));
                                    break;
                                }
                                case 'O':
                                {
                                    if(strPrimOutput == null || !m_DriverStorage.AddModuleVDTByte(strCatNum, strRevision, defaultTagInfo[1], int.Parse(strPrimOutput)))
                                    {
                                        failedModules.Add(deviceName);
                                        failedModules.Add(strCatNum);
                                        tagArray = null;
                                        return false;
                                    }
                                    indexedTagArray.Add(string.Format(defaultTagInfo[1], int.Parse(strPrimOutput)));
                                    break;
                                }
                                case 'S':
                                {
                                    if(strSecInput == null || !m_DriverStorage.AddModuleVDTByte(strCatNum, strRevision, defaultTagInfo[1], int.Parse(strSecInput)))
                                    {
                                        failedModules.Add(deviceName);
                                        failedModules.Add(strCatNum);
                                        tagArray = null;
                                        return false;
                                    }
                                    indexedTagArray.Add(string.Format(defaultTagInfo[1], int.Parse(strSecInput)));
                                    break;
                                }

                            }

                            // The sized type has already been added, so the plain type append
                            // below is skipped.
                            continue;
                        }
                    }

                    indexedTagArray.Add(defaultTagInfo[1]);
                }
                tagArray = indexedTagArray;
            }

            return true;
		// Shared failure exit: tagArray is cleared so the caller adds no tags for this module.
		IMPORT_MODULE_END:
			tagArray = null;
			return false;
        }

        /// <summary>
        /// Returns true only for the four reserved type names; such types are deferred, and such
        /// tags rejected, when the from-export flag is set.
        /// </summary>
        private bool CheckInternalDTName(string strDTName)
        {
            if(strDTName == "LINT_D" || strDTName == "LINT_TC" ||
                strDTName == "STRING_LEGACY" || strDTName == "MESSAGE_LEGACY")
                return true;
            else
                return false;
        }
    }
}
