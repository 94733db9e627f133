using System;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Text;
using System.Reflection;

namespace STEMhl7Converter
{
    // Define variable and structure for external (native) C++ DLL
    public interface ISTEMhl7ConverterInterface
    {
         // Send HL7 Message
        [ComVisible(true)]
        int sendHl7Msg(IntPtr dataPtr, IntPtr serverInfoPtr);
    };

    // Result codes returned by sendHl7Msg
    public enum HL7Status
    {
        /// <summary>
        /// The numeric values are returned to native code, so they must not be renumbered.
        /// </summary>
        NO_ERROR = 0,
        NO_INFO = 1,
        NO_CONN = 2,
        SEND_FAIL = 3,
        SEND_ERROR = 4
    };

    /// <summary>
    /// The field order, the int position and the 50-byte ANSI string sizes must match the native
    /// struct byte for byte. ByValTStr reads at most 49 characters plus a terminator, so longer
    /// native strings are cut off.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct STEMreportData
    {
        /// <summary>
        /// This is the size of each inline character buffer in the native struct, including its
        /// terminator.
        /// </summary>
        public const int strLength = 50;

        // Cord Blood Unit ID
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STEMreportData.strLength)]
        public string CordBloodID;

        // Test Number (Requesting Laboratory Order ID)
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STEMreportData.strLength)]
        public string TestNo;

        // Device ID to determine the source device
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STEMreportData.strLength)]
        public string DeviceID;

        // Assay Type ID (HCB7D, HCB14D, HCB14DNOEPO, HBM14D, HBM14DNOEPO, HBM14DCFU, HMPB14D, HMPB14DNOEPO)
        public int AssayTypeID;

        // Assay Setup Time i.e. Requested Time
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STEMreportData.strLength)]
        public string AssaySetupTime;

        // Applicable only for manually entered assay result while it indicates applicable Observed Time for results on the STEMvision instrument
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STEMreportData.strLength)]
        public string AnalysisTime;

        // Average Total Progenitors result
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STEMreportData.strLength)]
        public string AvgTotProgenitors;

        // Average CFU-E result
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STEMreportData.strLength)]
        public string AvgCFUe;

        // Average BFU-E result
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STEMreportData.strLength)]
        public string AvgBFUe;

        // Average CFU-G/M/GM result
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STEMreportData.strLength)]
        public string AvgCFUGMGM;

        // Average CFU-GEMM result
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STEMreportData.strLength)]
        public string AvgCFUGemm;

        // indicates whether the result was manually modified or not
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STEMreportData.strLength)]
        public string ManuallyModified;
    };

    /// <summary>
    /// The layout must match the native server-info struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct STEMserverInfo
    {
        public const int strLength = 50;

        // Server IP Address
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STEMserverInfo.strLength)]
        public string ipAddress;

        // Server Port Number
        public int portNumber;

        // Server User Name
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STEMserverInfo.strLength)]
        public string userName;

        // Server Password
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = STEMserverInfo.strLength)]
        public string password;
    };

    // C# managed DLL 
    public class STEMhl7Converter : ISTEMhl7ConverterInterface
    {
        /////////////////////////////////////////////////////
        // Private variables used for HL7 Message Composition
        /////////////////////////////////////////////////////
        
        // HL7 Header Segment message
        private const string HL7_HEADER_SEGMENT = "MSH|^~\\&|STEMVISION|{0}|STEMVISION|NORSALOR|{1}||ORU^R01|{2}|P|2.3|";

        // Patient Information Segment message
        private const string PID_SEGMENT = "PID||||||||";

        // Order Segment message
        private const string ORC_SEGMENT = "ORC|RE";

        // OBR Observation Report Header Segment message
        private const string OBR_SEGMENT = "OBR|1|{0}|{1}|{2}|||{3}|{4}||{5}|";

        // OBX Observation Result Segment message
        private const string OBX_SEGMENT = "OBX|{0}|NM|{1}||{2}|{3}|";
        /// <summary>
        /// Same as OBX_SEGMENT except the value type is CE (coded entry) instead of NM (numeric).
        /// </summary>
        private const string OBX_CE_SEGMENT = "OBX|{0}|CE|{1}||{2}|{3}|";

        // Battery Code
        private const string BATTERY_CODE = "{0}^{1}^STEMvision";

        // Observation ID
        private const string OBSERVATION_ID = "{0}^{1}^STEMvision";

        // Some helper characters
        private const char VT = (char)0x0B; // Vertical Tabulation
        /// <summary>
        /// VT at the start and FS followed by CR at the end form the MLLP frame that the server
        /// uses to find message boundaries.
        /// </summary>
        private const char FS = (char)0x1C; // File Separator
        /// <summary>
        /// HL7 separates segments with CR only. An LF must not be added.
        /// </summary>
        private const char CR = (char)0x0D; // Carriage Return

        // String array to hold STEMvision assay IDs
        static private string[] ASSAY_IDS = {
            "HCB7D",
            "HCB14D",
            "HCB14DNOEPO",
            "",
            "HBM14D",
            "HBM14DNOEPO",
            "HBM14DCFU",
            "HMPB14D",
            "HMPB14DNOEPO"
        };

        // String array to hold STEMvision assay names
        static private string[] ASSAY_NAME = {
            "HCB 7D",
            "HCB 14D",
            "HCB 14D No EPO",
            "",
            "HBM 14D",
            "HBM 14D No EPO",
            "HBM 14D CFU",
            "HMPB 14D",
            "HMPB 14D No EPO"
        };

        // Create 2 dimensional array to hold observation ID, Observation name, and unit
        static private string[,] OBSERVATION_LIST = new string[,] { 
            {"AvgTotProgenitors",    "Average Total Progenitors",     "CFU"},
            {"AvgCFUe",                    "Average CFU-E",                        "CFU"},
            {"AvgBFUe",                    "Average BFU-E",                        "CFU"},
            {"AvgCFUGMGM",             "Average CFU-G/M/GM",           "CFU"},
            {"AvgCFUGemm",             "Average CFU-GEMM",             "CFU"},
            {"ManuallyModified",          "Manually Modified Result",             ""}             
        };

        // OBX result segment ID serial number
        static private int obxCounter = 1;

        public STEMhl7Converter()
        {
            // No per-instance state exists; all message building uses static members.
        }

        // Function to compose a complete HL7 message string
        // using assay data structure
        static private string getHl7Msg(STEMreportData data)
        {
            // obxCounter is static and shared by every instance, so it is reset here to number
            // each message's OBX segments from 1. Two concurrent sends would interleave on it.
            obxCounter = 1;

            string msg;

             // Compose HL7 Header Msg Segment
            msg = VT + getHl7Header(data.DeviceID, DateTime.Now.ToString("yyyyMMddHHmmssfff"));

            // Attach CR
            msg += CR;

            // Compose Patient Information Segment Message
            msg += PID_SEGMENT;

            // Attach CR
            msg += CR;
        
            // Compose Order Segment Message
            msg += ORC_SEGMENT;

            // Attach CR
            msg += CR;

            // Compose OBR Report Header Segment Message
            msg += getOBRSegment(data.CordBloodID, data.TestNo, ASSAY_IDS[data.AssayTypeID], ASSAY_NAME[data.AssayTypeID], 
                data.AssaySetupTime, data.AnalysisTime, data.DeviceID);

            // Compose OBX Result Segment Message
            // Retrieve all observation data using reflection
            Type dataType = data.GetType();
            // Loop for the number of Observations
            for (int i = 0; i < OBSERVATION_LIST.GetLength(0); ++i)
            {
                // Get one observation data type info
                FieldInfo fieldInfo = dataType.GetField(OBSERVATION_LIST[i, 0]);
                // Not to send not-available results
                if (String.Empty != fieldInfo.GetValue(data) as string)
                {
                    // Attach CR
                    msg += CR;

                    // Create OBX observation message
                    msg += getOBXSegment(obxCounter, OBSERVATION_LIST[i, 0], OBSERVATION_LIST[i, 1],
                        fieldInfo.GetValue(data) as string, OBSERVATION_LIST[i, 2]);

                    // Only results actually sent advance the counter, so set IDs stay contiguous.
                    // For example, with AvgCFUe empty, the remaining five results are numbered 1
                    // to 5.
                    ++obxCounter;
                }
            }

            // Attach CR + FS + CR
            msg += CR.ToString() + FS + CR;

            return msg;
        }

        //**************************************************
        //Public function: Send HL7 report to remote sever
        //**************************************************
        public int sendHl7Msg(IntPtr dataPtr, IntPtr serverInfoPtr)
        {
            // Get Pointer
            STEMreportData data = (STEMreportData)Marshal.PtrToStructure(dataPtr, typeof(STEMreportData));

            // The user name and password are marshalled but never placed in the message or used by
            // the connection.
            STEMserverInfo serverInfo = (STEMserverInfo)Marshal.PtrToStructure(serverInfoPtr, typeof(STEMserverInfo));

            // Every path overwrites this value: try sets NO_ERROR or SEND_ERROR, and each catch
            // sets its own code.
            int hl7_error_code = (int)HL7Status.NO_ERROR; // Optimistic assumption: no error !

            // Declare TcpClient and NetworkStream variables
            TcpClient client = null;
            NetworkStream stream = null;

            try
            {
                // Get HL7 message
                string hl7Msg = getHl7Msg(data);

                // Connect to remote HL7 server with IP address and its port number
                client = new TcpClient(serverInfo.ipAddress, serverInfo.portNumber);

                // Set its timeout value: 5 sec
                client.ReceiveTimeout = 5000;

                // Set its timeout value: 5 sec
                client.SendTimeout = 5000; 

                // Translate the HL7 message into ASCII
                byte[] data_to_send = System.Text.Encoding.ASCII.GetBytes(hl7Msg);

                // Get a client stream for reading and writing
                stream = client.GetStream();

                 // Send the HL7 message to the connected TcpServer
                stream.Write(data_to_send, 0, data_to_send.Length);

                // Receive the TcpServer.response.

                // Buffer to store the response bytes.
                byte[] data_received = new Byte[1024];

                // String to store the response ASCII representation.
                String responseData = String.Empty;

                // Read the first batch of the TcpServer response bytes.
                Int32 cnt = stream.Read(data_received, 0, data_received.Length);

                // Convert bytes into ASCII
                responseData = System.Text.Encoding.ASCII.GetString(data_received, 0, cnt);

                // Only the first Read is inspected, holding at most 1024 bytes; a reply whose
                // ACCEPTED text arrives in a later packet is reported as SEND_ERROR. The match
                // ignores case, so "accepted" also counts.
                if (responseData.ToUpper().Contains("ACCEPTED"))
                {
                    hl7_error_code = (int)HL7Status.NO_ERROR;
                }
                else
                {
                    hl7_error_code = (int)HL7Status.SEND_ERROR;
                }
            }
            catch (ArgumentNullException)
            {
                // ArgumentNullException is raised when the marshalled IP address is null, among
                // other causes. Any other failure while composing the message, such as an
                // AssayTypeID outside 0 to 8, lands in SEND_FAIL instead.
                hl7_error_code = (int)HL7Status.NO_INFO;
            }
            catch (SocketException)
            {
                // SocketException covers a refused or unreachable connection. IOException from a
                // send or receive timeout is not a SocketException and falls through to SEND_FAIL.
                hl7_error_code = (int)HL7Status.NO_CONN;
            }
            catch (Exception)
            {
                hl7_error_code = (int)HL7Status.SEND_FAIL;
            }
            finally
            {
                // Close everything.
                if(stream != null)
                    stream.Close();
                // The stream is closed before the client that owns it. Both may be null if
                // construction of either one threw.
                if(client != null)
                    client.Close();         
            }
            return hl7_error_code;
        }
        //**************************************************
        //Private functions
        //**************************************************

        // HL7 Message Composition Functions:

        // Create HL7 Header Msg Segment
        static private string getHl7Header(string deviceID, string msgControlID)
        {
            // The message time uses second precision, while the control ID passed in carries
            // milliseconds and is taken from a separate DateTime.Now call. As a result, the two
            // values can differ across a second boundary.
            return String.Format(HL7_HEADER_SEGMENT, deviceID,
                                                 DateTime.Now.ToString("yyyyMMddHHmmss"),
                                                 msgControlID);
        }

        // Create Battery Code
        static private string getBatteryCode(string externalTestID, string testName)
        {
            // For example, the assay pair HCB7D and "HCB 7D" gives HCB7D^HCB 7D^STEMvision.
            return String.Format(BATTERY_CODE, externalTestID, testName);
        }

        // Create Observation ID
        static private string getObservationID(string externalTestID, string testName)
        {
            // For example, AvgCFUe becomes AvgCFUe^Average CFU-E^STEMvision.
            return String.Format(OBSERVATION_ID, externalTestID, testName);
        }

        // Create OBR Observation Report Header Segment
        static private string getOBRSegment(string cordBloodID, string testNo, string assayID, string assayName,
                                                              string assaySetupDate, string analysisDate, string deviceID)
        {
            // The setup and analysis times are inserted exactly as received, with no reformatting,
            // so native code must supply them already in HL7 timestamp form.
            return String.Format(OBR_SEGMENT, cordBloodID, testNo, getBatteryCode(assayID, assayName), 
                                                      assaySetupDate, analysisDate, deviceID);
        }

        // Create OBX Result Message Segment
        static private string getOBXSegment(int idx, string observationID, string observationDesc, 
                                                              string value, string unit)
        {
            // Index 5 must stay the ManuallyModified row of OBSERVATION_LIST; that field is sent
            // as a coded (CE) value, while every other row goes out as numeric (NM). Reordering
            // the list changes which field gets the CE type.
            if (observationID == OBSERVATION_LIST[5, 0])
            {
                // This produces, for example, OBX|6|CE|ManuallyModified^Manually Modified
                // Result^STEMvision||Y|| with an empty unit field.
                return String.Format(OBX_CE_SEGMENT, idx, getObservationID(observationID, observationDesc), value, unit);
            }
            else
            {
                return String.Format(OBX_SEGMENT, idx, getObservationID(observationID, observationDesc), value, unit);
            }
        }
    }
}
