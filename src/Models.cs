using System;
using System.Linq;

namespace ALBELOR.RichDoc.Model
{
    /// <summary>
    /// Each step builds its inverse from the state before the step runs, so the inverse has to be
    /// computed from the pre-edit snapshot and not from the document after the edit.
    /// </summary>
    public readonly record struct DeleteTextOp(NodePos Pos, int Length) : IDocumentOperation
    {
        public IDocumentOperation Invert(DocumentState snapshotBeforeOp)
        {
            // Wir müssen den Text extrahieren, den wir löschen, um ihn wiederherzustellen
            if (!snapshotBeforeOp.NodeLookup.TryGetValue(Pos.NodeId, out var node) || node is not TextNode tn)
                throw new InvalidOperationException($"Invertierung fehlgeschlagen: TextNode {Pos.NodeId} existiert im Snapshot nicht.");

            // Substring throws if Offset plus Length runs past the node's text. Example: Value
            // "hello", Offset 1, Length 3 restores "ell". The paragraph's marks go with it, since the
            // delete shrinks or drops those over the text.
            var deletedText = tn.Value.Substring(Pos.Offset, Length);

            return new InsertTextOp(Pos, deletedText, ((ParagraphNode)snapshotBeforeOp.NodeLookup[snapshotBeforeOp.ParentLookup[Pos.NodeId]]).Annotations);
        }
    }

    public readonly record struct SplitBlockOp(NodePos Pos, uint NewBlockId, uint NewInlineId, ParaType NewType = ParaType.Normal, int NewDepth = 0, int? NewOrder = null) : IDocumentOperation
    {
        public IDocumentOperation Invert(DocumentState snapshotBeforeOp)
        {
            // Split (Enter) fügt Container ein. Rückgängig = MergeBlocksOp.
            uint targetBlockId = snapshotBeforeOp.ParentLookup[Pos.NodeId];
            return new MergeBlocksOp(NewBlockId, targetBlockId);
        }
    }

    public readonly record struct MergeBlocksOp(uint SourceBlockId, uint TargetBlockId) : IDocumentOperation
    {
        public IDocumentOperation Invert(DocumentState snapshotBeforeOp)
        {
            if (!snapshotBeforeOp.NodeLookup.TryGetValue(TargetBlockId, out var targetNode) || targetNode is not ParagraphNode targetTop ||
                !snapshotBeforeOp.NodeLookup.TryGetValue(SourceBlockId, out var sourceNode) || sourceNode is not ParagraphNode sourceTop)
                throw new InvalidOperationException("Invertierung fehlgeschlagen: Blöcke im Snapshot nicht auffindbar.");

            // Ermittle das letzte Inline-Element des Targets, um den Splitpunkt zu bestimmen
            var lastInline = targetTop.Children[targetTop.Children.Count - 1];
            int offset = 0;
            if (lastInline is TextNode tn) offset = tn.Value.Length;

            // After a non-text last inline the texts were not joined, so the split goes before the
            // source's first child, which moves back whole to the new block.
            var splitPos = lastInline is TextNode ? new NodePos(lastInline.Id, offset) : new NodePos(sourceTop.Children[0].Id, 0);

            // Das erste Inline des Source-Blocks wird beim Invertieren zum Start des neuen Blocks
            uint newInlineId = sourceTop.Children[0].Id;

            return new SplitBlockOp(splitPos, SourceBlockId, newInlineId, sourceTop.Type, sourceTop.Depth, sourceTop.Order);
        }
    }

    public readonly record struct DeleteBlockOp(uint BlockId) : IDocumentOperation
    {
        public IDocumentOperation Invert(DocumentState snapshotBeforeOp)
        {
            if (!snapshotBeforeOp.NodeLookup.TryGetValue(BlockId, out var node) || node is not BlockNode block)
                throw new InvalidOperationException($"Invertierung fehlgeschlagen: Block {BlockId} existiert im Snapshot nicht.");

            // finde den absoluten Index des Blocks im Dokument
            var blockId = BlockId;
            int docIndex = snapshotBeforeOp.Document.RootNodes.FindIndex(n => n.Id == blockId);

            if (docIndex == -1)
                throw new InvalidOperationException($"Invertierung fehlgeschlagen: Block {BlockId} nicht in RootNodes gefunden.");

            return new InsertBlockOp(docIndex, block);
        }
    }

    public readonly record struct InsertBlockOp(int Index, BlockNode Block) : IDocumentOperation
    {
        public IDocumentOperation Invert(DocumentState snapshotBeforeOp)
        {
            // Index is not needed for the inverse, because deletion only needs the block id.
            return new DeleteBlockOp(Block.Id);
        }
    }

    public readonly record struct AddAnnotationOp(uint BlockId, Annotation Anno) : IDocumentOperation
    {
        public IDocumentOperation Invert(DocumentState snapshotBeforeOp)
        {
            return new RemoveAnnotationOp(BlockId, Anno);
        }
    }

    public readonly record struct RemoveAnnotationOp(uint BlockId, Annotation Anno) : IDocumentOperation
    {
        public IDocumentOperation Invert(DocumentState snapshotBeforeOp)
        {
            return new AddAnnotationOp(BlockId, Anno);
        }
    }

    public readonly record struct InsertInlineNodeOp(NodePos Pos, InlineNode InlineNode, uint? NewInlineId = null) : IDocumentOperation
    {
        public IDocumentOperation Invert(DocumentState snapshotBeforeOp)
        {
            // The parent is resolved from the snapshot because the inverse deletion is addressed
            // by the paragraph id and not by the position.
            var parentBlockId = snapshotBeforeOp.ParentLookup[Pos.NodeId];
            return new DeleteInlineNodeOp(parentBlockId, this.InlineNode.Id);
        }
    }

    public readonly record struct DeleteInlineNodeOp(uint ParentBlockId, uint InlineNodeId) : IDocumentOperation
    {
        public IDocumentOperation Invert(DocumentState snapshotBeforeOp)
        {
            if (!snapshotBeforeOp.NodeLookup.TryGetValue(ParentBlockId, out var parentNode) || parentNode is not ParagraphNode para)
                throw new InvalidOperationException($"Invertierung fehlgeschlagen: Paragraph {ParentBlockId} existiert nicht.");

            var inlineId = InlineNodeId;
            var inline = para.Children.FirstOrDefault(c => c.Id == inlineId)
                ?? throw new InvalidOperationException($"Invertierung fehlgeschlagen: Inline {InlineNodeId} nicht im Paragraph gefunden.");

            int index = para.Children.FindIndex(c => c.Id == inlineId);

            // The text after the inline keeps its id when the inverse splits it off again, so later
            // redone steps still find it.
            var nextTextId = (para.Children.ElementAtOrDefault(index + 1) as TextNode)?.Id.Value;

            NodePos insertPos;
            // When a text node comes right before the deleted inline, the reinsert position is the
            // end of that text, e.g. text "abc" gives offset 3.
            if (index > 0 && para.Children[index - 1] is TextNode prevText)
            {
                insertPos = new NodePos(prevText.Id.Value, prevText.Value.Length);
            }
            else
            {
                // With no preceding text node, the position is the start of the text after it, and
                // naming that text as the new inline id puts the node straight before it; with
                // neither, the position refers to the deleted node's own id at offset 0.
                insertPos = new NodePos(nextTextId ?? InlineNodeId, 0);
            }

            return new InsertInlineNodeOp(insertPos, inline, nextTextId);
        }
    }
}
