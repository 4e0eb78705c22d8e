/*
 * Checks that markup survives a read and a write unchanged, and that each kind of node, mark and
 * escape reads back as the right model value. It also checks that id analysis and the parent and
 * node lookups reach into tables, and that the id provider prints ids and throws once its range is
 * used up. The last checks are that only browser input names parse, and that the builder's caret
 * marks and paragraph tags become a selection and paragraph types.
 */
using ALBELOR.RichDoc.Model;
using ALBELOR.RichDoc.Model.Marker;

namespace ALBELOR.RichDoc.Model.Tests;

public class CodecAndIdTests
{
    [Fact]
    public void Markup_RoundTripsEveryKindOfNode()
    {
        // Nine root blocks: heading, bullet item with three marks, a mention, an inline image and
        // a comment annotation line, an indented numbered item, image block, block object with an
        // escaped newline, paragraph opening with an image, escaped dash, "{}", and a table.
        const string markup = "## Title\n\n"
            + "- *it* **bold** __under__ @[u1](Ann) ![](pic.png)\n{comment 0-2 by=\"Ann\"}\n\n"
            + "  3. nested\n\n"
            + "![alt](img.png)\n\n"
            + "{blockObject chart k=\"v\" note=\"a\\nb\"}\n\n"
            + "![](pic.png) caption\n\n\\- not a list\n\n{}\n\n"
            + "|\n| a | b |\n";
        var doc = DocumentMarkdownSerializer.Deserialize(markup);

        // The exact string must come back, so the blank-line separators, indents, escapes and
        // attribute quoting are all reproduced on write.
        Assert.Equal(markup, DocumentMarkdownSerializer.Serialize(doc));
        var item = (ParagraphNode)doc.RootNodes[1];
        // The "{comment 0-2 by=...}" line under the item is read as an annotation of that item,
        // not as a separate block, so the item stays at index 1.
        Assert.Equal((ParaType.Bullet, 0), (item.Type, item.Depth));
        Assert.Contains(item.Children, c => c is MentionNode { UserId: "u1", DisplayName: "Ann" });
        Assert.Contains(item.Children, c => c is ImageInlineNode { Url: "pic.png" });
        Assert.Equal("Ann", item.Annotations.Single(a => a.Type == "comment").Metadata!["by"]);
        var nested = (ParagraphNode)doc.RootNodes[2];
        // Two leading spaces give depth 1, and the written number 3 is kept as Order rather than
        // renumbered.
        Assert.Equal((ParaType.Numbered, 1, (int?)3), (nested.Type, nested.Depth, nested.Order));
        Assert.IsType<ImageBlockNode>(doc.RootNodes[3]);
        // The backslash-n inside the quoted attribute reads back as a real newline character in
        // the payload.
        Assert.Equal("a\nb", ((BlockObjectNode)doc.RootNodes[4]).Payload["note"]);
        // An image with text after it stays inline in a paragraph, unlike the image alone at index
        // 3, which is a block.
        Assert.IsType<ImageInlineNode>(((ParagraphNode)doc.RootNodes[5]).Children[0]);
        Assert.Equal((ParaType.Normal, "- not a list"), (((ParagraphNode)doc.RootNodes[6]).Type, ((TextNode)((ParagraphNode)doc.RootNodes[6]).Children[0]).Value));
        Assert.Equal("", ((TextNode)((ParagraphNode)doc.RootNodes[7]).Children.Single()).Value);
        Assert.Equal(2, ((TableBlockNode)doc.RootNodes[8]).Rows[0].Cells.Count);
        // 99999999999 is larger than int.MaxValue (2147483647), so the line is not read as a
        // numbered item and stays a Normal paragraph.
        Assert.Equal(ParaType.Normal, ((ParagraphNode)DocumentMarkdownSerializer.Deserialize("99999999999. x").RootNodes[0]).Type);
    }

    /// <summary>
    /// Each row gives marks over "abcdefgh" and how many annotations should come back; the marks
    /// may be split or merged on write as long as they cover the same characters.
    /// </summary>
    [Theory]
    [InlineData("bold 0 5, italic 3 8", 3)]       // crossing marks: the italic is cut at 5
    [InlineData("bold 0 3, underline 0 6", 2)]    // same start, the shorter listed first
    [InlineData("italic 0 6, bold 0 3", 2)]       // same start, "***" opening italic first
    [InlineData("italic 0 8, bold 2 4", 2)]       // bold inside italic
    [InlineData("italic 0 2, italic 2 4", 1)]     // touching marks of one type run on
    [InlineData("bold 2 2, italic 4 6", 1)]       // a zero-length mark covers nothing
    public void InlineMarks_ReadBackOverTheSameCharacters(string marks, int readBack)
    {
        // Each "type start end" triple becomes one annotation with no metadata.
        var annotations = marks.Split(", ").Select(m => m.Split(' ')).Select(m => new Annotation(m[0], new BlockCharPos(int.Parse(m[1])), new BlockCharPos(int.Parse(m[2])))).ToList();
        var written = DocumentMarkdownSerializer.Serialize(new Document([new ParagraphNode(new NodeId<Paragraph>(1), [new TextNode(new NodeId<Text>(2), "abcdefgh")], annotations)]));

        var read = (ParagraphNode)DocumentMarkdownSerializer.Deserialize(written).RootNodes.Single();
        // Comparing covered characters as well as the count shows, for the crossing row, that bold
        // 0-5 and italic 3-8 come back as three marks covering the same eleven type-and-offset
        // pairs.
        Assert.Equal((Covered(annotations), readBack), (Covered(read.Annotations), read.Annotations.Count));
    }

    /// <summary>
    /// Expands each mark into one token per covered offset over Start up to but not including End,
    /// e.g. bold 0 3 gives "bold0 bold1 bold2"; a zero-length mark adds nothing, and duplicates
    /// from touching or repeated marks collapse.
    /// </summary>
    private static string Covered(List<Annotation> marks) => string.Join(" ", marks
        .SelectMany(a => Enumerable.Range(a.Start.Offset, a.End.Offset - a.Start.Offset).Select(i => $"{a.Type}{i}")).Distinct().Order());

    /// <summary>
    /// Inline objects are written in the running text as braces holding the type and quoted
    /// attributes, both after text and at the paragraph start.
    /// </summary>
    [Theory]
    [InlineData("see ", "see {inlineObject chart k=\"v\"} end")]
    [InlineData("", "{inlineObject chart k=\"v\"} end")]
    public void InlineObjects_RoundTrip(string before, string markup)
    {
        var children = new List<InlineNode> { new InlineObjectNode(new NodeId<InlineObject>(2), "chart", new() { ["k"] = "v" }), new TextNode(new NodeId<Text>(3), " end") };
        if (before != "") children.Insert(0, new TextNode(new NodeId<Text>(1), before));
        var written = DocumentMarkdownSerializer.Serialize(new Document([new ParagraphNode(new NodeId<Paragraph>(4), children, [])]));
        Assert.Equal(markup, written);

        var read = (ParagraphNode)DocumentMarkdownSerializer.Deserialize(written).RootNodes.Single();
        // The object sits second from last in both rows, since the " end" text is always last.
        var obj = Assert.IsType<InlineObjectNode>(read.Children[children.Count - 2]);
        Assert.Equal(("chart", "v"), (obj.ObjectType, obj.Payload["k"]));
        // An equal child count means reading adds no empty text before an object that opens the
        // paragraph.
        Assert.Equal(children.Count, read.Children.Count);
        Assert.Equal(markup, DocumentMarkdownSerializer.Serialize(new Document([read])));
    }

    [Fact]
    public void FromDocumentAndFindHighestId_ReachIntoTables()
    {
        // Table, row, cell, paragraph and text are nested with ids 1, 2, 3, 4 and 9, so the
        // highest id is in the deepest node.
        var text = new TextNode(new NodeId<Text>(9), "cell");
        var para = new ParagraphNode(new NodeId<Paragraph>(4), [text], []);
        var cell = new TableCellNode(new NodeId<TableCell>(3), [para]);
        var row = new TableRowNode(new NodeId<TableRow>(2), [cell]);
        var doc = new Document([new TableBlockNode(new NodeId<Table>(1), [row])]);

        Assert.Equal(9u, DocumentIdAnalyzer.FindHighestId(doc));
        var state = DocumentState.FromDocument(doc);
        Assert.Same(text, state.NodeLookup[9]);
        // ParentLookup maps each id to the id of its direct container, giving the chain 9 to 4 to
        // 3 to 2 to 1.
        Assert.Equal(new uint[] { 4, 3, 2, 1 }, new uint[] { state.ParentLookup[9], state.ParentLookup[4], state.ParentLookup[3], state.ParentLookup[2] });
    }

    [Fact]
    public void IdProvider_PrintsIdsAndFailsWhenTheRangeIsSpent()
    {
        // Starting one below uint.MaxValue, the first GenerateId returns that start value and the
        // second call throws, so uint.MaxValue itself is not handed out here.
        var ids = new DocumentIdProvider(uint.MaxValue - 1);
        Assert.Equal($"Text_{uint.MaxValue - 1}", ids.GenerateId<Text>().ToString());
        // A position prints as "#" and node id, then "@" and offset.
        Assert.Equal("#7@3", new NodePos(7, 3).ToString());

        // The exception is matched by its type name only.
        var error = Assert.ThrowsAny<Exception>(() => ids.GenerateId<Paragraph>());
        Assert.Equal("DocumentIdOverflowException", error.GetType().Name);
    }

    [Fact]
    public void TryParse_KnowsBrowserNamesOnly()
    {
        // Names are the camelCase browser input names; the PascalCase enum member name is
        // rejected.
        Assert.True(InputTypeExtensions.TryParse("deleteContentBackward", out var type));
        Assert.Equal(InputType.DeleteContentBackward, type);
        Assert.False(InputTypeExtensions.TryParse("InsertText", out _));
    }

    [Fact]
    public void Builder_ReadsCaretMarksAndParagraphTypes()
    {
        // Each line is one paragraph: "[p:id,tag]" opens it with "h2" for heading 2 or "b1" for a
        // bullet at depth 1, "{t:id}" starts a text, ▲ marks the anchor and ▼ the focus.
        var state = DocumentBuilder.Build("[p:1,h2] {t:2}ab▲cd\n[p:3,b1] {t:4}ef▼gh");

        Assert.Equal(new Selection(new NodePos(2, 2), new NodePos(4, 2)), state.Selection);
        Assert.Equal("## abcd\n\n  - efgh", DocumentMarkdownSerializer.Serialize(state.DocumentState.Document));
        // Build also fills the parent lookup, so text 4 maps to paragraph 3.
        Assert.Equal(3u, state.DocumentState.ParentLookup[4]);
    }
}
