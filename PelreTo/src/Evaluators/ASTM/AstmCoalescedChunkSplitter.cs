namespace PelreTo.Evaluators.ASTM;

/// <summary>
/// Splits a buffered ASTM string along the wire's own control bytes. Each control
/// byte becomes its own segment and the text between control bytes is kept as a
/// segment of its own. A chunk without control bytes is returned unchanged.
/// </summary>
public static class AstmCoalescedChunkSplitter
{
    private static readonly char[] ControlBytes = ['\x02', '\x03', '\x04', '\x05', '\x06', '\x15', '\x17'];
    private static readonly HashSet<char> ControlByteSet = [..ControlBytes];

    public static IReadOnlyList<string> Split(string chunk)
    {
        // An empty chunk comes back as a single empty segment, not an empty list, so callers
        // always get at least one entry.
        if (chunk.Length == 0 || chunk.IndexOfAny(ControlBytes) < 0)
            return [chunk];

        var parts = new List<string>();
        var start = 0;
        for (var i = 0; i < chunk.Length; i++)
        {
            if (!ControlByteSet.Contains(chunk[i]))
                continue;

            // Adjacent control bytes produce no empty text segment between them.
            if (i > start)
                parts.Add(chunk.Substring(start, i - start));
            parts.Add(chunk[i].ToString());
            start = i + 1;
        }
        // Trailing text after the last control byte is kept; leading text before the first is
        // added inside the loop.
        if (start < chunk.Length)
            parts.Add(chunk.Substring(start, chunk.Length - start));

        return parts;
    }
}
