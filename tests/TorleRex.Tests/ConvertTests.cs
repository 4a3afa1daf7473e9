/*
 * Runs the converter end to end by calling its assembly's entry point through reflection with
 * command-line arguments. It then checks the exit code and, on success, fields at fixed byte
 * offsets of the driver file it wrote. Before each run the static predefined-type table is
 * cleared, so every call starts as a new process would.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace CYTANOR.Tests
{
    public class ConvertTests
    {
        #region Methods

        private static int Run(params string[] args)
        {
            Storage.Reset();
            // Main takes the string array as its single parameter and returns an int, so the
            // arguments are wrapped in an object array and the result is unboxed.
            return (int)typeof(ParserEngine).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void ConvertsAnExportIntoADriverFile()
        {
            // A unique temp name keeps runs apart, and the finally block deletes the file even
            // when an assertion fails.
            string driverFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".drv");
            try
            {
                Assert.Equal(0, Run(Storage.L5K("Line1.L5K"), driverFile));

                byte[] data = File.ReadAllBytes(driverFile);
                Assert.Equal((uint)data.Length, BitConverter.ToUInt32(data, 0));
                // Version 16 sits in the second byte above the 3 carried by the initial header: 16
                // * 256 + 3 = 4099.
                Assert.Equal((16u << 8) | 3u, BitConverter.ToUInt32(data, 4));
                //the name field holds the export's file name alone, 32 UTF-16 characters
                Assert.Equal("Line1", Encoding.Unicode.GetString(data, 12, 64).TrimEnd('\0'));
                //7 base types, Recipe, its TIMER, and the three types of the 1756-IB16
                Assert.Equal(12u, BitConverter.ToUInt32(data, 140));
                //Batch, Counts, Motor, Local:1:C, Local:1:I, and the program's Step and Start
                Assert.Equal(7u, BitConverter.ToUInt32(data, 144));
                //one Scope holding MainProgram
                Assert.Equal(1u, BitConverter.ToUInt32(data, 148));
            }
            finally
            {
                File.Delete(driverFile);
            }
        }

        [Fact]
        public void ExitCodesTellWhatFailed()
        {
            string missingFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

            // No arguments or one argument gives 1, a missing input file gives 2, and a good
            // export with a missing output folder gives 3.
            Assert.Equal(1, Run());
            Assert.Equal(1, Run(Storage.L5K("Line1.L5K")));
            Assert.Equal(2, Run(Path.Combine(missingFolder, "Line1.L5K"), "out.drv"));
            Assert.Equal(3, Run(Storage.L5K("Line1.L5K"), Path.Combine(missingFolder, "out.drv")));
            // A file that is not a parsable export, such as this DLL, gives 4, and an export
            // without tags gives 5, even though the output folder is missing, so the input is
            // checked before anything is written.
            Assert.Equal(4, Run(typeof(ParserEngine).Assembly.Location, Path.Combine(missingFolder, "out.drv")));
            Assert.Equal(4, Run(Storage.L5K("Broken.L5K"), Path.Combine(missingFolder, "out.drv")));
            Assert.Equal(5, Run(Storage.L5K("NoTags.L5K"), Path.Combine(missingFolder, "out.drv")));
        }

        #endregion Methods
    }
}
