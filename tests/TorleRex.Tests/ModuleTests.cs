/*
 * Checks how module entries in an export become typed tags. Each test gets its own storage
 * imported from Modules.L5K, with the data types chosen by matching each module against the module
 * definition table by connection name, communication method, major revision, or a catch-all. It
 * also covers sizing DeviceNet, generic, rack and remote I/O types from the module's data,
 * skipping ignored or unknown modules, and a definition table that starts directly with its first
 * module.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Xunit;

namespace CYTANOR.Tests
{
    /// <summary>
    /// One module of each METHOD kind of ModuleDefine.dat, imported from Modules.L5K.
    /// </summary>
    public class ModuleTests
    {
        #region Data Members

        /// <summary>
        /// xUnit builds a new instance for each test, so every test reads from a fresh import.
        /// </summary>
        private readonly DriverStorage m_Storage = Storage.Import(Storage.L5K("Modules.L5K"));

        #endregion Data Members

        #region Methods

        /// <summary>
        /// Module tags live in the Controller scope, so only the "0000!" prefix is added; a missing
        /// tag gives null.
        /// </summary>
        private string TypeOf(string tagName)
        {
            return Storage.TypeOf(m_Storage, "0000!" + tagName);
        }

        private string Members(string dataType)
        {
            ArrayList names = new ArrayList();
            foreach (SubEntry sub in m_Storage.GetDataType(dataType).SubItems)
            {
                // Each member is rendered as name with array size, a colon, and its type name, all
                // joined by spaces, so a whole layout compares as one string.
                names.Add(sub.NameWithArray + ":" + m_Storage.DataTypeName(sub.DataType));
            }
            return string.Join(" ", names.ToArray());
        }

        [Fact]
        public void ConnectionNamePicksTagsWithListenOnlyUnderEitherSpelling()
        {
            // A listen-only connection is matched under both of its spellings and yields only an
            // input tag, without a C tag.
            Assert.Equal("AB:1756_DI:C:0", TypeOf("Local:1:C"));
            Assert.Equal("AB:1756_DI:I:0", TypeOf("Local:1:I"));
            Assert.Null(TypeOf("Local:2:C"));
            Assert.Equal("AB:1756_DI:I:0", TypeOf("Local:2:I"));
            Assert.Null(TypeOf("Local:3:C"));
            Assert.Equal("AB:1756_DI:I:0", TypeOf("Local:3:I"));
        }

        [Fact]
        public void CommMethodPicksTags()
        {
            Assert.Equal("AB:1756_IF8:C:0", TypeOf("Local:5:C"));
            Assert.Equal("AB:1756_IF8_Float:I:0", TypeOf("Local:5:I"));
        }

        [Fact]
        public void ConnectionAndCommMethodPickTagsElseTheCatchAllServes()
        {
            // Module 6 matches both connection and method and gets its own tags; module 7 falls to
            // the catch-all entry, which gives no output tag.
            Assert.Equal("AB:1756_OF8:O:0", TypeOf("Local:6:O"));
            Assert.Equal("AB:1756_OF8:I:0", TypeOf("Local:6:I"));
            Assert.Equal("AB:1756_OF8:C:0", TypeOf("Local:7:C"));
            Assert.Null(TypeOf("Local:7:O"));
        }

        [Fact]
        public void MajorRevisionTakesItsOwnBlock()
        {
            // A different major revision selects its own block, so module 9 lacks module 8's input
            // tag.
            Assert.Equal("AB:1756_DO:I:0", TypeOf("Local:8:I"));
            Assert.Equal("AB:1756_DO:O:0", TypeOf("Local:8:O"));
            Assert.Null(TypeOf("Local:9:I"));
            Assert.Equal("AB:1756_DO:O:0", TypeOf("Local:9:O"));
        }

        [Fact]
        public void DeviceNetTypesAreSizedFromTheConnectionAndNodesNamedByAddress()
        {
            // The scanner's input type is named and sized from its connection: 124 bytes is a
            // status DINT plus 30 data DINTs, and 64 bytes is a command DINT plus 15.
            Assert.Equal("AB:1756_DNB_124Bytes:I:0", TypeOf("Scanner:I"));
            Assert.Equal("StatusRegister:DINT Data[30]:DINT", Members("AB:1756_DNB_124Bytes:I:0"));
            Assert.Equal("AB:1756_DNB_64Bytes:O:0", TypeOf("Scanner:O"));
            Assert.Equal("CommandRegister:DINT Data[15]:DINT", Members("AB:1756_DNB_64Bytes:O:0"));
            Assert.Equal("AB:1756_DNB:S:0", TypeOf("Scanner:S"));
            // A node on the scanner is named by its address after the scanner's name.
            Assert.Equal("AB:1794_ADN:I:0", TypeOf("Scanner:2:I"));
        }

        [Fact]
        public void GenericModuleTypesAreSizedByCommMethod()
        {
            // Generic module types take their size and element type from the communication method:
            // 8 bytes are 2 DINTs, and 4 bytes are 4 SINTs.
            Assert.Equal("AB:1756_MODULE_DINT_8Bytes:I:0", TypeOf("Local:11:I"));
            Assert.Equal("Data[2]:DINT", Members("AB:1756_MODULE_DINT_8Bytes:I:0"));
            Assert.Equal("AB:1756_MODULE_DINT_8Bytes:O:0", TypeOf("Local:11:O"));
            Assert.Equal("AB:1756_MODULE_SINT_4Bytes:S:0", TypeOf("Local:11:S"));
            Assert.Equal("Data[4]:SINT", Members("AB:1756_MODULE_SINT_4Bytes:S:0"));
        }

        [Fact]
        public void RemoteRackAndItsRackOptimizedModules()
        {
            // The remote adapter is recorded in RackList under its name, and its 10-slot input
            // type holds one DINT per slot.
            Assert.Equal("1756-ENBT/A", m_Storage.RackList["Remote"]);
            Assert.Equal("AB:1756_ENBT_10Slot:I:0", TypeOf("Remote:I"));
            Assert.Equal("Data[10]:DINT", Members("AB:1756_ENBT_10Slot:I:0"));
            Assert.Equal("AB:1756_DI:C:0", TypeOf("Remote:1:C"));
            // A rack-optimized module in the remote rack gets an input type named for the adapter,
            // while its C tag keeps the plain module type.
            Assert.Equal("AB:1756_ENBT_DI:I:0", TypeOf("Remote:1:I"));
        }

        [Fact]
        public void RemoteIOTypeIsSizedFromTheChassis()
        {
            // The remote I/O type is sized from its chassis: 8 words become 8 INTs.
            Assert.Equal("AB:1771_ASB_8Words:I:0", TypeOf("Rio:I"));
            Assert.Equal("Data[8]:INT", Members("AB:1771_ASB_8Words:I:0"));
        }

        [Fact]
        public void IgnoredAndUnknownModulesGiveNoTags()
        {
            ArrayList names;
            m_Storage.GetTagNames(out names);
            // Ordinal sorting makes the expected order fixed: '1' sorts before ':', so Local:11
            // comes before Local:1.
            names.Sort(StringComparer.Ordinal);
            Assert.Equal(new ArrayList { "Local:11:I", "Local:11:O", "Local:11:S", "Local:1:C", "Local:1:I", "Local:2:I", "Local:3:I",
                "Local:5:C", "Local:5:I", "Local:6:C", "Local:6:I", "Local:6:O", "Local:7:C", "Local:7:I",
                "Local:8:C", "Local:8:I", "Local:8:O", "Local:9:C", "Local:9:O", "Remote:1:C", "Remote:1:I",
                "Remote:I", "Rio:I", "Scanner:2:I", "Scanner:I", "Scanner:O", "Scanner:S" }, names);
        }

        [Fact]
        public void ModuleFileMayStartWithItsFirstModule()
        {
            // The module definition table is read from the assembly's embedded resource.
            string define = new StreamReader(typeof(DriverStorage).Assembly.GetManifestResourceStream("TorleRex.DAT.ModuleDefine.dat")).ReadToEnd();
            // Everything before the first MODULE keyword is cut off, so the table starts with a
            // module entry.
            DriverStorage storage = Storage.Create(new MemoryStream(Encoding.ASCII.GetBytes(define.Substring(define.IndexOf("MODULE")))));

            //with no IGNORE section the controller 1756-L61 is an unknown module, skipped
            Assert.True(new ParserEngine(storage).ImportFile(Storage.L5K("Modules.L5K")));
            // The import still succeeds and still types the local input module.
            Assert.Equal("AB:1756_DI:I:0", Storage.TypeOf(storage, "0000!Local:1:I"));
        }

        #endregion Methods
    }
}
