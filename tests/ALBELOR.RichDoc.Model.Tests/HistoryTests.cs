/*
 * Checks UndoManager with DocumentEngine.EnactUndo and EnactRedo: each edit's inverse operations
 * are pushed together with the selection from before that edit. Undo must restore both the markup
 * and that selection, and redo must step forward again. Restored nodes must keep their ids, so
 * that redone edits and later positions still find the text they target.
 */
using ALBELOR.RichDoc.Model;
using static ALBELOR.RichDoc.Model.Tests.Doc;

namespace ALBELOR.RichDoc.Model.Tests;

public class HistoryTests
{
    [Fact]
    public void SeveralUndos_AreAllRedone()
    {
        var (engine, state) = Load("Hello");
        var undo = new UndoManager();
        // steps[0] is the loaded document with the caret at the end of "Hello"; each later entry
        // is the state after one more edit.
        var steps = new List<EditorState> { state with { Selection = Selection.Cursor(Pos(state, 0, 0, 5)) } };
        foreach (var (type, data) in new[] { (InputType.InsertText, " you"), (InputType.InsertParagraph, ""), (InputType.InsertText, "there") })
        {
            var result = engine.Run(steps[^1], type, steps[^1].Selection, data);
            // The pushed selection is the one before the edit, and the undo loop below compares
            // against exactly that.
            undo.PushUndo(result.InverseOperations, steps[^1].Selection);
            steps.Add(result.NewState);
        }

        state = steps[^1];
        // Three undos walk back through steps 2, 1 and 0.
        for (int i = 2; i >= 0; i--)
        {
            state = engine.EnactUndo(state, undo);
            Assert.Equal((steps[i].Markup(), steps[i].Selection), (state.Markup(), state.Selection));
        }
        // Three redos walk forward through steps 1 to 3, restoring each edit's resulting caret as
        // well.
        for (int i = 1; i <= 3; i++)
        {
            state = engine.EnactRedo(state, undo);
            Assert.Equal((steps[i].Markup(), steps[i].Selection), (state.Markup(), state.Selection));
        }
        // An undo after the redos still works, so every redone step went back on the undo stack.
        state = engine.EnactUndo(state, undo);
        Assert.Equal((steps[2].Markup(), steps[2].Selection), (state.Markup(), state.Selection));
    }

    [Fact]
    public void RedoOfAnInsertedMention_LetsLaterStepsFindTheTextAfterIt()
    {
        var (engine, state) = Load("abcd");
        var undo = new UndoManager();
        var caret = Selection.Cursor(Pos(state, 0, 0, 2));
        var mention = new MentionNode(new NodeId<Marker.Mention>(1000), "u", "U");
        var inserted = engine.Run(state, InputType.InsertText, caret, "", new InsertInlineNodeOp(caret.Focus, mention));
        undo.PushUndo(inserted.InverseOperations, caret);
        // After the mention the children are "ab", the mention and "cd"; offset 1 of the last text
        // is after "c".
        var afterMention = Selection.Cursor(Pos(inserted.NewState, 0, 2, 1));
        var typed = engine.Run(inserted.NewState, InputType.InsertText, afterMention, "X");
        undo.PushUndo(typed.InverseOperations, afterMention);

        state = engine.EnactUndo(engine.EnactUndo(typed.NewState, undo), undo);
        Assert.Equal("abcd", state.Markup());
        // The second redo types into the text after the mention by its id, so the first redo has
        // to rebuild that text with the same id.
        Assert.Equal("ab@[u](U)cXd", engine.EnactRedo(engine.EnactRedo(state, undo), undo).Markup());
    }

    [Fact]
    public void UndoOfAMerge_RestoresTheParagraphType()
    {
        var (engine, state) = Load("# Title\n\n- item one");
        var undo = new UndoManager();
        var caret = Selection.Cursor(Pos(state, 1, 0, 0));
        // Offset 0 of the bullet item merges it into the heading, and the merged text takes the
        // heading type.
        var result = engine.Run(state, InputType.DeleteContentBackward, caret);
        undo.PushUndo(result.InverseOperations, caret);

        Assert.Equal("# Titleitem one", result.Markup());
        // Undo brings back the second paragraph as a bullet, not as a heading or plain text.
        Assert.Equal("# Title\n\n- item one", engine.EnactUndo(result.NewState, undo).Markup());

        (engine, state) = Load("ab @[u](U)\n\ncd");
        caret = Selection.Cursor(Pos(state, 1, 0, 0));
        result = engine.Run(state, InputType.DeleteContentBackward, caret);
        undo.PushUndo(result.InverseOperations, caret);
        Assert.Equal("ab @[u](U)cd", result.Markup());
        var undone = engine.EnactUndo(result.NewState, undo);
        Assert.Equal("ab @[u](U)\n\ncd", undone.Markup());
        var redone = engine.EnactRedo(undone, undo);
        // After the redo, "cd" is again a separate text at index 2 after the mention, so typing at
        // offset 1 gives "cXd".
        Assert.Equal("ab @[u](U)cXd", engine.Run(redone, InputType.InsertText, Selection.Cursor(Pos(redone, 0, 2, 1)), "X").Markup());
    }

    [Fact]
    public void UndoOfADeleteOverNodesAndMarks_RestoresThem()
    {
        const string markup = "a**bc** @[u](U) de\n\nf ![](x) g*hi*";
        var (engine, state) = Load(markup);
        var undo = new UndoManager();
        // The range runs from after "ab" in "abc " to after "gh" in " ghi", crossing a mention, a
        // paragraph end, an image and both marks.
        var selection = new Selection(Pos(state, 0, 0, 2), Pos(state, 1, 2, 3));
        var result = engine.Run(state, InputType.DeleteContentBackward, selection);
        undo.PushUndo(result.InverseOperations, selection);
        // With a range selected, Backspace deletes the range; what is left of both marks survives
        // around "b" and "i".
        Assert.Equal("a**b***i*", result.Markup());

        var undone = engine.EnactUndo(result.NewState, undo);
        // Undo restores every node, the marks and the exact selection that was pushed.
        Assert.Equal((markup, selection), (undone.Markup(), undone.Selection));
        Assert.Equal("a**b***i*", engine.EnactRedo(undone, undo).Markup());
    }

    [Fact]
    public void SelectionChange_IsUndoable()
    {
        var (engine, state) = Load("Hello");
        var undo = new UndoManager();
        state = state with { Selection = Selection.Cursor(Pos(state, 0, 0, 1)) };
        var target = new Selection(Pos(state, 0, 0, 2), Pos(state, 0, 0, 4));
        // A selection change yields inverse operations like an edit, so it can be pushed and
        // undone.
        var result = engine.ExecuteSelectionChange(state, target);
        undo.PushUndo(result.InverseOperations, state.Selection);
        Assert.Equal(target, result.NewState.Selection);

        var undone = engine.EnactUndo(result.NewState, undo);
        Assert.Equal(state.Selection, undone.Selection);
        // Undoing the selection change restores the earlier caret and leaves the text untouched.
        Assert.Equal("Hello", undone.Markup());
    }
}
