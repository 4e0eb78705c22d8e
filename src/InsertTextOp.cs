namespace ALBELOR.RichDoc.Model;

/// <summary>
/// Annotations, when set (the inverse of a delete), replace the paragraph's marks instead of being
/// shifted past the inserted text.
/// </summary>
public readonly record struct InsertTextOp(NodePos Pos, string Value, List<Annotation>? Annotations = null)
    : IDocumentOperation
{
    /// <summary>
    /// The inverse deletes Value.Length UTF-16 chars from the same position, matching NodePos
    /// offsets; the snapshot is not read.
    /// </summary>
    public IDocumentOperation Invert(DocumentState snapshotBeforeOp)
        => new DeleteTextOp(Pos, Value.Length);
}
