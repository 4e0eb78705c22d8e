/*
 * Keeps undo and redo history on two stacks of items, each pairing inverse operations with the
 * selection to restore, with the newest popped first. PushUndo empties redo unless told not to,
 * and the TryPop methods return false when their stack is empty.
 */
namespace ALBELOR.RichDoc.Model;

public record UndoItem(List<IDocumentOperation> InverseOperations, Selection OriginalSelection);

public class UndoManager
{
    private readonly Stack<UndoItem> _undoStack = new();
    private readonly Stack<UndoItem> _redoStack = new();
    private readonly int _maxHistory;

    public UndoManager(int maxHistory = 100)
    {
        _maxHistory = maxHistory;
    }

    public void PushUndo(List<IDocumentOperation> inverseOps, Selection originalSelection, bool clearRedo = true)
    {
        // A null or empty operation list is ignored, so it neither adds an undo step nor clears
        // redo.
        if (inverseOps == null || inverseOps.Count == 0) return;

        _undoStack.Push(new UndoItem(inverseOps, originalSelection));
        if (clearRedo) _redoStack.Clear(); // Any new edit invalidates Redo history; a redo is no new edit
    }

    public bool TryPopUndo(out UndoItem undoItem) => _undoStack.TryPop(out undoItem!);

    public void PushRedo(List<IDocumentOperation> redoOps, Selection selectionBeforeUndo)
    {
        _redoStack.Push(new UndoItem(redoOps, selectionBeforeUndo));
    }

    public bool TryPopRedo(out UndoItem redoItem) => _redoStack.TryPop(out redoItem!);

    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;
}
