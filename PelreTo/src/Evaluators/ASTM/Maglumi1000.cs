/*
 * Handles ASTM traffic for one instrument whose order text is queued without frame numbers or
 * checksums. An incoming bare STX or ETX is acknowledged at once, and other messages go to
 * AcceptPayload. Outgoing orders consist of a header, a patient record, order records built per
 * test, and a termination record. They are queued as STX, the whole text, then ETX.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using System;
using System.Collections.Generic;

namespace PelreTo.Evaluators.ASTM
{
    public class Maglumi1000 : ASTM
    {
        public Maglumi1000(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "Maglumi User";
            LogVerbose(VerboseCategory.SessionLifecycle, 
                "Maglumi1000 evaluator initialized (ASTM protocol)");
        }

        protected override void PrepareMessage(string message)
        {
            LogVerbose(VerboseCategory.DataParsing, 
                $"Maglumi1000 - Preparing message (length={message.Length})");
            
            // A message equal to STX or ETX alone is acknowledged and returns before
            // AcceptPayload, so it is never buffered.
            if (message == stx || message == etx)
            {
                LogVerbose(VerboseCategory.DataParsing, 
                    $"Control character received: {(message == stx ? "STX" : "ETX")} - sending ACK");
                SendAck();
                return;
            }
            // Called with stripNull set to false; a false result ends the method before the buffer
            // length is logged.
            if (!AcceptPayload(message, stripNull: false))
                return;
            LogVerbose(VerboseCategory.DataParsing, 
                $"Message appended to buffer (total length={FullMessage.Length})");
        }
        protected override string GetOrderInstrumentSpecimen(string message) => "";
        protected override string GetOrderSampleType(string message) => "";

        protected override string BuildOrderRecords(OrderTestResolutionResult resolution, LisOrder order)
        {
            // Order records come from the inherited BuildMultiRecordOutput rather than one
            // combined record.
            return BuildMultiRecordOutput(resolution, order);
        }

        protected override string BuildSingleTestRecord(TestData test, OrderTestResolutionResult resolution,
            LisOrder order, int sequenceNumber)
        {
            // Only an exact "Stat" maps to "S"; any other value, null included, gives "R".
            string priority = test.Priority == "Stat" ? "S" : "R";
            // Each record reads "O|1|SN||^^^CODE|R": sample number in field 2, test in field 4 and
            // priority in field 5.
            return $"O|1|{order.SampleNumber}" + "||" + "^^^" + $"{test.Code}" + $"|{priority}" + $"{cr}";
        }

        protected override string GetHeaderRecord()
        {
            LogVerbose(VerboseCategory.DataSending, "Maglumi1000 - Building ASTM header record");
            
            string recordType = "H";
            // The header date is local and day-only, in yyyyMMdd form.
            string runDate = DateTime.Now.ToString("yyyyMMdd");
            var header = $"{recordType}" + "|\\^&" + "||" + "PSWD"
                            + "|host" + "|||||" + $"{DeviceName}" + "||P|E1394-97"
                            + "|" + $"{runDate}" + $"{cr}";
            LogVerbose(VerboseCategory.DataSending, 
                $"Header record constructed: Date={runDate}, Device={DeviceName}");
            return header;
        }

        protected override Queue<string> PrepareOrderMessage(LisOrder lisOrder)
        {
            LogVerbose(VerboseCategory.DataSending, 
                $"Maglumi1000 - Preparing order message for sample: {lisOrder.SampleNumber}");
            
            Queue<string> messageQueue = new Queue<string>();
            var record = GetHeaderRecord();

            record += GetPatientRecord(lisOrder.Patient);

            record += GetOrderRecord(lisOrder, out var tests);
            record += GetTerminationRecord();
            LogDeviceMessage(record, LogDirection.Out);
            
            // Enhanced logging of tests sent to device
            LogTestsToSend(tests);
            
            LogVerbose(VerboseCategory.DataSending, 
                "Complete ASTM message constructed (STX + message + ETX format)");
            
            // No splitting, frame numbers or checksums: the queue always holds exactly three
            // entries, STX, the full record text and ETX.
            messageQueue.Enqueue(stx);
            messageQueue.Enqueue(record);
            messageQueue.Enqueue(etx);
            
            LogVerbose(VerboseCategory.DataSending, 
                $"Order message prepared successfully - {messageQueue.Count} frames queued for transmission");
            
            return messageQueue;
        }
    }
}
