/*
 * Imports sample exports and checks the rules the parser applies to them. The version line is
 * rewritten in a temp copy to test clamping and culture-independent parsing. Other tests cover
 * LINT handling, data type members and comments, controller arrays and comments, alias resolution,
 * and which programs become scopes.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using Xunit;

namespace CYTANOR.Tests
{
    public class ImportRulesTests
    {
        #region Methods

        [Theory]
        [InlineData("12.01", 13)]
        [InlineData("14.00", 15)]
        [InlineData("15.00", 15)]
        [InlineData("20.00", 16)]
        public void VersionIsClampedToTheDriverRange(string version, int expected)
        {
            // Versions below the driver range are raised and those above it lowered: 12 becomes
            // 13, 14 becomes 15 and 20 becomes 16.
            Assert.Equal(expected, Storage.ImportAsVersion("NoTags.L5K", version).PLCVersion);
        }

        [Fact]
        public void VersionIsReadWithADotWhateverTheCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // German culture writes decimals with a comma, so 14.00 still reaching 15 shows
                // the version is parsed independently of the current culture; the finally block
                // restores the culture for later tests.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal(15, Storage.ImportAsVersion("NoTags.L5K", "14.00").PLCVersion);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void LintTagsNeedVersion16AndAreStoredAsLintTc()
        {
            // At 16 a LINT tag is stored as LINT_TC, and an alias to one of its bits as BOOL.
            DriverStorage storage = Storage.ImportAsVersion("Rules.L5K", "16.00");
            Assert.Equal("LINT_TC", Storage.TypeOf(storage, "0000!Big"));
            Assert.Equal("BOOL", Storage.TypeOf(storage, "0000!BigBit"));

            // At 15 both the LINT tag and its bit alias are dropped while other tags are kept.
            storage = Storage.ImportAsVersion("Rules.L5K", "15.00");
            Assert.Null(storage.GetTag("0000!Big"));
            Assert.Null(storage.GetTag("0000!BigBit"));
            Assert.NotNull(storage.GetTag("0000!Word"));
        }

        [Fact]
        public void DataTypesTakeCommentsBitsPredefinedAndLaterDeclaredMembers()
        {
            DriverStorage storage = Storage.Import(Storage.L5K("Rules.L5K"));

            DataTypeEntry cell = storage.GetDataType("Cell");
            Assert.Equal("Work cell", cell.Comment);
            // Members keep their file order, and Stations keeps its array size.
            Assert.Equal(new string[] { "Stations[2]", "Parts", "Queue", "Busy" },
                ((SubEntry[])cell.SubItems.ToArray(typeof(SubEntry))).Select(sub => sub.NameWithArray));
            // Station is declared after Cell in the file yet resolves, COUNTER and CONTROL come
            // from the predefined table, and Busy's bit member becomes BOOL.
            Assert.Equal("Station", storage.DataTypeName(((SubEntry)cell.SubItems[0]).DataType));
            Assert.Equal("COUNTER", storage.DataTypeName(((SubEntry)cell.SubItems[1]).DataType));
            Assert.Equal("Good parts", ((SubEntry)cell.SubItems[1]).Comment);
            Assert.Equal("CONTROL", storage.DataTypeName(((SubEntry)cell.SubItems[2]).DataType));
            Assert.Equal("BOOL", storage.DataTypeName(((SubEntry)cell.SubItems[3]).DataType));
            //a ';' inside a member's description does not end it
            Assert.Equal("Id; unique", ((SubEntry)storage.GetDataType("Station").SubItems[0]).Comment);
            // Station keeps exactly two members, so the description text was not split into
            // another member.
            Assert.Equal(2, storage.GetDataType("Station").SubItems.Count);

            // BadFlags is refused as a whole, while GoodFlags is added.
            Assert.Equal(-1, storage.DataTypeIndex("BadFlags"));
            Assert.NotEqual(-1, storage.DataTypeIndex("GoodFlags"));
        }

        [Fact]
        public void ControllerTagsKeepArraysAndComments()
        {
            DriverStorage storage = Storage.Import(Storage.L5K("Rules.L5K"));

            TagEntry grid = storage.GetTag("0000!Grid");
            Assert.Equal("Grid[2,3,4]", grid.NameWithArray);
            Assert.Equal("INT", storage.DataTypeName(grid.DataType));

            TagEntry line = storage.GetTag("0000!Line");
            // The tag's comment entries are kept as an ordered list of strings.
            Assert.Equal(new ArrayList { "!Top", "Main cell", "PARTS", "Counted at exit" }, line.Comment);
            Assert.False(line.IsAlias);
        }

        [Fact]
        public void AliasesResolveToTheTypeTheyName()
        {
            DriverStorage storage = Storage.Import(Storage.L5K("Rules.L5K"));

            // Each alias takes the type of what it names: a whole tag, an alias of an alias, a
            // name in another case, a bit of an integer, or a member of a structure.
            Assert.True(storage.GetTag("0000!PartCount").IsAlias);
            Assert.Equal("DINT", Storage.TypeOf(storage, "0000!PartCount"));
            Assert.Equal("DINT", Storage.TypeOf(storage, "0000!Again"));
            Assert.Equal("INT", Storage.TypeOf(storage, "0000!WordCase"));
            Assert.Equal("BOOL", Storage.TypeOf(storage, "0000!WordBit"));
            Assert.Equal("BOOL", Storage.TypeOf(storage, "0000!ByteBit"));
            Assert.Equal("BOOL", Storage.TypeOf(storage, "0000!FlagBit"));
            Assert.Equal("DINT", Storage.TypeOf(storage, "0000!NameLen"));
            Assert.Equal("SINT", Storage.TypeOf(storage, "0000!NameData"));
            // Aliases the parser cannot resolve are left out rather than stored.
            Assert.Null(storage.GetTag("0000!ByteOver"));
            Assert.Null(storage.GetTag("0000!Lost"));
        }

        [Fact]
        public void ProgramsBecomeScopesUntilTheTaskSection()
        {
            DriverStorage storage = Storage.Import(Storage.L5K("Rules.L5K"));

            ArrayList scopes;
            storage.GetScopeNameList(out scopes);
            // Programs are numbered from 1 in file order, so the same tag name can hold a
            // different type in each program.
            Assert.Equal(new ArrayList { "Controller", "PRG:Fill", "PRG:Pack" }, scopes);
            Assert.Equal("REAL", Storage.TypeOf(storage, "0001!Level"));
            Assert.Equal("DINT", Storage.TypeOf(storage, "0002!Level"));
            Assert.Equal("DINT", Storage.TypeOf(storage, "0001!FirstId"));
            // A program that comes after the task section does not become a scope, and its tags
            // are not imported.
            Assert.Null(storage.GetTag("0003!Hidden"));
        }

        #endregion Methods
    }
}
