using System;
using System.IO;
using System.Reflection;
using CYTANOR;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CYTANOR.Tests
{
    /// <summary>
    /// Builds a DriverStorage as Program.Main does, from the assembly's own data files.
    /// </summary>
    static class Storage
    {
        #region Methods

        /// <summary>
        /// The predefined table is static and built once a process: each test starts as a new process.
        /// </summary>
        public static void Reset()
        {
            // The name must match DriverStorage's private static field. After a rename GetField
            // returns null and this line throws.
            typeof(DriverStorage).GetField("m_PredefinedDT", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>
        /// A null moduleDefine takes the embedded ModuleDefine.dat, and a test passes a stream to
        /// try a changed one.
        /// </summary>
        public static DriverStorage Create(Stream moduleDefine = null)
        {
            Reset();
            Assembly program = typeof(DriverStorage).Assembly;
            return new DriverStorage(program.GetManifestResourceStream("TorleRex.DAT.PreDefineDT.dat"),
                moduleDefine ?? program.GetManifestResourceStream("TorleRex.DAT.ModuleDefine.dat"),
                program.GetManifestResourceStream("TorleRex.DAT.ModuleDT.dat"));
        }

        public static string L5K(string name)
        {
            // Exports are looked up in an L5K folder beside the test assembly.
            return Path.Combine(AppContext.BaseDirectory, "L5K", name);
        }

        public static DriverStorage Import(string fileName)
        {
            DriverStorage storage = Create();
            Assert.True(new ParserEngine(storage).ImportFile(fileName));
            return storage;
        }

        /// <summary>
        /// Import a copy of an export whose version line is changed.
        /// </summary>
        public static DriverStorage ImportAsVersion(string name, string version)
        {
            string fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".L5K");
            // Only the exact text "RSLogix 5000 v16.00" is replaced. An export without it is
            // copied unchanged.
            File.WriteAllText(fileName, File.ReadAllText(L5K(name)).Replace("RSLogix 5000 v16.00", "RSLogix 5000 v" + version));
            try
            {
                // The copy is deleted even when the import's assertion fails.
                return Import(fileName);
            }
            finally
            {
                File.Delete(fileName);
            }
        }

        public static string TypeOf(DriverStorage storage, string key)
        {
            TagEntry tag = storage.GetTag(key);
            // Null for a missing tag, so absence can be asserted through the same call.
            return tag == null ? null : storage.DataTypeName(tag.DataType);
        }

        #endregion Methods
    }
}
