/*
 * Command-line entry point: it loads three data resources embedded under this namespace's DAT
 * folder, builds the storage and parser over them, imports the first argument and saves a driver
 * file to the second. The exit code reports the outcome.
 */
using System;
using CYTANOR;
using System.Reflection;
using System.IO;

namespace TorleRex
{
    class Program
    {
        #region Methods (1) 

        [STAThread]
        static int Main(string[] args)
        {
            //Parameter1 = input file name
            //Parameter2 = output driver file name

            if (args.Length != 2)
                return 1;

            // Exit codes: 1 for a wrong argument count and 2 for a missing input file. Later, 1
            // also marks a missing resource, 4 a failed import, 5 no tags and 3 a failed save.
            if (!File.Exists(args[0]))
                return 2;

            Program p = new Program();

            //Open the predefined datatype information
            Stream preDefinedStream = p.GetType().Assembly.GetManifestResourceStream(p.GetType().Namespace + ".DAT.PreDefineDT.dat");
            Stream moduleDTStream = p.GetType().Assembly.GetManifestResourceStream(p.GetType().Namespace + ".DAT.ModuleDT.dat");
            Stream moduleDefineStream = p.GetType().Assembly.GetManifestResourceStream(p.GetType().Namespace + ".DAT.ModuleDefine.dat");

            if (preDefinedStream == null || moduleDTStream == null || moduleDefineStream == null)
                return 1;

            DriverStorage driverInfo = new DriverStorage(preDefinedStream, moduleDefineStream, moduleDTStream);
            ParserEngine parser = new ParserEngine(driverInfo);

            if (parser.ImportFile(args[0]))
            {
                // An import that succeeds but yields zero tags still fails, so nothing is saved.
                if (driverInfo.TagCount < 1)
                    return 5;

                if (!driverInfo.Save(args[1]))
                    return 3;

                return 0;
            }
            else
            {
                return 4;
            }
        }

        #endregion Methods 
    }
}
