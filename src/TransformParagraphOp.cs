/*
 * Sets a paragraph's type, depth and order; Invert restores the old values read from the snapshot
 * taken before the operation.
 */
namespace ALBELOR.RichDoc.Model;

public readonly record struct TransformParagraphOp(uint BlockId, ParaType NewType, int NewDepth, int? NewOrder = null) : IDocumentOperation
{
    public IDocumentOperation Invert(DocumentState snapshotBeforeOp)
    {
        // Throws if BlockId is missing or is not a paragraph.
        var para = (ParagraphNode)snapshotBeforeOp.NodeLookup[BlockId];
        return new TransformParagraphOp(BlockId, para.Type, para.Depth, para.Order);
    }
}
