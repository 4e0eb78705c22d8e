/*
 * Drives DocumentEngine.ExecuteTransaction with each editing input (typing, Enter, Backspace, line
 * break, bold, headings and lists) and compares the written markup and the resulting caret.
 * Documents come either from markup through Doc.Load, with ids seeded past the highest one, or
 * from DocumentBuilder with an engine seeded at 100. Positions are built by Pos from the state
 * before the edit; because a surviving text keeps its id, those positions still name the same node
 * afterwards.
 */
using ALBELOR.RichDoc.Model;
using static ALBELOR.RichDoc.Model.Tests.Doc;

namespace ALBELOR.RichDoc.Model.Tests;

public class EditingTests
{
    [Fact]
    public void Typing_InsertsAtCaretAndReplacesASelection()
    {
        var (engine, state) = Load("Hello world");
        // The comma goes in at offset 5 and the caret moves past it to 6.
        var typed = engine.Run(state, InputType.InsertText, Selection.Cursor(Pos(state, 0, 0, 5)), ",");
        Assert.Equal("Hello, world", typed.Markup());
        Assert.Equal(Selection.Cursor(Pos(state, 0, 0, 6)), typed.NewState.Selection);

        // Offsets 7 to 12 cover "world"; after the replacement the caret sits at 7 plus the five
        // typed characters.
        var replaced = engine.Run(typed.NewState, InputType.InsertText, new Selection(Pos(state, 0, 0, 7), Pos(state, 0, 0, 12)), "there");
        Assert.Equal("Hello, there", replaced.Markup());
        Assert.Equal(Selection.Cursor(Pos(state, 0, 0, 12)), replaced.NewState.Selection);

        (engine, state) = Load("ab @[u](U)![](x) cd");
        // The children are "ab ", the mention, the image and " cd"; the range runs from offset 1
        // of the first text to the end of the last, so both inline nodes and the tail text go.
        var overNodes = engine.Run(state, InputType.InsertText, new Selection(Pos(state, 0, 0, 1), Pos(state, 0, 3, 3)), "X");
        Assert.Equal("aX", overNodes.Markup());
        // The caret stays in the first text, whose id survives, at offset 1 plus one typed
        // character.
        Assert.Equal(Selection.Cursor(Pos(state, 0, 0, 2)), overNodes.NewState.Selection);
    }

    [Fact]
    public void Typing_OverParagraphs_LeavesTheCaretAfterTheText()
    {
        // The anchor is in the first paragraph and the focus in the third, so the middle paragraph
        // is dropped and the rest "kl" of the third joins the first.
        var state = DocumentBuilder.Build("[p:1] {t:2}ab▲cd\n[p:3] {t:4}efgh\n[p:5] {t:6}ij▼kl");
        var result = new DocumentEngine(new DocumentIdProvider(100)).Run(state, InputType.InsertText, state.Selection, "X");
        Assert.Equal("abXkl", result.Markup());
        // The caret lands in text 2 at offset 3, right after the X.
        Assert.Equal(Selection.Cursor(new NodePos(2, 3)), result.NewState.Selection);

        // An all-empty paragraph keeps its first text node, indexed, rather than a stand-in.
        state = DocumentBuilder.Build("[p:1] {t:2}{t:3}\n[p:4] {t:5}x▲");
        // Paragraph 1 holds two empty texts while the edit happens in paragraph 4, and afterwards
        // only text 2 remains there.
        var normalized = new DocumentEngine(new DocumentIdProvider(100)).Run(state, InputType.InsertText, state.Selection, "y").NewState.DocumentState;
        Assert.Equal(2u, ((ParagraphNode)normalized.Document.RootNodes[0]).Children.Single().Id);
        // The kept text is still indexed under its paragraph in the parent lookup.
        Assert.Equal(1u, normalized.ParentLookup[2]);

        // Text typed after an empty list item read from markup lands in its own paragraph.
        (var engine, state) = Load("- \n\nhello");
        // Offset 5 is the end of "hello" in the second block.
        var typed = engine.Run(state, InputType.InsertText, Selection.Cursor(Pos(state, 1, 0, 5)), "!");
        // The second insert uses the caret returned by the first, so "!" and "?" land in order and
        // the empty list item stays separate.
        Assert.Equal("- \n\nhello!?", engine.Run(typed.NewState, InputType.InsertText, typed.NewState.Selection, "?").Markup());
    }

    [Fact]
    public void Typing_AfterAnInlineImage_KeepsTheMarksOnTheirCharacters()
    {
        var (engine, state) = Load("ab ![](x) **cd**");
        // The children are "ab ", the image and " cd" with bold over "cd"; offset 2 of " cd" lies
        // between c and d, so the bold has to grow over the X.
        var result = engine.Run(state, InputType.InsertText, Selection.Cursor(Pos(state, 0, 2, 2)), "X");
        Assert.Equal("ab ![](x) **cXd**", result.Markup());
    }

    [Fact]
    public void Enter_SplitsTheParagraphAtTheCaret()
    {
        var (engine, state) = Load("- Hello **world**");
        // Offset 7 lies after the "w" of "world", inside the bold mark.
        var result = engine.Run(state, InputType.InsertParagraph, Selection.Cursor(Pos(state, 0, 0, 7)));
        // The first half keeps the bullet and its bold part; the new paragraph is plain but keeps
        // bold over "orld".
        Assert.Equal("- Hello **w**\n\n**orld**", result.Markup());
        // The caret moves to offset 0 of the new paragraph's first text.
        Assert.Equal(Selection.Cursor(Pos(result.NewState, 1, 0, 0)), result.NewState.Selection);
    }

    [Fact]
    public void Backspace_DeletesOneCharacter()
    {
        var (engine, state) = Load("Hello");
        // With the caret at the end of "Hello", the last character goes and the caret steps back
        // to 4.
        var result = engine.Run(state, InputType.DeleteContentBackward, Selection.Cursor(Pos(state, 0, 0, 5)));
        Assert.Equal("Hell", result.Markup());
        Assert.Equal(Selection.Cursor(Pos(state, 0, 0, 4)), result.NewState.Selection);

        // At the start of a text that follows another text, the character before goes.
        var built = DocumentBuilder.Build("[p:1] {t:2}ab{t:3}▲cd");
        // Text 3 starts at offset 0, so the "b" at the end of text 2 is deleted instead.
        Assert.Equal("acd", new DocumentEngine(new DocumentIdProvider(100)).Run(built, InputType.DeleteContentBackward, built.Selection).Markup());
    }

    [Fact]
    public void Backspace_AtAParagraphStart_MergesItIntoThePreviousOne()
    {
        var (engine, state) = Load("Hello\n\n**world**");
        // Offset 0 of the second paragraph merges it into the first, and its bold mark moves with
        // it.
        var result = engine.Run(state, InputType.DeleteContentBackward, Selection.Cursor(Pos(state, 1, 0, 0)));
        Assert.Equal("Hello**world**", result.Markup());
        // The caret goes to the old end of the first paragraph, offset 5 in its first text.
        Assert.Equal(Selection.Cursor(Pos(state, 0, 0, 5)), result.NewState.Selection);

        (engine, state) = Load("- \n\nb");
        // The merged paragraph takes the type of the one it joins, so the empty bullet item
        // absorbs "b".
        Assert.Equal("- b", engine.Run(state, InputType.DeleteContentBackward, Selection.Cursor(Pos(state, 1, 0, 0))).Markup());
        (engine, state) = Load("![a](i.png)\n\nb");
        // When the block before is an image block, Backspace at the paragraph start leaves the
        // document unchanged.
        Assert.Equal("![a](i.png)\n\nb", engine.Run(state, InputType.DeleteContentBackward, Selection.Cursor(Pos(state, 1, 0, 0))).Markup());
    }

    [Fact]
    public void Backspace_AfterAMerge_EditsTheMergedText()
    {
        var (engine, state) = Load("Hello **bold** world @[u1](Ann) here");
        // Enter at offset 5 splits after "Hello"; the Backspace that follows merges the halves
        // again, and the last one must delete the "o" before the caret the merge left.
        var split = engine.Run(state, InputType.InsertParagraph, Selection.Cursor(Pos(state, 0, 0, 5)));
        var merged = engine.Run(split.NewState, InputType.DeleteContentBackward, split.NewState.Selection);
        var result = engine.Run(merged.NewState, InputType.DeleteContentBackward, merged.NewState.Selection);
        Assert.Equal("Hell **bold** world @[u1](Ann) here", result.Markup());
    }

    [Fact]
    public void Backspace_AfterAMention_DeletesItAndUndoBringsItBack()
    {
        var (engine, state) = Load("ab @[u1](Ann) **cd**");
        var undo = new UndoManager();
        // The children are "ab ", the mention and " cd"; the caret is at the start of the text
        // after the mention.
        var caret = Selection.Cursor(Pos(state, 0, 2, 0));
        var result = engine.Run(state, InputType.DeleteContentBackward, caret);
        // Pushing the caret from before the edit lets undo restore that selection along with the
        // content.
        undo.PushUndo(result.InverseOperations, caret);

        Assert.Equal("ab  **cd**", result.Markup());
        // Once the mention is gone the two texts on either side join into one child, which is why
        // the result has a double space.
        Assert.Single(((ParagraphNode)result.NewState.DocumentState.Document.RootNodes[0]).Children);
        Assert.Equal(Selection.Cursor(Pos(state, 0, 0, 3)), result.NewState.Selection);
        Assert.Equal("ab @[u1](Ann) **cd**", engine.EnactUndo(result.NewState, undo).Markup());

        // Emptying the text after a mention keeps the caret there, so the next Backspace takes the mention.
        (engine, state) = Load("ab@[u1](Ann)c");
        // In "ab", mention, "c", offset 1 of the last text is after "c", so the first Backspace
        // removes "c" and the second removes the mention.
        var emptied = engine.Run(state, InputType.DeleteContentBackward, Selection.Cursor(Pos(state, 0, 2, 1)));
        Assert.Equal("ab", engine.Run(emptied.NewState, InputType.DeleteContentBackward, emptied.NewState.Selection).Markup());

        // A mention that opens the paragraph comes back before its text.
        (engine, state) = Load("@[u1](Ann) hi");
        // The children are the mention and " hi", and the caret is at the start of " hi".
        caret = Selection.Cursor(Pos(state, 0, 1, 0));
        result = engine.Run(state, InputType.DeleteContentBackward, caret);
        undo.PushUndo(result.InverseOperations, caret);
        Assert.Equal(" hi", result.Markup());
        var restored = engine.EnactUndo(result.NewState, undo);
        // Undo puts the mention back in front of the text and restores the caret pushed with it.
        Assert.Equal(("@[u1](Ann) hi", caret), (restored.Markup(), restored.Selection));
        // After redo, a position built from the original state still finds " hi" by its id, so the
        // X lands at offset 2.
        Assert.Equal(" hXi", engine.Run(engine.EnactRedo(restored, undo), InputType.InsertText, Selection.Cursor(Pos(state, 0, 1, 2)), "X").Markup());
    }

    [Fact]
    public void InsertedMention_ShiftsMarksAndItsUndoShiftsThemBack()
    {
        var (engine, state) = Load("ab **cd**");
        var undo = new UndoManager();
        var caret = Selection.Cursor(Pos(state, 0, 0, 2));
        // Id 1000 is above every id in the loaded document, so it does not collide with an
        // existing node.
        var mention = new MentionNode(new NodeId<Marker.Mention>(1000), "u", "U");
        // The mention comes in as an extra operation alongside an InsertText with empty data.
        var result = engine.Run(state, InputType.InsertText, caret, "", new InsertInlineNodeOp(caret.Focus, mention));
        undo.PushUndo(result.InverseOperations, caret);

        // The mention goes in before the space, and the bold stays on "cd" because the mark
        // offsets move past it.
        Assert.Equal("ab@[u](U) **cd**", result.Markup());
        Assert.Equal("ab **cd**", engine.EnactUndo(result.NewState, undo).Markup());
    }

    [Fact]
    public void ShiftEnter_InsertsALineBreak()
    {
        var (engine, state) = Load("ab");
        var result = engine.Run(state, InputType.InsertLineBreak, Selection.Cursor(Pos(state, 0, 0, 1)));
        // The line break is written as a backslash-n escape, and the caret moves from 1 to 2.
        Assert.Equal("a\\nb", result.Markup());
        Assert.Equal(Selection.Cursor(Pos(state, 0, 0, 2)), result.NewState.Selection);
    }

    [Fact]
    public void Bold_TogglesOnThenOffOverASelection()
    {
        var (engine, state) = Load("Hello world");
        var selection = new Selection(Pos(state, 0, 0, 6), Pos(state, 0, 0, 11));
        // Applying bold to offsets 6 to 11 ("world") marks it, and the same selection again
        // removes the mark.
        var on = engine.Run(state, InputType.FormatBold, selection);
        Assert.Equal("Hello **world**", on.Markup());
        var off = engine.Run(on.NewState, InputType.FormatBold, selection);
        Assert.Equal("Hello world", off.Markup());
    }

    [Fact]
    public void Bold_OverSeveralParagraphs_MarksEachPart()
    {
        var (engine, state) = Load("one\n\ntwo\n\nthree");
        // The anchor comes after the focus, yet the marked range still runs from offset 1 of "one"
        // to offset 2 of "three", with one mark per paragraph.
        var result = engine.Run(state, InputType.FormatBold, new Selection(Pos(state, 2, 0, 2), Pos(state, 0, 0, 1)));
        Assert.Equal("o**ne**\n\n**two**\n\n**th**ree", result.Markup());
    }

    [Fact]
    public void Headings_ToggleEachLevel()
    {
        var (engine, state) = Load("Title");
        var caret = Selection.Cursor(Pos(state, 0, 0, 0));
        // Each heading input switches the paragraph straight from the previous level to its own.
        foreach (var (type, markup) in new[] { (InputType.FormatHeading1, "# "), (InputType.FormatHeading2, "## "), (InputType.FormatHeading3, "### ") })
        {
            state = engine.Run(state, type, caret).NewState;
            Assert.Equal(markup + "Title", state.Markup());
        }
        // Repeating the level already set returns the paragraph to plain text.
        Assert.Equal("Title", engine.Run(state, InputType.FormatHeading3, caret).Markup());
    }

    [Fact]
    public void Lists_ToggleSeveralParagraphs_NumberingThemInOrder()
    {
        var (engine, state) = Load("a\n\nb\n\nc");
        var selection = new Selection(Pos(state, 0, 0, 0), Pos(state, 2, 0, 1));
        var numbered = engine.Run(state, InputType.FormatNumbered, selection);
        Assert.Equal("1. a\n\n2. b\n\n3. c", numbered.Markup());
        // Bullets over numbered items replace the numbering rather than toggling it off, and a
        // second bullet input clears the list.
        var bullets = engine.Run(numbered.NewState, InputType.FormatBullet, selection);
        Assert.Equal("- a\n\n- b\n\n- c", bullets.Markup());
        Assert.Equal("a\n\nb\n\nc", engine.Run(bullets.NewState, InputType.FormatBullet, selection).Markup());
    }
}
