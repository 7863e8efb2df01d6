namespace PelreTo.Evaluators.ASTM;

/// <summary>
/// Detects protocol contamination from a serial link receiving bidirectional
/// ASTM traffic (host query + instrument response). ASTM's strict H->P/O/Q->R->L
/// record ordering makes a merged capture structurally detectable even when the
/// instrument repeats the same sample number as the host query.
/// </summary>
public sealed class AstmStructureValidator
{
    private readonly HashSet<string> _patientSequences = [];
    private readonly HashSet<string> _orderSequences = [];
    private Dictionary<string, string> _orderResultSequences = [];
    private Dictionary<string, string> _orderTests = [];
    private string _orderSampleNumber = "";
    private string _pendingRecord = "";

    private static readonly char[] RecordSeparator = ['\r'];
    private static readonly HashSet<char> ContaminationChars =
        ['\x01', '\x02', '\x03', '\x04', '\x05', '\x06', '\x15', '\x17'];

    private bool _sawRecordSeparator;
    private bool _seenHeader;
    private bool _seenTerminator;
    private bool _seenOrder;
    private bool _seenQuery;

    /// <summary>
    /// Analyzer recipe: batch messages carrying several O| or P| records and
    /// several query records in one message.
    /// </summary>
    public bool AllowBatchMessages { get; set; }

    /// <summary>
    /// Analyzer recipe: sessions carrying several consecutive H...L messages.
    /// A header arriving after a terminator starts a new message scope instead
    /// of being rejected as merged messages.
    /// </summary>
    public bool AllowMultipleMessagesPerSession { get; set; }

    /// <summary>
    /// Analyzer recipe: result records arriving without a preceding order
    /// record. By default a result before any order is treated as contamination.
    /// </summary>
    public bool AllowResultsWithoutOrders { get; set; }

    /// <summary>
    /// Feeds one decoded data chunk. Returns false at the first structural
    /// violation. duplicateRetransmission flags a re-sent result (an identical
    /// record repeated with the same R sequence number or test code). The
    /// trailing unterminated record is held back until its terminating '\r'
    /// arrives or TryFinalize is called.
    /// </summary>
    public bool TryAcceptChunk(string chunk, out string reason, out bool duplicateRetransmission)
    {
        reason = "";
        duplicateRetransmission = false;

        if (chunk.Length == 0)
            return true;

        // Unlike the splitter, this set also includes 0x01, and any such byte rejects the whole
        // chunk and drops the held-back partial record.
        foreach (var character in chunk)
        {
            if (!ContaminationChars.Contains(character))
                continue;

            _pendingRecord = "";
            reason = "protocol control bytes inside data chunk";
            return false;
        }

        // Line feeds are stripped so CRLF and bare CR endings split identically; the held-back
        // tail is prefixed so a record split across chunks is rejoined.
        var buffered = (_pendingRecord + chunk).Replace("\n", "");
        if (buffered.Contains('\r'))
            _sawRecordSeparator = true;

        // Empty entries are removed, so blank lines between records are never validated as
        // records.
        var records = buffered.Split(RecordSeparator, StringSplitOptions.RemoveEmptyEntries);
        if (records.Length == 0)
        {
            _pendingRecord = "";
            return true;
        }

        // When the buffer does not end in CR the last piece is incomplete and is held back; for
        // "H|x\rP|1" only the H record is checked and "P|1" waits.
        var completeCount = buffered.EndsWith('\r') ? records.Length : records.Length - 1;

        for (var i = 0; i < completeCount; i++)
        {
            // On the first rejected record the rest of the chunk is skipped and the duplicate flag
            // is cleared so a failure never reports a retransmission.
            if (!TryAcceptRecord(records[i], out reason, out var duplicate))
            {
                _pendingRecord = "";
                duplicateRetransmission = false;
                return false;
            }

            if (duplicate)
                duplicateRetransmission = true;
        }

        _pendingRecord = completeCount == records.Length ? "" : records[records.Length - 1];
        return true;
    }

    /// <summary>
    /// False at the end of a session that ended inside a message lifecycle
    /// (header missing or no terminator). Skipped when no CR record separator
    /// was ever seen.
    /// </summary>
    public bool TryFinalize(out string reason)
    {
        reason = "";

        // Without any CR the traffic is not treated as ASTM records, so lifecycle checks are
        // skipped and the held-back text is discarded.
        if (!_sawRecordSeparator)
        {
            _pendingRecord = "";
            return true;
        }

        // The unterminated tail is validated here because a session may end without a final CR
        // after the L record.
        if (_pendingRecord.Length > 0)
        {
            var tail = _pendingRecord;
            _pendingRecord = "";
            if (!TryAcceptRecord(tail, out reason, out _))
                return false;
        }

        if (!_seenHeader)
        {
            reason = "missing header record (H)";
            return false;
        }

        if (!_seenTerminator)
        {
            reason = "missing terminator record (L)";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Clears all runtime state so a new attempt starts fresh.
    /// </summary>
    public void Reset()
    {
        _patientSequences.Clear();
        _orderSequences.Clear();
        // These two maps are replaced rather than cleared, matching how order scopes reset them.
        _orderResultSequences = [];
        _orderTests = [];
        _orderSampleNumber = "";
        _pendingRecord = "";
        _sawRecordSeparator = false;
        _seenHeader = false;
        _seenTerminator = false;
        _seenOrder = false;
        _seenQuery = false;
    }

    /// <summary>
    /// Starts the scope of a further message within the same session: sequence
    /// sets, per-order tracking and terminator state start fresh.
    /// </summary>
    private void StartNewMessageScope()
    {
        _patientSequences.Clear();
        _orderSequences.Clear();
        _orderResultSequences = [];
        _orderTests = [];
        _orderSampleNumber = "";
        // The header flag stays set, so a new message still counts as having a header and a second
        // H before L remains a duplicate.
        _seenTerminator = false;
        _seenOrder = false;
        _seenQuery = false;
    }

    private static char GetRecordType(string record)
    {
        // The last character of the first field is used so a frame number prefix such as "1H"
        // still yields 'H'; an empty first field yields '\0'.
        var firstField = record.Split('|')[0];
        return firstField.Length > 0 ? firstField[firstField.Length - 1] : '\0';
    }

    private bool TryAcceptRecord(string record, out string reason, out bool duplicateRetransmission)
    {
        reason = "";
        duplicateRetransmission = false;

        if (_seenTerminator)
        {
            // The new H record itself is only used to open the scope and is not checked further.
            if (AllowMultipleMessagesPerSession && GetRecordType(record) == 'H')
            {
                StartNewMessageScope();
                return true;
            }
            else
            {
                reason = "record after terminator (L) - merged messages";
                return false;
            }
        }

        switch (GetRecordType(record))
        {
            case 'H':
                if (_seenHeader)
                {
                    reason = "duplicate header record (H) - merged messages";
                    return false;
                }

                _seenHeader = true;
                return true;

            // An L record is accepted even before any header; the missing header is only reported
            // by TryFinalize.
            case 'L':
                _seenTerminator = true;
                return true;

            case 'P':
                if (!_seenHeader)
                {
                    reason = "record before header (P)";
                    return false;
                }

                // In batch mode patient sequence numbers are not checked at all.
                return AllowBatchMessages || TryAcceptSequence(record, _patientSequences, "patient", ref reason);

            case 'Q':
                if (!_seenHeader)
                {
                    reason = "record before header (Q)";
                    return false;
                }

                if (!AllowBatchMessages && _seenQuery)
                {
                    reason = "duplicate query record (Q)";
                    return false;
                }

                // Queries and orders are mutually exclusive within one message, in either order.
                if (_seenOrder)
                {
                    reason = "query record after order record";
                    return false;
                }

                _seenQuery = true;
                return true;

            case 'O':
                return TryAcceptOrderRecord(record, out reason);

            case 'R':
                return TryAcceptResultRecord(record, out reason, out duplicateRetransmission);

            default:
                return true;
        }
    }

    private bool TryAcceptOrderRecord(string record, out string reason)
    {
        reason = "";

        if (!_seenHeader)
        {
            reason = "record before header (O)";
            return false;
        }

        if (_seenQuery)
        {
            reason = "order record after query record";
            return false;
        }

        var fields = record.Split('|');
        if (fields.Length < 3)
        {
            reason = "malformed order record";
            return false;
        }

        var sequence = fields[1].Trim();
        // An empty sequence field is never tracked, so several orders with blank sequence numbers
        // pass.
        if (!AllowBatchMessages && sequence.Length > 0 && !_orderSequences.Add(sequence))
        {
            reason = "duplicate order sequence (" + sequence + ")";
            return false;
        }

        var sampleNumber = fields[2].Trim();
        // The first order sets the sample number; later orders must repeat it exactly,
        // case-sensitive, unless batch mode is on.
        if (!AllowBatchMessages && _seenOrder && !string.Equals(sampleNumber, _orderSampleNumber, StringComparison.Ordinal))
        {
            reason = $"multiple sample numbers in one message ('{_orderSampleNumber}' vs '{sampleNumber}')";
            return false;
        }

        _orderSampleNumber = sampleNumber;
        _seenOrder = true;
        // Each order opens a fresh result scope, so the same R sequence or test code may reappear
        // under the next order.
        _orderResultSequences = [];
        _orderTests = [];

        return true;
    }

    private bool TryAcceptResultRecord(string record, out string reason, out bool duplicateRetransmission)
    {
        reason = "";
        duplicateRetransmission = false;

        if (!_seenHeader)
        {
            reason = "record before header (R)";
            return false;
        }

        if (!_seenOrder && !AllowResultsWithoutOrders)
        {
            reason = "result record without preceding order record (R)";
            return false;
        }

        var fields = record.Split('|');
        if (fields.Length < 4)
        {
            reason = "malformed result record";
            return false;
        }

        var sequence = fields[1].Trim();
        // An identical repeat is reported as a retransmission and accepted; a different record
        // with the same sequence is a conflict.
        if (sequence.Length > 0 && _orderResultSequences.TryGetValue(sequence, out var existingResult))
        {
            if (string.Equals(existingResult, record, StringComparison.Ordinal))
            {
                duplicateRetransmission = true;
                return true;
            }

            reason = "duplicate result sequence (" + sequence + ") within order scope";
            return false;
        }

        var testCode = fields[2].Trim();
        if (testCode.Length > 0 && _orderTests.TryGetValue(testCode, out var existingTest))
        {
            if (string.Equals(existingTest, record, StringComparison.Ordinal))
            {
                duplicateRetransmission = true;
                return true;
            }

            reason = "duplicate test (" + testCode + ") within order scope";
            return false;
        }

        // Records are stored only after both checks pass, so a rejected record never pollutes the
        // scope.
        if (sequence.Length > 0)
            _orderResultSequences[sequence] = record;
        if (testCode.Length > 0)
            _orderTests[testCode] = record;

        return true;
    }

    private static bool TryAcceptSequence(string record, HashSet<string> seenSequences, string scopeName, ref string reason)
    {
        var fields = record.Split('|');
        if (fields.Length < 2)
        {
            reason = "malformed " + scopeName + " record";
            return false;
        }

        var sequence = fields[1].Trim();
        if (sequence.Length > 0 && !seenSequences.Add(sequence))
        {
            reason = $"duplicate {scopeName} sequence ({sequence})";
            return false;
        }

        return true;
    }
}
