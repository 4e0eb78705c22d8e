namespace ALBELOR.RichDoc.Model;

public readonly record struct InsertTextOp(NodePos Pos, string Value)
    : IDocumentOperation
{
    /// <summary>
    /// The inverse deletes Value.Length UTF-16 chars from the same position, matching NodePos
    /// offsets; the snapshot is not read.
    /// </summary>
    public IDocumentOperation Invert(DocumentState snapshotBeforeOp)
        => new DeleteTextOp(Pos, Value.Length);
}
