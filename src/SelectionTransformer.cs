/*
 * Moves selection positions across a single edit so they keep pointing at the same text.
 * TransformPosition changes only positions in the node the operation targets, with a rule per
 * operation kind. TransformSelection applies it to both anchor and focus.
 */
namespace ALBELOR.RichDoc.Model;

public static class SelectionTransformer
{
    public static NodePos TransformPosition(NodePos pos, IDocumentOperation op)
    {
        switch (op)
        {
            case InsertTextOp opInsert:
                // A position exactly at the insertion point moves past the new text, e.g.
                // inserting "xy" at 3 turns offset 3 into 5.
                if (pos.NodeId == opInsert.Pos.NodeId && pos.Offset >= opInsert.Pos.Offset)
                {
                    return pos with { Offset = pos.Offset + opInsert.Value.Length };
                }
                break;

            case DeleteTextOp opDelete:
                if (pos.NodeId == opDelete.Pos.NodeId)
                {
                    int start = opDelete.Pos.Offset;
                    int end = start + opDelete.Length;

                    // Example: deleting 4 characters at offset 2 (end 6) turns 7 into 3 and 4 into
                    // 2, while offsets up to 2 stay put.
                    if (pos.Offset >= end)
                    {
                        return pos with { Offset = pos.Offset - opDelete.Length };
                    }
                    if (pos.Offset > start)
                    {
                        return pos with { Offset = start };
                    }
                }
                break;

            case SplitBlockOp opSplit:
                if (pos.NodeId == opSplit.Pos.NodeId && pos.Offset >= opSplit.Pos.Offset)
                {
                    // The tail moves to the new inline with its offset rebased, e.g. a split at 5
                    // maps offset 8 to offset 3 in NewInlineId.
                    return new NodePos(opSplit.NewInlineId, pos.Offset - opSplit.Pos.Offset);
                }
                break;

            // Merges, like any operation kind not listed, leave positions unchanged.
            case MergeBlocksOp _:
                break;
        }

        return pos;
    }

    public static Selection TransformSelection(Selection selection, IDocumentOperation op)
    {
        var anchor = TransformPosition(selection.Anchor, op);
        var focus = TransformPosition(selection.Focus, op);

        // Positions are compared by value, and an unchanged selection is returned as the same
        // instance.
        if (anchor == selection.Anchor && focus == selection.Focus)
        {
            return selection;
        }

        return selection with { Anchor = anchor, Focus = focus };
    }
}
