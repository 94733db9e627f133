/*
 * Drives sendHl7Msg end to end: each test builds the report and server structs, copies them into
 * unmanaged memory as a native caller would, and checks the returned HL7Status. SendToServer runs
 * a one-shot loopback listener on a background task. The listener collects bytes up to FS CR,
 * answers with a canned reply and returns what it received, so a test can check both the result
 * code and the framed ORU message. Segments unwraps that frame into segments. ClosedPort supplies
 * a port with no listener for the connection-failure cases.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace STEMhl7Converter.Tests
{
    public class SendHl7MsgTests
    {
        /// <summary>
        /// An acknowledgment with MSA code AA. With it the first test expects NO_ERROR, while the
        /// AR reply further down yields SEND_ERROR.
        /// </summary>
        private const string ACCEPTED_ACK = "\vMSH|^~\\&|LAB|LAB|STEMVISION|DEV01|20261213100000||ACK|1|P|2.3\rMSA|AA|1|Message accepted\r\x1c\r";

        /// <summary>
        /// Every result field is non-empty and the assay type is 1. Tests take this report and
        /// change a single field.
        /// </summary>
        private static STEMreportData FullReport()
        {
            return new STEMreportData
            {
                CordBloodID = "CB123",
                TestNo = "T456",
                DeviceID = "DEV01",
                AssayTypeID = 1,
                AssaySetupTime = "20261201080000",
                AnalysisTime = "20261215093000",
                AvgTotProgenitors = "120",
                AvgCFUe = "10",
                AvgBFUe = "30",
                AvgCFUGMGM = "70",
                AvgCFUGemm = "10",
                ManuallyModified = "N"
            };
        }

        // Hands both structs over in native memory, as the native caller does.
        private static int Send(STEMreportData data, int port)
        {
            STEMserverInfo serverInfo = new STEMserverInfo { ipAddress = "127.0.0.1", portNumber = port, userName = "", password = "" };
            IntPtr dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(STEMreportData)));
            IntPtr serverInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(STEMserverInfo)));
            // The finally block frees both blocks even when StructureToPtr or sendHl7Msg throws.
            try
            {
                Marshal.StructureToPtr(data, dataPtr, false);
                Marshal.StructureToPtr(serverInfo, serverInfoPtr, false);
                return new STEMhl7Converter().sendHl7Msg(dataPtr, serverInfoPtr);
            }
            finally
            {
                Marshal.FreeHGlobal(dataPtr);
                Marshal.FreeHGlobal(serverInfoPtr);
            }
        }

        // Sends the report to a one-shot HL7 server that reads up to FS CR and writes the reply.
        private static (int code, string received) SendToServer(STEMreportData data, string reply)
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint when Send
            // is called. The listener is started before Send, so the client's connection is queued
            // even if the task has not reached AcceptTcpClient yet.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                Task<string> server = Task.Run(() =>
                {
                    using (TcpClient peer = listener.AcceptTcpClient())
                    {
                        // With a 3000 ms receive timeout, Read throws instead of hanging if the
                        // client stops before sending FS CR. That exception faults the task.
                        peer.ReceiveTimeout = 3000;
                        NetworkStream stream = peer.GetStream();
                        MemoryStream message = new MemoryStream();
                        byte[] buffer = new byte[1024];
                        // The whole buffer is decoded again on each pass, so a terminator split
                        // across two reads is still found. A read of 0 bytes means the peer closed
                        // the connection; the partial message is then returned and the reply is
                        // still written.
                        while (!Encoding.ASCII.GetString(message.ToArray()).EndsWith("\x1c\r"))
                        {
                            int cnt = stream.Read(buffer, 0, buffer.Length);
                            if (cnt == 0)
                                break;
                            message.Write(buffer, 0, cnt);
                        }
                        byte[] answer = Encoding.ASCII.GetBytes(reply);
                        stream.Write(answer, 0, answer.Length);
                        return Encoding.ASCII.GetString(message.ToArray());
                    }
                });
                int code = Send(data, ((IPEndPoint)listener.LocalEndpoint).Port);
                // Waiting is capped at 3000 ms. If the server task faulted, Wait rethrows its
                // exception wrapped in an AggregateException.
                Assert.True(server.Wait(3000), "the server received no complete message");
                return (code, server.Result);
            }
            finally
            {
                // Stopping the listener in finally releases the port even when an assertion fails.
                listener.Stop();
            }
        }

        private static string[] Segments(string received)
        {
            Assert.StartsWith("\v", received);
            Assert.EndsWith("\r\x1c\r", received);
            // Segments must be separated by CR alone, with no LF anywhere in the message.
            Assert.DoesNotContain("\n", received);
            // The substring drops the leading VT and the trailing CR FS CR. For example,
            // "\vA\rB\r\x1c\r" has length 7, so Substring(1, 3) gives "A\rB", which splits into
            // ["A", "B"].
            return received.Substring(1, received.Length - 4).Split('\r');
        }

        /// <summary>
        /// The port is bound just long enough to learn its number and then released, so connecting
        /// to it is refused.
        /// </summary>
        private static int ClosedPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void SendsFramedOruMessageAndReturnsNoErrorOnAcceptedAck()
        {
            var (code, received) = SendToServer(FullReport(), ACCEPTED_ACK);

            Assert.Equal((int)HL7Status.NO_ERROR, code);
            string[] segments = Segments(received);
            string[] msh = segments[0].Split('|');
            // Split index n holds MSH field n+1, because MSH-1 is the '|' itself. So msh[8] is the
            // message type and msh[11] is the version.
            Assert.Equal(new[] { "MSH", "^~\\&", "STEMVISION", "DEV01" }, msh[..4]);
            Assert.Equal("ORU^R01", msh[8]);
            Assert.Equal("2.3", msh[11]);
            // Assay type 1 becomes the OBR code HCB14D. Each result gets an OBX numbered from 1,
            // and ManuallyModified is sent as CE with no units.
            Assert.Equal(new[] {
                "PID||||||||",
                "ORC|RE",
                "OBR|1|CB123|T456|HCB14D^HCB 14D^STEMvision|||20261201080000|20261215093000||DEV01|",
                "OBX|1|NM|AvgTotProgenitors^Average Total Progenitors^STEMvision||120|CFU|",
                "OBX|2|NM|AvgCFUe^Average CFU-E^STEMvision||10|CFU|",
                "OBX|3|NM|AvgBFUe^Average BFU-E^STEMvision||30|CFU|",
                "OBX|4|NM|AvgCFUGMGM^Average CFU-G/M/GM^STEMvision||70|CFU|",
                "OBX|5|NM|AvgCFUGemm^Average CFU-GEMM^STEMvision||10|CFU|",
                "OBX|6|CE|ManuallyModified^Manually Modified Result^STEMvision||N||"
            }, segments[1..]);
        }

        [Fact]
        public void EmptyResultIsNotSentAndSetIdsStayContiguous()
        {
            STEMreportData data = FullReport();
            // A result given as an empty string gets no OBX segment at all.
            data.AvgCFUe = "";

            var (code, received) = SendToServer(data, ACCEPTED_ACK);

            Assert.Equal((int)HL7Status.NO_ERROR, code);
            string[] segments = Segments(received);
            Assert.DoesNotContain("AvgCFUe", received);
            // Skipping the MSH, PID, ORC and OBR segments leaves only OBX segments. Cutting each
            // at its first '^' shows that the set IDs run 1 to 5 with no gap.
            Assert.Equal(new[] { "OBX|1|NM|AvgTotProgenitors", "OBX|2|NM|AvgBFUe", "OBX|3|NM|AvgCFUGMGM", "OBX|4|NM|AvgCFUGemm", "OBX|5|CE|ManuallyModified" },
                Array.ConvertAll(segments[4..], s => s.Substring(0, s.IndexOf('^'))));
        }

        [Fact]
        public void ReplyWithoutAcceptedGivesSendError()
        {
            var (code, _) = SendToServer(FullReport(), "\vMSH|^~\\&|LAB|LAB|STEMVISION|DEV01|20261213100000||ACK|1|P|2.3\rMSA|AR|1|Message rejected\r\x1c\r");

            Assert.Equal((int)HL7Status.SEND_ERROR, code);
        }

        [Fact]
        public void PortWithNoListenerGivesNoConn()
        {
            // A refused connection maps to NO_CONN.
            Assert.Equal((int)HL7Status.NO_CONN, Send(FullReport(), ClosedPort()));
        }

        [Fact]
        public void AssayTypeOutsideTablesGivesSendFail()
        {
            STEMreportData data = FullReport();
            data.AssayTypeID = 9;

            // The port is closed, yet SEND_FAIL rather than NO_CONN is expected, so an assay type
            // with no table entry is rejected before any connection is attempted.
            Assert.Equal((int)HL7Status.SEND_FAIL, Send(data, ClosedPort()));
        }
    }
}
