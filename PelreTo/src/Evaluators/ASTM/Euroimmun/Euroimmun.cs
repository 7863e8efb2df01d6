using System.Collections.Generic;
using System.Text;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.Evaluators.ASTM;
using PelreTo.LisLayer.Models;
using PelreTo.Helpers.Logging;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using PelreTo.LisLayer.Exceptions;

namespace PelreTo.Evaluators.ASTM.Euroimmun
{
    /// <summary>
    /// Evaluator for the Euroimmun analyzer. It sends one O record per test and builds its own
    /// framing for empty orders.
    /// </summary>
    public class Euroimmun : ASTM
    {
        public Euroimmun(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "Euroimmun";
            LogVerbose(VerboseCategory.SessionLifecycle, "Euroimmun evaluator initialized (ASTM protocol)");
        }
        protected override string GetOrderInstrumentSpecimen(string message)
        {
            // Euroimmun Specific: No Barcode in Order (O) Field
            return "";
        }
        protected override string GetOrderSampleType(string message)
        {
            // Euroimmun Specific: No Sample Type in Order (O) Field
            return "";
        }
        /// <summary>
        /// The sample barcode is read from field index 2 of the Q record.
        /// </summary>
        protected override string GetQuerySampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest, "Euroimmun - Extracting sample number from query record");

            string[] fields = message.Split('|');

            // Euroimmun Query Patient ID is Sample Barcode
            var sampleNumber = fields[2].Trim();
            LogVerboseParsing("Q", "Field2_SampleNumber", sampleNumber);

            LogVerbose(VerboseCategory.OrderRequest, $"Sample number extracted: {sampleNumber}");
            return sampleNumber;
        }
        /// <summary>
        /// The host name is placed in the sender field, and the message control ID is the local
        /// timestamp after nine more pipes.
        /// </summary>
        protected override string GetHeaderRecord()
        {
            LogVerbose(VerboseCategory.DataSending, "Euroimmun - Building header record");

            // Header With Host Computer Name, just Like iCare 1.0
            string RecType = "H";
            string MsgCtrlID = DateTime.Now.ToString("yyyyMMddHHmmss");
            string header_rec =
            RecType + @"|\^&" + new string('|', 3) +
            HostName + // Host PC Name
            new string('|', 9)
            + MsgCtrlID +
            cr;

            LogVerbose(VerboseCategory.DataSending, $"Header record constructed with timestamp: {MsgCtrlID}");
            return header_rec;
        }

        protected override string GetPatientRecord(LisLayer.Models.LIS.Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending, $"Euroimmun - Building patient record for ID: {patient.ID}");

            string RecType = "P";
            string record =
            RecType + "|" + "1" + new string('|', 2) + //1 =Seq #
            patient.ID + new string('|', 2) +
            patient.Name.Trim() + new string('|', 2) + // Name With No Extraspaces (Device Store Only 1st Name)
            patient.DateOfBirth + "|" + patient.Sex.ToString() + cr; //Sex

            LogVerbose(VerboseCategory.DataSending, $"Patient info: ID={patient.ID}, Name={patient.Name.Trim()}, DOB={patient.DateOfBirth}, Sex={patient.Sex}");
            return record;
        }

        /// <summary>
        /// Produces a separate O record for each test instead of one record with a delimited test
        /// list.
        /// </summary>
        protected override string BuildOrderRecords(OrderTestResolutionResult resolution, LisOrder order)
        {
            return BuildMultiRecordOutput(resolution, order);
        }

        /// <summary>
        /// Each O record carries the running sequence number and the sample number, followed by the
        /// test in the ^^^CODE form.
        /// </summary>
        protected override string BuildSingleTestRecord(TestData test, OrderTestResolutionResult resolution, LisOrder order, int sequenceNumber)
        {
            return "O" + "|" + sequenceNumber.ToString() + "|" +
                    order.SampleNumber + new string('|', 3) +
                    new string('^', 3) + test.Code +
                    cr;
        }

        /// <summary>
        /// Sends a header, an optional patient record and a terminator, with no order records. The
        /// ENQ starts the establishment phase of the send.
        /// </summary>
        protected override void SendEmptyOrder(LisOrder lisOrder = null)
        {
            LogVerbose(VerboseCategory.DataSending, "Euroimmun - Preparing empty order message");

            OrderMessage = PrepareEmptyOrderMessage(lisOrder);
            ProcessType = ProcessType.SendingOrder;
            ProcessPhase = ProcessPhase.Establishment;

            LogVerbose(VerboseCategory.DataSending, "Empty order prepared - initiating transmission");
            LogOrderSentToDevice();
            SendEnq();
        }

        /// <summary>
        /// Splits the text into frames of at most 200 payload bytes. Each frame is STX, the frame
        /// number, the payload, ETB or ETX, the checksum, then CR LF.
        /// </summary>
        protected virtual Queue<string> PrepareEmptyOrderMessage(LisOrder lisOrder = null)
        {
            LogVerbose(VerboseCategory.DataSending, "Euroimmun - Building empty order message frames");

            Queue<string> frames = new Queue<string>();
            var frameCount = 0;

            string empty_rec =
            "H" + @"|\^&" + new string('|', 3) + "" + " LIS" +
            cr;

            // Add Patient Record for Both Empty Order (Existing Patient) and New Patient Order
            if (lisOrder != null)
            {
                LogVerbose(VerboseCategory.DataSending, $"Including patient record for LisOrder: {lisOrder.SampleNumber}");
                empty_rec += GetPatientRecord(lisOrder.Patient);
            }

            // End Record
            empty_rec += GetTerminationRecord();

            // Log the complete outbound message for audit
            LogDeviceMessage(empty_rec, LogDirection.Out, Participant.Device);

            byte[] buffer = Encoding.ASCII.GetBytes(empty_rec);

            int frame_length = 200;

            // For example, a 450-byte message needs ceil(450/200) = 3 frames, carrying 200, 200
            // and 50 payload bytes.
            if (buffer.Length <= frame_length)
                frameCount = 1;
            else
                frameCount = (int)Math.Ceiling((double)buffer.Length / (double)frame_length);

            LogVerbose(VerboseCategory.DataSending, $"Message size: {buffer.Length} bytes, splitting into {frameCount} frame(s) (max {frame_length} bytes/frame)");

            int bytes_to_send;
            int total_num_char = 0;

            for (int i = 1; i <= frameCount; i++)
            {
                // The two extra bytes in the buffer hold the frame number at the start and the ETB
                // or ETX at the end.
                if (buffer.Length - total_num_char >= frame_length)
                    bytes_to_send = frame_length + 2;
                else
                    bytes_to_send = buffer.Length - total_num_char + 2;

                byte[] frameBytes = new byte[bytes_to_send];

                // Copy the message to a buffer with 2 additional character spaces
                // for the "STX" in the beginning and the "ETX" at the end
                Array.Copy(buffer, total_num_char, frameBytes, 1, bytes_to_send - 2);

                // Include the frame # at the beginning of the buffer
                frameBytes[0] = Encoding.ASCII.GetBytes(i.ToString())[0];
                // Add the "ETX" at the end of the buffer for only the last Frame
                // and "ETB" for the rest
                if (i == frameCount)
                {
                    frameBytes[bytes_to_send - 1] = (byte)etxDec;
                }
                else
                {
                    frameBytes[bytes_to_send - 1] = (byte)etbDec;
                }

                string order_record = Encoding.ASCII.GetString(frameBytes, 0, bytes_to_send);
                // add the frame delimiters and the checksum to the message
                order_record = stx + order_record + CalculateCheckSum(frameBytes) + cr + lf;

                frames.Enqueue(order_record);
                LogVerbose(VerboseCategory.DataSending, $"Frame {i}/{frameCount} prepared with checksum");

                // If there are more than one Frame, increment the total num character 
                // but account that we are using a buffer with 2 additional character spaces
                // for the "STX" in the beginning and the "ETX" at the end (therefore we would
                // add only +1 instead of +2)
                total_num_char = total_num_char + (bytes_to_send - 2);
            }

            LogVerbose(VerboseCategory.DataSending, $"Empty order message prepared - {frames.Count} frames queued for transmission");
            return frames;
        }
    }
}
