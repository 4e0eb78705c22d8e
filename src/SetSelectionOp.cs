/*
 * Records a selection change; its inverse swaps target and original and ignores the snapshot.
 */
namespace ALBELOR.RichDoc.Model;

public readonly record struct SetSelectionOp(Selection TargetSelection, Selection OriginalSelection) : IDocumentOperation
{
    public IDocumentOperation Invert(DocumentState snapshotBeforeOp) => new SetSelectionOp(OriginalSelection, TargetSelection);
}
