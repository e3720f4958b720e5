using MediaAnalyzer.Disks.Cbm;

namespace MediaAnalyzer.Analysis;

/// <summary>Readable text found in a disk or file, with where it begins.</summary>
/// <param name="Offset">The offset of the first character.</param>
/// <param name="Length">How many bytes the text spans.</param>
/// <param name="Text">The text as the character set read from shows it.</param>
/// <param name="Plain">What the characters are as plain ASCII, for searching and copying.</param>
public sealed record TextRun(int Offset, int Length, string Text, string Plain)
{
    /// <summary>The offset as six hex digits.</summary>
    public string OffsetText => Offset.ToString("X6");
}

/// <summary>Finds the readable runs in a stretch of bytes.</summary>
public static class TextRuns
{
    /// <summary>Is this byte readable as text in the character set read from?</summary>
    private static bool Readable(byte b, bool petscii) => petscii
        ? b is >= 32 and <= 95 or >= 193 and <= 218
        : b is >= 32 and <= 126 || b == 9;

    /// <summary>Every run of at least this many readable bytes running between
    /// unreadable ones.</summary>
    /// <param name="data">What to search.</param>
    /// <param name="petscii">Read the Commodore character set, otherwise plain ASCII.</param>
    /// <param name="minimum">The shortest run worth reporting.</param>
    public static List<TextRun> Find(ReadOnlySpan<byte> data, bool petscii, int minimum)
    {
        minimum = Math.Max(1, minimum);

        var runs = new List<TextRun>();
        int start = -1;

        for (int i = 0; i <= data.Length; i++)
        {
            bool readable = i < data.Length && Readable(data[i], petscii);

            if (readable)
            {
                if (start < 0) start = i;
                continue;
            }

            if (start >= 0 && i - start >= minimum)
            {
                var bytes = data.Slice(start, i - start);
                runs.Add(petscii
                    ? new TextRun(start, i - start, Petscii.Characters(bytes), Petscii.ToPlain(bytes, true))
                    : new TextRun(start, i - start, Ascii(bytes), Ascii(bytes)));
            }

            start = -1;
        }

        return runs;
    }

    /// <summary>Plain ASCII with the tab a run may contain kept as a space.</summary>
    private static string Ascii(ReadOnlySpan<byte> bytes)
    {
        var chars = new char[bytes.Length];
        for (int i = 0; i < bytes.Length; i++) chars[i] = bytes[i] == 9 ? ' ' : (char)bytes[i];
        return new string(chars);
    }

    /// <summary>Runs containing the text asked for; nothing asked for, all of them.</summary>
    public static IEnumerable<TextRun> Matching(IEnumerable<TextRun> runs, string find)
        => find.Length == 0
            ? runs
            : runs.Where(r => r.Plain.Contains(find, StringComparison.OrdinalIgnoreCase));
}
