// Stands in for the native instrument software that calls the library through COM: it places the
// report and the server's address in native memory, calls sendHl7Msg and prints the result code.
using System;
using System.Runtime.InteropServices;

namespace STEMhl7Converter.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Fourteen positional arguments are needed: the server address, the port, then the
            // twelve report fields in the order of the usage text. With fewer, the usage text is
            // printed and the exit code is 1.
            if (args.Length < 14)
            {
                Console.WriteLine("usage: Example <server address> <port> <CordBloodID> <TestNo> <DeviceID> <AssayTypeID> <AssaySetupTime> <AnalysisTime> " +
                    "<AvgTotProgenitors> <AvgCFUe> <AvgBFUe> <AvgCFUGMGM> <AvgCFUGemm> <ManuallyModified>   (\"\" leaves a result out)");
                return 1;
            }

            // int.Parse throws on a non-numeric port or assay type, so bad input ends the program
            // with an exception instead of a result code.
            STEMserverInfo serverInfo = new STEMserverInfo { ipAddress = args[0], portNumber = int.Parse(args[1]) };
            STEMreportData data = new STEMreportData
            {
                CordBloodID = args[2],
                TestNo = args[3],
                DeviceID = args[4],
                AssayTypeID = int.Parse(args[5]),
                AssaySetupTime = args[6],
                AnalysisTime = args[7],
                AvgTotProgenitors = args[8],
                AvgCFUe = args[9],
                AvgBFUe = args[10],
                AvgCFUGMGM = args[11],
                AvgCFUGemm = args[12],
                ManuallyModified = args[13]
            };

            // Each struct gets its own unmanaged block, sized by its marshalled layout.
            // StructureToPtr is passed false because the blocks are fresh and hold no earlier
            // contents to release.
            IntPtr dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(STEMreportData)));
            IntPtr serverInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(STEMserverInfo)));
            Marshal.StructureToPtr(data, dataPtr, false);
            Marshal.StructureToPtr(serverInfo, serverInfoPtr, false);

            int code = new STEMhl7Converter().sendHl7Msg(dataPtr, serverInfoPtr);

            // The blocks are freed only after sendHl7Msg returns, so both pointers stay valid for
            // the whole call.
            Marshal.FreeHGlobal(dataPtr);
            Marshal.FreeHGlobal(serverInfoPtr);
            // Casting to HL7Status prints the enum member's name, or the bare number for a code
            // with no member. The same code becomes the process exit code.
            Console.WriteLine((HL7Status)code);
            return code;
        }
    }
}
