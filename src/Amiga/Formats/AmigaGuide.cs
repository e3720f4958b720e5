/*
 * Parses an AmigaGuide hypertext document from raw bytes into a list of GuideNode objects, each
 * holding styled paragraphs. Parse decodes the bytes as Latin1 and feeds each line to ReadLines.
 * ReadLines sends lines that start with a known @ command to Command, and all other lines inside a
 * node to Text. Text and Inline split a line into GuideRun pieces that carry the current NodeState
 * style and collect them in the pending list. Flush then turns the pending runs into a paragraph
 * on the open node. Parsing works through one shared set of fields (current node, style, pending
 * runs, macros), so an instance is built and filled only through Parse.
 */
namespace MediaAnalyzer.Amiga.Formats;

public sealed class AmigaGuide
{
    public string Database
    {
        get;
        private set;
    } = "";
    public List<GuideNode> Nodes
    {
        get;
    } = new();
    public string? GlobalIndex
    {
        get;
        private set;
    }
    public string? GlobalHelp
    {
        get;
        private set;
    }
    /// <summary>
    /// A null name gives null. Otherwise names are compared ordinally, ignoring case, and the first
    /// match in list order wins, so of nodes named Main and MAIN the earlier one is found.
    /// </summary>
    public GuideNode? Find(string? name)
    {
        return name is null ? null : Nodes.FirstOrDefault(n => n.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>Structured guides conventionally start at MAIN; it must remain findable even after other
    /// nodes are added, so resolution is recomputed rather than cached.</summary>
    public GuideNode? Main => Find("main") ?? Nodes.FirstOrDefault();
    private readonly Func<string, byte[]?>? include;
    private bool globalWordWrap, globalSmartWrap;
    private GuideNode? node;
    public static AmigaGuide Parse(byte[] data, Func<string, byte[]?>? include = null)
    {
        var guide = new AmigaGuide(include);
        guide.ReadLines(System.Text.Encoding.Latin1.GetString(data), 0);
        return guide;
    }
    /// <summary>ASCII, optionally after blanks, beginning "@database".</summary>
    public static bool IsGuide(ReadOnlySpan<byte> data)
    {
        // Only ASCII spaces, tabs and line breaks are skipped, so a byte order mark or any other
        // prefix makes the check fail.
        var start = 0;
        while (start < data.Length && data[start] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n')
        {
            start++;
        }
        ReadOnlySpan<byte> marker = "@database"u8;
        return data.Length - start >= marker.Length
                && System.Text.Ascii.EqualsIgnoreCase(data.Slice(start, marker.Length), marker);
    }
    // Guides are Latin1, not 7-bit clean. Line-by-line Latin1 keeps every byte (kept-line rendering is
    // byte-exact) where UTF-8 would turn each byte >= 0x80 into replacement characters and drift every
    // column of indented description text.
    private AmigaGuide(Func<string, byte[]?>? include)
    {
        this.include = include;
    }
    private void ReadLines(string text, int depth)
    {
        // Counts lines relative to the current node. It resets to 0 whenever a line changes the
        // node, so the first line after @node is numbered 0. A nested call for @include keeps its
        // own counter.
        var line = 0;
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var before = node;
            // A line is a command only if @ is in the first column. @{ lines are inline attributes
            // and unknown commands return false, so both fall through to text handling.
            if (!raw.StartsWith('@') || raw.StartsWith("@{") || !Command(raw, depth))
            {
                if (node is not null)
                {
                    Text(raw, line);
                }
            }
            line = ReferenceEquals(node, before) ? line + 1 : 0;
        }
        // A node without a closing endnode keeps its paragraphs.
        if (depth == 0)
        {
            // Only the outermost call closes the node. An included file leaves its last node open,
            // so the parent's following lines continue it.
            EndNode();
        }
    }
    private bool Command(string line, int depth)
    {
        // The name runs up to the first space or tab and is lowercased. For example, @Node Main
        // "Main Page" gives the name node and the arguments Main and Main Page.
        var space = line.IndexOfAny([' ', '\t']);
        var name = (space < 0 ? line[1..] : line[1..space]).ToLowerInvariant();
        var rest = space < 0 ? "" : line[(space + 1)..].Trim();
        var args = Arguments(rest);
        string First() => args.Count > 0 ? args[0] : "";
        switch (name)
        {
            case "database":
                Database = First();
                return true;
            case "node":
                // Closing the previous node first flushes its pending runs, so a missing @endnode
                // loses no text.
                EndNode();
                node = new GuideNode { Name = First(), Title = args.Count > 1 ? args[1] : First() };
                Nodes.Add(node);
                // Each node starts with fresh style and layout, so attributes never carry from one
                // node into the next. Only the global wrap flags are copied in.
                state = new NodeState { WordWrap = globalWordWrap, SmartWrap = globalSmartWrap };
                return true;
            case "endnode":
                EndNode();
                return true;
            case "title":
                // @title, @toc, @next and @prev outside a node are accepted and ignored.
                if (node is not null)
                {
                    node.Title = First();
                }
                return true;
            case "toc":
                if (node is not null)
                {
                    node.Toc = First();
                }
                return true;
            case "next":
                if (node is not null)
                {
                    node.Next = First();
                }
                return true;
            case "prev":
                if (node is not null)
                {
                    node.Prev = First();
                }
                return true;
            case "index":
                if (node is not null)
                {
                    node.Index = First();
                }
                else
                {
                    GlobalIndex = First();
                }
                return true;
            case "help":
                if (node is not null)
                {
                    node.Help = First();
                }
                else
                {
                    GlobalHelp = First();
                }
                return true;
            case "wordwrap":
                if (node is not null)
                {
                    state.WordWrap = true;
                }
                else
                {
                    globalWordWrap = true;
                }
                return true;
            case "smartwrap":
                if (node is not null)
                {
                    state.SmartWrap = true;
                }
                else
                {
                    globalSmartWrap = true;
                }
                return true;
            case "macro":
                if (args.Count >= 2)
                {
                    // A later definition with the same name, in any letter case, replaces an
                    // earlier one. A macro line with fewer than two arguments is ignored.
                    macros[args[0]] = args[1];
                }
                return true;
            case "include":
            case "embed":
                // Include nesting is limited to eight levels, so a file that includes itself stops
                // recursing.
                if (depth >= 8)
                {
                    return true;
                }
                var data = include?.Invoke(First());
                if (data is null)
                {
                    return true;
                }
                if (name == "embed")
                {
                    // EMBED is treated as preformatted and therefore kept-line, leaving every row intact.
                    if (node is null)
                    {
                        return true;
                    }
                    // Pending runs are flushed first, so embedded rows follow the preceding text
                    // instead of merging into it.
                    Flush();
                    var embedded = System.Text.Encoding.Latin1.GetString(data).Replace("\r", "").Split('\n');
                    for (var i = 0; i < embedded.Length; i++)
                    {
                        // Embedded rows are not scanned for commands or attributes. Each becomes
                        // an unwrapped, unindented, left-aligned paragraph in the current
                        // character style, numbered 0.
                        node.Paragraphs.Add(new GuideParagraph([Run(embedded[i])], false, 0, 0, 0, GuideAlign.Left, 0));
                    }
                    return true;
                }
                // Included text shares this parser's node, style and macros, so it can add nodes
                // or continue the current one.
                ReadLines(System.Text.Encoding.Latin1.GetString(data), depth + 1);
                return true;
            // Document-level commands with no layout effect in a kept-line renderer.
            case "keywords":
            case "font":
            case "onclose":
            // The name keeps trailing punctuation, so an @$VER: line matches here.
            case "$ver:":
            case "width":
            case "dnode":
            case "(c)":
            case "rem":
            case "tab":
            case "author":
            case "master":
            case "remark":
            case "height":
            case "onopen":
            case "proportional":
                return true;
            default:
                // Returning false makes ReadLines treat the line as ordinary text.
                return false;
        }
    }
    private void EndNode()
    {
        // Flush does nothing once node is null, so it must run before node is cleared.
        Flush();
        node = null;
    }
    private void Text(string line, int number)
    {
        // With either wrap flag, consecutive lines join into one paragraph until a blank line.
        // Without one, each source line is its own paragraph.
        var wrap = state.WordWrap || state.SmartWrap;
        if (wrap && line.Trim().Length == 0)
        {
            // A blank line ends the current paragraph and adds an empty paragraph as the visible
            // gap.
            Flush();
            Add([], number);
            return;
        }
        // The macro budgets apply per source line, so one heavy line cannot use them up for later
        // lines.
        expansions = 0;
        expandedLength = 0;
        if (pending.Count == 0)
        {
            // A paragraph is numbered by its first source line.
            pendingLine = number;
        }
        else if (wrap)
        {
            // One space run stands in for the line break between joined lines.
            pending.Add(Run(" "));
        }
        Inline(wrap ? line.TrimEnd() : line, 0);
        if (!wrap)
        {
            if (pending.Count == 0)
            {
                // A line that yields no runs, such as an empty line or one holding only style
                // attributes, still produces an empty paragraph, so row counts match the source.
                Add([], number);
            }
            else
            {
                Flush();
            }
        }
    }
    private readonly Dictionary<string, string> macros = new(StringComparer.OrdinalIgnoreCase);
    // Macro expansion per source line is bounded in count and in produced characters.
    private const int MaxExpansions = 1024;
    private const int MaxExpandedLength = 65536;
    /// <summary>
    /// Reset by Text for each line and increased by Attribute as macros expand.
    /// </summary>
    private int expansions, expandedLength;
    private NodeState state = new();
    /// <summary>
    /// Runs of the paragraph being built. Style and link attributes are baked into each run, and
    /// Flush moves the list into the node.
    /// </summary>
    private readonly List<GuideRun> pending = new();
    private int pendingLine;
    private void Flush()
    {
        if (node is null || pending.Count == 0)
        {
            return;
        }
        // A copy is passed because pending is cleared and reused right after.
        Add(pending.ToList(), pendingLine);
        pending.Clear();
    }
    private void Add(List<GuideRun> runs, int number)
    {
        // Layout and the wrap flag are read from state when the paragraph is added, so an
        // @{lindent} anywhere in a wrapped paragraph applies to the whole paragraph.
        node?.Paragraphs.Add(new GuideParagraph(runs, state.WordWrap || state.SmartWrap,
                                        state.Left, state.First, state.Right, state.Align, number));
    }
    private GuideRun Run(string text) => new(text, state.Bold, state.Italic, state.Underline,
        state.Fg, state.Bg, null, "", 0);
    private void Inline(string text, int depth)
    {
        var sb = new System.Text.StringBuilder();
        void Out()
        {
            if (sb.Length > 0)
            {
                pending.Add(Run(sb.ToString()));
            }
            sb.Clear();
        }
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // A backslash escapes only @ and another backslash, so \@{b} prints @{b}. Any other
            // backslash is kept.
            if (ch == '\\' && i + 1 < text.Length && text[i + 1] is '@' or '\\')
            {
                sb.Append(text[++i]);
                continue;
            }
            if (ch == '@' && i + 1 < text.Length && text[i + 1] == '{')
            {
                // An @{ without a matching closing brace stays as literal text.
                var end = CommandEnd(text, i + 2);
                if (end > 0)
                {
                    // Text collected so far is emitted first, so it keeps the style that was in
                    // effect before the attribute.
                    Out();
                    Attribute(text[(i + 2)..end], depth);
                    // The loop's increment then moves past the closing brace.
                    i = end;
                    continue;
                }
            }
            sb.Append(ch);
        }
        Out();
    }
    /// <summary>
    /// A brace inside double quotes does not end the command, so in @{"a}b" link x} the end is the
    /// last brace. Returns -1 when there is none.
    /// </summary>
    private static int CommandEnd(string text, int from)
    {
        var quoted = false;
        for (var i = from; i < text.Length; i++)
        {
            if (text[i] == '"')
            {
                quoted = !quoted;
            }
            else if (text[i] == '}' && !quoted)
            {
                return i;
            }
        }
        return -1;
    }
    private void Attribute(string body, int depth)
    {
        var args = Arguments(body);
        // Number gives 0 when the argument is missing or not an integer, and Colour gives text
        // when the argument is missing.
        int Number() => args.Count > 1 && int.TryParse(args[1], out var n) ? n : 0;
        string Colour() => args.Count > 1 ? args[1].ToLowerInvariant() : "text";
        if (args.Count == 0)
        {
            return;
        }
        // A quoted first token is link text, not a command.
        if (body.TrimStart().StartsWith('"'))
        {
            var kind = args[0];
            var target = args.Count > 1 ? args[1].ToLowerInvariant() : "";
            if (target is "link" or "alink" or "guide" && args.Count > 2)
            {
                int.TryParse(args.Count > 3 ? args[3] : "", out var line);
                pending.Add(Run(kind) with { Link = GuideLinkKind.Node, Target = args[2], TargetLine = line });
                return;
            }
            // Any other link command stays inert and keeps its command text.
            pending.Add(Run(kind) with
            {
                Link = GuideLinkKind.Inert,
                Target = string.Join(' ', args.Skip(1))
            });
            return;
        }
        switch (args[0].ToLowerInvariant())
        {
            case "b":
                state.Bold = true;
                break;
            case "ub":
                state.Bold = false;
                break;
            case "i":
                state.Italic = true;
                break;
            case "ui":
                state.Italic = false;
                break;
            case "u":
                state.Underline = true;
                break;
            case "uu":
                state.Underline = false;
                break;
            case "fg":
                state.Fg = Colour();
                break;
            case "bg":
                state.Bg = Colour();
                break;
            case "apen":
                state.Fg = "text";
                break;
            case "bpen":
                // bpen clears the background, while apen sets the foreground to text rather than
                // null.
                state.Bg = null;
                break;
            case "plain":
                state.Plain();
                break;
            case "body":
                state.Plain();
                state.Pard();
                break;
            case "pard":
                state.Pard();
                break;
            case "par":
                // par ends the paragraph and adds an empty one numbered with that paragraph's
                // first line. line only ends the paragraph.
                Flush();
                Add([], pendingLine);
                break;
            case "line":
                Flush();
                break;
            case "tab":
                pending.Add(Run("\t"));
                break;
            case "code":
                // code, settabs and amigaguide are accepted with no effect.
                break;
            case "lindent":
                state.Left = Number();
                break;
            case "rindent":
                state.Right = Number();
                break;
            case "pari":
                state.First = Number();
                break;
            case "jleft":
                state.Align = GuideAlign.Left;
                break;
            case "jcenter":
                state.Align = GuideAlign.Center;
                break;
            case "jright":
                state.Align = GuideAlign.Right;
                break;
            case "clearpar":
                state.Pard();
                break;
            case "settabs":
                break;
            case "amigaguide":
                break;
            default:
                // Unknown commands are tried as macros, with bounds on nesting depth, on the count
                // per line and on the total characters per line. An expansion that pushes the
                // total past the limit is dropped, but it still counts.
                if (depth < 8 && expansions < MaxExpansions && macros.TryGetValue(args[0], out var macro))
                {
                    var expansion = Expand(macro, args);
                    expansions++;
                    expandedLength += expansion.Length;
                    if (expandedLength <= MaxExpandedLength)
                    {
                        Inline(expansion, depth + 1);
                    }
                }
                break;
        }
    }
    private static string Expand(string macro, List<string> args)
    {
        var sb = new System.Text.StringBuilder();
        // Building stops once the output passes the limit, so a large body is cut short rather
        // than copied whole.
        for (var i = 0; i < macro.Length && sb.Length <= MaxExpandedLength; i++)
        {
            // $ followed by one digit is replaced by that argument, where $1 is the first argument
            // after the macro name. $0 and digits beyond the supplied arguments expand to nothing.
            // For example, body @{b}$1@{ub} called as @{em word} gives @{b}word@{ub}.
            if (macro[i] == '$' && i + 1 < macro.Length && char.IsAsciiDigit(macro[i + 1]))
            {
                var index = macro[++i] - '0';
                if (index > 0 && index < args.Count)
                {
                    sb.Append(args[index]);
                }
                continue;
            }
            sb.Append(macro[i]);
        }
        return sb.ToString();
    }
    /// <summary>
    /// Splits on whitespace. A double-quoted token is taken whole without its quotes and with no
    /// escapes, and an unclosed quote runs to the end. For example, link "My Node" 12 gives link,
    /// My Node and 12.
    /// </summary>
    private static List<string> Arguments(string text)
    {
        var args = new List<string>();
        var i = 0;
        while (i < text.Length)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i]))
            {
                i++;
            }
            if (i >= text.Length)
            {
                break;
            }
            if (text[i] == '"')
            {
                var close = text.IndexOf('"', i + 1);
                if (close < 0)
                {
                    close = text.Length;
                }
                args.Add(text[(i + 1)..close]);
                i = close + 1;
            }
            else
            {
                var start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]))
                {
                    i++;
                }
                args.Add(text[start..i]);
            }
        }
        return args;
    }
    private sealed class NodeState
    {
        public bool WordWrap, SmartWrap, Bold, Italic, Underline;
        public string? Fg, Bg;
        public int Left, First, Right;
        public GuideAlign Align;
        /// <summary>
        /// Plain clears character style only, and Pard clears indents and alignment only, so body
        /// applies both. Neither one touches the wrap flags.
        /// </summary>
        public void Plain()
        {
            Bold = Italic = Underline = false;
            Fg = Bg = null;
        }
        public void Pard()
        {
            Left = First = Right = 0;
            Align = GuideAlign.Left;
        }
    }
}
