/*
 * Rebuilds Roche T411 messages from fragments and logs each complete one, without parsing results
 * or sending anything to the LIS. Each Eval call appends its fragment to FullMessage. When the
 * buffer ends with ETX, optionally followed by CR LF, the whole text is written to the device log
 * and the buffer is cleared. Every fragment, complete or not, is answered with a single ACK.
 */
using PelreTo.Enums.Logging;
using PelreTo.Logging.Events;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System.Threading;

namespace PelreTo.Evaluators.Roche
{
    internal class T411 : Evaluator
    {
        // ASTM Control Characters
        protected readonly string stx = char.ConvertFromUtf32(AsciiCodes.STX);   // Start of Text
        protected readonly string etx = char.ConvertFromUtf32(AsciiCodes.ETX);   // End of Text (Frame end)
        protected readonly string ack = char.ConvertFromUtf32(AsciiCodes.ACK);   // Acknowledge
        protected readonly string lf = char.ConvertFromUtf32(AsciiCodes.LineFeed);   // Line Feed
        protected readonly string cr = char.ConvertFromUtf32(AsciiCodes.CarriageReturn);   // Carriage Return
        protected readonly string nack = char.ConvertFromUtf32(AsciiCodes.NAK);   // Negative Acknowledge
        protected readonly string gs = char.ConvertFromUtf32(AsciiCodes.GS);   // Group Separator
        protected readonly string rs = char.ConvertFromUtf32(AsciiCodes.RS);   // Record Separator

        /// <summary>
        /// Persists across Eval calls, so a message split over several reads is joined here in
        /// arrival order.
        /// </summary>
        private string FullMessage = "";

        public T411(DatabaseLayer.Models.Analyzer analyzer) : base(analyzer)
        {
            LogVerbose(VerboseCategory.SessionLifecycle,
                "Roche T411 evaluator initialized (proprietary ETX-terminated message receiver, monitoring only)");
        }

        protected override int GetTimeoutSeconds() => 60;

        protected override void Eval(string message)
        {
            LogVerbose(VerboseCategory.DataReceived,
                $"Roche T411 - Received message fragment (length: {message.Length})");

            FullMessage += message;

            LogVerbose(VerboseCategory.DataParsing,
                $"Roche T411 - Accumulated message length: {FullMessage.Length}");

            // Check if ETX has been received (End of Text)
            if (FullMessage.EndsWith(etx) || FullMessage.EndsWith(etx + cr + lf))
            {
                LogVerbose(VerboseCategory.ProtocolState,
                    "Roche T411 - ETX detected, message complete");

                LogDeviceMessage("Message received (SessionId: " + SessionId + ")", LogDirection.In, Participant.Device);

                LogVerbose(VerboseCategory.DataParsing,
                    "Roche T411 - Logging complete message (monitoring only - no result processing)");
                LogDeviceMessage(FullMessage);

                // Clearing here makes the next message start empty; otherwise the next ETX check
                // would see the old text and log it again.
                FullMessage = "";
                // NOTE: No result processing - Roche T411 in monitoring mode
                // Message is logged for debugging but not processed for LIS results
            }

            LogVerbose(VerboseCategory.DataSending,
                "Roche T411 - Sending ACK");
            // The ACK is sent after the ETX check, so a completed message is already logged when
            // the device is acknowledged.
            SendAck();
        }

        protected virtual void SendAck()
        {
            // Waits one millisecond before the ACK is raised through SendMessage.
            Thread.Sleep(1);
            SendMessage(new EvaluatorMessageEventArgs(ack, ""));
        }
    }
}
