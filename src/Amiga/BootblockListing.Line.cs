namespace MediaAnalyzer.Amiga;

using System.Text;

public static partial class BootblockListing
{
    /// <summary>
    /// Writes one line of the listing: a ">" where the sandbox ran the instruction, the offset, the bytes in
    /// words, the instruction or data, and the comment, if there is one, from <see cref="CommentColumn"/> on.
    /// </summary>
    static void Line(StringBuilder sb, bool ran, int offset, ReadOnlySpan<byte> bytes, string text, string? comment)
    {
        var hex = new StringBuilder();
        for (int i = 0; i < bytes.Length; i++)
        {
            if (i > 0 && i % 2 == 0) hex.Append(' ');
            hex.Append(bytes[i].ToString("X2"));
        }
        var line = new StringBuilder(ran ? "> " : "  ").Append($"${offset:X3}  ").Append(hex.ToString().PadRight(26)).Append(text);
        if (comment is not null) line.Append(' ', Math.Max(1, CommentColumn - line.Length)).Append("; ").Append(comment);
        sb.Append(line).Append("\r\n");
    }
}
