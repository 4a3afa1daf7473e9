/*
 * Tests the storage calls a tag editor makes. Each test builds a fresh storage at a chosen PLC
 * version. It then adds data types from flat name/type lists and tags keyed by scope and name. The
 * checks cover lookups, renumbering after deletes, leaf counts, scope numbering, name rules and
 * the four-byte-padded string format of the driver file. Tag keys are the scope number in four
 * digits, then '!', then the name, as in "0000!Speed".
 */
using System;
using System.Collections;
using Xunit;

namespace CYTANOR.Tests
{
    /// <summary>
    /// DriverStorage's public calls as a tag editor makes them.
    /// </summary>
    public class DriverStorageTests
    {
        #region Methods

        private static DriverStorage CreateForVersion(ushort version)
        {
            DriverStorage storage = Storage.Create();
            storage.PLCVersion = version;
            return storage;
        }

        /// <summary>
        /// The data type is looked up by name here, so a type must be added before any tag that
        /// uses it; the helper fails the test if AddTag refuses the tag.
        /// </summary>
        private static TagEntry AddTag(DriverStorage storage, string name, string dataType, ushort scope, uint dim0)
        {
            TagEntry tag = new TagEntry();
            tag.Name = name;
            tag.DataType = (ushort)storage.DataTypeIndex(dataType);
            tag.ScopeIndex = scope;
            tag.ArrayData.Dim0 = dim0;
            Assert.True(storage.AddTag(tag));
            return tag;
        }

        private static DATATYPE_ERR AddDataType(DriverStorage storage, params string[] nameAndMembers)
        {
            // The list is the new type's name followed by alternating member names and member
            // types; the Hashtable is passed empty.
            return storage.AddDataType(new ArrayList(nameAndMembers), new Hashtable());
        }

        [Fact]
        public void AddsADataTypeFromAMemberList()
        {
            DriverStorage storage = CreateForVersion(16);

            Assert.Equal(DATATYPE_ERR.VALID, AddDataType(storage, "Machine", "Count", "DINT", "Delay", "TIMER", "Flags", "BOOL[32]"));

            int index = storage.DataTypeIndex("Machine");
            // Adding Machine also pulled in its predefined TIMER, so TIMER takes index 7 ahead of
            // Machine at 8.
            Assert.Equal(8, index);
            Assert.Equal("TIMER", storage.DataTypeName(7));
            Assert.Equal("Machine", storage.DataTypeName(index));
            Assert.Same(storage.GetDataType("Machine"), storage.GetDataType(index));
            //Count, the TIMER's EN, TT, DN, PRE and ACC, and the BOOL array as one
            Assert.Equal(7, storage.GetDataType(index).LeafCount);
            Assert.Equal(-1, storage.DataTypeIndex("Unknown"));
        }

        [Fact]
        public void RefusesABadDataType()
        {
            DriverStorage storage = CreateForVersion(16);
            Assert.Equal(DATATYPE_ERR.VALID, AddDataType(storage, "Machine", "Count", "DINT"));

            // Each call fails on one rule: a name starting with a digit, a member name repeated in
            // another case, BOOL[16] where BOOL[32] was accepted, a type containing itself, and a
            // member of an unknown type.
            Assert.Equal(DATATYPE_ERR.ERR_NAME, AddDataType(storage, "1Machine", "Count", "DINT"));
            Assert.Equal(DATATYPE_ERR.ERR_SUB_NAME, AddDataType(storage, "Press", "Count", "DINT", "COUNT", "INT"));
            Assert.Equal(DATATYPE_ERR.ERR_ARRAY_DIM, AddDataType(storage, "Press", "Flags", "BOOL[16]"));
            Assert.Equal(DATATYPE_ERR.ERR_RECURSION, AddDataType(storage, "Machine", "Inner", "Machine"));
            Assert.Equal(DATATYPE_ERR.ERR_SUB_DT, AddDataType(storage, "Press", "Ram", "Hydraulic"));
            // None of the refused calls left a partial Press type behind.
            Assert.Equal(-1, storage.DataTypeIndex("Press"));
        }

        [Fact]
        public void PredefinedTypesFollowTheVersion()
        {
            DriverStorage storage = CreateForVersion(16);
            ArrayList members;

            // The members come back as a flat list of name/type pairs, in order.
            Assert.True(storage.GetPredefined("COUNTER", out members));
            Assert.Equal(new ArrayList { "CU", "BOOL", "CD", "BOOL", "DN", "BOOL", "OV", "BOOL", "UN", "BOOL", "PRE", "DINT", "ACC", "DINT" }, members);
            Assert.True(storage.IsPredefined("LINT_TC"));
            Assert.False(storage.IsPredefined("DINT"));

            // At version 15 TIMER is still predefined, but LINT_TC is neither reported nor
            // returned.
            storage = CreateForVersion(15);
            Assert.True(storage.IsPredefined("TIMER"));
            Assert.False(storage.IsPredefined("LINT_TC"));
            Assert.False(storage.GetPredefined("LINT_TC", out members));
        }

        [Fact]
        public void DeletesADataTypeOnlyWhenForcedWhileATagUsesIt()
        {
            DriverStorage storage = CreateForVersion(16);
            AddDataType(storage, "Machine", "Delay", "TIMER");
            AddDataType(storage, "Later", "Count", "DINT");
            AddTag(storage, "Press", "Machine", 0, 0);
            TagEntry later = AddTag(storage, "Other", "Later", 0, 0);

            // TIMER counts as in use only through Machine, which the tag Press uses, so use is
            // traced through nested types.
            Assert.True(storage.IsDataTypeInUse((ushort)storage.DataTypeIndex("TIMER")));
            Assert.True(storage.IsDataTypeInUse((ushort)storage.DataTypeIndex("Machine")));
            Assert.False(storage.IsDataTypeInUse((ushort)storage.DataTypeIndex("REAL")));

            // Without the force flag a used type is refused; DINT is a base type, so even a forced
            // delete is refused.
            Assert.Equal(DATATYPE_ERR.ERR_IN_USE, storage.DeleteDataType("Machine", false));
            Assert.Equal(DATATYPE_ERR.ERR_NOT_VALID, storage.DeleteDataType("DINT", true));
            Assert.Equal(DATATYPE_ERR.VALID, storage.DeleteDataType("Machine", true));

            // The forced delete also removed the tag Press.
            Assert.Null(storage.GetTag("0000!Press"));
            Assert.Equal(-1, storage.DataTypeIndex("Machine"));
            // Later moves down from 9 to 8, and the tag's own DataType index follows it, so its
            // name still resolves.
            Assert.Equal(8, storage.DataTypeIndex("Later"));
            Assert.Equal("Later", storage.DataTypeName(later.DataType));

            //a type used by a parent type and by a tag: both go with it
            AddDataType(storage, "Unit", "Count", "DINT");
            AddDataType(storage, "Cell", "Head", "Unit");
            AddTag(storage, "Head", "Unit", 0, 0);
            // Deleting Unit takes with it Cell, which contains it, and the tag Head, which uses
            // it.
            Assert.Equal(DATATYPE_ERR.VALID, storage.DeleteDataType("Unit", true));
            Assert.Equal(-1, storage.DataTypeIndex("Cell"));
            Assert.Null(storage.GetTag("0000!Head"));
        }

        [Fact]
        public void AddsFindsEditsAndDeletesTags()
        {
            DriverStorage storage = CreateForVersion(16);
            TagEntry speed = AddTag(storage, "Speed", "DINT", 0, 0);
            AddTag(storage, "Alpha", "REAL", 0, 0);
            AddTag(storage, "Level", "INT", 1, 0);
            AddTag(storage, "Zulu", "SINT", 0, 0);

            Assert.Same(speed, storage.GetTag("0000!Speed"));
            // Tags are kept sorted by scope, then by name, so Speed lands at 1 behind Alpha even
            // though it was added first.
            Assert.Equal(1, storage.GetTagIndex("0000!Speed"));
            Assert.Same(speed, storage.GetTag(1));
            // The same name in another scope is a different key.
            Assert.Equal(-1, storage.GetTagIndex("0001!Speed"));

            speed.Name = "Rate";
            // EditTag is addressed by the old key and re-files the tag under its new name, so Rate
            // keeps its sorted place between Alpha and Zulu.
            storage.EditTag("0000!Speed", speed);
            Assert.Null(storage.GetTag("0000!Speed"));
            Assert.Same(speed, storage.GetTag("0000!Rate"));

            ArrayList names;
            storage.GetTagNames(out names);
            // Controller-scope names come first in name order, then scope 1's Level.
            Assert.Equal(new ArrayList { "Alpha", "Rate", "Zulu", "Level" }, names);
            Assert.Equal(1, storage.GetScopeTagCount(1));

            // In both deletes the returned tag is the one that now holds the first deleted tag's
            // position: Rate moves into Alpha's index 0, then Level moves into Rate's.
            Assert.Equal("Rate", storage.DeleteTags(new ArrayList { "0000!Alpha", "0000!Zulu" }.GetEnumerator()).Name);
            Assert.Equal(2u, storage.TagCount);
            Assert.Equal("Level", storage.DeleteTag("0000!Rate").Name);
            // Deleting by index removes Level, the only tag left, at 0.
            storage.DeleteTag((ushort)0);
            Assert.Equal(0u, storage.TagCount);
        }

        [Fact]
        public void LegacyNameGivesTheArraySize()
        {
            TagEntry tag = new TagEntry();
            tag.Name = "Grid[1][2][3]";

            // Each bracket holds a highest index, so the sizes are one more: 1, 2 and 3 become 2,
            // 3 and 4.
            Assert.True(tag.ParseLegacyName());
            Assert.Equal("Grid[2,3,4]", tag.NameWithArray);
        }

        [Fact]
        public void CountsTheLeavesOfTags()
        {
            DriverStorage storage = CreateForVersion(16);
            AddDataType(storage, "Machine", "Count", "DINT", "Delay", "TIMER");
            TagEntry machines = AddTag(storage, "Machines", "Machine", 0, 3);
            AddTag(storage, "Counts", "DINT", 0, 10);

            // Each Machine has 1 leaf for Count and 5 for TIMER, and 3 elements give 18; the
            // DINT[10] counts as one leaf, as the BOOL array did.
            Assert.Equal(18u, storage.GetTagLeafCount(machines));
            Assert.Equal(1u, storage.GetTagLeafCount(storage.GetTagIndex("0000!Counts")));
            // The total is 18 + 1 = 19.
            Assert.Equal(19u, storage.GetTagCount());
            Assert.True(storage.CheckTagCount());

            machines.ArrayData.Dim0 = 11000;
            // With 11000 elements the total becomes 11000 * 6 + 1 = 66001, past the range
            // CheckTagCount accepts.
            Assert.Equal(66001u, storage.GetTagCount());
            Assert.False(storage.CheckTagCount());
        }

        [Fact]
        public void ProgramScopesAreNumberedFromOne()
        {
            DriverStorage storage = CreateForVersion(16);

            // Scope 0 is Controller, so programs are numbered from 1 in first-asked order, and
            // asking again returns the existing number.
            Assert.Equal(1, storage.GetProgramScopeIndex("Fill"));
            Assert.Equal(2, storage.GetProgramScopeIndex("Pack"));
            Assert.Equal(1, storage.GetProgramScopeIndex("Fill"));
            // ScopeCount stays at 1 here, while GetScopeNumber counts Controller and both programs
            // as 3.
            Assert.Equal(1u, storage.ScopeCount);
            Assert.Equal(3, storage.GetScopeNumber());

            Assert.Equal("Pack", storage.GetProgramScopeNameByIndex(2));
            // An index past the last scope gives null rather than throwing.
            Assert.Null(storage.GetProgramScopeNameByIndex(3));
            Assert.Equal("Controller", storage.GetScopeNameWithPrefix(0));
            Assert.Equal("PRG:Pack", storage.GetScopeNameWithPrefix(2));
            Assert.Null(storage.GetScopeNameWithPrefix(3));

            ArrayList scopes;
            storage.GetScopeNameList(out scopes);
            Assert.Equal(new ArrayList { "Controller", "PRG:Fill", "PRG:Pack" }, scopes);
            Assert.Equal(0, storage.GetScopeIndex("Controller"));
            Assert.Equal(2, storage.GetScopeIndex("PRG:Pack"));
            // An unknown PRG: name falls back to 0, the Controller scope, not to -1.
            Assert.Equal(0, storage.GetScopeIndex("PRG:Wrap"));
        }

        [Fact]
        public void NameRules()
        {
            DriverStorage storage = CreateForVersion(16);

            Assert.True(storage.IsValidTagName("Local:1:I"));
            Assert.True(storage.IsValidTagName("_Motor1"));
            Assert.False(storage.IsValidTagName(""));
            Assert.False(storage.IsValidTagName(new string('M', 41)));
            Assert.False(storage.IsValidTagName("1Motor"));
            Assert.False(storage.IsValidTagName("Motor-1"));

            Assert.True(storage.IsValidDataTypeName("AB:1756_DI:I:0"));
            // 40 characters is the longest data type name accepted; 41 is refused.
            Assert.True(storage.IsValidDataTypeName(new string('T', 40)));
            Assert.False(storage.IsValidDataTypeName(""));
            Assert.False(storage.IsValidDataTypeName(new string('T', 41)));
            Assert.False(storage.IsValidDataTypeName("1Type"));
            // A doubled underscore is refused in data type names.
            Assert.False(storage.IsValidDataTypeName("My__Type"));
            Assert.False(storage.IsValidDataTypeName("My-Type"));
        }

        [Fact]
        public void EtipStringsArePaddedToFourBytes()
        {
            // The size is a length byte plus the characters, rounded up to four: 0 gives 1 and so
            // 4, 3 gives 4 and so 4, 4 gives 5 and so 8.
            Assert.Equal(4, DriverStorage.GetStringWriteLength(0));
            Assert.Equal(4, DriverStorage.GetStringWriteLength(3));
            Assert.Equal(8, DriverStorage.GetStringWriteLength(4));

            byte[] data = new byte[12];
            int writePos = 0;
            DriverStorage.WriteString("Motor", ref writePos, ref data);
            Assert.Equal(8, writePos);
            // "Motor" takes 1 + 5 = 6 bytes, padded with two zeros to 8.
            Assert.Equal(new byte[] { 5, (byte)'M', (byte)'o', (byte)'t', (byte)'o', (byte)'r', 0, 0 }, new ArraySegment<byte>(data, 0, 8).ToArray());

            // An empty string still takes the four bytes of its length slot, moving writePos from
            // 8 to 12.
            DriverStorage.WriteString("", ref writePos, ref data);
            Assert.Equal(12, writePos);

            int readPos = 0;
            string text;
            // Reading skips the padding too, ending at 8, where the next string starts.
            DriverStorage.ReadString(out text, ref readPos, ref data);
            Assert.Equal("Motor", text);
            Assert.Equal(8, readPos);
        }

        [Fact]
        public void InitialHeaderHoldsItsSizeAndVersion()
        {
            byte[] header = DriverStorage.GetInitTagDataBytes();

            // The counts at offsets 140, 144 and 148 that the convert test reads lie inside this
            // 152-byte header.
            Assert.Equal(152, header.Length);
            Assert.Equal(152u, BitConverter.ToUInt32(header, 0));
            Assert.Equal(3u, BitConverter.ToUInt32(header, 4));
            Assert.Equal(0u, BitConverter.ToUInt32(header, 8));
        }

        #endregion Methods
    }
}
