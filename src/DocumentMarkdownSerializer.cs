/*
 * Converts a Document tree to a line-based text markup and back. Serialize writes each root block
 * with a blank line between blocks. A paragraph becomes a list or heading prefix and a body: bold,
 * italic and underline marks are nested markers, inline images, mentions and objects are inline
 * tokens, and every other annotation becomes a trailing "{type start-end k="v"}" line. Deserialize
 * hands the text to Reader, which splits it at blank lines, picks a block form for each group, and
 * rebuilds paragraphs by scanning markers into flat text with offset ranges. In both directions
 * each inline special node takes up exactly one sentinel character of flat text, so annotation
 * offsets agree.
 */
namespace ALBELOR.RichDoc.Model;

/// <summary>
/// Document to/from embedded-markup codec.
/// </summary>
public static class DocumentMarkdownSerializer
{
    /// <summary>
    /// The three mark types written as inline markers; SerializeParagraph writes every other
    /// non-empty annotation type as a trailing line.
    /// </summary>
    private const string BoldType = "bold";
    private const string ItalicType = "italic";
    private const string UnderlineType = "underline";

    /// <summary>
    /// SerializeParagraph only passes types taken from InlineAnnotationTypes, so the throw is not
    /// reached from there. Italic's single '*' is a prefix of bold's "**", which is why the reader
    /// has to tell apart runs of asterisks.
    /// </summary>
    private static string OpenMarker(string type) => type switch
    {
        BoldType => "**",
        ItalicType => "*",
        UnderlineType => "__",
        _ => throw new ArgumentException($"Unknown inline annotation type: {type}")
    };

    /// <summary>
    /// The closing markers match the opening ones, so a marker only toggles: the reader decides
    /// between open and close from its own stack of open marks.
    /// </summary>
    private static string CloseMarker(string type) => type switch
    {
        BoldType => "**",
        ItalicType => "*",
        UnderlineType => "__",
        _ => throw new ArgumentException($"Unknown inline annotation type: {type}")
    };

    // ------------------------------------------------------------------ //
    // Serialisation
    // ------------------------------------------------------------------ //

    /// <summary>Serialise a <see cref="Document"/> to its embedded-markup string.</summary>
    public static string Serialize(Document document)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var node in document.RootNodes)
        {
            // Two line breaks per gap: one ends the previous block's last line and the second
            // makes the empty line that SplitParagraphBlocks splits on. Because the test is on the
            // buffer length, a separator is only written once something has been written.
            if (sb.Length > 0)
            {
                sb.AppendLine();          // blank line between paragraphs
                sb.AppendLine();
            }
            switch (node)
            {
                case ParagraphNode p:
                    SerializeParagraph(sb, p);
                    break;
                case ImageBlockNode ibn:
                    // Alt text and URL are escaped so a ']' or ')' inside them cannot end the
                    // brackets early; the reader takes this form as an image block only when it
                    // fills a whole single-line block.
                    sb.Append($"![{EscapeText(ibn.AltText)}]({EscapeText(ibn.Url)})");
                    break;
                case BlockObjectNode bon:
                    // For example, type "chart" with payload id="7" is written as {blockObject
                    // chart id="7"}. An empty payload leaves a space before the closing brace,
                    // which ParseBlockObject trims.
                    sb.Append($"{{blockObject {bon.ObjectType} {SerializePayload(bon.Payload)}}}");
                    break;
                case TableBlockNode tbn:
                    SerializeTable(sb, tbn);
                    break;
                default:
                    sb.Append($"{{unknownBlock {node.GetType().Name}}}");
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>Parse an embedded-markup string into a <see cref="Document"/>.</summary>
    public static Document Deserialize(string markdown, DocumentIdProvider? idProvider = null)
    {
        // When no provider is passed, a new one built from 1u is used for this call only.
        var reader = new Reader(idProvider ?? new DocumentIdProvider(1u));
        return reader.Read(markdown);
    }

    /// <summary>
    /// Decides in SerializeParagraph whether an annotation is written as markers inside the body or
    /// as a trailing line.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> InlineAnnotationTypes
        = new System.Collections.Generic.HashSet<string>
        {
            BoldType, ItalicType, UnderlineType
        };

    /// <summary>
    /// Writes one paragraph in three passes: flatten the children into a string with one sentinel
    /// per special node, index the inline marks by start and end offset, then walk the offsets
    /// writing closes, opens and finally the character or token at each offset. Annotation offsets
    /// are positions in this flat string, the same one the reader rebuilds.
    /// </summary>
    private static void SerializeParagraph(System.Text.StringBuilder sb, ParagraphNode p)
    {
        // Build flat text for the paragraph by walking the inline children,
        // replacing inline special nodes with their sentinel.
        var ftBuilder = new System.Text.StringBuilder();
        // Keyed by the offset of the node's sentinel; the walk writes the node's token in place of
        // that character.
        var specialNodes = new System.Collections.Generic.Dictionary<int, InlineNode>();

        // An inline kind not matched below adds nothing, so it takes up no offset.
        foreach (var inline in p.Children)
        {
            switch (inline)
            {
                case TextNode tn:
                    ftBuilder.Append(tn.Value);
                    break;
                case ImageInlineNode iin:
                    // The key is read before the append, so it is the sentinel's own index: after
                    // a text "ab", an image is keyed 2.
                    specialNodes[ftBuilder.Length] = iin;
                    ftBuilder.Append('￼');
                    break;
                case MentionNode mn:
                    specialNodes[ftBuilder.Length] = mn;
                    ftBuilder.Append('￼');
                    break;
                case InlineObjectNode ion:
                    specialNodes[ftBuilder.Length] = ion;
                    ftBuilder.Append('￼');
                    break;
            }
        }

        // Offsets run from 0 to ft.Length; the walk only visits characters, so a mark ending at
        // ft.Length is closed by the loop after the walk.
        var ft = ftBuilder.ToString();

        // Separate inline annotations from block (LineType) annotations
        var inlineAnns = new System.Collections.Generic.List<Annotation>();
        var blockAnns = new System.Collections.Generic.List<Annotation>();
        foreach (var ann in p.Annotations)
        {
            // Annotations with a null or empty type are not written at all.
            if (string.IsNullOrEmpty(ann.Type)) continue;
            // A zero-length inline mark covers no character and is not written: its close would
            // come before its open and leave it open to the end of the paragraph.
            if (InlineAnnotationTypes.Contains(ann.Type))
            {
                if (ann.Start.Offset != ann.End.Offset) inlineAnns.Add(ann);
            }
            else
                blockAnns.Add(ann);
        }

        // First, build opens/closes map
        var opens = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Annotation>>();
        var closes = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Annotation>>();
        // Several marks can start or end at the same offset, so each offset holds a list; the walk
        // edits these lists when it merges marks of one type.
        foreach (var ann in inlineAnns)
        {
            if (!opens.ContainsKey(ann.Start.Offset))
                opens[ann.Start.Offset] = new System.Collections.Generic.List<Annotation>();
            opens[ann.Start.Offset].Add(ann);

            if (!closes.ContainsKey(ann.End.Offset))
                closes[ann.End.Offset] = new System.Collections.Generic.List<Annotation>();
            closes[ann.End.Offset].Add(ann);
        }

        // Build output
        var mlBuilder = new System.Text.StringBuilder();
        // The markers currently open, outermost first. It is a list rather than a stack because an
        // entry in the middle can be swapped or a whole upper range removed.
        var stack = new System.Collections.Generic.List<Annotation>();

        // At each offset, marks ending there are closed before marks starting there are opened,
        // and only then is the character at that offset written, so a marker always sits before
        // the character it applies to.
        for (int i = 0; i < ft.Length; i++)
        {
            // close markers
            if (closes.TryGetValue(i, out var closingList))
            {
                // A mark that ends where another of its type starts runs on into it, as "*ab**cd*"
                // would read as bold inside italic.
                if (opens.TryGetValue(i, out var startingHere))
                    foreach (var ann in closingList.Where(stack.Contains).ToList())
                        if (startingHere.FirstOrDefault(o => o.Type == ann.Type) is { } next)
                        {
                            // The open mark is swapped for the one that starts here and both leave
                            // their lists, so no markers are written at this offset. For example,
                            // italic 0-2 and italic 2-4 over "abcd" come out as "*abcd*" and read
                            // back as one italic 0-4.
                            stack[stack.IndexOf(ann)] = next;
                            closingList.Remove(ann);
                            startingHere.Remove(next);
                        }
                // Everything from the lowest closing mark up is closed, innermost first, and the
                // marks among them that go on past i are opened again, so the markers nest: the
                // reader closes a marker only when it is on top.
                int low = closingList.Select(a => stack.IndexOf(a)).Where(at => at >= 0).DefaultIfEmpty(stack.Count).Min();
                // Marks that are still running keep their stack order when they are opened again,
                // so their nesting does not change.
                var reopened = stack.Skip(low).Where(a => !closingList.Contains(a)).ToList();
                for (int k = stack.Count - 1; k >= low; k--)
                    mlBuilder.Append(CloseMarker(stack[k].Type));
                stack.RemoveRange(low, stack.Count - low);
                foreach (var ann in reopened)
                {
                    stack.Add(ann);
                    mlBuilder.Append(OpenMarker(ann.Type));
                }
            }
            // open markers
            if (opens.TryGetValue(i, out var openingList))
            {
                // Every entry in this list shares the same start offset, so the one that ends last
                // opens first and the markers nest.
                openingList.Sort((a, b) => b.End.Offset.CompareTo(a.End.Offset));
                // Opening after the closes at this offset means a mark that starts here is never
                // inside a mark that has just ended.
                foreach (var ann in openingList)
                {
                    stack.Add(ann);
                    mlBuilder.Append(OpenMarker(ann.Type));
                }
            }
            // special (inline object) nodes
            if (specialNodes.TryGetValue(i, out var sn))
            {
                // The token takes the place of the sentinel character, which is never written
                // itself.
                switch (sn)
                {
                    case ImageInlineNode iin:
                        // The brackets are always written empty; the reader skips whatever is
                        // between them.
                        mlBuilder.Append($"![]({EscapeText(iin.Url)})");
                        break;
                    case MentionNode mn:
                        // The user id goes in the brackets and the display name in the
                        // parentheses, both escaped so ']' and ')' stay inside.
                        mlBuilder.Append($"@[{EscapeText(mn.UserId)}]({EscapeText(mn.DisplayName)})");
                        break;
                    case InlineObjectNode ion:
                        mlBuilder.Append($"{{inlineObject {ion.ObjectType} {SerializePayload(ion.Payload)}}}");
                        break;
                }
            }
            else
            {
                // regular character
                char c = ft[i];
                // A newline is written as backslash and 'n', so the whole body stays on one
                // physical line and a blank line can never fall inside a paragraph's block.
                if (NeedsEscaping(c))
                {
                    mlBuilder.Append('\\');
                    if (c == '\n')
                        mlBuilder.Append('n');
                    else
                        mlBuilder.Append(c);
                }
                else
                {
                    mlBuilder.Append(c);
                }
            }
        }
        // close any remaining stack
        for (int i = stack.Count - 1; i >= 0; i--)
            mlBuilder.Append(CloseMarker(stack[i].Type));

        var body = mlBuilder.ToString().TrimEnd();
        // A normal paragraph whose text would read as a list, heading or table prefix has its first
        // character escaped; an empty one is written as "{}", an empty line annotation the reader
        // drops, since an empty line would end the block.
        if (p.Type == ParaType.Normal && System.Text.RegularExpressions.Regex.IsMatch(body, @"^(#{1,6} | *(- |\d+\. )|\|$)"))
            body = "\\" + body;
        // On reading, "{}" is classed as an annotation line, ParseAnnotationLine rejects it, and
        // the paragraph ends up with one empty text node.
        if (p.Type == ParaType.Normal && body.Length == 0)
            body = "{}";

        // emit prefix + body (trailing whitespace is trimmed to satisfy the blank-line separator)
        sb.Append(SerializePrefix(p));
        sb.Append(body);

        // Emit line annotations as trailing lines
        foreach (var ann in blockAnns)
        {
            // Each line annotation follows with a single line break and no blank line, so it stays
            // in the same block. For example, a link over offsets 3 to 7 with an href is written
            // as {link 3-7 href="..."}.
            sb.AppendLine();
            sb.Append('{');
            sb.Append(ann.Type);
            sb.Append(' ');
            sb.Append(ann.Start.Offset);
            sb.Append('-');
            sb.Append(ann.End.Offset);
            // metadata key="value" pairs
            if (ann.Metadata != null && ann.Metadata.Count > 0)
            {
                foreach (var kv in ann.Metadata)
                {
                    sb.Append(' ');
                    sb.Append(EscapeText(kv.Key));
                    sb.Append('=');
                    sb.Append('"');
                    sb.Append(EscapeTextValue(kv.Value));
                    sb.Append('"');
                }
            }
            sb.Append('}');
        }
    }

    /// <summary>
    /// Heading depth is clamped to 1-6 to match the number of '#' that StripPrefix accepts. List
    /// items indent two spaces per level, which StripPrefix halves back: a Numbered paragraph at
    /// depth 1 with no Order writes "  1. ".
    /// </summary>
    private static string SerializePrefix(ParagraphNode p) => p.Type switch
    {
        ParaType.Heading => new string('#', Math.Clamp(p.Depth, 1, 6)) + " ",
        ParaType.Bullet => new string(' ', p.Depth * 2) + "- ",
        ParaType.Numbered => new string(' ', p.Depth * 2) + (p.Order ?? 1) + ". ",
        _ => ""
    };

    /// <summary>
    /// These characters are written after a backslash. The reader turns backslash and 'n' into a
    /// newline and keeps any other escaped character as it is.
    /// </summary>
    private static bool NeedsEscaping(char c) =>
        c == '\n' || c == '<' || c == '>' || c == '(' || c == ')' ||
        c == '*' || c == '_' || c == '[' || c == ']' || c == '{' || c == '}' || c == '\\';

    /// <summary>
    /// A null or empty value is returned unchanged, and interpolation writes a null as nothing.
    /// </summary>
    private static string EscapeText(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        var sb = new System.Text.StringBuilder(value.Length);
        foreach (char c in value)
        {
            if (NeedsEscaping(c))
            {
                sb.Append('\\');
                if (c == '\n') sb.Append('n');
                else sb.Append(c);
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Values go inside double quotes, so only the backslash, the quote and the newline, which
    /// would end the line, are escaped here.
    /// </summary>
    private static string EscapeTextValue(string value)
    {
        // The backslash is doubled first, so the backslashes added for quotes and newlines are not
        // doubled again; a"b becomes a\"b.
        if (string.IsNullOrEmpty(value)) return value;
        return value
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\n", "\\n");
    }

    /// <summary>
    /// Pairs are space-separated as key="value", in the dictionary's enumeration order; a null or
    /// empty payload gives an empty string.
    /// </summary>
    private static string SerializePayload(System.Collections.Generic.Dictionary<string, string>? payload)
    {
        if (payload == null || payload.Count == 0) return "";
        var sb = new System.Text.StringBuilder();
        foreach (var kv in payload)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(EscapeText(kv.Key));
            sb.Append('=');
            sb.Append('"');
            sb.Append(EscapeTextValue(kv.Value));
            sb.Append('"');
        }
        return sb.ToString();
    }

    /// <summary>
    /// The table starts with a line holding only "|", which is what ParseBlock tests for, followed
    /// by one "| a | b |" line per row. Each cell writes the values of the text nodes in its
    /// paragraphs as they are, and other inline nodes and annotations add nothing to it.
    /// </summary>
    private static void SerializeTable(System.Text.StringBuilder sb, TableBlockNode table)
    {
        sb.AppendLine("|");
        foreach (var row in table.Rows)
        {
            sb.Append('|');
            foreach (var cell in row.Cells)
            {
                sb.Append(' ');
                foreach (var child in cell.Children)
                {
                    if (child is ParagraphNode cellPara)
                    {
                        foreach (var inl in cellPara.Children)
                        {
                            if (inl is TextNode tn)
                                sb.Append(tn.Value);
                        }
                    }
                }
                sb.Append(" |");
            }
            sb.AppendLine();
        }
    }

    // ------------------------------------------------------------------ //
    // Deserialisation
    // ------------------------------------------------------------------ //

    private sealed class Reader
    {
        /// <summary>
        /// Every node created during one Read gets its id from this provider.
        /// </summary>
        private readonly DocumentIdProvider _id;

        public Reader(DocumentIdProvider idProvider)
        {
            _id = idProvider;
        }

        /// <summary>
        /// Null, empty or whitespace-only input gives a document with no blocks.
        /// </summary>
        public Document Read(string markdown)
        {
            if (string.IsNullOrWhiteSpace(markdown))
                return new Document(new System.Collections.Generic.List<BlockNode>());

            var nodes = new System.Collections.Generic.List<BlockNode>();

            // Split into blank-line-separated blocks
            var blockLines = SplitParagraphBlocks(markdown);

            foreach (var lines in blockLines)
            {
                var node = ParseBlock(lines);
                if (node != null) nodes.Add(node);
            }

            return new Document(nodes);
        }

        /// <summary>Split markdown text into groups of lines separated by blank lines.</summary>
        private static System.Collections.Generic.List<System.Collections.Generic.List<string>>
            SplitParagraphBlocks(string markdown)
        {
            var result = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
            var current = new System.Collections.Generic.List<string>();

            // Splitting on '\n' and trimming '\r' lets both LF and CRLF input work. Only a truly
            // empty line separates blocks, so a line of spaces stays in its block, and a run of
            // blank lines gives one break.
            foreach (var rawLine in markdown.Split('\n'))
            {
                var line = rawLine.TrimEnd('\r');
                if (line.Length == 0)
                {
                    if (current.Count > 0)
                    {
                        result.Add(current);
                        current = new System.Collections.Generic.List<string>();
                    }
                }
                else
                {
                    current.Add(line);
                }
            }
            if (current.Count > 0) result.Add(current);
            return result;
        }

        /// <summary>Parse one block from a group of lines.</summary>
        private BlockNode? ParseBlock(System.Collections.Generic.List<string> lines)
        {
            // Blank-line block -> skip (not a node)
            if (lines.Count == 0) return null;

            // Block object: single line starting with {blockObject
            if (lines.Count == 1 && lines[0].StartsWith("{blockObject "))
            {
                // Tested before the image and paragraph forms, so a one-line block starting with
                // "{blockObject " is always read as a block object.
                return ParseBlockObject(lines[0]);
            }

            // Image block: single line that is one whole ![alt](url); a paragraph that only starts
            // with an inline image goes on past its ')'
            if (lines.Count == 1 && System.Text.RegularExpressions.Regex.IsMatch(lines[0], @"^!\[(\\.|[^\\\]])*\]\((\\.|[^\\)])*\)$"))
            {
                // Each pattern allows backslash pairs, so "![a\]b](u)" matches as a whole, while
                // "![](u) more" does not match and is read as a paragraph starting with an inline
                // image.
                return ParseImageBlock(lines[0]);
            }

            // Table: lines starting with |
            if (lines.Count >= 1 && lines[0] == "|")
            {
                // The first line must be exactly "|", which is why the writer escapes a normal
                // paragraph whose body is just "|".
                return ParseTable(lines);
            }

            // Paragraph with prefix and optional trailing line annotations
            return ParseParagraph(lines);
        }

        private BlockNode ParseBlockObject(string line)
        {
            // Removes the "{blockObject " prefix and everything from the last '}' on: {blockObject
            // chart id="7"} leaves chart id="7".
            var inner = line.Substring("{blockObject ".Length);
            // strip trailing }
            var lastBrace = inner.LastIndexOf('}');
            if (lastBrace >= 0) inner = inner.Substring(0, lastBrace);
            inner = inner.Trim();

            var (objectType, payload) = ParseObjectBody(inner);
            return new BlockObjectNode(_id.GenerateId<Marker.BlockObject>(), objectType, payload);
        }

        /// <summary>Splits "TYPE k="v" …" of a block or inline object into its type and payload.</summary>
        private static (string ObjectType, System.Collections.Generic.Dictionary<string, string> Payload) ParseObjectBody(string inner)
        {
            // first token is objectType
            var spaceIdx = inner.IndexOf(' ');
            // The type is everything before the first space; with no space the whole text is the
            // type and the payload is empty.
            if (spaceIdx >= 0)
                return (inner.Substring(0, spaceIdx), ParseKeyValues(inner.Substring(spaceIdx + 1)));
            return (inner, new System.Collections.Generic.Dictionary<string, string>());
        }

        private BlockNode? ParseImageBlock(string line)
        {
            // ![altText](url)
            int altEnd = line.IndexOf("](", StringComparison.Ordinal);
            // The alt text runs from after "![" to the first "](" and the URL from there to the
            // last ')'.
            if (altEnd < 0) return null;
            var alt = UnescapeText(line.Substring(2, altEnd - 2));
            var lastParen = line.LastIndexOf(')');
            if (lastParen < 0) return null;
            var url = UnescapeText(line.Substring(altEnd + 2, lastParen - altEnd - 2));
            return new ImageBlockNode(_id.GenerateId<Marker.ImageBlock>(), url, alt);
        }

        private BlockNode ParseTable(System.Collections.Generic.List<string> lines)
        {
            // line[0] is "|", rows follow
            var rows = new System.Collections.Generic.List<TableRowNode>();
            for (int i = 1; i < lines.Count; i++)
            {
                // Rows are trimmed, and a line that does not start with '|' after trimming adds no
                // row.
                var line = lines[i].Trim();
                if (line.Length >= 2 && line[0] == '|')
                {
                    // The first and last characters are cut off and the rest is split on '|' with
                    // each entry trimmed: "| a | b |" gives "a" and "b".
                    var cells = line.Substring(1, line.Length - 2)
                                   .Split('|', StringSplitOptions.TrimEntries);
                    var tableCells = new System.Collections.Generic.List<TableCellNode>();
                    foreach (var c in cells)
                    {
                        // Each cell becomes one Normal paragraph holding one text node; ids are
                        // drawn for the text, the paragraph and the cell, then for the row after
                        // all its cells, and for the table last.
                        var textNode = new TextNode(
                            _id.GenerateId<Marker.Text>(), UnescapeText(c));
                        var para = new ParagraphNode(
                            _id.GenerateId<Marker.Paragraph>(),
                            new System.Collections.Generic.List<InlineNode> { textNode },
                            new System.Collections.Generic.List<Annotation>(),
                            ParaType.Normal, 0, null);
                        tableCells.Add(new TableCellNode(
                            _id.GenerateId<Marker.TableCell>(),
                            new System.Collections.Generic.List<BlockNode> { para }));
                    }
                    rows.Add(new TableRowNode(_id.GenerateId<Marker.TableRow>(), tableCells));
                }
            }
            return new TableBlockNode(_id.GenerateId<Marker.Table>(), rows);
        }

        /// <summary>
        /// Puts each line into the body or the trailing annotation lines, removes the prefix from
        /// the first body line, then scans the joined body into flat text, inline mark ranges and
        /// special nodes, and builds the children and annotations from them.
        /// </summary>
        private ParagraphNode ParseParagraph(System.Collections.Generic.List<string> lines)
        {
            // Separate prefix from trailing block-annotation lines
            var mlLines = new System.Collections.Generic.List<string>();
            var bannLines = new System.Collections.Generic.List<string>();

            foreach (var line in lines)
            {
                // A line counts as a trailing annotation when it starts with '{' and the next
                // character is not whitespace, unless it opens with an inline object. A body line
                // that happens to look like this is taken as an annotation, and
                // ParseAnnotationLine drops it if it doesn't parse.
                if (line.StartsWith('{') && line.Length > 1 && !char.IsWhiteSpace(line[1]) && !line.StartsWith("{inlineObject "))
                {
                    // Annotation lines are collected wherever they appear in the block, not only
                    // after the body.
                    bannLines.Add(line);
                }
                else
                {
                    mlLines.Add(line);
                }
            }

            // Strip prefix from the first ml line
            ParaType type = ParaType.Normal;
            int depth = 0;
            int? order = null;

            if (mlLines.Count > 0)
            {
                // Only the first body line can carry the prefix; later lines are text following a
                // newline.
                var (t, d, o, stripped) = StripPrefix(mlLines[0]);
                type = t; depth = d; order = o;
                mlLines[0] = stripped;
            }

            // Join ml lines with newline (newlines captured as \n text)
            var mlText = string.Join("\n", mlLines);

            // Walk the embedded-markup string char by char
            var flatText = new System.Text.StringBuilder();
            // Each entry is (type, start, end) in flat-text offsets, added in the order the marks
            // close.
            var inlineAnns = new System.Collections.Generic.List<System.ValueTuple<string, int, int>>();
            // special inline node at position (index in flatText)
            var specialNodes = new System.Collections.Generic.SortedDictionary<int, InlineNode>();

            // open stack: (annType, flatOffset)
            var openStack = new System.Collections.Generic.Stack<(string Type, int StartOffset)>();

            // Each branch moves i forward and continues. The escape is tested first, so "\*" is a
            // literal asterisk and never a marker.
            int i = 0;
            while (i < mlText.Length)
            {
                char c = mlText[i];

                // escape
                if (c == '\\' && i + 1 < mlText.Length)
                {
                    char next = mlText[i + 1];
                    // A lone backslash at the very end fails the test above and is kept as
                    // ordinary text.
                    if (next == 'n') flatText.Append('\n');
                    else flatText.Append(next);
                    i += 2;
                    continue;
                }

                if (c == '*')
                {
                    bool isDouble = i + 1 < mlText.Length && mlText[i + 1] == '*';

                    // When italic is open, a lone "**" (no third '*') is bold: it opens inside the
                    // italic, or closes a bold that "***" opened at the italic's own offset, which
                    // the writer does when the italic is the longer. Otherwise "**" is read as the
                    // italic close followed by a fresh "*": only one character is consumed, so
                    // "***" and similar runs close italic first and then close or open bold.
                    bool loneDouble = isDouble && mlText.ElementAtOrDefault(i + 2) != '*';
                    // Example: bold 0-2 and italic 0-4 over "abcd" are written "***ab**cd*". The
                    // reader opens bold and then italic at 0; the lone "**" after "ab" finds
                    // italic on top and bold below at the same offset, so bold closes at 2 with
                    // italic left open, and the final '*' closes italic at 4.
                    if (loneDouble && openStack.Count > 1 && openStack.Peek().Type == ItalicType
                        && openStack.ElementAt(1) == (BoldType, openStack.Peek().StartOffset))
                    {
                        var italic = openStack.Pop();
                        ToggleAnnotation(BoldType, flatText.Length, openStack, inlineAnns);
                        openStack.Push(italic);
                        i += 2;
                    }
                    else if (isDouble && openStack.Count > 0 && openStack.Peek().Type == ItalicType
                        && (!loneDouble || openStack.Any(o => o.Type == BoldType)))
                    {
                        // Example: bold 0-4 with italic 2-4 is written "**ab*cd***". The "***" at
                        // the end closes italic with one '*', leaving "**", which closes bold.
                        ToggleAnnotation(ItalicType, flatText.Length, openStack, inlineAnns);
                        i++;
                    }
                    else if (isDouble)
                    {
                        // Bold opens or closes according to whether bold is on top of the stack.
                        ToggleAnnotation(BoldType, flatText.Length, openStack, inlineAnns);
                        i += 2;
                    }
                    else
                    {
                        // A single '*' toggles italic.
                        ToggleAnnotation(ItalicType, flatText.Length, openStack, inlineAnns);
                        i++;
                    }
                    continue;
                }

                // A single underscore is ordinary text; only a pair toggles underline.
                if (c == '_' && i + 1 < mlText.Length && mlText[i + 1] == '_')
                {
                    ToggleAnnotation(UnderlineType, flatText.Length, openStack, inlineAnns);
                    i += 2;
                    continue;
                }

                // The bracket content is skipped. If no '(' follows, the characters read so far
                // add neither text nor a node.
                if (c == '!' && i + 1 < mlText.Length && mlText[i + 1] == '[')
                {
                    // Inline image: ![](url)
                    i += 2;
                    // skip up to ]
                    while (i < mlText.Length && mlText[i] != ']') i++;
                    if (i < mlText.Length) i++; // consume ]
                    if (i < mlText.Length && mlText[i] == '(')
                    {
                        i++; // consume (
                        var urlBuilder = new System.Text.StringBuilder();
                        while (i < mlText.Length && mlText[i] != ')')
                        {
                            if (mlText[i] == '\\' && i + 1 < mlText.Length)
                            {
                                // Inside the URL the character after a backslash is kept as it is.
                                urlBuilder.Append(mlText[i + 1]);
                                i += 2;
                            }
                            else
                            {
                                urlBuilder.Append(mlText[i]);
                                i++;
                            }
                        }
                        if (i < mlText.Length) i++; // consume )
                        var urlStr = urlBuilder.ToString();

                        flatText.Append('￼');
                        // The key is the sentinel's index in the flat text, the same keying
                        // SerializeParagraph uses, so mark offsets around the image agree.
                        specialNodes[flatText.Length - 1] = new ImageInlineNode(
                            _id.GenerateId<Marker.ImageInline>(), urlStr);
                    }
                    continue;
                }

                // The user id is read even when no '(' follows, but a node is only added when the
                // parenthesised display name is there.
                if (c == '@' && i + 1 < mlText.Length && mlText[i + 1] == '[')
                {
                    // Mention: @[userId](displayName)
                    i += 2;
                    var userIdBuilder = new System.Text.StringBuilder();
                    while (i < mlText.Length && mlText[i] != ']')
                    {
                        if (mlText[i] == '\\' && i + 1 < mlText.Length)
                        {
                            userIdBuilder.Append(mlText[i + 1]);
                            i += 2;
                        }
                        else
                        {
                            userIdBuilder.Append(mlText[i]);
                            i++;
                        }
                    }
                    var userId = userIdBuilder.ToString();
                    if (i < mlText.Length) i++; // consume ]

                    if (i < mlText.Length && mlText[i] == '(')
                    {
                        i++; // consume (
                        var dnBuilder = new System.Text.StringBuilder();
                        while (i < mlText.Length && mlText[i] != ')')
                        {
                            if (mlText[i] == '\\' && i + 1 < mlText.Length)
                            {
                                dnBuilder.Append(mlText[i + 1]);
                                i += 2;
                            }
                            else
                            {
                                dnBuilder.Append(mlText[i]);
                                i++;
                            }
                        }
                        if (i < mlText.Length) i++; // consume )

                        flatText.Append('￼');
                        specialNodes[flatText.Length - 1] = new MentionNode(
                            _id.GenerateId<Marker.Mention>(), userId, dnBuilder.ToString());
                    }
                    continue;
                }

                // Inline object: {inlineObject type k="v" …}, closed by the first '}' outside quotes
                if (c == '{' && mlText.AsSpan(i).StartsWith("{inlineObject "))
                {
                    // Scans for the first '}' outside double quotes, skipping the character after
                    // a backslash, so {inlineObject tag label="a}b"} ends at its last brace.
                    int start = i + "{inlineObject ".Length, close = start;
                    for (bool quoted = false; close < mlText.Length && (quoted || mlText[close] != '}'); close++)
                    {
                        if (mlText[close] == '\\') close++;
                        else if (mlText[close] == '"') quoted = !quoted;
                    }
                    // close can pass the end of the text when a backslash is the last character,
                    // so it is capped before the substring is taken.
                    var (objectType, payload) = ParseObjectBody(mlText.Substring(start, Math.Min(close, mlText.Length) - start).Trim());
                    flatText.Append('￼');
                    specialNodes[flatText.Length - 1] = new InlineObjectNode(
                        _id.GenerateId<Marker.InlineObject>(), objectType, payload);
                    // When no closing brace was found, i moves past the end of the text and the
                    // scan stops.
                    i = close + 1; // consume }
                    continue;
                }

                // newline
                if (c == '\n')
                {
                    // Newlines here come from joining the block's body lines and become part of
                    // the text.
                    flatText.Append('\n');
                    i++;
                    continue;
                }

                // Any other character, including '#', '-' or '|' after the prefix was removed, is
                // literal text.
                flatText.Append(c);
                i++;
            }

            // Close any unclosed inline annotations
            while (openStack.Count > 0)
            {
                // A mark still open at the end runs to the end of the flat text.
                var (openType, openStart) = openStack.Pop();
                inlineAnns.Add((openType, openStart, flatText.Length));
            }

            // Build inline children from flat text and special nodes
            var inlineChildren = BuildInlineChildren(flatText.ToString(), specialNodes);

            // Build annotations: inline ones first, then trailing { ... } lines
            var blockAnnotations = new System.Collections.Generic.List<Annotation>();
            foreach (var (annType, startOffset, endOffset) in inlineAnns)
            {
                blockAnnotations.Add(new Annotation(annType,
                    new BlockCharPos(startOffset), new BlockCharPos(endOffset), null));
            }
            foreach (var bannLine in bannLines)
            {
                // A trailing line that does not parse is dropped without adding anything.
                var ban = ParseAnnotationLine(bannLine);
                if (ban != null)
                    blockAnnotations.Add(ban);
            }

            return new ParagraphNode(
                _id.GenerateId<Marker.Paragraph>(),
                inlineChildren,
                blockAnnotations,
                type, depth, order);
        }

        /// <summary>
        /// A mark closes only when the mark of that type is on top of the stack; otherwise a new
        /// one is opened, even if the same type is open further down. The writer's nesting puts the
        /// closing mark on top.
        /// </summary>
        private static void ToggleAnnotation(
            string type, int currentPos,
            System.Collections.Generic.Stack<(string Type, int StartOffset)> openStack,
            System.Collections.Generic.List<(string, int, int)> annotations)
        {
            // Check if we're closing an open annotation of the same type
            if (openStack.Count > 0 && openStack.Peek().Type == type)
            {
                var (_, startP) = openStack.Pop();
                annotations.Add((type, startP, currentPos));
            }
            else
            {
                openStack.Push((type, currentPos));
            }
        }

        /// <summary>
        /// Walks the special nodes in ascending offset, as the sorted dictionary gives them, adding
        /// the text between them as text nodes. For "ab", an image sentinel, then "c", with the
        /// image at 2, the result is text "ab", the image, and text "c"; the sentinel itself is in
        /// no text node.
        /// </summary>
        private System.Collections.Generic.List<InlineNode> BuildInlineChildren(
            string flatText,
            System.Collections.Generic.SortedDictionary<int, InlineNode> specialNodes)
        {
            var children = new System.Collections.Generic.List<InlineNode>();
            int pos = 0;

            foreach (var (offset, node) in specialNodes)
            {
                if (pos < offset)
                {
                    var text = flatText.Substring(pos, offset - pos);
                    if (text.Length > 0)
                        children.Add(new TextNode(_id.GenerateId<Marker.Text>(), text));
                }
                children.Add(node);
                pos = offset + 1; // sentinel replaces one char
            }

            if (pos < flatText.Length)
            {
                var text = flatText.Substring(pos);
                if (text.Length > 0)
                    children.Add(new TextNode(_id.GenerateId<Marker.Text>(), text));
            }

            // An empty paragraph gets one empty text node, so a caret has a place in it and a merge
            // into it has a text to join.
            if (children.Count == 0)
                children.Add(new TextNode(_id.GenerateId<Marker.Text>(), flatText));

            // The list is never empty.
            return children;
        }

        // ---- Prefix parsing ----

        private static (ParaType Type, int Depth, int? Order, string Stripped) StripPrefix(string line)
        {
            // Checked in order: heading, then bullet, then numbered; the first that matches wins.
            if (line.Length < 1) return (ParaType.Normal, 0, null, line);

            // Heading
            int j = 0;
            while (j < line.Length && line[j] == '#') j++;
            // Only one to six '#' followed by a space make a heading; "####### x" matches nothing
            // and stays Normal text.
            if (j >= 1 && j <= 6 && j < line.Length && line[j] == ' ')
                return (ParaType.Heading, j, null, line.Substring(j + 1));

            // Bullet: optional spaces + "- "
            int k = 0;
            while (k < line.Length && line[k] == ' ') k++;
            var rest = line.Substring(k);
            // Depth is the count of leading spaces halved with integer division, so "   - x" gives
            // depth 1.
            if (rest.Length >= 2 && rest[0] == '-' && rest[1] == ' ')
                return (ParaType.Bullet, k / 2, null, rest.Substring(2));

            // Numbered: spaces + digits + ". "
            int d = 0;
            while (d < rest.Length && char.IsDigit(rest[d])) d++;
            // "  12. x" gives a Numbered paragraph at depth 1 with order 12 and the text "x".
            if (d > 0 && d < rest.Length && rest[d] == '.' && d + 1 < rest.Length && rest[d + 1] == ' ')
            {
                // A run of digits too long for an int, or of non-ASCII digits that char.IsDigit
                // accepts, is no number and the line stays normal text.
                if (int.TryParse(rest.Substring(0, d), out int order))
                    return (ParaType.Numbered, k / 2, order, rest.Substring(d + 2));
            }

            // No prefix matched, so the line is returned whole, with its leading spaces.
            return (ParaType.Normal, 0, null, line);
        }

        // ---- Annotation line parsing ----

        private static Annotation? ParseAnnotationLine(string line)
        {
            // The line must begin with '{' and end with '}'. {link 3-7 href="u"} gives type link,
            // offsets 3 to 7 and metadata href=u; "{}" gives null.
            if (line.Length < 2 || line[0] != '{' || line[line.Length - 1] != '}') return null;
            var inner = line.Substring(1, line.Length - 2).Trim();
            if (inner.Length == 0) return null;

            // parse type
            int sp = inner.IndexOf(' ');
            if (sp < 0) return null;
            var type = inner.Substring(0, sp);

            // parse start-end and optional key="value" metadata
            var remainder = inner.Substring(sp + 1).Trim();
            int dash = remainder.IndexOf('-');
            if (dash < 0) return null;

            // The start offset is the text before the first '-'; if that does not parse as an int,
            // the whole line is dropped.
            if (!int.TryParse(remainder.Substring(0, dash), out int start)) return null;

            var afterDash = remainder.Substring(dash + 1).TrimStart();
            int sp2 = afterDash.IndexOf(' ');
            string? metaStr = null;
            int end;
            // The end offset runs to the next space and anything after it is metadata; a line with
            // no space after the end is read with no metadata.
            if (sp2 >= 0)
            {
                if (!int.TryParse(afterDash.Substring(0, sp2), out end)) return null;
                metaStr = afterDash.Substring(sp2 + 1).Trim();
            }
            else
            {
                if (!int.TryParse(afterDash, out end)) return null;
            }

            System.Collections.Generic.Dictionary<string, string>? metadata = null;
            // Metadata stays null when there is none, matching the writer, which writes no pairs
            // for null or empty metadata.
            if (!string.IsNullOrEmpty(metaStr))
            {
                metadata = ParseKeyValues(metaStr);
            }

            return new Annotation(type, new BlockCharPos(start), new BlockCharPos(end), metadata);
        }

        /// <summary>
        /// Reads key="value" pairs. Keys may contain backslash escapes, and any mix of spaces and
        /// '=' may separate key from value. A key not followed by a quoted value is skipped: a=b
        /// c="d" gives only c=d, since "b" is taken as a key with no value. A repeated key keeps
        /// its last value.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> ParseKeyValues(string input)
        {
            var result = new System.Collections.Generic.Dictionary<string, string>();
            int i = 0;

            while (i < input.Length)
            {
                // skip whitespace
                while (i < input.Length && char.IsWhiteSpace(input[i]))
                    i++;
                if (i >= input.Length) break;

                // read key (chars until = or whitespace)
                var keyBuilder = new System.Text.StringBuilder();
                while (i < input.Length && !char.IsWhiteSpace(input[i]) && input[i] != '=')
                {
                    if (input[i] == '\\' && i + 1 < input.Length)
                    {
                        keyBuilder.Append(input[i + 1]);
                        i += 2;
                    }
                    else
                    {
                        keyBuilder.Append(input[i]);
                        i++;
                    }
                }
                var key = keyBuilder.ToString();

                // skip = and spaces
                while (i < input.Length && (input[i] == ' ' || input[i] == '='))
                    i++;

                // read value (quoted with " ")
                string? value = null;
                if (i < input.Length && input[i] == '"')
                {
                    i++; // consume opening "
                    var valBuilder = new System.Text.StringBuilder();
                    while (i < input.Length && input[i] != '"')
                    {
                        if (input[i] == '\\' && i + 1 < input.Length)
                        {
                            // Inside a value, backslash and 'n' give a newline and any other
                            // escaped character is kept, the reverse of EscapeTextValue.
                            valBuilder.Append(input[i + 1] == 'n' ? '\n' : input[i + 1]);
                            i += 2;
                        }
                        else
                        {
                            valBuilder.Append(input[i]);
                            i++;
                        }
                    }
                    if (i < input.Length) i++; // consume closing "
                    value = valBuilder.ToString();
                }

                if (key.Length > 0 && value != null)
                    result[key] = value;
            }

            return result;
        }

        /// <summary>
        /// The character after each backslash is kept as it is and 'n' is not turned into a newline
        /// here; a backslash at the very end stays in the result.
        /// </summary>
        private static string UnescapeText(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var sb = new System.Text.StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    sb.Append(value[i + 1]);
                    i++;
                }
                else
                {
                    sb.Append(value[i]);
                }
            }
            return sb.ToString();
        }
    }
}
