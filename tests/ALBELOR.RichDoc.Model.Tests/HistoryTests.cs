using ALBELOR.RichDoc.Model;
using static ALBELOR.RichDoc.Model.Tests.Doc;

namespace ALBELOR.RichDoc.Model.Tests;

public class HistoryTests
{
    [Fact]
    public void UndoOfTypedText_RestoresDocumentAndSelection()
    {
        var (engine, state) = Load("Hello");
        var undo = new UndoManager();
        state = state with { Selection = Selection.Cursor(Pos(state, 0, 0, 5)) };
        var result = engine.Run(state, InputType.InsertText, state.Selection, " world");
        undo.PushUndo(result.InverseOperations, state.Selection);

        var undone = engine.EnactUndo(result.NewState, undo);
        Assert.Equal("Hello", undone.Markup());
        Assert.Equal(state.Selection, undone.Selection);
    }

    [Fact]
    public void SelectionChange_IsUndoable()
    {
        var (engine, state) = Load("Hello");
        var undo = new UndoManager();
        state = state with { Selection = Selection.Cursor(Pos(state, 0, 0, 1)) };
        var target = new Selection(Pos(state, 0, 0, 2), Pos(state, 0, 0, 4));
        var result = engine.ExecuteSelectionChange(state, target);
        undo.PushUndo(result.InverseOperations, state.Selection);
        Assert.Equal(target, result.NewState.Selection);

        var undone = engine.EnactUndo(result.NewState, undo);
        Assert.Equal(state.Selection, undone.Selection);
        Assert.Equal("Hello", undone.Markup());
    }
}
